/*
 * Renders a base sprite and overlay sprites into a temporary RenderTexture through a hidden
 * composite shader, reads the result into a new Texture2D and wraps it in a new Sprite. Layers are
 * drawn in list order, with the base inserted at a chosen slot. The canvas may be larger than the
 * base, with a centered content rect that the base fills and inside which overlays are placed;
 * expandCanvas pads the result texture through CompositeSpriteCanvasPadding. The caller owns the
 * returned texture and sprite; when the shader cannot be found the base sprite itself comes back
 * with a null texture.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Fenberio.Appearance
{
    /// <summary>
    /// One overlay: a position normalized inside the content rect, a multiplier on the sprite's own
    /// pixel size and a rotation in degrees.
    /// </summary>
    public readonly struct SpriteOverlayLayer
    {
        public SpriteOverlayLayer(
            Sprite sprite,
            Vector2 normalizedPosition,
            float scale,
            float rotationDegrees = 0f)
        {
            Sprite = sprite;
            NormalizedPosition = normalizedPosition;
            // Zero or negative scales become 0.01.
            Scale = Mathf.Max(0.01f, scale);
            RotationDegrees = rotationDegrees;
        }

        public Sprite Sprite { get; }
        public Vector2 NormalizedPosition { get; }
        public float Scale { get; }
        public float RotationDegrees { get; }
    }

    public static class SpriteOverlayComposer
    {
        private static readonly int SourceRectId = Shader.PropertyToID("_SourceRect");
        private static readonly int DestinationRectId = Shader.PropertyToID("_DestinationRect");
        private static readonly int CanvasSizeId = Shader.PropertyToID("_CanvasSize");
        private static readonly int RotationSinCosId = Shader.PropertyToID("_RotationSinCos");

        /// <summary>
        /// Created once and reused by every call.
        /// </summary>
        private static Material compositeMaterial;

        public static Sprite Compose(
            Sprite baseSprite,
            SpriteOverlayLayer overlay,
            out Texture2D texture,
            string resultName = "Composite",
            bool expandCanvas = false)
        {
            // Single-overlay form; the base is drawn before the overlay.
            return Compose(
                baseSprite,
                new[] { overlay },
                out texture,
                resultName,
                expandCanvas: expandCanvas);
        }

        public static Sprite Compose(
            Sprite baseSprite,
            IReadOnlyList<SpriteOverlayLayer> overlays,
            out Texture2D texture,
            string resultName = "Composite",
            bool drawBaseLast = false,
            bool expandCanvas = false,
            Vector2? normalizedPivotOverride = null,
            Vector2Int? canvasSizeOverride = null,
            Vector2Int? contentCanvasSizeOverride = null)
        {
            return Compose(
                baseSprite,
                overlays,
                out texture,
                resultName,
                drawBaseLast ? (overlays != null ? overlays.Count : 0) : 0,
                expandCanvas,
                normalizedPivotOverride,
                canvasSizeOverride,
                contentCanvasSizeOverride);
        }

        public static Sprite Compose(
            Sprite baseSprite,
            IReadOnlyList<SpriteOverlayLayer> overlays,
            out Texture2D texture,
            string resultName,
            int baseLayerIndex,
            bool expandCanvas = false,
            Vector2? normalizedPivotOverride = null,
            Vector2Int? canvasSizeOverride = null,
            Vector2Int? contentCanvasSizeOverride = null)
        {
            // Stays null on the early returns below.
            texture = null;
            if (baseSprite == null) return null;

            Material material = GetMaterial();
            // Callers can tell this fallback from a real composition by the null texture.
            if (material == null) return baseSprite;

            // Canvas defaults to the base sprite's pixel size, at least 1x1; with a 64x48 base and
            // no override the canvas is 64x48.
            int baseWidth = Mathf.Max(1, Mathf.RoundToInt(baseSprite.rect.width));
            int baseHeight = Mathf.Max(1, Mathf.RoundToInt(baseSprite.rect.height));
            int width = Mathf.Max(1, canvasSizeOverride?.x ?? baseWidth);
            int height = Mathf.Max(1, canvasSizeOverride?.y ?? baseHeight);
            // Content size is clamped to 1 up to the canvas. Example: canvas 96x96, content 64x64
            // gives contentX = contentY = 16 and a normalized rect of (0.167, 0.167, 0.667,
            // 0.667).
            int contentWidth = Mathf.Clamp(
                contentCanvasSizeOverride?.x ?? width,
                1,
                width);
            int contentHeight = Mathf.Clamp(
                contentCanvasSizeOverride?.y ?? height,
                1,
                height);
            int contentX = (width - contentWidth) / 2;
            int contentY = (height - contentHeight) / 2;
            Rect normalizedContentRect = new(
                contentX / (float)width,
                contentY / (float)height,
                contentWidth / (float)width,
                contentHeight / (float)height);

            // The result matches the canvas unless expandCanvas asks for padding.
            int resultWidth = width;
            int resultHeight = height;
            int offsetX = 0;
            int offsetY = 0;
            if (expandCanvas)
            {
                CompositeSpriteCanvasPadding.GetExpandedLayout(
                    width,
                    height,
                    out resultWidth,
                    out resultHeight,
                    out offsetX,
                    out offsetY);
            }

            // Saved so the finally block can restore the active target.
            RenderTexture previousTarget = RenderTexture.active;
            // Allocated at canvas size, not result size; padding is added only when pixels are
            // read back.
            RenderTexture target = RenderTexture.GetTemporary(
                width,
                height,
                0,
                RenderTextureFormat.ARGB32,
                RenderTextureReadWrite.Default);

            try
            {
                Graphics.SetRenderTarget(target);
                GL.Clear(true, true, Color.clear);

                int overlayCount = overlays != null ? overlays.Count : 0;
                // Clamped so any index still places the base once. Example: two overlays and index
                // 2 draws overlay 0, overlay 1, then the base; index 0 draws the base first. The
                // loop runs overlayCount + 1 times so the slot after the last overlay exists.
                int safeBaseLayerIndex = Mathf.Clamp(baseLayerIndex, 0, overlayCount);
                for (int layer = 0; layer <= overlayCount; layer++)
                {
                    if (layer == safeBaseLayerIndex)
                    {
                        DrawSprite(
                            target,
                            baseSprite,
                            Vector2.one * 0.5f,
                            1f,
                            0f,
                            material,
                            true,
                            normalizedContentRect);
                    }

                    if (layer < overlayCount)
                    {
                        SpriteOverlayLayer overlay = overlays[layer];
                        // A null overlay sprite is skipped; the base, if it shares this slot, has
                        // already been drawn.
                        if (overlay.Sprite == null) continue;
                        DrawSprite(
                            target,
                            overlay.Sprite,
                            overlay.NormalizedPosition,
                            overlay.Scale,
                            overlay.RotationDegrees,
                            material,
                            false,
                            normalizedContentRect);
                    }
                }

                // ReadPixels copies from the active RenderTexture.
                RenderTexture.active = target;

                string safeName = string.IsNullOrWhiteSpace(resultName)
                    ? "Composite"
                    : resultName.Trim();
                texture = new Texture2D(resultWidth, resultHeight, TextureFormat.RGBA32, false)
                {
                    name = baseSprite.name + "_" + safeName + "_Runtime",
                    filterMode = baseSprite.texture.filterMode,
                    wrapMode = TextureWrapMode.Clamp,
                    hideFlags = HideFlags.DontSave
                };

                // Default Color32 values are transparent, so the padding around the copied region
                // comes out clear.
                if (expandCanvas)
                {
                    Color32[] transparentCanvas =
                        new Color32[resultWidth * resultHeight];
                    texture.SetPixels32(transparentCanvas);
                }
                // Copies the whole canvas into the result at the padding offset.
                texture.ReadPixels(
                    new Rect(0, 0, width, height),
                    offsetX,
                    offsetY,
                    false);
                texture.Apply(false, false);
            }
            finally
            {
                RenderTexture.active = previousTarget;
                RenderTexture.ReleaseTemporary(target);
            }

            // Pivot comes from the base's pixel pivot unless overridden, then is mapped into the
            // content rect. Example: a 64x48 base with pivot (32, 0) gives (0.5, 0); with a 96x96
            // canvas and 64x64 content at 16 it becomes ((0.5*64+16)/96, (0*64+16)/96) = (0.5,
            // 0.167).
            Vector2 spritePivotUvs = normalizedPivotOverride ?? new Vector2(
                baseSprite.pivot.x / Mathf.Max(1f, baseSprite.rect.width),
                baseSprite.pivot.y / Mathf.Max(1f, baseSprite.rect.height));
            Vector2 compositePivotUvs = new Vector2(
                (spritePivotUvs.x * contentWidth + contentX) / width,
                (spritePivotUvs.y * contentHeight + contentY) / height);

            if (expandCanvas)
            {
                compositePivotUvs = CompositeSpriteCanvasPadding.AdjustNormalizedPivot(
                    compositePivotUvs,
                    width,
                    height,
                    resultWidth,
                    resultHeight,
                    offsetX,
                    offsetY);
            }
            Sprite result = Sprite.Create(
                texture,
                new Rect(0, 0, resultWidth, resultHeight),
                compositePivotUvs,
                baseSprite.pixelsPerUnit * contentWidth / baseWidth,
                0,
                SpriteMeshType.FullRect);
            result.name = texture.name;
            result.hideFlags = HideFlags.DontSave;
            return result;
        }

        /// <summary>
        /// Converts the sprite's texture rect into UVs of its full texture and picks a destination
        /// rect normalized to the canvas, then hands both to the shader.
        /// </summary>
        private static void DrawSprite(
            RenderTexture destination,
            Sprite sprite,
            Vector2 normalizedCenter,
            float scale,
            float rotationDegrees,
            Material material,
            bool fillCanvas = false,
            Rect normalizedContentRect = default)
        {
            Rect textureRect = sprite.textureRect;
            Vector4 sourceRect = new(
                textureRect.x / sprite.texture.width,
                textureRect.y / sprite.texture.height,
                textureRect.width / sprite.texture.width,
                textureRect.height / sprite.texture.height);

            Vector4 destinationRect;
            // The base is stretched over the whole content rect.
            if (fillCanvas)
            {
                destinationRect = new Vector4(
                    normalizedContentRect.x,
                    normalizedContentRect.y,
                    normalizedContentRect.width,
                    normalizedContentRect.height);
            }
            else
            {
                // Overlay size is its source pixel size times scale over the canvas size; a
                // 32-pixel overlay at scale 1.5 on a 96 canvas spans 0.5. Its center is mapped
                // into the content rect, so (0.5, 0.5) with content (0.167, 0.167, 0.667, 0.667)
                // lands at the canvas center.
                float normalizedWidth =
                    textureRect.width * scale / destination.width;
                float normalizedHeight =
                    textureRect.height * scale / destination.height;
                float centerX = normalizedContentRect.x +
                    normalizedCenter.x * normalizedContentRect.width;
                float centerY = normalizedContentRect.y +
                    normalizedCenter.y * normalizedContentRect.height;
                destinationRect = new Vector4(
                    centerX - normalizedWidth * 0.5f,
                    centerY - normalizedHeight * 0.5f,
                    normalizedWidth,
                    normalizedHeight);
            }

            material.SetVector(SourceRectId, sourceRect);
            material.SetVector(DestinationRectId, destinationRect);
            material.SetVector(
                CanvasSizeId,
                new Vector4(destination.width, destination.height, 0f, 0f));

            float radians = rotationDegrees * Mathf.Deg2Rad;
            material.SetVector(
                RotationSinCosId,
                new Vector4(Mathf.Sin(radians), Mathf.Cos(radians), 0f, 0f));
            // The whole texture is bound as source; the sub-rect to sample travels in _SourceRect.
            Graphics.Blit(sprite.texture, destination, material, 0);
        }

        private static Material GetMaterial()
        {
            if (compositeMaterial != null) return compositeMaterial;

            Shader shader = Shader.Find("Hidden/Fenberio/Appearance Composite");
            // A missing shader logs and returns null on every call, since nothing is cached until
            // creation succeeds.
            if (shader == null)
            {
                Debug.LogError("[SpriteOverlayComposer] Sprite composite shader was not found.");
                return null;
            }

            compositeMaterial = new Material(shader)
            {
                name = "Sprite Overlay Composite Runtime",
                hideFlags = HideFlags.HideAndDontSave
            };
            return compositeMaterial;
        }
    }
}
