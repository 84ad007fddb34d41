/*
 * Kinds of polygon region used when placing resources: global, colony, or blank.
 */
namespace Fenberio.World.ResourcePlacement
{
    /// <summary>
    /// 资源放置多边形的类型。
    /// </summary>
    public enum ResourcePlacementPolygonType
    {
        Global,
        Colony,
        Blank
    }
}
