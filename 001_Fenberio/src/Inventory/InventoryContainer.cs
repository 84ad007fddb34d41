/*
 * Holds a fixed number of item slots and implements adding, removing, counting, moving and sorting
 * of stacks for inventories and storage boxes. Slot-reading and mutating operations first pass
 * through EnsureSlots, directly or via GetSlot, which repairs the slot list to exactly slotCount
 * entries, so a deserialized list that is null, short or long is corrected lazily. Mutations
 * change the ItemStack objects in place and raise Changed when they alter slots; moves into
 * another container also raise that container's Changed. Adding tops up existing partial stacks
 * before opening empty slots, while removal scans from the last slot back to the first.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Fenberio.Inventory
{
    /// <summary>
    /// Capacidade fixa de slots para inventários jogáveis e caixas de armazenamento. Itens só
    /// mesclam na mesma definição e até MaxStack; quantidade nunca passa do limite do slot.
    /// </summary>
    [Serializable]
    public sealed class InventoryContainer
    {
        /// <summary>
        /// Serialized capacity; EnsureSlots and SlotCount both treat any value below 1 as 1.
        /// </summary>
        [SerializeField, Min(1)] private int slotCount = 9;
        /// <summary>
        /// Kept at exactly slotCount entries by EnsureSlots; entries beyond that count are
        /// truncated together with whatever they held.
        /// </summary>
        [SerializeField] private List<ItemStack> slots = new List<ItemStack>();

        /// <summary>
        /// A capacity below 1 becomes 1, and the slots are created immediately so a new container
        /// is full-sized before first access.
        /// </summary>
        public InventoryContainer(int capacity = 9)
        {
            slotCount = Mathf.Max(1, capacity);
            EnsureSlots();
        }

        public int SlotCount => Mathf.Max(1, slotCount);
        /// <summary>
        /// Returns the live list rather than a copy, so stacks read through it reflect later
        /// changes; a shrink in TrySetSlotCount replaces the list, after which an earlier reference
        /// points at the discarded one.
        /// </summary>
        public IReadOnlyList<ItemStack> Slots
        {
            get
            {
                EnsureSlots();
                return slots;
            }
        }

        public event Action Changed;

        /// <summary>
        /// Grows by appending empty slots, or shrinks by packing every occupied stack to the front
        /// in its original order; shrinking fails with no change when more slots are occupied than
        /// requested. Example: 9 slots with stacks at 2, 5 and 8 shrunk to 4 end up in slots 0, 1
        /// and 2, with slot 3 empty.
        /// </summary>
        public bool TrySetSlotCount(int capacity)
        {
            int requested = Mathf.Max(1, capacity);
            EnsureSlots();
            if (requested == slotCount)
                return true;

            if (requested > slotCount)
            {
                slotCount = requested;
                while (slots.Count < slotCount)
                    slots.Add(new ItemStack());
                Changed?.Invoke();
                return true;
            }

            // Only occupied slots limit a shrink, since empty ones can be discarded freely.
            int occupied = 0;
            for (int i = 0; i < slots.Count; i++)
            {
                if (slots[i] != null && !slots[i].IsEmpty)
                    occupied++;
            }
            if (occupied > requested)
                return false;

            // The stack objects themselves are reused in the new list; only the empty padding is
            // freshly created.
            List<ItemStack> packed = new List<ItemStack>(requested);
            for (int i = 0; i < slots.Count; i++)
            {
                ItemStack stack = slots[i];
                if (stack != null && !stack.IsEmpty)
                    packed.Add(stack);
            }
            while (packed.Count < requested)
                packed.Add(new ItemStack());
            slotCount = requested;
            slots = packed;
            Changed?.Invoke();
            return true;
        }

        /// <summary>
        /// Returns null for an out-of-range index, which the move and placement methods treat as
        /// failure.
        /// </summary>
        public ItemStack GetSlot(int index)
        {
            EnsureSlots();
            return index >= 0 && index < slots.Count ? slots[index] : null;
        }

        /// <summary>
        /// Sums the amounts of every slot holding this definition; a null item counts as 0.
        /// </summary>
        public int Count(ItemDefinition item)
        {
            if (item == null) return 0;
            EnsureSlots();
            int total = 0;
            for (int i = 0; i < slots.Count; i++)
                if (slots[i].Item == item) total += slots[i].Amount;
            return total;
        }

        /// <summary>
        /// Empty slots are skipped before Kind is read, so a kind total can span several different
        /// definitions.
        /// </summary>
        public int CountByKind(ItemKind kind)
        {
            EnsureSlots();
            int total = 0;
            for (int i = 0; i < slots.Count; i++)
            {
                ItemStack stack = slots[i];
                if (stack != null && !stack.IsEmpty && stack.Item.Kind == kind)
                    total += stack.Amount;
            }
            return total;
        }

        public bool CanAdd(ItemDefinition item, int amount = 1) =>
            amount > 0 && GetAddCapacity(item) >= amount;

        /// <summary>
        /// Total room for the item: a full MaxStack per empty slot plus the free space in each
        /// stack of the same item. Example: MaxStack 10, one empty slot and a stack of 7 give 10 +
        /// 3 = 13.
        /// </summary>
        public int GetAddCapacity(ItemDefinition item)
        {
            if (item == null) return 0;
            EnsureSlots();
            int capacity = 0;
            for (int i = 0; i < slots.Count; i++)
            {
                ItemStack stack = slots[i];
                if (stack.IsEmpty) capacity += item.MaxStack;
                else if (stack.Item == item) capacity += item.MaxStack - stack.Amount;
            }
            return capacity;
        }

        /// <summary>
        /// Returns how many units could not be placed, so 0 means everything fit. The first pass
        /// tops up existing stacks of the item and the second fills empty slots in index order.
        /// Example: MaxStack 10, a stack of 8 in slot 3 and an empty slot 0; adding 5 puts 2 into
        /// slot 3 and 3 into slot 0, returning 0.
        /// </summary>
        public int Add(ItemDefinition item, int amount)
        {
            // Invalid input is returned unchanged as the remainder, so a null item reports nothing
            // added.
            if (item == null || amount <= 0) return amount;
            EnsureSlots();
            int remaining = amount;
            for (int i = 0; i < slots.Count && remaining > 0; i++)
            {
                ItemStack stack = slots[i];
                if (stack.Item != item || stack.Amount >= item.MaxStack) continue;
                int move = Mathf.Min(remaining, item.MaxStack - stack.Amount);
                stack.Set(item, stack.Amount + move);
                remaining -= move;
            }
            for (int i = 0; i < slots.Count && remaining > 0; i++)
            {
                ItemStack stack = slots[i];
                if (!stack.IsEmpty) continue;
                int move = Mathf.Min(remaining, item.MaxStack);
                stack.Set(item, move);
                remaining -= move;
            }
            // Changed fires only when at least one unit was placed.
            if (remaining != amount) Changed?.Invoke();
            return remaining;
        }

        /// <summary>
        /// All-or-nothing: the total is checked with Count first, so nothing is taken when the
        /// container holds fewer than amount.
        /// </summary>
        public bool Remove(ItemDefinition item, int amount)
        {
            if (item == null || amount <= 0 || Count(item) < amount) return false;
            EnsureSlots();
            int remaining = amount;
            // Consome de trás para frente.
            for (int i = slots.Count - 1; i >= 0 && remaining > 0; i--)
            {
                ItemStack stack = slots[i];
                if (stack.Item != item) continue;
                int move = Mathf.Min(remaining, stack.Amount);
                stack.Set(item, stack.Amount - move);
                remaining -= move;
            }
            Changed?.Invoke();
            return true;
        }

        /// <summary>
        /// Same all-or-nothing rule as Remove, but it may drain different definitions that share
        /// the kind, taking from the last slot backward.
        /// </summary>
        public bool RemoveByKind(ItemKind kind, int amount)
        {
            if (amount <= 0 || CountByKind(kind) < amount) return false;
            EnsureSlots();
            int remaining = amount;
            for (int i = slots.Count - 1; i >= 0 && remaining > 0; i--)
            {
                ItemStack stack = slots[i];
                if (stack == null || stack.IsEmpty || stack.Item.Kind != kind) continue;
                ItemDefinition item = stack.Item;
                int move = Mathf.Min(remaining, stack.Amount);
                stack.Set(item, stack.Amount - move);
                remaining -= move;
            }
            Changed?.Invoke();
            return true;
        }

        /// <summary>
        /// Removes up to amount from one slot, clamped to what the slot holds, and reports which
        /// item was there; an out-of-range or empty slot, or an amount of 0 or less, returns false
        /// with item null.
        /// </summary>
        public bool RemoveAt(int index, int amount, out ItemDefinition item)
        {
            item = null;
            ItemStack stack = GetSlot(index);
            if (stack == null || stack.IsEmpty || amount <= 0) return false;
            item = stack.Item;
            stack.Set(item, stack.Amount - Mathf.Min(amount, stack.Amount));
            Changed?.Invoke();
            return true;
        }

        /// <summary>
        /// Overwrites a slot with no merge or MaxStack check; a null item forces amount 0 and
        /// negative amounts become 0. An out-of-range index does nothing and raises no event.
        /// </summary>
        public void SetSlot(int index, ItemDefinition item, int amount)
        {
            ItemStack stack = GetSlot(index);
            if (stack == null) return;
            stack.Set(item, item != null ? Mathf.Max(0, amount) : 0);
            Changed?.Invoke();
        }

        /// <summary>Move uma pilha inteira respeitando a capacidade de destino. Retorna o
        /// quanto foi movido.</summary>
        public int MoveTo(int sourceIndex, InventoryContainer destination, int amount = int.MaxValue)
        {
            // Same-container moves return 0 here; MoveToSlot accepts them.
            if (destination == null || ReferenceEquals(this, destination) || amount <= 0) return 0;
            ItemStack source = GetSlot(sourceIndex);
            if (source == null || source.IsEmpty) return 0;
            ItemDefinition item = source.Item;
            // The movable amount is the smallest of the request, the source stack and the
            // destination's free room; whatever Add reports as not added is still subtracted, so
            // the source loses only what actually arrived.
            int movable = Mathf.Min(Mathf.Min(amount, source.Amount), destination.GetAddCapacity(item));
            if (movable <= 0) return 0;
            int notAdded = destination.Add(item, movable);
            int moved = movable - notAdded;
            if (moved > 0) RemoveAt(sourceIndex, moved, out _);
            return moved;
        }

        /// <summary>Move para um slot específico: preenche slot vazio, completa pilha do mesmo
        /// item ou troca pilhas inteiras de itens diferentes.</summary>
        public int MoveToSlot(int sourceIndex, InventoryContainer destination, int destinationIndex,
            int amount = int.MaxValue)
        {
            // Three cases follow, chosen by the target slot: empty, holding the same item, or
            // holding a different item.
            if (destination == null || amount <= 0) return 0;
            ItemStack source = GetSlot(sourceIndex);
            ItemStack target = destination.GetSlot(destinationIndex);
            if (source == null || source.IsEmpty || target == null) return 0;
            // Dropping a slot onto itself is a no-op returning 0.
            if (ReferenceEquals(this, destination) && sourceIndex == destinationIndex) return 0;

            ItemDefinition item = source.Item;
            int intended = Mathf.Min(amount, source.Amount);
            if (target.IsEmpty)
            {
                // Even an empty target is capped at MaxStack, and the rest stays in the source.
                // Example: MaxStack 10 and a source of 15 moved in full transfers 10 and leaves 5.
                int moved = Mathf.Min(intended, item.MaxStack);
                target.Set(item, moved);
                source.Set(item, source.Amount - moved);
                NotifyMove(destination);
                return moved;
            }

            if (target.Item == item)
            {
                // Returns 0 when the target stack is already full.
                int moved = Mathf.Min(intended, item.MaxStack - target.Amount);
                if (moved <= 0) return 0;
                target.Set(item, target.Amount + moved);
                source.Set(item, source.Amount - moved);
                NotifyMove(destination);
                return moved;
            }

            // Slots diferentes exigem a pilha inteira e limites válidos dos dois lados para que
            // nenhum item seja dividido, descartado ou ultrapasse MaxStack na troca.
            if (intended < source.Amount) return 0;
            ItemDefinition targetItem = target.Item;
            int targetAmount = target.Amount;
            if (source.Amount > item.MaxStack || targetAmount > targetItem.MaxStack) return 0;
            source.Set(targetItem, targetAmount);
            target.Set(item, intended);
            NotifyMove(destination);
            // Returns the whole source amount; the target's former stack now sits in the source
            // slot.
            return intended;
        }

        /// <summary>Coloca uma pilha avulsa no slot destino. Se o slot já contém outro item, ele
        /// é substituído e devolvido em displacedItem/displacedAmount.</summary>
        public bool TryPlaceDetached(int destinationIndex, ItemDefinition item, int amount,
            out ItemDefinition displacedItem, out int displacedAmount)
        {
            displacedItem = null;
            displacedAmount = 0;
            // A detached stack larger than MaxStack is rejected outright rather than split.
            if (item == null || amount <= 0 || amount > item.MaxStack) return false;
            ItemStack destination = GetSlot(destinationIndex);
            if (destination == null) return false;
            if (destination.IsEmpty)
            {
                destination.Set(item, amount);
                Changed?.Invoke();
                return true;
            }
            if (destination.Item == item)
            {
                // A merge that would exceed MaxStack fails with no partial placement.
                if (destination.Amount + amount > item.MaxStack) return false;
                destination.Set(item, destination.Amount + amount);
                Changed?.Invoke();
                return true;
            }
            // The replaced stack leaves the container here and exists only in the out values, so
            // the caller must keep it.
            displacedItem = destination.Item;
            displacedAmount = destination.Amount;
            destination.Set(item, amount);
            Changed?.Invoke();
            return true;
        }

        /// <summary>
        /// Empties every slot in place, keeping the slot count, and always raises Changed.
        /// </summary>
        public void Clear()
        {
            EnsureSlots();
            for (int i = 0; i < slots.Count; i++) slots[i].Set(null, 0);
            Changed?.Invoke();
        }

        /// <summary>Organiza o inventário. Primeiro mescla as pilhas parciais de cada item e,
        /// depois, escreve o resultado ordenado: armas, água, fertilizante, enxerto, arado, lago,
        /// demais itens e sementes (híbridas por último). Slots vazios ficam no fim.</summary>
        public bool Organize()
        {
            EnsureSlots();
            bool changed = false;

            // Merge pass: each stack pulls units from later stacks of the same item until it is
            // full. Example: MaxStack 10 and stacks 6, 7, 5 become 10, 3, 5 and then 10, 8, 0.
            for (int i = 0; i < slots.Count; i++)
            {
                ItemStack stack = slots[i];
                if (stack == null || stack.IsEmpty || stack.Item == null) continue;
                ItemDefinition item = stack.Item;
                for (int target = i + 1; target < slots.Count && stack.Amount < item.MaxStack; target++)
                {
                    ItemStack candidate = slots[target];
                    if (candidate == null || candidate.IsEmpty || candidate.Item != item) continue;
                    int move = Mathf.Min(candidate.Amount, item.MaxStack - stack.Amount);
                    if (move <= 0) continue;
                    stack.Set(item, stack.Amount + move);
                    candidate.Set(item, candidate.Amount - move);
                    changed = true;
                }
            }

            // Copies of the non-empty stacks with their pre-sort slot index; ties are broken on
            // that index, so items of equal priority keep their relative order even though
            // List.Sort is not stable.
            List<OrganizedStack> compacted = new List<OrganizedStack>();
            for (int i = 0; i < slots.Count; i++)
            {
                ItemStack stack = slots[i];
                if (stack != null && !stack.IsEmpty)
                    compacted.Add(new OrganizedStack(stack.Item, stack.Amount, i));
            }
            compacted.Sort((left, right) =>
            {
                int comparison = ResolveOrganizePriority(left.Item)
                    .CompareTo(ResolveOrganizePriority(right.Item));
                return comparison == 0 ? left.OriginalIndex.CompareTo(right.OriginalIndex) : comparison;
            });

            // Writes the sorted copies back into the existing stack objects from front to back and
            // empties the rest; only slots whose item or amount differs count as a change.
            for (int i = 0; i < slots.Count; i++)
            {
                ItemDefinition item = i < compacted.Count ? compacted[i].Item : null;
                int amount = i < compacted.Count ? compacted[i].Amount : 0;
                ItemStack target = slots[i];
                if (target.Item != item || target.Amount != amount)
                {
                    target.Set(item, amount);
                    changed = true;
                }
            }
            // Changed fires once, and only if the merge or the reorder altered a slot.
            if (changed) Changed?.Invoke();
            return changed;
        }

        /// <summary>
        /// Lower values sort first. Every unlisted kind shares 60, which places it between pond
        /// tools and seeds, and seeds with a hybrid genome follow plain seeds; a null item sorts
        /// last.
        /// </summary>
        private static int ResolveOrganizePriority(ItemDefinition item)
        {
            if (item == null) return int.MaxValue;
            switch (item.Kind)
            {
                case ItemKind.Weapon: return 0;
                case ItemKind.Water: return 10;
                case ItemKind.Fertilizer: return 20;
                case ItemKind.GraftingTool: return 30;
                case ItemKind.TillingTool: return 40;
                case ItemKind.PondTool: return 50;
                case ItemKind.Seed:
                    return item.HybridGenome != null ? 110 : 100;
                default:
                    return 60;
            }
        }

        /// <summary>Mescla as pilhas parciais do mesmo item, apenas para itens do tipo indicado,
        /// sem reordenar os slots.</summary>
        public bool MergeStacksByKind(ItemKind kind)
        {
            EnsureSlots();
            bool changed = false;
            // The same forward-pulling merge as the first pass of Organize, limited to one kind
            // and without compaction, so emptied slots stay where they are.
            for (int i = 0; i < slots.Count; i++)
            {
                ItemStack source = slots[i];
                if (source == null || source.IsEmpty || source.Item == null ||
                    source.Item.Kind != kind) continue;

                ItemDefinition item = source.Item;
                for (int target = i + 1; target < slots.Count && source.Amount < item.MaxStack; target++)
                {
                    ItemStack candidate = slots[target];
                    if (candidate == null || candidate.IsEmpty || candidate.Item != item) continue;
                    int move = Mathf.Min(candidate.Amount, item.MaxStack - source.Amount);
                    if (move <= 0) continue;
                    source.Set(item, source.Amount + move);
                    candidate.Set(item, candidate.Amount - move);
                    changed = true;
                }
            }
            if (changed) Changed?.Invoke();
            return changed;
        }

        /// <summary>
        /// Clamps slotCount, creates a missing list, pads it with empty stacks and truncates
        /// extras. It runs at the start of most operations because the serializer can restore a
        /// list of any length.
        /// </summary>
        private void EnsureSlots()
        {
            slotCount = Mathf.Max(1, slotCount);
            if (slots == null) slots = new List<ItemStack>();
            while (slots.Count < slotCount) slots.Add(new ItemStack());
            if (slots.Count > slotCount) slots.RemoveRange(slotCount, slots.Count - slotCount);
        }

        /// <summary>
        /// Raises Changed on this container and, when the destination differs, on the destination
        /// as well.
        /// </summary>
        private void NotifyMove(InventoryContainer destination)
        {
            Changed?.Invoke();
            if (!ReferenceEquals(this, destination)) destination.Changed?.Invoke();
        }

        /// <summary>
        /// An immutable copy of a stack's item and amount taken before the slots are rewritten, so
        /// the write-back never reads a stack it has already overwritten.
        /// </summary>
        private readonly struct OrganizedStack
        {
            public OrganizedStack(ItemDefinition item, int amount, int originalIndex)
            {
                Item = item;
                Amount = amount;
                OriginalIndex = originalIndex;
            }

            public ItemDefinition Item { get; }
            public int Amount { get; }
            public int OriginalIndex { get; }
        }
    }
}
