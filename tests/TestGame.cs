using System;
using System.IO;
using Fenberio.Appearance;
using Fenberio.Gameplay;
using Fenberio.Host;
using UnityEngine;
using Xunit;

// The stand-in engine is one process-wide world, as Unity's is: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Fenberio.Tests
{
    /// <summary>The game started as the host starts it, with a fresh data folder, driven by typed commands.</summary>
    public sealed class TestGame : IDisposable
    {
        public string DataDir { get; }
        public GameHost Host { get; }
        public StringWriter Log { get; } = new StringWriter();

        /// <summary>Started on that platform (null: the machine's own) and screen, as the host's options start it.</summary>
        public TestGame(string scene = "Title", RuntimePlatform? platform = null, bool mobileBrowser = false, Vector2Int? screen = null)
        {
            DataDir = Path.Combine(Path.GetTempPath(), "fenberio-test-" + Guid.NewGuid().ToString("N"));
            // The same rolls each run, so a test's outcome doesn't hang on chance.
            Host = GameHost.Start(DataDir, scene, Log, 1, platform, mobileBrowser, screen);
        }

        /// <summary>Applies typed commands, as a player at the host's prompt.</summary>
        public TestGame Do(params string[] commands)
        {
            foreach (string command in commands) Host.Apply(command);
            return this;
        }

        public string Screen() => GameHost.DescribeScreen();

        /// <summary>
        /// MainScene as character selection leaves it (the appearance confirmed, gameplay input on),
        /// with the tutorial skipped at its prompt unless asked for.
        /// </summary>
        public static TestGame InFarm(string skinId = null, bool skipTutorial = true, RuntimePlatform? platform = null)
        {
            var game = new TestGame("MainScene", platform);
            if (skinId == null) CharacterAppearanceSelection.ConfirmDefaultAppearance();
            else CharacterAppearanceSelection.Confirm(skinId, string.Empty, string.Empty);
            GameplayInputGate.EnterGameplay();
            game.Do("wait 0.5");
            if (skipTutorial) game.Do("press SkipTutorial", "wait 2");
            return game;
        }

        /// <summary>Commands typed into the GM console, opened and closed around them.</summary>
        public TestGame Gm(params string[] commands)
        {
            Do("key BackQuote");
            foreach (string command in commands) Do("type " + command, "key Return");
            return Do("key BackQuote");
        }

        public void Dispose()
        {
            Host.Stop();
            try { Directory.Delete(DataDir, true); } catch (IOException) { }
        }
    }
}
