/*
 * Checks the pause menu's pages and Escape handling, settings saved to playerprefs.json in the
 * game's data directory, and the mobile controls and screen orientation handling of a phone's
 * WebGL build. Tests drive the UI by hierarchy path through TestGame and GameHost and read
 * Time.timeScale and TimeController's pause state. One test starts a second GameHost on a copy of
 * the prefs file to show that settings survive a restart.
 */
using System;
using System.IO;
using Fenberio.Appearance;
using Fenberio.Combat;
using Fenberio.Core;
using Fenberio.Gameplay;
using Fenberio.Host;
using Fenberio.Platform;
using Fenberio.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Fenberio.Tests
{
    /// <summary>The pause menu, the settings it and the title share, and the platform's mobile controls.</summary>
    public class SettingsTests
    {
        [Fact]
        public void EscapePausesTheRunAndSettingsChangedThereAreSaved()
        {
            using var game = TestGame.InFarm("gardener");
            var pause = UnityEngine.Object.FindObjectOfType<PauseMenuView>();
            game.Do("key Escape");
            // Escape opens the menu and pauses the clock.
            Assert.True(pause.IsOpen);
            Assert.True(TimeController.Instance.IsPaused);

            // Toggling Automatic attack switches to LeftClick mode and writes the setting to the
            // prefs file at once.
            game.Do("press Main/Settings", "press SettingsPage/AutomaticAttack");
            Assert.Equal(PlayerAttackMode.LeftClick, PlayerAttackPreferences.Mode);
            Assert.Contains("\"Fenberio.Combat.PlayerAttackMode\"", File.ReadAllText(Path.Combine(game.DataDir, "playerprefs.json")));

            // Escape steps back one page at a time: first from settings to the main page, then it
            // closes the menu and unpauses.
            game.Do("key Escape");
            Assert.True(pause.IsMainPageVisible);
            game.Do("key Escape");
            Assert.False(pause.IsOpen);
            Assert.False(TimeController.Instance.IsPaused);
        }

        [Fact]
        public void PauseMenuRestartAsksFirstAndReturnToTitleUnpauses()
        {
            using var game = TestGame.InFarm("gardener");
            var pause = UnityEngine.Object.FindObjectOfType<PauseMenuView>();
            game.Do("key Escape", "press Main/Restart");
            // Restart only shows a confirmation, and Escape dismisses it while the menu stays
            // open.
            Assert.True(pause.IsRestartConfirmationVisible);
            game.Do("key Escape");
            Assert.False(pause.IsRestartConfirmationVisible);
            Assert.True(pause.IsOpen);

            // Returning to the title restores timeScale 1 and clears the confirmed appearance.
            game.Do("press Main/ReturnToTitle", "wait 4");
            Assert.Equal("Title", SceneManager.GetActiveScene().name);
            Assert.Equal(1f, Time.timeScale);
            Assert.False(CharacterAppearanceSelection.IsConfirmed);
        }

        [Fact]
        public void APauseMenuButtonTakesAClickAtItsCentre()
        {
            using var game = TestGame.InFarm();
            game.Do("key Escape");
            var help = (RectTransform)GameHost.Find("Main/Help").transform;
            Vector3 at = help.TransformPoint(help.rect.center);
            // Invariant formatting with the "0" format rounds to whole numbers and keeps
            // culture-specific separators out of the click command.
            game.Do(FormattableString.Invariant($"click {at.x:0} {at.y:0}"));
            Assert.NotNull(GameHost.Find("Modal/HelpPage"));
        }

        [Fact]
        public void SettingsSurviveARestart()
        {
            using var game = new TestGame();
            game.Do("press Settings", "press SettingsPage/AutomaticAttack", "press SettingsPage/Mute", "press SettingsPage/MasterVolume",
                "press SettingsPage/Resolution", "press Item 0: 1280 x 720");
            // Only the mute flag is checked in the file here. The attack mode, volume and
            // resolution are checked after the restart.
            Assert.Contains("\"Fenberio.Audio.Muted\": 1", File.ReadAllText(Path.Combine(game.DataDir, "playerprefs.json")));

            // A unique temp directory receives only the prefs file, so the second host starts from
            // the saved settings alone.
            string copy = Path.Combine(Path.GetTempPath(), "fenberio-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(copy);
            File.Copy(Path.Combine(game.DataDir, "playerprefs.json"), Path.Combine(copy, "playerprefs.json"));
            GameHost restarted = GameHost.Start(copy, "Title", game.Log);
            // The finally block stops the second host and deletes the copy even when an assertion
            // fails.
            try
            {
                restarted.Apply("press Settings");
                Assert.False(GameHost.Find("SettingsPage/AutomaticAttack").GetComponent<Toggle>().isOn);
                Assert.True(GameHost.Find("SettingsPage/Mute").GetComponent<Toggle>().isOn);
                // Expected after the restart: click attacks, muted, master volume 0.5 and a 1280
                // by 720 screen.
                Assert.Equal(0.5f, GameHost.Find("SettingsPage/MasterVolume").GetComponent<Slider>().value);
                Assert.Equal((1280, 720), (Screen.width, Screen.height));
            }
            finally
            {
                restarted.Stop();
                Directory.Delete(copy, true);
            }
        }

        [Fact]
        public void JoystickCommandShowsTheMobileControlsAndAPauseBlocksThem()
        {
            using var game = TestGame.InFarm("gardener");
            GameObject controls = PlatformBootstrap.MobileControlsRoot;
            Assert.NotNull(controls);
            // The mobile controls root exists but starts hidden.
            Assert.False(controls.activeSelf);

            // BackQuote opens the console, the joystick command is entered with Return, and
            // BackQuote closes the console again.
            game.Do("key BackQuote", "type joystick on", "key Return", "key BackQuote");
            Assert.True(controls.activeSelf);
            var group = controls.GetComponentInChildren<MobileControlsController>(true).GetComponent<CanvasGroup>();
            Assert.True(group.blocksRaycasts);
            // Opening the pause menu stops the controls from taking raycasts.
            game.Do("key Escape");
            Assert.False(group.blocksRaycasts);
        }

        [Fact]
        public void OnAPhonesBrowserPortraitPausesTheGameAndFullscreenLandscapeResumesIt()
        {
            // A WebGL phone in portrait, 1080 by 1920: half a second in, the game is paused and
            // the portrait warning is shown.
            using var game = new TestGame("MainScene", RuntimePlatform.WebGLPlayer, true, new Vector2Int(1080, 1920));
            game.Do("wait 0.5");
            Assert.True(TimeController.Instance.IsPaused);
            Assert.NotNull(GameHost.Find("MobileWebGLPortraitOverlay/PortraitWarning"));

            // The phone turned to landscape, its page still windowed: the fullscreen prompt asks.
            Screen.SetResolution(1920, 1080, false);
            // One frame passes after the resolution change before the prompt is confirmed, and
            // going fullscreen then resumes the clock.
            game.Do("frames 1", "press FullscreenPrompt/Confirm", "wait 0.5");
            Assert.True(Screen.fullScreen);
            Assert.False(TimeController.Instance.IsPaused);
        }

    }
}
