using System.Linq;
using Fenberio.Economy;
using Fenberio.Events;
using Fenberio.Exploration;
using Fenberio.Inventory;
using Fenberio.World;
using UnityEngine;
using Xunit;

namespace Fenberio.Tests
{
    public class TradeTests
    {
        [Fact]
        public void MerchantBuysRefreshesSellsAndRefusesWithoutCoins()
        {
            using var game = TestGame.InFarm();
            game.Gm("coins 20");
            game.Gm("event Merchant on");
            game.Do("wait 1.5");
            CharacterInventory player = NewRun.Player;
            var shop = Object.FindObjectOfType<MerchantShop>();
            // Opened with the fertilizer in hand: the shop sells what the hand holds (below).
            Interact(game, shop, "Alpha4");
            MerchantOffer first = shop.GetOffer(0);
            int price = shop.GetBuyPrice(0, player), owned = Owned(first.Item);

            game.Do("press Offer1/PriceButton");
            Assert.Equal(20 - price, player.Coins);
            Assert.Equal(owned + first.Quantity, Owned(first.Item));

            int refresh = shop.GetRefreshPrice();
            game.Do("press MerchantShop/Panel/Refresh");
            Assert.Equal(20 - price - refresh, player.Coins);
            Assert.Equal(1, shop.RefreshCount);

            ItemDefinition sold = player.SelectedStack.Item;
            int held = player.Count(sold), coins = player.Coins;
            game.Do("press SellSelected");
            Assert.Equal(held - 1, player.Count(sold));
            Assert.Equal(coins + (int)shop.Catalog.GetSellValue(sold), player.Coins);

            game.Gm("coins 0");
            MerchantOffer second = shop.GetOffer(1);
            int before = Owned(second.Item);
            game.Do("press Offer2/PriceButton");
            Assert.Equal(0, player.Coins);
            Assert.Equal(before, Owned(second.Item));
        }

        [Fact]
        public void AStackDroppedOnTheWorldWhileTheShopIsOpenIsNotSold()
        {
            using var game = TestGame.InFarm();
            game.Gm("event Merchant on");
            game.Do("wait 1.5");
            Interact(game, Object.FindObjectOfType<MerchantShop>());
            CharacterInventory player = NewRun.Player;
            int coins = player.Coins, seeds = FarmingTests.Count("seed.turnip");

            // Right of the shop's panel (left of the calendar, under the HUD's entry buttons) the world shows.
            game.Do("drag Hotbar/Slot8 1700 250", "wait 1");
            Assert.Equal(coins, player.Coins);
            Assert.Equal(seeds, FarmingTests.Count("seed.turnip") + Object.FindObjectsOfType<WorldPickup>().Sum(p => p.Amount));
        }

        [Fact]
        public void QuestAcceptedAtTheBoardExpiresAfterItsDeadline()
        {
            using var game = TestGame.InFarm();
            game.Gm("event Quest on");
            var board = Object.FindObjectOfType<QuestBoard>();
            QuestDefinition quest = board.OfferedQuest;
            Interact(game, board);
            QuestProgress progress = QuestSystem.Instance.GetProgress(quest);
            Assert.Equal(QuestState.Active, progress.State);
            Assert.False(board.HasPendingOffer);

            game.Gm("day " + progress.DeadlineDay);
            Assert.Equal(QuestState.Active, progress.State);
            game.Gm("day " + (progress.DeadlineDay + 1));
            Assert.Equal(QuestState.Expired, progress.State);
        }

        [Fact]
        public void AQuestKeptToItsGoalPaysItsReward()
        {
            using var game = TestGame.InFarm();
            game.Gm("event Quest on");
            var board = Object.FindObjectOfType<QuestBoard>();
            QuestDefinition quest = board.OfferedQuest;
            Interact(game, board);
            int coins = NewRun.Player.Coins;
            // The quest the board offers on this seed: a day and its night without the player hurt.
            Assert.Equal(QuestObjectiveType.PlayerUndamagedDays, quest.ObjectiveType);
            NewRun.PassNight(game);
            game.Do("wait 1");
            QuestProgress progress = QuestSystem.Instance.GetProgress(quest);
            Assert.Equal(QuestState.Completed, progress.State);
            // Its coins burst out of the board; the player walks up to any that land out of reach.
            foreach (WorldPickup coin in Object.FindObjectsOfType<WorldPickup>()) FarmingTests.WalkTo(game, coin.transform.position, 1f);
            game.Do("wait 0.5");
            Assert.InRange(progress.RewardCoins, quest.RewardMinimumCoins, quest.RewardMaximumCoins);
            Assert.Equal(coins + EconomyController.Instance.LastNightReward + progress.RewardCoins, NewRun.Player.Coins);
        }

        [Fact]
        public void ChestOpensOnceAndScattersItsRewards()
        {
            using var game = TestGame.InFarm();
            CharacterInventory player = NewRun.Player;
            game.Gm("event Treasure on");
            game.Do("wait 4");
            var chest = Object.FindObjectsOfType<TreasureChest>().First(c => c.CanInteract(player.gameObject));
            TreasureChestContentDefinition content = chest.RuntimeContent;
            int coins = player.Coins;
            Interact(game, chest);
            // A second press once it opens finds nothing more to open.
            game.Do("wait 0.5", "key F", "wait 3");
            // One of its content's groups, dropped whole: coins are drawn in, items land beside it.
            Assert.Single(content.RewardGroups, g =>
                player.Coins == coins + g.Rewards.Where(r => r.Type == TreasureChestRewardType.Coins).Sum(r => r.Amount)
                && g.Rewards.Where(r => r.Type != TreasureChestRewardType.Coins).All(r => Lying(r.Item) == r.Amount));
        }

        [Fact]
        public void WellTakesTheSelectedItemAndNothingWithoutOne()
        {
            using var game = TestGame.InFarm();
            CharacterInventory player = NewRun.Player;
            var well = Object.FindObjectOfType<WishingWellOffering>();
            ItemDefinition offered = player.Hotbar.GetSlot(3).Item;
            int before = player.Count(offered);
            Interact(game, well, "Alpha4");
            Assert.Equal(before - 1, player.Count(offered));
            Assert.Equal(1, well.OfferingCount);

            // The starting bag is full: slot 10's seeds go home, and the empty slot is the free hand.
            game.Do("down LeftShift", "press Hotbar/Slot10", "up LeftShift", "key Alpha0", "key F", "wait 0.5");
            Assert.Equal(1, well.OfferingCount);
        }

        [Fact]
        public void RiverGodExchangesTheSelectedItemOnce()
        {
            using var game = TestGame.InFarm();
            CharacterInventory player = NewRun.Player;
            game.Gm("event river_god on");
            game.Do("wait 3");
            var god = Object.FindObjectOfType<RiverGodExchange>();
            RandomItemRewardRoll reward = default;
            god.Exchanged += (_, roll) => reward = roll;
            ItemDefinition offered = player.Hotbar.GetSlot(3).Item;
            int before = player.Count(offered);
            Interact(game, god, "Alpha4");
            game.Do("wait 0.5");
            Assert.Equal(before - 1, player.Count(offered));
            // The roll lands at its feet, and the god leaves with what it took.
            Assert.NotNull(reward.Item);
            Assert.Equal(reward.Amount, Lying(reward.Item));
            Assert.True(god == null);
        }

        /// <summary>With the hotbar slot of that key in hand (empty: 0), walks up to the object until F's prompt
        /// is its own (round anything that stands nearer), and presses F.</summary>
        private static void Interact(TestGame game, Component target, string slotKey = "Alpha0")
        {
            var interaction = NewRun.Player.GetComponent<CharacterInteraction>();
            game.Do("key " + slotKey);
            FarmingTests.WalkTo(game, target.transform.position, 0f, () => ReferenceEquals(interaction.NearestInteractable, target));
            game.Do("key F", "wait 0.5");
        }

        /// <summary>How many of the item lie on the ground as drops.</summary>
        private static int Lying(ItemDefinition item) =>
            Object.FindObjectsOfType<WorldPickup>().Where(p => p.Item == item).Sum(p => p.Amount);

        internal static int Owned(ItemDefinition item) =>
            NewRun.Player.Count(item) + Object.FindObjectOfType<HomeStorage>().Seeds.Count(item);
    }
}
