/*
 * ScriptableObject range modules, each collecting CharacterHealth targets into a caller's list and
 * carrying preview settings that PlantAbilityRangeConfiguration.ImportLegacy copies over. Unlike
 * the configuration, these append to whatever the list already holds instead of clearing it, and
 * they return the list's total count. The nearest-enemy module measures full 3D distance from the
 * source's own transform. The trigger-source and self modules use no distance at all.
 */
using System;
using System.Collections.Generic;
using Fenberio.Combat;
using UnityEngine;

namespace Fenberio.Farming.Hybridization
{
    /// <summary>
    ///     源码级旧范围器程序集继续保持原名称时转发到新配置模型；
    ///     若最终删除该程序集，这些类会随其一起删除，不影响节点内嵌配置。
    /// </summary>
    public abstract class PlantAbilityRangeModule : ScriptableObject
    {
        /// <summary>
        /// These preview fields mirror those on PlantAbilityRangeConfiguration, including the 0.001
        /// floor on line width.
        /// </summary>
        [SerializeField] private Material previewMaterial;
        [SerializeField] private Color previewColor = new(0.3f, 1f, 0.45f, 0.45f);
        [SerializeField] private float previewLineWidth = 0.035f;

        public Material PreviewMaterial => previewMaterial;
        public Color PreviewColor => previewColor;
        public float PreviewLineWidth => Mathf.Max(0.001f, previewLineWidth);
        public abstract string DisplayName { get; }

        /// <summary>
        /// None of the modules shown override this, so each reports the migration notice.
        /// </summary>
        public virtual string ModuleType => "旧版范围器（待迁移）";
        public virtual string ConfigurationGuide => "该旧版资源需迁移到范围器节点内的“范围策略”。";

        public abstract int CollectTargets(
            PlantAbilityContext context,
            List<CharacterHealth> targets
        );
    }

    [CreateAssetMenu(
        menuName = "Fenberio/植物/能力范围器/半径内最近敌人",
        fileName = "NearestEnemyRange"
    )]
    public sealed class NearestEnemyPlantAbilityRangeModule : PlantAbilityRangeModule
    {
        [SerializeField] private float range = 3f;

        /// <summary>
        /// Floored at 0.05, and this is the value ImportLegacy passes on as the new radius.
        /// </summary>
        public float Range => Mathf.Max(0.05f, range);
        public override string DisplayName => $"半径 {Range:0.##} 内最近敌人";

        public override int CollectTargets(
            PlantAbilityContext context,
            List<CharacterHealth> targets
        )
        {
            var source = context?.Source;
            if (source == null)
                return 0;
            var radius = Range * Range;
            var origin = source.transform.position;
            // start marks where this call's entries begin, so entries already in the list are
            // neither compared nor trimmed.
            var start = targets.Count;
            foreach (var candidate in CharacterHealth.AllActive)
            {
                if (candidate == null
                    || !candidate.IsAlive
                    || candidate == source.Health
                    || (candidate.Faction.ToMask() & CombatFactionMask.Enemy) == 0)
                    continue;
                // Squared 3D distance that includes height, unlike the planar distance the
                // configuration uses.
                var distance = (candidate.TargetTransform.position - origin).sqrMagnitude;
                if (distance > radius)
                    continue;
                var insertAt = start;
                while (insertAt < targets.Count
                    && (targets[insertAt].TargetTransform.position - origin).sqrMagnitude
                        <= distance)
                    ++insertAt;
                // Only the single nearest enemy is kept. A candidate no closer than the current
                // first entry is skipped. Equal distance counts as not closer, so the first one
                // seen wins. Example: with one kept at squared 4, a candidate at 9 lands after it
                // and is skipped; one at 1 is inserted before it and the old entry is trimmed.
                if (insertAt >= start + 1)
                    continue;
                targets.Insert(insertAt, candidate);
                if (targets.Count > start + 1)
                    targets.RemoveAt(targets.Count - 1);
            }

            return targets.Count;
        }
    }

    [CreateAssetMenu(
        menuName = "Fenberio/植物/能力范围器/十字型友方植物",
        fileName = "AdjacentAlliesRange"
    )]
    public sealed class AdjacentAlliesPlantAbilityRangeModule : PlantAbilityRangeModule
    {
        [SerializeField]
        private PlantGridRangeShape shape = PlantGridRangeShape.Cross;

        public PlantGridRangeShape Shape => shape;
        public override string DisplayName => shape == PlantGridRangeShape.NineGrid
            ? "九宫格型友方植物（不含自身）"
            : "十字型友方植物（不含自身）";

        public override int CollectTargets(
            PlantAbilityContext context,
            List<CharacterHealth> targets
        )
        {
            var source = context?.Source;
            if (source == null)
                return 0;
            // The serialized shape is passed straight through, so this one class covers both cross
            // and nine-grid selection.
            var plants = new List<PlantInstance>();
            PlantGridTargetResolver.CollectPlants(source, shape, plants);
            foreach (var plant in plants)
            {
                var health = plant != null ? plant.Health : null;
                if (health != null && health.IsAlive && !targets.Contains(health))
                    targets.Add(health);
            }

            return targets.Count;
        }
    }

    [CreateAssetMenu(
        menuName = "Fenberio/植物/能力范围器/触发来源",
        fileName = "TriggerSourceRange"
    )]
    public sealed class TriggerSourcePlantAbilityRangeModule : PlantAbilityRangeModule
    {
        public override string DisplayName => "本次触发来源";

        public override int CollectTargets(
            PlantAbilityContext context,
            List<CharacterHealth> targets
        )
        {
            // The instigator is taken at any distance. ImportLegacy maps this module to a
            // TriggerSource range with radius 10.
            var target = context != null ? context.Instigator : null;
            if (target != null && target.IsAlive && !targets.Contains(target))
                targets.Add(target);
            return targets.Count;
        }
    }

    [CreateAssetMenu(
        menuName = "Fenberio/植物/能力范围器/自身",
        fileName = "SelfRange"
    )]
    public sealed class SelfPlantAbilityRangeModule : PlantAbilityRangeModule
    {
        public override string DisplayName => "自身";

        public override int CollectTargets(
            PlantAbilityContext context,
            List<CharacterHealth> targets
        )
        {
            // Adds the source's own health only when it is alive and not already in the list.
            var health = context != null ? context.SourceHealth : null;
            if (health != null && health.IsAlive && !targets.Contains(health))
                targets.Add(health);
            return targets.Count;
        }
    }
}
