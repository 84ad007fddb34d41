/*
 * Formats a slot amount as "x5" only for stackable items with positive amounts, otherwise empty.
 */
using Fenberio.Inventory;

namespace Fenberio.UI
{
    internal static class InventorySlotAmountFormatter
    {
        public static string Format(ItemDefinition item, int amount)
        {
            return item != null && item.MaxStack > 1 && amount > 0
                ? $"x{amount}"
                : string.Empty;
        }
    }
}
