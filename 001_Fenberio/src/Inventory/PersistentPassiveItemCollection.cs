/*
 * Keeps a serialized list of item amounts with no stack limit and one entry per definition. Add
 * merges into the matching entry or appends a new one, Count looks an entry up, and Clear empties
 * the list. Entries, Add and Count first prune null and empty entries, and Changed is raised after
 * a successful Add and after clearing a non-empty list.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Fenberio.Inventory
{
    /// <summary>
    /// Storage for passive items that are never added to a backpack stack.
    /// Amounts are not capped by the item's stack size.
    /// </summary>
    [Serializable]
    public sealed class PersistentPassiveItemCollection
    {
        [SerializeField]
        private List<ItemStack> entries = new List<ItemStack>();

        /// <summary>
        /// Returns the live list after pruning, so later changes show through this read-only view.
        /// </summary>
        public IReadOnlyList<ItemStack> Entries
        {
            get
            {
                RemoveEmptyEntries();
                return entries;
            }
        }

        public event Action Changed;

        /// <summary>
        /// Accepts the whole amount regardless of MaxStack and returns it. A null item or a
        /// non-positive amount adds nothing and returns 0 without raising Changed.
        /// </summary>
        public int Add(ItemDefinition item, int amount)
        {
            if (item == null || amount <= 0)
            {
                return 0;
            }

            RemoveEmptyEntries();
            for (int i = 0; i < entries.Count; i++)
            {
                ItemStack entry = entries[i];
                if (entry.Item != item)
                {
                    continue;
                }

                entry.Set(item, entry.Amount + amount);
                Changed?.Invoke();
                return amount;
            }

            ItemStack stack = new ItemStack();
            stack.Set(item, amount);
            entries.Add(stack);
            Changed?.Invoke();
            return amount;
        }

        public int Count(ItemDefinition item)
        {
            if (item == null)
            {
                return 0;
            }

            RemoveEmptyEntries();
            for (int i = 0; i < entries.Count; i++)
            {
                if (entries[i].Item == item)
                {
                    return entries[i].Amount;
                }
            }

            return 0;
        }

        public void Clear()
        {
            // Raises Changed only when something was actually removed.
            if (entries.Count == 0)
            {
                return;
            }

            entries.Clear();
            Changed?.Invoke();
        }

        /// <summary>
        /// Recreates a null list, then walks backwards so RemoveAt does not shift entries that are
        /// still to be checked.
        /// </summary>
        private void RemoveEmptyEntries()
        {
            if (entries == null)
            {
                entries = new List<ItemStack>();
            }

            for (int i = entries.Count - 1; i >= 0; i--)
            {
                if (entries[i] == null || entries[i].IsEmpty)
                {
                    entries.RemoveAt(i);
                }
            }
        }
    }
}
