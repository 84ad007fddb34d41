/*
 * Holds the serializable data that configures hybrid plant content: how each three-part
 * combination looks, distances between families, per-rarity coefficients, seed-drop choices and
 * slot backgrounds. Most numeric values are clamped both when written and when read. An asset
 * edited by hand or serialized by older data therefore still yields non-negative factors, an
 * expression scale of at least 0.01 and a seed amount of at least 1. A hybrid appearance is keyed
 * by a six-digit string built from three two-digit source IDs. Its sprite comes from serialized
 * fields first, then from PlantHybridAppearanceShard through a static cache that all mappings
 * share and that is emptied at subsystem registration. EnsureCompatibility folds legacy stage and
 * night sprites into the single sprite field and reports whether it rewrote anything.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Fenberio.Farming.Hybridization
{
    /// <summary>三部件合成的程序化植物 2D Transform：Sprite 锚点、统一附加 Scale 与平面 Rotation。</summary>
    [Serializable]
    public struct PlantExpressionTransform
    {
        /// <summary>
        /// Only this constructor sets initialized. A zeroed struct, from default(T) or from data
        /// lacking the hidden flag, can then be told apart from one built on purpose.
        /// </summary>
        public PlantExpressionTransform(Vector2 valueAnchor, float valueScale, float valueRotationDegrees)
        {
            anchor = valueAnchor;
            scale = Mathf.Max(0.01f, valueScale);
            rotationDegrees = valueRotationDegrees;
            initialized = true;
        }

        public static PlantExpressionTransform Default => new PlantExpressionTransform(Vector2.one * 0.5f, 1f, 0f);
        /// <summary>
        /// An uninitialized value reads as the plant centre (0.5, 0.5), scale 1 and no rotation,
        /// instead of its zeroed fields.
        /// </summary>
        public Vector2 Anchor => initialized ? anchor : Vector2.one * 0.5f;
        /// <summary>
        /// Scale is clamped again on read because the serialized field can be edited below the
        /// floor, so a stored 0 or -2 reads as 0.01.
        /// </summary>
        public float Scale => initialized ? Mathf.Max(0.01f, scale) : 1f;
        public float RotationDegrees => initialized ? rotationDegrees : 0f;

        /// <summary>
        /// Returns a copy whose scale has passed through the constructor clamp, or Default when the
        /// value was never initialized.
        /// </summary>
        internal PlantExpressionTransform WithDefaults() => initialized ? new PlantExpressionTransform(anchor, scale, rotationDegrees) : Default;

        /// <summary>
        /// Repairs the stored value in place and returns true only if it changed, so the caller can
        /// tell whether the asset needs saving. For example, a stored scale of 0 becomes 0.01 and
        /// returns true, while 0.5 returns false.
        /// </summary>
        internal bool EnsureInitialized()
        {
            if (!initialized)
            {
                // Assigning the whole struct rewrites all four fields at once, including the
                // initialized flag.
                this = Default;
                return true;
            }

            float normalized = Mathf.Max(0.01f, scale);
            // Approximately keeps float noise from counting as a change when the scale is already
            // at or above the floor.
            if (Mathf.Approximately(scale, normalized)) return false;
            scale = normalized;
            return true;
        }

        [SerializeField, Tooltip("表情中心在完整植物 Sprite 上的归一化位置；左下角为 (0,0)，右上角为 (1,1)。")]
        private Vector2 anchor;
        [SerializeField, Tooltip("表情 Sprite 叠加到植物上时使用的统一缩放。")]
        private float scale;
        [SerializeField, Tooltip("表情围绕锚点在植物平面内旋转的角度，正值为逆时针。")]
        private float rotationDegrees;
        [SerializeField, HideInInspector] private bool initialized;
    }

    /// <summary>六位三部件来源 ID 到程序化完整植物 Sprite 的编辑资产映射。</summary>
    [Serializable]
    public sealed class PlantHybridAppearanceMapping
    {
        public string Id => NormalizeId(id);
        public string DisplayName => string.IsNullOrWhiteSpace(displayName) ? string.Empty : displayName.Trim();
        public PlantHybridPartAsset Head => head;
        public PlantHybridPartAsset Body => body;
        public PlantHybridPartAsset Root => root;
        /// <summary>
        /// Resolved on every access and can fall through to the shard lookup, so it is not a plain
        /// field read.
        /// </summary>
        public Sprite Sprite => ResolveSingleSprite();

        public PlantExpressionTransform ExpressionTransform => expressionTransform.WithDefaults();

        /// <summary>
        /// Checks only that all three parts are assigned; neither the ID nor the sprite is checked.
        /// </summary>
        public bool IsConfigured => head != null && body != null && root != null;

        /// <summary>按组合 ID 从分片索引按需加载并缓存的完整植物 Sprite。</summary>
        private Sprite LazySpritePreview => LoadSpriteFromShard();

        /// <summary>
        /// Keyed by the normalized ID and shared by every mapping. A failed lookup is stored as
        /// null, so a missing ID is asked for only once until the cache is reset.
        /// </summary>
        private static readonly Dictionary<string, Sprite> lazySpriteCache = new Dictionary<string, Sprite>(2048);

        /// <summary>
        /// True only when all four serialized sprite fields are empty, which is the case where
        /// Sprite depends on the shard.
        /// </summary>
        private bool UsesLazySprite => sprite == null && nightSprite == null && seedSprite == null && intermediateSprite == null;

        public bool Matches(PlantHybridPartAsset valueHead, PlantHybridPartAsset valueBody, PlantHybridPartAsset valueRoot)
        {
            // Order matters: each argument is compared only against its own slot, so swapping head
            // and root does not match.
            return head == valueHead && body == valueBody && root == valueRoot;
        }

        /// <summary>
        /// Once all four references are empty, Sprite falls back to loading from the shard by ID.
        /// </summary>
        public void ClearSpriteReference()
        {
            sprite = null;
            seedSprite = null;
            intermediateSprite = null;
            nightSprite = null;
        }

        /// <summary>由固定位置的来源 ID 形成六位组合键：前两位效果器、中间两位触发器、后两位范围器。</summary>
        public static string ComposeId(int headSourceId, int bodySourceId, int rootSourceId)
        {
            if (headSourceId < 0 || headSourceId > 99) throw new ArgumentOutOfRangeException(nameof(headSourceId));
            if (bodySourceId < 0 || bodySourceId > 99) throw new ArgumentOutOfRangeException(nameof(bodySourceId));
            if (rootSourceId < 0 || rootSourceId > 99) throw new ArgumentOutOfRangeException(nameof(rootSourceId));
            return string.Format("{0:00}{1:00}{2:00}", headSourceId, bodySourceId, rootSourceId);
        }

        /// <summary>
        /// Only trims the value; the six-digit format is not checked here.
        /// </summary>
        public void SetId(string value)
        {
            id = NormalizeId(value);
        }

        /// <summary>
        /// The shorter overloads forward an empty display name and Default where a parameter is
        /// omitted.
        /// </summary>
        public void Configure(PlantHybridPartAsset valueHead, PlantHybridPartAsset valueBody, PlantHybridPartAsset valueRoot, Sprite valueSprite)
        { Configure(valueHead, valueBody, valueRoot, valueSprite, null, PlantExpressionTransform.Default); }
        public void Configure(PlantHybridPartAsset valueHead, PlantHybridPartAsset valueBody, PlantHybridPartAsset valueRoot, Sprite valueSprite, string valueDisplayName)
        { Configure(valueHead, valueBody, valueRoot, valueSprite, valueDisplayName, PlantExpressionTransform.Default); }
        public void Configure(PlantHybridPartAsset valueHead, PlantHybridPartAsset valueBody, PlantHybridPartAsset valueRoot, Sprite valueSprite, PlantExpressionTransform valueExpressionTransform)
        { Configure(valueHead, valueBody, valueRoot, valueSprite, null, valueExpressionTransform); }

        /// <summary>
        /// A blank or whitespace name is stored as empty. The legacy stage and night fields are
        /// cleared, so a null valueSprite leaves this mapping on lazy shard loading.
        /// </summary>
        public void Configure(PlantHybridPartAsset valueHead, PlantHybridPartAsset valueBody, PlantHybridPartAsset valueRoot, Sprite valueSprite, string valueDisplayName, PlantExpressionTransform valueExpressionTransform)
        {
            displayName = string.IsNullOrWhiteSpace(valueDisplayName) ? string.Empty : valueDisplayName.Trim();
            head = valueHead;
            body = valueBody;
            root = valueRoot;
            sprite = valueSprite;
            // An uninitialized transform passed in is stored as Default, not as zeros.
            expressionTransform = valueExpressionTransform.WithDefaults();
            seedSprite = null;
            intermediateSprite = null;
            nightSprite = null;
        }

        /// <summary>运行时按成长阶段与昼夜取 Sprite；当前素材为一张完整植物，因此各状态返回同一张。</summary>
        public Sprite ResolveStageSprite(PlantStage stage, bool isNight)
        {
            // Stage and night are ignored; every state gets the same sprite.
            return Sprite;
        }
        /// <summary>兼容升级：将旧三阶段/昼夜序列化字段收敛为同一个最高品质植物资产引用。</summary>
        internal bool EnsureCompatibility()
        {
            bool changed = false;
            string normalizedId = Id;
            // Writes back the trimmed ID, for example " 010203 " becomes "010203".
            if (!string.Equals(id, normalizedId, StringComparison.Ordinal)) { id = normalizedId; changed = true; }
            string normalizedName = DisplayName;
            // A null displayName also counts as a change here, because it is rewritten as an empty
            // string.
            if (!string.Equals(displayName, normalizedName, StringComparison.Ordinal)) { displayName = normalizedName; changed = true; }
            if (sprite == null)
            {
                // The legacy priority is night, then seed, then intermediate, the same order
                // ResolveSingleSprite uses. Promoting a sprite therefore does not change what
                // Sprite returns.
                sprite = nightSprite != null ? nightSprite : (seedSprite != null ? seedSprite : intermediateSprite);
                // Reports a change only if a legacy sprite was actually found.
                changed |= sprite != null;
            }
            if (seedSprite != null) { seedSprite = null; changed = true; }
            if (intermediateSprite != null) { intermediateSprite = null; changed = true; }
            if (nightSprite != null) { nightSprite = null; changed = true; }
            // The non-short-circuit | makes sure EnsureInitialized runs even when changed is
            // already true.
            return expressionTransform.EnsureInitialized() | changed;
        }

        private Sprite ResolveSingleSprite()
        {
            if (sprite != null) return sprite;
            if (nightSprite != null) return nightSprite;
            if (seedSprite != null) return seedSprite;
            if (intermediateSprite != null) return intermediateSprite;
            return LoadSpriteFromShard();
        }

        /// <summary>
        /// An empty ID returns null without touching the cache. A cached entry, even a cached null,
        /// is returned without asking the shard again.
        /// </summary>
        private Sprite LoadSpriteFromShard()
        {
            string resolvedId = Id;
            if (string.IsNullOrEmpty(resolvedId)) return null;
            if (lazySpriteCache.TryGetValue(resolvedId, out Sprite cachedSprite)) return cachedSprite;
            Sprite loadedSprite = PlantHybridAppearanceShard.TryGetSprite(resolvedId, out Sprite shardSprite) ? shardSprite : null;
            lazySpriteCache[resolvedId] = loadedSprite;
            return loadedSprite;
        }

        /// <summary>子系统注册时清空按需加载缓存，避免跨运行残留。</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetLazySpriteCache()
        {
            lazySpriteCache.Clear();
        }

        /// <summary>
        /// A null part passes each of these kind checks, so an unassigned slot is not treated as
        /// the wrong kind.
        /// </summary>
        private bool IsHead(PlantHybridPartAsset value) => value == null || value.Kind == PlantHybridPartKind.Head;
        private bool IsBody(PlantHybridPartAsset value) => value == null || value.Kind == PlantHybridPartKind.Body;
        private bool IsRoot(PlantHybridPartAsset value) => value == null || value.Kind == PlantHybridPartKind.Root;

        /// <summary>
        /// Empty counts as valid. Otherwise the trimmed value must be exactly six characters, all
        /// ASCII digits, so "0312a7" and "31207" both fail.
        /// </summary>
        private bool IsValidId(string value)
        {
            string normalized = NormalizeId(value);
            if (normalized.Length == 0) return true;
            if (normalized.Length != 6) return false;
            for (int index = 0; index < normalized.Length; index++) if (normalized[index] < '0' || normalized[index] > '9') return false;
            return true;
        }

        private static string NormalizeId(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
        }

        [SerializeField, Tooltip("六位三部件来源 ID：效果器、触发器、范围器各占两位，不足两位时在左侧补 0。")]
        private string id = string.Empty;
        [SerializeField, Tooltip("命中该三部件组合后生成的杂交植物名称；留空时使用头、身体、根部来源自动命名。")]
        private string displayName;
        [SerializeField] private PlantHybridPartAsset head;
        [SerializeField] private PlantHybridPartAsset body;
        [SerializeField] private PlantHybridPartAsset root;
        [SerializeField, Tooltip("种子、幼苗、成熟和昼夜状态统一使用这一张完整植物 Sprite；生长阶段差异由 Visual 缩放表现。留空时按组合 ID 从分片索引按需加载（见 PlantHybridAppearanceShardBuildTool）。")]
        private Sprite sprite;
        /// <summary>
        /// These are hidden legacy fields that are still read as fallbacks and cleared by
        /// EnsureCompatibility and Configure.
        /// </summary>
        [SerializeField, HideInInspector] private Sprite seedSprite;
        [SerializeField, HideInInspector] private Sprite intermediateSprite;
        [SerializeField, HideInInspector] private Sprite nightSprite;
        [SerializeField] private PlantExpressionTransform expressionTransform = PlantExpressionTransform.Default;
    }

    /// <summary>无序物种对的差异值。0 表示同族，正整数表示相对距离。</summary>
    [Serializable]
    public sealed class PlantFamilyDifference
    {
        public PlantFamilyDefinition FamilyA => familyA;
        public PlantFamilyDefinition FamilyB => familyB;
        /// <summary>
        /// A negative serialized value reads as 0, which means the same family.
        /// </summary>
        public int Difference => Mathf.Max(0, difference);
        public bool Matches(PlantFamilyDefinition a, PlantFamilyDefinition b)
            => (familyA == a && familyB == b) || (familyA == b && familyB == a);
        public void Configure(PlantFamilyDefinition a, PlantFamilyDefinition b, int value)
        {
            familyA = a;
            familyB = b;
            difference = Mathf.Max(0, value);
        }

        [SerializeField] private PlantFamilyDefinition familyA;
        [SerializeField] private PlantFamilyDefinition familyB;
        [SerializeField, Tooltip("非负整数；0 表示无差异。矩阵按无序种群对读取。")]
        private int difference;
    }

    /// <summary>稀有度为每个来源部件提供遗传与高度系数。</summary>
    [Serializable]
    public sealed class PlantRarityHybridFactor
    {
        public PlantRarity Rarity => rarity;
        /// <summary>
        /// Every numeric getter clamps to zero, so a negative value edited into the asset never
        /// reaches the hybrid maths.
        /// </summary>
        public float InheritanceFactor => Mathf.Max(0f, inheritanceFactor);
        public float VitalityFactor => Mathf.Max(0f, vitalityFactor);
        public float HarvestValueFactor => Mathf.Max(0f, harvestValueFactor);
        public Color TextColor => textColor;
        public float SeedSellValue => Mathf.Max(0f, seedSellValue);

        /// <summary>
        /// This overload leaves textColor and seedSellValue at whatever they held before.
        /// </summary>
        public void Configure(PlantRarity valueRarity, float inheritance, float vitality, float harvestValue)
        {
            rarity = valueRarity;
            inheritanceFactor = Mathf.Max(0f, inheritance);
            vitalityFactor = Mathf.Max(0f, vitality);
            harvestValueFactor = Mathf.Max(0f, harvestValue);
        }
        public void Configure(PlantRarity valueRarity, float inheritance, float vitality, float harvestValue, Color valueTextColor)
        {
            Configure(valueRarity, inheritance, vitality, harvestValue);
            textColor = valueTextColor;
        }
        public void SetTextColor(Color value) { textColor = value; }
        public void SetInheritanceFactor(float value) { inheritanceFactor = Mathf.Max(0f, value); }
        public void SetSeedSellValue(float value) { seedSellValue = Mathf.Max(0f, value); }

        [SerializeField] private PlantRarity rarity;
        [SerializeField, Tooltip("词条基因在遗传竞争中的存活能力。常见基因数值较高、稀有基因数值较低；它只表示遗传竞争力，不表示能力效果强弱。")] private float inheritanceFactor = 1f;
        [SerializeField, Tooltip("最终最大生命 = 三个部件的生命贡献合计 × 该系数。")] private float vitalityFactor = 1f;
        [SerializeField, HideInInspector, Tooltip("旧版收获价值系数，仅保留已有资产序列化兼容；当前收获金币直接等于植物当前生命。")] private float harvestValueFactor = 1f;
        [SerializeField, ColorUsage(false), Tooltip("杂交界面中，头部效果、身体触发条件、根部作用范围等部件词条按自身稀有度使用该颜色。")] private Color textColor = Color.white;
        [SerializeField, Tooltip("商人回收种子时，该稀有度的一条词条贡献的金币价值。种子单价为头、身、根三条词条价值之和，并在求和后向下取整。")] private float seedSellValue = 1f;
    }

    [Serializable]
    public sealed class PlantHarvestSeedDropOption
    {
        [SerializeField] private int amount = 1;
        [SerializeField] private float weight = 1f;

        /// <summary>
        /// An amount is at least 1 seed. A weight of 0 is kept, so that option carries zero weight.
        /// </summary>
        public int Amount => Mathf.Max(1, amount);
        public float Weight => Mathf.Max(0f, weight);

        /// <summary>
        /// The parameterless constructor keeps the field initializers, giving amount 1 and weight
        /// 1.
        /// </summary>
        public PlantHarvestSeedDropOption() { }
        public PlantHarvestSeedDropOption(int valueAmount, float valueWeight)
        {
            amount = Mathf.Max(1, valueAmount);
            weight = Mathf.Max(0f, valueWeight);
        }
    }

    [Serializable]
    public sealed class PlantRoleSlotBackgroundStyle
    {
        [SerializeField, Tooltip("显示在物品槽 Slot/Back 上的背景 Sprite。留空时沿用 Slot/Back 当前制作的 Sprite。")]
        private Sprite sprite;
        [SerializeField] private Color color = Color.white;

        /// <summary>
        /// May be null; per the tooltip, the slot's own Back sprite is then kept.
        /// </summary>
        public Sprite Sprite => sprite;
        public Color Color => color;

        public PlantRoleSlotBackgroundStyle()
        {
        }

        /// <summary>
        /// Sets only the tint; the sprite stays null.
        /// </summary>
        public PlantRoleSlotBackgroundStyle(Color defaultColor)
        {
            color = defaultColor;
        }

        public void Set(Sprite valueSprite, Color valueColor)
        {
            sprite = valueSprite;
            color = valueColor;
        }
    }
}
