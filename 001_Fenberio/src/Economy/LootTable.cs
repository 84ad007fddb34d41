/*
 * Describes a reward source as an editor asset: a coin range plus a list of item entries, each
 * rolled on its own. Callers get coins from RollCoins and items by passing a reusable list to
 * RollItems, which clears and refills it on every call. InitializeNew and ReplaceItems let tooling
 * fill a newly created asset. OnValidate and the getters keep the coin bounds non-negative and
 * ordered.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Fenberio.Economy
{
    [CreateAssetMenu(fileName = "LootTable", menuName = "Fenberio/经济/掉落表")]
    public sealed class LootTable : ScriptableObject
    {
        [SerializeField]
        [Tooltip("掉落表的稳定唯一标识；为空时使用资产文件名。同步资产名时会使用这个值。")]
        private string lootTableId;

        [SerializeField]
        [Tooltip("在局内流程配置工具中显示的掉落表名称；为空时使用资产文件名。")]
        private string displayName;

        [SerializeField, Min(0)]
        [Tooltip("每次结算该掉落表时获得金币的下限。")]
        private int minimumCoins;

        [SerializeField, Min(0)]
        [Tooltip("每次结算该掉落表时获得金币的上限。")]
        private int maximumCoins = 1;

        [SerializeField]
        [Tooltip("每一项独立判定是否掉落，可同时掉落多种物品。")]
        private List<LootItemEntry> items = new List<LootItemEntry>();

        public string LootTableId =>
            string.IsNullOrWhiteSpace(lootTableId) ? name : lootTableId.Trim();
        public string DisplayName =>
            string.IsNullOrWhiteSpace(displayName) ? name : displayName.Trim();
        public int MinimumCoins => Mathf.Max(0, minimumCoins);

        /// <summary>
        /// Reads back at least MinimumCoins even if the stored maximum is lower, so RollCoins never
        /// receives an inverted range.
        /// </summary>
        public int MaximumCoins => Mathf.Max(MinimumCoins, maximumCoins);
        public IReadOnlyList<LootItemEntry> Items => items;

        /// <summary>
        /// Unity's integer Range excludes its upper bound, hence the +1: with bounds 2 and 5 the
        /// call is Range(2, 6), giving 2 to 5 inclusive.
        /// </summary>
        public int RollCoins() => UnityEngine.Random.Range(MinimumCoins, MaximumCoins + 1);

        /// <summary>
        /// Entries are independent, so several items, or none, can come back from one roll. The
        /// list is cleared first, so a caller can reuse one list across rolls without results
        /// piling up.
        /// </summary>
        public void RollItems(List<LootItemRoll> results)
        {
            if (results == null)
            {
                throw new ArgumentNullException(nameof(results));
            }
            results.Clear();
            for (var index = 0; index < items.Count; index++)
            {
                var entry = items[index];
                // Null entries and entries without an item are skipped silently rather than
                // failing the whole roll.
                if (entry == null || entry.Item == null || UnityEngine.Random.value > entry.Chance)
                {
                    continue;
                }
                results.Add(new LootItemRoll(
                    entry.Item,
                    UnityEngine.Random.Range(entry.MinimumAmount, entry.MaximumAmount + 1)));
            }
        }

        public void InitializeNew(int minCoins, int maxCoins)
        {
            if (string.IsNullOrWhiteSpace(displayName))
            {
                displayName = name;
            }
            minimumCoins = Mathf.Max(0, minCoins);
            maximumCoins = Mathf.Max(minimumCoins, maxCoins);
        }

        public void ReplaceItems(IEnumerable<LootItemEntry> entries)
        {
            // Copying first matters when the argument is the items list itself: without the copy,
            // Clear would empty the source before AddRange reads it.
            if (entries != null) entries = new List<LootItemEntry>(entries);
            items.Clear();
            if (entries != null)
            {
                items.AddRange(entries);
            }
        }

        void OnValidate()
        {
            lootTableId = lootTableId?.Trim() ?? string.Empty;
            displayName = displayName?.Trim() ?? string.Empty;
            minimumCoins = Mathf.Max(0, minimumCoins);
            maximumCoins = Mathf.Max(minimumCoins, maximumCoins);
        }
    }
}
