/*
 * Records how a projected planar map's baked data was made and which ground plane it measures
 * from. Unknown is member zero, so any source value that is never set defaults to it.
 */
using FIMSpace.Basics;
using FIMSpace.FLook;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Serialization;

namespace Fenberio.Exploration
{
    /// <summary>
    /// 预烘焙数据的生成方式。
    /// </summary>
    public enum ProjectedPlanarBakeSource
    {
        Unknown,
        Manual,
        ColliderProjection,
        GroundIntersection
    }

    /// <summary>
    /// 投影地图的地面平面参考模式。
    /// </summary>
    public enum ProjectedPlanarGroundPlaneMode
    {
        [InspectorName("固定世界坐标")]
        FixedWorldCoordinate,
        [InspectorName("跟随 Ground Transform")]
        GroundTransform
    }
}
