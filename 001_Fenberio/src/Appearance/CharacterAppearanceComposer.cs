/*
 * Turns a skin sprite plus optional clothing and hat into one composed character sprite. It
 * chooses each outfit's front or back sprite, builds at most one overlay layer per outfit,
 * clothing first and hat second, and computes a replacement pivot when the clothing asks for it.
 * The result is handed to SpriteOverlayComposer. The three public entry points differ only in
 * whether the back-facing sprite is used and whether the canvas is 512 or 1024 pixels. Outfit
 * scales and display sizes are always measured against the 512 reference canvas, even on the
 * expanded path.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Fenberio.Appearance
{
    /// <summary>
    /// 将角色皮肤、帽子和衣服合成为单张角色构图。
    /// 设计原因：局内角色、角色预览和局外界面必须复用同一套逐层绘制结果。
    /// </summary>
    public static class CharacterAppearanceComposer
    {
        /// <summary>
        /// Reference canvas side in pixels: ResolveCanvasScale maps an outfit's longest side to it,
        /// and it is always passed as the last size argument to the overlay composer.
        /// </summary>
        public const int DefaultCanvasSize = 512;
        /// <summary>
        /// Only the ComposeExpanded path uses this canvas size.
        /// </summary>
        public const int ExpandedCanvasSize = 1024;

        /// <summary>
        /// 将帽子和衣服合成到基础皮肤上。
        /// 根据轴心配置或合成后的 alpha 包围盒生成显示区域，保持旧调用的默认前向素材和 512x512 画布。
        /// </summary>
        /// <param name="baseSprite">角色皮肤基础图。</param>
        /// <param name="clothing">要叠加的衣服。</param>
        /// <param name="hat">要叠加的帽子。</param>
        /// <param name="texture">返回与合成图关联的纹理。</param>
        /// <returns>合成后的完整角色图；无有效叠加层时返回原皮肤图。</returns>
        public static Sprite Compose(
            Sprite baseSprite,
            CharacterOutfitDefinition clothing,
            CharacterOutfitDefinition hat,
            out Texture2D texture)
        {
            // Front-facing sprites on the 512 canvas.
            return ComposeInternal(
                baseSprite,
                clothing,
                hat,
                false,
                false,
                out texture);
        }

        /// <summary>
        /// 按角色实际朝向合成衣服和帽子。
        /// 设计原因：背面 Sprite 资产不可变，必须在合成阶段替换或排除原本面向正面的装扮素材。
        /// </summary>
        /// <param name="baseSprite">当前朝向使用的角色皮肤图。</param>
        /// <param name="clothing">要叠加的衣服。</param>
        /// <param name="hat">要叠加的帽子。</param>
        /// <param name="isBackSprite">当前朝向是否为背面，背面会采用背面的轴心配置。</param>
        /// <param name="texture">返回与合成图关联的纹理。</param>
        /// <returns>合成后的完整角色图；无有效叠加层时返回原皮肤图。</returns>
        public static Sprite Compose(
            Sprite baseSprite,
            CharacterOutfitDefinition clothing,
            CharacterOutfitDefinition hat,
            bool isBackSprite,
            out Texture2D texture)
        {
            return ComposeInternal(
                baseSprite,
                clothing,
                hat,
                isBackSprite,
                false,
                out texture);
        }

        /// <summary>
        /// 为玩家预留局外装扮可能的出界空间。
        /// 设计原因：玩家局外有角色编辑能力，正式局内需要保留完整装扮；敌人仍沿用默认画布和中心点。
        /// </summary>
        /// <param name="baseSprite">局外角色皮肤图。</param>
        /// <param name="clothing">要叠加的衣服。</param>
        /// <param name="hat">要叠加的帽子。</param>
        /// <param name="isBackSprite">当前朝向是否为背面。</param>
        /// <param name="texture">返回扩大后的合成纹理。</param>
        /// <returns>扩大画布并保持原五点锚定的角色合成图。</returns>
        public static Sprite ComposeExpanded(
            Sprite baseSprite,
            CharacterOutfitDefinition clothing,
            CharacterOutfitDefinition hat,
            bool isBackSprite,
            out Texture2D texture)
        {
            return ComposeInternal(
                baseSprite,
                clothing,
                hat,
                isBackSprite,
                true,
                out texture);
        }

        private static Sprite ComposeInternal(
            Sprite baseSprite,
            CharacterOutfitDefinition clothing,
            CharacterOutfitDefinition hat,
            bool isBackSprite,
            bool useExpandedPlayerCanvas,
            out Texture2D texture)
        {
            // Clothing is added before the hat, so the hat layer comes later in the list handed to
            // the overlay composer; changing this order changes the layer order.
            List<SpriteOverlayLayer> layers = new List<SpriteOverlayLayer>(2);
            AddLayer(layers, clothing, isBackSprite);
            AddLayer(layers, hat, isBackSprite);

            // Stays null unless the clothing opts into using its own pivot; null is passed through
            // unchanged.
            Vector2? compositePivot = ResolveCompositePivot(
                baseSprite,
                clothing,
                isBackSprite);

            int canvasSize = useExpandedPlayerCanvas
                ? ExpandedCanvasSize
                : DefaultCanvasSize;

            // Only the first size argument changes with the flag; the second stays 512, so outfit
            // positions computed against 512 are unchanged on the 1024 canvas.
            return SpriteOverlayComposer.Compose(
                baseSprite,
                layers,
                out texture,
                "Appearance",
                0,
                false,
                compositePivot,
                new Vector2Int(canvasSize, canvasSize),
                new Vector2Int(DefaultCanvasSize, DefaultCanvasSize));
        }

        private static void AddLayer(
            ICollection<SpriteOverlayLayer> layers,
            CharacterOutfitDefinition outfit,
            bool isBackSprite)
        {
            // A missing outfit, an outfit excluded from back sprites, or an outfit with no sprite
            // adds no layer at all.
            Sprite outfitSprite = ResolveSprite(outfit, isBackSprite);
            if (outfitSprite == null)
            {
                return;
            }

            // outfit.Scale is already clamped to at least 0.01 by the definition's getter before
            // it reaches ResolveCanvasScale.
            layers.Add(new SpriteOverlayLayer(
                outfitSprite,
                outfit.NormalizedPosition,
                ResolveCanvasScale(outfitSprite, outfit.Scale),
                0f));
        }

        /// <summary>
        /// 按角色朝向解析装扮实际用于合成的 Sprite。
        /// 设计原因：编辑界面需要预览与局内一致的前后素材资产选择结果。
        /// </summary>
        public static Sprite ResolveOutfitSprite(
            CharacterOutfitDefinition outfit,
            bool isBackSprite)
        {
            // Exposes the same front/back choice the composition uses, so previews pick the same
            // sprite as the composed result.
            return ResolveSprite(outfit, isBackSprite);
        }

        /// <summary>
        /// 根据装扮配置和实际合成到 512x512 画布的尺寸推导合成图中心点。
        /// 设计原因：不同尺寸的装扮以归一化位置对齐，同时可保留衣服自身轴心相对位置。
        /// </summary>
        /// <param name="baseSprite">被装扮的角色皮肤 Sprite。</param>
        /// <param name="clothing">衣服配置；为空时不根据衣服轴心调整合成图中心。</param>
        /// <param name="isBackSprite">是否按背面 Sprite 计算衣服显示尺寸。</param>
        /// <returns>可回传给「角色默认轴心」的归一化中心点。</returns>
        public static Vector2? ResolveCompositePivot(
            Sprite baseSprite,
            CharacterOutfitDefinition clothing,
            bool isBackSprite)
        {
            // Any of these cases returns null, which leaves the pivot choice to the overlay
            // composer.
            if (baseSprite == null ||
                clothing == null ||
                !clothing.UseClothingPivotAsCompositePivot)
            {
                return null;
            }

            Sprite clothingSprite = ResolveSprite(clothing, isBackSprite);
            if (clothingSprite == null)
            {
                return null;
            }

            // Pivot as a fraction of the sprite rect; Max(1) keeps an empty rect from dividing by
            // zero. A pivot at the bottom centre gives (0.5, 0).
            Vector2 clothingPivotRatio = new Vector2(
                clothingSprite.pivot.x /
                    Mathf.Max(1f, clothingSprite.rect.width),
                clothingSprite.pivot.y /
                    Mathf.Max(1f, clothingSprite.rect.height));

            float clothingRenderScale = ResolveCanvasScale(
                clothingSprite,
                clothing.Scale);
            // Clothing size as a fraction of the 512 canvas. For example, a 256x128 texture rect
            // at scale 1 gets a render scale of 512/256 = 2, so its display size is (1, 0.5).
            Vector2 clothingDisplaySize = new Vector2(
                clothingSprite.textureRect.width * clothingRenderScale / DefaultCanvasSize,
                clothingSprite.textureRect.height * clothingRenderScale / DefaultCanvasSize);

            // 衣服中心保持配置的归一化位置；再用衣服自身轴心反推绘制原点，得到 512 画布中心点。
            Vector2 clothingDrawOrigin =
                clothing.NormalizedPosition - clothingDisplaySize * 0.5f;
            // Continuing the example at position (0.5, 0.5): the draw origin is (0, 0.25), and
            // adding pivot (0.5, 0) times size (1, 0.5) gives pivot (0.5, 0.25).
            return clothingDrawOrigin + Vector2.Scale(clothingPivotRatio, clothingDisplaySize);
        }

        /// <summary>
        /// 将装扮配置倍率转换为指向 512 画布的真实缩放。
        /// 设计原因：装扮 Sprite 的原始纹理可能大于或小于角色 Sprite，统一到共享画布后倍率才具有稳定视觉含义。
        /// </summary>
        /// <param name="sprite">要绘制到画布上的装扮 Sprite。</param>
        /// <param name="configuredScale">装扮资产中配置的统一倍率。</param>
        /// <returns>画布归一化之后使用的最终缩放值；配置为 1 时装扮以原始纹理大小显示并按锚点对齐。</returns>
        public static float ResolveCanvasScale(Sprite sprite, float configuredScale)
        {
            if (sprite == null)
            {
                // Without a sprite there is no texture size to normalise by, so only the clamped
                // configured scale is returned.
                return Mathf.Max(0.01f, configuredScale);
            }

            // The longer side decides the scale. A 1024x512 texture at scale 1 gets 0.5, so its
            // 1024 side covers 512 canvas pixels; Max(1) avoids dividing by zero.
            float outfitTextureSize = Mathf.Max(
                1f,
                Mathf.Max(sprite.textureRect.width, sprite.textureRect.height));
            return Mathf.Max(0.01f, configuredScale) *
                DefaultCanvasSize / outfitTextureSize;
        }

        private static Sprite ResolveSprite(
            CharacterOutfitDefinition outfit,
            bool isBackSprite)
        {
            // An outfit excluded from back sprites returns null here even if it has a BackSprite,
            // so it vanishes from back-facing compositions.
            if (outfit == null ||
                (isBackSprite && !outfit.ComposeOnBackSprite))
            {
                return null;
            }

            // On the back-facing path, a missing BackSprite falls back to the front Sprite.
            return isBackSprite && outfit.BackSprite != null
                ? outfit.BackSprite
                : outfit.Sprite;
        }
    }
}
