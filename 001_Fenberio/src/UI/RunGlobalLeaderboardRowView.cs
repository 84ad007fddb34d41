/*
 * Displays one leaderboard entry as a row: its rank, player name, days reached, run outcome and
 * total damage. When the entry belongs to the current player, the row gets a different background
 * tint and a larger scale. The page view calls Show for each visible entry and Hide for unused
 * rows. Both set the scale explicitly, so a pooled row reused for another entry never keeps an
 * earlier enlargement.
 */
using Fenberio.Gameplay;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Fenberio.UI
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Run Global Leaderboard Row View")]
    public sealed class RunGlobalLeaderboardRowView : MonoBehaviour
    {
        #region Fields

        [SerializeField]
        private Image background;

        [SerializeField]
        private TMP_Text rankLabel;

        [SerializeField]
        private TMP_Text playerNameLabel;

        [SerializeField]
        private TMP_Text dayLabel;

        [SerializeField]
        private TMP_Text victoryLabel;

        [SerializeField]
        private TMP_Text totalDamageLabel;

        [SerializeField]
        private Color normalColor = new Color(0.17f, 0.145f, 0.1f, 0.92f);

        [SerializeField]
        private Color currentPlayerColor = new Color(0.42f, 0.31f, 0.1f, 0.98f);

        [SerializeField]
        private Color victoryColor = new Color(0.2f, 0.85f, 0.3f, 1f);

        [SerializeField]
        private Color failureColor = new Color(0.85f, 0.2f, 0.2f, 1f);

        [SerializeField]
        private Color endlessColor = new Color(0.3f, 0.6f, 1f, 1f);

        #endregion

        #region Properties

        public Image Background => background;

        public TMP_Text RankLabel => rankLabel;

        public TMP_Text PlayerNameLabel => playerNameLabel;

        public TMP_Text DayLabel => dayLabel;

        public TMP_Text VictoryLabel => victoryLabel;

        public TMP_Text TotalDamageLabel => totalDamageLabel;

        #endregion

        #region Public Methods

        /// <summary>
        /// A null entry hides the row instead of showing blanks. Any of the label references may be
        /// unassigned, and each one is then simply skipped.
        /// </summary>
        public void Show(GlobalLeaderboardEntry entry, int rank, bool isCurrentPlayer, float currentPlayerScale)
        {
            if (entry == null)
            {
                Hide();
                return;
            }

            gameObject.SetActive(true);
            // The scale is clamped to at least 1, so the current player's row can only grow. Other
            // rows are reset to unit scale.
            transform.localScale = Vector3.one * (isCurrentPlayer
                ? Mathf.Max(1f, currentPlayerScale)
                : 1f);

            if (background != null)
            {
                background.color = isCurrentPlayer ? currentPlayerColor : normalColor;
            }

            if (rankLabel != null)
            {
                rankLabel.text = $"#{rank}";
            }

            if (playerNameLabel != null)
            {
                playerNameLabel.text = entry.PlayerName;
            }

            if (dayLabel != null)
            {
                dayLabel.text = $"{entry.DayReached} 天";
            }

            if (victoryLabel != null)
            {
                // Endless is checked before victory, so an endless run that also counts as a
                // victory is labelled endless.
                if (entry.IsEndless)
                {
                    victoryLabel.text = "无尽";
                    victoryLabel.color = endlessColor;
                }
                else if (entry.IsVictory)
                {
                    victoryLabel.text = "通关";
                    victoryLabel.color = victoryColor;
                }
                else
                {
                    victoryLabel.text = "失败";
                    victoryLabel.color = failureColor;
                }
            }

            if (totalDamageLabel != null)
            {
                // The "0.#" format keeps at most one decimal: 1234.56 shows as 1234.6, and 1200
                // shows as 1200.
                totalDamageLabel.text = entry.TotalDamage.ToString("0.#");
            }
        }

        /// <summary>
        /// Resetting the scale before deactivating means a hidden row never keeps the enlarged size
        /// of a previous current-player row.
        /// </summary>
        public void Hide()
        {
            transform.localScale = Vector3.one;
            gameObject.SetActive(false);
        }

        public void ConfigureReferences(Image valueBackground,
            TMP_Text valueRankLabel,
            TMP_Text valuePlayerNameLabel,
            TMP_Text valueDayLabel,
            TMP_Text valueVictoryLabel,
            TMP_Text valueTotalDamageLabel)
        {
            background = valueBackground;
            rankLabel = valueRankLabel;
            playerNameLabel = valuePlayerNameLabel;
            dayLabel = valueDayLabel;
            victoryLabel = valueVictoryLabel;
            totalDamageLabel = valueTotalDamageLabel;
        }

        #endregion
    }
}
