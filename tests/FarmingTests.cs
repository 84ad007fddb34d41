
/*
 * Exercises farming through the same key, mouse and GM commands a player would send: tilling,
 * planting, watering, fertilizing and harvesting, wild plants, trees, drops, ponds and fences. The
 * static helpers here are shared with other test classes through a static import. They handle
 * hotbar counting and selection, walking, stepping in and tilling, and each access finds the
 * scene's CharacterInventory anew. Most tests step to the cell at [0,-2], act on it with a held F,
 * then check the scene's objects and hotbar counts.
 */
using System.Linq;
using Fenberio.Appearance;
using Fenberio.Exploration;
using Fenberio.Farming;
using Fenberio.Inventory;
using Fenberio.World;
using UnityEngine;
using Xunit;

namespace Fenberio.Tests
{
    /// <summary>Work on the farm, done on the cell ahead of the player.</summary>
    public class FarmingTests
    {
        /// <summary>
        /// Looked up on every access rather than cached, so each test reads its own new scene.
        /// </summary>
        internal static CharacterInventory PlayerInventory => Object.FindObjectOfType<CharacterInventory>();

        /// <summary>
        /// Sums amounts over hotbar slots 0 to 9 only; items held elsewhere don't count, and an
        /// absent item gives 0.
        /// </summary>
        internal static int Count(string itemId) =>
            Enumerable.Range(0, 10).Select(i => PlayerInventory.Hotbar.GetSlot(i))
                .Where(s => !s.IsEmpty && s.Item.ItemId == itemId).Sum(s => s.Amount);

        internal static void Select(TestGame game, string itemId)
        {
            // First throws when no hotbar slot holds the item, which fails the test at once.
            int slot = Enumerable.Range(0, 10).First(i =>
                !PlayerInventory.Hotbar.GetSlot(i).IsEmpty && PlayerInventory.Hotbar.GetSlot(i).Item.ItemId == itemId);
            // Each slot maps to the number key above it, with the tenth slot on Alpha0: slot 2
            // presses Alpha3, and slot 9 presses (9+1)%10, Alpha0.
            game.Do("key Alpha" + (slot + 1) % 10);
        }

        /// <summary>Walks with the WASD keys, a short press at a time, until within reach of target (or
        /// arrived says so). Where a step gets no nearer, it steps aside: the same side until a step does,
        /// the other side where that one is blocked too.</summary>
        internal static void WalkTo(TestGame game, Vector3 target, float within, System.Func<bool> arrived = null)
        {
            // The side step to try, kept across rounds until a step makes progress again.
            string aside = null;
            // At most 80 rounds; if the target is still out of reach the method just returns, and
            // the caller's later asserts fail.
            for (int i = 0; i < 80; i++)
            {
                Vector3 d = target - PlayerInventory.transform.position;
                float left = new Vector2(d.x, d.z).magnitude;
                // Distance is measured on the ground plane only, so height differences never
                // prevent arrival.
                if (left <= within || arrived?.Invoke() == true) return;
                // Walks along the axis with the larger gap: for d = (2, 0, -0.5) it presses D.
                bool sideways = Mathf.Abs(d.x) > Mathf.Abs(d.z);
                string key = sideways ? (d.x > 0f ? "D" : "A") : (d.z > 0f ? "W" : "S");
                // Hold time scales with the gap on that axis and is clamped: a 0.5 gap gives
                // 0.5/3.25 ≈ 0.15 s, while a gap of 2 gives 0.62, clamped to 0.3 s.
                float seconds = Mathf.Clamp(Mathf.Abs(sideways ? d.x : d.z) / 3.25f, 0.05f, 0.3f);
                // Invariant formatting keeps a dot as the decimal point whatever the machine's
                // culture, so the command carries 0.15 rather than 0,15.
                game.Do(System.FormattableString.Invariant($"hold {key} {seconds:0.00}"));
                Vector3 from = PlayerInventory.transform.position, e = target - from;
                // Close by, a short step may overshoot: that is no block.
                if (left - new Vector2(e.x, e.z).magnitude > 0.02f || left < 0.3f)
                {
                    // A gain above 0.02 counts as progress and drops any side step, so the next
                    // blocked step chooses its side afresh.
                    aside = null;
                    continue;
                }
                // The side step runs across the main axis, toward the target's other coordinate:
                // blocked while pressing D with d.z > 0, it tries W.
                aside ??= sideways ? (d.z > 0f ? "W" : "S") : (d.x > 0f ? "D" : "A");
                game.Do("hold " + aside + " 0.3");
                Vector3 moved = PlayerInventory.transform.position - from;
                // A side step that moved less than 0.05 along its own axis is blocked too, so the
                // opposite side is tried next round: W turns to S and A to D.
                if (Mathf.Abs(aside is "W" or "S" ? moved.z : moved.x) < 0.05f) aside = aside switch { "W" => "S", "S" => "W", "A" => "D", _ => "A" };
            }
        }

        /// <summary>
        /// Found fresh on each access, so counts reflect fields made or removed by the last
        /// command.
        /// </summary>
        private static FarmPlot[] Plots => Object.FindObjectsOfType<FarmPlot>();

        /// <summary>The placed objects, not the placement preview's copy (switched off).</summary>
        internal static PlaceableWorldObject[] Placed => Object.FindObjectsOfType<PlaceableWorldObject>().Where(p => p.enabled).ToArray();

        /// <summary>A step towards the home, turning back to face down: the cell ahead, [0,-2], lies inside
        /// the blank area around the home, where no wild plant grows.</summary>
        internal static void StepIn(TestGame game) => game.Do("hold W 0.3", "hold S 0.05");

        /// <summary>Steps in and tills the cell ahead with the hoe: the one field there.</summary>
        internal static FarmPlot Till(TestGame game)
        {
            StepIn(game);
            Select(game, "hoe");
            // The hoe works as a held, timed interaction, so F is held for a second rather than
            // tapped.
            game.Do("hold F 1");
            // Fails if the hoe made no field or if any other field already existed; otherwise
            // returns the one field.
            return Assert.Single(Plots);
        }

        internal static PlantInstance TillAndPlant(TestGame game)
        {
            Till(game);
            Select(game, "seed.turnip");
            game.Do("hold F 1.5");
            // Can be null if planting failed; callers that rely on the plant assert on it.
            return Object.FindObjectOfType<PlantInstance>();
        }

        [Fact]
        public void HoeTillsTheCellAheadOnceAndAnOccupiedCellIsRefused()
        {
            using var game = TestGame.InFarm();
            FarmPlot plot = Till(game);
            // The field sits on the cell's centre, lifted 0.001 above the ground.
            Assert.Equal(new Vector3(0f, 0.001f, -2f), plot.transform.position);
            // No hoe is left, so tilling uses the hoe up.
            Assert.Equal(0, Count("hoe"));

            game.Gm("GetItem hoe");
            Select(game, "hoe");
            game.Do("hold F 1");
            Assert.Single(Plots);
            // The second try on the tilled cell leaves one field and the new hoe unspent, so a
            // refused use costs nothing.
            Assert.Equal(1, Count("hoe"));
        }

        [Fact]
        public void SeedIsPlantedOnTheFieldAndAFullFieldTakesNoSecond()
        {
            using var game = TestGame.InFarm();
            int seeds = Count("seed.turnip");
            PlantInstance plant = TillAndPlant(game);
            Assert.NotNull(plant);
            Assert.Equal("turnip", plant.Definition.PlantId);
            // Plots[0] is the only field here, because Till asserted exactly one.
            Assert.Equal(1, Plots[0].PlantCount);
            Assert.Equal(seeds - 1, Count("seed.turnip"));

            game.Do("hold F 1.5");
            Assert.Equal(1, Plots[0].PlantCount);
            // A second planting hold on the occupied field neither adds a plant nor takes a seed.
            Assert.Equal(seeds - 1, Count("seed.turnip"));
        }

        [Fact]
        public void WaterFromTheHotbarFillsTheFieldAndAFullFieldTakesNoMore()
        {
            using var game = TestGame.InFarm();
            TillAndPlant(game);
            // Two water items: one fills the field, and the second remains to show that a full
            // field refuses more.
            game.Gm("GetItem water 2");
            Select(game, "water");
            game.Do("hold F 1");
            FarmPlot plot = Plots[0];
            Assert.Equal(plot.MaxStoredWater, plot.CurrentWater);
            Assert.Equal(1, Count("water"));

            game.Do("hold F 1");
            Assert.Equal(1, Count("water"));
        }

        [Fact]
        public void AFertilizedPlantMaturesAndItsHarvestPaysCoinsAndSeedsThroughItsDrops()
        {
            using var game = TestGame.InFarm();
            PlantInstance plant = TillAndPlant(game);
            int fertilizer = Count("fertilizer");
            Select(game, "fertilizer");
            // A single tap of F with fertilizer, then 1.2 seconds, is expected to bring the turnip
            // to maturity.
            game.Do("key F", "wait 1.2");
            Assert.True(plant.IsMature);
            Assert.Equal(fertilizer - 1, Count("fertilizer"));
            int reward = plant.CurrentHarvestCoinReward;
            int coins = PlayerInventory.Coins;
            int seeds = Count("seed.turnip"), dropped = 0;
            // The handler keeps the third argument, the number of seeds dropped, to compare with
            // the hotbar afterwards.
            plant.Harvested += (_, _, seedDrops, _) => dropped = seedDrops;

            // Alpha0 selects the tenth slot before the harvest hold; the two-second wait gives the
            // drops time to be collected, which the last assert checks.
            game.Do("key Alpha0", "hold F 1", "wait 2");
            // Unity's overloaded equality makes a destroyed object compare equal to null, which is
            // how removal is checked here.
            Assert.True(plant == null);
            Assert.Equal(0, Plots[0].PlantCount);
            // The reward is read before harvesting, since the plant is gone afterwards.
            Assert.Equal(coins + reward, PlayerInventory.Coins);
            // The drop table: 1, 2 or 3 seeds.
            Assert.InRange(dropped, 1, 3);
            Assert.Equal(seeds + dropped, Count("seed.turnip"));
            Assert.Empty(Object.FindObjectsOfType<WorldPickup>());
        }

        [Fact]
        public void APlantOnADryFieldLosesVitalityAndDies()
        {
            using var game = TestGame.InFarm();
            PlantInstance plant = TillAndPlant(game);
            int vitality = plant.Vitality;
            game.Gm("day 3");
            // Two frames let the day change take effect before vitality is read.
            game.Do("frames 2");
            Assert.True(plant.IsAlive);
            Assert.True(plant.Vitality < vitality);

            game.Gm("day 11");
            game.Do("wait 1");
            // Either outcome passes: the plant object removed, or still present but no longer
            // alive.
            Assert.True(plant == null || !plant.IsAlive);
            Assert.Equal(0, Assert.Single(Plots).PlantCount);
        }

        /// <summary>
        /// First throws when the scene holds no mature wild plant.
        /// </summary>
        private static WildPlantGatherable NearestMatureWildPlant() => Object.FindObjectsOfType<WildPlantGatherable>().Where(w => w.IsMature)
            .OrderBy(w => Vector3.Distance(w.transform.position, PlayerInventory.transform.position)).First();

        [Fact]
        public void AMatureWildPlantIsGatheredForItsSeeds()
        {
            using var game = TestGame.InFarm();
            WildPlantGatherable wild = NearestMatureWildPlant();
            string seed = wild.Definition.SeedItem.ItemId;
            int seeds = Count(seed);
            WalkTo(game, wild.transform.position, 0.6f);
            game.Do("key Alpha0", "hold F 1.5", "wait 1.5");
            Assert.True(Count(seed) > seeds);
            Assert.True(wild == null);
        }

        [Fact]
        public void DoubleClickedWildPlantStartsAnAutoGatherThatPassesYoungPlantsAndFinishes()
        {
            using var game = TestGame.InFarm();
            WildPlantGatherable wild = NearestMatureWildPlant();
            ItemDefinition seed = wild.Definition.SeedItem;
            // Seeds are counted with TradeTests.Owned before and after, not with the hotbar-only
            // Count.
            int seeds = TradeTests.Owned(seed);
            Vector3 at = Camera.main.WorldToScreenPoint(wild.transform.position);
            // Two identical click commands at the plant's screen point make the double click.
            string click = $"click {(int)at.x} {(int)at.y}";
            var auto = PlayerInventory.GetComponent<CharacterAutoGatherController>();
            // The run goes on to the pond and the trees; with the bag full it stores what it gathered at home.
            game.Do("key Alpha0", click, click);
            // Polls once a second for up to 40 seconds and stops early when the run ends; the
            // assert after it fails if the run never ended.
            for (int second = 0; second < 40 && auto.IsActive; second++) game.Do("wait 1");
            Assert.False(auto.IsActive);
            Assert.True(wild == null);
            Assert.True(TradeTests.Owned(seed) > seeds);
        }

        [Fact]
        public void WoodIsGatheredFromATree()
        {
            using var game = TestGame.InFarm();
            // The nearest tree to the player; First throws if the scene has none.
            HarvestableResource tree = Object.FindObjectsOfType<HarvestableResource>()
                .OrderBy(t => Vector3.Distance(t.transform.position, PlayerInventory.transform.position)).First();
            WalkTo(game, tree.transform.position, 1f);
            // The starting bag is full: slot 10's seeds go home, and the empty slot is the free hand.
            game.Do("down LeftShift", "press Hotbar/Slot10", "up LeftShift", "key Alpha0", "hold F 1", "wait 2");
            Assert.Equal(1, Count("wood"));
            // One harvest leaves the tree with 2 remaining.
            Assert.Equal(2, tree.RemainingHarvests);
        }

        [Fact]
        public void ADropLyingAheadIsPickedUpByF()
        {
            using var game = TestGame.InFarm();
            // Dragging slot 6 out to screen point 1200,400 drops its item into the world; the
            // knife count of 0 afterwards shows that the slot held the grafting knife.
            game.Do("drag Hotbar/Slot6 1200 400");
            WorldPickup drop = Assert.Single(Object.FindObjectsOfType<WorldPickup>());
            Assert.Equal(0, Count("grafting_knife"));
            WalkTo(game, drop.transform.position, 0.5f);
            // An empty hand, then a tap of F, picks the drop up.
            game.Do("key Alpha0", "key F", "wait 1");
            Assert.True(drop == null);
            Assert.Equal(1, Count("grafting_knife"));
        }

        [Fact]
        public void TheEmptyWateringCanIsFilledAtThePond()
        {
            using var game = TestGame.InFarm();
            var can = PlayerInventory.GetComponent<CharacterToolEquipment>();
            // The can is emptied first, so whatever it holds afterwards came from the pond.
            can.SetWater(0f);
            var pond = Object.FindObjectOfType<WaterPond>();
            WalkTo(game, pond.InteractionTransform.position, 1f);
            Select(game, "watering_can");
            int stored = pond.CurrentWater;
            game.Do("hold F 1.5", "wait 1");
            // The hold takes two gathers, a unit each, from the pond into the can.
            Assert.Equal(2f, can.CurrentWater);
            // The pond's store is read just before the hold, so it must fall by exactly the two
            // units the can gained.
            Assert.Equal(stored - 2, pond.CurrentWater);
        }

        [Fact]
        public void ShovelDigsAPondAndADigBesideItWidensIt()
        {
            using var game = TestGame.InFarm();
            StepIn(game);
            Select(game, "shovel");
            game.Do("hold F 1.5");
            WaterPond[] ponds = Object.FindObjectsOfType<WaterPond>();
            // One dig gives two ponds, because the scene already has one; the new pond is told
            // apart by x < 3.
            Assert.Equal(2, ponds.Length);
            Assert.Equal(0, Count("shovel"));
            WaterPond dug = ponds.First(p => p.transform.position.x < 3f);
            Assert.Equal(1, dug.CellCount);

            game.Gm("GetItem shovel");
            // Walks one unit toward -x with 0.1 tolerance, then a short S press turns back to face
            // down, so the second dig lands on the cell beside the first.
            WalkTo(game, PlayerInventory.transform.position - Vector3.right, 0.1f);
            game.Do("hold S 0.05");
            Select(game, "shovel");
            game.Do("hold F 1.5");
            Assert.Equal(2, Object.FindObjectsOfType<WaterPond>().Length);
            // The pond count stays at 2 while the dug pond grows to 2 cells, so the new cell joins
            // the adjacent pond instead of making a third.
            Assert.Equal(2, dug.CellCount);
        }

        [Fact]
        public void ADugPondFilledByRainGivesWater()
        {
            using var game = TestGame.InFarm();
            StepIn(game);
            Select(game, "shovel");
            game.Do("hold F 1.5");
            game.Gm("event rain on");
            // With rain on, two frames pass, then an empty hand holds F at the dug pond to gather
            // from it.
            game.Do("frames 2", "key Alpha0", "hold F 1.5", "wait 2");
            Assert.True(Count("water") > 0);
        }

        [Fact]
        public void FenceIsPlacedOnTheCellAheadAndNotTwice()
        {
            using var game = TestGame.InFarm();
            int fences = Count("fence");
            StepIn(game);
            Select(game, "fence");
            game.Do("hold F 1.5");
            Assert.Single(Placed);
            Assert.Equal(fences - 1, Count("fence"));

            game.Do("hold F 1.5");
            // A second placement on the fenced cell adds no further placed object.
            Assert.Single(Placed);
        }

        [Fact]
        public void ASeedDraggedFromTheHotbarOntoAnEmptyFieldIsPlantedThere()
        {
            using var game = TestGame.InFarm();
            FarmPlot plot = Till(game);
            int seeds = Count("seed.turnip");
            // The drop point is offset 0.3 on x and z from the field's centre, still over the
            // field, and is turned into a screen pixel for the drag.
            Vector3 at = Camera.main.WorldToScreenPoint(plot.transform.position + new Vector3(0.3f, 0f, 0.3f));
            game.Do($"drag Hotbar/Slot8 {(int)at.x} {(int)at.y}", "wait 3");
            Assert.Equal("turnip", plot.GetComponentInChildren<PlantInstance>().Definition.PlantId);
            Assert.Equal(seeds - 1, Count("seed.turnip"));
            // No pickup is left, so the dragged seed was planted rather than dropped on the
            // ground.
            Assert.Empty(Object.FindObjectsOfType<WorldPickup>());
        }
    }
}
