using System.Linq;
using Fenberio.Inventory;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;
using static Fenberio.Tests.FarmingTests;

namespace Fenberio.Tests
{
    /// <summary>Jobs 40 and 42: the home storage and the items that act from the passive bar.</summary>
    public class StorageTests
    {
        private static HomeStorage Storage => Object.FindObjectOfType<HomeStorage>();

        private static int Stored(string itemId) =>
            Enumerable.Range(0, Storage.Seeds.SlotCount).Select(Storage.Seeds.GetSlot)
                .Where(s => !s.IsEmpty && s.Item.ItemId == itemId).Sum(s => s.Amount);

        /// <summary>A shift-click on a slot view (the quick transfer), as the host's press does it.</summary>
        private static void ShiftPress(TestGame game, GameObject slot)
        {
            Input.SetKey(KeyCode.LeftShift, true);
            game.Do("frames 1");
            var data = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left };
            ExecuteEvents.Execute(slot, data, ExecuteEvents.pointerDownHandler);
            ExecuteEvents.Execute(slot, data, ExecuteEvents.pointerUpHandler);
            ExecuteEvents.Execute(slot, data, ExecuteEvents.pointerClickHandler);
            Input.SetKey(KeyCode.LeftShift, false);
            game.Do("frames 1");
        }

        private static void ShiftPress(TestGame game, string path) => ShiftPress(game, Fenberio.Host.GameHost.Find(path));

        [Fact]
        public void ShiftClickDepositsAHotbarStackHomeAndTheStoragePanelHandsItBack()
        {
            using var game = TestGame.InFarm();
            int carried = Count("seed.sunflower");
            int stored = Stored("seed.sunflower");
            ShiftPress(game, "Hotbar/Slot9");
            Assert.Equal(0, Count("seed.sunflower"));
            Assert.Equal(stored + carried, Stored("seed.sunflower"));

            game.Do("press HybridizationButton", "wait 0.5");
            int slot = Enumerable.Range(0, Storage.Seeds.SlotCount)
                .First(i => !Storage.Seeds.GetSlot(i).IsEmpty && Storage.Seeds.GetSlot(i).Item.ItemId == "seed.sunflower");
            ShiftPress(game, Fenberio.Host.GameHost.Find("SharedStorage/Slots").transform.GetChild(slot).gameObject);
            Assert.Equal(0, Stored("seed.sunflower"));
            Assert.Equal(stored + carried, Count("seed.sunflower"));
        }

        [Fact]
        public void AFullStorageRefusesTheDepositAndTheStackStaysInTheHotbar()
        {
            using var game = TestGame.InFarm();
            ItemCatalog.LoadDefault().TryFind("wood", out ItemDefinition wood);
            Storage.Seeds.Add(wood, 99999);
            int fertilizer = Count("fertilizer");
            ShiftPress(game, "Hotbar/Slot4");
            Assert.Equal(fertilizer, Count("fertilizer"));
            Assert.Equal(0, Stored("fertilizer"));
        }

        [Fact]
        public void ALuckyCoinGoesToThePassiveBarAndCountsForHarvests()
        {
            using var game = TestGame.InFarm();
            game.Gm("GetItem lucky_coin");
            Assert.Equal(0, Count("lucky_coin"));
            Assert.Contains(PlayerInventory.PersistentPassiveItems.Entries, i => i.Item.ItemId == "lucky_coin");
            Assert.True(AuxiliaryEquipmentEffects.Resolve(PlayerInventory).HasHarvestBonusCoins);
        }
    }
}
