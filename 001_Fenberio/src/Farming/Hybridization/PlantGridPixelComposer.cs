/*
 * Paints the root, body and head sprites onto one 521-by-512 pixel canvas, fitting each module
 * into the canvas rectangle its grid cells cover, and returns a new runtime sprite. Each sprite is
 * first read back into a temporary readable texture by Extract. DrawModule then maps every canvas
 * pixel back into the source through rotation and scale and blends each hit over what is already
 * there, so the order root, body, head puts the head on top. A root with a sprite also sets the
 * output pivot and the pixels per unit. CreateResult pads the canvas, adjusts the pivot to match,
 * and wraps the pixels in a point-filtered texture and sprite that the caller owns.
 */
using Fenberio.Appearance;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Fenberio.Farming.Hybridization
{
    public static class PlantGridPixelComposer
    {
        /// <summary>
        /// Records where a module was placed so the root's pivot can be sent through the same
        /// mapping afterwards.
        /// </summary>
        private readonly struct ModuleTransform
        {
            public ModuleTransform(Vector2 center, Vector2 sourceCenter, Vector2 scale, float rotation)
            {
                Center = center;
                SourceCenter = sourceCenter;
                Scale = scale;
                Rotation = rotation;
            }

            public Vector2 Center { get; }
            public Vector2 SourceCenter { get; }
            public Vector2 Scale { get; }
            public float Rotation { get; }
        }

        public static Sprite Compose(
            PlantHybridPartAsset head,
            PlantHybridPartAsset body,
            PlantHybridPartAsset root,
            PlantGridAssemblyDefinition assembly,
            out Texture2D resultTexture,
            string resultName = "PlantGridComposite")
        {
            resultTexture = null;
            if (head?.Sprite == null || body?.Sprite == null ||
                root == null || assembly == null)
            {
                return null;
            }

            // A root without a sprite is just not drawn. Head and body textures are required, and
            // if either fails every texture already made is freed.
            Texture2D rootTexture = root.Sprite != null ? Extract(root.Sprite) : null;
            Texture2D bodyTexture = Extract(body.Sprite);
            Texture2D headTexture = Extract(head.Sprite);
            if (bodyTexture == null || headTexture == null)
            {
                DestroyRuntimeObject(rootTexture);
                DestroyRuntimeObject(bodyTexture);
                DestroyRuntimeObject(headTexture);
                return null;
            }

            // A new array is all zero, that is fully transparent, and AlphaBlend treats that as
            // empty background.
            var output = new Color32[521 * 512];
            // The pivot is bottom-centre unless a root sprite supplies one.
            Vector2 outputPivot = new Vector2(0.5f, 0f);

            if (rootTexture != null)
            {
                DrawModule(output, rootTexture, root, assembly.RootOrigin, out ModuleTransform transform);
                outputPivot = GetOutputPivot(root, rootTexture, transform);
            }
            DrawModule(output, bodyTexture, body, assembly.BodyOrigin, out ModuleTransform _);
            DrawModule(output, headTexture, head, assembly.HeadOrigin, out ModuleTransform _);

            // Pixels per unit come from the root sprite, or from the body when there is no root
            // sprite.
            float pixelsPerUnit = root.Sprite != null ? root.Sprite.pixelsPerUnit : body.Sprite.pixelsPerUnit;

            // The readback textures are only needed while drawing.
            DestroyRuntimeObject(rootTexture);
            DestroyRuntimeObject(bodyTexture);
            DestroyRuntimeObject(headTexture);
            return CreateResult(output, pixelsPerUnit, outputPivot, resultName, out resultTexture);
        }

        private static void DrawModule(
            Color32[] destination,
            Texture2D sourceTexture,
            PlantHybridPartAsset part,
            Vector2Int origin,
            out ModuleTransform transform)
        {
            Rect bounds = GetPixelBounds(part.GridCells, origin);
            // Fits the source inside the bounds at its own aspect with a 10% margin. Example: a
            // 64×64 source in one cell of about 173.7×128 gives min(2.71, 2.0)×0.9 = 1.8.
            float baseScale = Mathf.Min(
                bounds.width / Mathf.Max(1f, sourceTexture.width),
                bounds.height / Mathf.Max(1f, sourceTexture.height)) * 0.9f;
            // The part's own scale multiplies this. A zero or negative result is clamped to 0.001,
            // so it shrinks the module instead of mirroring it and keeps the divisions below
            // nonzero.
            Vector2 scale = new Vector2(
                Mathf.Max(0.001f, baseScale * part.Scale.x),
                Mathf.Max(0.001f, baseScale * part.Scale.y));
            Vector2 center = bounds.center;
            Vector2 sourceCenter = new Vector2(
                (sourceTexture.width - 1f) * 0.5f,
                (sourceTexture.height - 1f) * 0.5f);
            transform = new ModuleTransform(center, sourceCenter, scale, part.Rotation);

            Color32[] source = sourceTexture.GetPixels32();
            // Inverse mapping: each canvas pixel is turned by the negative angle to find its
            // source, so the module appears turned by +Rotation, counterclockwise with y up.
            float angle = -part.Rotation * Mathf.Deg2Rad;
            float sin = Mathf.Sin(angle);
            float cos = Mathf.Cos(angle);

            // Every canvas pixel is visited for each module, 521×512 per call, whatever the
            // module's size.
            for (int y = 0; y < 512; y++)
            {
                for (int x = 0; x < 521; x++)
                {
                    Vector2 output = new Vector2(x - center.x, y - center.y);
                    float rotatedX = output.x * cos - output.y * sin;
                    float rotatedY = output.x * sin + output.y * cos;
                    // Rounding gives nearest-neighbour sampling.
                    int sourceX = Mathf.RoundToInt(rotatedX / scale.x + sourceCenter.x);
                    int sourceY = Mathf.RoundToInt(rotatedY / scale.y + sourceCenter.y);
                    if (sourceX < 0 || sourceY < 0 ||
                        sourceX >= sourceTexture.width || sourceY >= sourceTexture.height)
                    {
                        continue;
                    }

                    Color32 foreground = source[sourceY * sourceTexture.width + sourceX];
                    // Fully transparent source pixels leave the canvas unchanged.
                    if (foreground.a == 0)
                        continue;

                    int index = y * 521 + x;
                    destination[index] = AlphaBlend(destination[index], foreground);
                }
            }
        }

        /// <summary>
        /// Turns the part's placed cells into a canvas rectangle. A cell is 521/3 ≈ 173.67 by 512/4
        /// = 128 pixels, and y=0 is the bottom row. Example: origin (0,1) with offsets (1,0),(1,1)
        /// gives x from 173.67 to 347.33 and y from 128 to 384.
        /// </summary>
        private static Rect GetPixelBounds(IReadOnlyList<PlantGridCellDefinition> cells, Vector2Int origin)
        {
            int minX = int.MaxValue;
            int minY = int.MaxValue;
            int maxX = int.MinValue;
            int maxY = int.MinValue;
            for (int i = 0; i < cells.Count; i++)
            {
                if (cells[i] == null) continue;
                Vector2Int cell = origin + cells[i].Offset;
                minX = Mathf.Min(minX, cell.x);
                minY = Mathf.Min(minY, cell.y);
                maxX = Mathf.Max(maxX, cell.x);
                maxY = Mathf.Max(maxY, cell.y);
            }
            // With no non-null cells, the origin's single cell is used.
            if (minX == int.MaxValue)
            {
                minX = maxX = origin.x;
                minY = maxY = origin.y;
            }

            float cellWidth = 521f / 3f;
            float cellHeight = 512f / 4f;
            return Rect.MinMaxRect(
                minX * cellWidth,
                minY * cellHeight,
                (maxX + 1) * cellWidth,
                (maxY + 1) * cellHeight);
        }

        /// <summary>
        /// Sends the root sprite's pivot forward through the module's transform. It takes the
        /// offset from the source centre, scales it, turns it by +Rotation as DrawModule does, and
        /// adds the placed centre, then normalises by the canvas size and clamps to 0..1.
        /// </summary>
        private static Vector2 GetOutputPivot(
            PlantHybridPartAsset root,
            Texture2D sourceTexture,
            ModuleTransform transform)
        {
            Vector2 offset = Vector2.Scale(root.Sprite.pivot - transform.SourceCenter, transform.Scale);
            float angle = -transform.Rotation * Mathf.Deg2Rad;
            float sin = Mathf.Sin(angle);
            float cos = Mathf.Cos(angle);
            Vector2 rotated = new Vector2(
                offset.x * cos + offset.y * sin,
                -offset.x * sin + offset.y * cos);
            Vector2 outputCenter = transform.Center + rotated;
            return new Vector2(
                Mathf.Clamp01(outputCenter.x / 521f),
                Mathf.Clamp01(outputCenter.y / 512f));
        }

        private static Sprite CreateResult(
            Color32[] output,
            float pixelsPerUnit,
            Vector2 pivot,
            string resultName,
            out Texture2D resultTexture)
        {
            // A blank name falls back to the default.
            string resolvedResultName = string.IsNullOrWhiteSpace(resultName)
                ? "PlantGridComposite"
                : resultName.Trim();
            // ExpandPixels returns a padded copy along with its size and its left and bottom
            // insets, and the pivot is then adjusted with those same values.
            Color32[] expanded = CompositeSpriteCanvasPadding.ExpandPixels(
                output, 521, 512, out int expandedWidth, out int expandedHeight,
                out int left, out int bottom);
            Vector2 resultPivot = CompositeSpriteCanvasPadding.AdjustNormalizedPivot(
                pivot, 521, 512, expandedWidth, expandedHeight, left, bottom);
            resultTexture = new Texture2D(
                expandedWidth, expandedHeight, TextureFormat.RGBA32, false)
            {
                name = resolvedResultName + "_Texture_Runtime"
            };
            // Point filtering and clamping keep hard pixel edges, and DontSave keeps the runtime
            // objects out of saved scenes and assets.
            resultTexture.filterMode = FilterMode.Point;
            resultTexture.wrapMode = TextureWrapMode.Clamp;
            resultTexture.hideFlags = HideFlags.DontSave;
            resultTexture.SetPixels32(expanded);
            // Uploads the pixels without mipmaps and leaves the texture readable on the CPU.
            resultTexture.Apply(false, false);

            // Pixels per unit is floored at 1, and FullRect makes the sprite a plain quad over the
            // whole padded texture.
            Sprite sprite = Sprite.Create(
                resultTexture,
                new Rect(0, 0, expandedWidth, expandedHeight),
                resultPivot,
                Mathf.Max(1f, pixelsPerUnit),
                0u,
                SpriteMeshType.FullRect);
            sprite.name = resolvedResultName + "_Sprite_Runtime";
            sprite.hideFlags = HideFlags.DontSave;
            return sprite;
        }

        /// <summary>
        /// Gets a readable copy of a sprite's pixels by running the overlay composer with no
        /// layers. Only its texture is kept, and the sprite it makes is destroyed unless it is the
        /// input itself.
        /// </summary>
        private static Texture2D Extract(Sprite sprite)
        {
            if (sprite == null)
                return null;
            Sprite readable = SpriteOverlayComposer.Compose(
                sprite, Array.Empty<SpriteOverlayLayer>(), out Texture2D texture,
                "GridHybridReadback", false, false);
            if (readable != null && readable != sprite)
                DestroyRuntimeObject(readable);
            if (texture != null)
                texture.filterMode = FilterMode.Point;
            return texture;
        }

        /// <summary>
        /// Source-over blend on straight, non-premultiplied colour. Example: red at alpha 128 over
        /// opaque blue gives alpha 255, red 128 and blue 127.
        /// </summary>
        private static Color32 AlphaBlend(Color32 background, Color32 foreground)
        {
            float foregroundAlpha = foreground.a / 255f;
            float backgroundAlpha = background.a / 255f;
            float resultAlpha = foregroundAlpha + backgroundAlpha * (1f - foregroundAlpha);
            byte Blend(byte backgroundChannel, byte foregroundChannel)
            {
                return (byte)Mathf.Clamp(Mathf.RoundToInt(
                    (foregroundChannel * foregroundAlpha +
                     backgroundChannel * backgroundAlpha * (1f - foregroundAlpha)) / resultAlpha),
                    0, 255);
            }

            // Guards the division in Blend when both pixels are effectively transparent; Blend is
            // only called after this check.
            if (resultAlpha <= 0.0001f)
                return new Color32(0, 0, 0, 0);
            return new Color32(
                Blend(background.r, foreground.r),
                Blend(background.g, foreground.g),
                Blend(background.b, foreground.b),
                (byte)Mathf.Clamp(Mathf.RoundToInt(resultAlpha * 255f), 0, 255));
        }

        private static void DestroyRuntimeObject(UnityEngine.Object value)
        {
            if (value == null)
                return;
            // Destroy is deferred and meant for play mode; in edit mode DestroyImmediate frees the
            // object at once.
            if (Application.isPlaying)
                UnityEngine.Object.Destroy(value);
            else
                UnityEngine.Object.DestroyImmediate(value);
        }
    }
}
