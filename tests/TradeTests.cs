using System.Linq;
using Fenberio.Economy;
using Fenberio.Events;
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
            Assert.True(shop.Interact(player.gameObject));
            MerchantOffer first = shop.GetOffer(0);
            int price = shop.GetBuyPrice(0, player), owned = Owned(first.Item);

            game.Do("press Offer1/PriceButton");
            Assert.Equal(20 - price, player.Coins);
            Assert.Equal(owned + first.Quantity, Owned(first.Item));

            int refresh = shop.GetRefreshPrice();
            game.Do("press MerchantShop/Panel/Refresh");
            Assert.Equal(20 - price - refresh, player.Coins);
            Assert.Equal(1, shop.RefreshCount);

            game.Do("key Alpha4");
            ItemDefinition sold = player.SelectedStack.Item;
            int held = player.Count(sold), coins = player.Coins;
            game.Do("press SellSelected");
            Assert.Equal(held - 1, player.Count(sold));
            Assert.True(player.Coins > coins);

            game.Gm("coins 0");
            MerchantOffer second = shop.GetOffer(1);
            int before = Owned(second.Item);
            game.Do("press Offer2/PriceButton");
            Assert.Equal(0, player.Coins);
            Assert.Equal(before, Owned(second.Item));
        }

        [Fact]
        public void QuestAcceptedAtTheBoardExpiresAfterItsDeadline()
        {
            using var game = TestGame.InFarm();
            game.Gm("event Quest on");
            var board = Object.FindObjectOfType<QuestBoard>();
            QuestDefinition quest = board.OfferedQuest;
            Assert.True(board.Interact(NewRun.Player.gameObject));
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
            QuestSystem quests = QuestSystem.Instance;
            QuestDefinition quest = quests.Catalog.Quests.First(q => q.ObjectiveType == QuestObjectiveType.SurviveNight);
            Assert.True(quests.Accept(quest));
            int coins = NewRun.Player.Coins, pickups = Object.FindObjectsOfType<WorldPickup>().Length;
            NewRun.PassNight(game);
            game.Do("wait 1");
            Assert.Equal(QuestState.Completed, quests.GetProgress(quest).State);
            int withNightReward = coins + EconomyController.Instance.LastNightReward;
            Assert.True(Object.FindObjectsOfType<WorldPickup>().Length > pickups || NewRun.Player.Coins > withNightReward);
        }

        [Fact]
        public void ChestOpensOnceAndScattersItsRewards()
        {
            using var game = TestGame.InFarm();
            CharacterInventory player = NewRun.Player;
            game.Gm("event Treasure on");
            game.Do("wait 4");
            var chest = Object.FindObjectsOfType<TreasureChest>().First(c => c.CanInteract(player.gameObject));
            int coins = player.Coins, items = Total(player), pickups = Object.FindObjectsOfType<WorldPickup>().Length;
            Assert.True(chest.Interact(player.gameObject));
            Assert.False(chest.Interact(player.gameObject));
            game.Do("wait 3");
            Assert.True(player.Coins + Total(player) + Object.FindObjectsOfType<WorldPickup>().Length > coins + items + pickups);
        }

        [Fact]
        public void WellTakesTheSelectedItemAndNothingWithoutOne()
        {
            using var game = TestGame.InFarm();
            CharacterInventory player = NewRun.Player;
            var well = Object.FindObjectOfType<WishingWellOffering>();
            game.Do("key Alpha0");
            Assert.False(well.Interact(player.gameObject));

            game.Do("key Alpha4");
            ItemDefinition offered = player.SelectedStack.Item;
            int before = player.Count(offered);
            Assert.True(well.Interact(player.gameObject));
            Assert.Equal(before - 1, player.Count(offered));
            Assert.Equal(1, well.OfferingCount);
        }

        [Fact]
        public void RiverGodExchangesTheSelectedItemOnce()
        {
            using var game = TestGame.InFarm();
            CharacterInventory player = NewRun.Player;
            game.Gm("event river_god on");
            game.Do("wait 3", "key Alpha4");
            var god = Object.FindObjectOfType<RiverGodExchange>();
            ItemDefinition offered = player.SelectedStack.Item;
            int before = player.Count(offered), pickups = Object.FindObjectsOfType<WorldPickup>().Length, items = Total(player);
            Assert.True(god.Interact(player.gameObject));
            Assert.Equal(before - 1, player.Count(offered));
            game.Do("wait 2");
            Assert.True(Object.FindObjectsOfType<WorldPickup>().Length > pickups || Total(player) >= items);
            Assert.False(god.Interact(player.gameObject));
        }

        private static int Total(CharacterInventory p) => Enumerable.Range(0, p.Hotbar.SlotCount).Sum(i => p.Hotbar.GetSlot(i)?.Amount ?? 0);

        internal static int Owned(ItemDefinition item) =>
            NewRun.Player.Count(item) + Object.FindObjectOfType<HomeStorage>().Seeds.Count(item);
    }
}
