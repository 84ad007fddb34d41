/*
 * Range modules that fill a caller-supplied list with CharacterHealth targets for an ability
 * context and return how many they found. Both clear the list first and return 0 with an empty
 * list when the context has no source plant. One asks the field grid for the plants around the
 * source. The other scans every active health for the single closest enemy within a planar radius.
 */
using System.Collections.Generic;
using UnityEngine;
using Fenberio.Combat;
using Fenberio.Exploration;
using Sirenix.OdinInspector;

namespace Fenberio.Farming.Hybridization
{
    /// <summary>
    /// 按田地格子选取与施法植物相邻的友方植物，不包含自身。
    /// </summary>
    [CreateAssetMenu(fileName = "AdjacentAlliesRange", menuName = "Fenberio/Farming/Ability/Range/Adjacent Allies")]
    public sealed class AdjacentAlliesPlantAbilityRangeModule : PlantAbilityRangeModule
    {
        [SerializeField]
        [Tooltip("十字型选取上下左右四格；九宫格型选取周围八格；都不包含自身。")]
        private PlantGridRangeShape shape = PlantGridRangeShape.Cross;

        public PlantGridRangeShape Shape => shape;

        protected override string ModuleTypeName => "格子相邻友军范围器";

        protected override string ConfigurationGuideText =>
            "按田地格子选取相邻友方植物。可选上下左右的十字型，或周围八格的九宫格型，均不包含施法植物自身。";

        public override string BuildSummary()
        {
            return shape == PlantGridRangeShape.Cross ? "十字相邻友军" : "九宫格相邻友军";
        }

        public override int CollectTargets(PlantAbilityContext context, List<CharacterHealth> targets)
        {
            if (targets == null)
            {
                return 0;
            }

            targets.Clear();
            PlantInstance source = context?.Source;
            if (source == null)
            {
                return 0;
            }

            // A new list is allocated on every call and holds the neighbouring plants the grid
            // resolver returns for the chosen shape.
            List<PlantInstance> plants = new List<PlantInstance>();
            PlantGridTargetResolver.CollectPlants(source, shape, plants);
            for (int index = 0; index < plants.Count; index++)
            {
                // A null plant entry hands null to AddTarget in place of a health.
                AddTarget(targets, plants[index] != null ? plants[index].Health : null);
            }

            return targets.Count;
        }
    }

    /// <summary>
    /// 以施法植物为中心查找固定世界空间半径内距离最近的一个敌对目标。
    /// </summary>
    [CreateAssetMenu(fileName = "NearestEnemyRange", menuName = "Fenberio/Farming/Ability/Range/Nearest Enemy")]
    public sealed class NearestEnemyPlantAbilityRangeModule : PlantAbilityRangeModule
    {
        [SerializeField]
        [Min(0.05f)]
        [Tooltip("以植物为圆心的世界空间半径；只选取半径内距离最近的一个敌人。")]
        private float range = 3f;

        public float Range => Mathf.Max(0.05f, range);

        protected override string ModuleTypeName => "半径内最近敌人范围器";

        protected override string ConfigurationGuideText =>
            "配置“搜索半径”（米）。触发时搜索该半径内所有敌人，只将最近的一个作为目标。";

        public override string BuildSummary()
        {
            return $"半径 {Range:0.##} 米内最近敌人";
        }

        public override int CollectTargets(PlantAbilityContext context, List<CharacterHealth> targets)
        {
            if (targets == null)
            {
                return 0;
            }

            targets.Clear();
            PlantInstance source = context?.Source;
            if (source == null)
            {
                return 0;
            }

            CharacterHealth nearest = null;
            // Squared distances are compared to avoid square roots. A range of 3 gives 9, so a
            // candidate 2.5 away (6.25) qualifies.
            float bestDistance = Range * Range;
            Vector3 sourcePosition = source.transform.position;
            ExplorationMovementPlane sourcePlane = MovementPlaneUtility.Resolve(source);
            IReadOnlyList<CharacterHealth> candidates = CharacterHealth.AllActive;
            for (int index = 0; index < candidates.Count; index++)
            {
                CharacterHealth candidate = candidates[index];
                // The source's own health, dead candidates and candidates whose faction mask
                // shares no bit with Enemy are skipped.
                if (candidate == null || !candidate.IsAlive || candidate == source.Health
                    || (CombatFaction.Enemy.ToMask() & candidate.Faction.ToMask()) == 0)
                {
                    continue;
                }

                // Distance is measured on the source's movement plane, from the candidate's
                // TargetTransform to the plant's transform, so the offset off that plane is
                // ignored.
                float distance = (MovementPlaneUtility.WorldToPlanar(
                    candidate.TargetTransform.position, sourcePlane) - MovementPlaneUtility.WorldToPlanar(
                        sourcePosition, sourcePlane)).sqrMagnitude;
                // Because of <=, a candidate exactly on the radius counts, and for equal distances
                // the later entry in AllActive wins.
                if (distance <= bestDistance)
                {
                    bestDistance = distance;
                    nearest = candidate;
                }
            }

            AddTarget(targets, nearest);
            return targets?.Count ?? 0;
        }
    }
}
