/*
 * Picks weighted random item rewards and spawns them as world pickups. RandomItemRewardOption
 * holds one item with an amount range and a weight, and its getters normalize bad inspector
 * values. RandomItemRewardTable sums the valid weights, then picks an option with one roll and an
 * amount with a second. WorldItemRewardDropSettings spawns the result through WorldItemDropSpawner
 * and launches it with TreasureRewardScatter in a random direction on the owner's movement plane.
 */
using System;
using System.Collections.Generic;
using Fenberio.Core;
using Fenberio.Inventory;
using Fenberio.World;
using UnityEngine;

namespace Fenberio.Events
{
    /// <summary>单个随机物品奖励选项；权重决定抽中概率，数量区间决定最终生成量。</summary>
    [Serializable]
    public sealed class RandomItemRewardOption
    {
        [SerializeField, Tooltip("奖励物品 SO。")] private ItemDefinition item;
        [SerializeField, Min(1), Tooltip("单次奖励的最小数量。")] private int minimumAmount = 1;
        [SerializeField, Min(1), Tooltip("单次奖励的最大数量（包含）。")] private int maximumAmount = 1;
        [SerializeField, Min(0f), Tooltip("相对抽取权重；0 表示禁用该项。")] private float weight = 1f;

        public ItemDefinition Item => item;
        public int MinimumAmount => Mathf.Max(1, minimumAmount);
        /// <summary>
        /// The maximum never drops below the minimum; min 3 with max 2 reads as 3 to 3.
        /// </summary>
        public int MaximumAmount => Mathf.Max(MinimumAmount, maximumAmount);
        public float Weight => Mathf.Max(0f, weight);
        /// <summary>
        /// A missing item or zero weight excludes the option from HasValidReward and from rolls.
        /// </summary>
        public bool IsValid => item != null && Weight > 0f;

        public RandomItemRewardOption() { }

        public RandomItemRewardOption(ItemDefinition rewardItem, int minimum = 1, int maximum = 1, float relativeWeight = 1f)
        {
            item = rewardItem;
            minimumAmount = Mathf.Max(1, minimum);
            maximumAmount = Mathf.Max(minimumAmount, maximum);
            weight = Mathf.Max(0f, relativeWeight);
        }
    }

    /// <summary>一次随机后已确定物品与数量的奖励结果。</summary>
    public readonly struct RandomItemRewardRoll
    {
        public ItemDefinition Item { get; }
        public int Amount { get; }

        public RandomItemRewardRoll(ItemDefinition item, int amount)
        {
            Item = item;
            // Negative amounts become 0, which Spawn then refuses.
            Amount = Mathf.Max(0, amount);
        }
    }

    /// <summary>可复用的权重随机奖励表；遗迹、怪物死亡随机奖励和其他机关均可共用。</summary>
    [Serializable]
    public sealed class RandomItemRewardTable
    {
        [SerializeField, Tooltip("按权重随机抽取其中一项；每项可分别配置数量范围。")]
        private List<RandomItemRewardOption> rewards = new List<RandomItemRewardOption>();

        public IReadOnlyList<RandomItemRewardOption> Rewards => rewards;
        public bool HasValidReward
        {
            get
            {
                for (int i = 0; i < rewards.Count; i++) if (rewards[i] != null && rewards[i].IsValid) return true;
                return false;
            }
        }

        public void ReplaceRewards(IEnumerable<RandomItemRewardOption> options)
        {
            // Copies first so passing this table's own Rewards list is not cleared before being
            // read; null just empties the table.
            if (options != null) options = new List<RandomItemRewardOption>(options);
            rewards.Clear();
            if (options != null) rewards.AddRange(options);
        }

        public bool TryRoll(out RandomItemRewardRoll roll)
        {
            // Two independent Random.value draws, one for the option and one for the amount.
            return TryRoll(UnityEngine.Random.value, UnityEngine.Random.value, out roll);
        }

        /// <summary>使用两个 0–1 随机因子抽取奖励，便于在编辑器或测试中稳定复现权重分布。</summary>
        public bool TryRoll(float normalizedWeightRoll, float normalizedAmountRoll, out RandomItemRewardRoll roll)
        {
            roll = default;
            float totalWeight = 0f;
            for (int i = 0; i < rewards.Count; i++)
            {
                RandomItemRewardOption option = rewards[i];
                if (option != null && option.IsValid) totalWeight += option.Weight;
            }

            // With no valid option the method returns false and roll stays default.
            if (totalWeight <= 0f) return false;

            // Clamped below 1 so a roll of exactly 1 still lands in the last option. With weights
            // A=1, B=3 and roll 0.5: remaining 2, minus 1 is 1, minus 3 is −2, so B is chosen.
            // Roll 0.2 gives 0.8−1 <0, so A is chosen.
            float remaining = Mathf.Clamp(normalizedWeightRoll, 0f, 0.999999f) * totalWeight;
            RandomItemRewardOption selected = null;
            for (int i = 0; i < rewards.Count; i++)
            {
                RandomItemRewardOption option = rewards[i];
                if (option == null || !option.IsValid) continue;
                selected = option;
                remaining -= option.Weight;
                if (remaining < 0f) break;
            }

            if (selected == null) return false;
            int amountRange = selected.MaximumAmount - selected.MinimumAmount + 1;
            // The amount is inclusive of both ends. With min 2 and max 4 the range is 3; roll 0.5
            // gives floor(1.5)=1, an amount of 3. Roll 1 clamps to floor(2.999997)=2, an amount of
            // 4.
            int amount = selected.MinimumAmount + Mathf.FloorToInt(Mathf.Clamp(normalizedAmountRoll, 0f, 0.999999f) * amountRange);
            roll = new RandomItemRewardRoll(selected.Item, amount);
            return true;
        }
    }

    /// <summary>所有随机奖励机关共用的 ItemDrop 生成子系统。只依赖世界层与背包物品 SO，不持有具体挂载组件的类型。</summary>
    [Serializable]
    public sealed class WorldItemRewardDropSettings
    {
        [SerializeField, Tooltip("统一 ItemDrop 母 Prefab。")] private WorldPickup itemDropPrefab;
        [SerializeField, Tooltip("没有奖励起点时使用的世界偏移。")] private Vector3 originOffset = new Vector3(0f, 0.45f, 0f);
        [SerializeField, Tooltip("奖励飞出的起点；留空时使用当前组件根节点。")] private Transform rewardOrigin;
        [SerializeField, Tooltip("奖励实例父节点；留空时不指定父节点。")] private Transform dropParent;
        /// <summary>
        /// Each scatter Vector2 is a random range whose ends may be given in either order; see
        /// RandomRange.
        /// </summary>
        [SerializeField] private Vector2 scatterDistance = new Vector2(0.65f, 1.15f);
        [SerializeField] private Vector2 scatterHeight = new Vector2(0.65f, 1.05f);
        [SerializeField] private Vector2 scatterDuration = new Vector2(0.45f, 0.7f);
        [SerializeField] private Vector2 scatterSpins = new Vector2(0.75f, 1.5f);

        public WorldPickup ItemDropPrefab => itemDropPrefab;
        public bool IsConfigured => itemDropPrefab != null;

        /// <summary>绑定统一 ItemDrop Prefab；可由编辑器或拥有该组件的上下文在运行时补全。</summary>
        public void Configure(WorldPickup prefab, Transform origin = null, Transform parent = null)
        {
            itemDropPrefab = prefab;
            rewardOrigin = origin;
            dropParent = parent;
        }

        public WorldPickup Spawn(Component owner, RandomItemRewardRoll reward)
        {
            // Returns null instead of spawning when the prefab, owner, item or a positive amount
            // is missing.
            if (!IsConfigured || owner == null || reward.Item == null || reward.Amount <= 0) return null;

            // An explicit origin wins; otherwise the owner's position plus a world-space offset.
            Vector3 rewardOriginPosition = rewardOrigin != null ? rewardOrigin.position : owner.transform.position + originOffset;
            WorldPickup instance = WorldItemDropSpawner.SpawnItem(itemDropPrefab, reward.Item, reward.Amount, rewardOriginPosition, dropParent);
            if (instance == null) return null;

            // 使用所有者自身的移动平面，避免正交 XZ 场景误用 Transform 默认的 XY 前向。
            float angle = UnityEngine.Random.Range(0f, 360f) * Mathf.Deg2Rad;
            Vector3 direction = Exploration.MovementPlaneUtility.PlanarDirectionToWorld(
                new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)),
                Exploration.MovementPlaneUtility.Resolve(owner));

            TreasureRewardScatter scatter = instance.GetComponent<TreasureRewardScatter>();
            // Added at runtime when the pickup instance has none.
            if (scatter == null) scatter = instance.gameObject.AddComponent<TreasureRewardScatter>();
            scatter.Launch(direction, RandomRange(scatterDistance), RandomRange(scatterHeight), RandomRange(scatterDuration), RandomRange(scatterSpins));
            return instance;
        }

        private static float RandomRange(Vector2 range)
        {
            float minimum = Mathf.Min(range.x, range.y);
            float maximum = Mathf.Max(range.x, range.y);
            return UnityEngine.Random.Range(minimum, maximum);
        }
    }
}
