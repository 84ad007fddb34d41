/*
 * Picks the kind of value that a UI day/night material parameter holds.
 */
using UnityEngine;
using UnityEngine.UI;
namespace Fenberio.UI
{
    /// <summary>
    /// 材质参数的存储类型。
    /// </summary>
    public enum UIDayNightMaterialParameterType
    {
        Float,
        Color,
        Vector,
        Texture
    }
}
