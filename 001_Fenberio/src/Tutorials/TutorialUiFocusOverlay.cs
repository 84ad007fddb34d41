/*
 * Dims the screen with a full-screen overlay canvas and lifts chosen UI elements above it. Each
 * lifted element gets its own Canvas set to override sorting, plus a GraphicRaycaster if it has
 * none, and its GameObject layers are switched to the overlay's layer. Every change is recorded
 * first, so RestoreElevatedUi can undo it. Show first undoes any previous focus and then applies
 * the new one. Hide fades the dimmer out and then calls HideImmediately, which restores everything
 * and deactivates the object. OnDisable runs the same restore when the object is switched off some
 * other way.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Fenberio.Gameplay;
using Fenberio.Managers;
using Fenberio.UI;

namespace Fenberio.Tutorials
{
    /// <summary>
    /// Dims the whole interface and raises only approved UI elements above that
    /// full-screen overlay.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Tutorial/Tutorial UI Focus Overlay")]
    public sealed class TutorialUiFocusOverlay : MonoBehaviour
    {
        /// <summary>
        /// Falls back to a Canvas on this GameObject in ResolveReferences. Its sorting layer and
        /// its GameObject layer are copied onto every elevated element.
        /// </summary>
        [SerializeField] private Canvas overlayCanvas;
        [SerializeField] private Image dimmerImage;
        /// <summary>
        /// Base order of the dim layer. Focused targets sort at +1 and the dialogue root at +2, so
        /// the dialogue draws above the targets. With the default value: overlay 30000, targets
        /// 30001, dialogue 30002.
        /// </summary>
        [SerializeField] private int overlaySortingOrder = 30000;
        [SerializeField] private float enterFadeDuration = 0.25f;
        [SerializeField] private float exitFadeDuration = 0.2f;

        /// <summary>
        /// One snapshot per Elevate call, kept in call order. RestoreElevatedUi walks the list
        /// backwards.
        /// </summary>
        private readonly List<ElevatedUi> elevated = new List<ElevatedUi>();
        private readonly List<RectTransform> focusedTargets = new List<RectTransform>();
        /// <summary>
        /// Original colours of the texts forced to white, so they can be put back when the focus
        /// changes or ends.
        /// </summary>
        private readonly List<TextColorState> highContrastTextStates = new List<TextColorState>();
        private Coroutine fadeRoutine;
        /// <summary>
        /// Fade-in goal. It is read once from the dimmer's colour in ResolveReferences, and read
        /// again only after ConfigureReferences clears authoredAlphaCaptured.
        /// </summary>
        private float authoredDimmerAlpha = 1f;
        private bool authoredAlphaCaptured;
        /// <summary>
        /// Set while the exit fade is running, so repeated Hide calls do not restart it. Show
        /// clears it.
        /// </summary>
        private bool isHiding;

        public Canvas OverlayCanvas => overlayCanvas;

        public Image DimmerImage => dimmerImage;

        public RectTransform FocusedTarget => focusedTargets.Count > 0 ? focusedTargets[0] : null;

        public IReadOnlyList<RectTransform> FocusedTargets => focusedTargets;

        /// <summary>
        /// Stays true during the exit fade, because the object stays active and the targets are
        /// kept until HideImmediately runs.
        /// </summary>
        public bool IsShowing => gameObject.activeSelf && focusedTargets.Count > 0;

        public float EnterFadeDuration => Mathf.Max(0f, enterFadeDuration);

        public float ExitFadeDuration => Mathf.Max(0f, exitFadeDuration);

        private void Awake()
        {
            ResolveReferences();
        }

        /// <summary>
        /// Unity stops this behaviour's coroutines when it is disabled, so only the handle is
        /// cleared. The elevated UI is restored so no added canvas or changed layer is left behind.
        /// </summary>
        private void OnDisable()
        {
            fadeRoutine = null;
            isHiding = false;
            RestoreElevatedUi();
            focusedTargets.Clear();
        }

        /// <summary>
        /// A null target returns without doing anything, so the current focus stays as it is.
        /// </summary>
        public void Show(RectTransform target, RectTransform dialogueRoot = null)
        {
            if (target == null)
            {
                return;
            }

            Show(new[] { target }, dialogueRoot);
        }

        public void Show(IReadOnlyList<RectTransform> targets, RectTransform dialogueRoot = null)
        {
            Show(targets, dialogueRoot, null);
        }

        public void Show(
            IReadOnlyList<RectTransform> targets,
            RectTransform dialogueRoot,
            IReadOnlyList<TMP_Text> highContrastTexts)
        {
            // Targets inside a composite control collapse to that control, and duplicates are
            // dropped. For example, two children of the same active lever view become a single
            // entry.
            List<RectTransform> normalizedTargets = new List<RectTransform>();
            for (int i = 0; targets != null && i < targets.Count; i++)
            {
                RectTransform normalized = NormalizeCompositeControlTarget(targets[i]);
                if (normalized != null && !normalizedTargets.Contains(normalized))
                {
                    normalizedTargets.Add(normalized);
                }
            }

            // If no usable target is left, the call returns before any state changes, so an
            // existing focus stays visible.
            if (normalizedTargets.Count == 0)
            {
                return;
            }

            ResolveReferences();
            // Read before activation: it decides whether the dimmer starts from transparent or
            // keeps its current alpha.
            bool wasShowing = gameObject.activeSelf;
            StopFade();
            isHiding = false;
            // The previous focus is undone before the new one is applied. This keeps earlier
            // canvases, layers and text colours from stacking on top of the new ones.
            RestoreElevatedUi();
            focusedTargets.Clear();
            focusedTargets.AddRange(normalizedTargets);
            transform.SetAsLastSibling();
            if (!wasShowing)
            {
                // A fresh show fades in from 0. If the overlay is already active, for example
                // halfway through an exit fade, the fade continues from the current alpha.
                SetDimmerAlpha(0f);
            }
            gameObject.SetActive(true);

            if (overlayCanvas != null)
            {
                overlayCanvas.overrideSorting = true;
                overlayCanvas.sortingOrder = overlaySortingOrder;
            }

            for (int i = 0; i < focusedTargets.Count; i++)
            {
                Elevate(focusedTargets[i], overlaySortingOrder + 1);
            }

            // The dialogue root is skipped when it is already a target, so one transform never
            // gets two snapshots.
            if (dialogueRoot != null && !focusedTargets.Contains(dialogueRoot))
            {
                Elevate(dialogueRoot, overlaySortingOrder + 2);
            }

            ApplyHighContrastTextColors(highContrastTexts);

            // Fades only in play mode, while enabled, with a positive duration, and while the
            // alpha is below the authored value. Otherwise the alpha snaps straight to the
            // authored value.
            if (CanAnimate(EnterFadeDuration) &&
                CurrentDimmerAlpha < authoredDimmerAlpha)
            {
                fadeRoutine = StartCoroutine(
                    FadeDimmer(authoredDimmerAlpha, EnterFadeDuration, false));
            }
            else
            {
                SetDimmerAlpha(authoredDimmerAlpha);
            }
        }

        public void Hide()
        {
            // When already inactive, any leftover state is cleared right away instead of fading.
            if (!gameObject.activeSelf)
            {
                HideImmediately();
                return;
            }

            if (isHiding)
            {
                return;
            }

            // Stops a running enter fade so the exit fade starts from the alpha it has reached.
            StopFade();
            if (!CanAnimate(ExitFadeDuration))
            {
                HideImmediately();
                return;
            }

            isHiding = true;
            fadeRoutine = StartCoroutine(FadeDimmer(0f, ExitFadeDuration, true));
        }

        /// <summary>
        /// Clearing authoredAlphaCaptured lets the new image's current alpha become the fade-in
        /// goal. Null arguments fall back to components on this GameObject.
        /// </summary>
        public void ConfigureReferences(Canvas canvas, Image image)
        {
            overlayCanvas = canvas;
            dimmerImage = image;
            authoredAlphaCaptured = false;
            ResolveReferences();
        }

        /// <summary>
        /// A duration clamped to 0 turns off animation for that direction in CanAnimate.
        /// </summary>
        public void ConfigureTransitions(float enterDuration, float exitDuration)
        {
            enterFadeDuration = Mathf.Max(0f, enterDuration);
            exitFadeDuration = Mathf.Max(0f, exitDuration);
        }

        /// <summary>
        /// Uses unscaled time, so it still runs when Time.timeScale is 0. Progress is eased with
        /// SmoothStep. For example, a duration of 0.25 with elapsed 0.125 gives normalized 0.5 and
        /// eased 0.5, so the alpha is halfway. The exact target is set after the loop.
        /// </summary>
        private IEnumerator FadeDimmer(
            float targetAlpha,
            float duration,
            bool deactivateWhenFinished)
        {
            float startAlpha = CurrentDimmerAlpha;
            float elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += Time.unscaledDeltaTime;
                float normalized = duration > 0f ? Mathf.Clamp01(elapsed / duration) : 1f;
                float eased = Mathf.SmoothStep(0f, 1f, normalized);
                SetDimmerAlpha(Mathf.Lerp(startAlpha, targetAlpha, eased));
                yield return null;
            }

            SetDimmerAlpha(targetAlpha);
            // Cleared before HideImmediately, so its StopFade call does not try to stop this
            // coroutine while it is running.
            fadeRoutine = null;
            if (deactivateWhenFinished)
            {
                HideImmediately();
            }
        }

        private void HideImmediately()
        {
            StopFade();
            isHiding = false;
            RestoreElevatedUi();
            focusedTargets.Clear();
            if (gameObject.activeSelf)
            {
                gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Coroutines need an active, enabled behaviour, and edit mode does not animate, so both
        /// cases snap instead.
        /// </summary>
        private bool CanAnimate(float duration)
        {
            return Application.isPlaying && isActiveAndEnabled && duration > 0f;
        }

        /// <summary>
        /// With no dimmer, the alpha counts as 0.
        /// </summary>
        private float CurrentDimmerAlpha => dimmerImage != null ? dimmerImage.color.a : 0f;

        private void SetDimmerAlpha(float alpha)
        {
            if (dimmerImage == null)
            {
                return;
            }

            Color color = dimmerImage.color;
            color.a = Mathf.Clamp01(alpha);
            dimmerImage.color = color;
        }

        private void StopFade()
        {
            if (fadeRoutine == null)
            {
                return;
            }

            StopCoroutine(fadeRoutine);
            fadeRoutine = null;
        }

        /// <summary>
        /// Layers are captured and switched first, then a Canvas and a GraphicRaycaster are added
        /// if missing. The raycaster lets the nested canvas keep receiving pointer input. The
        /// original sorting values are recorded before they are overridden.
        /// </summary>
        private void Elevate(RectTransform target, int sortingOrder)
        {
            List<UiLayerState> originalLayers = CaptureAndApplyUiLayer(target);

            Canvas targetCanvas = target.GetComponent<Canvas>();
            bool addedCanvas = targetCanvas == null;
            if (addedCanvas)
            {
                targetCanvas = target.gameObject.AddComponent<Canvas>();
            }

            GraphicRaycaster raycaster = target.GetComponent<GraphicRaycaster>();
            bool addedRaycaster = raycaster == null;
            if (addedRaycaster)
            {
                raycaster = target.gameObject.AddComponent<GraphicRaycaster>();
            }

            elevated.Add(new ElevatedUi(
                targetCanvas,
                raycaster,
                addedCanvas,
                addedRaycaster,
                targetCanvas.overrideSorting,
                targetCanvas.sortingOrder,
                targetCanvas.sortingLayerID,
                originalLayers));

            targetCanvas.overrideSorting = true;
            // Without an overlay canvas the element goes to sorting layer ID 0.
            targetCanvas.sortingLayerID = overlayCanvas != null ? overlayCanvas.sortingLayerID : 0;
            targetCanvas.sortingOrder = sortingOrder;
        }

        /// <summary>
        /// Includes inactive children, so they are already on the overlay layer if they are
        /// activated later. Without an overlay canvas, the target's own layer is used, so the
        /// layers stay the same.
        /// </summary>
        private List<UiLayerState> CaptureAndApplyUiLayer(RectTransform target)
        {
            List<UiLayerState> states = new List<UiLayerState>();
            if (target == null)
            {
                return states;
            }

            int uiLayer = overlayCanvas != null
                ? overlayCanvas.gameObject.layer
                : target.gameObject.layer;
            Transform[] transforms = target.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < transforms.Length; i++)
            {
                GameObject child = transforms[i].gameObject;
                states.Add(new UiLayerState(child, child.layer));
                child.layer = uiLayer;
            }

            return states;
        }

        /// <summary>
        /// If the target sits inside an active lever view, the whole lever is focused; the lever
        /// view is checked before the part allocation control. An inactive parent control is
        /// ignored and the target itself is returned.
        /// </summary>
        private static RectTransform NormalizeCompositeControlTarget(RectTransform target)
        {
            if (target == null)
            {
                return null;
            }

            PlantHybridLeverView lever = target.GetComponentInParent<PlantHybridLeverView>();
            if (lever != null && lever.gameObject.activeInHierarchy)
            {
                return lever.transform as RectTransform;
            }

            PlantHybridPartAllocationControlView partControl =
                target.GetComponentInParent<PlantHybridPartAllocationControlView>();
            if (partControl != null && partControl.gameObject.activeInHierarchy)
            {
                return partControl.RectTransform;
            }

            return target;
        }

        /// <summary>
        /// Restores in reverse order. If the dialogue root is nested inside a target, its snapshot
        /// recorded layers that were already changed; undoing it first lets the earlier snapshot
        /// put back the true originals.
        /// </summary>
        private void RestoreElevatedUi()
        {
            RestoreHighContrastTextColors();

            for (int i = elevated.Count - 1; i >= 0; i--)
            {
                ElevatedUi item = elevated[i];
                // Layers are restored even when the canvas has since been destroyed.
                RestoreLayers(item.LayerStates);

                if (item.Canvas == null)
                {
                    continue;
                }

                // The raycaster is removed before the canvas, because GraphicRaycaster requires a
                // Canvas on the same GameObject.
                if (item.AddedRaycaster && item.Raycaster != null)
                {
                    DestroyComponent(item.Raycaster);
                }

                if (item.AddedCanvas)
                {
                    DestroyComponent(item.Canvas);
                }
                else
                {
                    // A canvas that was there before is kept, and only its recorded sorting values
                    // are put back.
                    item.Canvas.overrideSorting = item.OverrideSorting;
                    item.Canvas.sortingOrder = item.SortingOrder;
                    item.Canvas.sortingLayerID = item.SortingLayerId;
                }
            }

            elevated.Clear();
        }

        /// <summary>
        /// Skips null texts and texts already recorded, so a stored original is never overwritten
        /// with white. Alpha is kept: a text with alpha 0.5 becomes white at 0.5.
        /// </summary>
        private void ApplyHighContrastTextColors(IReadOnlyList<TMP_Text> texts)
        {
            for (int i = 0; texts != null && i < texts.Count; i++)
            {
                TMP_Text text = texts[i];
                if (text == null || ContainsHighContrastText(text))
                {
                    continue;
                }

                Color originalColor = text.color;
                highContrastTextStates.Add(new TextColorState(text, originalColor));
                text.color = new Color(1f, 1f, 1f, originalColor.a);
            }
        }

        private bool ContainsHighContrastText(TMP_Text text)
        {
            for (int i = 0; i < highContrastTextStates.Count; i++)
            {
                if (highContrastTextStates[i].Text == text)
                {
                    return true;
                }
            }

            return false;
        }

        private void RestoreHighContrastTextColors()
        {
            for (int i = highContrastTextStates.Count - 1; i >= 0; i--)
            {
                TextColorState state = highContrastTextStates[i];
                if (state.Text != null)
                {
                    state.Text.color = state.Color;
                }
            }

            highContrastTextStates.Clear();
        }

        private static void RestoreLayers(IReadOnlyList<UiLayerState> states)
        {
            for (int i = states != null ? states.Count - 1 : -1; i >= 0; i--)
            {
                UiLayerState state = states[i];
                if (state.Target != null)
                {
                    state.Target.layer = state.Layer;
                }
            }
        }

        /// <summary>
        /// DestroyImmediate works in edit mode as well as play mode, and removes the component at
        /// once. A following Elevate then finds no leftover Canvas.
        /// </summary>
        private static void DestroyComponent(Component component)
        {
            if (component == null)
            {
                return;
            }

            DestroyImmediate(component);
        }

        private void ResolveReferences()
        {
            if (overlayCanvas == null)
            {
                overlayCanvas = GetComponent<Canvas>();
            }

            if (dimmerImage == null)
            {
                dimmerImage = GetComponent<Image>();
            }

            if (dimmerImage != null)
            {
                // The dimmer itself never takes pointer raycasts.
                dimmerImage.raycastTarget = false;
                if (!authoredAlphaCaptured)
                {
                    authoredDimmerAlpha = dimmerImage.color.a;
                    authoredAlphaCaptured = true;
                }
            }
        }

        private void OnValidate()
        {
            enterFadeDuration = Mathf.Max(0f, enterFadeDuration);
            exitFadeDuration = Mathf.Max(0f, exitFadeDuration);
        }

        /// <summary>
        /// Snapshot of one elevated element: the components that may have been added, the canvas's
        /// original sorting values, and the original layers of its hierarchy.
        /// </summary>
        private readonly struct ElevatedUi
        {
            public ElevatedUi(
                Canvas canvas,
                GraphicRaycaster raycaster,
                bool addedCanvas,
                bool addedRaycaster,
                bool overrideSorting,
                int sortingOrder,
                int sortingLayerId,
                IReadOnlyList<UiLayerState> layerStates)
            {
                Canvas = canvas;
                Raycaster = raycaster;
                AddedCanvas = addedCanvas;
                AddedRaycaster = addedRaycaster;
                OverrideSorting = overrideSorting;
                SortingOrder = sortingOrder;
                SortingLayerId = sortingLayerId;
                LayerStates = layerStates;
            }

            public Canvas Canvas { get; }

            public GraphicRaycaster Raycaster { get; }

            public bool AddedCanvas { get; }

            public bool AddedRaycaster { get; }

            public bool OverrideSorting { get; }

            public int SortingOrder { get; }

            public int SortingLayerId { get; }

            public IReadOnlyList<UiLayerState> LayerStates { get; }
        }

        private readonly struct UiLayerState
        {
            public UiLayerState(GameObject target, int layer)
            {
                Target = target;
                Layer = layer;
            }

            public GameObject Target { get; }

            public int Layer { get; }
        }

        private readonly struct TextColorState
        {
            public TextColorState(TMP_Text text, Color color)
            {
                Text = text;
                Color = color;
            }

            public TMP_Text Text { get; }

            public Color Color { get; }
        }
    }
}
