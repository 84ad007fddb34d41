/*
 * Checks the GM console through typed keystrokes: BackQuote toggles the panel, and typed text
 * followed by Return runs a command. The reply is read as the last entry of GMLogBuffer. Bad
 * arguments and unknown names must report a line and leave state unchanged. Opening the World tab
 * must leave the time controller's phase durations untouched.
 */
using System.Linq;
using Fenberio.Core;
using Xunit;

namespace Fenberio.Tests
{
    public class GmConsoleTests
    {
        [Fact]
        public void TypedCommandRunsInTheOpenConsole()
        {
            using var game = new TestGame("MainScene");
            game.Do("key BackQuote");
            Assert.True(GMPanel.IsOpen);
            game.Do("type time 20", "key Return");
            // A precision of 1 compares both values rounded to one decimal place.
            Assert.Equal(20f, TimeController.Instance.timeOfDay, 1);
            Assert.Equal("Time set to 20.00", LastGmLine());
            game.Do("key BackQuote");
            Assert.False(GMPanel.IsOpen);
        }

        [Fact]
        public void BadCommandsAreReportedAndChangeNothing()
        {
            using var game = new TestGame("MainScene");
            game.Do("key BackQuote", "type time soon", "key Return");
            Assert.Equal("Usage: time <0-24>", LastGmLine());
            // The time stays at the scene's starting 8 o'clock; a precision of 0 compares both
            // values rounded to whole numbers.
            Assert.Equal(8f, TimeController.Instance.timeOfDay, 0);

            game.Do("type teleport home", "key Return");
            Assert.Equal("Unknown command: teleport. Type help.", LastGmLine());

            game.Do("type help", "key Return");
            // The help output arrives as a single entry, with its command lines indented by two
            // spaces.
            Assert.Contains("  run ", LastGmLine());
            Assert.Contains("  Codex <unlock|lock>", LastGmLine());
        }

        [Fact]
        public void TheWorldTabShowsThePhaseDurationsWithoutSettingThem()
        {
            using var game = TestGame.InFarm();
            TimeController time = TimeController.Instance;
            // Clears any override first, so the default durations are the ones compared.
            time.ClearPhaseDurationOverride();
            float day = time.DayDurationSeconds;
            game.Do("key BackQuote", "press gui World", "wait 0.5");
            Assert.False(time.UsesCampaignPhaseDurations);
            Assert.Equal(day, time.DayDurationSeconds);
        }

        /// <summary>
        /// Last throws when the buffer is empty.
        /// </summary>
        private static string LastGmLine() => GMLogBuffer.Entries.Last().Message;
    }
}
