/*
 * Names the three kinds of reward a treasure chest holds.
 */
namespace Fenberio.Events
{
    public enum TreasureChestRewardType
    {
        Item,
        Coins,
        Seed
    }
}
