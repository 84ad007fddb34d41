/*
 * A serializable leaderboard row plus static helpers that pack a run result into one integer score
 * and unpack it. The constructor and getters clamp values: day at least 1, damage and rank not
 * negative, and null strings read as empty.
 */
using System;
using UnityEngine;

namespace Fenberio.Gameplay
{
    [Serializable]
    public sealed class GlobalLeaderboardEntry
    {
        [SerializeField] private string playerId;
        [SerializeField] private string playerName;
        [SerializeField] private int dayReached;
        [SerializeField] private bool isVictory;
        [SerializeField] private bool isEndless;
        [SerializeField] private float totalDamage;
        [SerializeField] private int rank;

        public string PlayerId => playerId ?? string.Empty;
        public string PlayerName => playerName ?? string.Empty;
        public int DayReached => Mathf.Max(1, dayReached);
        public bool IsVictory => isVictory;
        public bool IsEndless => isEndless;
        public float TotalDamage => Mathf.Max(0f, totalDamage);
        public int Rank => Mathf.Max(0, rank);

        public GlobalLeaderboardEntry(string playerId, string playerName, int dayReached, bool isVictory,
            float totalDamage, int rank = 0, bool isEndless = false)
        {
            this.playerId = playerId ?? string.Empty;
            this.playerName = playerName ?? string.Empty;
            this.dayReached = Mathf.Max(1, dayReached);
            this.isVictory = isVictory;
            this.isEndless = isEndless;
            this.totalDamage = Mathf.Max(0f, totalDamage);
            this.rank = Mathf.Max(0, rank);
        }

        /// <summary>
        /// Day goes in the millions, the outcome in the hundred-thousands, and damage capped at
        /// 99999 below that, so day outranks outcome and outcome outranks damage. Example: day 12,
        /// victory, 4321.7 damage gives 12,000,000 + 100,000 + 4,321 = 12,104,321.
        /// </summary>
        public static int EncodeScore(int dayReached, bool isVictory, float totalDamage, bool isEndless = false)
        {
            int day = Mathf.Max(0, dayReached);
            int outcome = isEndless ? 200000 : isVictory ? 100000 : 0;
            int damage = Mathf.Min(99999, Mathf.Max(0, (int)Mathf.Max(0f, totalDamage)));
            return day * 1000000 + outcome + damage;
        }

        public static void DecodeScore(int score, out int dayReached, out bool isVictory, out int totalDamage,
            out bool isEndless)
        {
            // Reverses EncodeScore by taking the millions, then the outcome band. For 12,104,321
            // that gives day 12, remainder 104,321, so a victory with damage 4,321. Endless is
            // checked first because its band lies above the victory band.
            dayReached = score / 1000000;
            int remainder = score - dayReached * 1000000;
            isEndless = remainder >= 200000;
            isVictory = !isEndless && remainder >= 100000;
            totalDamage = isEndless ? remainder - 200000 : isVictory ? remainder - 100000 : remainder;
        }
    }
}
