/*
 * Chooses whether post-processing is previewed with its day look or its night look.
 */
using Fenberio.Gameplay;
using UnityEngine;
using UnityEngine.Rendering.Universal;
namespace Fenberio.Rendering
{
    /// <summary>
    /// 后处理昼夜预览模式。
    /// </summary>
    public enum DayNightPostProcessPreviewMode
    {
        [InspectorName("白天")]
        Day,
        [InspectorName("夜晚")]
        Night
    }
}
