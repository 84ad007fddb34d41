/*
 * Switches a character's sprites into a spirit look when its CharacterRespawn raises Died, and
 * back when it raises Respawned. It does this by overriding boolean shader keywords or float
 * properties on every material of the cached renderers, deactivating configured objects, and
 * optionally disabling the movement animation component. Each apply step saves what it changes
 * (per-material original values, each object's activeSelf, the animation component's enabled
 * flag), and the matching restore step writes those saved values back and clears them. The
 * spiritApplied flag stops a second apply from overwriting the saved originals with spirit values.
 * The Configure methods let code set the same references at runtime that the Inspector sets.
 */
using Fenberio.Core;
using Fenberio.Exploration;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Fenberio.Combat
{
    /// <summary>
    /// Applies shader state while the owning character is in spirit state.
    /// Boolean Shader keywords are generic: a materialized Shader Graph [Boolean]
    /// property can expose its reference name, then this override enables that
    /// keyword during spirit state and restores the original state after respawn.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(CharacterRespawn))]
    [AddComponentMenu("Fenberio/Character/Character Spirit Presentation")]
    public sealed class CharacterSpiritPresentation : MonoBehaviour
    {
        /// <summary>
        /// Saved state for one renderer, filled by ApplyMaterialVariables. Both arrays are indexed
        /// [material index, override index]. ValidValues marks the cells whose original could be
        /// read, so restore writes back only those and leaves unreadable properties untouched.
        /// </summary>
        private sealed class RendererMaterialState
        {
            public Material[] Materials;
            public bool[,] OriginalValues;
            public bool[,] ValidValues;
        }

        /// <summary>
        /// If left empty, ResolveReferences looks for a SpriteRenderer on a child named Visual.
        /// </summary>
        [Header("References")]
        [SerializeField]
        [Tooltip("Main SpriteRenderer whose current material receives the spirit variables.")]
        private SpriteRenderer targetRenderer;

        /// <summary>
        /// Repeats and entries equal to the target renderer are dropped when CacheRenderers builds
        /// the working array. Otherwise the second pass over a renderer would save the spirit value
        /// as its original.
        /// </summary>
        [SerializeField]
        [Tooltip("Additional SpriteRenderers that receive the same spirit material variables as the main renderer.")]
        private List<SpriteRenderer> additionalRenderers = new List<SpriteRenderer>();

        /// <summary>
        /// Each object's activeSelf is saved by list position, so an object that was already
        /// inactive stays inactive after restore.
        /// </summary>
        [SerializeField]
        [Tooltip("Objects hidden during spirit state and restored to their previous active state after respawn, such as weapons.")]
        private List<GameObject> hiddenWhileSpirit = new List<GameObject>();

        /// <summary>
        /// Each entry is applied to every material of every cached renderer. A material that lacks
        /// a property-bound entry is skipped for that entry only.
        /// </summary>
        [Header("Material Variables")]
        [SerializeField]
        [Tooltip("Boolean material values applied in spirit state and restored after respawn.")]
        private SpiritMaterialBooleanOverride[] materialBooleanOverrides =
        {
            new SpiritMaterialBooleanOverride("GHOST_ON", true, SpiritMaterialBooleanBinding.ShaderKeyword)
        };

        /// <summary>
        /// If left empty, ResolveReferences takes the CharacterAnimation on this GameObject.
        /// </summary>
        [Header("Animation")]
        [SerializeField]
        [Tooltip("CharacterAnimation that drives the walking Animator parameter.")]
        private CharacterAnimation movementAnimation;

        /// <summary>
        /// When false, the whole CharacterAnimation component is switched off during the spirit
        /// state, not just its walking parameter.
        /// </summary>
        [SerializeField]
        [Tooltip("When enabled, moving in spirit state continues to play the walking animation.")]
        private bool playMovementAnimationWhileSpirit = true;

        [Header("Debug")]
        [SerializeField] private FeatureDebugSettings debug = new FeatureDebugSettings();

        private CharacterRespawn respawn;
        /// <summary>
        /// Target renderer first, then additional renderers, with no nulls or repeats; rebuilt by
        /// CacheRenderers. A renderer's position here is the index used into materialStates.
        /// </summary>
        private SpriteRenderer[] renderers = Array.Empty<SpriteRenderer>();
        /// <summary>
        /// Null outside the spirit state; set by ApplyMaterialVariables and cleared by
        /// RestoreMaterialVariables.
        /// </summary>
        private RendererMaterialState[] materialStates;
        /// <summary>
        /// Saved activeSelf of each hiddenWhileSpirit entry by position; null outside the spirit
        /// state.
        /// </summary>
        private bool[] hiddenObjectActiveStates;
        /// <summary>
        /// True only between ApplyAnimationState disabling the component and RestoreAnimationState
        /// putting it back. It lets RestoreNormalState run even when spiritApplied is false.
        /// </summary>
        private bool movementAnimationStateCaptured;
        private bool movementAnimationWasEnabled;
        /// <summary>
        /// Keeps the respawn handlers from being added twice when OnEnable runs more than once.
        /// </summary>
        private bool subscribed;
        private bool spiritApplied;

        public SpriteRenderer TargetRenderer => targetRenderer;
        public IReadOnlyList<SpriteRenderer> AdditionalRenderers => additionalRenderers;
        public IReadOnlyList<GameObject> HiddenWhileSpirit => hiddenWhileSpirit;
        public IReadOnlyList<SpiritMaterialBooleanOverride> MaterialBooleanOverrides => materialBooleanOverrides;
        public CharacterAnimation MovementAnimation => movementAnimation;
        public bool PlayMovementAnimationWhileSpirit => playMovementAnimationWhileSpirit;
        public bool IsSpiritApplied => spiritApplied;

        private void Awake()
        {
            ResolveReferences();
            CacheRenderers();
        }

        private void OnEnable()
        {
            ResolveReferences();
            CacheRenderers();
            Subscribe();

            // Catches up when the character is already a spirit at enable time, since the Died
            // event for that death may have been raised while this component was not listening.
            if (respawn != null && respawn.IsSpirit)
                ApplySpiritState();
        }

        private void OnDisable()
        {
            // Restoring here keeps materials, hidden objects and the animation component from
            // staying in the spirit look while Respawned can no longer reach this component.
            Unsubscribe();
            RestoreNormalState();
        }

        private void OnValidate()
        {
            // Only fills missing references in the editor; the renderer array is left to Awake and
            // OnEnable.
            ResolveReferences();
        }

        /// <summary>
        /// Replaces the target renderer and rebuilds the renderer array. Passing null makes
        /// ResolveReferences fall back to the child named Visual.
        /// </summary>
        public void Configure(SpriteRenderer renderer)
        {
            targetRenderer = renderer;
            ResolveReferences();
            CacheRenderers();
        }

        /// <summary>
        /// Only stores the settings. ApplyAnimationState reads them at the next spirit apply.
        /// </summary>
        public void ConfigureMovementAnimation(CharacterAnimation animation, bool playWhileSpirit)
        {
            movementAnimation = animation;
            playMovementAnimationWhileSpirit = playWhileSpirit;
        }

        /// <summary>
        /// Refills the list in place, skipping nulls, the current target renderer and repeats, then
        /// rebuilds the renderer array.
        /// </summary>
        public void ConfigureAdditionalRenderers(IEnumerable<SpriteRenderer> renderersToAdd)
        {
            if (additionalRenderers == null)
                additionalRenderers = new List<SpriteRenderer>();
            else
                additionalRenderers.Clear();

            if (renderersToAdd != null)
            {
                foreach (SpriteRenderer renderer in renderersToAdd)
                {
                    if (renderer != null && renderer != targetRenderer && !additionalRenderers.Contains(renderer))
                        additionalRenderers.Add(renderer);
                }
            }

            CacheRenderers();
        }

        /// <summary>
        /// Refills the list, skipping nulls and repeats. Nothing is hidden or shown until the next
        /// apply or restore.
        /// </summary>
        public void ConfigureHiddenWhileSpirit(IEnumerable<GameObject> objectsToHide)
        {
            if (hiddenWhileSpirit == null)
                hiddenWhileSpirit = new List<GameObject>();
            else
                hiddenWhileSpirit.Clear();

            if (objectsToHide == null)
                return;

            foreach (GameObject item in objectsToHide)
            {
                if (item != null && !hiddenWhileSpirit.Contains(item))
                    hiddenWhileSpirit.Add(item);
            }
        }

        public void ConfigureMaterialBooleanOverrides(SpiritMaterialBooleanOverride[] overrides)
        {
            // A null argument becomes an empty array, so later applies change no material values.
            materialBooleanOverrides = overrides ?? Array.Empty<SpiritMaterialBooleanOverride>();
        }

        /// <summary>
        /// Drives the state without the respawn events. Both paths are guarded, so repeating the
        /// same value has no further effect.
        /// </summary>
        public void SetSpiritState(bool active)
        {
            if (active)
                ApplySpiritState();
            else
                RestoreNormalState();
        }

        /// <summary>
        /// Only fills fields that are still null, so assignments from the Inspector or the
        /// Configure methods are kept.
        /// </summary>
        private void ResolveReferences()
        {
            if (respawn == null)
                respawn = GetComponent<CharacterRespawn>();

            if (movementAnimation == null)
                movementAnimation = GetComponent<CharacterAnimation>();

            if (targetRenderer != null)
                return;

            // A plain name passed to transform.Find matches only direct children of this
            // transform.
            Transform visual = transform.Find("Visual");

            if (visual != null)
                targetRenderer = visual.GetComponent<SpriteRenderer>();
        }

        /// <summary>
        /// Builds a fresh array on each call. Example: target A with additional renderers [null, A,
        /// B, B] gives [A, B].
        /// </summary>
        private void CacheRenderers()
        {
            List<SpriteRenderer> cachedRenderers = new List<SpriteRenderer>();

            if (targetRenderer != null)
                cachedRenderers.Add(targetRenderer);

            if (additionalRenderers != null)
            {
                for (int i = 0; i < additionalRenderers.Count; i++)
                {
                    SpriteRenderer renderer = additionalRenderers[i];

                    if (renderer != null && !cachedRenderers.Contains(renderer))
                        cachedRenderers.Add(renderer);
                }
            }

            renderers = cachedRenderers.ToArray();
        }

        private void Subscribe()
        {
            // Without a CharacterRespawn nothing is subscribed, and the spirit state can then be
            // set only through SetSpiritState or OnEnable.
            if (subscribed || respawn == null)
                return;

            respawn.Died += ApplySpiritState;
            respawn.Respawned += RestoreNormalState;
            subscribed = true;
        }

        private void Unsubscribe()
        {
            if (!subscribed || respawn == null)
                return;

            respawn.Died -= ApplySpiritState;
            respawn.Respawned -= RestoreNormalState;
            subscribed = false;
        }

        private void ApplySpiritState()
        {
            // The early return keeps a second call from saving spirit values as the originals.
            if (spiritApplied)
                return;

            // Re-caching first picks up renderers set through the Configure methods since the last
            // apply.
            CacheRenderers();
            ApplyMaterialVariables();
            HideConfiguredObjects();
            ApplyAnimationState();
            spiritApplied = true;
            debug.Log(this, nameof(CharacterSpiritPresentation), "Spirit material variables applied.");
        }

        private void RestoreNormalState()
        {
            // Runs when either the spirit look or a captured animation state is pending. Each
            // restore step checks its own saved data, so a partial state is also undone.
            if (!spiritApplied && !movementAnimationStateCaptured)
                return;

            RestoreMaterialVariables();
            RestoreHiddenObjects();
            RestoreAnimationState();
            spiritApplied = false;
            debug.Log(this, nameof(CharacterSpiritPresentation), "Spirit material variables restored.");
        }

        /// <summary>
        /// Reads each override on each material, saves the read value and writes the spirit value.
        /// Example: a renderer with two materials and one override gets two 2-by-1 arrays. A
        /// material where TryReadValue fails keeps a false ValidValues cell and is not written.
        /// </summary>
        private void ApplyMaterialVariables()
        {
            int overrideCount = materialBooleanOverrides != null ? materialBooleanOverrides.Length : 0;
            // One slot per cached renderer; a null renderer leaves its slot null, and restore
            // skips it.
            materialStates = new RendererMaterialState[renderers.Length];

            for (int rendererIndex = 0; rendererIndex < renderers.Length; rendererIndex++)
            {
                SpriteRenderer renderer = renderers[rendererIndex];

                if (renderer == null)
                    continue;

                // Renderer.materials returns this renderer's own material instances, so the
                // overrides do not touch shared material assets.
                Material[] materials = renderer.materials;
                RendererMaterialState state = new RendererMaterialState
                {
                    Materials = materials,
                    OriginalValues = new bool[materials.Length, overrideCount],
                    ValidValues = new bool[materials.Length, overrideCount]
                };
                materialStates[rendererIndex] = state;

                for (int materialIndex = 0; materialIndex < materials.Length; materialIndex++)
                {
                    Material material = materials[materialIndex];

                    if (material == null)
                        continue;

                    for (int overrideIndex = 0; overrideIndex < overrideCount; overrideIndex++)
                    {
                        SpiritMaterialBooleanOverride materialOverride = materialBooleanOverrides[overrideIndex];

                        if (!TryReadValue(material, materialOverride, out bool currentValue))
                            continue;

                        // The original is saved before the write, so restore can return exactly
                        // this value.
                        state.OriginalValues[materialIndex, overrideIndex] = currentValue;
                        state.ValidValues[materialIndex, overrideIndex] = true;
                        WriteValue(material, materialOverride, materialOverride.SpiritValue);
                    }
                }
            }
        }

        /// <summary>
        /// Rereads renderer.materials, writes back the saved originals where ValidValues is set,
        /// then assigns the array back to the renderer.
        /// </summary>
        private void RestoreMaterialVariables()
        {
            if (materialStates == null || materialBooleanOverrides == null)
                return;

            // Renderers, materials and overrides are paired with the saved state by position. Each
            // loop is bounded by the shorter side, so lists that changed size since apply are not
            // read out of range.
            for (int rendererIndex = 0; rendererIndex < materialStates.Length && rendererIndex < renderers.Length; rendererIndex++)
            {
                RendererMaterialState state = materialStates[rendererIndex];

                if (state == null || state.OriginalValues == null)
                    continue;

                SpriteRenderer renderer = renderers[rendererIndex];

                if (renderer == null)
                    continue;

                Material[] materials = renderer.materials;
                int materialCount = Mathf.Min(materials.Length, state.OriginalValues.GetLength(0));
                int overrideCount = Mathf.Min(materialBooleanOverrides.Length, state.OriginalValues.GetLength(1));

                for (int materialIndex = 0; materialIndex < materialCount; materialIndex++)
                {
                    Material material = materials[materialIndex];

                    if (material == null)
                        continue;

                    for (int overrideIndex = 0; overrideIndex < overrideCount; overrideIndex++)
                    {
                        if (!state.ValidValues[materialIndex, overrideIndex])
                            continue;

                        WriteValue(
                            material,
                            materialBooleanOverrides[overrideIndex],
                            state.OriginalValues[materialIndex, overrideIndex]);
                    }
                }

                renderer.materials = materials;
            }

            // Clearing the saved state makes a second restore leave materials alone.
            materialStates = null;
        }

        /// <summary>
        /// Saves each object's activeSelf before deactivating it. A null entry leaves its saved
        /// value false and is skipped.
        /// </summary>
        private void HideConfiguredObjects()
        {
            int count = hiddenWhileSpirit != null ? hiddenWhileSpirit.Count : 0;
            hiddenObjectActiveStates = new bool[count];

            for (int i = 0; i < count; i++)
            {
                GameObject item = hiddenWhileSpirit[i];

                if (item == null)
                    continue;

                hiddenObjectActiveStates[i] = item.activeSelf;
                item.SetActive(false);
            }
        }

        private void RestoreHiddenObjects()
        {
            if (hiddenObjectActiveStates == null || hiddenWhileSpirit == null)
                return;

            // Entries are matched to saved states by position. The Min bound keeps a list that
            // grew since hiding from reading past the saved array.
            int count = Mathf.Min(hiddenObjectActiveStates.Length, hiddenWhileSpirit.Count);

            for (int i = 0; i < count; i++)
            {
                GameObject item = hiddenWhileSpirit[i];

                if (item != null)
                    item.SetActive(hiddenObjectActiveStates[i]);
            }

            hiddenObjectActiveStates = null;
        }

        private void ApplyAnimationState()
        {
            // Nothing is captured when walking should keep playing or no animation component is
            // known, so restore then has nothing to undo.
            if (playMovementAnimationWhileSpirit || movementAnimation == null)
                return;

            movementAnimationWasEnabled = movementAnimation.enabled;
            movementAnimationStateCaptured = true;
            movementAnimation.enabled = false;
        }

        private void RestoreAnimationState()
        {
            if (!movementAnimationStateCaptured || movementAnimation == null)
                return;

            // Puts back the saved flag, so a component that was already disabled before the spirit
            // state stays disabled.
            movementAnimation.enabled = movementAnimationWasEnabled;
            movementAnimationStateCaptured = false;
        }

        /// <summary>
        /// Reports whether the override can be read from this material. Keyword bindings always
        /// succeed because a keyword is simply on or off. Property bindings need the property to
        /// exist and count as true above 0.5, so a stored 1 reads true and 0 or 0.3 reads false.
        /// Null or whitespace names fail.
        /// </summary>
        private static bool TryReadValue(
            Material material,
            SpiritMaterialBooleanOverride materialOverride,
            out bool value)
        {
            value = false;

            if (material == null || materialOverride == null || string.IsNullOrWhiteSpace(materialOverride.VariableName))
                return false;

            string variableName = materialOverride.VariableName.Trim();

            if (materialOverride.Binding == SpiritMaterialBooleanBinding.ShaderKeyword)
            {
                value = material.IsKeywordEnabled(variableName);
                return true;
            }

            int propertyId = Shader.PropertyToID(variableName);

            if (!material.HasProperty(propertyId))
                return false;

            value = material.GetFloat(propertyId) > 0.5f;
            return true;
        }

        /// <summary>
        /// Uses the same trimming and binding rules as TryReadValue. A property binding writes 1 or
        /// 0 and is ignored when the material lacks that property.
        /// </summary>
        private static void WriteValue(
            Material material,
            SpiritMaterialBooleanOverride materialOverride,
            bool value)
        {
            if (material == null || materialOverride == null || string.IsNullOrWhiteSpace(materialOverride.VariableName))
                return;

            string variableName = materialOverride.VariableName.Trim();

            if (materialOverride.Binding == SpiritMaterialBooleanBinding.ShaderKeyword)
            {
                if (value)
                    material.EnableKeyword(variableName);
                else
                    material.DisableKeyword(variableName);

                return;
            }

            int propertyId = Shader.PropertyToID(variableName);

            if (material.HasProperty(propertyId))
                material.SetFloat(propertyId, value ? 1f : 0f);
        }
    }
}
