/*
 * Computes and applies a transparent border around a pixel grid, adding about half the source size
 * on each side. GetExpandedLayout yields the new size and the source's lower-left offset.
 * ExpandPixels copies each row into a zeroed array at that offset, and AdjustNormalizedPivot
 * converts a source pivot into the larger canvas's normalised space. All three share the same
 * rounded offsets, so pixels and pivot stay aligned.
 */
using System;
using UnityEngine;

namespace Fenberio.Appearance
{
    /// <summary>
    /// Calculates and applies padding around a composite.
    /// </summary>
    public static class CompositeSpriteCanvasPadding
    {
        /// <summary>外扩比例表示每侧增加源宽高一半的空白；偏移与新画布大小共享同一舍入结果。</summary>
        public const float PaddingRatioPerSide = 0.5f;

        /// <summary>按源尺寸四舍五入的每侧空白计算扩大后的画布和锚点偏移。</summary>
        public static void GetExpandedLayout(
            int sourceWidth,
            int sourceHeight,
            out int width,
            out int height,
            out int offsetX,
            out int offsetY)
        {
            // Non-positive sizes are clamped to 1 here, while ExpandPixels throws for them
            // instead.
            sourceWidth = Mathf.Max(1, sourceWidth);
            sourceHeight = Mathf.Max(1, sourceHeight);
            // Mathf.RoundToInt rounds halves to even. A 512 source gets offset 256 and width 1024;
            // a 301 source gets 150 (from 150.5) and width 601; a 1 source gets 1 (from 0) and
            // width 3.
            offsetX = Mathf.Max(1, Mathf.RoundToInt(sourceWidth * PaddingRatioPerSide));
            offsetY = Mathf.Max(1, Mathf.RoundToInt(sourceHeight * PaddingRatioPerSide));
            width = sourceWidth + offsetX * 2;
            height = sourceHeight + offsetY * 2;
        }

        /// <summary>在透明画布上保留源像素中心后，将像素矩阵复制到计算出的偏移位置。</summary>
        public static Color32[] ExpandPixels(
            Color32[] source,
            int sourceWidth,
            int sourceHeight,
            out int width,
            out int height,
            out int offsetX,
            out int offsetY)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }
            if (sourceWidth <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(sourceWidth));
            }
            if (sourceHeight <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(sourceHeight));
            }
            // The array must be exactly width times height in row-major order, or every copied row
            // would be misplaced.
            if (source.Length != sourceWidth * sourceHeight)
            {
                throw new ArgumentException(
                    "Pixel count does not match the source dimensions.",
                    nameof(source));
            }

            GetExpandedLayout(
                sourceWidth,
                sourceHeight,
                out width,
                out height,
                out offsetX,
                out offsetY);
            // A new Color32 array is zeroed, so every padding pixel is fully transparent.
            Color32[] expanded = new Color32[width * height];
            for (int row = 0; row < sourceHeight; row++)
            {
                // Source row r starts at column offsetX of row r + offsetY, which centres the
                // image inside the border.
                Array.Copy(
                    source,
                    row * sourceWidth,
                    expanded,
                    (row + offsetY) * width + offsetX,
                    sourceWidth);
            }
            return expanded;
        }

        /// <summary>
        /// 将原始轴心转换为扩大后画布中新纹理使用的归一化坐标。
        /// 设计原因：轴心必须加上原始贴图在画布中的实际偏移，不能只按贴图大小等比例缩放。
        /// </summary>
        /// <param name="sourcePivot">角色 Sprite 在原始贴图中的归一化轴心。</param>
        /// <param name="sourceWidth">原始贴图宽度。</param>
        /// <param name="sourceHeight">原始贴图高度。</param>
        /// <param name="width">合成画布宽度。</param>
        /// <param name="height">合成画布高度。</param>
        /// <param name="offsetX">原始贴图左下角在合成画布中的 X 偏移。</param>
        /// <param name="offsetY">原始贴图左下角在合成画布中的 Y 偏移。</param>
        /// <returns>指向合成画布的归一化轴心。</returns>
        public static Vector2 AdjustNormalizedPivot(
            Vector2 sourcePivot,
            int sourceWidth,
            int sourceHeight,
            int width,
            int height,
            int offsetX,
            int offsetY)
        {
            // Float arithmetic: pivot (0.5, 0) on a 512x512 source with offsets 256 on a 1024
            // canvas gives (0.5, 0.25). Scaling alone would have left it at (0.5, 0).
            return new Vector2(
                (sourcePivot.x * sourceWidth + offsetX) / Mathf.Max(1, width),
                (sourcePivot.y * sourceHeight + offsetY) / Mathf.Max(1, height));
        }
    }
}
