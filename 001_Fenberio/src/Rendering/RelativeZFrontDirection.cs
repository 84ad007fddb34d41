/*
 * Lets depth ordering flip: with LargerZ, an object at Z 2 counts as in front of one at Z 1.
 */
using UnityEngine;
using UnityEngine.EventSystems;
namespace Fenberio.Rendering
{
    /// <summary>
    /// 相对 Z 轴的含义：规定哪一个方向的物体视为更靠前。
    /// </summary>
    public enum RelativeZFrontDirection
    {
        [InspectorName("Z 越大越靠前")]
        LargerZ,
        [InspectorName("Z 越小越靠前")]
        SmallerZ
    }
}
