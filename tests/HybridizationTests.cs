/*
 * Drives the home's hybridization panel. Seeds are dragged from shared storage into the left and
 * right parent inputs, allocated by clicks on each + button, and combined by the lever or the
 * Hybridize button. The result is then moved to the hotbar. A third test grafts with the knife on
 * the farm. OpenHybridization returns the running game with the storage and panel it found, so
 * each test disposes the game through its own using.
 */
using System.Linq;
using Fenberio.Farming;
using Fenberio.Farming.Grafting;
using Fenberio.Inventory;
using Fenberio.UI;
using UnityEngine;
using Xunit;
using static Fenberio.Tests.FarmingTests;

namespace Fenberio.Tests
{
    public class HybridizationTests
    {
        [Fact]
        public void PullingTheLeverOnTwoDraggedInParentsTurnsSixSeedsIntoAHybridResult()
        {
            using var game = OpenHybridization(out HomeStorage storage, out PlantHybridizationPanel panel);
            // Storage slot 0 feeds the left parent and slot 1 the right; each seed is read before
            // the drag changes its slot.
            ItemDefinition left = DragSeed(game, storage, 0, "Left"), right = DragSeed(game, storage, 1, "Right");
            Allocate(game, "Left", 3);
            Allocate(game, "Right", 3);
            // The lever stands right of the reels, its centre at 1344 427; it pulls after 123 px down.
            game.Do("drag SlotMachine/Lever 1344 200", "wait 3");

            Assert.True(panel.HasPendingResult);
            ItemStack result = panel.ResultOutput.GetSlot(0);
            Assert.False(result.IsEmpty);
            Assert.Equal(ItemKind.Seed, result.Item.Kind);
            // After six allocated seeds, neither parent remains in storage.
            Assert.Equal(0, storage.Seeds.Count(left) + storage.Seeds.Count(right));
            Assert.Null(panel.LeftParentSeed);

            ItemDefinition hybrid = result.Item;
            // The expected total is the hotbar's count before the move plus the result's amount.
            int expected = NewRun.Player.Hotbar.Count(hybrid) + result.Amount;
            // The starting bag is full: the racket goes home to make room for the result.
            game.Do("down LeftShift", "press Hotbar/Slot7", "press Hybridization/Result/Seed", "up LeftShift");
            Assert.Equal(expected, NewRun.Player.Hotbar.Count(hybrid));
            // Moving the result out empties the output slot.
            Assert.True(panel.ResultOutput.GetSlot(0).IsEmpty);
        }

        [Fact]
        public void TooFewSeedsAreRefusedAndNothingIsConsumed()
        {
            using var game = OpenHybridization(out HomeStorage storage, out PlantHybridizationPanel panel);
            DragSeed(game, storage, 0, "Left");
            DragSeed(game, storage, 1, "Right");
            Allocate(game, "Left", 3);
            Allocate(game, "Right", 2);
            game.Do("press Hybridization/Hybridize", "wait 1");

            Assert.False(panel.HasPendingResult);
            Assert.True(panel.ResultOutput.GetSlot(0).IsEmpty);
            // Both limits stay at 3: the right side, with 2 allocated, is one short, the 1 shown
            // in the on-screen shortfall text.
            Assert.Equal(3, panel.LeftInput.AllocationLimit);
            Assert.Equal(3, panel.RightInput.AllocationLimit);
            Assert.Contains("还差 1 粒", game.Screen());
        }

        [Fact]
        public void GraftingKnifeOnAMaturePlantGraftsADonorPart()
        {
            using var game = TestGame.InFarm();
            // The hoe is used on the cell ahead of the starting position, without StepIn.
            Select(game, "hoe");
            game.Do("hold F 1");
            game.Gm("GetItem hoe 1");
            // A new hoe, then 0.4 s to the east and a short S press to face down, reach the
            // neighbouring cell for the second field.
            game.Do("hold D 0.4", "hold S 0.1");
            Select(game, "hoe");
            game.Do("hold F 1");
            // PlantAll fills both fields, and the assert checks that both plants are mature.
            game.Gm("PlantAll Turnip");
            Assert.Equal(2, PlantInstance.All.Count(p => p.IsMature));

            // Back west to the first field, facing down, before the knife is used.
            game.Do("hold A 0.4", "hold S 0.1");
            Select(game, "grafting_knife");
            game.Do("hold F 1", "press Grafting/Panel/Confirm", "frames 2");
            // The null-conditional makes a plant without a graft runtime count as ungrafted.
            Assert.Single(PlantInstance.All, p => p.GetComponent<PlantGraftRuntime>()?.Grafts.Count > 0);
            // The grafting knife is used up by the graft.
            Assert.Equal(0, NewRun.Player.CountByKind(ItemKind.GraftingTool));
            // Only one plant remains, so the donor plant is removed by the graft.
            Assert.Single(PlantInstance.All);
        }

        /// <summary>A new run with the home panel opened from the HUD.</summary>
        private static TestGame OpenHybridization(out HomeStorage storage, out PlantHybridizationPanel panel)
        {
            TestGame game = TestGame.InFarm();
            storage = Object.FindObjectOfType<HomeStorage>();
            game.Do("press HybridizationButton", "frames 2");
            Assert.True(HomeManagementPanel.IsOpen);
            panel = Object.FindObjectOfType<PlantHybridizationPanel>();
            return game;
        }

        private static ItemDefinition DragSeed(TestGame game, HomeStorage storage, int slot, string side)
        {
            ItemDefinition seed = storage.Seeds.GetSlot(slot).Item;
            // Storage slot objects carry a one-based #n suffix: slot 0 drags from
            // SlotTemplate(Clone)#1.
            game.Do($"drag SharedStorage/Slots/SlotTemplate(Clone)#{slot + 1} Hybridization/{side}/Seed");
            return seed;
        }

        /// <summary>Real clicks at the centre of the side's + button, where nothing else of the panel lies.</summary>
        private static void Allocate(TestGame game, string side, int seeds)
        {
            Vector3 at = Host.GameHost.Find($"Hybridization/{side}/Increase").transform.position;
            // Clicks at the + button's transform position, rounded to whole pixels with invariant
            // formatting, once for each seed.
            for (int i = 0; i < seeds; i++) game.Do(System.FormattableString.Invariant($"click {at.x:0} {at.y:0}"));
        }
    }
}
