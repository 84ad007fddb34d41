/*
 * Keeps a character's sprite renderer showing a composed sprite, built from the current animator
 * frame (or a directional override sprite) plus the selected clothing and hat, and tints the hand
 * renderers and outline materials from the selected skin. ApplySelection runs on enable and on
 * each CharacterAppearanceSelection.Changed event; LateUpdate watches what the Animator writes
 * each frame and recomposes only when a new source frame appears. lastSourceSprite holds the
 * source last composed, presentedSprite the result assigned to the renderer, and
 * runtimeSprite/runtimeTexture the generated objects this component owns and destroys before each
 * replacement and on destroy. Outline tinting works on per-instance copies of the renderers'
 * shared materials, which are swapped back to the originals on destroy.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Fenberio.Appearance
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Character/Player Appearance")]
    public sealed class PlayerAppearance : MonoBehaviour
    {
        [SerializeField] private SpriteRenderer targetRenderer;
        [SerializeField] private Animator targetAnimator;
        [SerializeField] private SpriteRenderer leftHandRenderer;
        [SerializeField] private SpriteRenderer rightHandRenderer;

        /// <summary>
        /// Only materials exposing this property get a runtime copy and receive the skin's outline
        /// color.
        /// </summary>
        private static readonly int OutlineColorId = Shader.PropertyToID("_OutlineColor");

        /// <summary>
        /// Generated sprite owned by this component; it stays null when the composer hands back the
        /// source itself, so DestroyRuntimeAssets never destroys a sprite it did not create.
        /// </summary>
        private Sprite runtimeSprite;
        private Texture2D runtimeTexture;
        /// <summary>
        /// Source frame most recently composed; LateUpdate compares the renderer's sprite against
        /// it to tell a repeated Animator frame from a new one.
        /// </summary>
        private Sprite lastSourceSprite;
        /// <summary>
        /// One binding per renderer whose material was replaced; renderers that shared a source
        /// material also share one runtime copy.
        /// </summary>
        private readonly List<RuntimeMaterialBinding> outlineMaterialBindings = new();
        /// <summary>
        /// While set, animator frames are ignored and the composition of this sprite is kept on the
        /// renderer.
        /// </summary>
        private Sprite directionalSourceOverride;
        /// <summary>
        /// Passed to the composer as its back-sprite flag; only true while an override is set.
        /// </summary>
        private bool directionalSourceIsBack;
        /// <summary>
        /// Sprite last assigned by Recompose; it equals the source when the composer returned the
        /// source unchanged.
        /// </summary>
        private Sprite presentedSprite;

        /// <summary>
        /// Keeps the original material so DestroyRuntimeOutlineMaterials can put it back only where
        /// the renderer still holds the copy.
        /// </summary>
        private sealed class RuntimeMaterialBinding
        {
            public RuntimeMaterialBinding(
                SpriteRenderer renderer,
                Material sourceMaterial,
                Material runtimeMaterial)
            {
                Renderer = renderer;
                SourceMaterial = sourceMaterial;
                RuntimeMaterial = runtimeMaterial;
            }

            public SpriteRenderer Renderer
            {
                get;
            }

            public Material SourceMaterial
            {
                get;
            }

            public Material RuntimeMaterial
            {
                get;
            }
        }

        public SpriteRenderer LeftHandRenderer => leftHandRenderer;
        public SpriteRenderer RightHandRenderer => rightHandRenderer;

        private void Awake()
        {
            // Resolves renderers before OnEnable, whose ApplySelection needs them.
            ResolveReferences();
        }

        private void OnEnable()
        {
            // Unsubscribed in OnDisable, so a disabled component does not rebuild on selection
            // changes.
            CharacterAppearanceSelection.Changed += ApplySelection;
            ApplySelection();
        }

        private void OnDisable()
        {
            CharacterAppearanceSelection.Changed -= ApplySelection;
        }

        /// <summary>
        /// Runs after the Animator has written this frame's sprite. Trace: the Animator sets frame
        /// A, which differs from lastSourceSprite, so A is composed and shown; next frame it writes
        /// A again, which matches lastSourceSprite, so the composed sprite is restored without a
        /// rebuild; when it moves to B, B is composed.
        /// </summary>
        private void LateUpdate()
        {
            if (targetRenderer == null) return;

            if (directionalSourceOverride != null)
            {
                // In override mode whatever the Animator wrote is replaced by the composed
                // override sprite.
                if (presentedSprite != null && targetRenderer.sprite != presentedSprite)
                {
                    targetRenderer.sprite = presentedSprite;
                }

                return;
            }

            Sprite renderedSprite = targetRenderer.sprite;
            // The Animator writes its frame again every frame. A source already composed gets
            // its composed sprite back without a rebuild.
            if (renderedSprite == lastSourceSprite && presentedSprite != null)
            {
                targetRenderer.sprite = presentedSprite;
            }

            // Seeing runtimeSprite means nothing replaced the composed sprite this frame.
            if (renderedSprite == null ||
                renderedSprite == runtimeSprite ||
                renderedSprite == lastSourceSprite)
            {
                return;
            }

            lastSourceSprite = renderedSprite;
            Recompose(renderedSprite);
        }

        private void OnDestroy()
        {
            DestroyRuntimeAssets();
            DestroyRuntimeOutlineMaterials();
        }

        /// <summary>
        /// Returns early, leaving the current look, when the catalog or skin is missing. Hand and
        /// outline colors are applied before the renderer check, so hands are tinted even with no
        /// body renderer.
        /// </summary>
        public void ApplySelection()
        {
            ResolveReferences();
            CharacterAppearanceCatalog catalog = CharacterAppearanceCatalog.LoadDefault();
            if (catalog == null) return;

            // Called before SkinId is read for the catalog lookup.
            CharacterAppearanceSelection.EnsureDefaults(catalog);
            CharacterSkinDefinition skin = catalog.FindSkin(CharacterAppearanceSelection.SkinId);
            if (skin == null) return;

            ApplyHandColor(skin.HandColor);
            ApplyOutlineColor(skin.OutlineColor);

            if (targetRenderer == null) return;

            if (targetAnimator != null)
            {
                // Swapping the controller changes which frames the Animator writes later, which
                // LateUpdate then composes.
                targetAnimator.runtimeAnimatorController = skin.AnimatorController;
            }

            // Source priority: the directional override, then the skin's sprite, then whatever the
            // renderer already shows. Where that is the composed sprite, its source is used.
            Sprite source = directionalSourceOverride != null
                ? directionalSourceOverride
                : skin.Sprite != null ? skin.Sprite
                : targetRenderer.sprite == presentedSprite && lastSourceSprite != null
                    ? lastSourceSprite
                    : targetRenderer.sprite;
            // Recorded first so LateUpdate treats this source as already composed.
            lastSourceSprite = source;
            Recompose(source);
        }

        public void SetDirectionalSourceOverride(Sprite source)
        {
            // The one-argument overload treats any non-null sprite as a back sprite; null clears
            // the override.
            SetDirectionalSourceOverride(source, source != null);
        }

        public void SetDirectionalSourceOverride(Sprite source, bool isBackSprite)
        {
            ResolveReferences();
            // Same override, same flag and a composed sprite already exists: only reassert it on
            // the renderer, skipping a rebuild.
            if (directionalSourceOverride == source &&
                directionalSourceIsBack == isBackSprite &&
                presentedSprite != null)
            {
                if (targetRenderer != null)
                {
                    targetRenderer.sprite = presentedSprite;
                }

                return;
            }

            directionalSourceOverride = source;
            directionalSourceIsBack = source != null && isBackSprite;

            if (source == null)
            {
                // Clearing falls back to the selection-driven source chosen in ApplySelection.
                ApplySelection();
                return;
            }

            lastSourceSprite = source;
            Recompose(source);
        }

        public void ClearDirectionalSourceOverride()
        {
            SetDirectionalSourceOverride(null);
        }

        /// <summary>
        /// A null catalog passes null hat and clothing to the composer. The old runtime assets are
        /// destroyed only after the new sprite exists, and the renderer is switched in the same
        /// call.
        /// </summary>
        private void Recompose(Sprite source)
        {
            if (source == null || targetRenderer == null) return;

            CharacterAppearanceCatalog catalog = CharacterAppearanceCatalog.LoadDefault();
            CharacterOutfitDefinition hat = catalog?.FindOutfit(
                CharacterAppearanceSelection.HatId,
                CharacterOutfitSlot.Hat);
            CharacterOutfitDefinition clothing = catalog?.FindOutfit(
                CharacterAppearanceSelection.ClothingId,
                CharacterOutfitSlot.Clothing);

            Sprite composed = CharacterAppearanceComposer.ComposeExpanded(
                source,
                clothing,
                hat,
                directionalSourceIsBack,
                out Texture2D composedTexture);

            DestroyRuntimeAssets();
            // When the composer returns the source itself, the sprite belongs to someone else and
            // is not tracked for destruction.
            runtimeSprite = composed != source ? composed : null;
            runtimeTexture = composedTexture;
            presentedSprite = composed;
            targetRenderer.sprite = composed;
        }

        /// <summary>
        /// Each reference is looked up only while unset: the renderer on a child named "Visual"
        /// first, else the first SpriteRenderer among children, inactive ones included; the
        /// Animator only on the renderer's own object.
        /// </summary>
        private void ResolveReferences()
        {
            if (targetRenderer == null)
            {
                Transform visual = transform.Find("Visual");
                if (visual != null) targetRenderer = visual.GetComponent<SpriteRenderer>();
                if (targetRenderer == null) targetRenderer = GetComponentInChildren<SpriteRenderer>(true);
            }

            if (targetAnimator == null && targetRenderer != null)
            {
                targetAnimator = targetRenderer.GetComponent<Animator>();
            }

            if (leftHandRenderer == null)
            {
                leftHandRenderer = FindRendererByName("Visual_LeftHand");
            }

            if (rightHandRenderer == null)
            {
                rightHandRenderer = FindRendererByName("Visual_RightHand");
            }
        }

        /// <summary>
        /// Tries a direct child with that name, then any descendant SpriteRenderer whose object has
        /// that name, inactive included; returns null when none matches.
        /// </summary>
        private SpriteRenderer FindRendererByName(string objectName)
        {
            Transform child = transform.Find(objectName);
            SpriteRenderer renderer = child != null ? child.GetComponent<SpriteRenderer>() : null;
            if (renderer != null) return renderer;

            SpriteRenderer[] renderers = GetComponentsInChildren<SpriteRenderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                SpriteRenderer candidate = renderers[i];
                if (candidate != null && candidate.gameObject.name == objectName)
                {
                    return candidate;
                }
            }

            return null;
        }

        private void ApplyHandColor(Color color)
        {
            if (leftHandRenderer != null) leftHandRenderer.color = color;
            if (rightHandRenderer != null) rightHandRenderer.color = color;
        }

        /// <summary>
        /// Colors are set only on the runtime copies, so the shared source materials are left
        /// unchanged.
        /// </summary>
        private void ApplyOutlineColor(Color color)
        {
            EnsureRuntimeOutlineMaterials();

            for (int i = 0; i < outlineMaterialBindings.Count; i++)
            {
                Material material = outlineMaterialBindings[i].RuntimeMaterial;
                if (material != null && material.HasProperty(OutlineColorId))
                {
                    material.SetColor(OutlineColorId, color);
                }
            }
        }

        /// <summary>
        /// Rebuilds every binding when any one is stale. The dictionary gives renderers that share
        /// a source material one common copy.
        /// </summary>
        private void EnsureRuntimeOutlineMaterials()
        {
            if (RuntimeOutlineMaterialsAreCurrent()) return;

            DestroyRuntimeOutlineMaterials();

            Dictionary<Material, Material> instances = new();
            SpriteRenderer[] candidates =
            {
                targetRenderer,
                leftHandRenderer,
                rightHandRenderer
            };

            for (int i = 0; i < candidates.Length; i++)
            {
                SpriteRenderer renderer = candidates[i];
                // Skips a renderer already bound, such as a hand renderer that is also the target
                // renderer.
                if (renderer == null || ContainsRenderer(renderer)) continue;

                Material source = renderer.sharedMaterial;
                if (source == null || !source.HasProperty(OutlineColorId)) continue;

                if (!instances.TryGetValue(source, out Material runtime))
                {
                    runtime = new Material(source)
                    {
                        name = source.name + " (Player Outline Instance)",
                        hideFlags = HideFlags.DontSave
                    };
                    instances.Add(source, runtime);
                }

                renderer.sharedMaterial = runtime;
                outlineMaterialBindings.Add(new RuntimeMaterialBinding(renderer, source, runtime));
            }
        }

        private bool RuntimeOutlineMaterialsAreCurrent()
        {
            // An empty list counts as stale, so each call retries when no renderer qualified
            // before.
            if (outlineMaterialBindings.Count == 0) return false;

            for (int i = 0; i < outlineMaterialBindings.Count; i++)
            {
                RuntimeMaterialBinding binding = outlineMaterialBindings[i];
                if (binding.Renderer == null ||
                    binding.Renderer.sharedMaterial != binding.RuntimeMaterial)
                {
                    return false;
                }
            }

            return true;
        }

        private bool ContainsRenderer(SpriteRenderer renderer)
        {
            for (int i = 0; i < outlineMaterialBindings.Count; i++)
            {
                if (outlineMaterialBindings[i].Renderer == renderer) return true;
            }

            return false;
        }

        /// <summary>
        /// The original material is restored only where the renderer still holds the copy. The set
        /// stops a copy shared by several bindings from being destroyed twice; edit mode needs
        /// DestroyImmediate because Destroy is for play mode.
        /// </summary>
        private void DestroyRuntimeOutlineMaterials()
        {
            HashSet<Material> destroyed = new();

            for (int i = 0; i < outlineMaterialBindings.Count; i++)
            {
                RuntimeMaterialBinding binding = outlineMaterialBindings[i];
                if (binding.Renderer != null &&
                    binding.Renderer.sharedMaterial == binding.RuntimeMaterial)
                {
                    binding.Renderer.sharedMaterial = binding.SourceMaterial;
                }

                Material material = binding.RuntimeMaterial;
                if (material == null || !destroyed.Add(material)) continue;

                if (Application.isPlaying)
                {
                    Destroy(material);
                }
                else
                {
                    DestroyImmediate(material);
                }
            }

            outlineMaterialBindings.Clear();
        }

        private void DestroyRuntimeAssets()
        {
            if (runtimeSprite != null) Destroy(runtimeSprite);
            if (runtimeTexture != null) Destroy(runtimeTexture);
            runtimeSprite = null;
            runtimeTexture = null;
            // Cleared here as well; Recompose sets it again right after this call.
            presentedSprite = null;
        }
    }
}
