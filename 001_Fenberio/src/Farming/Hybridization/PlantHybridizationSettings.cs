/*
 * Holds shared tuning values for plant hybridization, growth timing, seed and mature visuals,
 * expression jitter, role styling and harvest drops, together with the calculations that consume
 * them. Numeric properties clamp on read, and most setters apply the same clamps, so an
 * out-of-range asset value still produces a usable value. Hybrid odds flow from Evaluate or
 * EvaluateForPreview into EvaluateCore, which calls CalculatePartInheritanceChance once each for
 * head, body and root; that combines per-rarity inheritance factors with per-seed weights.
 * OnEnable normalizes the rarity factor list and the appearance mappings; the rarity setters
 * normalize the factor list again before writing. Every random helper has an overload taking a
 * normalized roll, so callers can drive its outcome directly.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;

namespace Fenberio.Farming.Hybridization
{
    // 集中保存可调平衡数值，避免界面和控制器分别维护导致实际概率不一致。
    [CreateAssetMenu(fileName = "PlantHybridizationSettings", menuName = "Fenberio/Farming/Hybridization/Settings")]
    public sealed class PlantHybridizationSettings : ScriptableObject
    {
        [Header("界面与选取")]
        [SerializeField, Tooltip("老虎机界面通过按住并向下拖动拉杆开始杂交；经典界面保留原有按钮与三列布局。两种模式共用同一套投入、概率与产物逻辑。")]
        private PlantHybridizationInterfaceMode interfaceMode;
        [SerializeField, Tooltip("关闭时每类只继承一个部件。打开后左右亲本的同类部件可同时遗传；功能相同的重复部件只保留稀有度最高者，不会升级词条。")]
        private bool allowRepeatedTerms = false;
        /// <summary>
        /// Read through MaximumParentResultRerolls, which turns a negative asset value into 0;
        /// SetMaximumParentResultRerolls applies the same floor.
        /// </summary>
        [SerializeField, Tooltip("每颗杂交种子独立计算。若头、身、根的完整部件组合与任一原亲本完全相同，则重新计算整颗种子的继承结果；达到该次数后接受最后一次结果。0 表示不重掷。")]
        private int maximumParentResultRerolls = 1;
        /// <summary>
        /// Hidden from the inspector, so it changes only through SetRequireFullSeedGroupPerParent
        /// or serialized data; this class only stores and exposes it.
        /// </summary>
        [SerializeField, HideInInspector] private bool requireFullSeedGroupPerParent = false;

        [Header("杂交外观")]
        [SerializeField, HideInInspector, Tooltip("保留用于兼容旧资源。当前固定按三部件组合 Sprite 映射优先、连接点合成兜底；3×4 网格动态合成已归档。")]
        private PlantHybridAppearanceMode appearanceMode;
        /// <summary>
        /// Searched in list order by TryGetCombinationAppearance and TryGetAppearanceById, so list
        /// order decides which of two matching mappings wins; SetAppearanceMappings re-sorts the
        /// list by id.
        /// </summary>
        [SerializeField, HideInInspector, Tooltip("前三列精确匹配最终主要头部、身体、根部。命中时统一使用一张完整植物 Sprite 及其表情变换；未命中时按部件连接点合成。")]
        private List<PlantHybridAppearanceMapping> appearanceMappings = new List<PlantHybridAppearanceMapping>();
        /// <summary>
        /// GrowthHoursPerPoint floors this at 0.01 game hours, so a zero or negative asset value
        /// still gives a positive interval per point.
        /// </summary>
        [SerializeField, Tooltip("所有原生植物和杂交植物共用。每累计该游戏时长增加 1 点成长值；数值越小，成长越快。")]
        private float growthHoursPerPoint = 3f;
        /// <summary>
        /// DayGrowthSpeedMultiplier floors this at 0, so a negative value reads as a pause rather
        /// than reverse growth.
        /// </summary>
        [SerializeField, Tooltip("所有原生植物和杂交植物共用该倍率，不再针对单株植物配置。1 为正常速度，0 表示白天暂停成长。")]
        private float dayGrowthSpeedMultiplier = 2f;
        [SerializeField, Tooltip("所有原生植物和杂交植物共用该倍率，不再针对单株植物配置。1 为正常速度，0 表示夜晚暂停成长。")]
        private float nightGrowthSpeedMultiplier = 1f;
        /// <summary>
        /// DryDamageHoursPerPoint floors this at 0.01 game hours, the same floor used for the
        /// growth interval.
        /// </summary>
        [FormerlySerializedAs("dryDamageSecondsPerPoint"), SerializeField, Tooltip("种植植物所在田地水量为 0 时，每累计该游戏时长扣除 1 点生命；田地重新有水后会清空本轮计时。")]
        private float dryDamageHoursPerPoint = 30f;
        /// <summary>
        /// This field and the two below are recreated with these same colors by
        /// GetPlantRoleSlotBackground if they ever deserialize as null.
        /// </summary>
        [SerializeField, Tooltip("仅攻击型植物种子占用物品槽时，显示在 Slot/Back 上的 Sprite 与颜色。")]
        private PlantRoleSlotBackgroundStyle attackRoleSlotBackground =
            new PlantRoleSlotBackgroundStyle(new Color(196f / 255f, 78f / 255f, 55f / 255f));
        [SerializeField, Tooltip("仅防御型植物种子占用物品槽时，显示在 Slot/Back 上的 Sprite 与颜色。")]
        private PlantRoleSlotBackgroundStyle defenseRoleSlotBackground =
            new PlantRoleSlotBackgroundStyle(new Color(60f / 255f, 123f / 255f, 188f / 255f));
        [SerializeField, Tooltip("仅辅助型植物种子占用物品槽时，显示在 Slot/Back 上的 Sprite 与颜色。")]
        private PlantRoleSlotBackgroundStyle supportRoleSlotBackground =
            new PlantRoleSlotBackgroundStyle(new Color(74f / 255f, 155f / 255f, 89f / 255f));
        /// <summary>
        /// GetPlantRoleIcon returns the support icon for any role that is neither Attack nor
        /// Defense.
        /// </summary>
        [SerializeField, Tooltip("图鉴和地图悬浮详情中，攻击定位植物使用的通用图标。")]
        private Sprite attackRoleIcon;
        [SerializeField, Tooltip("图鉴和地图悬浮详情中，防御定位植物使用的通用图标。")]
        private Sprite defenseRoleIcon;
        [SerializeField, Tooltip("图鉴和地图悬浮详情中，辅助定位植物使用的通用图标。")]
        private Sprite supportRoleIcon;
        /// <summary>
        /// The inspector Range limits manual edits, and SeedVisualScale also floors the value at
        /// 0.05 for values set any other way.
        /// </summary>
        [SerializeField, Range(0.05f, 1f), Tooltip("局内种子状态复用成熟植物外观，并对 Visual 原始缩放乘以该值；不会影响背包和图鉴中的种子图标。")]
        private float seedVisualScale = 0.4f;
        [SerializeField, Tooltip("局内种子状态在 Visual 原始局部位置上追加的 Y 轴偏移。")]
        private float seedVisualYOffset;
        /// <summary>
        /// The three hidden growing-stage fields below are exposed read-only; GrowingVisualScale
        /// floors the scale at 0.05.
        /// </summary>
        [SerializeField, HideInInspector] private float growingVisualYOffset;
        [SerializeField, HideInInspector] private float growingVisualScale = 0.7f;
        [SerializeField, HideInInspector] private Sprite growingExpression;
        /// <summary>
        /// MatureVisualScaleRange swaps the ends if they are inverted and floors both at 0.05, so
        /// (1.2, 0.8) reads as (0.8, 1.2).
        /// </summary>
        [SerializeField, Tooltip("每株植物首次进入成熟阶段时，在该范围内随机一次并保持结果。缩放乘在 Visual 预制体的原始缩放上。")]
        private Vector2 matureVisualScaleRange = new Vector2(0.9f, 1.1f);
        /// <summary>
        /// RollDefaultExpressionSet skips null entries when picking; SetDefaultExpressionSets
        /// stores no nulls or duplicates.
        /// </summary>
        [SerializeField, Tooltip("每株成熟种植植物首次显示表情时，从有效套装中随机一套并保持不变。植物自身显式配置的表情套装优先。")]
        private List<PlantExpressionSetDefinition> defaultExpressionSets = new List<PlantExpressionSetDefinition>();
        /// <summary>
        /// Offsets apply to the normalized expression anchor, and RollExpressionTransformJitter
        /// clamps the jittered anchor back into 0 to 1.
        /// </summary>
        [SerializeField, Tooltip("每次合成表情时，在原锚点上分别沿 X/Y 随机增减的最大归一化距离。0.012 约等于 512 像素图上的 6 像素。")]
        private Vector2 expressionPositionJitter = new Vector2(0.012f, 0.012f);
        /// <summary>
        /// The inspector caps this at 0.25, but ExpressionScaleJitter and
        /// SetExpressionTransformJitter accept up to 0.95, which keeps the lower factor 1 − jitter
        /// above zero.
        /// </summary>
        [SerializeField, Range(0f, 0.25f), Tooltip("每次合成表情时，在原缩放上随机乘以 1±该比例；0.03 表示 ±3%。")]
        private float expressionScaleJitter = 0.03f;
        [SerializeField, Tooltip("每次合成表情时，在原旋转角度上随机增减的最大角度。")]
        private float expressionRotationJitter = 2.5f;
        [SerializeField, Tooltip("植物由第一个状态进入成熟状态后，在植物所在位置播放一次的通用特效。非循环粒子会按实际最长生命周期自动回收。")]
        private GameObject stageGrowthEffectPrefab;
        [SerializeField, Tooltip("默认开启。昼夜变化时让成熟植物绕 Sprite 的 Y 轴翻转，在侧面不可见的瞬间切换 Sprite，并播放 Punch Scale；关闭后直接切换 Sprite。")]
        private bool useAnimatedDayNightSpriteTransition = true;
        /// <summary>
        /// The day-night timing values are clamped on read: both durations to at least 0.01,
        /// vibrato to at least 1, and elasticity into 0 to 1.
        /// </summary>
        [SerializeField] private float dayNightFlipDuration = 0.45f;
        [SerializeField, Tooltip("参考 Player 跳跃：先横向变宽、纵向压扁，再回弹为横向收窄、纵向拉长。数值按植物当前缩放比例计算；0 表示不播放缩放变化。")] private float dayNightPunchScale = 0.12f;
        [SerializeField] private float dayNightPunchDuration = 0.4f;
        [SerializeField] private int dayNightPunchVibrato = 4;
        [SerializeField, Range(0f, 1f)] private float dayNightPunchElasticity = 0.65f;
        [Header("基因存活力")]
        [SerializeField, HideInInspector, Tooltip("差异矩阵沿用成对配置；种群圆环按照列表顺序等分圆周，并以顺／逆时针最短距离自动计算 0～1 的不兼容度。")] private PlantFamilyDifferenceMode familyDifferenceMode;
        /// <summary>
        /// MaximumFamilyDifferenceValue floors this at 1, so GetNormalizedFamilyDifference never
        /// divides by zero.
        /// </summary>
        [SerializeField, HideInInspector, Tooltip("种群差异矩阵达到该值时视为 100% 基因不兼容。差异只削弱种子投入造成的定向选育，概率最终向双方基因存活力决定的自然竞争结果收敛。")]
        private int maximumFamilyDifferenceValue = 10;
        /// <summary>
        /// MaximumFamilyInstabilityPull and its setter clamp to 0 to 0.95, matching the inspector
        /// Range.
        /// </summary>
        [SerializeField, HideInInspector, Range(0f, 0.95f), Tooltip("基因完全不兼容时，消除人工选育倾向的比例。0 表示兼容性不影响投种；0.75 表示消除投种倾向的 75%，让存活力更高的常见基因获得更多话语权。为避免玩家投入完全失效，最高限制为 0.95。")]
        private float maximumFamilyInstabilityPull = 0.75f;
        /// <summary>
        /// BasePartInheritanceWeight floors this at 0.0001, so a side with zero seeds still keeps a
        /// nonzero weight whenever its rarity factor is positive.
        /// </summary>
        [SerializeField, Tooltip("即使没有为对应词条分配种子，亲本基因仍以该基础权重进入遗传池。")]
        private float basePartInheritanceWeight = 1f;
        [SerializeField, Tooltip("对应词条每分配一粒种子，在基础权重上增加的人工定向选育权重。")]
        private float partInheritanceWeightPerSeed = 1f;
        /// <summary>
        /// The minimum and maximum chance properties swap the two values if they are inverted, so
        /// the clamp in CalculatePartInheritanceChance always has a valid range.
        /// </summary>
        [SerializeField, Range(0f, 0.5f), Tooltip("任何一侧的部件都不会低于该继承率，避免被投入数量完全排除。")]
        private float minimumPartInheritanceChance = 0.05f;
        [SerializeField, Range(0.5f, 1f), Tooltip("任何一侧的部件都不会高于该继承率，避免通过投入种子完全锁定结果。")]
        private float maximumPartInheritanceChance = 0.95f;
        /// <summary>
        /// Pairwise entries used in matrix mode; GetFamilyDifference returns the first entry whose
        /// Matches accepts the pair and falls back to the maximum difference if none does.
        /// </summary>
        [SerializeField, HideInInspector]
        private List<PlantFamilyDifference> familyDifferences = new List<PlantFamilyDifference>();
        /// <summary>
        /// RarityDifferencePerTier floors this at 1.
        /// </summary>
        [SerializeField, HideInInspector, Tooltip("三个部件两两之间的差异值总和，每达到该数值，最终稀有度提升一级。")]
        private int rarityDifferencePerTier = 3;
        /// <summary>
        /// Used by GetPartStatRarityScore, which subtracts each part's growth contribution times
        /// this weight; the property floors it at 0.
        /// </summary>
        [SerializeField, Tooltip("成长值代表形成战力所需成本；成长值越低越容易收获，因此最终植物稀有度越高。三个部件的成长值会按该权重从稀有度评分中扣除。")]
        private float growthRarityPenaltyPerPoint = 0.5f;
        [SerializeField, Tooltip("生命值代表持续存活与产出能力；生命值越高，最终植物稀有度越高。三个部件的生命值会按该权重加入稀有度评分。")]
        private float vitalityRarityBonusPerPoint = 0.25f;
        /// <summary>
        /// Hidden list read only in circular mode; GetCircularFamilyDifference measures the
        /// distance between list positions, and SynchronizeCircularFamilyOrder and
        /// MoveCircularFamily edit it.
        /// </summary>
        [SerializeField, HideInInspector, Tooltip("列表从任意起点沿顺时针排列。所有种群会被等距放置；首尾相邻，差异取顺／逆时针中的最短距离，并归一化为 0～1。")]
        private List<PlantFamilyDefinition> circularFamilyOrder = new List<PlantFamilyDefinition>();
        /// <summary>
        /// EnsureRarityFactorEntries keeps one entry per rarity, sorted by rarity; lookups fall
        /// back to the built-in defaults when an entry is missing.
        /// </summary>
        [SerializeField]
        private List<PlantRarityHybridFactor> rarityFactors = new List<PlantRarityHybridFactor>();
        /// <summary>
        /// OutputSeedAmount floors this at 1, so each hybridization yields at least one seed.
        /// </summary>
        [SerializeField] private int outputSeedAmount = 1;
        /// <summary>
        /// Starts with three equally weighted options, amounts 1, 2 and 3, so each amount has a
        /// one-in-three chance until the asset is edited.
        /// </summary>
        [SerializeField, Tooltip("所有种植植物共用。成熟植物收获时必定掉落种子；先按权重抽取一项，再生成该项配置的种子数量。权重为 0 的项不会被抽中。")]
        private List<PlantHarvestSeedDropOption> harvestSeedDropOptions = CreateDefaultHarvestSeedDropOptions();
        public PlantHybridizationInterfaceMode InterfaceMode => interfaceMode;
        public bool AllowRepeatedTerms => allowRepeatedTerms;
        public int MaximumParentResultRerolls => Mathf.Max(0, maximumParentResultRerolls);
        public bool RequireFullSeedGroupPerParent => requireFullSeedGroupPerParent;
        public PlantHybridAppearanceMode AppearanceMode => appearanceMode;
        public PlantFamilyDifferenceMode FamilyDifferenceMode => familyDifferenceMode;
        public IReadOnlyList<PlantHybridAppearanceMapping> AppearanceMappings => appearanceMappings;
        public float GrowthHoursPerPoint => Mathf.Max(0.01f, growthHoursPerPoint);
        public float DayGrowthSpeedMultiplier => Mathf.Max(0f, dayGrowthSpeedMultiplier);
        public float NightGrowthSpeedMultiplier => Mathf.Max(0f, nightGrowthSpeedMultiplier);
        public float DryDamageHoursPerPoint => Mathf.Max(0.01f, dryDamageHoursPerPoint);
        public Sprite AttackRoleIcon => attackRoleIcon;
        public Sprite DefenseRoleIcon => defenseRoleIcon;
        public Sprite SupportRoleIcon => supportRoleIcon;
        public float SeedVisualScale => Mathf.Max(0.05f, seedVisualScale);
        public float SeedVisualYOffset => seedVisualYOffset;
        public float GrowingVisualScale => Mathf.Max(0.05f, growingVisualScale);
        public float GrowingVisualYOffset => growingVisualYOffset;
        /// <summary>
        /// Recomputed on each read, so a hand-edited inverted range still gives a usable minimum
        /// and maximum.
        /// </summary>
        public Vector2 MatureVisualScaleRange => new Vector2(Mathf.Max(0.05f, Mathf.Min(matureVisualScaleRange.x, matureVisualScaleRange.y)), Mathf.Max(0.05f, Mathf.Max(matureVisualScaleRange.x, matureVisualScaleRange.y)));
        public System.Collections.Generic.IReadOnlyList<PlantExpressionSetDefinition> DefaultExpressionSets => defaultExpressionSets;
        public Vector2 ExpressionPositionJitter => new Vector2(Mathf.Max(0f, expressionPositionJitter.x), Mathf.Max(0f, expressionPositionJitter.y));
        public float ExpressionScaleJitter => Mathf.Clamp(expressionScaleJitter, 0f, 0.95f);
        public float ExpressionRotationJitter => Mathf.Max(0f, expressionRotationJitter);
        public Sprite GrowingExpression => growingExpression;
        public GameObject StageGrowthEffectPrefab => stageGrowthEffectPrefab;
        public bool UseAnimatedDayNightSpriteTransition => useAnimatedDayNightSpriteTransition;
        public float DayNightFlipDuration => Mathf.Max(0.01f, dayNightFlipDuration);
        public float DayNightPunchScale => Mathf.Max(0f, dayNightPunchScale);
        public float DayNightPunchDuration => Mathf.Max(0.01f, dayNightPunchDuration);
        public int DayNightPunchVibrato => Mathf.Max(1, dayNightPunchVibrato);
        public float DayNightPunchElasticity => Mathf.Clamp01(dayNightPunchElasticity);
        public IReadOnlyList<PlantFamilyDefinition> CircularFamilyOrder => circularFamilyOrder;
        public int OutputSeedAmount => Mathf.Max(1, outputSeedAmount);
        public IReadOnlyList<PlantHarvestSeedDropOption> HarvestSeedDropOptions => harvestSeedDropOptions;

        /// <summary>
        /// Switch expression whose discard arm catches Support and any other value.
        /// </summary>
        public Sprite GetPlantRoleIcon(PlantRole role)
        {
            return role switch
            {
                PlantRole.Attack => attackRoleIcon,
                PlantRole.Defense => defenseRoleIcon,
                _ => supportRoleIcon
            };
        }

        /// <summary>
        /// Each case lazily recreates a null style with its default color and returns the stored
        /// instance, so changes made to the returned object persist on this asset.
        /// </summary>
        public PlantRoleSlotBackgroundStyle GetPlantRoleSlotBackground(PlantRole role)
        {
            switch (role)
            {
                case PlantRole.Attack:
                    attackRoleSlotBackground ??= new PlantRoleSlotBackgroundStyle(new Color(196f / 255f, 78f / 255f, 55f / 255f));
                    return attackRoleSlotBackground;
                case PlantRole.Defense:
                    defenseRoleSlotBackground ??= new PlantRoleSlotBackgroundStyle(new Color(60f / 255f, 123f / 255f, 188f / 255f));
                    return defenseRoleSlotBackground;
                default:
                    supportRoleSlotBackground ??= new PlantRoleSlotBackgroundStyle(new Color(74f / 255f, 155f / 255f, 89f / 255f));
                    return supportRoleSlotBackground;
            }
        }

        /// <summary>
        /// Assigns all three icons with no null check, so passing null clears that icon.
        /// </summary>
        public void SetPlantRoleIcons(Sprite attack, Sprite defense, Sprite support)
        {
            attackRoleIcon = attack;
            defenseRoleIcon = defense;
            supportRoleIcon = support;
        }

        /// <summary>
        /// Works because GetPlantRoleSlotBackground returns the stored style object, not a copy, so
        /// Set changes the asset field itself.
        /// </summary>
        public void SetPlantRoleSlotBackground(PlantRole role, Sprite sprite, Color color)
        {
            GetPlantRoleSlotBackground(role).Set(sprite, color);
        }

        /// <summary>
        /// Used as the field initializer, giving new assets and resets the one-in-three spread of
        /// 1, 2 or 3 seeds.
        /// </summary>
        private static List<PlantHarvestSeedDropOption> CreateDefaultHarvestSeedDropOptions()
        {
            return new List<PlantHarvestSeedDropOption>
            {
                new PlantHarvestSeedDropOption(1, 1f),
                new PlantHarvestSeedDropOption(2, 1f),
                new PlantHarvestSeedDropOption(3, 1f)
            };
        }

        public IReadOnlyList<PlantFamilyDifference> FamilyDifferences => familyDifferences;
        public IReadOnlyList<PlantRarityHybridFactor> RarityFactors => rarityFactors;
        public int MaximumFamilyDifferenceValue => Mathf.Max(1, maximumFamilyDifferenceValue);
        public float MaximumFamilyInstabilityPull => Mathf.Clamp(maximumFamilyInstabilityPull, 0f, 0.95f);
        private bool UsesMatrixFamilyDifference => familyDifferenceMode == PlantFamilyDifferenceMode.Matrix;
        private bool UsesCircularFamilyDifference => familyDifferenceMode == PlantFamilyDifferenceMode.CircularRing;
        public int RarityDifferencePerTier => Mathf.Max(1, rarityDifferencePerTier);
        public float GrowthRarityPenaltyPerPoint => Mathf.Max(0f, growthRarityPenaltyPerPoint);
        public float VitalityRarityBonusPerPoint => Mathf.Max(0f, vitalityRarityBonusPerPoint);
        public float BasePartInheritanceWeight => Mathf.Max(0.0001f, basePartInheritanceWeight);
        public float PartInheritanceWeightPerSeed => Mathf.Max(0f, partInheritanceWeightPerSeed);
        public float MinimumPartInheritanceChance => Mathf.Clamp01(Mathf.Min(minimumPartInheritanceChance, maximumPartInheritanceChance));
        public float MaximumPartInheritanceChance => Mathf.Clamp01(Mathf.Max(minimumPartInheritanceChance, maximumPartInheritanceChance));

        /// <summary>
        /// Draws from UnityEngine.Random.value and defers to the deterministic overload.
        /// </summary>
        public int RollHarvestSeedDropAmount()
        {
            return RollHarvestSeedDropAmount(UnityEngine.Random.value);
        }

        /// <summary>
        /// Weighted pick over options that are not null and have positive weight. With the
        /// defaults, total weight is 3; a roll of 0.5 scales to 1.5, passes the first cumulative
        /// bound of 1, and stops at 2, returning amount 2.
        /// </summary>
        public int RollHarvestSeedDropAmount(float normalizedRoll)
        {
            // No options at all means a single seed, so a harvest always drops something.
            if (harvestSeedDropOptions == null || harvestSeedDropOptions.Count == 0) return 1;

            float totalWeight = 0f;
            int fallbackAmount = 1;
            for (int i = 0; i < harvestSeedDropOptions.Count; i++)
            {
                PlantHarvestSeedDropOption option = harvestSeedDropOptions[i];
                // Null and zero-weight options are skipped here and in the second pass, so they
                // can never be chosen; fallbackAmount ends as the last eligible option's amount.
                if (option == null || option.Weight <= 0f) continue;
                totalWeight += option.Weight;
                fallbackAmount = option.Amount;
            }
            // When every weight is zero or negative, this returns one seed.
            if (totalWeight <= 0f) return 1;

            // The roll is clamped before scaling, so a caller value outside 0 to 1 still lands in
            // range.
            float roll = Mathf.Clamp01(normalizedRoll) * totalWeight;
            float cumulative = 0f;
            for (int i = 0; i < harvestSeedDropOptions.Count; i++)
            {
                PlantHarvestSeedDropOption option = harvestSeedDropOptions[i];
                if (option == null || option.Weight <= 0f) continue;
                cumulative += option.Weight;
                // A strict less-than means a roll of exactly 1 never satisfies any bound; 1.0 × 3
                // = 3 is not below 3.
                if (roll < cumulative) return option.Amount;
            }
            // Reached when the scaled roll equals the total weight, returning the last eligible
            // option's amount.
            return fallbackAmount;
        }

        public float RollMatureVisualScale()
        {
            return RollMatureVisualScale(UnityEngine.Random.value);
        }

        /// <summary>
        /// Interpolates across the clamped range; with the default 0.9 to 1.1, a roll of 0.5 gives
        /// 1.0 and a roll of 1 gives 1.1.
        /// </summary>
        public float RollMatureVisualScale(float normalizedRoll)
        {
            Vector2 range = MatureVisualScaleRange;
            return Mathf.Lerp(range.x, range.y, Mathf.Clamp01(normalizedRoll));
        }

        public PlantExpressionSetDefinition RollDefaultExpressionSet()
        {
            return RollDefaultExpressionSet(UnityEngine.Random.value);
        }

        public PlantExpressionSetDefinition RollDefaultExpressionSet(PlantRole role)
        {
            return RollDefaultExpressionSet(role, UnityEngine.Random.value);
        }

        /// <summary>
        /// Two passes: count the sets whose Role equals role, then walk to the chosen one. With
        /// three matching sets, a roll of 0.7 gives floor(2.1) = 2, the third match. Returns null
        /// when none match.
        /// </summary>
        public PlantExpressionSetDefinition RollDefaultExpressionSet(PlantRole role, float normalizedRoll)
        {
            int validCount = 0;
            // The null check in the loop condition makes a missing list count as empty, which
            // returns null before the second loop runs.
            for (int i = 0; defaultExpressionSets != null && i < defaultExpressionSets.Count; i++)
            {
                PlantExpressionSetDefinition set = defaultExpressionSets[i];
                if (set != null && set.Role == role) validCount++;
            }
            if (validCount <= 0) return null;

            // Capped at validCount − 1 because a roll of exactly 1 would otherwise index one past
            // the last match.
            int remaining = Mathf.Min(Mathf.FloorToInt(Mathf.Clamp01(normalizedRoll) * validCount), validCount - 1);
            for (int i = 0; i < defaultExpressionSets.Count; i++)
            {
                PlantExpressionSetDefinition set = defaultExpressionSets[i];
                if (set == null || set.Role != role) continue;
                // Post-decrement: the check compares before decrementing, so remaining 0 returns
                // the first match and remaining 2 returns the third.
                if (remaining-- == 0) return set;
            }
            return null;
        }

        /// <summary>
        /// Same selection as the role overload, but every non-null set counts regardless of role.
        /// </summary>
        public PlantExpressionSetDefinition RollDefaultExpressionSet(float normalizedRoll)
        {
            int validCount = 0;
            for (int i = 0; defaultExpressionSets != null && i < defaultExpressionSets.Count; i++)
            {
                if (defaultExpressionSets[i] != null) validCount++;
            }
            if (validCount <= 0) return null;

            int remaining = Mathf.Min(Mathf.FloorToInt(Mathf.Clamp01(normalizedRoll) * validCount), validCount - 1);
            for (int i = 0; i < defaultExpressionSets.Count; i++)
            {
                PlantExpressionSetDefinition set = defaultExpressionSets[i];
                if (set == null) continue;
                if (remaining-- == 0) return set;
            }
            return null;
        }

        public PlantExpressionTransform RollExpressionTransformJitter(PlantExpressionTransform baseline)
        {
            return RollExpressionTransformJitter(baseline, new Vector4(UnityEngine.Random.value, UnityEngine.Random.value, UnityEngine.Random.value, UnityEngine.Random.value));
        }

        /// <summary>
        /// Each component of normalizedRolls drives one axis: x and y offset the anchor, z scales,
        /// w rotates. A roll of 0.5 leaves that value unchanged. With defaults, x = 0 shifts the
        /// anchor by −0.012 and z = 1 multiplies the scale by 1.03.
        /// </summary>
        public PlantExpressionTransform RollExpressionTransformJitter(PlantExpressionTransform baseline, Vector4 normalizedRolls)
        {
            Vector2 positionJitter = ExpressionPositionJitter;
            Vector2 anchor = baseline.Anchor + new Vector2(
                Mathf.Lerp(-positionJitter.x, positionJitter.x, Mathf.Clamp01(normalizedRolls.x)),
                Mathf.Lerp(-positionJitter.y, positionJitter.y, Mathf.Clamp01(normalizedRolls.y)));
            // Clamping after the offset keeps a jittered anchor inside the normalized 0 to 1 space
            // even when the baseline sits near an edge.
            anchor.x = Mathf.Clamp01(anchor.x);
            anchor.y = Mathf.Clamp01(anchor.y);
            float scale = Mathf.Lerp(1f - ExpressionScaleJitter, 1f + ExpressionScaleJitter, Mathf.Clamp01(normalizedRolls.z));
            float rotation = Mathf.Lerp(-ExpressionRotationJitter, ExpressionRotationJitter, Mathf.Clamp01(normalizedRolls.w));
            // The scale factor multiplies the baseline scale and the rotation adds to the baseline
            // degrees, so jitter is relative to each expression's own transform.
            return new PlantExpressionTransform(anchor, baseline.Scale * scale, baseline.RotationDegrees + rotation);
        }

        /// <summary>
        /// Applies the same clamps as the matching properties, so stored and read values agree.
        /// </summary>
        public void SetExpressionTransformJitter(Vector2 maximumPositionOffset, float maximumScaleRatio, float maximumRotationDegrees)
        {
            expressionPositionJitter = new Vector2(Mathf.Max(0f, maximumPositionOffset.x), Mathf.Max(0f, maximumPositionOffset.y));
            expressionScaleJitter = Mathf.Clamp(maximumScaleRatio, 0f, 0.95f);
            expressionRotationJitter = Mathf.Max(0f, maximumRotationDegrees);
        }

        /// <summary>
        /// Replaces the list with the non-null, distinct entries of values, keeping their order;
        /// passing null empties it.
        /// </summary>
        public void SetDefaultExpressionSets(IEnumerable<PlantExpressionSetDefinition> values)
        {
            if (defaultExpressionSets == null) defaultExpressionSets = new List<PlantExpressionSetDefinition>();
            // Copying before Clear matters when values is this same list: clearing first would
            // leave nothing to iterate.
            if (values != null) values = new List<PlantExpressionSetDefinition>(values);
            defaultExpressionSets.Clear();
            if (values == null) return;
            foreach (PlantExpressionSetDefinition set in values)
            {
                if (set != null && !defaultExpressionSets.Contains(set)) defaultExpressionSets.Add(set);
            }
        }

        /// <summary>
        /// Stores the range already ordered and floored at 0.05, as MatureVisualScaleRange would
        /// produce on read.
        /// </summary>
        public void SetMatureVisualScaleRange(float minimum, float maximum)
        {
            matureVisualScaleRange = new Vector2(Mathf.Max(0.05f, Mathf.Min(minimum, maximum)), Mathf.Max(0.05f, Mathf.Max(minimum, maximum)));
        }

        /// <summary>
        /// Returns false both when no mapping matches and when the matching mapping has no sprite;
        /// it does not search further for another mapping with a sprite.
        /// </summary>
        public bool TryGetCombinationSprite(PlantHybridPartAsset head, PlantHybridPartAsset body, PlantHybridPartAsset root, out Sprite sprite)
        {
            sprite = null;
            if (!TryGetCombinationAppearance(head, body, root, out PlantHybridAppearanceMapping mapping)) return false;
            sprite = mapping.Sprite;
            return sprite != null;
        }

        /// <summary>
        /// A matching mapping whose name is blank counts as no name, and displayName stays empty.
        /// </summary>
        public bool TryGetCombinationDisplayName(PlantHybridPartAsset head, PlantHybridPartAsset body, PlantHybridPartAsset root, out string displayName)
        {
            displayName = string.Empty;
            if (!TryGetCombinationAppearance(head, body, root, out PlantHybridAppearanceMapping mapping) || string.IsNullOrWhiteSpace(mapping.DisplayName)) return false;
            displayName = mapping.DisplayName;
            return true;
        }

        /// <summary>
        /// Like the display-name lookup, a blank id on the matching mapping is treated as absent.
        /// </summary>
        public bool TryGetCombinationAppearanceId(PlantHybridPartAsset head, PlantHybridPartAsset body, PlantHybridPartAsset root, out string id)
        {
            id = string.Empty;
            if (!TryGetCombinationAppearance(head, body, root, out PlantHybridAppearanceMapping mapping) || string.IsNullOrWhiteSpace(mapping.Id)) return false;
            id = mapping.Id;
            return true;
        }

        /// <summary>
        /// The requested id is trimmed and compared ordinally without case, only against configured
        /// mappings, and the first hit in list order wins. Stored ids are compared as stored,
        /// without trimming.
        /// </summary>
        public bool TryGetAppearanceById(string id, out PlantHybridAppearanceMapping mapping)
        {
            mapping = null;
            if (string.IsNullOrWhiteSpace(id) || appearanceMappings == null) return false;
            string requested = id.Trim();
            for (int i = 0; i < appearanceMappings.Count; i++)
            {
                PlantHybridAppearanceMapping candidate = appearanceMappings[i];
                if (candidate != null && candidate.IsConfigured
                    && string.Equals(candidate.Id, requested, System.StringComparison.OrdinalIgnoreCase))
                {
                    mapping = candidate;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// First configured mapping in list order whose Matches accepts all three parts wins; since
        /// SetAppearanceMappings sorts by id, the lowest id wins among overlapping mappings.
        /// </summary>
        public bool TryGetCombinationAppearance(PlantHybridPartAsset head, PlantHybridPartAsset body, PlantHybridPartAsset root, out PlantHybridAppearanceMapping mapping)
        {
            mapping = null;
            if (appearanceMappings == null) return false;
            for (int i = 0; i < appearanceMappings.Count; i++)
            {
                PlantHybridAppearanceMapping candidate = appearanceMappings[i];
                if (candidate == null || !candidate.IsConfigured || !candidate.Matches(head, body, root)) continue;
                mapping = candidate;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Stage and day or night resolution is left to the mapping; a null result from
        /// ResolveStageSprite makes this return false.
        /// </summary>
        public bool TryGetCombinationStageSprite(PlantHybridPartAsset head, PlantHybridPartAsset body, PlantHybridPartAsset root, PlantStage stage, bool isNight, out Sprite sprite)
        {
            sprite = null;
            if (!TryGetCombinationAppearance(head, body, root, out PlantHybridAppearanceMapping mapping)) return false;
            sprite = mapping.ResolveStageSprite(stage, isNight);
            return sprite != null;
        }

        public void SetInterfaceMode(PlantHybridizationInterfaceMode value) { interfaceMode = value; }
        public void SetAllowRepeatedTerms(bool value) { allowRepeatedTerms = value; }
        /// <summary>
        /// Unlike the neighboring one-line setters, this one clamps negatives to 0.
        /// </summary>
        public void SetMaximumParentResultRerolls(int value) { maximumParentResultRerolls = Mathf.Max(0, value); }
        public void SetRequireFullSeedGroupPerParent(bool value) { requireFullSeedGroupPerParent = value; }
        public void SetGrowthSpeedMultipliers(float dayMultiplier, float nightMultiplier)
        {
            dayGrowthSpeedMultiplier = Mathf.Max(0f, dayMultiplier);
            nightGrowthSpeedMultiplier = Mathf.Max(0f, nightMultiplier);
        }
        public void SetGrowthHoursPerPoint(float gameHours) { growthHoursPerPoint = Mathf.Max(0.01f, gameHours); }
        public void SetDryDamageHoursPerPoint(float gameHours) { dryDamageHoursPerPoint = Mathf.Max(0.01f, gameHours); }
        public void SetAppearanceMode(PlantHybridAppearanceMode value) { appearanceMode = value; }
        public void SetFamilyDifferenceMode(PlantFamilyDifferenceMode value) { familyDifferenceMode = value; }

        /// <summary>
        /// Same copy-then-clear pattern as SetDefaultExpressionSets: nulls and duplicates are
        /// dropped, the order is kept, and passing null empties the list.
        /// </summary>
        public void SetCircularFamilyOrder(IEnumerable<PlantFamilyDefinition> values)
        {
            if (circularFamilyOrder == null) circularFamilyOrder = new List<PlantFamilyDefinition>();
            if (values != null) values = new List<PlantFamilyDefinition>(values);
            circularFamilyOrder.Clear();
            if (values == null) return;
            foreach (PlantFamilyDefinition family in values)
            {
                if (family != null && !circularFamilyOrder.Contains(family)) circularFamilyOrder.Add(family);
            }
        }

        /// <summary>
        /// Keeps families already in the ring that are still available, in their current order,
        /// then appends newly available families in the order given, and drops the rest. For
        /// example, ring [A, B, C] with available [C, D, A] becomes [A, C, D]. Returns whether
        /// anything changed.
        /// </summary>
        public bool SynchronizeCircularFamilyOrder(IEnumerable<PlantFamilyDefinition> availableFamilies)
        {
            var unique = new List<PlantFamilyDefinition>();
            if (availableFamilies != null)
            {
                foreach (PlantFamilyDefinition family in availableFamilies)
                {
                    if (family != null && !unique.Contains(family)) unique.Add(family);
                }
            }

            var normalized = new List<PlantFamilyDefinition>(unique.Count);
            for (int i = 0; circularFamilyOrder != null && i < circularFamilyOrder.Count; i++)
            {
                PlantFamilyDefinition family = circularFamilyOrder[i];
                if (family != null && unique.Contains(family) && !normalized.Contains(family)) normalized.Add(family);
            }
            for (int i = 0; i < unique.Count; i++)
            {
                if (!normalized.Contains(unique[i])) normalized.Add(unique[i]);
            }

            // The field is replaced only when count or order differs, so an unchanged ring keeps
            // the same list instance.
            bool changed = circularFamilyOrder == null || circularFamilyOrder.Count != normalized.Count;
            if (!changed)
            {
                for (int i = 0; i < normalized.Count; i++)
                {
                    if (circularFamilyOrder[i] != normalized[i]) { changed = true; break; }
                }
            }
            if (changed) circularFamilyOrder = normalized;
            return changed;
        }

        /// <summary>
        /// Swaps the two entries rather than shifting the ones between, so an offset of 2 exchanges
        /// two families and leaves the middle one in place. Out-of-range indexes or a zero offset
        /// return false.
        /// </summary>
        public bool MoveCircularFamily(int index, int offset)
        {
            if (circularFamilyOrder == null || index < 0 || index >= circularFamilyOrder.Count || offset == 0) return false;
            int target = index + offset;
            if (target < 0 || target >= circularFamilyOrder.Count) return false;
            PlantFamilyDefinition swap = circularFamilyOrder[index];
            circularFamilyOrder[index] = circularFamilyOrder[target];
            circularFamilyOrder[target] = swap;
            return true;
        }
        /// <summary>
        /// Unlike the family and expression setters, this keeps nulls and duplicates; it then makes
        /// each entry compatible and sorts by id.
        /// </summary>
        public void SetAppearanceMappings(IEnumerable<PlantHybridAppearanceMapping> values)
        {
            if (appearanceMappings == null) appearanceMappings = new List<PlantHybridAppearanceMapping>();
            if (values != null) values = new List<PlantHybridAppearanceMapping>(values);
            appearanceMappings.Clear();
            if (values == null) return;
            appearanceMappings.AddRange(values);
            EnsureAppearanceMappings();
            SortAppearanceMappingsById();
        }

        // 按编号稳定排序；顺序未变时不改动列表。
        public bool SortAppearanceMappingsById()
        {
            if (appearanceMappings == null || appearanceMappings.Count < 2) return false;

            var sorted = new List<PlantHybridAppearanceMapping>(appearanceMappings);

            for (int i = 1; i < sorted.Count; i++)
            {
                PlantHybridAppearanceMapping item = sorted[i];
                int insertion = i;
                // The strict less-than stops at equal ids, so mappings sharing an id keep their
                // relative order, which makes this insertion sort stable.
                while (insertion > 0 && CompareAppearanceMappingIds(item, sorted[insertion - 1]) < 0)
                {
                    sorted[insertion] = sorted[insertion - 1];
                    insertion--;
                }
                sorted[insertion] = item;
            }

            bool changed = false;
            for (int i = 0; i < sorted.Count; i++)
            {
                // Reference comparison detects whether any position moved, so the stored list is
                // rewritten only when the order actually changed.
                if (!ReferenceEquals(sorted[i], appearanceMappings[i])) { changed = true; break; }
            }
            if (!changed) return false;

            appearanceMappings.Clear();
            appearanceMappings.AddRange(sorted);
            return true;
        }

        // 有编号的映射优先，空编号排在最后；同为有编号时按序数比较。
        private static int CompareAppearanceMappingIds(PlantHybridAppearanceMapping left, PlantHybridAppearanceMapping right)
        {
            // A null mapping is treated like one with an empty id, so it sorts to the end with
            // them.
            string leftId = left?.Id ?? string.Empty;
            string rightId = right?.Id ?? string.Empty;
            bool leftEmpty = leftId.Length == 0;
            bool rightEmpty = rightId.Length == 0;
            if (leftEmpty != rightEmpty) return leftEmpty ? 1 : -1;
            if (leftEmpty) return 0;
            // Ordinal comparison is character by character, so "10" sorts before "9".
            return string.CompareOrdinal(leftId, rightId);
        }

        /// <summary>
        /// Unity calls this when the asset loads or is enabled, so lookups afterwards see a
        /// complete, ordered rarity list and compatible mappings.
        /// </summary>
        private void OnEnable()
        {
            EnsureRarityFactorEntries();
            EnsureAppearanceMappings();
        }

        private void EnsureAppearanceMappings()
        {
            if (appearanceMappings == null) { appearanceMappings = new List<PlantHybridAppearanceMapping>(); return; }
            // Null entries are skipped here and left in place.
            for (int i = 0; i < appearanceMappings.Count; i++) appearanceMappings[i]?.EnsureCompatibility();
        }
        public int GetFamilyDifference(PlantFamilyDefinition a, PlantFamilyDefinition b)
        {            // 圆环模式复用同一条 0～最大差异值链路，避免概率、遗传和 UI 各自保存一份不同的差异结果。
            // The normalized ring distance is scaled to the matrix range and rounded; with a
            // maximum of 10, a distance of 0.5 gives 5.
            if (familyDifferenceMode == PlantFamilyDifferenceMode.CircularRing)
                return Mathf.RoundToInt(GetCircularFamilyDifference(a, b) * MaximumFamilyDifferenceValue);

            // In matrix mode an unknown or null family counts as fully different, the same result
            // as a pair with no configured entry.
            if (a == null || b == null) return MaximumFamilyDifferenceValue;
            if (a == b) return 0;
            if (familyDifferences == null) return MaximumFamilyDifferenceValue;
            for (int i = 0; i < familyDifferences.Count; i++)
            {
                PlantFamilyDifference entry = familyDifferences[i];
                if (entry != null && entry.Matches(a, b)) return entry.Difference;
            }
            return MaximumFamilyDifferenceValue;
        }

        /// <summary>
        /// In matrix mode, divides by the maximum and clamps, so a difference of 4 with a maximum
        /// of 10 gives 0.4, and an entry above the maximum reads as 1.
        /// </summary>
        public float GetNormalizedFamilyDifference(PlantFamilyDefinition a, PlantFamilyDefinition b)
        {
            if (familyDifferenceMode == PlantFamilyDifferenceMode.CircularRing) return GetCircularFamilyDifference(a, b);
            return Mathf.Clamp01((float)GetFamilyDifference(a, b) / MaximumFamilyDifferenceValue);
        }

        /// <summary>
        /// With five families [A, B, C, D, E], A to D has direct distance 3 and wrap-around
        /// distance 2; the shortest, 2, divided by 5 / 2 = 2 gives 1.0, while A to B gives 0.5.
        /// Families missing from the ring count as 1.
        /// </summary>
        public float GetCircularFamilyDifference(PlantFamilyDefinition a, PlantFamilyDefinition b)
        {
            if (a == null || b == null) return 1f;
            if (a == b) return 0f;

            // Builds a de-duplicated copy, so a repeated entry in the ring does not shift later
            // positions.
            var order = new List<PlantFamilyDefinition>();
            for (int i = 0; circularFamilyOrder != null && i < circularFamilyOrder.Count; i++)
            {
                PlantFamilyDefinition candidate = circularFamilyOrder[i];
                if (candidate != null && !order.Contains(candidate)) order.Add(candidate);
            }

            int indexA = order.IndexOf(a);
            int indexB = order.IndexOf(b);
            // With fewer than two distinct families there is no distance to measure, so every
            // distinct pair counts as fully different.
            if (indexA < 0 || indexB < 0 || order.Count < 2) return 1f;

            int forwardSteps = Mathf.Abs(indexA - indexB);
            int shortestSteps = Mathf.Min(forwardSteps, order.Count - forwardSteps);
            // Integer half of the ring size; Max(1, …) covers a two-family ring, where the one
            // step between them normalizes to 1.
            int maximumSteps = Mathf.Max(1, order.Count / 2);
            return Mathf.Clamp01((float)shortestSteps / maximumSteps);
        }
        /// <summary>
        /// Updates the first stored entry that Matches the pair, or appends a new one; a null
        /// family or a family paired with itself is ignored.
        /// </summary>
        public void SetFamilyDifference(PlantFamilyDefinition a, PlantFamilyDefinition b, int value)
        {
            if (a == null || b == null || a == b) return;
            if (familyDifferences == null) familyDifferences = new List<PlantFamilyDifference>();
            for (int i = 0; i < familyDifferences.Count; i++)
            {
                PlantFamilyDifference entry = familyDifferences[i];
                if (entry != null && entry.Matches(a, b))
                {
                    entry.Configure(a, b, value);
                    return;
                }
            }

            PlantFamilyDifference created = new PlantFamilyDifference();
            created.Configure(a, b, value);
            familyDifferences.Add(created);
        }

        /// <summary>
        /// Averages the rarity of parts that implement IPlantPartStatDefinition, adds the rounded
        /// stat score, and clamps to 0 to 3. Rarities 1, 2 and 2 average 1.67, which rounds to 2; a
        /// total stat score of −0.6 rounds to −1, giving 1.
        /// </summary>
        public PlantRarity CalculateHybridRarity(
            IPlantHybridPartDefinition head,
            IPlantHybridPartDefinition body,
            IPlantHybridPartDefinition root)
        {
            var parts = new IPlantPartStatDefinition[]
            {
                head as IPlantPartStatDefinition,
                body as IPlantPartStatDefinition,
                root as IPlantPartStatDefinition
            };
            int total = 0;
            int count = 0;
            for (int i = 0; i < parts.Length; i++)
            {
                if (parts[i] == null) continue;
                total += (int)parts[i].Rarity;
                count++;
            }

            // Mathf.RoundToInt rounds halves to the even integer, so an average of 2.5 becomes 2
            // and 1.5 becomes 2.
            int baseRarity = count > 0 ? Mathf.RoundToInt((float)total / count) : 0;
            int statBonus = CalculatePartStatRarityBonus(parts);
            // The clamp keeps the result within the four enum values 0 to 3 even when the stat
            // bonus is large.
            return (PlantRarity)Mathf.Clamp(baseRarity + statBonus, 0, 3);
        }

        /// <summary>
        /// A null or empty list returns Uncommon, while a list holding only nulls falls through and
        /// gives rarity value 0.
        /// </summary>
        public PlantRarity CalculateHybridRarity(IReadOnlyList<IPlantPartStatDefinition> parts)
        {
            if (parts == null || parts.Count == 0) return PlantRarity.Uncommon;

            int total = 0;
            int count = 0;
            for (int i = 0; i < parts.Count; i++)
            {
                if (parts[i] == null) continue;
                total += (int)parts[i].Rarity;
                count++;
            }

            int baseRarity = count > 0 ? Mathf.RoundToInt((float)total / count) : 0;
            int statBonus = CalculatePartStatRarityBonus(parts);
            return (PlantRarity)Mathf.Clamp(baseRarity + statBonus, 0, 3);
        }
        /// <summary>
        /// Vitality raises the score and growth lowers it. With default weights, vitality 4 and
        /// growth 3 score 4 × 0.25 − 3 × 0.5 = −0.5.
        /// </summary>
        public float GetPartStatRarityScore(IPlantPartStatDefinition part)
        {
            if (part == null) return 0f;
            return part.VitalityContribution * VitalityRarityBonusPerPoint
                 - part.GrowthContribution * GrowthRarityPenaltyPerPoint;
        }

        public void SetStatRarityWeights(float growthPenaltyPerPoint, float vitalityBonusPerPoint)
        {
            growthRarityPenaltyPerPoint = Mathf.Max(0f, growthPenaltyPerPoint);
            vitalityRarityBonusPerPoint = Mathf.Max(0f, vitalityBonusPerPoint);
        }

        /// <summary>
        /// Part scores are summed and rounded once, so three parts scoring 0.4 each give 1.2, which
        /// rounds to 1; rounding each part first would give 0.
        /// </summary>
        private int CalculatePartStatRarityBonus(IReadOnlyList<IPlantPartStatDefinition> parts)
        {
            if (parts == null) return 0;
            float score = 0f;
            for (int i = 0; i < parts.Count; i++) score += GetPartStatRarityScore(parts[i]);
            return Mathf.RoundToInt(score);
        }
        /// <summary>
        /// Falls back to the built-in default for the rarity when the asset has no entry for it.
        /// </summary>
        public float GetInheritanceFactor(PlantRarity rarity)
        {
            PlantRarityHybridFactor factor = FindRarityFactor(rarity);
            return factor == null ? GetDefaultInheritanceFactor(rarity) : factor.InheritanceFactor;
        }

        /// <summary>
        /// Left factor's share of both factors: Uncommon 0.8 against Legendary 0.25 gives 0.8 /
        /// 1.05 ≈ 0.76. If both factors are near zero, the result is an even 0.5.
        /// </summary>
        public float GetRarityBaselineChance(PlantRarity leftRarity, PlantRarity rightRarity)
        {
            float leftFactor = GetInheritanceFactor(leftRarity);
            float rightFactor = GetInheritanceFactor(rightRarity);
            float total = leftFactor + rightFactor;
            return total > 0.0001f ? Mathf.Clamp01(leftFactor / total) : 0.5f;
        }
        /// <summary>
        /// A missing entry gives a neutral factor of 1, unlike the inheritance, color and
        /// sell-value lookups, which have per-rarity defaults.
        /// </summary>
        public float GetVitalityFactor(PlantRarity rarity)
        {
            PlantRarityHybridFactor factor = FindRarityFactor(rarity);
            return factor == null ? 1f : factor.VitalityFactor;
        }

        public float GetHarvestValueFactor(PlantRarity rarity)
        {
            PlantRarityHybridFactor factor = FindRarityFactor(rarity);
            return factor == null ? 1f : factor.HarvestValueFactor;
        }

        public Color GetRarityTextColor(PlantRarity rarity)
        {
            PlantRarityHybridFactor factor = FindRarityFactor(rarity);
            return factor == null ? GetDefaultRarityTextColor(rarity) : factor.TextColor;
        }

        public float GetSeedSellValue(PlantRarity rarity)
        {
            PlantRarityHybridFactor factor = FindRarityFactor(rarity);
            return factor == null ? GetDefaultSeedSellValue(rarity) : factor.SeedSellValue;
        }

        /// <summary>
        /// Vitality results never go below 1, while harvest value may reach 0. For example, base 10
        /// with factor 1.5 gives 15.
        /// </summary>
        public int ApplyVitalityFactor(int baseValue, PlantRarity rarity)
        {
            return ApplyStatFactor(baseValue, GetVitalityFactor(rarity), 1);
        }

        public int ApplyHarvestValueFactor(int baseValue, PlantRarity rarity)
        {
            return ApplyStatFactor(baseValue, GetHarvestValueFactor(rarity), 0);
        }

        /// <summary>
        /// The list is normalized first, so the create branch is reached only if normalization
        /// could not supply an entry; updating an existing entry leaves its text color unchanged.
        /// </summary>
        public void SetRarityFactors(PlantRarity rarity, float inheritance, float vitality, float harvestValue)
        {
            EnsureRarityFactorEntries();
            PlantRarityHybridFactor factor = FindRarityFactor(rarity);
            if (factor == null)
            {
                factor = new PlantRarityHybridFactor();
                factor.Configure(rarity, inheritance, vitality, harvestValue, GetDefaultRarityTextColor(rarity));
                rarityFactors.Add(factor);
                return;
            }
            factor.Configure(rarity, inheritance, vitality, harvestValue);
        }

        /// <summary>
        /// These single-value setters do nothing when no entry exists for the rarity.
        /// </summary>
        public void SetRarityTextColor(PlantRarity rarity, Color textColor)
        {
            EnsureRarityFactorEntries();
            PlantRarityHybridFactor factor = FindRarityFactor(rarity);
            factor?.SetTextColor(textColor);
        }

        public void SetRarityInheritanceFactor(PlantRarity rarity, float inheritance)
        {
            EnsureRarityFactorEntries();
            PlantRarityHybridFactor factor = FindRarityFactor(rarity);
            factor?.SetInheritanceFactor(inheritance);
        }

        public void SetSeedSellValue(PlantRarity rarity, float value)
        {
            EnsureRarityFactorEntries();
            PlantRarityHybridFactor factor = FindRarityFactor(rarity);
            factor?.SetSeedSellValue(value);
        }

        /// <summary>
        /// Applies the same floors and min/max swap as the matching properties, so stored values
        /// are already valid.
        /// </summary>
        public void SetPartInheritanceWeights(
            float baseWeight,
            float perSeedWeight,
            float minimumChance,
            float maximumChance)
        {
            basePartInheritanceWeight = Mathf.Max(0.0001f, baseWeight);
            partInheritanceWeightPerSeed = Mathf.Max(0f, perSeedWeight);
            minimumPartInheritanceChance = Mathf.Clamp01(Mathf.Min(minimumChance, maximumChance));
            maximumPartInheritanceChance = Mathf.Clamp01(Mathf.Max(minimumChance, maximumChance));
        }

        public void SetMaximumFamilyInstabilityPull(float value)
        {
            maximumFamilyInstabilityPull = Mathf.Clamp(value, 0f, 0.95f);
        }


        public bool EnsureRarityFactorEntries()
        {            // 移除空、越界或重复的条目，补齐缺失的稀有度，并按稀有度枚举顺序排列。
            if (rarityFactors == null) rarityFactors = new List<PlantRarityHybridFactor>();

            bool changed = false;
            // Assumes rarities occupy enum values 0 through 3; any entry outside that range is
            // removed.
            const int rarityCount = 4;
            // Iterating backwards keeps RemoveAt from shifting entries that have not been visited
            // yet; only earlier indexes are scanned for duplicates, so the first entry for a
            // rarity survives.
            for (int i = rarityFactors.Count - 1; i >= 0; i--)
            {
                PlantRarityHybridFactor factor = rarityFactors[i];
                int rarityIndex = factor != null ? (int)factor.Rarity : -1;
                bool duplicate = false;
                if (factor != null && rarityIndex >= 0 && rarityIndex < rarityCount)
                {
                    for (int j = 0; j < i; j++)
                    {
                        PlantRarityHybridFactor earlier = rarityFactors[j];
                        if (earlier != null && earlier.Rarity == factor.Rarity)
                        {
                            duplicate = true;
                            break;
                        }
                    }
                }

                if (factor == null || rarityIndex < 0 || rarityIndex >= rarityCount || duplicate)
                {
                    rarityFactors.RemoveAt(i);
                    changed = true;
                }
            }

            // Missing rarities get default inheritance, color and sell value, with vitality and
            // harvest factors of 1.
            for (int i = 0; i < rarityCount; i++)
            {
                PlantRarity rarity = (PlantRarity)i;
                if (FindRarityFactor(rarity) != null) continue;
                var factor = new PlantRarityHybridFactor();
                float inheritance = GetDefaultInheritanceFactor(rarity);
                factor.Configure(rarity, inheritance, 1f, 1f, GetDefaultRarityTextColor(rarity));
                factor.SetSeedSellValue(GetDefaultSeedSellValue(rarity));
                rarityFactors.Add(factor);
                changed = true;
            }

            // List.Sort is not stable, but after the passes above each rarity appears once, so the
            // order is fully determined.
            rarityFactors.Sort((left, right) =>
            {
                if (ReferenceEquals(left, right)) return 0;
                if (left == null) return 1;
                if (right == null) return -1;
                return left.Rarity.CompareTo(right.Rarity);
            });
            // A reorder by the sort alone does not set changed; only removals and additions do.
            return changed;
        }
        /// <summary>
        /// Linear scan returning the first entry for the rarity; a null list yields null.
        /// </summary>
        private PlantRarityHybridFactor FindRarityFactor(PlantRarity rarity)
        {
            for (int i = 0; rarityFactors != null && i < rarityFactors.Count; i++)
            {
                PlantRarityHybridFactor factor = rarityFactors[i];
                if (factor != null && factor.Rarity == rarity) return factor;
            }
            return null;
        }

        /// <summary>
        /// Rarer parts have smaller factors and so pull less weight; the default arm covers rarity
        /// values not listed, such as 0.
        /// </summary>
        private static float GetDefaultInheritanceFactor(PlantRarity rarity)
        {
            switch (rarity)
            {
                case PlantRarity.Uncommon: return 0.80f;
                case PlantRarity.Rare: return 0.60f;
                case PlantRarity.Epic: return 0.40f;
                case PlantRarity.Legendary: return 0.25f;
                default: return 1.00f;
            }
        }

        private static Color GetDefaultRarityTextColor(PlantRarity rarity)
        {
            switch (rarity)
            {
                case PlantRarity.Uncommon: return new Color(0.42f, 0.82f, 0.48f, 1f);
                case PlantRarity.Rare: return new Color(0.36f, 0.65f, 1f, 1f);
                case PlantRarity.Epic: return new Color(0.76f, 0.46f, 1f, 1f);
                case PlantRarity.Legendary: return new Color(1f, 0.66f, 0.22f, 1f);
                default: return new Color(0.88f, 0.86f, 0.8f, 1f);
            }
        }

        /// <summary>
        /// Negative bases and factors become 0 before multiplying; for example, base 7 with factor
        /// 0.5 gives 3.5, which rounds to the even 4.
        /// </summary>
        private static int ApplyStatFactor(int baseValue, float factor, int minimum)
        {
            return Mathf.Max(
                minimum,
                Mathf.RoundToInt(Mathf.Max(0, baseValue) * Mathf.Max(0f, factor)));
        }
        /// <summary>
        /// Spreads one count per parent across head, body and root; a non-positive count makes the
        /// pair invalid.
        /// </summary>
        public PlantHybridProbability Evaluate(
            PlantDefinition left,
            int leftCount,
            PlantDefinition right,
            int rightCount,
            float seedInfluenceBonus = 0f)
        {
            if (left == null || right == null || leftCount <= 0 || rightCount <= 0)
                return PlantHybridProbability.Invalid;
            return EvaluateCore(left, new PlantHybridPartSeedCounts(leftCount, leftCount, leftCount), right, new PlantHybridPartSeedCounts(rightCount, rightCount, rightCount), seedInfluenceBonus);
        }

        /// <summary>
        /// Each side must have at least one seed in some part, as reported by HasAny.
        /// </summary>
        public PlantHybridProbability Evaluate(
            PlantDefinition left,
            PlantHybridPartSeedCounts leftCounts,
            PlantDefinition right,
            PlantHybridPartSeedCounts rightCounts,
            float seedInfluenceBonus = 0f)
        {
            if (left == null || right == null || !leftCounts.HasAny || !rightCounts.HasAny)
                return PlantHybridProbability.Invalid;
            return EvaluateCore(left, leftCounts, right, rightCounts, seedInfluenceBonus);
        }

        // 预览时即使尚未投入任何部件种子，也为合法的父母配对计算概率。
        public PlantHybridProbability EvaluateForPreview(
            PlantDefinition left,
            PlantHybridPartSeedCounts leftCounts,
            PlantDefinition right,
            PlantHybridPartSeedCounts rightCounts,
            float seedInfluenceBonus = 0f)
        {
            // Unlike the other Evaluate overloads, this skips the seed-count check, so zero seeds
            // on both sides still yield odds driven by the base weight and rarity factors.
            if (left == null || right == null) return PlantHybridProbability.Invalid;
            return EvaluateCore(left, leftCounts, right, rightCounts, seedInfluenceBonus);
        }

        /// <summary>
        /// Each part is evaluated independently; the right parent's chance for a part is always the
        /// complement of the left's.
        /// </summary>
        private PlantHybridProbability EvaluateCore(
            PlantDefinition left,
            PlantHybridPartSeedCounts leftCounts,
            PlantDefinition right,
            PlantHybridPartSeedCounts rightCounts,
            float seedInfluenceBonus)
        {
            // GetPartRarity uses the part's own rarity when it carries stats, and the plant's
            // rarity otherwise.
            float headChance = CalculatePartInheritanceChance(
                leftCounts.Head, GetPartRarity(left.HeadPart, left.Rarity),
                rightCounts.Head, GetPartRarity(right.HeadPart, right.Rarity),
                seedInfluenceBonus);

            float bodyChance = CalculatePartInheritanceChance(
                leftCounts.Body, GetPartRarity(left.BodyPart, left.Rarity),
                rightCounts.Body, GetPartRarity(right.BodyPart, right.Rarity),
                seedInfluenceBonus);

            float rootChance = CalculatePartInheritanceChance(
                leftCounts.Root, GetPartRarity(left.RootPart, left.Rarity),
                rightCounts.Root, GetPartRarity(right.RootPart, right.Rarity),
                seedInfluenceBonus);

            // 植物种群差异已被完全排除。
            // 保留返回字段结构以免非核心界面引用失效；数值恒为 0。
            float leftAttributeInfluence = 0f;

            return new PlantHybridProbability(
                headChance, 1f - headChance,
                bodyChance, 1f - bodyChance,
                rootChance, 1f - rootChance,
                leftAttributeInfluence);
        }

        /// <summary>
        /// With base 1, 1 per seed and no bonus: left Uncommon (0.8) with 2 seeds weighs 0.8 × 3 =
        /// 2.4, and right Rare (0.6) with 0 seeds weighs 0.6. That gives 2.4 / 3.0 = 0.8, which
        /// stays within the 0.05 to 0.95 clamp.
        /// </summary>
        private float CalculatePartInheritanceChance(
            int leftCount, PlantRarity leftRarity,
            int rightCount, PlantRarity rightRarity,
            float seedInfluenceBonus)
        {
            // A bonus scales only the per-seed term; 0.5 makes each seed count 1.5 times. Negative
            // bonuses are ignored.
            float influence = 1f + Mathf.Max(0f, seedInfluenceBonus);
            float leftWeight = GetInheritanceFactor(leftRarity) * (BasePartInheritanceWeight + Mathf.Max(0, leftCount) * PartInheritanceWeightPerSeed * influence);
            float rightWeight = GetInheritanceFactor(rightRarity) * (BasePartInheritanceWeight + Mathf.Max(0, rightCount) * PartInheritanceWeightPerSeed * influence);
            float total = leftWeight + rightWeight;
            // If both weights are effectively zero, as when both rarity factors are 0, the part
            // falls back to an even split.
            float chance = total > 0.0001f ? Mathf.Clamp01(leftWeight / total) : 0.5f;
            // The final clamp keeps either parent from being fully excluded or fully locked in,
            // however many seeds are placed.
            return Mathf.Clamp(chance, MinimumPartInheritanceChance, MaximumPartInheritanceChance);
        }

        private static float GetDefaultSeedSellValue(PlantRarity rarity)
        {
            switch (rarity)
            {
                case PlantRarity.Uncommon: return 0.50f;
                case PlantRarity.Rare: return 1.00f;
                case PlantRarity.Epic: return 2.00f;
                case PlantRarity.Legendary: return 3.00f;
                default: return 0f;
            }
        }

        /// <summary>
        /// Parts that do not implement IPlantPartStatDefinition, including null, take the fallback
        /// rarity.
        /// </summary>
        private static PlantRarity GetPartRarity(IPlantHybridPartDefinition part, PlantRarity fallback)
        {
            return part is IPlantPartStatDefinition statPart ? statPart.Rarity : fallback;
        }
    }
}
