/*
 * Shows the selected skin with its selected clothing and hat composed into a UI Image, refreshing
 * on enable and on each CharacterAppearanceSelection.Changed event. Refresh builds the new sprite
 * and texture, assigns them, and only then destroys the previous pair, so the Image never points
 * at a destroyed sprite. The component owns the composed sprite only when the composer produced a
 * texture, and releases what it owns on destroy.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Fenberio.Appearance
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Image))]
    [AddComponentMenu("Fenberio/UI/Selected Character Composite Image")]
    public sealed class SelectedCharacterCompositeImage : MonoBehaviour
    {
        private Image targetImage;
        private Sprite runtimeSprite;
        private Texture2D runtimeTexture;

        private void Awake()
        {
            targetImage = GetComponent<Image>();
        }

        private void OnEnable()
        {
            CharacterAppearanceSelection.Changed += Refresh;
            Refresh();
        }

        private void OnDisable()
        {
            CharacterAppearanceSelection.Changed -= Refresh;
        }

        private void OnDestroy()
        {
            ReleaseRuntimeAssets();
        }

        public void Refresh()
        {
            targetImage ??= GetComponent<Image>();
            if (targetImage == null) return;

            CharacterAppearanceCatalog catalog = CharacterAppearanceCatalog.LoadDefault();
            if (catalog == null) return;

            CharacterAppearanceSelection.EnsureDefaults(catalog);
            CharacterSkinDefinition skin = catalog.FindSkin(CharacterAppearanceSelection.SkinId);
            // A missing skin or skin sprite leaves the image as it was.
            if (skin == null || skin.Sprite == null) return;

            CharacterOutfitDefinition clothing = catalog.FindOutfit(
                CharacterAppearanceSelection.ClothingId,
                CharacterOutfitSlot.Clothing);
            CharacterOutfitDefinition hat = catalog.FindOutfit(
                CharacterAppearanceSelection.HatId,
                CharacterOutfitSlot.Hat);

            Sprite composed = CharacterAppearanceComposer.Compose(
                skin.Sprite,
                clothing,
                hat,
                isBackSprite: false,
                out Texture2D composedTexture);
            // A null result also keeps the previous sprite and its owned assets.
            if (composed == null) return;

            Sprite oldSprite = runtimeSprite;
            Texture2D oldTexture = runtimeTexture;
            // Without a texture the composer returned the skin's own sprite, which is not owned
            // here and so is not tracked for destruction.
            runtimeSprite = composedTexture != null ? composed : null;
            runtimeTexture = composedTexture;
            targetImage.sprite = composed;

            // Old assets go only after the Image has switched to the new sprite.
            DestroyRuntimeAsset(oldSprite);
            DestroyRuntimeAsset(oldTexture);
        }

        private void ReleaseRuntimeAssets()
        {
            DestroyRuntimeAsset(runtimeSprite);
            DestroyRuntimeAsset(runtimeTexture);
            runtimeSprite = null;
            runtimeTexture = null;
        }

        private static void DestroyRuntimeAsset(UnityEngine.Object asset)
        {
            if (asset == null) return;
            UnityEngine.Object.Destroy(asset);
        }
    }
}
