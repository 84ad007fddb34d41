using System.Collections.Generic;
using System.IO;
using System.Linq;
using Fenberio.Appearance;
using Fenberio.Combat;
using Fenberio.Core;
using Fenberio.Economy;
using Fenberio.Events;
using Fenberio.Gameplay;
using Fenberio.Inventory;
using Fenberio.World;
using UnityEngine;
using Xunit;

namespace Fenberio.Tests
{
    public class RunTests
    {
        [Fact]
        public void SpeedTogglesScaleAndStopTheClock()
        {
            using var game = TestGame.InFarm();
            TimeController time = TimeController.Instance;
            game.Do("press Speed/Fast");
            Assert.Equal(2f, time.timeSpeedMultiplier);
            float before = time.timeOfDay;
            game.Do("wait 1");
            Assert.InRange(time.timeOfDay - before, 0.35f, 0.45f);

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
            WorldEventSystem.Instance.GetEventsForDay(5, planned);
            Assert.NotEmpty(planned);
            game.Gm("day 5");
            Assert.All(planned, e => Assert.Contains(e, WorldEventSystem.Instance.ActiveEvents));

            game.Gm("event Treasure on");
            Assert.Contains(WorldEventSystem.Instance.ActiveEvents, e => e.EventId == "treasure");
            Assert.Contains(Object.FindObjectsOfType<TreasureChest>(), c => c.name.Contains("Clone"));
            game.Gm("event Treasure off");
            Assert.DoesNotContain(WorldEventSystem.Instance.ActiveEvents, e => e.EventId == "treasure");
        }

        [Fact]
        public void TheScheduleBringsTheMerchantWithTheSecondDay()
        {
            using var game = TestGame.InFarm();
            Assert.DoesNotContain(WorldEventSystem.Instance.ActiveEvents, e => e.EventId == "merchant");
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

            var pond = Object.FindObjectOfType<WaterPond>();
            pond.GetComponent<WaterContainer>().SetWater(0);
            game.Gm("event Rain on");
            Assert.True(RainWeatherController.IsRaining);
            Assert.True(pond.IsFull);
            game.Gm("event Rain off");
            Assert.False(RainWeatherController.IsRaining);
        }

        [Fact]
        public void NightfallStartsTheDaysWave()
        {
            using var game = TestGame.InFarm();
            game.Gm("time 17.95");
            game.Do("wait 1");
            Assert.True(TimeController.Instance.IsNight);
            Assert.Equal(RunPhase.Night, RunDirector.Instance.Phase);
            game.Do("wait 4");
            Assert.NotEmpty(CharacterNightEnemyAI.AllAlive);
        }

        [Fact]
        public void PlayerAttacksKillAnEnemyThatDropsLoot()
        {
            using var game = TestGame.InFarm();
            CharacterInventory player = NewRun.Player;
            game.Gm("SpawnEnemy slime 1");
            CharacterNightEnemyAI enemy = CharacterNightEnemyAI.AllAlive.Single();
            enemy.transform.position = player.transform.position + Vector3.back;
            int coins = player.Coins;
            for (int i = 0; i < 12 && enemy != null && enemy.IsAlive; i++) game.Do("key Space", "wait 0.6");
            Assert.True(enemy == null || !enemy.IsAlive);
            game.Do("wait 2");
            Assert.True(Object.FindObjectsOfType<WorldPickup>().Length > 0 || player.Coins > coins);
        }

        [Fact]
        public void TheBrutesHeavyStrikeLandsWithItsDamageMultiplier()
        {
            using var game = TestGame.InFarm();
            var health = NewRun.Player.GetComponent<CharacterHealth>();
            game.Gm("SpawnEnemy brute 1");
            CharacterNightEnemyAI brute = CharacterNightEnemyAI.AllAlive.Single();
            brute.transform.position = NewRun.Player.transform.position + Vector3.back;
            var pattern = brute.GetComponent<CharacterEnemyAttackPattern>();
            game.Do("wait 4");
            Assert.Equal(health.MaxHealth - pattern.Attack.Damage * pattern.DamageMultiplier, health.Health);
        }

        [Fact]
        public void DawnPaysTheNightRewardAndCollectsTheLoan()
        {
            using var game = TestGame.InFarm();
            PassNight(game, day: 3, coins: 10);
            Assert.Equal(4, TimeController.Instance.DayIndex);
            Assert.Equal(3, EconomyController.Instance.LastNightReward);
            Assert.True(EconomyController.Instance.LastLoanPaid);
            Assert.Equal(10 + 3 - 5, NewRun.Player.Coins);
            Assert.Equal(RunPhase.Day, RunDirector.Instance.Phase);
        }

        [Fact]
        public void PrepayingFromTheHudNeedsTheCoins()
        {
            using var game = TestGame.InFarm();
            EconomyController economy = EconomyController.Instance;
            int debt = economy.GetOutstandingDebt();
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
        public void LoanDefaultEndsTheRunInFailure()
        {
            using var game = TestGame.InFarm();
            PassNight(game, day: 3, coins: 0);
            Assert.False(EconomyController.Instance.LastLoanPaid);
            Assert.Equal(RunSettlementType.LoanDefault, RunDirector.Instance.LastSettlement.Type);
            game.Do("wait 1");
            Assert.Contains("第 3 天需偿还 5 金币，结算时仅有 3 金币", game.Screen());
        }

        [Fact]
        public void SurvivingTheLastNightSettlesAVictory()
        {
            using var game = TestGame.InFarm();
            PassNight(game, day: 5, coins: 20);
            Assert.Equal(RunSettlementType.Victory, RunDirector.Instance.LastSettlement.Type);
            game.Do("wait 2");
            Assert.Contains("你完成了第 5 天", game.Screen());
            Assert.True(File.Exists(Path.Combine(game.DataDir, "local_leaderboard.json")));

            game.Do("press RunResult/Panel/ContinueEndless", "wait 1");
            Assert.True(RunDirector.Instance.IsEndless);
            Assert.Null(GameHostFind("RunResult/Panel"));
        }

        [Fact]
        public void ADestroyedHomeFailsTheRunAndReturnsToTitle()
        {
            using var game = TestGame.InFarm();
            var home = GameHostFind("World/Home").GetComponent<CharacterHealth>();
            home.TakeDamage(home.MaxHealth + 1f, null);
            game.Do("wait 1");
            Assert.Equal(RunSettlementType.HomeDestroyed, RunDirector.Instance.LastSettlement.Type);
            game.Do("press ReturnToTitle", "wait 3");
            Assert.Equal("Title", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
        }

        private static GameObject GameHostFind(string path) => Fenberio.Host.GameHost.Find(path);

        /// <summary>Sets the calendar day and runs its night from dusk to dawn through the clock.</summary>
        private static void PassNight(TestGame game, int day, int coins)
        {
            game.Gm("day " + day);
            game.Gm("time 17.95");
            game.Do("wait 0.5");
            game.Gm("coins " + coins);
            game.Gm("time 5.95");
            game.Do("wait 0.5");
        }
    }

    internal static class NewRun
    {
        public static CharacterInventory Player => Object.FindObjectOfType<CharacterInventory>();

        /// <summary>Runs a night from dusk to dawn through the clock.</summary>
        public static void PassNight(TestGame game)
        {
            game.Gm("time 17.95");
            game.Do("wait 0.5");
            game.Gm("time 5.95");
            game.Do("wait 0.5");
        }
    }
}
