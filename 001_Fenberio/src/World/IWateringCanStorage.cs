/*
 * Each implementer reports per instance whether it stores watering cans.
 */
using Fenberio.Inventory;
using UnityEngine;
namespace Fenberio.World
{
    /// <summary>
    /// 可存放洒水壶的位置。
    /// </summary>
    public interface IWateringCanStorage
    {
        bool IsWateringCanStorage { get; }
    }
}
