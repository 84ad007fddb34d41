/*
 * Immutable values that describe an inventory drag. The payload records which container and slot a
 * dragged stack came from and what it held, and the commit adds the container and slot it is being
 * moved to.
 */
using Fenberio.Inventory;

namespace Fenberio.UI
{
    /// <summary>
    /// 描述一次物品栏槽位拖拽。
    /// </summary>
    public readonly struct InventorySlotDragPayload
    {
        public InventorySlotDragPayload(InventoryContainer source, int sourceIndex, ItemDefinition item, int amount)
        {
            Source = source;
            SourceIndex = sourceIndex;
            Item = item;
            Amount = amount;
        }

        public InventoryContainer Source { get; }

        public int SourceIndex { get; }

        public ItemDefinition Item { get; }

        public int Amount { get; }

        /// <summary>
        /// Two payloads match only if they point at the very same container instance, the same slot
        /// index, an equal item and an equal amount. For example, the same container and slot 2
        /// with amount 5 against amount 4 do not match.
        /// </summary>
        public bool Matches(InventorySlotDragPayload other)
        {
            return ReferenceEquals(Source, other.Source) &&
                   SourceIndex == other.SourceIndex &&
                   Item == other.Item &&
                   Amount == other.Amount;
        }
    }

    /// <summary>
    /// Pairs a source slot with a destination slot for one item and amount. The struct only carries
    /// these values and does no checking of its own.
    /// </summary>
    public readonly struct InventoryDragCommit
    {
        public InventoryDragCommit(
            InventoryContainer source,
            int sourceIndex,
            InventoryContainer destination,
            int destinationIndex,
            ItemDefinition item,
            int amount)
        {
            Source = source;
            SourceIndex = sourceIndex;
            Destination = destination;
            DestinationIndex = destinationIndex;
            Item = item;
            Amount = amount;
        }

        public InventoryContainer Source { get; }

        public int SourceIndex { get; }

        public InventoryContainer Destination { get; }

        public int DestinationIndex { get; }

        public ItemDefinition Item { get; }

        public int Amount { get; }
    }
}
