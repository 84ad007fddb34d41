/*
 * Switches a UI object, and optionally its children, between a day and a night look at runtime. It
 * tints Graphic colors and Selectable color blocks, sets CanvasGroup alpha, and drives shader
 * properties on per-graphic material copies. Configure first restores any earlier state, then
 * caches the target components with their original colors, alphas and materials. Apply picks the
 * day or night style from the binding, prepares the material copies, snapshots start and target
 * values, and writes interpolated values either at once or through a DOTween tween. Color and
 * alpha targets are computed from the cached originals, so repeated switches don't compound.
 * OnDestroy and reconfiguration put the originals back and destroy the copies.
 */
using System.Collections.Generic;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace Fenberio.UI
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/UI 昼夜视觉目标（运行时）")]
    public sealed class UIDayNightVisualTarget : MonoBehaviour
    {
        /// <summary>
        /// Per-index start and target values, parallel to the graphics, selectables and
        /// canvasGroups arrays. Starts are read from the live components when Apply runs, so an
        /// interrupted transition continues from where it stopped instead of jumping.
        /// </summary>
        private class TransitionSnapshot
        {
            public Color[] GraphicStarts;
            public Color[] GraphicTargets;
            public ColorBlock[] SelectableStarts;
            public ColorBlock[] SelectableTargets;
            public float[] CanvasGroupStarts;
            public float[] CanvasGroupTargets;
            public List<RuntimeMaterialParameter> MaterialParameters;
        }

        /// <summary>
        /// One entry per pair of runtime material copy and configured property; only the fields
        /// matching Type are filled. A texture is swapped rather than blended, so it has no start
        /// value.
        /// </summary>
        private class RuntimeMaterialParameter
        {
            public Material Material;
            public int PropertyId;
            public UIDayNightMaterialParameterType Type;
            public float StartFloat;
            public float TargetFloat;
            public Color StartColor;
            public Color TargetColor;
            public Vector4 StartVector;
            public Vector4 TargetVector;
            public Texture TargetTexture;
        }

        private UIDayNightVisualBinding binding;
        private Graphic[] graphics = System.Array.Empty<Graphic>();
        private Color[] originalGraphicColors = System.Array.Empty<Color>();
        /// <summary>
        /// The three material arrays are index-aligned with graphics. runtimeMaterialSources
        /// records the base material each copy was cloned from, so PrepareRuntimeMaterials can tell
        /// when a style switch needs a fresh copy.
        /// </summary>
        private Material[] originalMaterials = System.Array.Empty<Material>();
        private Material[] runtimeMaterials = System.Array.Empty<Material>();
        private Material[] runtimeMaterialSources = System.Array.Empty<Material>();
        private Selectable[] selectables = System.Array.Empty<Selectable>();
        private ColorBlock[] originalSelectableColors = System.Array.Empty<ColorBlock>();
        private CanvasGroup[] canvasGroups = System.Array.Empty<CanvasGroup>();
        private float[] originalCanvasGroupAlphas = System.Array.Empty<float>();
        private Tween transition;
        private bool configured;
        /// <summary>
        /// Stays false until the first Apply after Configure, so that call always runs even though
        /// currentNight defaults to false.
        /// </summary>
        private bool hasAppliedPhase;
        private bool currentNight;

        public bool IsConfigured => configured;
        public bool IsNight => currentNight;

        /// <summary>
        /// Order matters: the tween is stopped so it can't write while state is restored, and
        /// colors and materials are restored before CacheTargets so the newly cached originals are
        /// untinted values. Passing null restores the originals and turns Apply into a no-op.
        /// </summary>
        public void Configure(UIDayNightVisualBinding value)
        {
            StopTransition();
            RestoreOriginalVisualState();
            RestoreAndReleaseMaterials();

            binding = value;
            configured = binding != null;
            hasAppliedPhase = false;
            if (!configured) return;

            CacheTargets(binding.IncludeChildren);
        }

        public void Apply(bool night, bool immediate = false)
        {
            if (!configured || binding == null) return;
            // Requesting the phase already shown does nothing unless immediate is set, which
            // forces the values to be written again.
            if (hasAppliedPhase && currentNight == night && !immediate) return;

            StopTransition();
            var style = night ? binding.NightStyle : binding.DayStyle;
            // This must run before CaptureSnapshot, because material parameters are read from
            // runtimeMaterials; a freshly cloned copy supplies its source material's values as
            // starts.
            PrepareRuntimeMaterials(style);

            var snapshot = CaptureSnapshot(style, night);
            currentNight = night;
            hasAppliedPhase = true;

            // A zero or negative duration writes the targets directly at progress 1.
            if (immediate || binding.TransitionDuration <= 0f)
            {
                ApplySnapshot(snapshot, 1f);
                return;
            }

            // The tween eases a captured local from 0 to 1 and reapplies the snapshot on each
            // step. Because every lerp is unclamped, an ease that overshoots past 1 pushes values
            // past their targets.
            var progress = 0f;
            transition = DOTween.To(() => progress, value =>
            {
                progress = value;
                ApplySnapshot(snapshot, value);
            }, 1f, binding.TransitionDuration)
                .SetEase(binding.TransitionEase)
                .SetUpdate(binding.UseUnscaledTime)
                .OnComplete(() => transition = null);
        }

        /// <summary>
        /// Kill(false) does not jump to the end values, so components stay at the interrupted
        /// midpoint, and the next Apply snapshots them as its starts.
        /// </summary>
        public void StopTransition()
        {
            if (transition == null) return;
            if (transition.IsActive()) transition.Kill(false);
            transition = null;
        }

        private void OnDestroy()
        {
            StopTransition();
            RestoreOriginalVisualState();
            RestoreAndReleaseMaterials();
        }

        /// <summary>
        /// Each loop is bounded by both array lengths and skips destroyed components. Materials are
        /// restored separately in RestoreAndReleaseMaterials.
        /// </summary>
        private void RestoreOriginalVisualState()
        {
            for (var i = 0; i < graphics.Length && i < originalGraphicColors.Length; i++)
            {
                if (graphics[i] != null) graphics[i].color = originalGraphicColors[i];
            }

            for (var i = 0; i < selectables.Length && i < originalSelectableColors.Length; i++)
            {
                if (selectables[i] != null) selectables[i].colors = originalSelectableColors[i];
            }

            for (var i = 0; i < canvasGroups.Length && i < originalCanvasGroupAlphas.Length; i++)
            {
                if (canvasGroups[i] != null) canvasGroups[i].alpha = originalCanvasGroupAlphas[i];
            }
        }

        /// <summary>
        /// Passing true to GetComponentsInChildren includes inactive objects. The material arrays
        /// are created empty here, and Configure has already released any earlier copies.
        /// </summary>
        private void CacheTargets(bool includeChildren)
        {
            graphics = includeChildren ? GetComponentsInChildren<Graphic>(true) : GetComponents<Graphic>();
            originalGraphicColors = new Color[graphics.Length];
            originalMaterials = new Material[graphics.Length];
            runtimeMaterials = new Material[graphics.Length];
            runtimeMaterialSources = new Material[graphics.Length];
            for (var i = 0; i < graphics.Length; i++)
            {
                var graphic = graphics[i];
                if (graphic == null) continue;
                originalGraphicColors[i] = graphic.color;
                // For TextMeshPro text this is the font's shared material, not Graphic.material.
                originalMaterials[i] = GetAssignedMaterial(graphic);
            }

            selectables = includeChildren ? GetComponentsInChildren<Selectable>(true) : GetComponents<Selectable>();
            originalSelectableColors = new ColorBlock[selectables.Length];
            for (var i = 0; i < selectables.Length; i++)
            {
                if (selectables[i] != null) originalSelectableColors[i] = selectables[i].colors;
            }

            canvasGroups = includeChildren ? GetComponentsInChildren<CanvasGroup>(true) : GetComponents<CanvasGroup>();
            originalCanvasGroupAlphas = new float[canvasGroups.Length];
            for (var i = 0; i < canvasGroups.Length; i++)
            {
                if (canvasGroups[i] != null) originalCanvasGroupAlphas[i] = canvasGroups[i].alpha;
            }
        }

        /// <summary>
        /// A graphic with no valid material parameter and no material override gets its original
        /// material back and loses its copy. Otherwise the base material is the style's material
        /// when overridden, falling back to the original and then the default UI material. A copy
        /// is reused while its source is unchanged. For example, switching day to night without an
        /// override on either side keeps the same copy and only tweens parameters, while a night
        /// override with a different material clones a new copy from it.
        /// </summary>
        private void PrepareRuntimeMaterials(UIDayNightVisualStyle style)
        {
            var hasMaterialParameter = binding.MaterialParameters.Exists(parameter => parameter != null && parameter.IsValid);
            for (var i = 0; i < graphics.Length; i++)
            {
                var graphic = graphics[i];
                if (graphic == null) continue;
                var baseMaterial = style.OverrideMaterial ? style.Material : originalMaterials[i];
                if (!hasMaterialParameter && !style.OverrideMaterial)
                {
                    if (runtimeMaterials[i] != null) AssignMaterial(graphic, originalMaterials[i]);
                    ReleaseRuntimeMaterial(i);
                    continue;
                }
                if (baseMaterial == null) baseMaterial = originalMaterials[i];
                if (baseMaterial == null) baseMaterial = Graphic.defaultGraphicMaterial;

                if (runtimeMaterials[i] == null || runtimeMaterialSources[i] != baseMaterial)
                {
                    ReleaseRuntimeMaterial(i);
                    // HideAndDontSave keeps the copy out of the hierarchy and out of saved scenes,
                    // so it has to be destroyed explicitly through ReleaseRuntimeMaterial.
                    runtimeMaterials[i] = new Material(baseMaterial)
                    {
                        name = baseMaterial.name + " (UI DayNight Runtime)",
                        hideFlags = HideFlags.HideAndDontSave
                    };
                    runtimeMaterialSources[i] = baseMaterial;
                }

                AssignMaterial(graphic, runtimeMaterials[i]);
            }
        }

        private TransitionSnapshot CaptureSnapshot(UIDayNightVisualStyle style, bool night)
        {
            var snapshot = new TransitionSnapshot
            {
                GraphicStarts = new Color[graphics.Length],
                GraphicTargets = new Color[graphics.Length],
                SelectableStarts = new ColorBlock[selectables.Length],
                SelectableTargets = new ColorBlock[selectables.Length],
                CanvasGroupStarts = new float[canvasGroups.Length],
                CanvasGroupTargets = new float[canvasGroups.Length]
            };

            for (var i = 0; i < graphics.Length; i++)
            {
                if (graphics[i] == null) continue;
                snapshot.GraphicStarts[i] = graphics[i].color;
                // Example: original white (1,1,1,1) with multiplier (0.5,0.5,0.6,1) targets
                // (0.5,0.5,0.6,1). A later style without override targets white again rather than
                // multiplying the tinted color.
                snapshot.GraphicTargets[i] = style.OverrideGraphicColor
                    ? Multiply(originalGraphicColors[i], style.GraphicColorMultiplier)
                    : originalGraphicColors[i];
            }

            for (var i = 0; i < selectables.Length; i++)
            {
                if (selectables[i] == null) continue;
                snapshot.SelectableStarts[i] = selectables[i].colors;
                snapshot.SelectableTargets[i] = style.OverrideSelectableColors
                    ? Multiply(originalSelectableColors[i], style.SelectableColorMultiplier)
                    : originalSelectableColors[i];
            }

            for (var i = 0; i < canvasGroups.Length; i++)
            {
                if (canvasGroups[i] == null) continue;
                snapshot.CanvasGroupStarts[i] = canvasGroups[i].alpha;
                snapshot.CanvasGroupTargets[i] = style.OverrideCanvasGroupAlpha
                    ? style.CanvasGroupAlpha
                    : originalCanvasGroupAlphas[i];
            }

            // These are captured after PrepareRuntimeMaterials, so the starts come from the copies
            // that will actually be animated.
            snapshot.MaterialParameters = CaptureMaterialParameters(night);
            return snapshot;
        }

        /// <summary>
        /// Builds one entry for every runtime copy and every valid configured parameter whose
        /// property exists on that copy's shader. Since each graphic has its own copy, three copied
        /// graphics with two matching parameters yield six entries.
        /// </summary>
        private List<RuntimeMaterialParameter> CaptureMaterialParameters(bool night)
        {
            var parameters = new List<RuntimeMaterialParameter>();
            for (var materialIndex = 0; materialIndex < runtimeMaterials.Length; materialIndex++)
            {
                var material = runtimeMaterials[materialIndex];
                if (material == null) continue;
                foreach (var configured in binding.MaterialParameters)
                {
                    if (configured == null || !configured.IsValid || !material.HasProperty(configured.PropertyName)) continue;
                    var parameter = new RuntimeMaterialParameter
                    {
                        Material = material,
                        PropertyId = Shader.PropertyToID(configured.PropertyName),
                        Type = configured.ParameterType
                    };
                    switch (configured.ParameterType)
                    {
                        case UIDayNightMaterialParameterType.Float:
                            parameter.StartFloat = material.GetFloat(parameter.PropertyId);
                            parameter.TargetFloat = configured.GetFloat(night);
                            break;
                        case UIDayNightMaterialParameterType.Color:
                            parameter.StartColor = material.GetColor(parameter.PropertyId);
                            parameter.TargetColor = configured.GetColor(night);
                            break;
                        case UIDayNightMaterialParameterType.Vector:
                            parameter.StartVector = material.GetVector(parameter.PropertyId);
                            parameter.TargetVector = configured.GetVector(night);
                            break;
                        // Only the target is stored, because ApplySnapshot swaps textures instead
                        // of interpolating them.
                        case UIDayNightMaterialParameterType.Texture:
                            parameter.TargetTexture = configured.GetTexture(night);
                            break;
                    }
                    parameters.Add(parameter);
                }
            }
            return parameters;
        }

        /// <summary>
        /// Writes every cached component and material parameter at the given progress, where 0
        /// gives the starts and 1 gives the targets. Slots whose component or material has been
        /// destroyed are skipped.
        /// </summary>
        private void ApplySnapshot(TransitionSnapshot snapshot, float progress)
        {
            for (var i = 0; i < graphics.Length; i++)
            {
                if (graphics[i] != null) graphics[i].color = Color.LerpUnclamped(snapshot.GraphicStarts[i], snapshot.GraphicTargets[i], progress);
            }
            for (var i = 0; i < selectables.Length; i++)
            {
                if (selectables[i] != null) selectables[i].colors = Lerp(snapshot.SelectableStarts[i], snapshot.SelectableTargets[i], progress);
            }
            for (var i = 0; i < canvasGroups.Length; i++)
            {
                if (canvasGroups[i] != null) canvasGroups[i].alpha = Mathf.LerpUnclamped(snapshot.CanvasGroupStarts[i], snapshot.CanvasGroupTargets[i], progress);
            }
            foreach (var parameter in snapshot.MaterialParameters)
            {
                if (parameter.Material == null) continue;
                switch (parameter.Type)
                {
                    case UIDayNightMaterialParameterType.Float:
                        parameter.Material.SetFloat(parameter.PropertyId, Mathf.LerpUnclamped(parameter.StartFloat, parameter.TargetFloat, progress));
                        break;
                    case UIDayNightMaterialParameterType.Color:
                        parameter.Material.SetColor(parameter.PropertyId, Color.LerpUnclamped(parameter.StartColor, parameter.TargetColor, progress));
                        break;
                    case UIDayNightMaterialParameterType.Vector:
                        parameter.Material.SetVector(parameter.PropertyId, Vector4.LerpUnclamped(parameter.StartVector, parameter.TargetVector, progress));
                        break;
                    case UIDayNightMaterialParameterType.Texture:
                        // The texture switches once progress reaches the halfway point. An
                        // immediate apply at progress 1 switches it at once.
                        if (progress >= 0.5f) parameter.Material.SetTexture(parameter.PropertyId, parameter.TargetTexture);
                        break;
                }
            }
        }

        /// <summary>
        /// Each graphic gets its original material back before its copy is destroyed, so it never
        /// points at a destroyed material.
        /// </summary>
        private void RestoreAndReleaseMaterials()
        {
            for (var i = 0; i < runtimeMaterials.Length; i++)
            {
                if (i < graphics.Length && graphics[i] != null && i < originalMaterials.Length)
                    AssignMaterial(graphics[i], originalMaterials[i]);
                ReleaseRuntimeMaterial(i);
            }
        }

        /// <summary>
        /// For text, this falls back from the shared font material to the font asset's material,
        /// and to null when neither is set.
        /// </summary>
        private static Material GetAssignedMaterial(Graphic graphic)
        {
            if (graphic is TMP_Text text)
                return text.fontSharedMaterial != null ? text.fontSharedMaterial : text.font != null ? text.font.material : null;
            return graphic.material;
        }

        /// <summary>
        /// Text takes the copy as its shared font material, so the copy itself is rendered and
        /// edited.
        /// </summary>
        private static void AssignMaterial(Graphic graphic, Material material)
        {
            if (graphic is TMP_Text text) text.fontSharedMaterial = material;
            else graphic.material = material;
        }

        /// <summary>
        /// An out-of-range index is ignored. The slots are cleared before destruction, so later
        /// checks see null. Edit mode uses DestroyImmediate because Destroy is only allowed while
        /// playing.
        /// </summary>
        private void ReleaseRuntimeMaterial(int index)
        {
            if (index < 0 || index >= runtimeMaterials.Length) return;
            var material = runtimeMaterials[index];
            runtimeMaterials[index] = null;
            runtimeMaterialSources[index] = null;
            if (material == null) return;
            if (Application.isPlaying) Destroy(material);
            else DestroyImmediate(material);
        }

        /// <summary>
        /// Multiplies each channel, including alpha. For example, alpha 0.8 times 0.5 gives 0.4.
        /// </summary>
        private static Color Multiply(Color value, Color multiplier)
        {
            return new Color(value.r * multiplier.r, value.g * multiplier.g, value.b * multiplier.b, value.a * multiplier.a);
        }

        /// <summary>
        /// Only the five state colors are scaled; colorMultiplier and fadeDuration keep their
        /// original values. ColorBlock is a struct, so the caller's value is unchanged.
        /// </summary>
        private static ColorBlock Multiply(ColorBlock value, Color multiplier)
        {
            value.normalColor = Multiply(value.normalColor, multiplier);
            value.highlightedColor = Multiply(value.highlightedColor, multiplier);
            value.pressedColor = Multiply(value.pressedColor, multiplier);
            value.selectedColor = Multiply(value.selectedColor, multiplier);
            value.disabledColor = Multiply(value.disabledColor, multiplier);
            return value;
        }

        /// <summary>
        /// Lerps all five state colors as well as colorMultiplier and fadeDuration. The modified
        /// struct copy of start is returned.
        /// </summary>
        private static ColorBlock Lerp(ColorBlock start, ColorBlock target, float progress)
        {
            start.normalColor = Color.LerpUnclamped(start.normalColor, target.normalColor, progress);
            start.highlightedColor = Color.LerpUnclamped(start.highlightedColor, target.highlightedColor, progress);
            start.pressedColor = Color.LerpUnclamped(start.pressedColor, target.pressedColor, progress);
            start.selectedColor = Color.LerpUnclamped(start.selectedColor, target.selectedColor, progress);
            start.disabledColor = Color.LerpUnclamped(start.disabledColor, target.disabledColor, progress);
            start.colorMultiplier = Mathf.LerpUnclamped(start.colorMultiplier, target.colorMultiplier, progress);
            start.fadeDuration = Mathf.LerpUnclamped(start.fadeDuration, target.fadeDuration, progress);
            return start;
        }
    }
}
