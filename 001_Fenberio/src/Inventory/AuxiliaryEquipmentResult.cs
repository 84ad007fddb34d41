/*
 * Two immutable value types normalize equipment numbers once, in their constructors:
 * HarvestBonusCoinRoll pairs a source item with a non-negative coin amount, and
 * AuxiliaryEquipmentModifiers clamps each modifier into a fixed range. Readers can use the
 * properties without checking them again, and the Has and Triggers flags report whether an effect
 * is active at all.
 */
using UnityEngine;

namespace Fenberio.Inventory
{
    public readonly struct HarvestBonusCoinRoll
    {
        public HarvestBonusCoinRoll(ItemDefinition sourceItem, int amount)
        {
            SourceItem = sourceItem;
            // A negative amount is stored as 0.
            Amount = Mathf.Max(0, amount);
        }

        public ItemDefinition SourceItem { get; }
        public int Amount { get; }
    }

    public readonly struct AuxiliaryEquipmentModifiers
    {
        public AuxiliaryEquipmentModifiers(
            float attackAoeRadius,
            int attackAoeMaxTargets,
            float hybridizationSeedInfluenceBonus,
            float interactionDurationMultiplier,
            float playerAttackSpeedMultiplier,
            float harvestBonusCoinChance,
            int harvestBonusCoinMinimum,
            int harvestBonusCoinMaximum,
            float merchantPurchaseDiscount,
            float rainChanceBonus,
            float droughtChanceReduction,
            float monsterPlayerAggroThreatPerSecondBonus,
            float wateringPlantAbilityInterval,
            int additionalDryPlotsPerWatering,
            float dayDurationBonusSeconds)
        {
            AttackAoeRadius = Mathf.Max(0f, attackAoeRadius);
            AttackAoeMaxTargets = Mathf.Max(0, attackAoeMaxTargets);
            HybridizationSeedInfluenceBonus = Mathf.Clamp01(hybridizationSeedInfluenceBonus);
            // The multiplier stays between 0.05 and 1, so 1 means no change; 0.7, for example,
            // gives an InteractionTimeReduction of 0.3.
            InteractionDurationMultiplier = Mathf.Clamp(interactionDurationMultiplier, 0.05f, 1f);
            // Values below 1 are raised to 1, and values above 20 are cut to 20.
            PlayerAttackSpeedMultiplier = Mathf.Clamp(playerAttackSpeedMultiplier, 1f, 20f);
            HarvestBonusCoinChance = Mathf.Clamp01(harvestBonusCoinChance);
            HarvestBonusCoinMinimum = Mathf.Max(0, harvestBonusCoinMinimum);
            // This reads the already clamped minimum, so it must stay after the line above;
            // minimum 5 with maximum 3 gives a range of 5 to 5, and minimum -2 with maximum -1
            // gives 0 to 0.
            HarvestBonusCoinMaximum = Mathf.Max(HarvestBonusCoinMinimum, harvestBonusCoinMaximum);
            MerchantPurchaseDiscount = Mathf.Clamp(merchantPurchaseDiscount, 0f, 0.95f);
            RainChanceBonus = Mathf.Clamp01(rainChanceBonus);
            DroughtChanceReduction = Mathf.Clamp01(droughtChanceReduction);
            MonsterPlayerAggroThreatPerSecondBonus = Mathf.Max(0f, monsterPlayerAggroThreatPerSecondBonus);
            // Zero or a negative value turns the effect off by storing 0; positive values are
            // floored at 0.05, so 0.01 becomes 0.05 and TriggersPlantAbilityWhenWatering is true.
            WateringPlantAbilityInterval = wateringPlantAbilityInterval > 0f
                ? Mathf.Max(0.05f, wateringPlantAbilityInterval)
                : 0f;
            AdditionalDryPlotsPerWatering = Mathf.Max(0, additionalDryPlotsPerWatering);
            DayDurationBonusSeconds = Mathf.Max(0f, dayDurationBonusSeconds);
        }

        public float AttackAoeRadius { get; }
        public int AttackAoeMaxTargets { get; }
        /// <summary>
        /// A radius alone is not enough, because the target cap must allow at least two targets;
        /// radius 2 with a cap of 1 reports no AoE.
        /// </summary>
        public bool HasAttackAoe => AttackAoeRadius > 0f && AttackAoeMaxTargets >= 2;
        public float HybridizationSeedInfluenceBonus { get; }
        public float InteractionDurationMultiplier { get; }
        public float InteractionTimeReduction => 1f - InteractionDurationMultiplier;
        public float PlayerAttackSpeedMultiplier { get; }
        public float HarvestBonusCoinChance { get; }
        public int HarvestBonusCoinMinimum { get; }
        public int HarvestBonusCoinMaximum { get; }
        /// <summary>
        /// This is false when the chance is 0 or the clamped maximum is 0, for example chance 0.5
        /// with a range of 0 to 0.
        /// </summary>
        public bool HasHarvestBonusCoins => HarvestBonusCoinChance > 0f && HarvestBonusCoinMaximum > 0;
        public float MerchantPurchaseDiscount { get; }
        public float RainChanceBonus { get; }
        public float DroughtChanceReduction { get; }
        public float MonsterPlayerAggroThreatPerSecondBonus { get; }
        public float WateringPlantAbilityInterval { get; }
        public bool TriggersPlantAbilityWhenWatering => WateringPlantAbilityInterval > 0f;
        public int AdditionalDryPlotsPerWatering { get; }
        public float DayDurationBonusSeconds { get; }
    }
}
