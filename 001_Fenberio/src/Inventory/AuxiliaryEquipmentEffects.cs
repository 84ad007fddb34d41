/*
 * Totals the auxiliary equipment a character carries into one AuxiliaryEquipmentModifiers value,
 * and rolls harvest bonus coins from the same items. Both public methods first build a per-item
 * instance count from the hotbar, the backpack and the persistent passive items, then walk that
 * map and skip anything that is not auxiliary equipment. Resolve folds each effect by its own rule
 * (highest value, additive, or multiplied as independent chances) and lets a selected area weapon
 * raise the attack area values; RollHarvestBonusCoins instead asks each harvest coin item to roll
 * once per instance.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Fenberio.Inventory
{
    public static class AuxiliaryEquipmentEffects
    {
        /// <summary>
        /// Chance-like effects are carried as a remaining factor, multiplied by (1 - value) once
        /// per instance, and turned into a chance only when the result is built, so stacking never
        /// passes 100%: two instances of a 30% coin chance give 1 - 0.7 * 0.7 = 0.51.
        /// </summary>
        public static AuxiliaryEquipmentModifiers Resolve(CharacterInventory inventory)
        {
            if(inventory == null)
            {
                // A null inventory yields the neutral result: no attack area, factors of 1 for
                // interaction time and attack speed, and zero for every chance and bonus, which is
                // also what the accumulators below produce for an empty inventory.
                return new AuxiliaryEquipmentModifiers(0f,0,0f,1f,1f,0f,0,0,0f,0f,0f,0f,0f,0,0f);
            }

            // Hotbar and backpack only mark an item as present with a count of 1, and the passive
            // items can raise that to their stack amount, so the value per item is an instance
            // count, not a sum of all stacks.
            Dictionary<ItemDefinition,int> itemCounts = new Dictionary<ItemDefinition,int>();
            AddContainerItems(inventory.Hotbar,itemCounts);
            AddContainerItems(inventory.Backpack,itemCounts);
            AddPassiveItems(inventory.PersistentPassiveItems,itemCounts);

            float aoeRadius = 0f;
            int aoeMaxTargets = 0;
            float hybridizationInfluenceBonus = 0f;
            float interactionTimeFactor = 1f;
            float playerAttackSpeedFactor = 1f;
            float coinFailureChance = 1f;
            int minimumBonusCoins = 0;
            int maximumBonusCoins = 0;
            float merchantCoinFactor = 1f;
            float rainLuckFactor = 1f;
            float droughtLuckFactor = 1f;
            float aggroThreatBonus = 0f;
            float plantWateringTriggerInterval = 0f;
            int additionalDryPlotWaterings = 0;
            float dayDurationBonusSeconds = 0f;

            foreach(KeyValuePair<ItemDefinition,int> entry in itemCounts)
            {
                ItemDefinition item = entry.Key;
                // Guards against a zero or negative stored count so every listed item acts as at
                // least one instance.
                int count = Mathf.Max(1,entry.Value);
                if(item == null || item.Kind != ItemKind.AuxiliaryEquipment)
                {
                    continue;
                }

                switch(item.AuxiliaryEffect)
                {
                    case AuxiliaryEquipmentEffect.PlayerAttackAreaOfEffect:
                        // Radius scales with instances but does not add across different items:
                        // the largest radius * count wins. Targets grow by the extra targets per
                        // instance, so an item allowing 3 targets held twice gives 1 + (3 - 1) * 2
                        // = 5.
                        aoeRadius = Mathf.Max(aoeRadius,item.AttackAoeRadius * count);
                        aoeMaxTargets = Mathf.Max(aoeMaxTargets,1 + (item.AttackAoeMaxTargets - 1) * count);
                        break;
                    case AuxiliaryEquipmentEffect.HybridizationSeedInfluence:
                        // Additive across items and instances, clamped to the 0..1 range after
                        // each step.
                        hybridizationInfluenceBonus = Mathf.Clamp01(hybridizationInfluenceBonus + item.HybridizationSeedInfluenceBonus * count);
                        break;
                    case AuxiliaryEquipmentEffect.InteractionTimeReduction:
                        // Reductions compound rather than add: 20% held twice leaves 0.8 * 0.8 =
                        // 0.64 of the interaction time.
                        interactionTimeFactor *= Mathf.Pow(1f - item.InteractionTimeReduction,count);
                        break;
                    case AuxiliaryEquipmentEffect.PlayerAttackSpeedBoost:
                        // The multiplier is applied once per instance, so 1.1 held twice gives
                        // 1.21.
                        playerAttackSpeedFactor *= Mathf.Pow(item.PlayerAttackSpeedMultiplier,count);
                        break;
                    case AuxiliaryEquipmentEffect.HarvestBonusCoins:
                        coinFailureChance *= Mathf.Pow(1f - item.HarvestBonusCoinChance,count);
                        // A minimum of 0 counts as unset, so the result is the smallest positive
                        // minimum among coin items, while the maximum below is the sum of each
                        // item's maximum times its count.
                        if(item.HarvestBonusCoinMinimum > 0)
                        {
                            minimumBonusCoins = minimumBonusCoins == 0
                                ? item.HarvestBonusCoinMinimum
                                : Mathf.Min(minimumBonusCoins,item.HarvestBonusCoinMinimum);
                        }
                        maximumBonusCoins += item.HarvestBonusCoinMaximum * count;
                        break;
                    case AuxiliaryEquipmentEffect.MerchantPurchaseDiscount:
                        // Kept as the remaining price factor; the discount handed out is 1 minus
                        // the product, so 10% held twice gives 1 - 0.81 = 0.19.
                        merchantCoinFactor *= Mathf.Pow(1f - item.MerchantPurchaseDiscount,count);
                        break;
                    case AuxiliaryEquipmentEffect.WeatherLuck:
                        // Rain and drought use the same compounding as the coin chance, each on
                        // its own factor.
                        rainLuckFactor *= Mathf.Pow(1f - item.RainChanceBonus,count);
                        droughtLuckFactor *= Mathf.Pow(1f - item.DroughtChanceReduction,count);
                        break;
                    case AuxiliaryEquipmentEffect.MonsterPlayerAggro:
                        aggroThreatBonus += item.MonsterPlayerAggroThreatPerSecondBonus * count;
                        break;
                    case AuxiliaryEquipmentEffect.WateringPlantAbilityTrigger:
                        float itemTriggerInterval = item.WateringPlantAbilityInterval;
                        // A non-positive interval means the item never triggers and is ignored.
                        // Instances divide the interval and the shortest interval across items
                        // wins, so 10 seconds held twice gives 5; a result of 0 means no trigger.
                        if(itemTriggerInterval <= 0f)
                        {
                            break;
                        }
                        itemTriggerInterval /= count;
                        plantWateringTriggerInterval = plantWateringTriggerInterval > 0f
                            ? Mathf.Min(plantWateringTriggerInterval,itemTriggerInterval)
                            : itemTriggerInterval;
                        break;
                    case AuxiliaryEquipmentEffect.AdditionalDryPlotWatering:
                        // Each instance adds one extra watering, independent of any value on the
                        // item.
                        additionalDryPlotWaterings += count;
                        break;
                    case AuxiliaryEquipmentEffect.DayDurationBonus:
                        dayDurationBonusSeconds += item.DayDurationBonusSeconds * count;
                        break;
                }
            }

            ItemStack selectedStack = inventory.SelectedStack;
            ItemDefinition selectedItem = selectedStack != null && !selectedStack.IsEmpty
                ? selectedStack.Item
                : null;
            // The selected weapon's own area values are used unscaled and can only raise the
            // result, never lower what equipment already gave.
            if(selectedItem != null && selectedItem.Kind == ItemKind.Weapon && selectedItem.HasAttackAreaEffect)
            {
                aoeRadius = Mathf.Max(aoeRadius,selectedItem.AttackAoeRadius);
                aoeMaxTargets = Mathf.Max(aoeMaxTargets,selectedItem.AttackAoeMaxTargets);
            }

            // Argument order matters: the remaining factors for coins, merchant price and weather
            // are turned into chances here, while interaction time and attack speed stay factors.
            return new AuxiliaryEquipmentModifiers(
                aoeRadius,
                aoeMaxTargets,
                hybridizationInfluenceBonus,
                interactionTimeFactor,
                playerAttackSpeedFactor,
                1f - coinFailureChance,
                minimumBonusCoins,
                maximumBonusCoins,
                1f - merchantCoinFactor,
                1f - rainLuckFactor,
                1f - droughtLuckFactor,
                aggroThreatBonus,
                plantWateringTriggerInterval,
                additionalDryPlotWaterings,
                dayDurationBonusSeconds);
        }

        public static int RollHarvestBonusCoins(CharacterInventory inventory)
        {
            // Rolls without recording which items succeeded.
            return RollHarvestBonusCoins(inventory,(IList<HarvestBonusCoinRoll>)null);
        }

        /// <summary>
        /// Any list passed in is cleared first, then gets one entry per instance that rolled more
        /// than zero coins; the return value is the total of all rolls, or 0 for a null inventory.
        /// </summary>
        public static int RollHarvestBonusCoins(
            CharacterInventory inventory,
            IList<HarvestBonusCoinRoll> successfulRolls)
        {
            successfulRolls?.Clear();
            if(inventory == null)
            {
                return 0;
            }

            Dictionary<ItemDefinition,int> itemCounts = new Dictionary<ItemDefinition,int>();
            AddContainerItems(inventory.Hotbar,itemCounts);
            AddContainerItems(inventory.Backpack,itemCounts);
            AddPassiveItems(inventory.PersistentPassiveItems,itemCounts);

            int bonusCoins = 0;
            foreach(KeyValuePair<ItemDefinition,int> entry in itemCounts)
            {
                ItemDefinition item = entry.Key;
                if(item == null
                    || item.Kind != ItemKind.AuxiliaryEquipment
                    || item.AuxiliaryEffect != AuxiliaryEquipmentEffect.HarvestBonusCoins)
                {
                    continue;
                }

                // Uses the same instance counts as Resolve, so an item counted twice there rolls
                // twice here.
                int instanceCount = Mathf.Max(1,entry.Value);
                for(int instance = 0;instance < instanceCount;instance++)
                {
                    int rolledCoins = item.RollHarvestBonusCoins();
                    bonusCoins += rolledCoins;
                    if(rolledCoins > 0)
                    {
                        successfulRolls?.Add(new HarvestBonusCoinRoll(item,rolledCoins));
                    }
                }
            }

            return bonusCoins;
        }

        /// <summary>
        /// Records presence only: each distinct item found in any non-empty slot gets a count of 1,
        /// however many stacks or units there are, and an item already in the map is left
        /// unchanged.
        /// </summary>
        private static void AddContainerItems(InventoryContainer container,IDictionary<ItemDefinition,int> itemCounts)
        {
            if(container == null || itemCounts == null)
            {
                return;
            }

            IReadOnlyList<ItemStack> slots = container.Slots;
            for(int index = 0;index < slots.Count;index++)
            {
                ItemStack stack = slots[index];
                if(stack == null || stack.IsEmpty || stack.Item == null)
                {
                    continue;
                }

                if(!itemCounts.ContainsKey(stack.Item))
                {
                    itemCounts.Add(stack.Item,1);
                }
            }
        }

        /// <summary>
        /// Uses the stack amount as the instance count and keeps the larger of that and any count
        /// already stored, so an item on the hotbar that is also held as 3 passive instances counts
        /// as 3, not 4.
        /// </summary>
        private static void AddPassiveItems(PersistentPassiveItemCollection collection,IDictionary<ItemDefinition,int> itemCounts)
        {
            if(collection == null || itemCounts == null)
            {
                return;
            }

            IReadOnlyList<ItemStack> entries = collection.Entries;
            for(int index = 0;index < entries.Count;index++)
            {
                ItemStack stack = entries[index];
                if(stack == null || stack.IsEmpty || stack.Item == null)
                {
                    continue;
                }

                int instanceCount = Mathf.Max(1,stack.Amount);
                if(itemCounts.TryGetValue(stack.Item,out int storedInstanceCount))
                {
                    itemCounts[stack.Item] = Mathf.Max(storedInstanceCount,instanceCount);
                    continue;
                }
                itemCounts.Add(stack.Item,instanceCount);
            }
        }
    }
}
