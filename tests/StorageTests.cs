/*
 * Tests stacks moving between the hotbar and the home storage, the refusal of a full storage, and
 * the lucky coin's harvest bonus. All of it is driven by the host's typed commands. Stored,
 * StorageSlot and Hotbar read the storage's Seeds container and the player's hotbar. Count and
 * Till come from FarmingTests through the static import. Each test compares totals before and
 * after a move, so a stack that is lost or duplicated fails the assertions.
 */
using System.Linq;
using Fenberio.Farming;
using Fenberio.Inventory;
using UnityEngine;
using Xunit;
using static Fenberio.Tests.FarmingTests;

namespace Fenberio.Tests
{
    /// <summary>The home storage and the items that act from the passive bar.</summary>
    public class StorageTests
    {
        /// <summary>
        /// Looked up on every use, so each test finds the storage of its own freshly started game.
        /// </summary>
        private static HomeStorage Storage => Object.FindObjectOfType<HomeStorage>();

        /// <summary>
        /// Sums every non-empty slot holding the item, so a stack split over several slots counts
        /// as one total.
        /// </summary>
        private static int Stored(string itemId) =>
            Enumerable.Range(0, Storage.Seeds.SlotCount).Select(Storage.Seeds.GetSlot)
                .Where(s => !s.IsEmpty && s.Item.ItemId == itemId).Sum(s => s.Amount);

        /// <summary>The storage panel's slot view that holds the item, as a path for the host's commands.</summary>
        private static string StorageSlot(string itemId) => "SharedStorage/Slots/SlotTemplate(Clone)#" + (1 + Enumerable.Range(0, Storage.Seeds.SlotCount)
            .First(i => !Storage.Seeds.GetSlot(i).IsEmpty && Storage.Seeds.GetSlot(i).Item.ItemId == itemId));

        /// <summary>
        /// Ten slots, with null for an empty one, so two snapshots compare slot by slot.
        /// </summary>
        private static string[] Hotbar() =>
            Enumerable.Range(0, 10).Select(i => PlayerInventory.Hotbar.GetSlot(i)).Select(s => s.IsEmpty ? null : s.Item.ItemId).ToArray();

        [Fact]
        public void StacksGoHomeAndBackByDragAndByShiftClick()
        {
            using var game = TestGame.InFarm();
            // The sunflower seeds in both places; each move below must keep this total and only
            // change where it lies.
            int all = Count("seed.sunflower") + Stored("seed.sunflower");
            string[] hotbar = Hotbar();
            game.Do("down LeftShift", "press Hotbar/Slot10", "up LeftShift");
            // The click cancels Shift's tap, so its release sorts nothing: only the stack moved leaves the hotbar.
            hotbar[9] = null;
            Assert.Equal(hotbar, Hotbar());
            Assert.Equal(all, Stored("seed.sunflower"));

            // The panel gets half a second before the drag, which targets one of its slot views by
            // the path StorageSlot builds.
            game.Do("press HybridizationButton", "wait 0.5", $"drag {StorageSlot("seed.sunflower")} Hotbar/Slot10");
            Assert.Equal(0, Stored("seed.sunflower"));
            Assert.Equal(all, Count("seed.sunflower"));

            // #36 is the 36th slot view, in the same 1-based numbering StorageSlot uses.
            game.Do("drag Hotbar/Slot10 SharedStorage/Slots/SlotTemplate(Clone)#36");
            Assert.Equal(0, Count("seed.sunflower"));
            Assert.Equal(all, Stored("seed.sunflower"));

            // Shift with a click on the storage slot sends the stack back to the hotbar.
            game.Do("down LeftShift", $"press {StorageSlot("seed.sunflower")}", "up LeftShift");
            Assert.Equal(0, Stored("seed.sunflower"));
            Assert.Equal(all, Count("seed.sunflower"));
        }

        [Fact]
        public void AFullStorageRefusesTheDepositAndTheStackStaysInTheHotbar()
        {
            using var game = TestGame.InFarm();
            ItemCatalog.LoadDefault().TryFind("wood", out ItemDefinition wood);
            // 99999 wood fills the storage, so the fertilizer in slot 4 finds no room.
            Storage.Seeds.Add(wood, 99999);
            int fertilizer = Count("fertilizer");
            game.Do("down LeftShift", "press Hotbar/Slot4", "up LeftShift");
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

            Till(game);
            // Alpha0 selects the tenth slot, the empty hand.
            game.Do("key Alpha0");
            int coins = PlayerInventory.Coins, paid = 0, bonus = 0;
            // Harvests until the coin's 25 % roll comes up, which pays one or two coins more.
            for (int harvest = 0; harvest < 20 && bonus == 0; harvest++)
            {
                game.Gm("PlantAll Turnip");
                PlantInstance plant = Object.FindObjectOfType<PlantInstance>();
                // The base reward is read before the harvest, so the handler's total minus it
                // leaves only the bonus.
                int reward = plant.CurrentHarvestCoinReward;
                plant.Harvested += (_, _, _, total) => bonus = total - reward;
                paid += reward;
                game.Do("hold F 1", "wait 1");
            }
            Assert.InRange(bonus, 1, 2);
            // The wallet gains each base reward plus the single bonus; for example, 3 harvests
            // paying 4 each and a bonus of 2 add 14.
            Assert.Equal(coins + paid + bonus, PlayerInventory.Coins);
        }
    }
}
