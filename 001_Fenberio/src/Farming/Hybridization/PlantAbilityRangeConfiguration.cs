/*
 * Holds one serializable targeting rule for a plant ability and turns it into a list of living
 * CharacterHealth targets. The type field picks the rule. The Configure methods set type together
 * with the radius, ring or count fields that type reads, and the public properties clamp those raw
 * fields before anything uses them. CollectTargets clears the caller's list and hands off to a
 * per-type collector. Distance collectors use squared distance in the movement plane resolved from
 * the source, and friendly-grid types defer to PlantGridTargetResolver. Unity's serialization
 * callbacks normalize stored values on save and on load, upgrading ally radii whose
 * radiusSemanticsVersion is below the current constant.
 */
using System;
using System.Collections.Generic;
using Fenberio.Combat;
using Fenberio.Exploration;
using UnityEngine;

namespace Fenberio.Farming.Hybridization
{
    [Serializable]
    public sealed class PlantAbilityRangeConfiguration
        : IPlantAbilityRangeModule, ISerializationCallbackReceiver
    {
        /// <summary>
        /// Current meaning of the stored radius for ally grids. Each Configure method that writes a
        /// radius also stamps this value, so MigrateLegacyAllyRadius skips those records. A record
        /// loaded with a smaller stamp is upgraded once.
        /// </summary>
        private const int RadiusSemanticsVersion = 2;

        [SerializeField]
        [Tooltip("根部／底座决定效果器最终作用于哪些目标。")]
        private PlantAbilityRangeType type;

        /// <summary>
        /// Kept in step with GridShape by the configure and migration paths. The type field, not
        /// this value, decides which grid shape collection uses. It is read only when migrating an
        /// AdjacentAllies record whose radius stamp is below the current one.
        /// </summary>
        [SerializeField]
        [HideInInspector]
        [Tooltip("友方格子范围的兼容字段；十字型取上下左右四格，九宫格型取周围八格。")]
        private PlantGridRangeShape adjacentShape;

        /// <summary>
        /// Raw single-radius value, reached through Radius and OuterRadius, which floor it at 0.05.
        /// Annulus types ignore it, and friendly grids report a fixed 1 or 1.5 instead.
        /// </summary>
        [SerializeField]
        [Tooltip("以植物为圆心，在当前移动平面内按世界距离选择目标。")]
        private float radius = 3f;

        /// <summary>
        /// Read only for annulus types and clamped into [0, OuterRadius] by InnerRadius and by
        /// normalization. For example, inner 5 with outer 3 acts as 3.
        /// </summary>
        [SerializeField]
        [Tooltip("圆环的内边界；比该距离更近的目标不会被选中。")]
        private float innerRadius = 1f;

        /// <summary>
        /// Floored at 0.05 for annulus types, so a stored 0 reads as 0.05.
        /// </summary>
        [SerializeField]
        [Tooltip("圆环的外边界；比该距离更远的目标不会被选中。")]
        private float outerRadius = 3f;

        /// <summary>
        /// Floored at 1 by TargetCount and read only by NearestEnemy and NearestEnemiesInAnnulus.
        /// </summary>
        [SerializeField]
        [Tooltip("最多选择多少个距离最近的敌人。范围内目标不足时，只选择实际存在的目标。")]
        private int targetCount = 1;

        /// <summary>
        /// Zero when never stamped. Any value below RadiusSemanticsVersion triggers
        /// MigrateLegacyAllyRadius on the next serialization callback.
        /// </summary>
        [SerializeField]
        [HideInInspector]
        private int radiusSemanticsVersion;

        /// <summary>
        /// The preview fields are only stored and exposed here. ImportLegacy copies them from a
        /// ScriptableObject module, and PreviewLineWidth floors the width at 0.001.
        /// </summary>
        [SerializeField]
        [HideInInspector]
        private Material previewMaterial;

        [SerializeField]
        [HideInInspector]
        private Color previewColor = new(0.3f, 1f, 0.45f, 0.45f);

        [SerializeField]
        [HideInInspector]
        private float previewLineWidth = 0.035f;

        public PlantAbilityRangeType Type => type;
        /// <summary>
        /// Unconfigured means the type still holds the enum's default value.
        /// </summary>
        public bool IsConfigured => type != default(PlantAbilityRangeType);

        /// <summary>
        /// Effective search radius for every single-radius collector. Friendly grids report a fixed
        /// reach of 1 for the cross and 1.5 for the nine-grid. Annulus types report the outer edge.
        /// All other types report the stored radius floored at 0.05.
        /// </summary>
        public float Radius
        {
            get
            {
                if (IsFriendlyGridRange)
                    return GridShape == PlantGridRangeShape.NineGrid ? 1.5f : 1f;
                // Example: radius 0 on EnemiesInRadius yields 0.05, while EnemiesInAnnulus with
                // outerRadius 4 yields 4.
                return IsAnnulusRange ? OuterRadius : Mathf.Max(0.05f, radius);
            }
        }

        /// <summary>
        /// Non-annulus types always report 0, so summaries and collectors never exclude close
        /// targets for them.
        /// </summary>
        public float InnerRadius => IsAnnulusRange
            ? Mathf.Clamp(innerRadius, 0f, OuterRadius)
            : 0f;

        public float OuterRadius => IsAnnulusRange
            ? Mathf.Max(0.05f, outerRadius)
            : Mathf.Max(0.05f, radius);

        /// <summary>
        /// A stored 0 or negative count behaves as 1.
        /// </summary>
        public int TargetCount => Mathf.Max(1, targetCount);

        public bool IsFriendlyGridRange =>
            type == PlantAbilityRangeType.AdjacentAllies
            || type == PlantAbilityRangeType.NearbyAlliesIncludingSelf;

        /// <summary>
        /// Derived from type alone. NearbyAlliesIncludingSelf gives the nine-grid, and every other
        /// type reports Cross, even types that are not grid ranges.
        /// </summary>
        public PlantGridRangeShape GridShape =>
            type == PlantAbilityRangeType.NearbyAlliesIncludingSelf
                ? PlantGridRangeShape.NineGrid
                : PlantGridRangeShape.Cross;

        /// <summary>
        /// Returns the same value as GridShape, not the serialized adjacentShape field.
        /// </summary>
        [Obsolete("请改用 GridShape；该属性仅用于旧代码兼容。")]
        public PlantGridRangeShape AdjacentShape => GridShape;

        /// <summary>
        /// Every type that CollectTargets handles, except Self, appears in this list.
        /// </summary>
        public bool HasRadiusRange =>
            type == PlantAbilityRangeType.NearestEnemy
            || type == PlantAbilityRangeType.AdjacentAllies
            || type == PlantAbilityRangeType.TriggerSource
            || type == PlantAbilityRangeType.PlayerAttackTarget
            || type == PlantAbilityRangeType.Player
            || type == PlantAbilityRangeType.NearbyAlliesIncludingSelf
            || type == PlantAbilityRangeType.EnemiesInRadius
            || type == PlantAbilityRangeType.EnemiesInAnnulus
            || type == PlantAbilityRangeType.NearestEnemiesInAnnulus
            || type == PlantAbilityRangeType.FastestEnemy
            || type == PlantAbilityRangeType.FirstAllyInLineToward;

        public Material PreviewMaterial => previewMaterial;
        public Color PreviewColor => previewColor;
        public float PreviewLineWidth => Mathf.Max(0.001f, previewLineWidth);
        /// <summary>
        /// Same text as BuildSummary, rebuilt on each read.
        /// </summary>
        public string DisplayName => BuildSummary();

        /// <summary>
        /// Fixed module name for each type. Any type without a case gets the fallback text.
        /// </summary>
        public string ModuleType
        {
            get
            {
                switch (type)
                {
                    case PlantAbilityRangeType.NearestEnemy:
                        return "半径内最近敌人范围器";
                    case PlantAbilityRangeType.AdjacentAllies:
                        return "十字型友方植物范围器";
                    case PlantAbilityRangeType.TriggerSource:
                        return "本次触发来源范围器";
                    case PlantAbilityRangeType.Self:
                        return "自身范围器";
                    case PlantAbilityRangeType.PlayerAttackTarget:
                        return "Player 攻击目标范围器";
                    case PlantAbilityRangeType.Player:
                        return "半径内 Player 范围器";
                    case PlantAbilityRangeType.NearbyAlliesIncludingSelf:
                        return "九宫格型友方植物范围器";
                    case PlantAbilityRangeType.EnemiesInRadius:
                        return "半径内全部敌人范围器";
                    case PlantAbilityRangeType.EnemiesInAnnulus:
                        return "圆环内全部敌人范围器";
                    case PlantAbilityRangeType.NearestEnemiesInAnnulus:
                        return "圆环内最近 N 个敌人范围器";
                    case PlantAbilityRangeType.FastestEnemy:
                        return "半径内速度最快敌人范围器";
                    default:
                        return "未配置范围器";
                }
            }
        }

        /// <summary>
        /// Setup guidance text for each type, with the same cases as ModuleType.
        /// </summary>
        public string ConfigurationGuide
        {
            get
            {
                switch (type)
                {
                    case PlantAbilityRangeType.NearestEnemy:
                        return "配置搜索半径（米）与目标数量；按距离由近到远选取范围内敌人。";
                    case PlantAbilityRangeType.AdjacentAllies:
                        return "按田地格子选择上下左右四格中的友方植物，不包含施法植物自身格。";
                    case PlantAbilityRangeType.TriggerSource:
                        return "选择触发器写入上下文且位于配置半径内的来源，例如本次攻击者；超出半径时不生效。";
                    case PlantAbilityRangeType.Self:
                        return "只选择施法植物自身；无需额外参数。";
                    case PlantAbilityRangeType.PlayerAttackTarget:
                        return "选择 Player 攻击触发器写入且位于植物作用半径内的本次攻击目标；超出半径时不生效。";
                    case PlantAbilityRangeType.Player:
                        return "选择植物作用半径内距离最近的 Player；超出半径时没有目标。";
                    case PlantAbilityRangeType.NearbyAlliesIncludingSelf:
                        return "按田地格子选择周围八格中的友方植物，不包含施法植物自身格。";
                    case PlantAbilityRangeType.EnemiesInRadius:
                        return "按世界距离选择作用半径内全部存活敌人，不限制目标数量。";
                    case PlantAbilityRangeType.EnemiesInAnnulus:
                        return "按世界距离选择内半径（含）到外半径（含）之间的全部存活敌人。";
                    case PlantAbilityRangeType.NearestEnemiesInAnnulus:
                        return "按世界距离筛选内半径（含）到外半径（含）之间的存活敌人，再由近到远选择配置数量。";
                    case PlantAbilityRangeType.FastestEnemy:
                        return "在作用半径内选择实际移动速度最快的存活敌人；速度相同时选择距离植物更近的敌人。";
                    default:
                        return "请先选择范围器类型。";
                }
            }
        }

        /// <summary>
        /// True for the two types whose collectors cap their results at TargetCount.
        /// </summary>
        private bool HasTargetCount =>
            type == PlantAbilityRangeType.NearestEnemy
            || type == PlantAbilityRangeType.NearestEnemiesInAnnulus;

        /// <summary>
        /// Types that read innerRadius and outerRadius instead of radius. This flag switches the
        /// behaviour of Radius, InnerRadius and OuterRadius and of the serialization clamp.
        /// </summary>
        private bool IsAnnulusRange =>
            type == PlantAbilityRangeType.EnemiesInAnnulus
            || type == PlantAbilityRangeType.NearestEnemiesInAnnulus;

        private bool HasSingleRadiusRange =>
            HasRadiusRange && !IsAnnulusRange && !IsFriendlyGridRange;

        private bool HasVisibleRange => HasRadiusRange;

        /// <summary>
        /// Formats the effective property values, not the raw fields, with up to two decimals.
        /// Example: NearestEnemy with radius 2.5 and targetCount 0 uses the single-target form with
        /// 2.5, because TargetCount floors the count at 1.
        /// </summary>
        public string BuildSummary()
        {
            switch (type)
            {
                case PlantAbilityRangeType.NearestEnemy:
                    return TargetCount == 1
                        ? string.Format("半径 {0:0.##} 米内最近敌人", Radius)
                        : string.Format("半径 {0:0.##} 米内最近 {1} 个敌人", Radius, TargetCount);
                case PlantAbilityRangeType.AdjacentAllies:
                    return "十字型友方植物（不含自身）";
                case PlantAbilityRangeType.TriggerSource:
                    return string.Format("半径 {0:0.##} 米内本次触发来源", Radius);
                case PlantAbilityRangeType.Self:
                    return "自身";
                case PlantAbilityRangeType.PlayerAttackTarget:
                    return string.Format("半径 {0:0.##} 米内 Player 本次攻击目标", Radius);
                case PlantAbilityRangeType.Player:
                    return string.Format("半径 {0:0.##} 米内 Player", Radius);
                case PlantAbilityRangeType.NearbyAlliesIncludingSelf:
                    return "九宫格型友方植物（不含自身）";
                case PlantAbilityRangeType.EnemiesInRadius:
                    return string.Format("半径 {0:0.##} 米内全部敌人", Radius);
                case PlantAbilityRangeType.EnemiesInAnnulus:
                    return string.Format(
                        "距离 {0:0.##}–{1:0.##} 米圆环内全部敌人",
                        InnerRadius,
                        OuterRadius
                    );
                case PlantAbilityRangeType.NearestEnemiesInAnnulus:
                    return string.Format(
                        "距离 {0:0.##}–{1:0.##} 米圆环内最近 {2} 个敌人",
                        InnerRadius,
                        OuterRadius,
                        TargetCount
                    );
                case PlantAbilityRangeType.FastestEnemy:
                    return string.Format("半径 {0:0.##} 米内速度最快敌人", Radius);
                default:
                    return "未配置范围器";
            }
        }

        /// <summary>
        /// A null list yields 0. Any earlier contents are discarded.
        /// </summary>
        public int CollectTargets(
            PlantAbilityContext context,
            List<CharacterHealth> targets
        )
        {
            // The returned count equals targets.Count afterwards for every case. Unknown types
            // return 0 and leave the list empty.
            if (targets == null)
                return 0;
            // Clearing first means the list holds only this call's results. InsertByDistance
            // relies on that when it scans from index 0.
            targets.Clear();
            switch (type)
            {
                case PlantAbilityRangeType.NearestEnemy:
                    return CollectNearestEnemy(context, targets);
                case PlantAbilityRangeType.AdjacentAllies:
                    return CollectGridAllies(context, targets, PlantGridRangeShape.Cross);
                case PlantAbilityRangeType.TriggerSource:
                    // Only the context's Instigator is considered, and only while it is alive and
                    // within Radius of the source. A null context passes null and adds nothing.
                    AddContextTargetWithinRadius(context, targets, context?.Instigator);
                    return targets.Count;
                case PlantAbilityRangeType.Self:
                    // Self ignores distance and adds the source's own health when it is present
                    // and alive.
                    AddTarget(targets, context?.SourceHealth);
                    return targets.Count;
                case PlantAbilityRangeType.PlayerAttackTarget:
                    return CollectPlayerAttackTargets(context, targets);
                case PlantAbilityRangeType.Player:
                    return CollectPlayer(context, targets);
                case PlantAbilityRangeType.NearbyAlliesIncludingSelf:
                    return CollectGridAllies(context, targets, PlantGridRangeShape.NineGrid);
                case PlantAbilityRangeType.EnemiesInRadius:
                    return CollectEnemiesInRadius(context, targets);
                case PlantAbilityRangeType.EnemiesInAnnulus:
                    // int.MaxValue means no cap, which makes CollectEnemiesInAnnulus append in
                    // list order instead of sorting.
                    return CollectEnemiesInAnnulus(context, targets, int.MaxValue);
                case PlantAbilityRangeType.NearestEnemiesInAnnulus:
                    return CollectEnemiesInAnnulus(context, targets, TargetCount);
                case PlantAbilityRangeType.FastestEnemy:
                    return CollectFastestEnemy(context, targets);
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Each type-setting Configure method sets type plus the fields that type reads, clamped
        /// the way the properties clamp them. All of them except ConfigureSelf stamp
        /// RadiusSemanticsVersion.
        /// </summary>
        public void ConfigureNearestEnemy(float valueRadius, int valueTargetCount = 1)
        {
            type = PlantAbilityRangeType.NearestEnemy;
            radius = Mathf.Max(0.05f, valueRadius);
            targetCount = Mathf.Max(1, valueTargetCount);
            radiusSemanticsVersion = RadiusSemanticsVersion;
        }

        public void ConfigureAdjacentAllies(PlantGridRangeShape valueShape)
        {
            // The shape picks the type, and the stored radius is set to the same fixed grid reach
            // that Radius reports.
            var nineGrid = valueShape == PlantGridRangeShape.NineGrid;
            type = nineGrid
                ? PlantAbilityRangeType.NearbyAlliesIncludingSelf
                : PlantAbilityRangeType.AdjacentAllies;
            adjacentShape = valueShape;
            radius = nineGrid ? 1.5f : 1f;
            radiusSemanticsVersion = RadiusSemanticsVersion;
        }

        /// <summary>
        /// Maps a distance to a grid shape: anything above 1, with a 0.0001 margin, becomes the
        /// nine-grid. Example: 1.0 gives Cross and 1.5 gives NineGrid.
        /// </summary>
        public void ConfigureAllies(float valueRadius)
        {
            ConfigureAdjacentAllies(
                valueRadius > 1.0001f ? PlantGridRangeShape.NineGrid : PlantGridRangeShape.Cross
            );
        }

        public void ConfigureNearbyAlliesIncludingSelf(float valueRadius)
        {
            type = PlantAbilityRangeType.NearbyAlliesIncludingSelf;
            adjacentShape = PlantGridRangeShape.NineGrid;
            radius = 1.5f;
            radiusSemanticsVersion = RadiusSemanticsVersion;
        }

        public void ConfigureEnemiesInRadius(float valueRadius)
        {
            type = PlantAbilityRangeType.EnemiesInRadius;
            radius = Mathf.Max(0.05f, valueRadius);
            radiusSemanticsVersion = RadiusSemanticsVersion;
        }

        /// <summary>
        /// Outer is floored first so that the inner clamp uses the final outer edge. Example: inner
        /// 4 with outer 2 stores outer 2 and inner 2, a ring of zero width.
        /// </summary>
        public void ConfigureEnemiesInAnnulus(float valueInnerRadius, float valueOuterRadius)
        {
            type = PlantAbilityRangeType.EnemiesInAnnulus;
            outerRadius = Mathf.Max(0.05f, valueOuterRadius);
            innerRadius = Mathf.Clamp(valueInnerRadius, 0f, outerRadius);
            radiusSemanticsVersion = RadiusSemanticsVersion;
        }

        public void ConfigureNearestEnemiesInAnnulus(
            float valueInnerRadius,
            float valueOuterRadius,
            int valueTargetCount = 1
        )
        {
            type = PlantAbilityRangeType.NearestEnemiesInAnnulus;
            outerRadius = Mathf.Max(0.05f, valueOuterRadius);
            innerRadius = Mathf.Clamp(valueInnerRadius, 0f, outerRadius);
            targetCount = Mathf.Max(1, valueTargetCount);
            radiusSemanticsVersion = RadiusSemanticsVersion;
        }

        public void ConfigureFastestEnemy(float valueRadius)
        {
            type = PlantAbilityRangeType.FastestEnemy;
            radius = Mathf.Max(0.05f, valueRadius);
            radiusSemanticsVersion = RadiusSemanticsVersion;
        }

        /// <summary>
        /// Defaults to 10 when called without a radius, which is the value ImportLegacy uses for
        /// trigger-source modules.
        /// </summary>
        public void ConfigureTriggerSource(float valueRadius = 10f)
        {
            type = PlantAbilityRangeType.TriggerSource;
            radius = Mathf.Max(0.05f, valueRadius);
            radiusSemanticsVersion = RadiusSemanticsVersion;
        }

        /// <summary>
        /// Self reads no range fields, so none are touched and no radius stamp is written.
        /// </summary>
        public void ConfigureSelf()
        {
            type = PlantAbilityRangeType.Self;
        }

        public void ConfigurePlayerAttackTarget(float valueRadius = 3f)
        {
            type = PlantAbilityRangeType.PlayerAttackTarget;
            radius = Mathf.Max(0.05f, valueRadius);
            radiusSemanticsVersion = RadiusSemanticsVersion;
        }

        public void ConfigurePlayer(float valueRadius)
        {
            type = PlantAbilityRangeType.Player;
            radius = Mathf.Max(0.05f, valueRadius);
            radiusSemanticsVersion = RadiusSemanticsVersion;
        }

        public void ConfigurePreview(Material material, Color color, float lineWidth)
        {
            previewMaterial = material;
            previewColor = color;
            previewLineWidth = Mathf.Max(0.001f, lineWidth);
        }

        /// <summary>
        /// Copies a ScriptableObject range module into this configuration. For null or any module
        /// type without a case, it returns false and changes nothing.
        /// </summary>
        public bool ImportLegacy(PlantAbilityRangeModule legacy)
        {
            if (legacy == null)
                return false;
            switch (legacy)
            {
                case NearestEnemyPlantAbilityRangeModule nearest:
                    // Only the module's Range carries over. targetCount takes its default of 1,
                    // which matches that module's single-nearest selection.
                    ConfigureNearestEnemy(nearest.Range);
                    break;
                case AdjacentAlliesPlantAbilityRangeModule adjacent:
                    ConfigureAdjacentAllies(adjacent.Shape);
                    break;
                case TriggerSourcePlantAbilityRangeModule _:
                    ConfigureTriggerSource();
                    break;
                case SelfPlantAbilityRangeModule _:
                    ConfigureSelf();
                    break;
                default:
                    return false;
            }

            // Runs only after a match and overwrites any preview settings held before.
            ConfigurePreview(legacy.PreviewMaterial, legacy.PreviewColor, legacy.PreviewLineWidth);
            return true;
        }

        /// <summary>
        /// Scans every active CharacterHealth rather than the enemy faction list, keeps candidates
        /// whose faction mask includes Enemy, and skips the source's own health.
        /// </summary>
        private int CollectNearestEnemy(
            PlantAbilityContext context,
            List<CharacterHealth> targets
        )
        {
            var source = context?.Source;
            if (source == null)
                return 0;
            // Squared values avoid a square root per candidate. Example: Radius 3 gives 9, so an
            // enemy at planar offset (2, 2), squared 8, is in range, and one exactly at 9 is kept
            // too.
            var maxDistance = Radius * Radius;
            var plane = MovementPlaneUtility.Resolve(source);
            // origin is the source's position projected into its movement plane. Every distance
            // below is measured in that 2D plane.
            var origin = MovementPlaneUtility.WorldToPlanar(source.transform.position, plane);
            var candidates = CharacterHealth.AllActive;
            for (var i = 0; i < candidates.Count; i++)
            {
                var candidate = candidates[i];
                if (candidate == null
                    || !candidate.IsAlive
                    || candidate == source.Health
                    || (candidate.Faction.ToMask() & CombatFactionMask.Enemy) == 0)
                    continue;
                var distance = PlanarSqrDistance(candidate, origin, plane);
                if (distance > maxDistance)
                    continue;
                // Keeps the list sorted nearest first and capped at TargetCount as candidates
                // arrive.
                InsertByDistance(targets, candidate, distance, origin, plane, TargetCount);
            }

            return targets.Count;
        }

        private int CollectGridAllies(
            PlantAbilityContext context,
            List<CharacterHealth> targets,
            PlantGridRangeShape shape
        )
        {
            var source = context?.Source;
            if (source == null)
                return 0;
            // PlantGridTargetResolver fills a fresh list of plants for the given shape. Each
            // plant's health then goes through AddTarget, which drops null, dead or repeated
            // entries.
            var plants = new List<PlantInstance>();
            PlantGridTargetResolver.CollectPlants(source, shape, plants);
            foreach (var plant in plants)
                AddTarget(targets, plant != null ? plant.Health : null);
            return targets.Count;
        }

        private int CollectEnemiesInRadius(
            PlantAbilityContext context,
            List<CharacterHealth> targets
        )
        {
            var source = context?.Source;
            if (source == null)
                return 0;
            // Adding 0.0001 to the squared radius gives a small tolerance at the edge.
            var maxDistance = Radius * Radius + 0.0001f;
            var plane = MovementPlaneUtility.Resolve(source);
            var origin = MovementPlaneUtility.WorldToPlanar(source.transform.position, plane);
            // Reads the enemy bucket of the per-faction index by the enum's integer value. Results
            // keep that list's order and are neither sorted nor capped.
            var enemies = CharacterHealth.ByFaction[(int)CombatFaction.Enemy];
            for (var i = 0; i < enemies.Count; i++)
            {
                var enemy = enemies[i];
                if (enemy == null || !enemy.IsAlive)
                    continue;
                if (PlanarSqrDistance(enemy, origin, plane) <= maxDistance)
                    AddTarget(targets, enemy);
            }

            return targets.Count;
        }

        private int CollectPlayer(
            PlantAbilityContext context,
            List<CharacterHealth> targets
        )
        {
            var source = context?.Source;
            if (source == null)
                return 0;
            // bestDistance starts at the tolerant radius squared, so the first player inside it is
            // accepted. A later player at an equal distance replaces the earlier one, because only
            // larger distances are skipped.
            var bestDistance = Radius * Radius + 0.0001f;
            CharacterHealth nearest = null;
            var plane = MovementPlaneUtility.Resolve(source);
            var origin = MovementPlaneUtility.WorldToPlanar(source.transform.position, plane);
            var players = CharacterHealth.ByFaction[(int)CombatFaction.Player];
            for (var i = 0; i < players.Count; i++)
            {
                var player = players[i];
                if (player == null || !player.IsAlive)
                    continue;
                var distance = PlanarSqrDistance(player, origin, plane);
                if (distance > bestDistance)
                    continue;
                bestDistance = distance;
                nearest = player;
            }

            // AddTarget ignores null, so with no player in range the list stays empty.
            AddTarget(targets, nearest);
            return targets.Count;
        }

        private bool AddContextTargetWithinRadius(
            PlantAbilityContext context,
            List<CharacterHealth> targets,
            CharacterHealth target
        )
        {
            // Nothing is added when the target is out of range or dead.
            return IsContextTargetWithinRadius(context, target) && AddTarget(targets, target);
        }

        private int CollectPlayerAttackTargets(
            PlantAbilityContext context,
            List<CharacterHealth> targets
        )
        {
            // If the context carries an attack whose owner is in the Player faction, that attack
            // expands the trigger target into its own set of targets. Otherwise only the trigger
            // target itself is used.
            var triggerTarget = context?.TriggerTarget;
            var attack = context?.InstigatorAttack;
            if (attack != null
                && attack.OwnerHealth != null
                && attack.OwnerHealth.Faction == CombatFaction.Player)
                attack.CollectAttackTargets(triggerTarget, targets);
            else
                AddTarget(targets, triggerTarget);

            // Filters afterwards, walking backwards so RemoveAt does not shift indices still to be
            // visited. This also drops null or dead entries, and removes everything when the
            // context has no source.
            for (var i = targets.Count - 1; i >= 0; i--)
            {
                if (!IsContextTargetWithinRadius(context, targets[i]))
                    targets.RemoveAt(i);
            }

            return targets.Count;
        }

        private int CollectEnemiesInAnnulus(
            PlantAbilityContext context,
            List<CharacterHealth> targets,
            int maximumTargetCount
        )
        {
            var source = context?.Source;
            if (source == null)
                return 0;
            // The inner bound is loosened by 0.0001 and floored at 0, and the outer bound is
            // widened by 0.0001, so both edges count as inside. Example: inner 1 and outer 3 give
            // a squared window of 0.9999 to 9.0001.
            var minDistance = Mathf.Max(0f, InnerRadius * InnerRadius - 0.0001f);
            var maxDistance = OuterRadius * OuterRadius + 0.0001f;
            var plane = MovementPlaneUtility.Resolve(source);
            var origin = MovementPlaneUtility.WorldToPlanar(source.transform.position, plane);
            var enemies = CharacterHealth.ByFaction[(int)CombatFaction.Enemy];
            for (var i = 0; i < enemies.Count; i++)
            {
                var enemy = enemies[i];
                if (enemy == null || !enemy.IsAlive)
                    continue;
                var distance = PlanarSqrDistance(enemy, origin, plane);
                if (distance < minDistance || distance > maxDistance)
                    continue;
                // Uncapped mode appends in faction-list order. Capped mode keeps the nearest
                // maximumTargetCount enemies, sorted.
                if (maximumTargetCount == int.MaxValue)
                    AddTarget(targets, enemy);
                else
                    InsertByDistance(targets, enemy, distance, origin, plane, maximumTargetCount);
            }

            return targets.Count;
        }

        private int CollectFastestEnemy(
            PlantAbilityContext context,
            List<CharacterHealth> targets
        )
        {
            var source = context?.Source;
            if (source == null)
                return 0;
            // Picks one enemy by highest EffectiveMoveSpeed, read from a CharacterMotor2D on the
            // enemy or on a parent. An enemy with no motor counts as speed 0.
            var maxDistance = Radius * Radius + 0.0001f;
            var bestSpeed = float.NegativeInfinity;
            var bestDistance = float.PositiveInfinity;
            CharacterHealth fastest = null;
            var plane = MovementPlaneUtility.Resolve(source);
            var origin = MovementPlaneUtility.WorldToPlanar(source.transform.position, plane);
            var enemies = CharacterHealth.ByFaction[(int)CombatFaction.Enemy];
            for (var i = 0; i < enemies.Count; i++)
            {
                var enemy = enemies[i];
                if (enemy == null || !enemy.IsAlive)
                    continue;
                var distance = PlanarSqrDistance(enemy, origin, plane);
                if (distance > maxDistance)
                    continue;
                var motor = enemy.GetComponent<CharacterMotor2D>();
                if (motor == null)
                    motor = enemy.GetComponentInParent<CharacterMotor2D>();
                var speed = motor != null ? motor.EffectiveMoveSpeed : 0f;
                // Speeds within 0.0001 count as equal, and the tie goes to the smaller distance.
                // Example: with a best of 4.0 at squared 9, a candidate at 4.00005 and squared 4
                // ties and is closer, so it replaces the best. A candidate at 4.1 replaces it at
                // any distance.
                var faster = fastest == null || speed > bestSpeed + 0.0001f;
                var closerAtSameSpeed = fastest != null
                    && Mathf.Abs(speed - bestSpeed) <= 0.0001f
                    && distance < bestDistance;
                if (!faster && !closerAtSameSpeed)
                    continue;
                fastest = enemy;
                bestSpeed = speed;
                bestDistance = distance;
            }

            AddTarget(targets, fastest);
            return targets.Count;
        }

        /// <summary>
        /// Shared range test for targets supplied by the context. It needs a source and a living
        /// target, and checks planar squared distance against Radius squared plus 0.0001.
        /// </summary>
        private bool IsContextTargetWithinRadius(PlantAbilityContext context, CharacterHealth target)
        {
            var source = context?.Source;
            if (source == null || target == null || !target.IsAlive)
                return false;
            var plane = MovementPlaneUtility.Resolve(source);
            var origin = MovementPlaneUtility.WorldToPlanar(source.transform.position, plane);
            return PlanarSqrDistance(target, origin, plane) <= Radius * Radius + 0.0001f;
        }

        /// <summary>
        /// Normalizing on both save and load keeps stored values in range whichever path runs.
        /// </summary>
        public void OnBeforeSerialize()
        {
            NormalizeSerializedRanges();
        }

        public void OnAfterDeserialize()
        {
            NormalizeSerializedRanges();
        }

        /// <summary>
        /// Runs the ally migration first. Then, for annulus types only, it applies the same outer
        /// floor and inner clamp that the setters use.
        /// </summary>
        private void NormalizeSerializedRanges()
        {
            MigrateLegacyAllyRadius();
            if (!IsAnnulusRange)
                return;
            outerRadius = Mathf.Max(0.05f, outerRadius);
            innerRadius = Mathf.Clamp(innerRadius, 0f, outerRadius);
        }

        /// <summary>
        /// One-time upgrade for records stamped below RadiusSemanticsVersion. An AdjacentAllies
        /// record becomes the nine-grid type if its shape says so or its radius exceeds 1, and any
        /// friendly grid then gets its fixed radius. Example: AdjacentAllies with Cross and radius
        /// 2 becomes NearbyAlliesIncludingSelf with radius 1.5. The stamp is written for every
        /// type, so the upgrade never repeats.
        /// </summary>
        private void MigrateLegacyAllyRadius()
        {
            if (radiusSemanticsVersion >= RadiusSemanticsVersion)
                return;
            if (type == PlantAbilityRangeType.AdjacentAllies)
            {
                var nineGrid = adjacentShape == PlantGridRangeShape.NineGrid || radius > 1.0001f;
                type = nineGrid
                    ? PlantAbilityRangeType.NearbyAlliesIncludingSelf
                    : PlantAbilityRangeType.AdjacentAllies;
            }

            if (IsFriendlyGridRange)
            {
                adjacentShape = GridShape;
                radius = GridShape == PlantGridRangeShape.NineGrid ? 1.5f : 1f;
            }

            radiusSemanticsVersion = RadiusSemanticsVersion;
        }

        /// <summary>
        /// Resets the fields the current type reads to starting values. Ally grids get their grid
        /// reach, TriggerSource, PlayerAttackTarget and FastestEnemy get radius 3, and
        /// EnemiesInRadius gets 2. Annulus types get a ring from 1 to 3, with the count reset to 1
        /// for NearestEnemiesInAnnulus. NearestEnemy, Player and Self are left untouched and
        /// unstamped.
        /// </summary>
        private void HandleRangeTypeChanged()
        {
            if (type == PlantAbilityRangeType.AdjacentAllies
                || type == PlantAbilityRangeType.NearbyAlliesIncludingSelf)
            {
                adjacentShape = GridShape;
                radius = GridShape == PlantGridRangeShape.NineGrid ? 1.5f : 1f;
                radiusSemanticsVersion = RadiusSemanticsVersion;
                return;
            }

            if (type == PlantAbilityRangeType.TriggerSource
                || type == PlantAbilityRangeType.PlayerAttackTarget)
            {
                radius = 3f;
                radiusSemanticsVersion = RadiusSemanticsVersion;
                return;
            }

            if (type == PlantAbilityRangeType.EnemiesInRadius)
            {
                radius = 2f;
                radiusSemanticsVersion = RadiusSemanticsVersion;
                return;
            }

            if (type == PlantAbilityRangeType.FastestEnemy)
            {
                radius = 3f;
                radiusSemanticsVersion = RadiusSemanticsVersion;
                return;
            }

            if (IsAnnulusRange)
            {
                innerRadius = 1f;
                outerRadius = 3f;
                if (type == PlantAbilityRangeType.NearestEnemiesInAnnulus)
                    targetCount = 1;
                radiusSemanticsVersion = RadiusSemanticsVersion;
            }
        }

        /// <summary>
        /// Measures from the target's TargetTransform, projected into the same plane as the origin,
        /// and returns the squared distance.
        /// </summary>
        private static float PlanarSqrDistance(
            CharacterHealth target,
            Vector2 origin,
            ExplorationMovementPlane plane
        )
        {
            return (MovementPlaneUtility.WorldToPlanar(target.TargetTransform.position, plane) - origin)
                .sqrMagnitude;
        }

        /// <summary>
        /// Insertion step of a bounded list sorted nearest first. It walks past every entry at or
        /// below the candidate's distance, so ties keep their arrival order. Example: with cap 2
        /// and entries at squared 1 and 4, a candidate at 4 lands at index 2 and is skipped. A
        /// candidate at 2 lands at index 1, and the entry at 4 is trimmed.
        /// </summary>
        private static void InsertByDistance(
            List<CharacterHealth> targets,
            CharacterHealth candidate,
            float distance,
            Vector2 origin,
            ExplorationMovementPlane plane,
            int maximumCount
        )
        {
            var insertAt = 0;
            while (insertAt < targets.Count
                && PlanarSqrDistance(targets[insertAt], origin, plane) <= distance)
                ++insertAt;
            if (insertAt >= maximumCount)
                return;
            targets.Insert(insertAt, candidate);
            if (targets.Count > maximumCount)
                targets.RemoveAt(targets.Count - 1);
        }

        /// <summary>
        /// Gate for the unsorted appends: it rejects null, dead or already-present entries and
        /// reports whether it added one.
        /// </summary>
        private static bool AddTarget(List<CharacterHealth> targets, CharacterHealth target)
        {
            if (target == null || !target.IsAlive || targets.Contains(target))
                return false;
            targets.Add(target);
            return true;
        }
    }
}
