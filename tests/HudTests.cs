/*
 * Reads what the HUD shows through text components at named scene paths. It drives the HUD with
 * commands, clicks at computed screen points and the RightClick helper. Tests cover the
 * interaction prompt, and the clock, date and five-day calendar after GM day and time changes.
 * They also cover the camera follow message, weather announcements, and right-click details for
 * hotbar slots, world objects and calendar badges. The last test checks the touch controls on
 * Android. World positions are turned into screen points through Camera.main before clicking.
 */
using System.Collections.Generic;
using System.Linq;
using Fenberio.Events;
using Fenberio.Host;
using Fenberio.UI;
using TMPro;
using UnityEngine;
using Xunit;
using static Fenberio.Tests.FarmingTests;

namespace Fenberio.Tests
{
    /// <summary>What the HUD tells the player, and the on-screen controls of a touch device.</summary>
    public class HudTests
    {
        /// <summary>
        /// Reads the text of the TMP_Text on the object found at the path; the object must carry
        /// one.
        /// </summary>
        private static string Label(string path) => GameHost.Find(path).GetComponent<TMP_Text>().text;

        [Fact]
        public void PromptClockDateCalendarToastAndAnnouncementFollowTheGame()
        {
            using var game = TestGame.InFarm();
            Assert.Equal("按 F  管理仓库与杂交", Label("ExplorationHUD/Interaction"));

            game.Gm("day 2");
            game.Gm("time 13");
            Assert.StartsWith("13:", Label("Timeline/Time"));
            Assert.EndsWith("第 2 天", Label("Resources/Date"));
            // After moving to day 2, some calendar row must show day 6, the fifth day counted from
            // day 2.
            Assert.Contains(Object.FindObjectsOfType<FiveDayCalendarDayView>(), d => d.GetComponentInChildren<TMP_Text>().text == "第6天");

            game.Do("press CameraFollowMode", "frames 2");
            Assert.Equal("相机跟随模式：自由模式", Label("Feedback/Indicator/Message"));

            // The events the schedule brought are announced first, one after another.
            game.Do("wait 5");
            game.Gm("event rain on");
            // Two frames give the announcement view time to take up the rain event.
            game.Do("frames 2");
            Assert.Equal("下雨", Label("Announcement/Visual/Message"));
        }

        [Fact]
        public void RightClickOnAHotbarSlotTogglesTheItemDetails()
        {
            using var game = TestGame.InFarm();
            var slot = (RectTransform)GameHost.Find("Hotbar/Slot1").transform;
            var details = Object.FindObjectOfType<WorldHoverDetailsView>();

            // TransformPoint of the rect's centre gives the slot's centre in world space, and that
            // point is used as the click position.
            RightClick(game, slot.TransformPoint(slot.rect.center));
            Assert.True(details.PanelRoot.gameObject.activeInHierarchy);
            Assert.Equal("锄头", Label("DetailsPanel/Title"));

            // A second right-click on the same slot hides the panel again.
            RightClick(game, slot.TransformPoint(slot.rect.center));
            Assert.False(details.PanelRoot.gameObject.activeInHierarchy);
        }

        [Fact]
        public void RightClickOnTheQuestBoardAndOnAPlantShowsTheirDetails()
        {
            using var game = TestGame.InFarm();
            Fenberio.Farming.PlantInstance plant = TillAndPlant(game);

            // The quest board is found by its object name, and its world position is projected to
            // a screen point.
            RightClick(game, Camera.main.WorldToScreenPoint(GameObject.Find("QuestBoard").transform.position));
            Assert.Equal("告示板任务", Label("DetailsPanel/Title"));

            RightClick(game, Camera.main.WorldToScreenPoint(plant.transform.position));
            Assert.Equal("萝卜", Label("DetailsPanel/Title"));
        }

        [Fact]
        public void AfterADayRollTheCalendarRowsRunInDayOrderAndEachBadgeShowsItsOwnDetails()
        {
            using var game = TestGame.InFarm();
            game.Gm("day 2");
            game.Do("wait 1");
            // Sorting by descending world y orders the rows from top to bottom, so the first must
            // show day 2 and the last day 6.
            RectTransform[] rows = Object.FindObjectsOfType<FiveDayCalendarDayView>().Select(row => (RectTransform)row.transform)
                .OrderByDescending(row => row.position.y).ToArray();
            Assert.Equal(new[] { 2, 3, 4, 5, 6 }, rows.Select(row => row.GetComponent<FiveDayCalendarDayView>().DisplayedDay));

            // Day 3's badges, one for each of its events, right-clicked one after another.
            var events = new List<WorldEventDefinition>();
            WorldEventSystem.Instance.GetEventsForDay(3, events);
            // More than one event is required, so that the order of the badges is actually tested.
            Assert.True(events.Count > 1);
            var titles = new List<string>();
            // rows[1] is the second row from the top, day 3.
            foreach (FiveDayCalendarEventBadgeView badge in rows[1].GetComponentsInChildren<FiveDayCalendarEventBadgeView>())
            {
                var icon = (RectTransform)badge.transform.Find("Icon");
                RightClick(game, icon.TransformPoint(icon.rect.center));
                titles.Add(Label("DetailsPanel/Title"));
            }
            // The titles must match the event list in order, showing each badge opened its own
            // event rather than the first.
            Assert.Equal(events.Select(e => e.DisplayName), titles);
        }

        [Fact]
        public void OnAndroidTheControlsShowAtTheFarmAndTheirInteractButtonOpensTheHome()
        {
            using var game = TestGame.InFarm(platform: RuntimePlatform.Android);
            Assert.True(Fenberio.Platform.PlatformBootstrap.MobileControlsRoot.activeSelf);
            // An empty hand at the home's door, then the on-screen Interact button instead of F.
            game.Do("key Alpha0", "press MobileWidget/Interact", "wait 1");
            // The on-screen Interact button must open the home panel just as F does.
            Assert.True(HomeManagementPanel.IsOpen);
        }

        /// <summary>The mouse moved to the screen point and the right button (KeyCode Mouse1) pressed there.</summary>
        private static void RightClick(TestGame game, Vector3 screen) =>
            game.Do(System.FormattableString.Invariant($"mouse {screen.x:0} {screen.y:0}"), "key Mouse1");
    }
}
