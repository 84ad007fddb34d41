/*
 * Holds a plant's static definition: its id, name, prefabs, three growth stages, and its head,
 * body and root part assets. Growth, vitality, rarity, value, ability chain and description are
 * worked out from those parts on each read. Part lists filled at runtime take precedence over
 * serialized part assets, and those take precedence over legacy per-stage fields. When rarity
 * balance settings are assigned, they take over growth timing, mapped names and appearance, and
 * the rarity, vitality and value factors. OnEnable fills in missing stage data and registers the
 * plant with PlantRegistry, while OnDisable unregisters it; CreateRuntime and CreateRuntimeHybrid
 * build in-memory instances.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Fenberio.Farming.Hybridization;
using Fenberio.Inventory;
using UnityEngine;
using UnityEngine.Serialization;

namespace Fenberio.Farming
{
    /// <summary>
    /// 植物的静态定义数据，也是玩家种子和成熟收获对应的统一资源。
    /// 它只保存类型、阶段提示和成熟体成长数值，不保存玩家种下
    /// 或野生遭遇后的实际成长进度。
    /// </summary>
    [CreateAssetMenu(fileName = "Plant", menuName = "Fenberio/Farming/Plant Definition")]
    public sealed class PlantDefinition : ScriptableObject
    {
        /// <summary>
        /// DisplayName returns this text when the settings and all three part assets exist but the
        /// settings have no name for that head/body/root combination.
        /// </summary>
        public const string MissingMappedDisplayName = "未配置三部件名称";

        [SerializeField]
        [Tooltip("植物种类的唯一标识，供物品、种植、图鉴和 GM 系统引用。")]
        private string plantId = "plant";

        [SerializeField]
        [Tooltip("在 UI、图鉴和调试信息中显示的植物名称。")]
        private string displayName = "Plant";

        /// <summary>
        /// Not serialized, so it is empty on loaded assets until CreateRuntime, CreateRuntimeHybrid
        /// or ConfigureReferences sets it; while it is null, SeedItem asks PlantSeedItemRegistry
        /// instead.
        /// </summary>
        [NonSerialized]
        private ItemDefinition runtimeSeedItem;

        [SerializeField]
        [Tooltip("种植该植物时实例化的 PlantInstance 预制件。")]
        private PlantInstance plantPrefab;

        /// <summary>
        /// Read only when no rarity settings are assigned, and the getter clamps it to at least
        /// 0.01 hours; CreateRuntimeHybrid copies the body source's effective value into it.
        /// </summary>
        [SerializeField, HideInInspector]
        private float growthHoursPerPoint = 3f;

        [SerializeField]
        [Tooltip("资源投放系统生成该原生植物时使用的采集物 Prefab；它只包含采集与野生生长表现，不包含 PlantInstance。")]
        private GameObject wildGatherablePrefab;

        /// <summary>
        /// Fallback family for HeadHybridFamily, BodyHybridFamily and RootHybridFamily when a part
        /// has no family; hybrids clear it to null.
        /// </summary>
        [SerializeField, HideInInspector]
        private PlantFamilyDefinition hybridFamily;

        [SerializeField, HideInInspector]
        [Tooltip("仅保留用于读取旧资源；当前运行时固定为三部件映射优先、连接点合成兜底。")]
        private PlantAssemblyMode assemblyMode;

        [SerializeField, HideInInspector]
        private PlantGridAssemblyDefinition gridAssembly = new PlantGridAssemblyDefinition();

        /// <summary>
        /// FormerlySerializedAs lets assets saved under the old field name load into this field;
        /// HeadPart reads it only when there is neither a head asset nor a runtime head part.
        /// </summary>
        [FormerlySerializedAs("headPart"), SerializeField, HideInInspector]
        private PlantHybridPartDefinition legacyHeadPart = new PlantHybridPartDefinition();

        /// <summary>
        /// Same fallback role as the legacy head part, for BodyPart; root parts have no legacy
        /// field, so RootPart can resolve to null.
        /// </summary>
        [FormerlySerializedAs("bodyPart"), SerializeField, HideInInspector]
        private PlantHybridPartDefinition legacyBodyPart = new PlantHybridPartDefinition();

        /// <summary>
        /// Serialized primary part assets; a non-empty runtime list overrides them for
        /// HeadPartAsset and the *PartAssets lists, but HeadPart, BodyPart and RootPart still check
        /// these fields first.
        /// </summary>
        [SerializeField]
        private PlantHybridPartAsset headPartAsset;

        [SerializeField]
        private PlantHybridPartAsset bodyPartAsset;

        [SerializeField]
        private PlantHybridPartAsset rootPartAsset;

        /// <summary>
        /// When non-null, this drives growth timing, mapped display names and appearance, rarity
        /// calculation and the vitality and harvest-value factors; when null, each of those uses a
        /// local default.
        /// </summary>
        [SerializeField, HideInInspector]
        private PlantHybridizationSettings rarityBalanceSettings;

        /// <summary>
        /// Set only by CreateRuntimeHybrid; while it is set, Rarity returns the stored rarity and
        /// HasConfiguredHybridParts is always true.
        /// </summary>
        [NonSerialized]
        private PlantHybridGenome hybridGenome;

        /// <summary>
        /// Filled from the source plants' resolved parts in CreateRuntimeHybrid, and consulted only
        /// when the matching serialized part asset is null.
        /// </summary>
        [NonSerialized]
        private IPlantHybridPartDefinition runtimeHeadPart;

        [NonSerialized]
        private IPlantHybridPartDefinition runtimeBodyPart;

        [NonSerialized]
        private IPlantHybridPartDefinition runtimeRootPart;

        /// <summary>
        /// Null on authored assets; CreateRuntimeHybrid fills these lists with the genome's
        /// non-null parts, and when non-empty they replace the single serialized asset in
        /// GetHybridPartAssets.
        /// </summary>
        [NonSerialized]
        private List<PlantHybridPartAsset> runtimeHeadParts;

        [NonSerialized]
        private List<PlantHybridPartAsset> runtimeBodyParts;

        [NonSerialized]
        private List<PlantHybridPartAsset> runtimeRootParts;

        [HideInInspector]
        [SerializeField]
        [Tooltip("植物在图鉴、奖励和相关 UI 中显示的稀有度。")]
        private PlantRarity rarity;

        [HideInInspector]
        [SerializeField]
        [Tooltip("植物在图鉴中显示的基础参考价值；实际买卖价格仍可由商店单独配置。")]
        private int baseValue;

        [HideInInspector]
        [SerializeField, TextArea(4, 8)]
        [Tooltip("旧版植物级介绍；新版由头部、身体、根部 SO 的部件详情组合。")]
        private string description;

        [HideInInspector]
        [SerializeField, TextArea(3, 7)]
        [Tooltip("旧版植物级效果说明；新版由触发器、范围器、效果器自动组合。")]
        private string effectDescription;

        [SerializeField]
        [Tooltip("选择复用表情套装，并配置该植物的表情位置、缩放、状态判定与特效。")]
        private PlantVisualStateSettings visualStates = new PlantVisualStateSettings();

        /// <summary>
        /// The mature stage is shown in the inspector, while the seed and seedling stages are
        /// hidden; GetStage returns all three, and EnsureStageDefinitions recreates any that are
        /// null.
        /// </summary>
        [SerializeField]
        private PlantStageDefinition matureStage = new PlantStageDefinition();

        [HideInInspector]
        [SerializeField, Min(1)]
        private int maxStoredWater = 3;

        [HideInInspector]
        [SerializeField]
        private Sprite seedSprite;

        [HideInInspector]
        [SerializeField]
        private Sprite seedlingSprite;

        [HideInInspector]
        [SerializeField]
        private Sprite matureSprite;
        [HideInInspector]
        [SerializeField, Min(1)]
        private int seedToSeedlingGrowth = 3;

        [HideInInspector]
        [SerializeField] private PlantStageDefinition seedStage = new PlantStageDefinition();

        [HideInInspector]
        [SerializeField] private PlantStageDefinition seedlingStage = new PlantStageDefinition();

        [HideInInspector]
        [SerializeField, Min(1)]
        private int seedlingToMatureGrowth = 3;

        [HideInInspector]
        [SerializeField, Min(1)]
        private int maxVitality = 5;

        [HideInInspector]
        private string StageIdStatus => HasStageIdErrors ? StageIdValidationMessage : "三个阶段 ID 有效且互不重复";

        public string PlantId => plantId;
        /// <summary>
        /// A mapped name is used only when settings and all three part assets exist; for example,
        /// settings with a null head give the serialized displayName, and settings with all parts
        /// but no mapping give MissingMappedDisplayName.
        /// </summary>
        public string DisplayName
        {
            get
            {
                PlantHybridPartAsset head = HeadPartAsset;
                PlantHybridPartAsset body = BodyPartAsset;
                PlantHybridPartAsset root = RootPartAsset;
                if (rarityBalanceSettings == null || head == null || body == null || root == null)
                {
                    return displayName;
                }

                return rarityBalanceSettings.TryGetCombinationDisplayName(head, body, root, out string mapped)
                    ? mapped
                    : MissingMappedDisplayName;
            }
        }
        /// <summary>
        /// Prefers the item assigned at runtime; otherwise the registry supplies, or creates, the
        /// seed item for this plant.
        /// </summary>
        public ItemDefinition SeedItem => runtimeSeedItem != null ? runtimeSeedItem : PlantSeedItemRegistry.GetOrCreate(this);
        public PlantInstance PlantPrefab => plantPrefab;
        public GameObject WildGatherablePrefab => wildGatherablePrefab;
        /// <summary>
        /// Without settings, growth uses the local hours per point, day growth is doubled, night
        /// growth is unscaled, and dryness deals damage every 30 hours per point.
        /// </summary>
        public float GrowthHoursPerPoint => rarityBalanceSettings != null
            ? rarityBalanceSettings.GrowthHoursPerPoint
            : Mathf.Max(0.01f, growthHoursPerPoint);
        public float DayGrowthSpeedMultiplier => rarityBalanceSettings != null
            ? rarityBalanceSettings.DayGrowthSpeedMultiplier
            : 2f;
        public float NightGrowthSpeedMultiplier => rarityBalanceSettings != null
            ? rarityBalanceSettings.NightGrowthSpeedMultiplier
            : 1f;
        public float DryDamageHoursPerPoint => rarityBalanceSettings != null
            ? rarityBalanceSettings.DryDamageHoursPerPoint
            : 30f;
        public PlantFamilyDefinition HybridFamily => hybridFamily;
        public PlantAssemblyMode AssemblyMode => assemblyMode;
        public PlantGridAssemblyDefinition GridAssembly
        {
            // Recreates the grid assembly if deserialization left it null, so callers never
            // receive null.
            get
            {
                if (gridAssembly == null)
                {
                    gridAssembly = new PlantGridAssemblyDefinition();
                }

                return gridAssembly;
            }
        }
        /// <summary>
        /// First runtime part if the list is non-empty, otherwise the serialized asset; these are
        /// the parts used for settings combination lookups.
        /// </summary>
        public PlantHybridPartAsset HeadPartAsset => FirstOrFallback(runtimeHeadParts, headPartAsset);
        public PlantHybridPartAsset BodyPartAsset => FirstOrFallback(runtimeBodyParts, bodyPartAsset);
        public PlantHybridPartAsset RootPartAsset => FirstOrFallback(runtimeRootParts, rootPartAsset);
        public PlantHybridizationSettings RarityBalanceSettings => rarityBalanceSettings;
        /// <summary>
        /// Precedence differs from HeadPartAsset: the serialized asset wins, then the runtime part,
        /// then the legacy part; RootPart has no legacy step and may be null.
        /// </summary>
        public IPlantHybridPartDefinition HeadPart => headPartAsset != null ? headPartAsset : runtimeHeadPart ?? legacyHeadPart;
        public IPlantHybridPartDefinition BodyPart => bodyPartAsset != null ? bodyPartAsset : runtimeBodyPart ?? legacyBodyPart;
        public IPlantHybridPartDefinition RootPart => rootPartAsset != null ? rootPartAsset : runtimeRootPart;
        public PlantFamilyDefinition HeadHybridFamily => HeadPart?.Family ?? hybridFamily;
        public PlantFamilyDefinition BodyHybridFamily => BodyPart?.Family ?? hybridFamily;
        public PlantFamilyDefinition RootHybridFamily => RootPart?.Family ?? hybridFamily;
        /// <summary>
        /// The trigger comes from the body, the range from the root and the effect from the head,
        /// each read from the first asset of its list; only when that list is empty are they read
        /// from the part through the ability interface.
        /// </summary>
        public PlantAbilityTriggerConfiguration Trigger => BodyPartAssets.Count > 0 ? BodyPartAssets[0]?.Trigger : ((BodyPart as IPlantAbilityPartDefinition)?.Trigger);
        public PlantAbilityRangeConfiguration Range => RootPartAssets.Count > 0 ? RootPartAssets[0]?.Range : ((RootPart as IPlantAbilityPartDefinition)?.Range);
        public PlantAbilityEffectConfiguration Effect => HeadPartAssets.Count > 0 ? HeadPartAssets[0]?.Effect : ((HeadPart as IPlantAbilityPartDefinition)?.Effect);
        /// <summary>
        /// Role is derived from the head effect and the root range together.
        /// </summary>
        public PlantRole Role => PlantRoleResolver.Resolve(Effect, Range);
        public bool IsAttackCapable
        {
            // With a configured effect and range, the role decides; otherwise this falls back to
            // the legacy mature stage's CanAttack flag.
            get
            {
                PlantAbilityEffectConfiguration effect = Effect;
                PlantAbilityRangeConfiguration range = Range;
                if (effect != null && effect.IsConfigured && range != null && range.IsConfigured)
                {
                    return Role == PlantRole.Attack;
                }

                PlantStageDefinition mature = GetStage(PlantStage.Mature);
                return mature != null && mature.CanAttack;
            }
        }
        public IReadOnlyList<PlantHybridPartAsset> HeadPartAssets => GetHybridPartAssets(PlantHybridPartKind.Head);
        public IReadOnlyList<PlantHybridPartAsset> BodyPartAssets => GetHybridPartAssets(PlantHybridPartKind.Body);
        public IReadOnlyList<PlantHybridPartAsset> RootPartAssets => GetHybridPartAssets(PlantHybridPartKind.Root);
        [Obsolete("仅用于旧资产迁移，请使用 Trigger。")]
        public PlantAbilityTriggerModule TriggerModule => bodyPartAsset != null ? bodyPartAsset.TriggerModule : null;
        [Obsolete("仅用于旧资产迁移，请使用 Range。")]
        public PlantAbilityRangeModule RangeModule => rootPartAsset != null ? rootPartAsset.RangeModule : null;
        [Obsolete("仅用于旧资产迁移，请使用 Effect。")]
        public PlantAbilityEffectModule EffectModule => headPartAsset != null ? headPartAsset.EffectModule : null;
        /// <summary>
        /// True only when every asset of every role has its module configured: all body triggers,
        /// all root ranges and all head effects.
        /// </summary>
        public bool HasCompleteAbility => HasConfiguredRole(PlantHybridPartKind.Body)
                                       && HasConfiguredRole(PlantHybridPartKind.Root)
                                       && HasConfiguredRole(PlantHybridPartKind.Head);
        /// <summary>
        /// Taken from the head part when it carries part stats; otherwise from the mature stage's
        /// friendly value or attack damage.
        /// </summary>
        public float EnemyAbilityPower => HeadPart is IPlantPartStatDefinition head ? head.EnemyAbilityPower : ResolveLegacyAbilityPower();
        public float FriendlyAbilityPower => HeadPart is IPlantPartStatDefinition head ? head.FriendlyAbilityPower : ResolveLegacyAbilityPower();
        /// <summary>
        /// Needs the head to be a PlantHybridPartAsset itself; otherwise it uses the effect
        /// duration, or 2 seconds when there is no effect.
        /// </summary>
        public float EnemyEffectDuration => HeadPart is PlantHybridPartAsset head ? head.EnemyEffectDuration : (Effect == null ? 2f : Effect.Duration);
        public float FriendlyEffectDuration => HeadPart is PlantHybridPartAsset head ? head.FriendlyEffectDuration : (Effect == null ? 2f : Effect.Duration);
        public float AbilityPower => EnemyAbilityPower;
        /// <summary>
        /// The interval is clamped to at least 0.05 s, so AttackSpeed never exceeds 20; for
        /// example, an interval of 0.5 gives an AttackSpeed of 2.
        /// </summary>
        public float TriggerInterval => Trigger != null && Trigger.IsConfigured ? Mathf.Max(0.05f, Trigger.TriggerInterval) : ResolveLegacyTriggerInterval();
        public float AttackSpeed => 1f / TriggerInterval;
        public PlantHybridGenome HybridGenome => hybridGenome;
        /// <summary>
        /// The root is optional here: a null RootPart passes, but a present RootPart must be
        /// configured.
        /// </summary>
        public bool HasConfiguredHybridParts => hybridGenome != null ||
            (HeadPart != null && HeadPart.IsConfigured &&
             BodyPart != null && BodyPart.IsConfigured &&
             (RootPart == null || RootPart.IsConfigured));

        public PlantRarity Rarity
        {
            // Hybrids keep the rarity frozen at creation; other plants compute it from part stats
            // when all three roles have them, and otherwise use the serialized value.
            get
            {
                if (hybridGenome != null)
                {
                    return rarity;
                }

                return HasCompletePartStats ? CalculatePartRarity() : rarity;
            }
        }

        public int BaseValue
        {
            // With complete stats, the summed part vitality goes through the harvest factor; for
            // example, parts of 2, 3 and 1 give 6 without settings.
            get
            {
                return HasCompletePartStats ? ApplyHarvestValueFactor(CombinedVitality) : Mathf.Max(0, baseValue);
            }
        }

        /// <summary>
        /// Rebuilt on every read from the current parts, so the stored description field only
        /// matters when no part yields text.
        /// </summary>
        public string Description => BuildCombinedPartDescription();

        public string EffectDescription => HasCompleteAbility ? BuildCombinedAbilityDescription() : effectDescription;
        public int SeedToSeedlingGrowth => GetGrowthRequired(PlantStage.Seed);
        public int SeedlingToMatureGrowth => GetGrowthRequired(PlantStage.Seedling);
        /// <summary>
        /// The seed and seedling amounts add up to the full growth track; ActiveGrowthRequired
        /// keeps that at least 1 for ResolveActiveGrowthState.
        /// </summary>
        public int TotalGrowthRequired => SeedToSeedlingGrowth + SeedlingToMatureGrowth;
        public int ActiveGrowthRequired => Mathf.Max(1, TotalGrowthRequired);
        /// <summary>
        /// Uses the mature stage, or the part-based value when part stats are complete.
        /// </summary>
        public int MaxVitality => GetMaxVitality(PlantStage.Mature);
        public int MaxStoredWater => maxStoredWater;
        public PlantVisualStateSettings VisualStates
        {
            // Goes through EnsureVisualStates first, so the returned settings are non-null and
            // have had their defaults applied.
            get
            {
                EnsureVisualStates();
                return visualStates;
            }
        }

        /// <summary>
        /// Runs the full stage ID validation on each read and discards the message.
        /// </summary>
        private bool HasStageIdErrors => !TryValidateStageIds(out _);

        private string StageIdValidationMessage
        {
            get
            {
                TryValidateStageIds(out string message);
                return message;
            }
        }

        /// <summary>
        /// True while no PlantInstance prefab is assigned; InitializeNew always leaves it true.
        /// </summary>
        private bool IsMissingPlantPrefab => plantPrefab == null;

        /// <summary>
        /// Stage data is filled in before registration, so the registered plant already has all
        /// three stages.
        /// </summary>
        private void OnEnable()
        {
            EnsureStageDefinitions();
            EnsureVisualStates();
            PlantRegistry.Register(this);
        }

        private void OnDisable()
        {
            PlantRegistry.Unregister(this);
        }

        /// <summary>
        /// Any stage other than Seedling or Mature, including unexpected enum values, maps to the
        /// seed stage.
        /// </summary>
        public PlantStageDefinition GetStage(PlantStage stage)
        {
            EnsureStageDefinitions();
            switch (stage)
            {
                case PlantStage.Seedling: return seedlingStage;
                case PlantStage.Mature: return matureStage;
                default: return seedStage;
            }
        }

        /// <summary>
        /// Mature always needs exactly 1; with complete part stats, the combined growth is split
        /// between seed and seedling; otherwise the stage's own value is used.
        /// </summary>
        public int GetGrowthRequired(PlantStage stage)
        {
            if (stage == PlantStage.Mature)
            {
                return 1;
            }

            if (HasCompletePartStats)
            {
                return GetCombinedGrowthRequired(stage, CombinedGrowth);
            }

            return GetStage(stage).GrowthRequired;
        }

        /// <summary>
        /// Collapses saved seed or seedling progress onto one seed-to-mature track. With seed 3 and
        /// seedling 2, a seedling at 1.5 merges to 4.5, which is below 5, giving Seed 4.5; a
        /// seedling at 2 merges to 5, giving Mature 0. Negative growth becomes 0, and Seedling is
        /// never returned.
        /// </summary>
        public void ResolveActiveGrowthState(PlantStage serializedStage, float serializedGrowth,
            out PlantStage activeStage, out float activeGrowth)
        {
            if (serializedStage == PlantStage.Mature)
            {
                activeStage = PlantStage.Mature;
                activeGrowth = 0f;
                return;
            }

            float merged = Mathf.Max(0f, serializedGrowth);
            if (serializedStage == PlantStage.Seedling)
            {
                merged += SeedToSeedlingGrowth;
            }

            if (merged >= ActiveGrowthRequired)
            {
                activeStage = PlantStage.Mature;
                activeGrowth = 0f;
                return;
            }

            activeStage = PlantStage.Seed;
            activeGrowth = merged;
        }

        /// <summary>
        /// Total growth is raised to at least 2; the seed gets the rounded-up half and the seedling
        /// the rest, so the two always add up to the normalized total. For example, 7 gives 4 and
        /// 3, and 1 gives 1 and 1.
        /// </summary>
        public static int GetCombinedGrowthRequired(PlantStage stage, int totalGrowth)
        {
            if (stage == PlantStage.Mature)
            {
                return 1;
            }

            int normalized = Mathf.Max(2, totalGrowth);
            int stem = Mathf.CeilToInt(normalized * 0.5f);
            return stage == PlantStage.Seed
                ? stem
                : normalized - stem;
        }

        /// <summary>
        /// When part stats are complete, the stage argument is ignored and the same factored
        /// vitality is returned for every stage.
        /// </summary>
        public int GetMaxVitality(PlantStage stage)
        {
            return HasCompletePartStats ? ApplyVitalityFactor(CombinedVitality) : GetStage(stage).MaxVitality;
        }

        /// <summary>
        /// The value is just the current vitality clamped at 0; no definition data takes part.
        /// </summary>
        public int GetHarvestValue(int currentVitality)
        {
            return Mathf.Max(0, currentVitality);
        }

        public Sprite GetStageSprite(PlantStage stage)
        {
            return GetStageSprite(stage, false);
        }

        /// <summary>
        /// In the world, the seed stage is shown with the seedling's visuals.
        /// </summary>
        public Sprite GetWorldVisualSprite(PlantStage stage, bool isNight = false)
        {
            PlantStage visualStage = stage == PlantStage.Seed ? PlantStage.Seedling : stage;
            return GetStageSprite(visualStage, isNight);
        }

        public Sprite GetStageSprite(PlantStage stage, bool isNight)
        {
            // The mapped appearance's sprite for this stage and time of day comes first.
            if (TryGetMappedAppearance(out PlantHybridAppearanceMapping mapping))
            {
                Sprite mapped = mapping.ResolveStageSprite(stage, isNight);
                if (mapped != null)
                {
                    return mapped;
                }
            }

            // Otherwise every stage falls back to the shared mature composite; the stage
            // definitions' own sprites are not consulted here.
            if (HasConfiguredHybridParts && TryGetSharedMatureComposite(out Sprite composite, out _))
            {
                return composite;
            }

            return null;
        }

        /// <summary>
        /// Day and night both receive the mapping's single sprite, and success requires that sprite
        /// to be non-null.
        /// </summary>
        public bool TryGetMappedMatureSprites(out Sprite daySprite, out Sprite nightSprite)
        {
            daySprite = nightSprite = null;
            if (!TryGetMappedAppearance(out PlantHybridAppearanceMapping mapping))
            {
                return false;
            }

            daySprite = mapping.Sprite;
            nightSprite = mapping.Sprite;
            return daySprite != null;
        }

        /// <summary>
        /// Returns true whenever a mapping exists, even if the mapping has no sprite.
        /// </summary>
        public bool TryGetMappedExpressionTransform(out PlantExpressionTransform expressionTransform)
        {
            expressionTransform = PlantExpressionTransform.Default;
            if (!TryGetMappedAppearance(out PlantHybridAppearanceMapping mapping))
            {
                return false;
            }

            expressionTransform = mapping.ExpressionTransform;
            return true;
        }

        /// <summary>
        /// Uses the first-of-list part assets, so runtime hybrid parts determine which combination
        /// is looked up.
        /// </summary>
        private bool TryGetMappedAppearance(out PlantHybridAppearanceMapping mapping)
        {
            mapping = null;
            return rarityBalanceSettings != null && rarityBalanceSettings.TryGetCombinationAppearance(
                HeadPartAsset, BodyPartAsset, RootPartAsset, out mapping);
        }

        /// <summary>
        /// The order is mapped sprite, then the genome's composed sprite (using its texture, or
        /// else the sprite's own texture), then a cached composite built from the resolved parts
        /// under the key PlantId + "_mature".
        /// </summary>
        public bool TryGetSharedMatureComposite(out Sprite sprite, out Texture2D texture)
        {
            sprite = null;
            texture = null;
            if (TryGetMappedAppearance(out PlantHybridAppearanceMapping mapping) && mapping.Sprite != null)
            {
                sprite = mapping.Sprite;
                texture = sprite.texture;
                return true;
            }

            if (hybridGenome != null && hybridGenome.ComposedSprite != null)
            {
                sprite = hybridGenome.ComposedSprite;
                texture = hybridGenome.ComposedTexture != null ? hybridGenome.ComposedTexture : hybridGenome.ComposedSprite.texture;
                return true;
            }

            if (!HasConfiguredHybridParts)
            {
                return false;
            }

            sprite = PlantHybridCompositeSpriteCache.GetOrCreate(HeadPart, BodyPart, RootPart,
                out texture, PlantId + "_mature");
            return sprite != null;
        }

        /// <summary>
        /// Blank IDs are checked first, then case-insensitive duplicates, so "Rose.seed" and
        /// "rose.SEED" count as equal; on success the message is empty.
        /// </summary>
        public bool TryValidateStageIds(out string message)
        {
            EnsureStageDefinitions();
            string seedId = seedStage.Id;
            string sproutId = seedlingStage.Id;
            string matureId = matureStage.Id;
            if (string.IsNullOrWhiteSpace(seedId) || string.IsNullOrWhiteSpace(sproutId) || string.IsNullOrWhiteSpace(matureId))
            {
                message = "三个成长阶段都必须填写独立 ID";
                return false;
            }

            if (string.Equals(seedId, sproutId, StringComparison.OrdinalIgnoreCase)
                || string.Equals(seedId, matureId, StringComparison.OrdinalIgnoreCase)
                || string.Equals(sproutId, matureId, StringComparison.OrdinalIgnoreCase))
            {
                message = "种子、幼苗、成熟阶段的 ID 不能重复";
                return false;
            }

            message = string.Empty;
            return true;
        }

        public void InitializeNew(string id, string name)
        {
            // Inputs are trimmed; a blank id becomes "plant" and a blank name becomes the id. For
            // example, id " rose " gives stage IDs "rose.seed", "rose.seedling" and "rose.mature".
            plantId = string.IsNullOrWhiteSpace(id) ? "plant" : id.Trim();
            displayName = string.IsNullOrWhiteSpace(name) ? plantId : name.Trim();
            plantPrefab = null;
            EnsureStageDefinitions();
            seedStage.SetIdentity(plantId + ".seed", displayName + "种子");
            seedlingStage.SetIdentity(plantId + ".seedling", displayName + "幼苗");
            matureStage.SetIdentity(plantId + ".mature", displayName + "成熟体");
        }

        /// <summary>
        /// The id and name are stored as given, without trimming; fresh stage definitions are then
        /// filled by EnsureStageDefinitions from the passed sprites and the default legacy growth
        /// and vitality fields.
        /// </summary>
        public static PlantDefinition CreateRuntime(string id, string name, ItemDefinition item, Sprite seed, Sprite seedling, Sprite mature, PlantInstance prefab = null)
        {
            PlantDefinition plant = CreateInstance<PlantDefinition>();
            plant.name = name;
            plant.plantId = id; plant.displayName = name; plant.runtimeSeedItem = item;
            plant.plantPrefab = prefab; plant.seedSprite = seed; plant.seedlingSprite = seedling; plant.matureSprite = mature;
            plant.seedStage = new PlantStageDefinition();
            plant.seedlingStage = new PlantStageDefinition();
            plant.matureStage = new PlantStageDefinition();
            plant.EnsureStageDefinitions();
            return plant;
        }

        /// <summary>
        /// Requires the genome plus a body source and a head source; the root source is optional.
        /// Returns null without creating anything if a requirement is missing.
        /// </summary>
        public static PlantDefinition CreateRuntimeHybrid(PlantHybridGenome genome, ItemDefinition hybridSeed, PlantHybridizationSettings settings = null)
        {
            if (genome == null || genome.BodySource == null || genome.HeadSource == null)
            {
                return null;
            }

            PlantDefinition body = genome.BodySource;
            PlantDefinition head = genome.HeadSource;
            PlantDefinition root = genome.RootSource;
            // Explicit settings win; otherwise the first non-null settings of the body, head and
            // root sources, in that order.
            settings = settings
                ?? body.rarityBalanceSettings
                ?? head.rarityBalanceSettings
                ?? root?.rarityBalanceSettings;
            string id = genome.HybridId;
            string name = genome.DisplayName;
            Sprite composedSprite = genome.ComposedSprite;
            PlantDefinition hybrid = CreateInstance<PlantDefinition>();
            hybrid.name = name; hybrid.plantId = id; hybrid.displayName = name; hybrid.runtimeSeedItem = hybridSeed;
            hybrid.plantPrefab = body.PlantPrefab; hybrid.rarityBalanceSettings = settings;
            // Copies the body source's effective hours per point, which may come from its settings
            // rather than its own field.
            hybrid.growthHoursPerPoint = body.GrowthHoursPerPoint;
            // The lists are copied with nulls removed, so later changes to the genome's lists do
            // not reach the hybrid.
            hybrid.runtimeHeadParts = CopyParts(genome.HeadParts);
            hybrid.runtimeBodyParts = CopyParts(genome.BodyParts);
            hybrid.runtimeRootParts = CopyParts(genome.RootParts);
            hybrid.headPartAsset = genome.PrimaryHeadPart;
            hybrid.bodyPartAsset = genome.PrimaryBodyPart;
            hybrid.rootPartAsset = genome.PrimaryRootPart;
            // The stats are gathered head, body, root; SumVitality returns at least 1, so factors
            // never see zero.
            List<IPlantPartStatDefinition> parts = CollectPartStats(hybrid.runtimeHeadParts, hybrid.runtimeBodyParts, hybrid.runtimeRootParts);
            int combinedVitality = SumVitality(parts);
            hybrid.rarity = settings != null
                ? settings.CalculateHybridRarity(parts)
                : AverageRarity(parts);
            // Without settings, the base value equals the combined vitality. The family is
            // cleared, so family lookups rely on the parts.
            hybrid.baseValue = settings != null
                ? settings.ApplyHarvestValueFactor(combinedVitality, hybrid.rarity)
                : combinedVitality; hybrid.hybridFamily = null;
            hybrid.assemblyMode = PlantAssemblyMode.ConnectionAnchors;
            // The sources' resolved parts act as fallbacks only when the genome's primary part
            // assets are null.
            hybrid.runtimeHeadPart = head.HeadPart;
            hybrid.runtimeBodyPart = body.BodyPart;
            hybrid.runtimeRootPart = genome.RootSource != null ? genome.RootSource.RootPart : null;
            hybrid.hybridGenome = genome;
            // These are snapshots taken at creation; Description still rebuilds on read, and the
            // stored effect text is used only if HasCompleteAbility is false.
            hybrid.description = hybrid.BuildCombinedPartDescription();
            hybrid.effectDescription = hybrid.BuildCombinedAbilityDescription();
            // The body source's visual state settings object is assigned by reference, so the
            // hybrid and its body source share it.
            hybrid.visualStates = body.VisualStates; hybrid.maxStoredWater = body.MaxStoredWater;
            // The combined part growth is split in the same way as for authored plants; for
            // example, a total of 5 gives seed 3 and seedling 2.
            int combinedGrowth = SumGrowth(parts);
            int seedToSeedling = GetCombinedGrowthRequired(PlantStage.Seed, combinedGrowth);
            int seedlingToMature = GetCombinedGrowthRequired(PlantStage.Seedling, combinedGrowth);
            int maxVitality = settings != null
                ? settings.ApplyVitalityFactor(combinedVitality, hybrid.rarity)
                : combinedVitality;
            // The composed sprite is the default; a mapping can supply its seed-stage sprite and
            // its main sprite instead, and the seedling stage reuses the mature sprite.
            Sprite seedSprite = composedSprite;
            Sprite matureSprite = composedSprite;
            if (settings != null && settings.TryGetCombinationAppearance(
                hybrid.HeadPartAsset, hybrid.BodyPartAsset, hybrid.RootPartAsset, out PlantHybridAppearanceMapping mapping))
            {
                seedSprite = mapping.ResolveStageSprite(PlantStage.Seed, false) ?? composedSprite;
                matureSprite = mapping.Sprite != null ? mapping.Sprite : composedSprite;
            }

            // All three stages share the computed max vitality, and the mature stage always needs
            // 1 growth.
            hybrid.seedStage = PlantStageDefinition.CreateRuntimeVisual(id + ".seed", name + "种子", seedSprite, seedToSeedling, maxVitality);
            hybrid.seedlingStage = PlantStageDefinition.CreateRuntimeVisual(id + ".seedling", name + "幼苗", matureSprite, seedlingToMature, maxVitality);
            hybrid.matureStage = PlantStageDefinition.CreateRuntimeVisual(id + ".mature", name, matureSprite, 1, maxVitality);
            // The hybrid is registered before the seed item is linked to it; hybridSeed must be
            // non-null at this point.
            PlantRegistry.Register(hybrid);
            hybridSeed.ConfigureSeedSource(hybrid);
            return hybrid;
        }

        /// <summary>
        /// Registers again after the references change; registration also happens in OnEnable.
        /// </summary>
        public void ConfigureReferences(ItemDefinition item, PlantInstance prefab)
        {
            runtimeSeedItem = item;
            plantPrefab = prefab;
            PlantRegistry.Register(this);
        }

        /// <summary>
        /// Derived values are computed on read, so new settings affect names, growth timing, rarity
        /// and value immediately.
        /// </summary>
        public void ConfigureRarityBalance(PlantHybridizationSettings settings)
        {
            rarityBalanceSettings = settings;
        }

        /// <summary>
        /// List-based part assets are tried first; only if none of them gives text are the resolved
        /// interface parts tried, and the stored description is the last resort. The root range is
        /// passed along to every part's formatter.
        /// </summary>
        private string BuildCombinedPartDescription()
        {
            StringBuilder text = new StringBuilder();
            AppendRoleDescriptions(text, "头部／花冠", HeadPartAssets, Range);
            AppendRoleDescriptions(text, "身体／茎", BodyPartAssets, Range);
            AppendRoleDescriptions(text, "根部／底座", RootPartAssets, Range);
            if (text.Length == 0)
            {
                AppendPartDescription(text, "头部／花冠", HeadPart, Range);
                AppendPartDescription(text, "身体／茎", BodyPart, Range);
                AppendPartDescription(text, "根部／底座", RootPart, Range);
            }

            return text.Length > 0 ? text.ToString() : description;
        }

        private static void AppendRoleDescriptions(
            StringBuilder text,
            string role,
            IReadOnlyList<PlantHybridPartAsset> parts,
            PlantAbilityRangeConfiguration range)
        {
            // A null list is treated as empty.
            for (int i = 0; parts != null && i < parts.Count; i++)
            {
                AppendPartDescription(text, role, parts[i], range);
            }
        }

        private static void AppendPartDescription(StringBuilder text, string role, IPlantHybridPartDefinition part, PlantAbilityRangeConfiguration range)
        {
            // Parts without detail text are skipped entirely, so they add no header and no
            // separator.
            if (!(part is IPlantPartDetailDefinition detail) || string.IsNullOrWhiteSpace(detail.DetailDescription))
            {
                return;
            }

            // Blocks are separated by a blank line.
            if (text.Length > 0)
            {
                text.Append("\n\n");
            }

            // Each header reads 【role · name】; parts that are not assets use the role label as
            // their name, and their plain detail text, trimmed, as the body.
            string displayName = part is PlantHybridPartAsset asset ? asset.DisplayName : role;
            text.Append('【').Append(role).Append(" · ").Append(displayName).Append("】\n")
                .Append(part is PlantHybridPartAsset hybridAsset
                    ? PlantPartDescriptionFormatter.BuildDisplayDescription(hybridAsset, range, true)
                    : detail.DetailDescription.Trim());
        }

        /// <summary>
        /// A missing module is replaced by placeholder text, so the result always has three
        /// segments joined by arrows.
        /// </summary>
        private static string BuildAbilityDescription(IPlantAbilityTriggerModule trigger, IPlantAbilityRangeModule range, IPlantAbilityEffectModule effect)
        {
            string triggerText = trigger?.BuildSummary() ?? "未配置触发器";
            string rangeText = range?.BuildSummary() ?? "未配置范围器";
            string effectText = effect?.BuildSummary() ?? "未配置效果器";
            return $"{triggerText} → {rangeText} → {effectText}";
        }

        /// <summary>
        /// Alternative body triggers and root ranges are joined with " 或 ", while head effects
        /// accumulate with " ＋ ". If any role yields no text, the single-part chain built from
        /// Trigger, Range and Effect is used instead.
        /// </summary>
        private string BuildCombinedAbilityDescription()
        {
            string body = BuildRoleAbilitySummary(BodyPartAssets, PlantHybridPartKind.Body, " 或 ");
            string root = BuildRoleAbilitySummary(RootPartAssets, PlantHybridPartKind.Root, " 或 ");
            string head = BuildRoleAbilitySummary(HeadPartAssets, PlantHybridPartKind.Head, " ＋ ");
            if (string.IsNullOrEmpty(body) || string.IsNullOrEmpty(root) || string.IsNullOrEmpty(head))
            {
                return BuildAbilityDescription(Trigger, Range, Effect);
            }

            return body + " → " + root + " → " + head;
        }

        private static string BuildRoleAbilitySummary(
            IReadOnlyList<PlantHybridPartAsset> parts,
            PlantHybridPartKind kind,
            string separator)
        {
            StringBuilder text = new StringBuilder();
            for (int i = 0; parts != null && i < parts.Count; i++)
            {
                PlantHybridPartAsset part = parts[i];
                // The kind selects which module is summarised; null parts and blank summaries are
                // skipped without adding a separator.
                string summary = kind switch
                {
                    PlantHybridPartKind.Body => part?.Trigger?.BuildSummary(),
                    PlantHybridPartKind.Head => part?.Effect?.BuildSummary(),
                    _ => part?.Range?.BuildSummary()
                };
                if (string.IsNullOrWhiteSpace(summary))
                {
                    continue;
                }

                if (text.Length > 0)
                {
                    text.Append(separator);
                }

                text.Append(summary);
            }

            return text.ToString();
        }

        /// <summary>
        /// Each role needs a non-empty asset list or a fallback part that implements the stat
        /// interface; a null RootPart with no root assets makes this false.
        /// </summary>
        private bool HasCompletePartStats =>
            HasPartStats(HeadPartAssets, HeadPart) &&
            HasPartStats(BodyPartAssets, BodyPart) &&
            HasPartStats(RootPartAssets, RootPart);

        /// <summary>
        /// Both sums are at least 1, even when there are no stats.
        /// </summary>
        private int CombinedGrowth => SumGrowth(GetAllPartStats());

        private int CombinedVitality => SumVitality(GetAllPartStats());

        /// <summary>
        /// Rarity may itself be computed from the parts here; without settings, the base is only
        /// clamped to at least 1.
        /// </summary>
        private int ApplyVitalityFactor(int baseVitality)
        {
            return rarityBalanceSettings != null
                ? rarityBalanceSettings.ApplyVitalityFactor(baseVitality, Rarity)
                : Mathf.Max(1, baseVitality);
        }

        private int ApplyHarvestValueFactor(int baseHarvestValue)
        {
            return rarityBalanceSettings != null
                ? rarityBalanceSettings.ApplyHarvestValueFactor(baseHarvestValue, Rarity)
                : Mathf.Max(1, baseHarvestValue);
        }

        private PlantRarity AveragePartRarity() => AverageRarity(GetAllPartStats());

        /// <summary>
        /// With settings, rarity comes from the settings' hybrid calculation; otherwise it is the
        /// rounded average of the part rarities.
        /// </summary>
        private PlantRarity CalculatePartRarity()
        {
            return rarityBalanceSettings != null
                ? rarityBalanceSettings.CalculateHybridRarity(GetAllPartStats())
                : AveragePartRarity();
        }

        /// <summary>
        /// A non-empty runtime list is returned as the list object itself; otherwise a one-element
        /// array holds the serialized asset, or an empty array if that is null.
        /// </summary>
        public IReadOnlyList<PlantHybridPartAsset> GetHybridPartAssets(PlantHybridPartKind kind)
        {
            List<PlantHybridPartAsset> assets = kind switch
            {
                PlantHybridPartKind.Body => runtimeBodyParts,
                PlantHybridPartKind.Head => runtimeHeadParts,
                _ => runtimeRootParts
            };
            if (assets != null && assets.Count > 0)
            {
                return assets;
            }

            PlantHybridPartAsset serialized = kind switch
            {
                PlantHybridPartKind.Body => bodyPartAsset,
                PlantHybridPartKind.Head => headPartAsset,
                _ => rootPartAsset
            };
            return serialized != null
                ? new[] { serialized }
                : Array.Empty<PlantHybridPartAsset>();
        }

        /// <summary>
        /// When assets exist, every one of them must have its module configured; a null asset
        /// fails. With no assets, the check falls back to the resolved Trigger, Effect or Range.
        /// </summary>
        private bool HasConfiguredRole(PlantHybridPartKind kind)
        {
            IReadOnlyList<PlantHybridPartAsset> assets = GetHybridPartAssets(kind);
            if (assets.Count > 0)
            {
                for (int i = 0; i < assets.Count; i++)
                {
                    PlantHybridPartAsset asset = assets[i];
                    bool configured = kind == PlantHybridPartKind.Body
                        ? asset?.Trigger != null && asset.Trigger.IsConfigured
                        : kind == PlantHybridPartKind.Head
                            ? asset?.Effect != null && asset.Effect.IsConfigured
                            : asset?.Range != null && asset.Range.IsConfigured;
                    if (!configured)
                    {
                        return false;
                    }
                }

                return true;
            }

            return kind == PlantHybridPartKind.Body
                ? Trigger != null && Trigger.IsConfigured
                : kind == PlantHybridPartKind.Head
                    ? Effect != null && Effect.IsConfigured
                    : Range != null && Range.IsConfigured;
        }

        /// <summary>
        /// Stats count as present if the role has any asset, or if its fallback part implements the
        /// stat interface.
        /// </summary>
        private static bool HasPartStats(IReadOnlyList<PlantHybridPartAsset> parts, IPlantHybridPartDefinition fallback)
        {
            return (parts != null && parts.Count > 0) || fallback is IPlantPartStatDefinition;
        }

        /// <summary>
        /// Stats from the asset lists win; the resolved interface parts are used only when those
        /// lists yield no stats at all.
        /// </summary>
        private List<IPlantPartStatDefinition> GetAllPartStats()
        {
            List<IPlantPartStatDefinition> stats = CollectPartStats(HeadPartAssets, BodyPartAssets, RootPartAssets);
            if (stats.Count > 0)
            {
                return stats;
            }

            AddStat(stats, HeadPart);
            AddStat(stats, BodyPart);
            AddStat(stats, RootPart);
            return stats;
        }

        private static List<IPlantPartStatDefinition> CollectPartStats(
            IReadOnlyList<PlantHybridPartAsset> heads,
            IReadOnlyList<PlantHybridPartAsset> bodies,
            IReadOnlyList<PlantHybridPartAsset> roots)
        {
            List<IPlantPartStatDefinition> stats = new List<IPlantPartStatDefinition>();
            AddStats(stats, heads);
            AddStats(stats, bodies);
            AddStats(stats, roots);
            return stats;
        }

        private static void AddStats(List<IPlantPartStatDefinition> target, IReadOnlyList<PlantHybridPartAsset> parts)
        {
            for (int i = 0; parts != null && i < parts.Count; i++)
            {
                AddStat(target, parts[i]);
            }
        }

        private static void AddStat(ICollection<IPlantPartStatDefinition> target, IPlantHybridPartDefinition part)
        {
            if (part is IPlantPartStatDefinition stat)
            {
                target.Add(stat);
            }
        }

        /// <summary>
        /// Returns a new list even for null input, with null entries removed.
        /// </summary>
        private static List<PlantHybridPartAsset> CopyParts(IReadOnlyList<PlantHybridPartAsset> parts)
        {
            List<PlantHybridPartAsset> result = new List<PlantHybridPartAsset>();
            for (int i = 0; parts != null && i < parts.Count; i++)
            {
                if (parts[i] != null)
                {
                    result.Add(parts[i]);
                }
            }

            return result;
        }

        /// <summary>
        /// Only the first entry of a non-empty list is used; otherwise the fallback, which may be
        /// null.
        /// </summary>
        private static PlantHybridPartAsset FirstOrFallback(IReadOnlyList<PlantHybridPartAsset> parts, PlantHybridPartAsset fallback)
        {
            return parts != null && parts.Count > 0 ? parts[0] : fallback;
        }

        /// <summary>
        /// Null parts are skipped, and the result is at least 1, so an empty or all-zero set still
        /// yields 1; the list overload below uses the same rule.
        /// </summary>
        private static int SumGrowth(params IPlantPartStatDefinition[] parts)
        {
            int total = 0;
            for (int i = 0; parts != null && i < parts.Length; i++)
            {
                if (parts[i] != null)
                {
                    total += parts[i].GrowthContribution;
                }
            }

            return Mathf.Max(1, total);
        }

        private static int SumGrowth(IReadOnlyList<IPlantPartStatDefinition> parts)
        {
            int total = 0;
            for (int i = 0; parts != null && i < parts.Count; i++)
            {
                if (parts[i] != null)
                {
                    total += parts[i].GrowthContribution;
                }
            }

            return Mathf.Max(1, total);
        }

        private static int SumVitality(params IPlantPartStatDefinition[] parts)
        {
            int total = 0;
            for (int i = 0; parts != null && i < parts.Length; i++)
            {
                if (parts[i] != null)
                {
                    total += parts[i].VitalityContribution;
                }
            }

            return Mathf.Max(1, total);
        }

        private static int SumVitality(IReadOnlyList<IPlantPartStatDefinition> parts)
        {
            int total = 0;
            for (int i = 0; parts != null && i < parts.Count; i++)
            {
                if (parts[i] != null)
                {
                    total += parts[i].VitalityContribution;
                }
            }

            return Mathf.Max(1, total);
        }

        /// <summary>
        /// Rarities are averaged as integers, rounded with Mathf.RoundToInt (which rounds halves to
        /// even), and clamped to 0–3. For example, 0, 1 and 3 average 1.33 and give 1, while 0 and
        /// 1 average 0.5 and give 0. With no parts the result is Uncommon.
        /// </summary>
        private static PlantRarity AverageRarity(params IPlantPartStatDefinition[] parts)
        {
            int total = 0;
            int count = 0;
            for (int i = 0; parts != null && i < parts.Length; i++)
            {
                if (parts[i] == null)
                {
                    continue;
                }

                total += (int)parts[i].Rarity;
                count++;
            }

            if (count <= 0)
            {
                return PlantRarity.Uncommon;
            }

            return (PlantRarity)Mathf.Clamp(Mathf.RoundToInt((float)total / count), 0, 3);
        }

        private static PlantRarity AverageRarity(IReadOnlyList<IPlantPartStatDefinition> parts)
        {
            int total = 0;
            int count = 0;
            for (int i = 0; parts != null && i < parts.Count; i++)
            {
                if (parts[i] == null)
                {
                    continue;
                }

                total += (int)parts[i].Rarity;
                count++;
            }

            if (count <= 0)
            {
                return PlantRarity.Uncommon;
            }

            return (PlantRarity)Mathf.Clamp(Mathf.RoundToInt((float)total / count), 0, 3);
        }

        /// <summary>
        /// Uses the mature stage: its friendly effect value if it can apply friendly effects,
        /// otherwise its attack damage, with a floor of 0.01.
        /// </summary>
        private float ResolveLegacyAbilityPower()
        {
            PlantStageDefinition mature = GetStage(PlantStage.Mature);
            return mature.CanApplyFriendlyEffect
                ? Mathf.Max(0.01f, mature.FriendlyEffectValue)
                : Mathf.Max(0.01f, mature.AttackDamage);
        }

        /// <summary>
        /// Uses the same friendly-or-attack choice for the interval, with a floor of 0.05 s.
        /// </summary>
        private float ResolveLegacyTriggerInterval()
        {
            PlantStageDefinition mature = GetStage(PlantStage.Mature);
            return Mathf.Max(0.05f, mature.CanApplyFriendlyEffect
                ? mature.FriendlyEffectInterval
                : mature.AttackInterval);
        }

        /// <summary>
        /// A null part counts as matching here, as it does in the two checks below.
        /// </summary>
        private bool IsHeadPart(PlantHybridPartAsset value)
        {
            return value == null || value.Kind == PlantHybridPartKind.Head;
        }

        private bool IsBodyPart(PlantHybridPartAsset value)
        {
            return value == null || value.Kind == PlantHybridPartKind.Body;
        }

        private bool IsRootPart(PlantHybridPartAsset value)
        {
            return value == null || value.Kind == PlantHybridPartKind.Root;
        }

        /// <summary>
        /// Null stages are recreated, and each stage receives defaults built from the trimmed id
        /// and name, the legacy sprites, growth and clamped vitality; the mature stage always
        /// receives 1 growth. This runs from OnEnable, GetStage, TryValidateStageIds, InitializeNew
        /// and CreateRuntime.
        /// </summary>
        private void EnsureStageDefinitions()
        {
            if (seedStage == null) seedStage = new PlantStageDefinition();
            if (seedlingStage == null) seedlingStage = new PlantStageDefinition();
            if (matureStage == null) matureStage = new PlantStageDefinition();
            string safeId = string.IsNullOrWhiteSpace(plantId) ? "plant" : plantId.Trim();
            string safeName = string.IsNullOrWhiteSpace(displayName) ? safeId : displayName.Trim();
            int safeMaxVitality = Mathf.Max(1, maxVitality);
            seedStage.FillMissing(safeId + ".seed", safeName + "种子", seedSprite, seedToSeedlingGrowth, safeMaxVitality, false);
            seedlingStage.FillMissing(safeId + ".seedling", safeName + "幼苗", seedlingSprite, seedlingToMatureGrowth, safeMaxVitality, false);
            matureStage.FillMissing(safeId + ".mature", safeName + "成熟体", matureSprite, 1, safeMaxVitality, true);
        }

        /// <summary>
        /// Recreates null visual settings and applies their defaults each time it is called.
        /// </summary>
        private void EnsureVisualStates()
        {
            if (visualStates == null)
            {
                visualStates = new PlantVisualStateSettings();
            }

            visualStates.EnsureDefaults();
        }
    }
}
