/*
 * Defines an item type as a Unity asset. Serialized inspector fields hold the raw settings, and
 * the public getters hand them out after clamping them and, for many of them, checking the kind. A
 * setting that does not match the item's kind or auxiliary effect therefore reads as zero, null or
 * a default. OnValidate writes the same clamps back into the fields while editing, and
 * CreateRuntime builds instances from code. Harvest bonus coins are resolved from a trigger chance
 * and a weighted reward list, both for rolling a result and for reporting the minimum, maximum and
 * expected values.
 */
using System;
using System.Collections.Generic;
using Fenberio.Compendium;
using Fenberio.Farming;
using Fenberio.Farming.Hybridization;
using Fenberio.World;
using UnityEngine;

namespace Fenberio.Inventory
{
    /// <summary>
    /// Scriptable definition for every item type.
    /// </summary>
    [CreateAssetMenu(fileName = "Item", menuName = "Fenberio/Inventory/Item Definition")]
    public sealed class ItemDefinition : ScriptableObject
    {
        /// <summary>
        /// Stack ceiling for every kind except water; ResolveMaxStackLimit chooses between this and
        /// WaterMaxStack.
        /// </summary>
        public const int DefaultMaxStack = 9;
        public const int WaterMaxStack = 99;
        public const float DefaultWeaponAttackRange = 1.2f;

        [SerializeField, Tooltip("物品的唯一标识，供背包、商店、图鉴和 GM 指令引用。")]
        private string itemId = "item";
        [SerializeField, Tooltip("物品在背包、商店和图鉴中显示的名称。")]
        private string displayName = "Item";
        [SerializeField, Tooltip("决定物品用于种植、浇水、施肥或工具交互等用途。")]
        private ItemKind kind;
        /// <summary>
        /// Fallback growth that OnValidate restores when a fertilizer's value is zero or negative.
        /// </summary>
        private const int DefaultFertilizerGrowth = 5;
        [SerializeField, Tooltip("每消耗一份该化肥时，为任意可施肥植物增加的固定成长值。")]
        private int fertilizerGrowth = DefaultFertilizerGrowth;
        [SerializeField, Tooltip("物品在背包、掉落、商店和图鉴中显示的图片。")]
        private Sprite icon;
        [SerializeField, Tooltip("一个背包格能够容纳的最大数量。"), Min(1f)]
        private int maxStack = DefaultMaxStack;
        [SerializeField, Tooltip("背包 / 仓库沿用现有物品容器流程；常驻被动物品栏不占背包格，并始终显示在 HUD 的被动物品栏中。")]
        private ItemAcquisitionDestination acquisitionDestination = ItemAcquisitionDestination.InventoryStorage;
        [SerializeField, Range(-180f, 180f), Tooltip("选中该装备并拿在手中时，持物手相对画面的基础旋转角度。角色移动产生的摆动会叠加在该角度上。")]
        private float heldHandRotationDegrees;
        [SerializeField, Tooltip("该武器被选中时实例化到角色持物手下的独立 Prefab。不同武器可在这里配置不同 Mesh、材质和局部姿态。")]
        private GameObject heldPrefab;
        [SerializeField, Tooltip("单体武器只攻击主目标；AOE 武器会按下方半径和目标数扩展本次攻击。")]
        private WeaponAttackMode weaponAttackMode = WeaponAttackMode.SingleTarget;
        [SerializeField, Tooltip("直击使用默认前后挥击；横扫往返会从目标左侧扫到右侧再返回，完整往返只结算一次攻击。")]
        private WeaponAttackMotion weaponAttackMotion = WeaponAttackMotion.DirectStrike;
        [SerializeField, Tooltip("选中该武器时玩家寻找目标、发动攻击和命中判定使用的最大距离。")]
        private float weaponAttackRange = DefaultWeaponAttackRange;
        [SerializeField, Tooltip("选中该武器时玩家每秒最多发动的攻击次数。背包中的攻速加成会继续乘算在此基础攻速上。")]
        private float weaponAttackSpeed = 1f / 0.55f;
        [SerializeField, Tooltip("只要该物品存在于玩家快捷栏或背包中就持续生效，无需选中。")]
        private AuxiliaryEquipmentEffect auxiliaryEffect;
        [SerializeField, Tooltip("普通玩家攻击命中后，以主目标为圆心同时伤害该半径内的其他合法目标。")]
        private float attackAoeRadius = 1.5f;
        [SerializeField, Tooltip("一次玩家攻击最多伤害的总目标数，包含原本的主目标。")]
        private int attackAoeMaxTargets = 3;
        [SerializeField, Range(0f, 1f), Tooltip("放大杂交时每颗已投入种子的概率权重。0.05 表示种子投入影响提高 5%。")]
        private float hybridizationSeedInfluenceBonus = 0.05f;
        [SerializeField, Range(0f, 0.95f), Tooltip("缩短全部世界交互和放置类长按操作的耗时。0.15 表示缩短 15%。")]
        private float interactionTimeReduction = 0.15f;
        [SerializeField, Range(0f, 19f), Tooltip("放在背包中时提高玩家攻击速度。1 表示提升 100%，最终攻速为原来的 2 倍。")]
        private float playerAttackSpeedBonus = 1f;
        [SerializeField, Range(0f, 1f), Tooltip("成熟植物收获时触发额外金币奖励的概率。")]
        private float harvestBonusCoinChance = 0.25f;
        /// <summary>
        /// Default list of two equally weighted rewards gives 1 or 2 coins with even odds, a
        /// triggered expected value of 1.5.
        /// </summary>
        [SerializeField, Tooltip("触发后按权重随机一个结果。金币数和权重都可以逐项配置。")]
        private List<HarvestBonusCoinReward> harvestBonusCoinRewards = new List<HarvestBonusCoinReward>
        {
            new HarvestBonusCoinReward(1, 1f),
            new HarvestBonusCoinReward(2, 1f)
        };
        [SerializeField, Range(0f, 0.95f), Tooltip("只降低玩家向商人购买物品的价格。0.10 表示购买价降低 10%，不会提高出售价格。")]
        private float merchantPurchaseDiscount = 0.10f;
        [SerializeField, Range(0f, 1f), Tooltip("在原定雨天之外，每个新的一天额外出现雨天的概率。0.10 表示增加 10 个百分点。")]
        private float rainChanceBonus = 0.10f;
        [SerializeField, Range(0f, 1f), Tooltip("遇到原定干旱时跳过该次干旱的概率。0.10 表示干旱发生概率减少 10 个百分点。")]
        private float droughtChanceReduction = 0.10f;
        [SerializeField, Tooltip("玩家处于怪物侦测范围内时，每秒额外产生的玩家仇恨值；数值越高，怪物越快改为攻击玩家。")]
        private float monsterPlayerAggroThreatPerSecondBonus = 1f;
        [SerializeField, Tooltip("携带该道具时，玩家持续浇灌同一块田地，最多按此间隔触发一次该田地内植物的能力。普通浇灌与洒水壶浇灌均生效。")]
        private float wateringPlantAbilityInterval = 0.5f;
        [SerializeField, Tooltip("每持有一个该道具，每天的白天阶段延长的现实时间。可按持有数量线性叠加。")]
        private float dayDurationBonusSeconds = 1f;
        [SerializeField, Tooltip("开启后，该物品作为地图掉落、采集产出或植物对应物品时，" +
                                 "悬浮详情会显示 Status 正文。关闭只影响地图悬浮，不影响背包、商店和图鉴说明。")]
        private bool showWorldHoverStatus;
        [SerializeField, Tooltip("玩家使用该物品时预览并生成的世界物件 Prefab。策划也可以把同一 Prefab 直接预摆到场景中。")]
        private PlaceableWorldObject placeablePrefab;
        [SerializeField, Tooltip("物品在图鉴和奖励界面中显示的稀有度。")]
        private CompendiumRarity rarity = CompendiumRarity.Common;
        [SerializeField, Tooltip("物品的基础参考价值，同时作为商人回收时的浮点单价；整组出售会先乘数量，再统一向下取整。")]
        private float baseValue;
        /// <summary>
        /// Runtime-only links that NonSerialized keeps out of the asset; they stay null until
        /// ConfigureHybridGenome or ConfigureSeedSource sets them.
        /// </summary>
        [NonSerialized] private PlantHybridGenome hybridGenome;
        [NonSerialized] private PlantDefinition seedSourcePlant;

        [SerializeField, Tooltip("物品的背景、来源和特点说明。")]
        [TextArea(3, 7)] private string description;
        [SerializeField, Tooltip("说明物品在局内如何使用以及会产生什么效果。")]
        [TextArea(2, 6)] private string usageDescription;

        /// <summary>
        /// Example with the default chance and rewards: the triggered value is (1×1 + 2×1) / 2 =
        /// 1.5, so HarvestBonusCoinExpectedValue is 0.25 × 1.5 = 0.375 coins per harvest. Both
        /// values read 0 unless the item is harvest-bonus equipment.
        /// </summary>
        [Tooltip("已经成功触发额外金币后，按各金币结果权重计算出的平均金币数。")]
        public float HarvestBonusCoinTriggeredExpectedValue => ResolveHarvestBonusCoinExpectedValue();

        [Tooltip("额外金币触发概率 × 触发后的金币期望值，即每次成熟植物收获平均由该物品贡献的金币数。")]
        public float HarvestBonusCoinExpectedValue =>
            HarvestBonusCoinChance * HarvestBonusCoinTriggeredExpectedValue;

        public string ItemId => itemId;
        public string DisplayName => displayName;
        public ItemKind Kind => kind;
        /// <summary>
        /// Non-fertilizers report 0, and fertilizers report at least 1 even if the field holds 0
        /// without having passed through OnValidate.
        /// </summary>
        public int FertilizerGrowth => kind == ItemKind.Fertilizer ? Mathf.Max(1, fertilizerGrowth) : 0;
        public Sprite Icon => icon;
        /// <summary>
        /// Clamps on every read, so a serialized 50 on a non-water item yields 9, while a water
        /// item may hold up to 99.
        /// </summary>
        public int MaxStack =>
            Mathf.Clamp(maxStack, 1, ResolveMaxStackLimit(kind));
        public ItemAcquisitionDestination AcquisitionDestination => acquisitionDestination;
        public bool EntersPersistentPassiveBar => acquisitionDestination == ItemAcquisitionDestination.PersistentPassiveBar;
        public float HeldHandRotationDegrees => Mathf.Clamp(heldHandRotationDegrees, -180f, 180f);
        /// <summary>
        /// The weapon settings from here on fall back to null, single target, direct strike or 0
        /// for any other kind, so callers can read them without checking the kind first.
        /// </summary>
        public GameObject HeldPrefab => kind == ItemKind.Weapon ? heldPrefab : null;
        public WeaponAttackMode WeaponAttackMode => kind == ItemKind.Weapon ? weaponAttackMode : WeaponAttackMode.SingleTarget;
        public WeaponAttackMotion WeaponAttackMotion => kind == ItemKind.Weapon
            ? weaponAttackMotion
            : WeaponAttackMotion.DirectStrike;
        public float WeaponAttackRange => kind == ItemKind.Weapon ? Mathf.Max(0.05f, weaponAttackRange) : 0f;
        public float WeaponAttackSpeed => kind == ItemKind.Weapon ? Mathf.Max(0.05f, weaponAttackSpeed) : 0f;
        /// <summary>
        /// Seconds between attacks, derived from the clamped speed so it never divides by zero: a
        /// speed of 2 gives 0.5 s, and the 0.05 floor caps the interval at 20 s.
        /// </summary>
        public float WeaponAttackInterval => kind == ItemKind.Weapon ? 1f / WeaponAttackSpeed : 0f;
        public AuxiliaryEquipmentEffect AuxiliaryEffect => auxiliaryEffect;
        public bool HasAttackAreaEffect => UsesAttackAreaEffect;
        /// <summary>
        /// Area settings apply to area-of-effect weapons and to auxiliary equipment with the player
        /// attack area effect. The target count is at least 2 because it includes the primary
        /// target.
        /// </summary>
        public float AttackAoeRadius => UsesAttackAreaEffect ? Mathf.Max(0.05f, attackAoeRadius) : 0f;
        public int AttackAoeMaxTargets => UsesAttackAreaEffect ? Mathf.Max(2, attackAoeMaxTargets) : 0;
        /// <summary>
        /// Each auxiliary value below is zero unless the item is auxiliary equipment whose single
        /// chosen effect matches, so an item yields at most one of these bonuses.
        /// </summary>
        public float HybridizationSeedInfluenceBonus => IsHybridizationInfluenceEquipment
            ? Mathf.Clamp01(hybridizationSeedInfluenceBonus)
            : 0f;
        public float InteractionTimeReduction => IsInteractionTimeEquipment
            ? Mathf.Clamp(interactionTimeReduction, 0f, 0.95f)
            : 0f;
        public float PlayerAttackSpeedBonus => IsPlayerAttackSpeedEquipment
            ? Mathf.Clamp(playerAttackSpeedBonus, 0f, 19f)
            : 0f;
        /// <summary>
        /// A bonus of 1 gives a multiplier of 2; the cap of 19 limits it to 20 times the base
        /// speed.
        /// </summary>
        public float PlayerAttackSpeedMultiplier => 1f + PlayerAttackSpeedBonus;
        public float HarvestBonusCoinChance => IsHarvestBonusCoinEquipment
            ? Mathf.Clamp01(harvestBonusCoinChance)
            : 0f;
        public IReadOnlyList<HarvestBonusCoinReward> HarvestBonusCoinRewards => harvestBonusCoinRewards;
        /// <summary>
        /// Smallest and largest coin amounts among rewards with positive weight; both are 0 when
        /// the item is not harvest-bonus equipment.
        /// </summary>
        public int HarvestBonusCoinMinimum => ResolveHarvestBonusCoinExtreme(false);
        public int HarvestBonusCoinMaximum => ResolveHarvestBonusCoinExtreme(true);
        public float MerchantPurchaseDiscount => IsMerchantDiscountEquipment
            ? Mathf.Clamp(merchantPurchaseDiscount, 0f, 0.95f)
            : 0f;
        public float RainChanceBonus => IsWeatherLuckEquipment
            ? Mathf.Clamp01(rainChanceBonus)
            : 0f;
        public float DroughtChanceReduction => IsWeatherLuckEquipment
            ? Mathf.Clamp01(droughtChanceReduction)
            : 0f;
        public float MonsterPlayerAggroThreatPerSecondBonus => IsMonsterPlayerAggroEquipment
            ? Mathf.Max(0f, monsterPlayerAggroThreatPerSecondBonus)
            : 0f;
        public float WateringPlantAbilityInterval => IsWateringPlantAbilityEquipment
            ? Mathf.Max(0.05f, wateringPlantAbilityInterval)
            : 0f;
        public float DayDurationBonusSeconds => IsDayDurationBonusEquipment
            ? Mathf.Max(0f, dayDurationBonusSeconds)
            : 0f;
        public bool ShowWorldHoverStatus => showWorldHoverStatus;
        public PlaceableWorldObject PlaceablePrefab => placeablePrefab;
        public CompendiumRarity Rarity => rarity;
        /// <summary>
        /// BaseValue floors to a non-negative int (2.5 becomes 2), while MerchantSellValue keeps
        /// the fraction (2.5).
        /// </summary>
        public int BaseValue => Mathf.Max(0, Mathf.FloorToInt(baseValue));
        public float MerchantSellValue => Mathf.Max(0f, baseValue);
        public string Description => description;
        public string UsageDescription => usageDescription;
        public PlantHybridGenome HybridGenome => hybridGenome;
        public PlantDefinition SeedSourcePlant => seedSourcePlant;
        private bool IsWorldPlacementItem =>
            kind == ItemKind.ObstacleTool || kind == ItemKind.DecorationTool;
        private bool IsFertilizer => kind == ItemKind.Fertilizer;
        private bool IsWeapon => kind == ItemKind.Weapon;
        private bool IsAuxiliaryEquipment => kind == ItemKind.AuxiliaryEquipment;
        /// <summary>
        /// The effect predicates combine the kind check with the chosen auxiliary effect or weapon
        /// mode, and the getters above use them to decide whether their field applies.
        /// </summary>
        private bool IsPlayerAttackAreaEquipment => IsAuxiliaryEquipment &&
                                                    auxiliaryEffect == AuxiliaryEquipmentEffect.PlayerAttackAreaOfEffect;
        private bool IsWeaponAttackAreaEquipment => IsWeapon &&
                                                    weaponAttackMode == WeaponAttackMode.AreaOfEffect;
        private bool UsesAttackAreaEffect => IsPlayerAttackAreaEquipment || IsWeaponAttackAreaEquipment;
        private bool IsHybridizationInfluenceEquipment => IsAuxiliaryEquipment &&
                                                          auxiliaryEffect == AuxiliaryEquipmentEffect.HybridizationSeedInfluence;
        private bool IsInteractionTimeEquipment => IsAuxiliaryEquipment &&
                                                   auxiliaryEffect == AuxiliaryEquipmentEffect.InteractionTimeReduction;
        private bool IsPlayerAttackSpeedEquipment => IsAuxiliaryEquipment &&
                                                    auxiliaryEffect == AuxiliaryEquipmentEffect.PlayerAttackSpeedBoost;
        private bool IsHarvestBonusCoinEquipment => IsAuxiliaryEquipment &&
                                                    auxiliaryEffect == AuxiliaryEquipmentEffect.HarvestBonusCoins;
        private bool IsMerchantDiscountEquipment => IsAuxiliaryEquipment &&
                                                    auxiliaryEffect == AuxiliaryEquipmentEffect.MerchantPurchaseDiscount;
        private bool IsWeatherLuckEquipment => IsAuxiliaryEquipment &&
                                               auxiliaryEffect == AuxiliaryEquipmentEffect.WeatherLuck;
        private bool IsMonsterPlayerAggroEquipment => IsAuxiliaryEquipment &&
                                                      auxiliaryEffect == AuxiliaryEquipmentEffect.MonsterPlayerAggro;
        private bool IsWateringPlantAbilityEquipment => IsAuxiliaryEquipment &&
                                                        auxiliaryEffect == AuxiliaryEquipmentEffect.WateringPlantAbilityTrigger;
        private bool IsDayDurationBonusEquipment => IsAuxiliaryEquipment &&
                                                    auxiliaryEffect == AuxiliaryEquipmentEffect.DayDurationBonus;

        private bool IsHeldEquipment =>
            kind == ItemKind.Tool || kind == ItemKind.TillingTool || kind == ItemKind.PondTool ||
            kind == ItemKind.ObstacleTool || kind == ItemKind.DecorationTool ||
            kind == ItemKind.GraftingTool || kind == ItemKind.WateringCan || kind == ItemKind.Weapon;

        /// <summary>
        /// Unity editor callback that trims both names (null becomes empty) and writes back the
        /// same floors and ranges the getters apply, so the inspector shows the values that will
        /// actually be used.
        /// </summary>
        private void OnValidate()
        {
            itemId = itemId != null ? itemId.Trim() : string.Empty;
            displayName = displayName != null ? displayName.Trim() : string.Empty;
            // Only fertilizers keep a growth value: a non-positive one is reset to
            // DefaultFertilizerGrowth (5), and every other kind is set to 0.
            fertilizerGrowth = kind == ItemKind.Fertilizer
                ? fertilizerGrowth > 0 ? fertilizerGrowth : DefaultFertilizerGrowth
                : 0;
            // Uses the current kind, so switching a water item that stacks to 50 over to another
            // kind lowers its stack to 9.
            maxStack = Mathf.Clamp(maxStack, 1, ResolveMaxStackLimit(kind));
            heldHandRotationDegrees = Mathf.Clamp(heldHandRotationDegrees, -180f, 180f);
            weaponAttackRange = Mathf.Max(0.05f, weaponAttackRange);
            weaponAttackSpeed = Mathf.Max(0.05f, weaponAttackSpeed);
            attackAoeRadius = Mathf.Max(0.05f, attackAoeRadius);
            attackAoeMaxTargets = Mathf.Max(2, attackAoeMaxTargets);
            hybridizationSeedInfluenceBonus = Mathf.Clamp01(hybridizationSeedInfluenceBonus);
            interactionTimeReduction = Mathf.Clamp(interactionTimeReduction, 0f, 0.95f);
            playerAttackSpeedBonus = Mathf.Clamp(playerAttackSpeedBonus, 0f, 19f);
            harvestBonusCoinChance = Mathf.Clamp01(harvestBonusCoinChance);
            merchantPurchaseDiscount = Mathf.Clamp(merchantPurchaseDiscount, 0f, 0.95f);
            rainChanceBonus = Mathf.Clamp01(rainChanceBonus);
            droughtChanceReduction = Mathf.Clamp01(droughtChanceReduction);
            monsterPlayerAggroThreatPerSecondBonus = Mathf.Max(0f, monsterPlayerAggroThreatPerSecondBonus);
            wateringPlantAbilityInterval = Mathf.Max(0.05f, wateringPlantAbilityInterval);
            dayDurationBonusSeconds = Mathf.Max(0f, dayDurationBonusSeconds);
            baseValue = Mathf.Max(0f, baseValue);
            // A null list is replaced with an empty one so the loop below and the roll and summary
            // methods can iterate it. Each non-null reward then validates its own values.
            if (harvestBonusCoinRewards == null)
            {
                harvestBonusCoinRewards = new List<HarvestBonusCoinReward>();
            }

            for (int i = 0; i < harvestBonusCoinRewards.Count; i++)
            {
                harvestBonusCoinRewards[i]?.Validate();
            }
        }

        /// <summary>
        /// Sets only the id and the display name, trimmed and with null as empty; every other field
        /// keeps its serialized value.
        /// </summary>
        public void InitializeNew(string id, string name)
        {
            itemId = id != null ? id.Trim() : string.Empty;
            displayName = name != null ? name.Trim() : string.Empty;
        }

        /// <summary>
        /// Builds an in-memory definition from code. The Unity object name and the display name
        /// both take the given name, the stack size is clamped to the kind's ceiling (200 for water
        /// becomes 99), and all other fields keep their defaults.
        /// </summary>
        public static ItemDefinition CreateRuntime(
            string id,
            string name,
            ItemKind itemKind,
            Sprite itemIcon,
            int stackSize = DefaultMaxStack,
            ItemAcquisitionDestination destination = ItemAcquisitionDestination.InventoryStorage)
        {
            var item = CreateInstance<ItemDefinition>();
            item.name = name;
            item.itemId = id;
            item.displayName = name;
            item.kind = itemKind;
            item.icon = itemIcon;
            item.maxStack = Mathf.Clamp(stackSize, 1, ResolveMaxStackLimit(itemKind));
            item.acquisitionDestination = destination;
            return item;
        }

        /// <summary>
        /// Water stacks to 99 and every other kind stacks to 9.
        /// </summary>
        private static int ResolveMaxStackLimit(ItemKind itemKind)
        {
            return itemKind == ItemKind.Water ? WaterMaxStack : DefaultMaxStack;
        }

        /// <summary>
        /// Replaces the display name (trimmed, null as empty) and the icon, and renames the Unity
        /// object to match the new display name.
        /// </summary>
        internal void RefreshRuntimePresentation(string name, Sprite itemIcon)
        {
            displayName = name != null ? name.Trim() : string.Empty;
            icon = itemIcon;
            this.name = displayName;
        }

        public void ConfigureHybridGenome(PlantHybridGenome genome)
        {
            hybridGenome = genome;
        }

        public void ConfigureSeedSource(PlantDefinition plant)
        {
            seedSourcePlant = plant;
        }

        /// <summary>
        /// Draws two independent uniform samples: one decides whether the bonus triggers, and the
        /// other picks the weighted reward.
        /// </summary>
        public int RollHarvestBonusCoins()
        {
            return RollHarvestBonusCoins(UnityEngine.Random.value, UnityEngine.Random.value);
        }

        /// <summary>
        /// Takes the samples as parameters, so the same inputs always give the same result. Returns
        /// 0 when the item is not harvest-bonus equipment, has no rewards, fails the chance test or
        /// has no positive total weight.
        /// </summary>
        public int RollHarvestBonusCoins(float chanceSample, float weightSample)
        {
            float chance = HarvestBonusCoinChance;
            if (chance <= 0f || harvestBonusCoinRewards == null || harvestBonusCoinRewards.Count == 0)
            {
                return 0;
            }

            // A chance of 1 always triggers. Otherwise a sample of 0.3 against a chance of 0.25
            // fails and returns 0, while a sample of 0.2 passes.
            if (chance < 1f && Mathf.Clamp01(chanceSample) >= chance)
            {
                return 0;
            }

            float totalWeight = 0f;
            for (int i = 0; i < harvestBonusCoinRewards.Count; i++)
            {
                HarvestBonusCoinReward reward = harvestBonusCoinRewards[i];
                if (reward != null)
                {
                    totalWeight += reward.Weight;
                }
            }

            // When the weights are null or sum to zero there is nothing to pick, so no coins are
            // given.
            if (totalWeight <= Mathf.Epsilon)
            {
                return 0;
            }

            // Walks the cumulative weights. With rewards of 1 and 2 coins at weight 1 each, the
            // total is 2: a sample of 0.3 gives a roll of 0.6, which is below 1 and returns 1
            // coin, while a sample of 0.7 gives 1.4 and returns 2 coins.
            float roll = Mathf.Clamp01(weightSample) * totalWeight;
            float cumulative = 0f;
            HarvestBonusCoinReward fallback = null;
            for (int i = 0; i < harvestBonusCoinRewards.Count; i++)
            {
                HarvestBonusCoinReward reward = harvestBonusCoinRewards[i];
                if (reward == null || reward.Weight <= 0f)
                {
                    continue;
                }

                // Remembers the last positive-weight reward. It is returned when the roll equals
                // the full total (a sample of 1), because then no cumulative bound is strictly
                // greater.
                fallback = reward;
                cumulative += reward.Weight;
                if (roll < cumulative)
                {
                    return reward.CoinAmount;
                }
            }

            return fallback == null ? 0 : fallback.CoinAmount;
        }

        /// <summary>
        /// Returns 0 for items that are not harvest-bonus equipment and when no reward has positive
        /// weight. Otherwise the first positive-weight reward seeds the value, and later rewards
        /// narrow it by min or max.
        /// </summary>
        private int ResolveHarvestBonusCoinExtreme(bool maximum)
        {
            if (!IsHarvestBonusCoinEquipment || harvestBonusCoinRewards == null)
            {
                return 0;
            }

            int value = 0;
            for (int i = 0; i < harvestBonusCoinRewards.Count; i++)
            {
                HarvestBonusCoinReward reward = harvestBonusCoinRewards[i];
                if (reward == null || reward.Weight <= 0f)
                {
                    continue;
                }

                if (value == 0)
                {
                    value = reward.CoinAmount;
                }
                else
                {
                    value = maximum ? Mathf.Max(value, reward.CoinAmount) : Mathf.Min(value, reward.CoinAmount);
                }
            }

            return value;
        }

        /// <summary>
        /// Weighted mean of coin amounts over rewards with positive weight, ignoring the trigger
        /// chance; it is zero when the total weight is effectively zero.
        /// </summary>
        private float ResolveHarvestBonusCoinExpectedValue()
        {
            if (!IsHarvestBonusCoinEquipment || harvestBonusCoinRewards == null)
            {
                return 0f;
            }

            float totalWeight = 0f;
            float weightedCoins = 0f;
            for (int i = 0; i < harvestBonusCoinRewards.Count; i++)
            {
                HarvestBonusCoinReward reward = harvestBonusCoinRewards[i];
                if (reward == null || reward.Weight <= 0f)
                {
                    continue;
                }

                totalWeight += reward.Weight;
                weightedCoins += reward.CoinAmount * reward.Weight;
            }

            return totalWeight > Mathf.Epsilon ? weightedCoins / totalWeight : 0f;
        }
    }
}
