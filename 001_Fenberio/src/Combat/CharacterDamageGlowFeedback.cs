/*
 * Flashes a character when it is hit by tweening a glow float up to a peak and back to zero, and
 * toggles a shine keyword that stays on while any owner requests it. On first use, every material
 * slot on the chosen renderers that has a glow property is replaced with a per-component copy that
 * has the glow keyword enabled, and each swap is recorded in a binding list. Later calls reuse
 * those copies as long as every renderer still holds them; otherwise the source materials are
 * restored, the copies are destroyed, and the set is rebuilt. Play drives ApplyGlow through a
 * two-step DOTween sequence, disabling resets the glow to zero, and destruction also puts the
 * source materials back.
 */
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;

namespace Fenberio.Combat
{
    /// <summary>
    /// CharacterHealth is required because renderer filtering compares each renderer's owning
    /// health against this one.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(CharacterHealth))]
    [AddComponentMenu("Fenberio/Character/Character Damage Glow Feedback")]
    public sealed class CharacterDamageGlowFeedback : MonoBehaviour
    {
        /// <summary>
        /// The glow keyword is enabled on every runtime copy, while the shine keyword is on only
        /// while shineOwners is non-empty.
        /// </summary>
        private const string GlowKeyword = "GLOW_ON";
        private const string ShineKeyword = "SHINE_ON";

        [Header("Flash")]
        [SerializeField]
        [Min(0f)]
        private float peakGlow = 1f;

        /// <summary>
        /// Durations are floored at 0.01 s three times: by the Min attribute, in OnValidate, and
        /// again when Play builds the tweens.
        /// </summary>
        [SerializeField]
        [Min(0.01f)]
        private float riseDuration = 0.07f;

        [SerializeField]
        [Min(0.01f)]
        private float fallDuration = 0.13f;

        [SerializeField]
        private Ease riseEase = Ease.OutQuad;

        [SerializeField]
        private Ease fallEase = Ease.InQuad;

        [Header("Targets")]
        [SerializeField]
        [Tooltip("留空时自动查找当前受击对象的 Visual 分支。")]
        private Renderer[] targetRenderers;

        /// <summary>
        /// A material qualifies if it has either property; _Glow is checked first and wins when
        /// both exist.
        /// </summary>
        private static readonly int GlowId = Shader.PropertyToID("_Glow");
        private static readonly int LegacyClowId = Shader.PropertyToID("_Clow");

        /// <summary>
        /// One entry per swapped material slot; an empty list means no material is currently
        /// replaced.
        /// </summary>
        private readonly List<RuntimeMaterialBinding> materialBindings = new List<RuntimeMaterialBinding>();
        /// <summary>
        /// A set, so the same owner enabling twice counts once and a single disable removes it.
        /// </summary>
        private readonly HashSet<object> shineOwners = new HashSet<object>();
        /// <summary>
        /// Cleared by the OnKill callback only while it still refers to the killed sequence, so
        /// killing an older sequence does not null out a newer one.
        /// </summary>
        private Sequence glowSequence;
        private float currentGlow;

        public float CurrentGlow
        {
            get { return currentGlow; }
        }

        public int RuntimeMaterialCount
        {
            get { return materialBindings.Count; }
        }

        public bool IsPlaying
        {
            get { return glowSequence != null && glowSequence.IsActive(); }
        }

        /// <summary>
        /// Returns null for a null health; otherwise it returns the existing component or adds one,
        /// so repeated calls never create duplicates.
        /// </summary>
        public static CharacterDamageGlowFeedback Ensure(CharacterHealth health)
        {
            if (health == null)
            {
                return null;
            }

            CharacterDamageGlowFeedback feedback = health.GetComponent<CharacterDamageGlowFeedback>();
            if (feedback == null)
            {
                feedback = health.gameObject.AddComponent<CharacterDamageGlowFeedback>();
            }

            return feedback;
        }

        private void OnValidate()
        {
            peakGlow = Mathf.Max(0f, peakGlow);
            riseDuration = Mathf.Max(0.01f, riseDuration);
            fallDuration = Mathf.Max(0.01f, fallDuration);
        }

        private void OnDisable()
        {
            // Stops the tween and writes zero but leaves the runtime copies in place, so
            // re-enabling reuses them.
            StopAndReset();
        }

        private void OnDestroy()
        {
            StopAndReset();
            // Runs after StopAndReset so zero is written to the copies before they are swapped
            // back and destroyed.
            ReleaseRuntimeMaterials();
        }

        public bool Play()
        {
            // An inactive component returns false without creating or touching any materials.
            if (!isActiveAndEnabled)
            {
                return false;
            }

            EnsureRuntimeMaterials();
            // No renderer had a glow-capable material, so there is nothing to flash.
            if (materialBindings.Count == 0)
            {
                return false;
            }

            // Every hit restarts from zero. With the defaults, glow climbs from 0 to 1 over 0.07 s
            // with OutQuad, then returns to 0 over 0.13 s with InQuad, for 0.2 s in total.
            StopAndReset();
            Sequence sequence = DOTween.Sequence();
            sequence.Append(DOTween.To(
                () => currentGlow,
                ApplyGlow,
                Mathf.Max(0f, peakGlow),
                Mathf.Max(0.01f, riseDuration)).SetEase(riseEase));
            sequence.Append(DOTween.To(
                () => currentGlow,
                ApplyGlow,
                0f,
                Mathf.Max(0.01f, fallDuration)).SetEase(fallEase));
            // The link kills the sequence if the GameObject is destroyed, and SetTarget ties the
            // sequence to this component.
            sequence.SetTarget(this).SetLink(gameObject, LinkBehaviour.KillOnDestroy);
            sequence.OnKill(() =>
            {
                if (glowSequence == sequence)
                {
                    glowSequence = null;
                }
            });
            glowSequence = sequence;
            return true;
        }

        /// <summary>
        /// Returns false for a null owner; otherwise it reports whether any runtime copies exist to
        /// show the shine.
        /// </summary>
        public bool SetShine(object owner, bool enabled)
        {
            if (owner == null)
            {
                return false;
            }

            if (enabled)
            {
                shineOwners.Add(owner);
            }
            else
            {
                shineOwners.Remove(owner);
            }

            // Disabling shine while nothing has been swapped creates no copies, so the renderers
            // are left untouched.
            if (enabled || materialBindings.Count > 0)
            {
                EnsureRuntimeMaterials();
            }
            ApplyShineKeyword();
            return materialBindings.Count > 0;
        }

        private void StopAndReset()
        {
            if (glowSequence != null && glowSequence.IsActive())
            {
                // Kill(false) does not jump to the end, so ApplyGlow(0) below forces the materials
                // back to zero.
                glowSequence.Kill(false);
            }

            glowSequence = null;
            ApplyGlow(0f);
        }

        private void ApplyGlow(float value)
        {
            currentGlow = Mathf.Max(0f, value);
            // Bindings whose copy has been destroyed are skipped instead of throwing.
            for (int index = materialBindings.Count - 1; index >= 0; index--)
            {
                RuntimeMaterialBinding binding = materialBindings[index];
                Material material = binding.RuntimeMaterial;
                if (material == null)
                {
                    continue;
                }

                material.SetFloat(binding.PropertyId, currentGlow);
            }
        }

        private void EnsureRuntimeMaterials()
        {
            if (RuntimeMaterialsAreCurrent())
            {
                return;
            }

            // If any binding is stale, for example because other code replaced a slot, all copies
            // are released and the whole set is rebuilt.
            ReleaseRuntimeMaterials();
            Renderer[] renderers = ResolveTargetRenderers();
            for (int rendererIndex = 0; rendererIndex < renderers.Length; rendererIndex++)
            {
                Renderer renderer = renderers[rendererIndex];
                if (renderer == null)
                {
                    continue;
                }

                // The array is edited locally and written back once per renderer, and only when at
                // least one slot changed.
                Material[] sharedMaterials = renderer.sharedMaterials;
                bool changedRenderer = false;
                for (int materialIndex = 0; materialIndex < sharedMaterials.Length; materialIndex++)
                {
                    Material sourceMaterial = sharedMaterials[materialIndex];
                    int glowProperty = ResolveGlowProperty(sourceMaterial);
                    if (glowProperty < 0)
                    {
                        continue;
                    }

                    // Each copy is named after its source and this object, and DontSave keeps it
                    // from being saved with the scene.
                    Material runtimeMaterial = new Material(sourceMaterial)
                    {
                        name = sourceMaterial.name + " (" + name + " Damage Glow Instance)",
                        hideFlags = HideFlags.DontSave
                    };
                    runtimeMaterial.EnableKeyword(GlowKeyword);
                    // Copies start at zero glow regardless of the value stored on the source
                    // material.
                    runtimeMaterial.SetFloat(glowProperty, 0f);
                    sharedMaterials[materialIndex] = runtimeMaterial;
                    materialBindings.Add(new RuntimeMaterialBinding(
                        renderer,
                        materialIndex,
                        sourceMaterial,
                        runtimeMaterial,
                        glowProperty));
                    changedRenderer = true;
                }

                if (changedRenderer)
                {
                    renderer.sharedMaterials = sharedMaterials;
                }
            }

            currentGlow = 0f;
            // Newly made copies pick up the current shine state.
            ApplyShineKeyword();
        }

        private void ApplyShineKeyword()
        {
            bool enabled = shineOwners.Count > 0;
            for (int index = materialBindings.Count - 1; index >= 0; index--)
            {
                Material material = materialBindings[index].RuntimeMaterial;
                if (material == null)
                {
                    continue;
                }

                if (enabled)
                {
                    material.EnableKeyword(ShineKeyword);
                }
                else
                {
                    material.DisableKeyword(ShineKeyword);
                }
            }
        }

        /// <summary>
        /// An empty list always reports false, so a character without copies tries to resolve
        /// renderers again on each call. The list counts as current only if every renderer still
        /// exists and its recorded slot still holds the copy.
        /// </summary>
        private bool RuntimeMaterialsAreCurrent()
        {
            if (materialBindings.Count == 0)
            {
                return false;
            }

            for (int index = 0; index < materialBindings.Count; index++)
            {
                RuntimeMaterialBinding binding = materialBindings[index];
                Renderer renderer = binding.Renderer;
                if (renderer == null)
                {
                    return false;
                }

                Material[] sharedMaterials = renderer.sharedMaterials;
                if (binding.MaterialIndex < 0
                    || binding.MaterialIndex >= sharedMaterials.Length
                    || sharedMaterials[binding.MaterialIndex] != binding.RuntimeMaterial)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Explicit targetRenderers take priority and are filtered without the Visual requirement.
        /// Otherwise the method searches children, including inactive ones, prefers renderers under
        /// a child named Visual, and falls back to all compatible children when none qualify.
        /// </summary>
        private Renderer[] ResolveTargetRenderers()
        {
            if (targetRenderers != null && targetRenderers.Length > 0)
            {
                return FilterCompatibleRenderers(targetRenderers, false);
            }

            Renderer[] candidates = GetComponentsInChildren<Renderer>(true);
            Renderer[] visualCandidates = FilterCompatibleRenderers(candidates, true);
            if (visualCandidates.Length == 0)
            {
                return FilterCompatibleRenderers(candidates, false);
            }

            return visualCandidates;
        }

        /// <summary>
        /// Skips null entries, particle, trail and line renderers, duplicates, renderers whose
        /// nearest CharacterHealth is another character, and renderers with no glow-capable
        /// material.
        /// </summary>
        private Renderer[] FilterCompatibleRenderers(IReadOnlyList<Renderer> candidates, bool requireVisualBranch)
        {
            List<Renderer> resolved = new List<Renderer>();
            CharacterHealth owner = GetComponent<CharacterHealth>();
            for (int index = 0; candidates != null && index < candidates.Count; index++)
            {
                Renderer renderer = candidates[index];
                if (renderer == null
                    || renderer is ParticleSystemRenderer
                    || renderer is TrailRenderer
                    || renderer is LineRenderer
                    || resolved.Contains(renderer))
                {
                    continue;
                }

                CharacterHealth rendererOwner = renderer.GetComponentInParent<CharacterHealth>();
                if (rendererOwner != owner)
                {
                    continue;
                }

                if (requireVisualBranch && !IsInVisualBranch(renderer.transform))
                {
                    continue;
                }

                if (HasGlowMaterial(renderer))
                {
                    resolved.Add(renderer);
                }
            }

            return resolved.ToArray();
        }

        /// <summary>
        /// Climbs to the ancestor that is a direct child of this transform and accepts it when that
        /// child's name starts with Visual, ignoring case. For example, Root/VisualBody/Arm passes,
        /// Root/Weapon/Blade fails, a renderer on the root itself passes, and a transform outside
        /// this hierarchy climbs to null and fails.
        /// </summary>
        private bool IsInVisualBranch(Transform candidate)
        {
            if (candidate == transform)
            {
                return true;
            }

            Transform current = candidate;
            while (current != null && current.parent != transform)
            {
                current = current.parent;
            }

            return current != null
                && current.parent == transform
                && current.name.StartsWith("Visual", System.StringComparison.OrdinalIgnoreCase);
        }

        private static bool HasGlowMaterial(Renderer target)
        {
            Material[] materials = target != null ? target.sharedMaterials : null;
            for (int index = 0; materials != null && index < materials.Length; index++)
            {
                if (ResolveGlowProperty(materials[index]) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the glow property ID the material supports, or -1 when it has neither property.
        /// </summary>
        private static int ResolveGlowProperty(Material material)
        {
            if (material == null)
            {
                return -1;
            }

            if (material.HasProperty(GlowId))
            {
                return GlowId;
            }

            return material.HasProperty(LegacyClowId) ? LegacyClowId : -1;
        }

        private void ReleaseRuntimeMaterials()
        {
            for (int index = materialBindings.Count - 1; index >= 0; index--)
            {
                RuntimeMaterialBinding binding = materialBindings[index];
                Renderer renderer = binding.Renderer;
                if (renderer != null)
                {
                    Material[] sharedMaterials = renderer.sharedMaterials;
                    // A slot is restored only while it still holds this copy, so a material that
                    // other code placed there is not overwritten.
                    if (binding.MaterialIndex >= 0
                        && binding.MaterialIndex < sharedMaterials.Length
                        && sharedMaterials[binding.MaterialIndex] == binding.RuntimeMaterial)
                    {
                        sharedMaterials[binding.MaterialIndex] = binding.SourceMaterial;
                        renderer.sharedMaterials = sharedMaterials;
                    }
                }

                Material runtimeMaterial = binding.RuntimeMaterial;
                if (runtimeMaterial != null)
                {
                    // Destroy is used in play mode and DestroyImmediate in edit mode, where
                    // deferred destruction is not available.
                    if (Application.isPlaying)
                    {
                        Destroy(runtimeMaterial);
                    }
                    else
                    {
                        DestroyImmediate(runtimeMaterial);
                    }
                }
            }

            materialBindings.Clear();
            currentGlow = 0f;
        }

        /// <summary>
        /// Records one swapped slot: the renderer, the slot index, the source material to restore,
        /// the copy to drive and destroy, and the property ID to write.
        /// </summary>
        private sealed class RuntimeMaterialBinding
        {
            public RuntimeMaterialBinding(
                Renderer renderer,
                int materialIndex,
                Material sourceMaterial,
                Material runtimeMaterial,
                int propertyId)
            {
                Renderer = renderer;
                MaterialIndex = materialIndex;
                SourceMaterial = sourceMaterial;
                RuntimeMaterial = runtimeMaterial;
                PropertyId = propertyId;
            }

            public Renderer Renderer { get; }

            public int MaterialIndex { get; }

            public Material SourceMaterial { get; }

            public Material RuntimeMaterial { get; }

            public int PropertyId { get; }
        }
    }
}
