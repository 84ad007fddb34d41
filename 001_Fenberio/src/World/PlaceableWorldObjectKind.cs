/*
 * Splits placeable world objects into decorations and obstacles.
 */
using Fenberio.Inventory;
using UnityEngine;
namespace Fenberio.World
{
    /// <summary>
    /// 可放置世界物体的类型：装饰物或障碍物。
    /// </summary>
    public enum PlaceableWorldObjectKind
    {
        Decoration,
        Obstacle
    }
}
