/*
 * Builds one grafted plant sprite by reading each part sprite back into a texture and painting the
 * plant's root, body and head, plus any donor parts, onto a 521×512 pixel buffer. Compose first
 * works out where each part's connection anchors land on the canvas with TransformPoint. It splits
 * every grafted pair into two rotations with GetPairRotations, then paints far to near with
 * DrawPart, blending each pixel over what is already there. The pivot comes from the root, or from
 * the body when there is no root. CreateResult turns the buffer into a padded texture and sprite,
 * and the caller owns both.
 */
using System;
using System.Collections.Generic;
using Fenberio.Appearance;
using Fenberio.Farming.Hybridization;
using UnityEngine;

namespace Fenberio.Farming.Grafting
{
    /// <summary>
    /// Composes one grafted plant sprite from the plant's own parts and its donor parts,
    /// placed around the shared joint anchor.
    /// </summary>
    public static class PlantGraftPixelComposer
    {
        public const int OutputWidth = 521;
        public const int OutputHeight = 512;

        /// <summary>
        /// Spreads a separation angle, clamped to 0–180 degrees, evenly around a part's own
        /// rotation: the original part turns by minus half and the donor part by plus half.
        /// Example: rotation 10 and separation 30 give -5 and 25; a separation of 400 clamps to
        /// 180, giving -80 and 100.
        /// </summary>
        public static void GetPairRotations(
            float originalRotation,
            float separationAngle,
            out float originalPartRotation,
            out float graftedPartRotation)
        {
            float half = Mathf.Clamp(separationAngle, 0f, 180f) * 0.5f;
            originalPartRotation = originalRotation - half;
            graftedPartRotation = originalRotation + half;
        }

        /// <summary>
        /// Returns null, with resultTexture null, when the target or its head or body sprite is
        /// missing or when a readback fails. The root and every donor part are optional; the caller
        /// must destroy the returned sprite and resultTexture.
        /// </summary>
        public static Sprite Compose(
            PlantDefinition target,
            IReadOnlyList<ActivePlantPartGraft> grafts,
            float separationAngle,
            out Texture2D resultTexture,
            string resultName = "PlantPartGraft")
        {
            resultTexture = null;
            if (target?.HeadPart?.Sprite == null || target.BodyPart?.Sprite == null)
            {
                return null;
            }

            IPlantHybridPartDefinition head = target.HeadPart;
            IPlantHybridPartDefinition body = target.BodyPart;
            IPlantHybridPartDefinition root = target.RootPart;

            // Only the first graft of each kind in the list is used.
            PlantHybridPartAsset grafted(PlantHybridPartKind kind) => FindGraft(grafts, kind);
            PlantHybridPartAsset graftedHead = grafted(PlantHybridPartKind.Head);
            PlantHybridPartAsset graftedBody = grafted(PlantHybridPartKind.Body);
            PlantHybridPartAsset graftedRoot = grafted(PlantHybridPartKind.Root);

            Texture2D headTexture = Extract(head.Sprite);
            Texture2D bodyTexture = Extract(body.Sprite);
            Texture2D rootTexture = root?.Sprite != null ? Extract(root.Sprite) : null;
            Texture2D graftedHeadTexture = graftedHead?.Sprite != null ? Extract(graftedHead.Sprite) : null;
            Texture2D graftedBodyTexture = graftedBody?.Sprite != null ? Extract(graftedBody.Sprite) : null;
            Texture2D graftedRootTexture = graftedRoot?.Sprite != null ? Extract(graftedRoot.Sprite) : null;
            // Whatever was already extracted is destroyed before bailing out, so no readback
            // texture is left behind.
            if (headTexture == null || bodyTexture == null)
            {
                DestroyTextures(headTexture, bodyTexture, rootTexture, graftedHeadTexture, graftedBodyTexture, graftedRootTexture);
                return null;
            }

            Color32[] pixels = new Color32[OutputWidth * OutputHeight];
            // Same half-angle as in GetPairRotations; donor head and root are turned by +half
            // below.
            float half = Mathf.Clamp(separationAngle, 0f, 180f) * 0.5f;
            // Original and grafted parts are turned in opposite directions around their joints.
            GetPairRotations(body.Rotation, separationAngle, out float originalBodyPairRotation, out float graftedBodyRotation);

            // JointCanvasAnchor is normalized, so it is scaled into pixel coordinates on the
            // canvas.
            Vector2 jointAnchor = new(
                PlantHybridPixelComposer.JointCanvasAnchor.x * 520f,
                PlantHybridPixelComposer.JointCanvasAnchor.y * 511f);
            Vector2 bodyLowerAnchor = GetBodyLowerAnchor(body);
            // bodyConnection is where the body's lower anchor lands when the body hangs from the
            // joint by its ConnectionAnchor at its own rotation. Roots attach there, and so do
            // both bodies when a body is grafted.
            Vector2 bodyConnection = TransformPoint(
                body,
                bodyTexture,
                body.ConnectionAnchor,
                jointAnchor,
                bodyLowerAnchor,
                body.Rotation);

            // With a donor body, the original body swings by -half; without one, it keeps its own
            // rotation.
            float originalBodyRotation = graftedBodyTexture != null ? originalBodyPairRotation : body.Rotation;
            // With a donor body, both bodies stand on bodyConnection by their lower anchors, so
            // the head follows the original body's top, mapped at the swung rotation. Without a
            // donor body, the body hangs from the joint, and the joint is where the head attaches.
            Vector2 headConnection = graftedBodyTexture != null
                ? TransformPoint(body, bodyTexture, bodyLowerAnchor, bodyConnection, body.ConnectionAnchor, originalBodyRotation)
                : jointAnchor;

            // Stays 0 when there is no root; in that case it is never used, because the root draws
            // are skipped.
            float originalRootPairRotation = 0f;
            if (root != null)
            {
                GetPairRotations(root.Rotation, separationAngle, out originalRootPairRotation, out _);
            }
            GetPairRotations(head.Rotation, separationAngle, out float originalHeadPairRotation, out _);
            // An original part takes the split rotation only when a donor of that kind was
            // actually read back; otherwise it keeps its own rotation.
            float originalRootRotation = graftedRootTexture != null && root != null
                ? originalRootPairRotation
                : root != null ? root.Rotation : 0f;
            float originalHeadRotation = graftedHeadTexture != null ? originalHeadPairRotation : head.Rotation;

            // Far parts first, original colour over grafted colour next, near parts last.
            if (graftedRootTexture != null && root != null)
            {
                // A donor root is drawn only when the plant has its own root, because its rotation
                // comes from that root; it hangs from bodyConnection at root rotation + half.
                DrawPart(pixels, graftedRootTexture, graftedRoot, bodyConnection, graftedRoot.ConnectionAnchor,
                    root.Rotation + half);
            }
            if (rootTexture != null)
            {
                DrawPart(pixels, rootTexture, root, bodyConnection, root.ConnectionAnchor, originalRootRotation);
            }
            if (graftedBodyTexture != null)
            {
                // The donor body's own lower anchor, which may differ from the original's, is
                // pinned to bodyConnection.
                DrawPart(pixels, graftedBodyTexture, graftedBody, bodyConnection, GetBodyLowerAnchor(graftedBody), graftedBodyRotation);
            }
            // The original body is always drawn, and after the donor body, so it appears in front
            // of it.
            DrawPart(
                pixels,
                bodyTexture,
                body,
                graftedBodyTexture != null ? bodyConnection : jointAnchor,
                graftedBodyTexture != null ? bodyLowerAnchor : body.ConnectionAnchor,
                originalBodyRotation);
            if (graftedHeadTexture != null)
            {
                // The donor head sits on the same headConnection as the original head, turned by
                // +half.
                DrawPart(pixels, graftedHeadTexture, graftedHead, headConnection, graftedHead.ConnectionAnchor,
                    head.Rotation + half);
            }
            DrawPart(pixels, headTexture, head, headConnection, head.ConnectionAnchor, originalHeadRotation);

            // The pivot uses the same placement the part was painted with, so the composite keeps
            // standing on the root's, or else the body's, sprite pivot.
            Vector2 pivot = rootTexture != null
                ? GetOutputPivot(root, rootTexture, bodyConnection, root.ConnectionAnchor, originalRootRotation)
                : GetOutputPivot(
                    body,
                    bodyTexture,
                    graftedBodyTexture != null ? bodyConnection : jointAnchor,
                    graftedBodyTexture != null ? bodyLowerAnchor : body.ConnectionAnchor,
                    originalBodyRotation);

            DestroyTextures(headTexture, bodyTexture, rootTexture, graftedHeadTexture, graftedBodyTexture, graftedRootTexture);
            return CreateResult(pixels, body.Sprite.pixelsPerUnit, pivot, resultName, out resultTexture);
        }

        /// <summary>
        /// Scans in list order and returns the donor part of the first non-null graft of that kind;
        /// a null list or no match gives null.
        /// </summary>
        private static PlantHybridPartAsset FindGraft(IReadOnlyList<ActivePlantPartGraft> grafts, PlantHybridPartKind kind)
        {
            for (int i = 0; grafts != null && i < grafts.Count; i++)
            {
                ActivePlantPartGraft graft = grafts[i];
                if (graft != null && graft.PartKind == kind)
                {
                    return graft.DonorPart;
                }
            }
            return null;
        }

        /// <summary>
        /// Three-part visuals supply an explicit lower anchor; any other part defaults to
        /// bottom-centre, (0.5, 0) normalized.
        /// </summary>
        private static Vector2 GetBodyLowerAnchor(IPlantHybridPartDefinition part)
        {
            return part is IPlantThreePartVisualDefinition threePart
                ? threePart.LowerConnectionAnchor
                : new Vector2(0.5f, 0f);
        }

        /// <summary>
        /// Maps a normalized point of a part onto the canvas, relative to where the part's
        /// anchor is placed, after applying the part's scale and rotation.
        /// </summary>
        private static Vector2 TransformPoint(
            IPlantHybridPartDefinition part,
            Texture2D texture,
            Vector2 sourceAnchorNormalized,
            Vector2 destinationAnchor,
            Vector2 sourcePointNormalized,
            float rotation)
        {
            // Both points are converted in the same texture, so the offset is in source pixels
            // before scale and rotation. Example: on a 64×64 texture, anchor (0.5, 1) and point
            // (0.5, 0) give an offset of (0, -63); at scale 1 and rotation 0 the point lands 63
            // pixels below destinationAnchor.
            Vector2 anchor = ToPixel(sourceAnchorNormalized, texture);
            Vector2 point = ToPixel(sourcePointNormalized, texture);
            return destinationAnchor + Rotate(Vector2.Scale(point - anchor, part.Scale), rotation);
        }

        /// <summary>
        /// Inverse-rotates the output canvas into the source texture; this produces
        /// a gapless rotated part without Texture2D.GetPixelBilinear.
        /// </summary>
        private static void DrawPart(
            Color32[] destination,
            Texture2D sourceTexture,
            IPlantHybridPartDefinition part,
            Vector2 destinationAnchor,
            Vector2 sourceAnchorNormalized,
            float rotation)
        {
            int sourceWidth = sourceTexture.width;
            int sourceHeight = sourceTexture.height;
            // Reading the pixels once per part lets the inner loop index a plain row-major array,
            // with row 0 at the bottom.
            Color32[] source = sourceTexture.GetPixels32();
            Vector2 sourceAnchor = ToPixel(sourceAnchorNormalized, sourceTexture);
            Vector2 scale = part.Scale;
            // The negated angle turns each canvas offset back by -rotation, the inverse of Rotate.
            // Each output pixel therefore looks up exactly one source pixel, and no holes appear.
            float radians = -rotation * Mathf.Deg2Rad;
            float sin = Mathf.Sin(radians);
            float cos = Mathf.Cos(radians);

            for (int y = 0; y < OutputHeight; y++)
            {
                for (int x = 0; x < OutputWidth; x++)
                {
                    Vector2 relative = new(x - destinationAnchor.x, y - destinationAnchor.y);
                    float unscaledX = relative.x * cos - relative.y * sin;
                    float unscaledY = relative.x * sin + relative.y * cos;
                    // Undoes the scale, shifts the point into source space around the anchor and
                    // rounds to the nearest texel; this is nearest-neighbour sampling.
                    int sourceX = Mathf.RoundToInt(unscaledX / scale.x + sourceAnchor.x);
                    int sourceY = Mathf.RoundToInt(unscaledY / scale.y + sourceAnchor.y);
                    // Canvas pixels that map outside the source are left untouched.
                    if (sourceX < 0 || sourceY < 0 || sourceX >= sourceWidth || sourceY >= sourceHeight)
                    {
                        continue;
                    }

                    Color32 color = source[sourceY * sourceWidth + sourceX];
                    // Fully transparent texels are skipped, so they never change pixels drawn by
                    // earlier parts.
                    if (color.a == 0)
                    {
                        continue;
                    }

                    int index = y * OutputWidth + x;
                    // Blending over the existing pixel lets later, nearer parts cover earlier ones
                    // while keeping semi-transparent edges.
                    destination[index] = AlphaBlend(destination[index], color);
                }
            }
        }

        /// <summary>
        /// Places the sprite pivot, given in source pixels, with the same anchor, scale and
        /// rotation DrawPart uses. It then divides by the canvas size and clamps to 0–1, so a pivot
        /// off the canvas is pinned to the edge.
        /// </summary>
        private static Vector2 GetOutputPivot(
            IPlantHybridPartDefinition part,
            Texture2D texture,
            Vector2 destinationAnchor,
            Vector2 sourceAnchorNormalized,
            float rotation)
        {
            Vector2 sourceAnchor = ToPixel(sourceAnchorNormalized, texture);
            Vector2 pivotRelative = Vector2.Scale(part.Sprite.pivot - sourceAnchor, part.Scale);
            Vector2 pivotPosition = destinationAnchor + Rotate(pivotRelative, rotation);
            return new Vector2(
                Mathf.Clamp01(pivotPosition.x / OutputWidth),
                Mathf.Clamp01(pivotPosition.y / OutputHeight));
        }

        /// <summary>
        /// Rotates counterclockwise by rotation degrees: with the angle negated, the formula works
        /// out to x·cosθ − y·sinθ, x·sinθ + y·cosθ. Example: rotation 90 maps (1, 0) to (0, 1).
        /// </summary>
        private static Vector2 Rotate(Vector2 value, float rotation)
        {
            float radians = -rotation * Mathf.Deg2Rad;
            float sin = Mathf.Sin(radians);
            float cos = Mathf.Cos(radians);
            return new Vector2(value.x * cos + value.y * sin, -value.x * sin + value.y * cos);
        }

        /// <summary>
        /// Normalized 0 maps to the first pixel index and 1 to the last, so on a texture 64 pixels
        /// wide, 0.5 becomes 31.5; Max keeps a zero-size texture from giving a negative span.
        /// </summary>
        private static Vector2 ToPixel(Vector2 normalized, Texture2D texture)
        {
            return new Vector2(
                normalized.x * Mathf.Max(0, texture.width - 1),
                normalized.y * Mathf.Max(0, texture.height - 1));
        }

        /// <summary>
        /// Gets pixel data through SpriteOverlayComposer with no overlay layers and keeps only its
        /// out texture, which the caller must destroy. Any returned sprite that is not the input is
        /// destroyed at once.
        /// </summary>
        private static Texture2D Extract(Sprite sprite)
        {
            if (sprite == null)
            {
                return null;
            }
            Sprite ignored = SpriteOverlayComposer.Compose(
                sprite, Array.Empty<SpriteOverlayLayer>(), out Texture2D texture, "GraftPartReadback", false, false);
            if (ignored != null && ignored != sprite)
            {
                DestroyRuntimeObject(ignored);
            }
            if (texture != null)
            {
                texture.filterMode = FilterMode.Point;
            }
            return texture;
        }

        private static Sprite CreateResult(
            Color32[] pixels,
            float pixelsPerUnit,
            Vector2 pivot,
            string resultName,
            out Texture2D resultTexture)
        {
            // A blank or whitespace name falls back to the default; otherwise the name is trimmed
            // and used for both runtime objects.
            string safeName = string.IsNullOrWhiteSpace(resultName) ? "PlantPartGraft" : resultName.Trim();
            // The buffer is padded by CompositeSpriteCanvasPadding, and the pivot is re-expressed
            // for the larger size using the padding offsets.
            Color32[] paddedPixels = CompositeSpriteCanvasPadding.ExpandPixels(
                pixels, OutputWidth, OutputHeight,
                out int width, out int height, out int padLeft, out int padBottom);
            Vector2 stablePivot = CompositeSpriteCanvasPadding.AdjustNormalizedPivot(
                pivot, OutputWidth, OutputHeight, width, height, padLeft, padBottom);
            resultTexture = new Texture2D(width, height, TextureFormat.RGBA32, false)
            {
                name = safeName + "_Texture_Runtime"
            };
            // Point filtering and clamp wrapping keep hard pixel edges; DontSave keeps both
            // runtime objects out of saved scenes, so the caller must free them.
            resultTexture.filterMode = FilterMode.Point;
            resultTexture.wrapMode = TextureWrapMode.Clamp;
            resultTexture.hideFlags = HideFlags.DontSave;
            resultTexture.SetPixels32(paddedPixels);
            resultTexture.Apply(false, false);
            // Pixels per unit comes from the original body sprite, with a floor of 1.
            Sprite sprite = Sprite.Create(
                resultTexture,
                new Rect(0f, 0f, width, height),
                stablePivot,
                Mathf.Max(1f, pixelsPerUnit),
                0,
                SpriteMeshType.FullRect);
            sprite.name = safeName + "_Sprite_Runtime";
            sprite.hideFlags = HideFlags.DontSave;
            return sprite;
        }

        private static void DestroyTextures(params Texture2D[] textures)
        {
            for (int i = 0; textures != null && i < textures.Length; i++)
            {
                DestroyRuntimeObject(textures[i]);
            }
        }

        /// <summary>
        /// Destroy is deferred and meant for play mode; outside play mode, DestroyImmediate is used
        /// instead.
        /// </summary>
        private static void DestroyRuntimeObject(UnityEngine.Object value)
        {
            if (value == null)
            {
                return;
            }
            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(value);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(value);
            }
        }

        /// <summary>
        /// Standard "over" compositing with a non-premultiplied result: alpha is fa + ba(1−fa), and
        /// each channel is the alpha-weighted mix divided by that alpha. Example: red at alpha 128
        /// over opaque blue gives (128, 0, 127, 255).
        /// </summary>
        private static Color32 AlphaBlend(Color32 background, Color32 foreground)
        {
            float foregroundAlpha = foreground.a / 255f;
            float backgroundAlpha = background.a / 255f;
            float alpha = foregroundAlpha + backgroundAlpha * (1f - foregroundAlpha);
            byte Blend(byte bg, byte fg)
            {
                return (byte)Mathf.Clamp(
                    Mathf.RoundToInt((fg * foregroundAlpha + bg * backgroundAlpha * (1f - foregroundAlpha)) / alpha),
                    0, 255);
            }

            // This guard runs before any Blend call, so Blend never divides by a near-zero alpha.
            if (alpha <= 0.0001f)
            {
                return new Color32(0, 0, 0, 0);
            }
            return new Color32(
                Blend(background.r, foreground.r),
                Blend(background.g, foreground.g),
                Blend(background.b, foreground.b),
                (byte)Mathf.Clamp(Mathf.RoundToInt(alpha * 255f), 0, 255));
        }
    }
}
