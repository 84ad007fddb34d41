/*
 * Exercises the title, loading, introduction and character-selection flow end to end through a
 * TestGame that scripts input as text commands such as "press", "wait", "drag", "type" and
 * "click". The tests also read shared state from static services like RunSaveService,
 * CharacterAppearanceSelection and GameplayInputGate. Save files are written directly to
 * RunSaveService.StoragePath, and the title scene is reloaded so it rereads them.
 */
using System.IO;
using Fenberio.Appearance;
using Fenberio.Gameplay;
using Fenberio.Host;
using Fenberio.UI;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Fenberio.Tests
{
    public class TitleTests
    {
        [Fact]
        public void ContinueIsOfferedOnlyForAReadableSaveAndResumesIt()
        {
            using var game = new TestGame();
            // A fresh game with no save written by this test must not show Continue.
            Assert.Null(GameHost.Find("MainPage/Continue"));

            // A save with version 99 counts as unreadable, so after the reload Continue stays
            // hidden.
            WriteSave(new RunSaveData { version = 99, dayIndex = 3 });
            ReloadTitle(game);
            Assert.Null(GameHost.Find("MainPage/Continue"));

            // The padded name is expected to come back trimmed in the status line, together with
            // the day index.
            WriteSave(new RunSaveData { dayIndex = 3, playerName = "  阿花  ", skinId = "gardener" });
            ReloadTitle(game);
            Assert.Equal("阿花 · 第 3 天", GameHost.Find("MainPage/ContinueStatus").GetComponent<TMP_Text>().text);

            // Pressing Continue stages the save as PendingRestore and applies its skin straight
            // away, before the scene change that the four-second wait allows to finish.
            game.Do("press Continue");
            Assert.Equal(3, RunSaveService.PendingRestore.dayIndex);
            Assert.Equal("gardener", CharacterAppearanceSelection.SkinId);
            game.Do("wait 4");
            Assert.Equal("MainScene", SceneManager.GetActiveScene().name);
        }

        [Fact]
        public void StartDeletesTheSavedRun()
        {
            using var game = new TestGame();
            WriteSave(new RunSaveData { dayIndex = 2 });
            // Start is expected to remove the save file, so Continue will not be offered
            // afterwards.
            game.Do("press Start");
            Assert.False(File.Exists(RunSaveService.StoragePath));
        }

        [Fact]
        public void EscapeClosesTheTopPageOrLeaderboardAndExitQuits()
        {
            using var game = new TestGame();
            var title = Object.FindObjectOfType<TitleScreenView>();

            game.Do("press Settings");
            Assert.True(title.SettingsPage.activeSelf);
            game.Do("key Escape");
            Assert.True(title.MainPage.activeSelf);

            game.Do("press Credits");
            Assert.True(title.CreditsPage.activeSelf);
            game.Do("key Escape");
            Assert.True(title.MainPage.activeSelf);

            game.Do("press Leaderboard");
            // The leaderboard is an overlay with its own IsOpen flag, and it hides MainPage while
            // it is open.
            Assert.True(title.LeaderboardView.IsOpen);
            Assert.False(title.MainPage.activeSelf);
            game.Do("key Escape");
            Assert.False(title.LeaderboardView.IsOpen);
            Assert.True(title.MainPage.activeSelf);

            // Apply, unlike Do, returns a result, and for Exit this test expects false.
            Assert.False(game.Host.Apply("press Exit"));
        }

        [Fact]
        public void LoadingScreenShowsATipAndProgressThenTheTarget()
        {
            using var game = new TestGame();
            // Half a second after Start the Loading scene is active, with a tip text and the
            // loader still busy.
            game.Do("press Start", "wait 0.5");
            Assert.Equal("Loading", SceneManager.GetActiveScene().name);
            Assert.False(string.IsNullOrWhiteSpace(GameHost.Find("Viewport/Tip").GetComponent<TMP_Text>().text));
            Assert.True(SceneTransitionLoader.IsLoading);

            // After four seconds in total, the loader has reached BackgroundIntroduction and
            // cleared IsLoading.
            game.Do("wait 3.5");
            Assert.Equal("BackgroundIntroduction", SceneManager.GetActiveScene().name);
            Assert.False(SceneTransitionLoader.IsLoading);
        }

        [Fact]
        public void IntroductionAdvancesClickByClickToCharacterSelection()
        {
            using var game = new TestGame("BackgroundIntroduction");
            TMP_Text page = GameHost.Find("IntroductionCanvas/Page").GetComponent<TMP_Text>();
            Assert.Equal("1 / 2", page.text);
            // The first press leaves the counter at 1 / 2. Only a second press followed by a
            // one-second wait turns the page.
            game.Do("press Advance");
            Assert.Equal("1 / 2", page.text);
            game.Do("press Advance", "wait 1");
            Assert.Equal("2 / 2", page.text);
            game.Do("press Advance", "wait 4");
            Assert.Equal("CharacterSelection", SceneManager.GetActiveScene().name);
        }

        [Fact]
        public void ChosenSkinAndTypedNameStartTheRun()
        {
            using var game = new TestGame("CharacterSelection");
            // Character selection opens paused, with gameplay input closed, and confirming later
            // has to reopen both.
            Assert.Equal(0f, Time.timeScale);
            Assert.False(GameplayInputGate.IsGameplayReady);
            game.Do("drag Panel/SkinCarousel 660 540", "wait 1");
            // Focus selects the prefilled name, so what is typed replaces it.
            game.Do("press PlayerName", "type 阿花");
            game.Do("press Confirm");
            Assert.Equal("是否以阿花开始游戏？", GameHost.Find("Visual/Message").GetComponent<TMP_Text>().text);

            game.Do("press Yes", "wait 8");
            Assert.Equal("MainScene", SceneManager.GetActiveScene().name);
            Assert.Equal("阿花", LocalLeaderboardService.GetPlayerName());
            Assert.Equal("gardener", CharacterAppearanceSelection.SkinId);
            Assert.True(CharacterAppearanceSelection.IsConfirmed);
            Assert.True(GameplayInputGate.IsGameplayReady);
        }

        [Fact]
        public void AClickOnAHatCardWearsThatHatIntoTheRun()
        {
            using var game = new TestGame("CharacterSelection");
            // A real click at the card's centre, where the panel lays the hats out.
            var card = (RectTransform)GameHost.Find("Hats/OptionTemplate(Clone)#2").transform;
            Vector3 centre = card.TransformPoint(card.rect.center);
            // Invariant formatting keeps the click command's coordinates free of culture-specific
            // number formats.
            game.Do(System.FormattableString.Invariant($"click {centre.x:0} {centre.y:0}"), "press Confirm", "press Yes");
            Assert.Equal("straw_hat", CharacterAppearanceSelection.HatId);
            Assert.True(CharacterAppearanceSelection.IsConfirmed);
        }

        [Fact]
        public void TheWornOutfitIsComposedOnceOverThePlayersFrame()
        {
            using var game = TestGame.InFarm();
            var body = NewRun.Player.transform.Find("Visual_Body").GetComponent<SpriteRenderer>();
            // The skin's art is not here: the body shows a frame, as the Animator would set it.
            Sprite frame = Sprite.Create(new Texture2D(4, 8), new Rect(0f, 0f, 4f, 8f), new Vector2(0.5f, 0f), 1f);
            frame.name = "Frame";
            body.sprite = frame;
            // Confirming swaps the body's sprite for a composed copy named after the frame plus
            // "_Appearance_Runtime".
            CharacterAppearanceSelection.Confirm("farmer", "straw_hat", "overalls");
            Sprite composed = body.sprite;
            Assert.Equal("Frame_Appearance_Runtime", composed.name);

            // The Animator writes the same frame again; the outfit stays on.
            body.sprite = frame;
            game.Do("wait 0.1");
            // Assert.Same shows that the earlier composed sprite is reused rather than rebuilt.
            Assert.Same(composed, body.sprite);
        }

        [Fact]
        public void CharacterSelectionReturnsToTitleUnpaused()
        {
            using var game = new TestGame("CharacterSelection");
            // Returning to the title must undo the selection pause and drop any confirmed
            // appearance.
            game.Do("press ReturnToTitle", "wait 4");
            Assert.Equal("Title", SceneManager.GetActiveScene().name);
            Assert.Equal(1f, Time.timeScale);
            Assert.False(CharacterAppearanceSelection.IsConfirmed);
        }

        /// <summary>
        /// Overwrites any existing save with pretty-printed JSON.
        /// </summary>
        private static void WriteSave(RunSaveData save) =>
            File.WriteAllText(RunSaveService.StoragePath, JsonUtility.ToJson(save, true));

        private static void ReloadTitle(TestGame game)
        {
            // LoadScene finishes on the next frame, so one frame is run before the new title is
            // queried.
            SceneManager.LoadScene("Title");
            game.Do("frames 1");
        }
    }
}
