/*
 * Serializable outcome data: ID, display name, base weight, quality, and the trigger, heal and
 * damage-reduction values. Its getters clamp the serialized values into usable ranges and fall
 * back to the quality name when text is blank. PlantGraftProbability pairs an outcome with the
 * normalized probability that PlantGraftDefinition.EvaluateProbabilities computes for it.
 */
using System;
using UnityEngine;

namespace Fenberio.Farming.Grafting
{
    // 描述一种可能的嫁接结果以及它的代价和效果。
    [Serializable]
    public sealed class PlantGraftOutcomeDefinition
    {
        [SerializeField, Tooltip("嫁接结果的稳定 ID，用于运行时记录和后续存档。")]
        private string outcomeId = "common";
        [SerializeField, Tooltip("在嫁接界面概率列表和效果提示中显示的名称。")]
        private string displayName = "普通嫁接";
        /// <summary>
        /// BaseWeight floors this at 0.01, so a zero or negative weight still gets a small share
        /// after normalization.
        /// </summary>
        [SerializeField, Tooltip("位置与旋转修正前的概率权重。所有结果会自动归一化到 100%。")]
        private float baseWeight = 70f;
        [SerializeField, Tooltip("用于界面颜色、排序和额外效果判定。")]
        private PlantGraftQuality quality;
        [SerializeField, Tooltip("主体植物累计受到多少次伤害后触发一次嫁接效果。")]
        private int hitsToTrigger = 5;
        [SerializeField, Tooltip("触发时治疗上下左右相邻植物的生命值。")]
        private float adjacentHeal = 1f;
        [SerializeField, Tooltip("触发后主体植物获得的减伤比例。0.25 表示减伤 25%。")]
        [Range(0f, 0.95f)]
        private float damageReduction;
        /// <summary>
        /// A negative duration reads as 0 through DamageReductionDuration.
        /// </summary>
        [SerializeField, Tooltip("短暂减伤持续的现实秒数。")]
        private float damageReductionDuration;

        // 空 ID 时使用品质名称。
        public string OutcomeId => string.IsNullOrWhiteSpace(outcomeId) ? quality.ToString() : outcomeId.Trim();
        // 界面中的本地化或编辑器命名文本。
        public string DisplayName => string.IsNullOrWhiteSpace(displayName) ? quality.ToString() : displayName.Trim();
        // 用于固定的显示排序和后续效果分支。
        public PlantGraftQuality Quality => quality;
        // 未经位置修正前的基础权重。
        public float BaseWeight => Mathf.Max(0.01f, baseWeight);
        // 必须至少命中一次，避免无限累积。
        public int HitsToTrigger => Mathf.Max(1, hitsToTrigger);
        // 负值没有补血含义。
        public float AdjacentHeal => Mathf.Max(0f, adjacentHeal);
        // 满减伤没有意义，最高仅保留一线生机。
        public float DamageReduction => Mathf.Clamp(damageReduction, 0f, 0.95f);
        // 0 表示不触发新的减伤。
        public float DamageReductionDuration => Mathf.Max(0f, damageReductionDuration);

        // 供缺失资源场景和旧测试页面直接生成可玩的普通嫁接。
        public static PlantGraftOutcomeDefinition CreateRuntimeDefault() => new()
        {
            outcomeId = "common",
            displayName = "普通嫁接",
            quality = PlantGraftQuality.Common,
            baseWeight = 100f,
            hitsToTrigger = 5,
            adjacentHeal = 1f,
            damageReduction = 0f,
            damageReductionDuration = 0f
        };
    }

    // 当前切片下某一结果的最终概率。
    public readonly struct PlantGraftProbability
    {
        /// <summary>
        /// Probability is one outcome's share of the total adjusted weight, in 0–1, not a
        /// percentage.
        /// </summary>
        public PlantGraftProbability(PlantGraftOutcomeDefinition outcome, float probability)
        {
            Outcome = outcome; Probability = probability;
        }
        public PlantGraftOutcomeDefinition Outcome { get; }
        public float Probability { get; }
    }
}
