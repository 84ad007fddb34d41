/*
 * Presses the Gym scene's buttons by their labels and checks the results. A time button and pause
 * set the clock, a hit takes the health readout from 6/6 to 5/6, and the reset restores 6/6.
 */
using Fenberio.Core;
using Xunit;

namespace Fenberio.Tests
{
    public class GymTests
    {
        [Fact]
        public void ButtonsSetTimeAndDamageAndResetThePlantSubject()
        {
            using var game = new TestGame("Gym");
            game.Do("press 18:00", "press 暂停", "wait 1");
            // Paused right after being set to 18:00, the clock can move only slightly during the
            // one-second wait, hence the range of 18 to 18.1.
            Assert.InRange(TimeController.Instance.timeOfDay, 18f, 18.1f);
            Assert.True(TimeController.Instance.IsPaused);

            game.Do("press 受击", "frames 1");
            Assert.Contains("生命 5/6", game.Screen());

            game.Do("press 死亡并复位", "wait 0.5");
            Assert.Contains("生命 6/6", game.Screen());
            Assert.Contains("已在左侧测试位恢复初始状态", game.Screen());
        }
    }
}
