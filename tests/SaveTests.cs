/*
 * Checks that the checkpoint written when the clock passes midnight is saved through
 * RunSaveService and restored when the run is continued from the title. Each test sets the time to
 * 23.9 and waits a second so the clock crosses midnight, then reads the saved data with
 * LoadFromFile. It then returns to the title, presses Continue and compares the reloaded scene
 * with the save. FarmingTests' helpers walk, place, select and count items.
 */
using System.IO;
using Fenberio.Appearance;
using Fenberio.Core;
using Fenberio.Gameplay;
using Fenberio.Inventory;
using Fenberio.Tutorials;
using Fenberio.World;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Fenberio.Tests
{
    public class SaveTests
    {
        [Fact]
        public void MidnightCheckpointIsRestoredOnContinue()
        {
            using var game = TestGame.InFarm("gardener");
            game.Gm("day 3", "time 23.9");
            game.Do("wait 1");
            // The save holds the day, the chosen skin and the coins at midnight.
            RunSaveData save = RunSaveService.LoadFromFile();
            Assert.Equal(3, save.dayIndex);
            Assert.Equal("gardener", save.skinId);
            int coins = Object.FindObjectOfType<CharacterInventory>().Coins;
            Assert.Equal(coins, save.coins);

            game.Do("key Escape", "press ReturnToTitle", "wait 4", "press Continue", "wait 4");
            Assert.Equal("MainScene", SceneManager.GetActiveScene().name);
            Assert.True(RunSaveService.RestoredThisSession);
            Assert.Equal(3, TimeController.Instance.DayIndex);
            // Restored time is just past midnight, below 1, the coins and skin match, and the
            // tutorial is not running.
            Assert.True(TimeController.Instance.timeOfDay < 1f);
            Assert.Equal(coins, Object.FindObjectOfType<CharacterInventory>().Coins);
            Assert.Equal("gardener", CharacterAppearanceSelection.SkinId);
            Assert.False(Object.FindObjectOfType<TutorialDirector>().IsRunning);
        }

        [Fact]
        public void ContinueRestoresTheScenePondInPlaceWithItsWater()
        {
            using var game = TestGame.InFarm();
            var pond = Object.FindObjectOfType<WaterPond>();
            FarmingTests.WalkTo(game, pond.InteractionTransform.position, 1f);
            // Alpha0 selects the can and holding F at the pond uses it, and the pond's remaining
            // water is then read from the save's single pond record.
            game.Do("key Alpha0", "hold F 1.5", "wait 1");
            game.Gm("time 23.9");
            game.Do("wait 1");
            int water = Assert.Single(RunSaveService.LoadFromFile().ponds).water;

            game.Do("key Escape", "press ReturnToTitle", "wait 4", "press Continue", "wait 4");
            // The reloaded scene must hold one pond, with the saved water.
            WaterPond restored = Assert.Single(Object.FindObjectsOfType<WaterPond>());
            Assert.Equal(water, restored.CurrentWater);
        }

        [Fact]
        public void APlacedFenceStandsAgainAfterContinue()
        {
            using var game = TestGame.InFarm();
            FarmingTests.StepIn(game);
            FarmingTests.Select(game, "fence");
            // The fence is placed one step in, at (0, 0, -2), and must stand there again after
            // Continue.
            game.Do("hold F 1.5");
            game.Gm("day 3", "time 23.9");
            game.Do("wait 1", "key Escape", "press ReturnToTitle", "wait 4", "press Continue", "wait 4");
            Assert.True(RunSaveService.RestoredThisSession);
            Assert.Equal(new Vector3(0f, 0f, -2f), Assert.Single(FarmingTests.Placed).transform.position);
        }

        [Fact]
        public void ContinueGivesBackTheWaterInTheBagBesideTheFullCan()
        {
            using var game = TestGame.InFarm();
            var pond = Object.FindObjectOfType<WaterPond>();
            FarmingTests.WalkTo(game, pond.InteractionTransform.position, 1f);
            // The can is full: what the pond gives goes to the emptied slot 10.
            game.Do("down LeftShift", "press Hotbar/Slot10", "up LeftShift", "key Alpha0", "hold F 1.5", "wait 1");
            game.Gm("time 23.9");
            game.Do("wait 1");
            // The can ends full at WaterCapacity and the bag holds 2 water, and both must come
            // back after Continue.
            float full = NewRun.Player.GetComponent<CharacterToolEquipment>().WaterCapacity;
            Assert.Equal(2, FarmingTests.Count("water"));
            Assert.Equal(full, RunSaveService.LoadFromFile().toolWaterAmount);

            game.Do("key Escape", "press ReturnToTitle", "wait 4", "press Continue", "wait 4");
            Assert.Equal(2, FarmingTests.Count("water"));
            Assert.Equal(full, NewRun.Player.GetComponent<CharacterToolEquipment>().CurrentWater);
        }
    }
}
