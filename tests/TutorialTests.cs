using Fenberio.Appearance;
using Fenberio.Gameplay;
using Fenberio.Host;
using Fenberio.Inventory;
using Fenberio.Tutorials;
using UnityEngine;
using Xunit;

namespace Fenberio.Tests
{
    public class TutorialTests
    {
        [Fact]
        public void StartedTutorialStepsCanBeSkippedAndRestarted()
        {
            using var game = StartRun();
            var director = Object.FindObjectOfType<TutorialDirector>();
            game.Do("press StartTutorial", "wait 1");
            Assert.Equal("HomeIntroduction", director.ActiveStepName);
            Assert.True(TutorialSecondaryInteractionGate.IsTutorialActive);
            Assert.False(GameplayActionGate.Allows(GameplayAction.Combat));

            Gm(game, "tutorial skipstep");
            Assert.Equal("TreasureChest", director.ActiveStepName);
            Gm(game, "tutorial skipall");
            Assert.False(director.IsRunning);
            Assert.True(TutorialProgressService.IsCompleted(director.TutorialId));
            Assert.True(GameplayActionGate.Allows(GameplayAction.Combat));

            Gm(game, "tutorial restart");
            Assert.False(TutorialProgressService.IsCompleted(director.TutorialId));
            Assert.NotNull(GameHost.Find("StartTutorial"));
        }

        [Fact]
        public void TutorialSkippedAtThePromptIsCompletedWithItsChestRewards()
        {
            using var game = StartRun();
            Assert.Equal(0, Object.FindObjectOfType<CharacterInventory>().Coins);
            game.Do("press SkipTutorial", "wait 1");
            Assert.False(Object.FindObjectOfType<TutorialDirector>().IsRunning);
            Assert.True(TutorialProgressService.IsCompleted("first_home_introduction"));
            Assert.True(Object.FindObjectOfType<CharacterInventory>().Coins > 0);
            Assert.True(GameplayActionGate.Allows(GameplayAction.All));
        }

        private static TestGame StartRun()
        {
            var game = new TestGame("MainScene");
            CharacterAppearanceSelection.Confirm("gardener", string.Empty, string.Empty);
            GameplayInputGate.EnterGameplay();
            game.Do("wait 0.5");
            return game;
        }

        private static void Gm(TestGame game, string command) =>
            game.Do("key BackQuote", "type " + command, "key Return", "key BackQuote", "wait 1");
    }
}
