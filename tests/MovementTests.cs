/*
 * Checks movement and related systems through player keys and clicks. This covers WASD walking,
 * click-to-walk, fence vaulting by hand and during automatic watering, and timed interactions
 * cancelled by walking away. It also covers hotbar number keys and the placement preview mode they
 * set. The last two tests call the planar collision resolver and the cost map directly, with no
 * input. Most tests use WalkTo, Select and Till from FarmingTests and read the player through its
 * CharacterInventory transform.
 */
using Fenberio.Exploration;
using Fenberio.Farming;
using UnityEngine;
using Xunit;
using static Fenberio.Tests.FarmingTests;

namespace Fenberio.Tests
{
    /// <summary>Walking, pathfinding, interacting and the hotbar, by the keys the player uses.</summary>
    public class MovementTests
    {
        private static Transform Player => PlayerInventory.transform;

        [Fact]
        public void WasdKeysWalkThePlayer()
        {
            using var game = TestGame.InFarm();
            game.Do("hold D 1");
            // From the start at z -2, one second of D moves the player 2 to 3.5 units east without
            // drifting off z.
            Assert.InRange(Player.position.x, 2f, 3.5f);
            Assert.Equal(-2f, Player.position.z, 2);

            game.Do("hold W 0.5");
            // Half a second of W moves z from -2 into the range -1.4 to -0.4.
            Assert.InRange(Player.position.z, -1.4f, -0.4f);
        }

        [Fact]
        public void AClickOnTheGroundWalksThePlayerThere()
        {
            using var game = TestGame.InFarm();
            var target = new Vector3(3f, 0f, -4f);
            Vector3 at = Camera.main.WorldToScreenPoint(target);
            // Alpha0 first empties the hand, so the click is taken as a walk order; the world
            // target is turned into screen coordinates through the main camera.
            game.Do("key Alpha0", $"click {(int)at.x} {(int)at.y}", "wait 1.5");
            // The player must stop within 0.15 of the clicked point.
            Assert.InRange(Vector3.Distance(target, Player.position), 0f, 0.15f);
        }

        [Fact]
        public void AutomaticWateringVaultsOverAFenceToTheDryField()
        {
            using var game = TestGame.InFarm();
            // The field at [2,-2], the fence across the way at [-1,-2] and the player west of it, inside the blank area around the home.
            WalkTo(game, new Vector3(1.1f, 0f, -2f), 0.2f);
            // A short D press after arriving turns the player east, so the hoe and seed act on
            // [2,-2].
            game.Do("hold D 0.05");
            Select(game, "hoe");
            game.Do("hold F 1");
            Select(game, "seed.turnip");
            game.Do("hold F 1.5");
            // Exactly one water unit, which the field takes in full.
            game.Gm("GetItem water 1");
            WalkTo(game, new Vector3(-1.9f, 0f, -2f), 0.2f);
            game.Do("hold D 0.05");
            Select(game, "fence");
            // R is pressed before the fence goes down; the assert below checks that it landed at
            // [-1,-2], between the player and the field.
            game.Do("key R", "hold F 1.5");
            FarmPlot plot = Object.FindObjectOfType<FarmPlot>();
            Vector3 fence = Object.FindObjectOfType<Fenberio.World.PlaceableWorldObject>().transform.position;
            Assert.Equal(new Vector3(-1f, 0f, -2f), new Vector3(fence.x, 0f, fence.z));

            game.Do("key Tab");
            Assert.True(AutomaticWateringMode.IsAutomatic);
            var vault = Player.GetComponent<CharacterFenceVault>();
            bool vaulted = false;
            // Runs 90 single frames and ORs in the vault state on each, so a brief vault is not
            // missed by a single check at the end.
            for (int i = 0; i < 90; i++)
            {
                game.Do("frames 1");
                vaulted |= vault.IsVaulting;
            }

            Assert.Equal(plot.MaxStoredWater, plot.CurrentWater);
            // The water item is used up, so it reached the field across the fence.
            Assert.Equal(0, Count("water"));
            Assert.True(vaulted);
        }

        [Fact]
        public void WalkingIntoAFenceVaultsOverItButAlongItTheFenceBlocks()
        {
            using var game = TestGame.InFarm();
            game.Do("hold S 0.05");
            Select(game, "fence");
            // A short S press faces down for the placement, then Alpha0 empties the hand.
            game.Do("hold F 1.5", "key Alpha0");
            Vector3 fence = Object.FindObjectOfType<Fenberio.World.PlaceableWorldObject>().transform.position;

            // Along its length the fixed-distance landing would still be on it: no vault.
            WalkTo(game, fence + new Vector3(-1.5f, 0f, 0f), 0.1f);
            game.Do("hold D 1");
            // Pressing D along the fence's row from 1.5 west, the player must stop between 1 and
            // 0.5 units short of the fence's centre.
            Assert.InRange(Player.position.x, fence.x - 1f, fence.x - 0.5f);

            // With a body to squash, the vault pauses at takeoff and landing.
            WalkTo(game, fence + new Vector3(0f, 0f, 0.9f), 0.1f);
            game.Do("hold S 1.5");
            // From 0.9 north, 1.5 s of S must carry the player more than 0.5 past the fence's z.
            Assert.True(Player.position.z < fence.z - 0.5f, "did not get over the fence");
        }

        [Fact]
        public void FStartsTheTimedInteractionAheadAndWalkingAwayCancelsIt()
        {
            using var game = TestGame.InFarm();
            FarmPlot plot = Till(game);
            Select(game, "seed.turnip");
            var interaction = Player.GetComponent<CharacterInteraction>();

            game.Do("key F");
            Assert.True(interaction.IsInteracting);
            Assert.Same(plot, interaction.ActiveInteractable);
            // Walking east for a second, 0.3 s into the interaction, must cancel it with nothing
            // planted.
            game.Do("wait 0.3", "hold D 1");
            Assert.False(interaction.IsInteracting);
            Assert.Equal(0, plot.PlantCount);

            // Walking back west for a second returns to the field, and the 1.5 s wait lets the
            // planting finish.
            game.Do("hold A 1", "key F", "wait 1.5");
            Assert.Equal(1, plot.PlantCount);
        }

        [Fact]
        public void NumberKeysSelectHotbarSlotsAndThePlacementModeFollows()
        {
            using var game = TestGame.InFarm();
            var preview = Player.GetComponent<CharacterPlacementPreview>();

            game.Do("key Alpha3");
            // Alpha3 selects index 2: number keys are one-based, while slot indices are
            // zero-based.
            Assert.Equal(2, PlayerInventory.SelectedSlot);
            Assert.Equal("shovel", PlayerInventory.SelectedStack.Item.ItemId);
            Assert.True(GameObject.Find("Slot3").GetComponent<UnityEngine.UI.Toggle>().isOn);
            // The shovel in slot 3 puts the preview into pond mode.
            Assert.Equal(CharacterPlacementPreview.PlacementMode.Pond, preview.Mode);

            game.Do("key Alpha1");
            Assert.Equal(CharacterPlacementPreview.PlacementMode.Tilling, preview.Mode);

            game.Do("key Alpha7");
            Assert.Equal("tennis_racket", PlayerInventory.SelectedStack.Item.ItemId);
            // The racket in slot 7 sets no placement mode.
            Assert.Equal(CharacterPlacementPreview.PlacementMode.None, preview.Mode);
        }

        [Fact]
        public void OverlappingBodiesArePushedApartWhateverTheirOrderAndSize()
        {
            using var game = new TestGame("MainScene");
            var wall = new GameObject("Wall").AddComponent<PlanarCollisionBody>();
            wall.ConfigureCircle(PlanarCollisionMobility.Static, null, Vector2.zero, 0.5f, 10f);
            var slime = new GameObject("Slime").AddComponent<PlanarCollisionBody>();
            slime.transform.position = new Vector3(0.4f, 0f, 0f);
            slime.ConfigureCircle(PlanarCollisionMobility.Movable, null, Vector2.zero, 0.5f, 10f);
            PlanarCollisionBody.ResolveAllImmediately();
            // The movable slime, 0.4 from the static wall's centre, is pushed out until the
            // circles just touch at 0.5 + 0.5 = 1, and the wall stays where it is.
            Assert.InRange(slime.transform.position.x, 0.99f, 1.01f);

            // A box wider than a cell still reaches a body whose origin is over a unit away.
            wall.ConfigureBox(PlanarCollisionMobility.Static, null, Vector2.zero, new Vector2(3f, 3f), 10f);
            slime.transform.position = new Vector3(1.3f, 0f, 0f);
            slime.ConfigureCircle(PlanarCollisionMobility.Movable, null, Vector2.zero, 0.3f, 10f);
            PlanarCollisionBody.ResolveAllImmediately();
            // The 3 by 3 box has a half-width of 1.5, so the slime of radius 0.3 ends at 1.5 + 0.3
            // = 1.8.
            Assert.InRange(slime.transform.position.x, 1.79f, 1.81f);
        }

        [Fact]
        public void TheCostMapReachesEveryCellAtItsCheapestCost()
        {
            var map = new PhaseTwoCostMap(-40, -40, 40, 40, 1f);
            map.BeginCompute(Vector2.zero, null, 0f, 1f);
            // Loops until ComputeStep returns true, running the whole computation synchronously.
            while (!map.ComputeStep()) { }
            // Orthogonal steps cost 1 and diagonal steps 2, so a cell costs its Manhattan distance.
            Assert.Equal(80, map.GetCost(40, 40));
            // From the origin, 17 + 40 = 57.
            Assert.Equal(57, map.GetCost(-17, 40));
        }
    }
}
