/*
 * A ScriptableObject that pairs a subject plant with a donor plant and a list of weighted
 * outcomes. EvaluateProbabilities turns the slice's normalized placement and rotation into two
 * factors, scales each outcome's base weight by a multiplier that depends on its quality, and
 * normalizes the weights into the caller's list. RollOutcome runs that evaluation into a fresh
 * list and picks one outcome by cumulative probability against Random.value.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Fenberio.Farming.Grafting
{
    // 定义两种植物组合后的结果概率以及使用的操作工具。
    [CreateAssetMenu(fileName = "PlantGraft", menuName = "Fenberio/Farming/Plant Graft Definition")]
    public sealed class PlantGraftDefinition : ScriptableObject
    {
        [SerializeField, Tooltip("该嫁接组合的唯一 ID。")]
        private string graftId = "plant_graft";
        [SerializeField, Tooltip("玩家最先交互、嫁接完成后保留下来的成熟植物。")]
        private PlantDefinition subjectPlant;
        [SerializeField, Tooltip("提供切片并在嫁接完成后消失的成熟植物。")]
        private PlantDefinition donorPlant;
        [SerializeField, Tooltip("切片偏离主体中心时，对结果权重产生影响的强度。")]
        [Range(0f, 2f)]
        private float placementInfluence = 0.65f;
        [SerializeField, Tooltip("切片旋转角度对优质与变异结果权重产生影响的强度。")]
        [Range(0f, 2f)]
        private float rotationInfluence = 0.45f;
        [SerializeField, Tooltip("界面会实时显示经过位置与旋转修正后的全部概率。")]
        private List<PlantGraftOutcomeDefinition> outcomes = new();

        // 空 ID 使用资源文件名，避免菜单资源丢失身份。
        public string GraftId => string.IsNullOrWhiteSpace(graftId) ? name : graftId.Trim();
        // 玩家最先交互且嫁接后保留下来的植物。

        public PlantDefinition SubjectPlant => subjectPlant;
        // 提供当前使用的切片，确认后被消耗。
        public PlantDefinition DonorPlant => donorPlant;
        public IReadOnlyList<PlantGraftOutcomeDefinition> Outcomes => outcomes;
        // 任一植物为空或与配置不同时不匹配。
        public bool Matches(PlantDefinition subject, PlantDefinition donor) =>
            subject != null && donor != null && subjectPlant == subject && donorPlant == donor;

        // 根据切片中心偏移和旋转角度修正各结果权重，并归一化为概率。
        public void EvaluateProbabilities(Vector2 normalizedPlacement, float rotationDegrees, List<PlantGraftProbability> results)
        {
            if (results == null) return;
            results.Clear();
            if (outcomes == null || outcomes.Count == 0) return;
            // Distance from the centre (0.5, 0.5), scaled by √2 so that a corner reaches 1. For
            // example, (1, 1) gives 0.707 × 1.414 ≈ 1, and (0.5, 0.5) gives 0.
            float center = Mathf.Clamp01((normalizedPlacement - Vector2.one * 0.5f).magnitude * Mathf.Sqrt(2f));
            // |sin 2θ| is 0 at 0°, 90° and 180°, and 1 at 45° and 135°. Right-angle rotations
            // therefore count as straight cuts.
            float quarterTurns = Mathf.Abs(Mathf.Sin(rotationDegrees * Mathf.Deg2Rad * 2f));
            // A centred slice at 0° gives 0.7 + 0.3 = 1.
            float verticalEquivalent = Mathf.Clamp01((1f - center) * 0.7f + (1f - quarterTurns) * 0.3f);
            // A corner slice at 45° gives 0.45 + 0.55 = 1. A centred slice at 0° gives 0.
            float angledWedge = Mathf.Clamp01(center * 0.45f + quarterTurns * 0.55f);
            float totalWeight = 0f;
            float[] raw = new float[outcomes.Count];
            for (int i = 0; i < outcomes.Count; i++)
            {
                PlantGraftOutcomeDefinition outcome = outcomes[i]; if (outcome == null) continue;
                float multiplier = 1f;
                switch (outcome.Quality)
                {
                    case PlantGraftQuality.Common:
                        // With the default influences, a centred slice at 0° gives t = 1 × 0.65 +
                        // 0 = 0.65, so the multiplier is 1.2 − 0.5 × 0.65 = 0.875. Any other
                        // quality keeps a multiplier of 1.
                        multiplier = Mathf.Lerp(1.2f, 0.7f, Mathf.Clamp01(verticalEquivalent * placementInfluence + angledWedge * rotationInfluence)); break;
                    case PlantGraftQuality.Quality:
                        // For a centred slice at 0°, t = 0.65, so the multiplier is 0.75 + 0.6 ×
                        // 0.65 = 1.14.
                        multiplier = Mathf.Lerp(0.75f, 1.35f, Mathf.Clamp01(verticalEquivalent * placementInfluence)); break;
                    case PlantGraftQuality.Mutated:
                        // For a corner slice at 45°, t = 1 × 1.1, which clamps to 1 and gives the
                        // full multiplier of 2.2.
                        multiplier = Mathf.Lerp(0.55f, 2.2f, Mathf.Clamp01(angledWedge * (placementInfluence + rotationInfluence))); break;
                }
                // The 0.0001 floor keeps every non-null outcome in the draw. Null entries stay at
                // 0 and are skipped later.
                raw[i] = Mathf.Max(0.0001f, outcome.BaseWeight * multiplier); totalWeight += raw[i];
            }
            // This only returns when every entry is null, because each non-null entry adds at
            // least 0.0001 to the total.
            if (totalWeight <= 0f) return;
            // Results follow the order of outcomes with null entries left out, and their
            // probabilities sum to about 1.
            for (int i = 0; i < outcomes.Count; i++) if (outcomes[i] != null) results.Add(new PlantGraftProbability(outcomes[i], raw[i] / totalWeight));
        }

        // 掷出并返回一种嫁接结果。
        public PlantGraftOutcomeDefinition RollOutcome(Vector2 normalizedPlacement, float rotationDegrees)
        {
            var probabilities = new List<PlantGraftProbability>();
            EvaluateProbabilities(normalizedPlacement, rotationDegrees, probabilities);
            // Random.value can return exactly 0 or 1, so the comparison uses <=.
            float value = Random.value; float cumulative = 0f;
            for (int i = 0; i < probabilities.Count; i++)
            {
                cumulative += probabilities[i].Probability;
                if (value <= cumulative) return probabilities[i].Outcome;
            }
            // Covers a value just above the rounded cumulative sum. Returns null only when there
            // were no usable outcomes.
            return probabilities.Count > 0 ? probabilities[^1].Outcome : null;
        }
    }
}
