/*
 * Keeps a player's items and coins: a ten-slot hotbar that selection and consumption use, a hidden
 * backpack, and a persistent passive collection for items flagged to enter the passive bar.
 * OnEnable fixes the hotbar size, subscribes to container events, pulls flagged items out of both
 * containers into the passive collection, at play time empties the backpack into the hotbar,
 * merges water stacks, unlocks compendium entries and pushes the day length bonus to the time
 * controller. Additions go to the hotbar or, for flagged items, the passive collection; counts and
 * removals span hotbar and backpack.
 */
using System;
using System.Collections.Generic;
using Fenberio.Audio;
using Fenberio.Compendium;
using Fenberio.Core;
using Fenberio.Gameplay;
using Fenberio.Managers;
using UnityEngine;

namespace Fenberio.Inventory
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Character/Character Inventory")]
    public sealed class CharacterInventory : MonoBehaviour
    {
        /// <summary>
        /// Raised for container changes, slot selection, coin changes, a selection moved by
        /// Organize and passive collection changes; it carries no detail, so listeners re-read the
        /// state.
        /// </summary>
        public event Action Changed;
        /// <summary>
        /// Carries the item and the amount actually accepted, which can be less than requested when
        /// space runs out.
        /// </summary>
        public event Action<ItemDefinition,int> ItemAcquired;
        /// <summary>Raised when persistent passive items are added or removed.</summary>
        public event Action PersistentPassiveItemsChanged;
        public const int HotbarSlotCount = 10;

        /// <summary>Initial authored 10-slot hotbar.</summary>
        [Header("初始十格快捷栏")]
        [SerializeField]
        [Tooltip("开局物品从第一格开始配置在这里。")]
        private InventoryContainer hotbar = new InventoryContainer(HotbarSlotCount);
        /// <summary>Legacy serialized storage; its items are moved into the hotbar at play time.</summary>
        [HideInInspector]
        [SerializeField]
        private InventoryContainer backpack = new InventoryContainer(18);
        /// <summary>
        /// Index into the hotbar; kept within 0..9 by EnsureHotbarSlotCount and clamped again by
        /// SelectSlot.
        /// </summary>
        [SerializeField]
        [Range(0,HotbarSlotCount - 1)]
        private int selectedSlot;
        /// <summary>
        /// AddCoins floors this at zero.
        /// </summary>
        [SerializeField]
        [Min(0)]
        private int coins;

        /// <summary>
        /// Not included by Count, CountByKind or the removal methods, but counted by
        /// AuxiliaryEquipmentEffects.Resolve.
        /// </summary>
        [SerializeField]
        [Tooltip("拾取或购买后被配置为进入常驻被动物品栏的物品。该集合不占快捷栏格子。")]
        private PersistentPassiveItemCollection persistentPassiveItems = new PersistentPassiveItemCollection();

        [Header("Audio")]
        [SerializeField] private SoundCue itemAddedSound = new SoundCue();
        [SerializeField] private SoundCue itemConsumedSound = new SoundCue();
        [SerializeField] private SoundCue slotSelectedSound = new SoundCue();
        /// <summary>
        /// When this cue does not play, AddCoins falls back to a generic coin sound, but only for
        /// gains.
        /// </summary>
        [SerializeField] private SoundCue coinsChangedSound = new SoundCue();

        [Header("Debug")]
        [SerializeField] private FeatureDebugSettings debug = new FeatureDebugSettings();

        /// <summary>Configured first ten slots; auxiliary effects count across it and persistent item instances.</summary>
        public InventoryContainer Hotbar => hotbar;
        /// <summary>Legacy overflow storage.</summary>
        public InventoryContainer Backpack => backpack;
        public PersistentPassiveItemCollection PersistentPassiveItems => persistentPassiveItems;
        public int SelectedSlot => selectedSlot;
        public int Coins => coins;
        /// <summary>
        /// Always reads the hotbar, never the backpack or the passive collection.
        /// </summary>
        public ItemStack SelectedStack => hotbar.GetSlot(selectedSlot);

        private void OnEnable()
        {
            // Runs before subscribing so the hotbar has its ten slots and selectedSlot is in range
            // before anything reads them.
            EnsureHotbarSlotCount();
            hotbar.Changed += RaiseChanged;
            backpack.Changed += RaiseChanged;
            if(persistentPassiveItems == null)
            {
                persistentPassiveItems = new PersistentPassiveItemCollection();
            }
            persistentPassiveItems.Changed += RaisePersistentPassiveItemsChanged;
            // Migration runs before the backpack move so flagged items leave both containers
            // instead of being moved into hotbar slots.
            MigrateConfiguredPassiveItemsFromContainers();
            // Outside play mode the backpack keeps its serialized contents.
            if(Application.isPlaying)
            {
                MoveAllBackpackItemsToHotbar();
            }
            hotbar.MergeStacksByKind(ItemKind.Water);
            UnlockExistingItems(hotbar);
            UnlockExistingItems(backpack);
            // Runs last so the day bonus reflects the contents after migration and moves.
            ApplyPassiveTimeEffects();
        }

        private void OnDisable()
        {
            hotbar.Changed -= RaiseChanged;
            backpack.Changed -= RaiseChanged;
            if(persistentPassiveItems != null)
            {
                persistentPassiveItems.Changed -= RaisePersistentPassiveItemsChanged;
            }
            // Clears the day bonus so a disabled inventory leaves no lingering effect on the time
            // controller.
            if(Application.isPlaying && TimeController.Instance != null)
            {
                TimeController.Instance.SetPassiveDayDurationBonus(0f);
            }
        }

        /// <summary>
        /// Keeps inspector edits at ten slots with the selection in range.
        /// </summary>
        private void OnValidate()
        {
            EnsureHotbarSlotCount();
        }

        /// <summary>
        /// Recreates a missing hotbar, then requests ten slots and clamps the selection, so a
        /// serialized selectedSlot of 12 becomes 9.
        /// </summary>
        private void EnsureHotbarSlotCount()
        {
            if(hotbar == null)
            {
                hotbar = new InventoryContainer(HotbarSlotCount);
            }
            hotbar.TrySetSlotCount(HotbarSlotCount);
            selectedSlot = Mathf.Clamp(selectedSlot,0,HotbarSlotCount - 1);
        }

        /// <summary>Selects the visible equipped slot; persistent passive items are not keyboard selectable.</summary>
        public void SelectSlot(int index)
        {
            // Clamps against the container's current slot count, so 15 selects the last slot;
            // reselecting the current slot returns early with no sound, log or Changed event.
            int clamped = Mathf.Clamp(index,0,hotbar.SlotCount - 1);
            if(clamped == selectedSlot)
            {
                return;
            }

            selectedSlot = clamped;
            SoundManager.TryPlaySfx(slotSelectedSound);
            debug.Log(this,"CharacterInventory",$"Selected hotbar slot {selectedSlot + 1}.");
            RaiseChanged();
        }

        /// <summary>Returns the index of the first hotbar slot holding a weapon, or -1.</summary>
        public int FindFirstWeaponSlot()
        {
            for(int index = 0;index < hotbar.SlotCount;index++)
            {
                ItemStack stack = hotbar.GetSlot(index);
                if(stack != null && !stack.IsEmpty && stack.Item != null && stack.Item.Kind == ItemKind.Weapon)
                {
                    return index;
                }
            }
            return -1;
        }

        /// <summary>Selects the first hotbar slot holding a weapon.</summary>
        public bool TrySelectFirstWeapon()
        {
            int weaponSlot = FindFirstWeaponSlot();
            if(weaponSlot < 0)
            {
                return false;
            }

            // If the weapon slot is already selected, SelectSlot does nothing but this still
            // returns true.
            SelectSlot(weaponSlot);
            return true;
        }

        public bool TryAdd(ItemDefinition item,int amount = 1)
        {
            // True only when nothing overflowed; a partial add still leaves the accepted units in
            // the hotbar.
            return Add(item,amount) == 0;
        }

        /// <summary>Returns whether this inventory can accept the item, including passive pickups outside the visible hotbar.</summary>
        public bool CanAcquire(ItemDefinition item,int amount = 1)
        {
            if(item == null || amount <= 0)
            {
                return false;
            }
            // Flagged items are accepted without checking the passive collection's capacity; other
            // items need hotbar room for the whole amount.
            return item.EntersPersistentPassiveBar || CanAdd(item,amount);
        }

        /// <summary>Acquires an authored persistent passive item instead of occupying a visible hotbar slot.</summary>
        public int Acquire(ItemDefinition item,int amount)
        {
            // Returns the amount left over; invalid input returns the requested amount unchanged,
            // and non-flagged items fall through to the hotbar-only Add.
            if(item == null || amount <= 0)
            {
                return amount;
            }
            if(!item.EntersPersistentPassiveBar)
            {
                return Add(item,amount);
            }

            if(persistentPassiveItems == null)
            {
                persistentPassiveItems = new PersistentPassiveItemCollection();
            }
            // The leftover is whatever the passive collection did not accept; unlock, sound and
            // event fire only when something was added.
            int added = persistentPassiveItems.Add(item,amount);
            if(added > 0)
            {
                CompendiumUnlockService.Unlock(CompendiumCategory.Item,item.ItemId);
                SoundManager.TryPlaySfx(itemAddedSound);
                ItemAcquired?.Invoke(item,added);
                debug.Log(this,"CharacterInventory",
                    $"Added persistent passive item {item.DisplayName} x{added}.");
            }
            return amount - added;
        }

        /// <summary>Acquires a passive item into the persistent passive bar, or adds the item to the hotbar and then to overflow storage.</summary>
        public int Acquire(ItemDefinition item,int amount,InventoryContainer overflowStorage)
        {
            if(item == null || amount <= 0)
            {
                return amount;
            }
            if(item.EntersPersistentPassiveBar)
            {
                return Acquire(item,amount);
            }

            // The hotbar takes what it can first and only the remainder goes to the overflow
            // storage, which may be null. With 5 requested, 3 fitting the hotbar and 1 the
            // storage, the event reports 4 once and 1 is returned.
            int overflow = hotbar.Add(item,amount);
            if(overflow > 0 && overflowStorage != null)
            {
                overflow = overflowStorage.Add(item,overflow);
            }

            int acquired = amount - overflow;
            if(acquired > 0)
            {
                CompendiumUnlockService.Unlock(CompendiumCategory.Item,item.ItemId);
                SoundManager.TryPlaySfx(itemAddedSound);
                ItemAcquired?.Invoke(item,acquired);
                debug.Log(this,"CharacterInventory",
                    $"Added {item.DisplayName} x{acquired} across hotbar/storage; overflow {overflow}.");
            }

            return overflow;
        }

        /// <summary>
        /// Adds only to the hotbar, ignoring the passive bar flag and the backpack, and returns the
        /// amount that did not fit.
        /// </summary>
        public int Add(ItemDefinition item,int amount)
        {
            if(item == null || amount <= 0)
            {
                return amount;
            }

            int overflow = hotbar.Add(item,amount);
            int acquired = amount - overflow;
            if(acquired > 0)
            {
                CompendiumUnlockService.Unlock(CompendiumCategory.Item,item.ItemId);
                SoundManager.TryPlaySfx(itemAddedSound);
                ItemAcquired?.Invoke(item,acquired);
                debug.Log(this,"CharacterInventory",
                    $"Added {item.DisplayName} x{acquired}; overflow {overflow}.");
            }

            return overflow;
        }

        /// <summary>Reports whether the first ten slots can absorb a whole add request, including same-item partial stacks.</summary>
        public bool CanAdd(ItemDefinition item,int amount = 1)
        {
            if(item == null || amount <= 0)
            {
                return false;
            }
            return hotbar.GetAddCapacity(item) >= amount;
        }

        /// <summary>Moves legacy backpack stacks into the visible hotbar in ascending slot order.</summary>
        public int MoveAllBackpackItemsToHotbar()
        {
            int moved = 0;
            // Each non-empty backpack slot moves as much as fits into the hotbar; what does not
            // fit stays in the backpack, and the returned total counts only moved units.
            for(int index = 0;index < backpack.SlotCount;index++)
            {
                ItemStack stack = backpack.GetSlot(index);
                if(stack == null || stack.IsEmpty)
                {
                    continue;
                }
                moved += backpack.MoveTo(index,hotbar,stack.Amount);
            }

            if(moved > 0)
            {
                debug.Log(this,"CharacterInventory",
                    $"Moved {moved} configured item(s) from the legacy backpack into the visible hotbar.");
            }
            return moved;
        }

        public int MoveHotbarStackToBackpack(int hotbarSlot)
        {
            // int.MaxValue asks for the whole stack; the return value is how many units actually
            // moved.
            return hotbar.MoveTo(hotbarSlot,backpack,int.MaxValue);
        }

        public int MoveBackpackStackToHotbar(int backpackSlot)
        {
            return backpack.MoveTo(backpackSlot,hotbar,int.MaxValue);
        }

        /// <summary>
        /// Organizes the hotbar and backpack, then reselects the hotbar slot
        /// holding the previously selected item.
        /// </summary>
        public bool Organize()
        {
            // The selected item is captured before organizing because the hotbar may reorder
            // stacks under the current index.
            ItemDefinition selectedItem = SelectedStack != null && !SelectedStack.IsEmpty
                ? SelectedStack.Item
                : null;
            bool hotbarChanged = hotbar.Organize();
            bool backpackChanged = backpack.Organize();

            int previousSelectedSlot = selectedSlot;
            // Reselects the first hotbar slot holding the same item; if the item is gone or the
            // slot was empty, the index stays where it was even though the stack there may now
            // differ.
            if(selectedItem != null)
            {
                for(int index = 0;index < hotbar.SlotCount;index++)
                {
                    ItemStack stack = hotbar.GetSlot(index);
                    if(stack != null && !stack.IsEmpty && stack.Item == selectedItem)
                    {
                        selectedSlot = index;
                        break;
                    }
                }
            }

            // selectedSlot is not part of either container, so its change is announced here.
            if(selectedSlot != previousSelectedSlot)
            {
                RaiseChanged();
            }
            bool organized = hotbarChanged
                || backpackChanged
                || selectedSlot != previousSelectedSlot;
            if(organized)
            {
                debug.Log(this,"CharacterInventory","Organized inventory and consolidated matching item stacks.");
            }
            return organized;
        }

        public bool TryConsumeSelectedSeed(out ItemDefinition item)
        {
            return TryConsumeSelected(ItemKind.Seed,out item);
        }

        public bool TryConsumeSelected(out ItemDefinition item)
        {
            item = null;
            ItemStack stack = SelectedStack;
            if(stack == null || stack.IsEmpty || stack.Item == null)
            {
                return false;
            }

            // Removes a single unit from the selected slot; the out item comes from the removal
            // itself.
            bool consumed = hotbar.RemoveAt(selectedSlot,1,out item);
            if(consumed)
            {
                SoundManager.TryPlaySfx(itemConsumedSound);
                debug.Log(this,"CharacterInventory",$"Consumed {item.DisplayName} from slot {selectedSlot + 1}.");
            }
            return consumed;
        }

        public bool TryConsumeSelected(ItemKind kind,out ItemDefinition item)
        {
            item = null;
            ItemStack stack = SelectedStack;
            // Only consumes when the selected stack matches the requested kind, so another kind of
            // item in the slot is left untouched.
            if(stack == null || stack.IsEmpty || stack.Item.Kind != kind)
            {
                return false;
            }

            bool consumed = hotbar.RemoveAt(selectedSlot,1,out item);
            if(consumed)
            {
                SoundManager.TryPlaySfx(itemConsumedSound);
                debug.Log(this,"CharacterInventory",$"Consumed {item.DisplayName} from slot {selectedSlot + 1}.");
            }
            return consumed;
        }

        public void AddCoins(int amount)
        {
            // The total floors at zero, so with 5 coins AddCoins(-8) leaves 0 rather than failing;
            // Changed is raised even when amount is 0.
            coins = Mathf.Max(0,coins + amount);
            if(amount != 0)
            {
                bool soundPlayed = SoundManager.TryPlaySfx(coinsChangedSound);
                if(!soundPlayed && amount > 0)
                {
                    GameplayAudioRouter.TryPlayCoin();
                }
                debug.Log(this,"CharacterInventory",$"Coins changed by {amount}; total {coins}.");
            }
            RaiseChanged();
        }

        public bool TrySpendCoins(int amount)
        {
            // Negative costs are treated as 0 and always succeed, calling AddCoins(0), which
            // raises Changed without playing a sound.
            int cost = Mathf.Max(0,amount);
            if(coins < cost)
            {
                return false;
            }

            AddCoins(-cost);
            return true;
        }

        public int Count(ItemDefinition item)
        {
            // Counts hotbar and backpack only; persistent passive items are not included.
            return item == null ? 0 : hotbar.Count(item) + backpack.Count(item);
        }

        public int CountByKind(ItemKind kind)
        {
            return hotbar.CountByKind(kind) + backpack.CountByKind(kind);
        }

        /// <summary>
        /// Converts legacy or script-added passive auxiliary items out of serialized slot storage and into the
        /// persistent passive bar before inventory UI reads or mutates counts.
        /// </summary>
        public int MigrateConfiguredPassiveItemsFromContainers()
        {
            if(persistentPassiveItems == null)
            {
                persistentPassiveItems = new PersistentPassiveItemCollection();
            }

            // Collecting removes the flagged stacks from both containers and sums their amounts
            // per item.
            Dictionary<ItemDefinition,int> counts = new Dictionary<ItemDefinition,int>();
            CollectConfiguredPassiveItems(hotbar,counts);
            CollectConfiguredPassiveItems(backpack,counts);

            int migrated = 0;
            foreach(KeyValuePair<ItemDefinition,int> entry in counts)
            {
                // Only tops the passive collection up to the collected amount: with 2 already
                // persistent and 3 found in slots, 1 is added; with 1 found, nothing is added. The
                // return value still counts every unit removed from the slots.
                int alreadyPersistent = persistentPassiveItems.Count(entry.Key);
                if(entry.Value > alreadyPersistent)
                {
                    persistentPassiveItems.Add(entry.Key,entry.Value - alreadyPersistent);
                }
                migrated += entry.Value;
            }
            return migrated;
        }

        public bool TryRemove(ItemDefinition item,int amount)
        {
            int remove = Mathf.Max(0,amount);
            // Count covers both containers, so this check guarantees the two removals below can
            // supply the whole amount.
            if(item == null || remove <= 0 || Count(item) < remove)
            {
                return false;
            }

            // The backpack is drained first: removing 5 with 2 in the backpack takes 2 there and 3
            // from the hotbar.
            int backpackRemove = Mathf.Min(remove,backpack.Count(item));
            if(backpackRemove > 0)
            {
                backpack.Remove(item,backpackRemove);
            }

            int hotbarRemove = remove - backpackRemove;
            if(hotbarRemove > 0)
            {
                hotbar.Remove(item,hotbarRemove);
            }

            SoundManager.TryPlaySfx(itemConsumedSound);
            debug.Log(this,"CharacterInventory",$"Removed {item.DisplayName} x{remove}.");
            return true;
        }

        public bool TryRemoveByKind(ItemKind kind,int amount)
        {
            int remove = Mathf.Max(0,amount);
            if(remove <= 0 || CountByKind(kind) < remove)
            {
                return false;
            }

            // Same order as TryRemove: backpack first, then the hotbar for the rest.
            int backpackRemove = Mathf.Min(remove,backpack.CountByKind(kind));
            if(backpackRemove > 0)
            {
                backpack.RemoveByKind(kind,backpackRemove);
            }

            int hotbarRemove = remove - backpackRemove;
            if(hotbarRemove > 0)
            {
                hotbar.RemoveByKind(kind,hotbarRemove);
            }

            SoundManager.TryPlaySfx(itemConsumedSound);
            debug.Log(this,"CharacterInventory",$"Removed {kind} items x{remove}.");
            return true;
        }

        private void RaiseChanged()
        {
            Changed?.Invoke();
        }

        private void RaisePersistentPassiveItemsChanged()
        {
            // The day bonus is applied before listeners run, so handlers of either event see the
            // time controller already updated.
            ApplyPassiveTimeEffects();
            PersistentPassiveItemsChanged?.Invoke();
            RaiseChanged();
        }

        /// <summary>
        /// Applies the resolved day duration bonus to the scene time controller.
        /// </summary>
        private void ApplyPassiveTimeEffects()
        {
            if(!Application.isPlaying || TimeController.Instance == null)
            {
                return;
            }

            // Resolves every modifier but uses only the day duration seconds.
            TimeController.Instance.SetPassiveDayDurationBonus(
                AuxiliaryEquipmentEffects.Resolve(this).DayDurationBonusSeconds);
        }

        private static void UnlockExistingItems(InventoryContainer container)
        {
            if(container == null)
            {
                return;
            }
            for(int index = 0;index < container.SlotCount;index++)
            {
                ItemStack stack = container.GetSlot(index);
                if(stack != null && !stack.IsEmpty)
                {
                    // Marks items already held when the component enables, since they never passed
                    // through Add or Acquire.
                    CompendiumUnlockService.Unlock(CompendiumCategory.Item,stack.Item.ItemId);
                }
            }
        }

        private static void CollectConfiguredPassiveItems(InventoryContainer container,IDictionary<ItemDefinition,int> counts)
        {
            if(container == null || counts == null)
            {
                return;
            }

            // Walks slots from last to first, removing each whole flagged stack and summing
            // amounts per item across stacks and containers.
            for(int index = container.SlotCount - 1;index >= 0;index--)
            {
                ItemStack stack = container.GetSlot(index);
                if(stack == null || stack.IsEmpty || stack.Item == null || !stack.Item.EntersPersistentPassiveBar)
                {
                    continue;
                }

                ItemDefinition item = stack.Item;
                int amount = stack.Amount;
                container.RemoveAt(index,amount,out _);
                counts[item] = counts.TryGetValue(item,out int previous) ? previous + amount : amount;
            }
        }
    }
}
