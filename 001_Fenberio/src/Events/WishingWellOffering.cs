/*
 * Lets a player drop the selected inventory item into a well, adding the item's base value to a
 * running total that raises a capped chance of spawning one random reward. Interact checks
 * CanInteract, then hands TryOffer a callback that consumes the selected stack. TryOffer decides
 * the outcome and rolls the reward before calling that callback, and changes its counters only
 * after the item is actually consumed. The total and the offering and reward counts are
 * serialized, can be reloaded through RestoreState, and ConfigureEvent can overwrite the tuning
 * from a world-event definition. The well is in WorldInteractionRegistry only while the component
 * is enabled.
 */
using System;
using System.Text;
using Fenberio.Audio;
using Fenberio.Combat;
using Fenberio.Core;
using Fenberio.Inventory;
using Fenberio.World;
using UnityEngine;

namespace Fenberio.Events
{
    /// <summary>
    /// A one-click world-event prefab. The player contributes the selected item, the
    /// cumulative item value increases the odds of a reward, and successful offerings
    /// always spawn one selected random reward.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/World/Wishing Well Offering")]
    public sealed class WishingWellOffering : MonoBehaviour, IWorldInteractable, IGMDebugInfoProvider, IWorldEventSceneEntity
    {
        [Header("Reward")]
        [SerializeField, HideInInspector] private RandomItemRewardTable randomRewards = new();
        /// <summary>
        /// Must report IsConfigured, or CanOffer rejects every item; TryOffer also uses it to spawn
        /// the rolled reward.
        /// </summary>
        [SerializeField] private WorldItemRewardDropSettings rewardDrop = new();

        [Header("Chance By Accumulated Value")]
        [SerializeField, HideInInspector, Range(0f, 1f)] private float baseRewardChance = 0.05f;
        [SerializeField, HideInInspector, Min(0f), Tooltip("累计每投入 1 点物品基础价值增加的成功概率。")]
        private float rewardChancePerValue = 0.01f;
        /// <summary>
        /// Ceiling on the final chance; it also wins when the base chance is set higher than it.
        /// </summary>
        [SerializeField, HideInInspector, Range(0f, 1f)] private float maximumRewardChance = 0.9f;
        [SerializeField, HideInInspector, Tooltip("成功爆出奖励后清零累计价值；关闭后概率只会越来越高。")]
        private bool resetAccumulatedValueAfterReward = true;
        [SerializeField, Min(0f)] private float interactionDuration = 0.35f;

        [Header("Effects")]
        [SerializeField] private GameObject successEffectPrefab;
        [SerializeField] private GameObject failureEffectPrefab;
        [SerializeField] private Transform effectOrigin;

        [SerializeField] private FeatureDebugSettings debug = new();

        /// <summary>
        /// Persisted running total; the public getters below clamp negative stored values to zero.
        /// </summary>
        [SerializeField, HideInInspector] private int accumulatedValue;
        [SerializeField, HideInInspector] private int offeringCount;
        [SerializeField, HideInInspector] private int rewardCount;

        /// <summary>Offered item, accumulated value, actual chance and whether a reward dropped.</summary>
        public event Action<ItemDefinition, int, float, bool> Offered;

        public Transform InteractionTransform => transform;
        public int GMDebugPriority => 35;
        public string GMDebugTitle => "祈愿井";

        public string WorldEventId => "wishing_well";
        public int AccumulatedValue => Mathf.Max(0, accumulatedValue);
        public int OfferingCount => Mathf.Max(0, offeringCount);
        public int RewardCount => Mathf.Max(0, rewardCount);
        /// <summary>
        /// Uses the current total only, so the label shows the chance before the selected item's
        /// value, which TryOffer adds before rolling.
        /// </summary>
        public float CurrentRewardChance => EvaluateRewardChance(
            AccumulatedValue, baseRewardChance, rewardChancePerValue, maximumRewardChance);

        public RandomItemRewardTable RandomRewards => randomRewards;
        public WorldItemRewardDropSettings RewardDrop => rewardDrop;

        /// <summary>
        /// A null definition leaves everything unchanged; the reward drop settings, interaction
        /// duration and counters are never touched here.
        /// </summary>
        public void ConfigureEvent(WorldEventDefinition definition)
        {
            if (definition == null) return;
            randomRewards = definition.RandomItemRewards;
            baseRewardChance = definition.WishingWellBaseRewardChance;
            rewardChancePerValue = definition.WishingWellRewardChancePerValue;
            maximumRewardChance = definition.WishingWellMaximumRewardChance;
            resetAccumulatedValueAfterReward = definition.WishingWellResetAccumulatedValueAfterReward;
        }

        public void RestoreState(int savedAccumulatedValue, int savedOfferingCount, int savedRewardCount)
        {
            accumulatedValue = Mathf.Max(0, savedAccumulatedValue);
            offeringCount = Mathf.Max(0, savedOfferingCount);
            rewardCount = Mathf.Max(0, savedRewardCount);
        }

        private void OnEnable() => WorldInteractionRegistry.Register(this);
        private void OnDisable() => WorldInteractionRegistry.Unregister(this);

        public string GetInteractionLabel(GameObject actor)
        {
            // Null actor, no inventory or no selected stack all end up as null and produce the
            // prompt with no item.
            ItemDefinition selected = ResolveInventory(actor)?.SelectedStack?.Item;
            return selected == null ? "选择任意物品投入祈愿井" :
                $"投入祈愿井：{selected.DisplayName}（{CurrentRewardChance:P0}）";
        }

        public float GetInteractionDuration(GameObject actor) => Mathf.Max(0f, interactionDuration);

        public bool CanInteract(GameObject actor)
        {
            CharacterInventory inventory = ResolveInventory(actor);
            return inventory != null && inventory.SelectedStack != null &&
                   !inventory.SelectedStack.IsEmpty && CanOffer(inventory.SelectedStack.Item);
        }

        /// <summary>
        /// Checks CanInteract again so that calling Interact directly cannot offer an empty or
        /// invalid selection.
        /// </summary>
        public bool Interact(GameObject actor)
        {
            if (!CanInteract(actor)) return false;
            CharacterInventory inventory = ResolveInventory(actor);
            ItemDefinition selected = inventory?.SelectedStack?.Item;
            if (selected == null) return false;
            // The callback returns false if the consumed definition differs from the one that was
            // checked, and TryOffer then commits nothing.
            return TryOffer(selected, () => inventory.TryConsumeSelected(out ItemDefinition consumed) && consumed == selected);
        }

        public bool CanOffer(ItemDefinition item) =>
            item != null && randomRewards.HasValidReward && rewardDrop.IsConfigured;

        public bool TryOffer(ItemDefinition offered, Func<bool> consume)
        {
            if (!CanOffer(offered) || consume == null) return false;

            // The new item's value counts toward its own roll, e.g. a total of 20 plus an item
            // worth 10 gives 30 before the chance is computed.
            int newAccumulatedValue = AccumulatedValue + offered.BaseValue;
            float chance = EvaluateRewardChance(
                newAccumulatedValue, baseRewardChance, rewardChancePerValue, maximumRewardChance);
            // A chance of 0 never rewards, because Random.value is never below zero.
            bool rewarded = UnityEngine.Random.value < chance;
            RandomItemRewardRoll roll = default;
            // The reward is chosen before anything is consumed, so a failed table roll returns
            // false with the item and counters left unchanged.
            if (rewarded && !randomRewards.TryRoll(out roll)) return false;
            // Consuming comes after both rolls; if it fails, no state, effect, event or sound
            // changes.
            if (!consume()) return false;

            accumulatedValue = newAccumulatedValue;
            offeringCount++;
            if (rewarded)
            {
                rewardDrop.Spawn(this, roll);
                rewardCount++;
                // The reset happens after the drop spawns, so the next offering starts from the
                // base chance again.
                if (resetAccumulatedValueAfterReward) accumulatedValue = 0;
                SpawnEffect(successEffectPrefab);
            }
            else
            {
                SpawnEffect(failureEffectPrefab);
            }

            // Listeners get the total from before any reset, which matches the chance that was
            // actually rolled.
            Offered?.Invoke(offered, newAccumulatedValue, chance, rewarded);
            GameplayAudioRouter.TryPlayWellDrop();
            debug.Log(this, nameof(WishingWellOffering),
                $"Offered {offered.DisplayName} value={offered.BaseValue}; " +
                $"accumulated={newAccumulatedValue}; chance={chance:P1}; rewarded={rewarded}.");
            return true;
        }

        /// <summary>
        /// Computes the chance as clamped base plus value times per-value rate, capped by the
        /// clamped maximum. With 0.05, 0.01 and 0.9, a total of 30 gives 0.35, and a total of 100
        /// gives 1.05, which is capped to 0.9. Negative totals or rates count as zero, so the
        /// result always lies in 0..1.
        /// </summary>
        public static float EvaluateRewardChance(int accumulatedItemValue, float baseChance,
            float chancePerValue, float maximumChance)
        {
            float ceiling = Mathf.Clamp01(maximumChance);
            float chance = Mathf.Clamp01(baseChance) +
                           Mathf.Max(0, accumulatedItemValue) * Mathf.Max(0f, chancePerValue);
            return Mathf.Min(ceiling, chance);
        }

        public void AppendGMDebugInfo(StringBuilder builder)
        {
            builder.AppendLine("[Wishing Well]");
            builder.Append("Accumulated value: ").AppendLine(AccumulatedValue.ToString());
            builder.Append("Current chance: ").AppendLine(CurrentRewardChance.ToString("P1"));
            builder.Append("Offerings / rewards: ").Append(OfferingCount)
                .Append(" / ").AppendLine(RewardCount.ToString());
            builder.Append("Reward options: ").AppendLine(randomRewards.Rewards.Count.ToString());
        }

        private void SpawnEffect(GameObject prefab)
        {
            if (prefab == null) return;
            // Falls back to the well's own position when no effect origin is assigned.
            Vector3 position = effectOrigin != null ? effectOrigin.position : transform.position;
            GameObject effect = Instantiate(prefab, position, Quaternion.identity);
            // The helper added here handles cleanup, so SpawnEffect keeps no reference to the
            // spawned instance.
            effect.AddComponent<ParticleEffectAutoDestroy>();
        }

        private static CharacterInventory ResolveInventory(GameObject actor)
        {
            if (actor == null) return null;
            CharacterInventory direct = actor.GetComponent<CharacterInventory>();
            // Checks the actor itself first, then its parents, so a child collider or body part
            // still finds the character's inventory.
            return direct != null ? direct : actor.GetComponentInParent<CharacterInventory>();
        }
    }
}
