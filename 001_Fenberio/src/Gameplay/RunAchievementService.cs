/*
 * Records which achievements a finished run earns and keeps each unlock as a PlayerPrefs flag. The
 * first enabled instance becomes the static Instance, and later ones switch themselves off. On
 * enable it loads a catalog from Resources if none is assigned, then clears the run list.
 * EvaluateSettlement rebuilds that list from catalog entries that are satisfied and not yet
 * unlocked. It sets each flag, raises AchievementUnlocked once per new unlock, and saves only if
 * something was added.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Fenberio.Gameplay
{
    [DefaultExecutionOrder(-540)]
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Gameplay/Run Achievement Service")]
    public sealed class RunAchievementService : MonoBehaviour
    {
        const string UnlockKeyPrefix = "Fenberio.RunAchievement.";

        [SerializeField] private RunAchievementCatalog catalog;
        readonly List<RunAchievementDefinition> triggeredThisRun = new List<RunAchievementDefinition>();

        public static RunAchievementService Instance { get; private set; }
        public static event System.Action<RunAchievementDefinition> AchievementUnlocked;

        public RunAchievementCatalog Catalog => catalog;
        public IReadOnlyList<RunAchievementDefinition> TriggeredThisRun => triggeredThisRun;

        void OnEnable()
        {
            if (Instance != null && Instance != this) { enabled = false; return; }
            Instance = this;
            if (catalog == null) catalog = Resources.Load<RunAchievementCatalog>("Catalogs/RunAchievementCatalog");
            ResetRun();
        }

        void OnDisable() { if (Instance == this) Instance = null; }

        public void Configure(RunAchievementCatalog achievementCatalog) { catalog = achievementCatalog; }
        public void ResetRun() { triggeredThisRun.Clear(); }

        public IReadOnlyList<RunAchievementDefinition> EvaluateSettlement(RunStatisticsSnapshot statistics, RunSettlementContext settlement)
        {
            // The returned list is this field itself, so a caller holding it sees it emptied by
            // the next evaluation or ResetRun.
            triggeredThisRun.Clear();
            if (catalog == null || statistics == null) return triggeredThisRun;
            var achievements = catalog.Achievements;
            for (int i = 0; i < achievements.Count; i++)
            {
                var achievement = achievements[i];
                // Already-unlocked ids are skipped, so an achievement fires at most once until
                // ClearUnlock removes its key. A later catalog entry with the same id is also
                // skipped, because the first entry has already set the key.
                if (achievement == null || !achievement.IsSatisfied(statistics, settlement) || IsUnlocked(achievement.AchievementId)) continue;
                PlayerPrefs.SetInt(GetUnlockKey(achievement.AchievementId), 1);
                triggeredThisRun.Add(achievement);
                AchievementUnlocked?.Invoke(achievement);
            }
            if (triggeredThisRun.Count > 0) PlayerPrefs.Save();
            return triggeredThisRun;
        }

        /// <summary>
        /// A null or blank id counts as locked and never reaches GetUnlockKey, where Trim would
        /// fail on null.
        /// </summary>
        public bool IsUnlocked(string achievementId) { return !string.IsNullOrWhiteSpace(achievementId) && PlayerPrefs.GetInt(GetUnlockKey(achievementId), 0) != 0; }
        public void ClearUnlock(string achievementId) { if (!string.IsNullOrWhiteSpace(achievementId)) PlayerPrefs.DeleteKey(GetUnlockKey(achievementId)); }
        /// <summary>
        /// Ids are trimmed and lowercased, so " Boss_Kill" and "boss_kill" share one key:
        /// "Fenberio.RunAchievement.boss_kill".
        /// </summary>
        static string GetUnlockKey(string achievementId) { return UnlockKeyPrefix + achievementId.Trim().ToLowerInvariant(); }
    }
}
