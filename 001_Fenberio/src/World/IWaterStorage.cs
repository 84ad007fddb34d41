/*
 * A water store that reports its capacity and current amount, which callers can fill to capacity,
 * set directly, or draw from when they may get less than they requested.
 */
using Fenberio.Inventory;
using UnityEngine;
namespace Fenberio.World
{
    /// <summary>
    /// 可进入自动洒水壶上限计算的水库存。
    /// </summary>
    public interface IWaterStorage
    {
        int WaterCapacity { get; }
        int CurrentWater { get; }
        bool FillToCapacity();
        void SetWater(int amount);
        /// <summary>
        /// 按实际扣除量输出取水结果。
        /// </summary>
        bool TryTake(int requestedAmount, out int takenAmount);
    }
}
