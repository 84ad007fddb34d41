/*
 * Defines a post-process Volume component whose four parameters are blended by Volume weight. It
 * reports itself active only when enabled with a visible intensity and flat color, and it declares
 * no tile compatibility.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Fenberio.Rendering
{
    /// <summary>
    /// Volume 参数窗口中显示的中文特效名称。数值均按 Volume 权重插值。
    /// </summary>
    [Serializable]
    [VolumeComponentMenu("Fenberio/颜色边缘分离")]
    public sealed class ColorEdgeIsolationVolume : VolumeComponent, IPostProcessComponent
    {
        [InspectorName("启用强度"), Tooltip("0 关闭效果，1 完整显示。可由独立 Volume 驱动并参与 Volume 权重过渡。")]
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);

        [InspectorName("平坦区域颜色"), Tooltip("颜色变化较小的区域最终压向该颜色。黑色可复现 Flat Kit Outline 的 Max Threshold 为 0 时的效果。")]
        public ColorParameter flatColor = new ColorParameter(Color.black, hdr: true, showAlpha: false, showEyeDropper: true);

        [InspectorName("采样宽度"), Tooltip("比较周围颜色时使用的像素距离。值越大，保留下来的细节轮廓越粗。")]
        public ClampedFloatParameter sampleWidth = new ClampedFloatParameter(1f, 0.5f, 8f);

        [InspectorName("颜色差阈值"), Tooltip("局部颜色差达到该值时保留原画面。值越大，被压成平坦区域颜色的范围越多。0.1 对应参考中的 Flat Kit Min Threshold。")]
        public ClampedFloatParameter colorThreshold = new ClampedFloatParameter(0.1f, 0.001f, 1f);

        public bool IsActive()
        {
            // Color.black has alpha 1, and showAlpha is false, so by default the alpha check
            // passes and intensity above 0.0001 decides activity.
            return active && intensity.value > 0.0001f && flatColor.value.a > 0.0001f;
        }

        public bool IsTileCompatible()
        {
            return false;
        }
    }
}
