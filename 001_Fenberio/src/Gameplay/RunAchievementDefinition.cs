/*
 * Defines one achievement asset: an id, name, description, icon, and a condition with a threshold,
 * plus a plant id for the per-plant condition. IsSatisfied checks the condition against end-of-run
 * statistics. Getters trim text, fall back to the asset name when the id or display name is blank,
 * and clamp the threshold to zero or more. InitializeNew and Configure set fields from code, while
 * OnValidate trims and clamps the same fields after editor edits.
 */
using Fenberio.Farming;
using UnityEngine;

namespace Fenberio.Gameplay
{
    [CreateAssetMenu(fileName = "Achievement", menuName = "Fenberio/局外系统/成就配置")]
    public sealed class RunAchievementDefinition : ScriptableObject
    {
        [SerializeField, Tooltip("局外成就的稳定唯一标识；用于永久存档和同步资产名，发布后不建议修改。")]
        private string achievementId;
        [SerializeField, Tooltip("结算界面和配置工具中显示的成就名称。")]
        private string displayName;
        [SerializeField, TextArea(2, 4), Tooltip("解释玩家在本局达成了什么条件。")]
        private string description;
        [SerializeField, Tooltip("成就图标；当前文字版结算界面会保留该配置，后续可直接接入图标布局。")]
        private Sprite icon;
        [SerializeField, Tooltip("本局结束时用于判断是否解锁该成就的统计条件。")]
        private RunAchievementCondition condition;
        [SerializeField, Min(0f), Tooltip("伤害、击杀数或天数的目标值；“通关”条件不使用该字段。")]
        private float threshold = 1f;
        [SerializeField, Tooltip("仅“指定植物伤害达到”条件使用，填写植物配置中的植物 ID。")]
        private string plantId;
        [SerializeField, Tooltip("保留给图鉴或成就总览使用；未解锁时可隐藏名称和描述。")]
        private bool hiddenUntilUnlocked;

        /// <summary>
        /// Falls back to the asset name, so an achievement without an explicit id still has one.
        /// </summary>
        public string AchievementId => string.IsNullOrWhiteSpace(achievementId) ? name : achievementId.Trim();
        public string DisplayName => string.IsNullOrWhiteSpace(displayName) ? name : displayName.Trim();
        public string Description => description ?? string.Empty;
        public Sprite Icon => icon;
        public RunAchievementCondition Condition => condition;
        public float Threshold => Mathf.Max(0f, threshold);
        public string PlantId => plantId?.Trim() ?? string.Empty;
        public bool HiddenUntilUnlocked => hiddenUntilUnlocked;
        private bool UsesPlantId => condition == RunAchievementCondition.SpecificPlantDamageAtLeast;

        /// <summary>
        /// Returns false when there are no statistics, even for Victory, and for any condition
        /// value not handled below.
        /// </summary>
        public bool IsSatisfied(RunStatisticsSnapshot statistics, RunSettlementContext settlement)
        {
            if (statistics == null) return false;
            switch (condition)
            {
                case RunAchievementCondition.TotalDamageAtLeast:
                    return statistics.TotalDamage >= Threshold;
                case RunAchievementCondition.PlayerDamageAtLeast:
                    return statistics.PlayerDamage >= Threshold;
                case RunAchievementCondition.AnyPlantDamageAtLeast:
                    return statistics.HighestPlantDamage >= Threshold;
                case RunAchievementCondition.SpecificPlantDamageAtLeast:
                    // Looks up damage by the trimmed PlantId.
                    return statistics.GetPlantDamage(PlantId) >= Threshold;
                case RunAchievementCondition.EnemiesDefeatedAtLeast:
                    // Count targets round the threshold up, so 2.5 requires 3 kills; day targets
                    // below use the same rounding.
                    return statistics.EnemiesDefeated >= Mathf.CeilToInt(Threshold);
                case RunAchievementCondition.DayReachedAtLeast:
                    return statistics.DayReached >= Mathf.CeilToInt(Threshold);
                case RunAchievementCondition.Victory:
                    // Victory ignores the threshold and reads the settlement instead of the
                    // statistics.
                    return settlement.IsVictory;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Sets only the id and title; every other field keeps its value.
        /// </summary>
        public void InitializeNew(string id, string title)
        {
            achievementId = id?.Trim() ?? string.Empty;
            displayName = title?.Trim() ?? string.Empty;
        }

        /// <summary>
        /// Overwrites every setting except the icon and the hidden flag, trimming text and clamping
        /// a negative target to zero.
        /// </summary>
        public void Configure(string id, string title, string body,
            RunAchievementCondition achievementCondition, float targetValue, string targetPlantId = "")
        {
            achievementId = id?.Trim() ?? string.Empty;
            displayName = title?.Trim() ?? string.Empty;
            description = body ?? string.Empty;
            condition = achievementCondition;
            threshold = Mathf.Max(0f, targetValue);
            plantId = targetPlantId?.Trim() ?? string.Empty;
        }

        /// <summary>
        /// Unity calls this after inspector edits. Null strings become empty, which the getters
        /// then treat as blank.
        /// </summary>
        private void OnValidate()
        {
            achievementId = achievementId?.Trim() ?? string.Empty;
            displayName = displayName?.Trim() ?? string.Empty;
            plantId = plantId?.Trim() ?? string.Empty;
            threshold = Mathf.Max(0f, threshold);
        }
    }
}
