/*
 * Drives the first-home tutorial through the host's commands and the GM console, and checks the
 * director's active step, its completion record, and the gameplay gates it holds. Every test
 * starts with the tutorial prompt still up (skipTutorial: false) and the gardener appearance. The
 * tests cover skipping and restarting steps, the chest step and its 5-coin reward, click-to-walk
 * during the tutorial, skipping at the prompt, and the first night's equip-and-defend step.
 */
using System.Linq;
using Fenberio.Appearance;
using Fenberio.Combat;
using Fenberio.Gameplay;
using Fenberio.Host;
using Fenberio.Inventory;
using Fenberio.Tutorials;
using TMPro;
using UnityEngine;
using Xunit;

namespace Fenberio.Tests
{
    public class TutorialTests
    {
        [Fact]
        public void StartedTutorialStepsCanBeSkippedAndRestarted()
        {
            using var game = TestGame.InFarm("gardener", skipTutorial: false);
            var director = Object.FindObjectOfType<TutorialDirector>();
            game.Do("press StartTutorial", "wait 1");
            Assert.Equal("HomeIntroduction", director.ActiveStepName);
            Assert.True(TutorialSecondaryInteractionGate.IsTutorialActive);
            // While the tutorial runs, combat stays blocked by the action gate.
            Assert.False(GameplayActionGate.Allows(GameplayAction.Combat));

            // One skipped step moves from HomeIntroduction straight to TreasureChest.
            game.Gm("tutorial skipstep").Do("wait 1");
            Assert.Equal("TreasureChest", director.ActiveStepName);
            game.Gm("tutorial skipall").Do("wait 1");
            Assert.False(director.IsRunning);
            Assert.True(TutorialProgressService.IsCompleted(director.TutorialId));
            // Skipping everything records the tutorial as completed and lifts the combat block.
            Assert.True(GameplayActionGate.Allows(GameplayAction.Combat));

            game.Gm("tutorial restart").Do("wait 1");
            Assert.False(TutorialProgressService.IsCompleted(director.TutorialId));
            // A restart clears the completion record and brings the start prompt back.
            Assert.NotNull(GameHost.Find("StartTutorial"));
        }

        [Fact]
        public void ChestStepWaitsUntilThePlayerOpensTheStarterChest()
        {
            using var game = TestGame.InFarm("gardener", skipTutorial: false);
            var director = Object.FindObjectOfType<TutorialDirector>();
            // The click at 200,300 and the waits carry the first step on until the chest step is
            // active, as the next assertion checks.
            game.Do("press StartTutorial", "wait 2", "click 200 300", "wait 5");
            Assert.Equal("TreasureChest", director.ActiveStepName);
            // The HUD's objective text must be exactly this string.
            Assert.Equal("打开宝箱", GameHost.Find("TutorialHud/Visual/Objective").GetComponent<TMP_Text>().text);
            Assert.Equal(0, NewRun.Player.Coins);

            // Beside the chest with an empty hand, F opens it.
            game.Do("hold A 1.2", "hold W 0.3", "key Alpha0", "key F", "wait 5");
            // Opening the starter chest pays 5 coins, and the director then moves on to PlantSeed.
            Assert.Equal(5, NewRun.Player.Coins);
            Assert.Equal("PlantSeed", director.ActiveStepName);
        }

        [Fact]
        public void AClickOnTheGroundAtTheScreensCentreWalksThePlayerThereDuringTheTutorial()
        {
            using var game = TestGame.InFarm("gardener", skipTutorial: false);
            game.Do("press StartTutorial", "wait 2", "click 200 300", "wait 5", "key Alpha0");
            // The ground point under the screen centre: a ray from the camera through (960, 540),
            // cut by the y = 0 plane.
            Ray ray = Camera.main.ScreenPointToRay(new Vector3(960f, 540f, 0f));
            new Plane(Vector3.up, Vector3.zero).Raycast(ray, out float distance);
            game.Do("click 960 540", "wait 1.5");
            Assert.Equal("TreasureChest", Object.FindObjectOfType<TutorialDirector>().ActiveStepName);
            // The player has walked to that point, to within 0.15 units.
            Assert.InRange(Vector3.Distance(ray.GetPoint(distance), NewRun.Player.transform.position), 0f, 0.15f);
        }

        [Fact]
        public void TutorialSkippedAtThePromptIsCompletedWithItsChestRewards()
        {
            using var game = TestGame.InFarm("gardener", skipTutorial: false);
            Assert.Equal(0, Object.FindObjectOfType<CharacterInventory>().Coins);
            // Skipping at the prompt still pays the starter chest's 5 coins and lifts every gate.
            game.Do("press SkipTutorial", "wait 1");
            Assert.False(Object.FindObjectOfType<TutorialDirector>().IsRunning);
            Assert.True(TutorialProgressService.IsCompleted("first_home_introduction"));
            Assert.Equal(5, Object.FindObjectOfType<CharacterInventory>().Coins);
            Assert.True(GameplayActionGate.Allows(GameplayAction.All));
        }

        [Fact]
        public void OnTheFirstNightThePageAsksForTheRacketAndItsAutoAttackKillsASlime()
        {
            using var game = TestGame.InFarm("gardener", skipTutorial: false);
            var director = Object.FindObjectOfType<TutorialDirector>();
            game.Do("press StartTutorial", "wait 1");
            // Five skipped steps after HomeIntroduction reach FirstNightDefense.
            for (int i = 0; i < 5; i++) game.Gm("tutorial skipstep");
            Assert.Equal("FirstNightDefense", director.ActiveStepName);
            // The clock is set to 17.95 so that the six-second wait carries the game into the
            // night this step waits for.
            game.Gm("time 17.95");
            game.Do("wait 6", "click 200 300", "wait 2");
            TMP_Text objective = GameHost.Find("TutorialHud/Visual/Objective").GetComponent<TMP_Text>();
            Assert.Equal("点击背包快捷栏中高亮的武器格子完成装备", objective.text);

            // Slot 7 holds the racket, as the next assertion confirms.
            game.Do("press Hotbar/Slot7", "wait 2");
            Assert.Equal("tennis_racket", NewRun.Player.SelectedStack.Item.ItemId);
            Assert.Equal("第一晚由猫猫保护植物", GameHost.Find("TutorialHud/Visual/Title").GetComponent<TMP_Text>().text);
            game.Do("click 200 300", "wait 1");
            CharacterNightEnemyAI slime = CharacterNightEnemyAI.AllAlive.First();
            // The slime is moved one unit behind the player (Vector3.back), within reach of the
            // racket's auto-attack.
            slime.transform.position = NewRun.Player.transform.position + Vector3.back;
            game.Do("wait 3.5");
            // Unity's overloaded == reports a destroyed object as null, so this checks that the
            // slime was killed.
            Assert.True(slime == null);
        }
    }
}
