/*
 * Plays short stretches of a run through TestGame.InFarm and checks the clock, world events and
 * weather, night waves, combat, the economy, and how a run settles or restarts. Most tests move
 * time with the GM "time" and "day" commands and real-time waits, or spawn enemies through
 * EnemiesAtNight. They then read singletons such as TimeController, WorldEventSystem, RunDirector
 * and EconomyController. Checks on destroyed enemies and chests use Unity's overloaded equality,
 * where a destroyed object compares equal to null. NewRun finds the player and passes a night by
 * setting the clock just short of dusk and dawn and waiting.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Fenberio.Appearance;
using Fenberio.Combat;
using Fenberio.Core;
using Fenberio.Economy;
using Fenberio.Events;
using Fenberio.Farming;
using Fenberio.Gameplay;
using Fenberio.Inventory;
using UnityEngine;
using Xunit;
using static Fenberio.Tests.FarmingTests;

namespace Fenberio.Tests
{
    public class RunTests
    {
        [Fact]
        public void SpeedTogglesScaleAndStopTheClock()
        {
            using var game = TestGame.InFarm();
            TimeController time = TimeController.Instance;
            // Fast doubles the multiplier, and one real second then moves timeOfDay by about 0.4;
            // the range leaves room for frame steps.
            game.Do("press Speed/Fast");
            Assert.Equal(2f, time.timeSpeedMultiplier);
            float before = time.timeOfDay;
            game.Do("wait 1");
            Assert.InRange(time.timeOfDay - before, 0.35f, 0.45f);

            // Pause freezes timeOfDay and sets Time.timeScale to 0.
            game.Do("press Speed/Pause");
            before = time.timeOfDay;
            game.Do("wait 1");
            Assert.Equal(before, time.timeOfDay);
            Assert.Equal(0f, Time.timeScale);
        }

        [Fact]
        public void TheCalendarsEventsStartWithTheirDay()
        {
            using var game = TestGame.InFarm();
            var planned = new List<WorldEventDefinition>();
            // GetEventsForDay fills the given list with day 5's planned events, and jumping to day
            // 5 must make every one of them active.
            WorldEventSystem.Instance.GetEventsForDay(5, planned);
            Assert.NotEmpty(planned);
            game.Gm("day 5");
            Assert.All(planned, e => Assert.Contains(e, WorldEventSystem.Instance.ActiveEvents));

            // Turning the treasure event on spawns one chest tied to it. The chest holds the
            // event's own content object and is still arriving. Turning the event off ends it and
            // destroys that chest.
            game.Gm("event Treasure on");
            WorldEventDefinition treasure = Assert.Single(WorldEventSystem.Instance.ActiveEvents, e => e.EventId == "treasure");
            TreasureChest chest = Assert.Single(Object.FindObjectsOfType<TreasureChest>(), c => c.ActiveEvent == treasure);
            Assert.Same(treasure.TreasureChestContent, chest.RuntimeContent);
            Assert.True(chest.IsArriving);
            game.Gm("event Treasure off");
            Assert.DoesNotContain(WorldEventSystem.Instance.ActiveEvents, e => e.EventId == "treasure");
            Assert.True(chest == null);
        }

        [Fact]
        public void TheScheduleBringsTheMerchantWithTheSecondDay()
        {
            using var game = TestGame.InFarm();
            Assert.DoesNotContain(WorldEventSystem.Instance.ActiveEvents, e => e.EventId == "merchant");
            // Passing one night advances to day 2, which brings the merchant event and its shop
            // into the scene.
            NewRun.PassNight(game);
            Assert.Equal(2, TimeController.Instance.DayIndex);
            Assert.Contains(WorldEventSystem.Instance.ActiveEvents, e => e.EventId == "merchant");
            Assert.NotNull(Object.FindObjectOfType<Economy.MerchantShop>());
        }

        [Fact]
        public void DroughtAndRainFollowTheirEvents()
        {
            using var game = TestGame.InFarm();
            game.Gm("event Drought on");
            Assert.True(DroughtWeatherController.IsDroughtActive);
            game.Gm("event Drought off");
            Assert.False(DroughtWeatherController.IsDroughtActive);

            game.Gm("event Rain on");
            Assert.True(RainWeatherController.IsRaining);
            game.Gm("event Rain off");
            Assert.False(RainWeatherController.IsRaining);
        }

        [Fact]
        public void NightfallStartsTheDaysWave()
        {
            using var game = TestGame.InFarm();
            // Setting 17.95 and waiting a second crosses dusk, so the clock reports night and the
            // director enters its Night phase. Four more seconds give the wave time to put enemies
            // on the field.
            game.Gm("time 17.95");
            game.Do("wait 1");
            Assert.True(TimeController.Instance.IsNight);
            Assert.Equal(RunPhase.Night, RunDirector.Instance.Phase);
            game.Do("wait 4");
            Assert.NotEmpty(CharacterNightEnemyAI.AllAlive);
        }

        [Fact]
        public void InClickToAttackModeClicksSwingTheWeaponAndTheKillDropsItsCoins()
        {
            using var game = TestGame.InFarm();
            // Escape opens the pause menu, the Automatic attack toggle switches to click attacks,
            // and two more Escapes leave settings and then the menu.
            game.Do("key Escape", "press Main/Settings", "press SettingsPage/AutomaticAttack", "key Escape", "key Escape");
            Select(game, "tennis_racket");
            CharacterInventory player = NewRun.Player;
            int coins = player.Coins;
            // The slime stands one unit behind the player, and after half a second it must still
            // have full health, so in this mode no attack lands on its own.
            CharacterNightEnemyAI slime = EnemiesAtNight(game, "slime 1", player.transform.position + Vector3.back).Single();
            game.Do("wait 0.5");
            Assert.Equal(slime.CharacterHealth.MaxHealth, slime.CharacterHealth.Health);

            Vector3 at = Camera.main.WorldToScreenPoint(slime.transform.position);
            // Up to 12 clicks, half a second apart, go to the slime's screen position, stopping as
            // soon as it is destroyed.
            for (int i = 0; i < 12 && slime != null; i++) game.Do($"click {(int)at.x} {(int)at.y}", "wait 0.5");
            Assert.True(slime == null);
            game.Do("wait 0.5");
            EnemyDefinition definition = Resources.Load<EnemyDefinition>("Enemies/Slime");
            // The coin gain is read after a further half second and must lie between the Slime
            // definition's minimum and maximum drop.
            Assert.InRange(player.Coins - coins, definition.MinimumDropCoins, definition.MaximumDropCoins);
        }

        [Fact]
        public void TheAutoAttackTakesUpTheWeaponAndStrikesAnEnemyInItsReach()
        {
            using var game = TestGame.InFarm();
            CharacterInventory player = NewRun.Player;
            // With the default attack mode the hoe is held at first. Within 3.5 s the racket is
            // taken up and the adjacent slime is killed.
            Assert.Equal("hoe", player.SelectedStack.Item.ItemId);
            CharacterNightEnemyAI slime = EnemiesAtNight(game, "slime 1", player.transform.position + Vector3.back).Single();
            game.Do("wait 3.5");
            Assert.Equal("tennis_racket", player.SelectedStack.Item.ItemId);
            Assert.True(slime == null);
        }

        [Fact]
        public void AThornPeasAbilityKillsAnEnemyAtNight()
        {
            using var game = TestGame.InFarm();
            Till(game);
            game.Gm("PlantAll thorn_pea");
            // Out of the racket's reach, so the kill is the pea's alone.
            game.Do("hold A 0.6");
            PlantInstance pea = Object.FindObjectOfType<PlantInstance>();
            // The slime is set 0.6 along x and 0.3 back from the pea. After 4.5 s the statistics
            // show 6 damage from thorn_pea and one defeated enemy.
            CharacterNightEnemyAI slime = EnemiesAtNight(game, "slime 1", pea.transform.position + new Vector3(0.6f, 0f, -0.3f)).Single();
            game.Do("wait 4.5");
            Assert.True(slime == null);
            RunStatisticsSnapshot statistics = RunStatistics.Instance.Capture(1);
            Assert.Equal(6f, statistics.GetPlantDamage("thorn_pea"));
            Assert.Equal(1, statistics.EnemiesDefeated);
        }

        [Fact]
        public void AKilledPlayerIsASpiritThroughTheCountdownAndRespawnsWithFullHealth()
        {
            using var game = TestGame.InFarm();
            var respawn = NewRun.Player.GetComponent<CharacterRespawn>();
            // Five brutes beside the player kill it within three seconds and the countdown reads
            // 2. 2.5 s later the player is alive at full health and the countdown is gone.
            EnemiesAtNight(game, "brute 5", respawn.transform.position + Vector3.back);
            game.Do("wait 3");
            Assert.True(respawn.IsSpirit);
            Assert.Equal("2", GameHostFind("Respawn/Countdown").GetComponent<TMPro.TMP_Text>().text);

            game.Do("wait 2.5");
            Assert.True(respawn.IsAlive);
            Assert.Equal(respawn.MaxHealth, respawn.Health);
            Assert.Null(GameHostFind("Respawn/Countdown"));
        }

        [Fact]
        public void TheBrutesHeavyStrikeLandsWithItsDamageMultiplier()
        {
            using var game = TestGame.InFarm();
            var health = NewRun.Player.GetComponent<CharacterHealth>();
            game.Gm("SpawnEnemy brute 1");
            // Single requires the brute to be the only enemy alive.
            CharacterNightEnemyAI brute = CharacterNightEnemyAI.AllAlive.Single();
            brute.transform.position = NewRun.Player.transform.position + Vector3.back;
            var pattern = brute.GetComponent<CharacterEnemyAttackPattern>();
            // The player's racket turns the brute on the player at once: one strike in 2 s.
            game.Do("wait 2");
            // Worked value: the expected health is MaxHealth minus Attack.Damage times
            // DamageMultiplier, one heavy strike and nothing else.
            Assert.Equal(health.MaxHealth - pattern.Attack.Damage * pattern.DamageMultiplier, health.Health);
        }

        [Fact]
        public void PrepayingFromTheHudNeedsTheCoins()
        {
            using var game = TestGame.InFarm();
            EconomyController economy = EconomyController.Instance;
            int debt = economy.GetOutstandingDebt();
            // With 3 coins the prepay is refused and coins and debt stay as they were. With 12 it
            // takes 5, leaving 7 coins and the debt 5 lower.
            game.Gm("coins 3");
            game.Do("press Debt/Prepay");
            Assert.Equal(3, NewRun.Player.Coins);
            Assert.Equal(debt, economy.GetOutstandingDebt());

            game.Gm("coins 12");
            game.Do("press Debt/Prepay");
            Assert.Equal(7, NewRun.Player.Coins);
            Assert.Equal(debt - 5, economy.GetOutstandingDebt());
        }

        [Fact]
        public void DawnPaysTheNightRewardAndALoanItCannotCollectEndsTheRunInFailure()
        {
            using var game = TestGame.InFarm();
            // Day 3 starts with no coins, and dawn pays a night reward of 3. That cannot cover the
            // 5 due, so the run settles as LoanDefault and the screen states both sums.
            game.Gm("day 3", "coins 0");
            NewRun.PassNight(game);
            Assert.Equal(3, EconomyController.Instance.LastNightReward);
            Assert.False(EconomyController.Instance.LastLoanPaid);
            Assert.Equal(RunSettlementType.LoanDefault, RunDirector.Instance.LastSettlement.Type);
            game.Do("wait 1");
            Assert.Contains("第 3 天需偿还 5 金币，结算时仅有 3 金币", game.Screen());
        }

        [Fact]
        public void SurvivingTheLastNightSettlesAVictory()
        {
            using var game = TestGame.InFarm();
            // With 20 coins the dawn after day 5 settles a victory, and the settlement writes
            // local_leaderboard.json into the game's data directory.
            game.Gm("day 5", "coins 20");
            NewRun.PassNight(game);
            Assert.Equal(RunSettlementType.Victory, RunDirector.Instance.LastSettlement.Type);
            game.Do("wait 2");
            Assert.Contains("你完成了第 5 天", game.Screen());
            Assert.True(File.Exists(Path.Combine(game.DataDir, "local_leaderboard.json")));

            // Continuing endless switches the director to endless mode and removes the result
            // panel.
            game.Do("press RunResult/Panel/ContinueEndless", "wait 1");
            Assert.True(RunDirector.Instance.IsEndless);
            Assert.Null(GameHostFind("RunResult/Panel"));
        }

        [Fact]
        public void RestartOnTheRunResultStartsAFreshRun()
        {
            using var game = TestGame.InFarm();
            // A settled run stops time. Restart reloads MainScene at day 1, with the panel gone
            // and timeScale back to 1.
            game.Gm("day 3", "run settle victory");
            Assert.Equal(0f, Time.timeScale);
            game.Do("press RunResult/Panel/Restart", "wait 3");
            Assert.Equal("MainScene", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
            Assert.Equal(1, TimeController.Instance.DayIndex);
            Assert.Null(GameHostFind("RunResult/Panel"));
            Assert.Equal(1f, Time.timeScale);
        }

        [Fact]
        public void ADestroyedHomeFailsTheRunAndReturnsToTitle()
        {
            using var game = TestGame.InFarm();
            // Night falls with the day's wave, and the GM console sends ten more enemies at the home.
            game.Gm("time 19", "spawn 10");
            // Thirty seconds are given for the attack on the home before the settlement type is
            // checked and the return to the title scene is pressed.
            game.Do("wait 30");
            Assert.Equal(RunSettlementType.HomeDestroyed, RunDirector.Instance.LastSettlement.Type);
            game.Do("press ReturnToTitle", "wait 3");
            Assert.Equal("Title", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
        }

        private static GameObject GameHostFind(string path) => Fenberio.Host.GameHost.Find(path);

        /// <summary>Night falls and the enemies the GM console spawns stand at the point.</summary>
        private static CharacterNightEnemyAI[] EnemiesAtNight(TestGame game, string enemies, Vector3 at)
        {
            game.Gm("time 19", "SpawnEnemy " + enemies);
            // AllAlive is copied first, and every enemy alive at that point, not only those just
            // spawned, is moved to the same spot.
            CharacterNightEnemyAI[] spawned = CharacterNightEnemyAI.AllAlive.ToArray();
            foreach (CharacterNightEnemyAI enemy in spawned) enemy.transform.position = at;
            return spawned;
        }

        [Fact]
        public void AFencedInEnemyBreaksAFenceOfItsPen()
        {
            using var game = TestGame.InFarm();
            game.Gm("GetItem fence 1");
            // The fence is selected from the hotbar before the moves and placements below.
            Select(game, "fence");
            // A fence on each side of the player's cell, those east and west turned across; then over
            // the south one and out of an enemy's sight.
            game.Do("hold S 0.05", "hold F 1.5", "hold W 0.05", "hold F 1.5", "key R");
            game.Do("hold A 0.05", "hold F 1.5", "hold D 0.05", "hold F 1.5", "key Alpha0", "hold S 2.5");
            // Four fences stand before night falls.
            Assert.Equal(4, Placed.Length);

            // A slime is put at (0, 0, -2) inside the pen, and after 15 s exactly one of the four
            // fences is gone.
            EnemiesAtNight(game, "slime 1", new Vector3(0f, 0f, -2f));
            // Ten blows at a second apart; the next fence would take as long again.
            game.Do("wait 15");
            Assert.Equal(3, Placed.Length);
        }
    }

    internal static class NewRun
    {
        /// <summary>
        /// Takes the first CharacterInventory in the scene as the player's.
        /// </summary>
        public static CharacterInventory Player => Object.FindObjectOfType<CharacterInventory>();

        /// <summary>Runs a night from dusk to dawn through the clock.</summary>
        public static void PassNight(TestGame game)
        {
            // Each jump lands just short of dusk and of dawn, so the half-second wait lets the
            // clock itself cross the boundary.
            game.Gm("time 17.95");
            game.Do("wait 0.5");
            game.Gm("time 5.95");
            game.Do("wait 0.5");
        }
    }
}
