/*
 * Drives the game through TestGame and checks run results against the local leaderboard file, the
 * online board, run achievements and the compendium's saved unlock and favourite flags. Each test
 * opens a fresh TestGame in a using block and sends it input ("press", "type", "wait", "key",
 * "mouse") through Do and console commands through Gm. It then reads state from services,
 * PlayerPrefs, the log or UI labels. The private helpers at the end read a TMP label by hierarchy
 * path, read a leaderboard row as a name and day pair, and build settlement statistics for
 * RecordOrUpdate and EvaluateSettlement.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Fenberio.Appearance;
using Fenberio.Compendium;
using Fenberio.Gameplay;
using Fenberio.Host;
using Fenberio.UI;
using LootLocker.Requests;
using TMPro;
using UnityEngine;
using Xunit;

namespace Fenberio.Tests
{
    /// <summary>Leaderboards, achievements and the compendium.</summary>
    public class ProgressTests
    {
        [Fact]
        public void SettledVictoryIsRankedLocallyAndOnlineAndUnlocksItsAchievementOnce()
        {
            using var game = new TestGame("CharacterSelection");
            // The name is typed on character selection and confirmed, and the wait gives the scene
            // time before the GM console sets day 3 and settles the run as a victory.
            game.Do("press PlayerName", "type 阿花", "press Confirm", "press Yes", "wait 8");
            game.Gm("day 3", "run settle victory");

            // Assert.Single checks that exactly one ranked entry exists and returns it, so a
            // second record from the same settlement would fail here.
            LocalLeaderboardEntry entry = Assert.Single(LocalLeaderboardService.LoadRankedEntries());
            Assert.Equal(("阿花", 3, true), (entry.PlayerName, entry.DayReached, entry.IsVictory));
            // The raw JSON at StoragePath is read as well, so the name must appear literally under
            // the playerName key.
            Assert.Contains("\"playerName\": \"阿花\"", File.ReadAllText(LocalLeaderboardService.StoragePath));
            Assert.Contains("[RunResult] Global score submitted.", game.Log.ToString());
            // first_victory is stored in PlayerPrefs as 1, and the result panel's achievement
            // title counts one new unlock.
            Assert.Equal(1, PlayerPrefs.GetInt("Fenberio.RunAchievement.first_victory"));
            Assert.Equal("本局新解锁成就（1）", Label("RunResult/Panel/Summary/AchievementTitle"));
            game.Do("press LeaderboardTab");
            // On the result panel's local tab the current run ranks first, and its row shows the
            // name with day 3.
            Assert.StartsWith("本局排名 #1", Label("RunResult/Panel/Leaderboard/CurrentRank"));
            Assert.Equal(("阿花", "3 天"), Row("RunResult/Panel/Leaderboard/Rows/Viewport/Content/LeaderboardRow1"));
            game.Do("press RunResult/Panel/GlobalTab");
            Assert.Equal(("阿花", "3 天"), Row("RunResult/Panel/GlobalLeaderboard/Rows/Viewport/Content/GlobalLeaderboardRow1"));

            // Once: a later victory unlocks nothing again, and the kill achievement waits for its tenth kill.
            RunAchievementService achievements = RunAchievementService.Instance;
            var victory = new RunSettlementContext(RunSettlementType.Victory, 5);
            // With the service kept from the run, 9 kills on day 5 unlock nothing: first_victory
            // is already held and monster_hunter needs 10.
            Assert.Empty(achievements.EvaluateSettlement(Statistics(5, 9), victory));
            RunAchievementDefinition hunter = Assert.Single(achievements.EvaluateSettlement(Statistics(5, 10), victory));
            Assert.Equal("monster_hunter", hunter.AchievementId);
            // The lookup is expected to ignore the leading space and the capital letters of the
            // id.
            Assert.True(achievements.IsUnlocked(" Monster_Hunter"));

            // After returning to the title, the standalone leaderboard shell reads the same saved
            // entry, and its title shows the count 1.
            game.Do("press RunResult/Panel/ReturnToTitle", "wait 3", "press Leaderboard");
            Assert.Equal("本地排行榜  (1)", Label("LeaderboardShell/Local/Title"));
            Assert.Equal(("阿花", "3 天"), Row("LeaderboardShell/Local/Rows/Viewport/Content/LeaderboardRow1"));
            game.Do("press LeaderboardShell/GlobalTab");
            Assert.Equal(("阿花", "3 天"), Row("LeaderboardShell/Global/Rows/Viewport/Content/GlobalLeaderboardRow1"));
        }

        [Fact]
        public void ARightClickOnARankedRunsDamageIconTellsItsSourceAndASecondOneClosesIt()
        {
            using var game = new TestGame();
            // One victory entry is recorded directly, with the plant's 6 damage listed before the
            // player's 12.
            LocalLeaderboardService.RecordOrUpdate("run", "阿花", new RunSettlementContext(RunSettlementType.Victory, 3),
                new RunStatisticsSnapshot(18f, 12f, 0f, 2, 3, new[]
                {
                    new RunDamageBreakdown(RunDamageSourceKind.Plant, "thorn_pea", "刺豌豆", 6f),
                    new RunDamageBreakdown(RunDamageSourceKind.Player, "player", "玩家", 12f),
                }));
            game.Do("press Leaderboard");
            // The icon's rect centre goes through TransformPoint, and its x and y are cut to
            // integers for the mouse command.
            var icon = (RectTransform)GameHost.Find("LeaderboardRow1/DamageSources/DamageSource1").transform;
            Vector3 at = icon.TransformPoint(icon.rect.center);
            game.Do($"mouse {(int)at.x} {(int)at.y}", "key Mouse1");
            // The first icon carries the player's 12 damage, and its tooltip shows the run's
            // player name, not the breakdown's display name. The second right-click removes the
            // tooltip object.
            Assert.Equal("阿花\n伤害 12", Label("Local/DamageTooltip/Label"));
            game.Do("key Mouse1");
            Assert.Null(GameHost.Find("Local/DamageTooltip"));
        }

        [Fact]
        public void LocalLeaderboardRanksSanitizesUpdatesAndSurvivesACorruptFile()
        {
            using var game = new TestGame();
            // A corrupt storage file must read as an empty board instead of throwing.
            File.WriteAllText(LocalLeaderboardService.StoragePath, "{ not json");
            Assert.Empty(LocalLeaderboardService.LoadRankedEntries());

            // Records in order: a day-5 loss, a day-4 victory, two day-4 losses with equal damage
            // and 3 or 2 kills, then the day-4 victory's id again.
            Record("failed-day5", "  长名字长名字长名字长名字长名字长名字长名字  ", RunSettlementType.HomeDestroyed, 5, 10f, 1);
            Record("won-day4", "甲", RunSettlementType.Victory, 4, 0f, 0);
            Record("lost-day4-strong", "乙", RunSettlementType.LoanDefault, 4, 50f, 3);
            Record("lost-day4-weak", "丙", RunSettlementType.LoanDefault, 4, 50f, 2);
            Record("won-day4", "甲", RunSettlementType.Victory, 4, 0f, 0);

            IReadOnlyList<LocalLeaderboardEntry> ranked = LocalLeaderboardService.LoadRankedEntries();
            // Worked ranking: day 5 comes first although it was lost, and among day 4 the victory
            // leads. The two losses tie on damage, so 3 kills beats 2. The repeated won-day4 id
            // updates its entry instead of adding a fifth.
            Assert.Equal(new[] { "failed-day5", "won-day4", "lost-day4-strong", "lost-day4-weak" }, ranked.Select(e => e.EntryId));
            // The padded 21-character name is trimmed and cut to its first 20 characters.
            Assert.Equal("长名字长名字长名字长名字长名字长名字长名", ranked[0].PlayerName);
            // A blank name falls back to a default player name.
            Assert.Equal("小黑", LocalLeaderboardService.SanitizePlayerName("   "));
        }

        [Fact]
        public void OnlineOutageLeavesTheLocalLeaderboardIntact()
        {
            using var game = new TestGame("MainScene");
            // After this reset the online submission is expected to fail, while the settled run
            // must still be stored locally.
            LootLockerSDKManager.ResetStandIn();
            game.Gm("run settle victory");
            Assert.Contains("Global score submission failed", game.Log.ToString());
            Assert.Single(LocalLeaderboardService.LoadRankedEntries());
        }

        [Fact]
        public void CodexUnlockMarksTheEntryNewAndTheTitleOpensAndClosesTheBook()
        {
            using var game = new TestGame();
            // The GM unlock writes the PlayerPrefs flag for Plant thorn_pea as 1 and marks the
            // entry as new.
            game.Gm("Codex unlock Plant thorn_pea");
            Assert.Equal(1, PlayerPrefs.GetInt("Fenberio.Compendium.Plant.thorn_pea"));
            Assert.True(CompendiumUnlockService.IsNew(CompendiumCategory.Plant, "thorn_pea"));

            var title = Object.FindObjectOfType<TitleScreenView>();
            game.Do("press Compendium");
            // Opening the compendium on the title stops time with timeScale 0. Escape closes it,
            // shows the main page again and restores timeScale 1.
            Assert.True(title.CompendiumView.IsOpen);
            Assert.Equal(0f, Time.timeScale);
            game.Do("key Escape");
            Assert.False(title.CompendiumView.IsOpen);
            Assert.True(title.MainPage.activeSelf);
            Assert.Equal(1f, Time.timeScale);
        }

        [Fact]
        public void CompendiumCategoryShowsAnUnlockedItemWhoseFavouriteIsKept()
        {
            using var game = new TestGame();
            game.Gm("Codex unlock Item wood");
            // Choosing the Item category sets its title, and the cloned grid template is the
            // unlocked wood entry, whose detail shows its name.
            game.Do("press Compendium", "press Categories/Item");
            Assert.Equal("道具图鉴", Label("Compendium/Content/CategoryTitle"));
            game.Do("press Grid/EntryTemplate(Clone)");
            Assert.Equal("木材", Label("Compendium/Content/Detail/Name"));

            // Favouriting from the detail view and then filtering by favourites keeps wood in the
            // grid with its Favorite toggle on. The flag is saved under
            // Fenberio.Compendium.Favorite.Item.wood.
            game.Do("press Detail/Favorite", "press Filters/Favorite");
            Assert.Equal(1, PlayerPrefs.GetInt("Fenberio.Compendium.Favorite.Item.wood"));
            Assert.Equal("木材", Label("Grid/EntryTemplate(Clone)/Name"));
            Assert.True(GameHost.Find("Grid/EntryTemplate(Clone)/Favorite").GetComponent<UnityEngine.UI.Toggle>().isOn);
        }

        [Fact]
        public void CodexLockTakesAnEntrysFavouriteButNotAWholeCategory()
        {
            using var game = new TestGame();
            game.Gm("Codex unlock Item wood");
            game.Do("press Compendium", "press Categories/Item", "press Grid/EntryTemplate(Clone)", "press Detail/Favorite", "key Escape");
            // Locking a whole category is refused with a GM log message and leaves wood unlocked.
            // Locking the single entry clears both its unlock and the favourite set earlier.
            game.Gm("Codex lock Item all");
            Assert.Equal("Locking an entire category is intentionally not supported.", GMLogBuffer.Entries.Last().Message);
            Assert.True(CompendiumUnlockService.IsUnlocked(CompendiumCategory.Item, "wood"));

            game.Gm("Codex lock Item wood");
            Assert.False(CompendiumUnlockService.IsUnlocked(CompendiumCategory.Item, "wood"));
            Assert.False(CompendiumUnlockService.IsFavorite(CompendiumCategory.Item, "wood"));
        }

        private static string Label(string path) => GameHost.Find(path).GetComponent<TMP_Text>().text;

        /// <summary>
        /// Reads the Name and Day labels under a row path, so rows compare as tuples.
        /// </summary>
        private static (string, string) Row(string path) => (Label(path + "/Name"), Label(path + "/Day"));

        /// <summary>
        /// Passes the damage as both of the first two figures and the day again after the kills,
        /// with no damage breakdown.
        /// </summary>
        private static void Record(string id, string name, RunSettlementType type, int day, float damage, int kills) =>
            LocalLeaderboardService.RecordOrUpdate(id, name, new RunSettlementContext(type, day),
                new RunStatisticsSnapshot(damage, damage, 0f, kills, day, null));

        /// <summary>
        /// Zero damage and no breakdown, so only kills and day differ between calls.
        /// </summary>
        private static RunStatisticsSnapshot Statistics(int day, int kills) =>
            new RunStatisticsSnapshot(0f, 0f, 0f, kills, day, null);
    }
}
