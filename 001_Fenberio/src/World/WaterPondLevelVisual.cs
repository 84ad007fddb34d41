/*
 * Maps a pond's stored water to the local Y of one transform, easing changes with a coroutine and
 * snapping for per-frame visual updates. Water-change events start an eased move to the pond's
 * visible amount, with a longer duration when rain has filled the pond. Visual-level events apply
 * only while no animation runs, so they never cut an eased move short. BeginTopologyChange and
 * EndTopologyChange bracket an outside animation: between them both handlers ignore events, and
 * ending restores the saved Y and then eases back to the current level.
 */
using System.Collections;
using UnityEngine;

namespace Fenberio.World
{
    /// <summary>
    /// Drives the visual representation of a <see cref="WaterPond"/> from its
    /// storage level: 0 sits at <see cref="emptyLocalY"/>, capacity sits at
    /// <see cref="fullLocalY"/>.
    ///
    /// Subscribes to <see cref="WaterPond.WaterChanged"/> and animates the
    /// transition. Works with either a child <c>Visual</c> GameObject or a
    /// SpriteRenderer found in any child.
    /// </summary>
    [AddComponentMenu("Fenberio/World/Water Pond Level Visual")]
    [DisallowMultipleComponent]
    [RequireComponent(typeof(WaterPond))]
    public sealed class WaterPondLevelVisual : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private WaterPond pond;
        [SerializeField] private Transform targetVisual;

        [Header("Water Level")]
        [SerializeField]
        [Tooltip("储水为 0 时 Visual 的局部 Y。")]
        private float emptyLocalY = -1f;

        [SerializeField]
        [Tooltip("储水满时 Visual 的局部 Y。")]
        private float fullLocalY;

        [SerializeField, Min(0f)]
        [Tooltip("水位变化的平滑过渡时长（秒），0 表示立即变化。")]
        private float transitionDuration = 0.25f;

        [SerializeField, Min(0f)]
        [Tooltip("Duration used when rain fills the pond to capacity. " +
                 "This keeps the water surface visibly rising instead of snapping full.")]
        private float rainFillDuration = 3f;

        public float FullLocalY => fullLocalY;

        /// <summary>
        /// Non-null only while AnimateTo runs; StopTransition, OnDisable and the end of AnimateTo
        /// all clear it.
        /// </summary>
        private Coroutine transitionRoutine;
        /// <summary>
        /// While true, both event handlers return early.
        /// </summary>
        private bool topologyChangeActive;
        /// <summary>
        /// Y saved by BeginTopologyChange and written back by EndTopologyChange before it eases to
        /// the current level.
        /// </summary>
        private float topologyChangeStartLocalY;

        private void Awake()
        {
            ResolveReferences();
        }

        private void OnEnable()
        {
            ResolveReferences();
            if (pond != null)
            {
                // Subscribing here and unsubscribing in OnDisable keeps one subscription per
                // enable cycle.
                pond.WaterChanged += HandleWaterChanged;
                pond.VisualWaterLevelChanged += HandleVisualWaterLevelChanged;
            }
            // Snaps to the current level so a re-enabled visual never keeps a stale Y.
            ApplyImmediately();
        }

        private void OnDisable()
        {
            if (pond != null)
            {
                pond.WaterChanged -= HandleWaterChanged;
                pond.VisualWaterLevelChanged -= HandleVisualWaterLevelChanged;
            }

            if (transitionRoutine != null)
            {
                StopCoroutine(transitionRoutine);
                transitionRoutine = null;
            }

            // A disable during a topology change clears the pause without restoring the saved Y,
            // so later EndTopologyChange calls do nothing.
            topologyChangeActive = false;
        }

        private void OnValidate()
        {
            // Clamps values that reach the field without passing through the inspector's Min
            // attribute.
            transitionDuration = Mathf.Max(0f, transitionDuration);
            rainFillDuration = Mathf.Max(0f, rainFillDuration);
            ResolveReferences();
        }

        private void Reset()
        {
            ResolveReferences();
        }

        private void HandleWaterChanged(int current, int maximum)
        {
            if (topologyChangeActive)
            {
                return;
            }

            // Example: capacity 10, current 10, raining and no drought gives rainFillDuration (3 s
            // by default) instead of 0.25 s.
            float duration = IsRainFill(current, maximum) ? rainFillDuration : transitionDuration;
            // The level eased to is the pond's visible amount; the event's current value is used
            // only when no pond is found.
            float startAmount = pond != null ? pond.VisibleWaterAmount : current;
            SetLevel(startAmount, maximum, true, duration);
        }

        private void HandleVisualWaterLevelChanged(float current, int maximum)
        {
            if (topologyChangeActive)
            {
                return;
            }

            // SetLevel would stop the running coroutine, so per-frame visual updates are dropped
            // until the eased move finishes.
            if (transitionRoutine != null)
            {
                return;
            }

            SetLevel(current, maximum, animate: false, duration: 0f);
        }

        /// <summary>
        /// Pauses automatic water-level updates while the caller animates this visual over space.
        /// </summary>
        public void BeginTopologyChange()
        {
            ResolveReferences();

            // Returning on re-entry keeps a second call from overwriting the saved Y with a
            // mid-animation position.
            if (targetVisual == null || topologyChangeActive)
            {
                return;
            }

            topologyChangeStartLocalY = targetVisual.localPosition.y;
            topologyChangeActive = true;
            StopTransition();
        }

        public void EndTopologyChange()
        {
            if (!topologyChangeActive)
            {
                return;
            }

            topologyChangeActive = false;
            // Restoring first makes the following ease start from the pre-change Y, not from where
            // the outside animation left the visual.
            SetVisualY(topologyChangeStartLocalY);

            if (pond != null)
            {
                SetLevel(pond.VisibleWaterAmount, pond.Capacity, animate: true, duration: transitionDuration);
            }
        }

        private void ApplyImmediately()
        {
            if (pond == null)
            {
                return;
            }

            SetLevel(pond.VisibleWaterAmount, pond.Capacity, animate: false, duration: 0f);
        }

        private void SetLevel(float current, int maximum, bool animate, float duration)
        {
            if (targetVisual == null)
            {
                return;
            }

            // Example: current 3, maximum 4, emptyLocalY -1, fullLocalY 0 gives normalized 0.75
            // and targetY -0.25; overfill clamps to full, and a maximum of 0 or less gives empty.
            float normalized = maximum > 0 ? Mathf.Clamp01(current / (float)maximum) : 0f;
            float targetY = Mathf.Lerp(emptyLocalY, fullLocalY, normalized);

            if (transitionRoutine != null)
            {
                // Stopping first means only one coroutine writes the Y at a time.
                StopTransition();
            }

            // StartCoroutine needs an active, enabled behaviour, so in any other state the Y is
            // set directly.
            if (!animate || duration <= 0f || !isActiveAndEnabled)
            {
                SetVisualY(targetY);
                return;
            }

            transitionRoutine = StartCoroutine(AnimateTo(targetY, duration));
        }

        private IEnumerator AnimateTo(float targetY, float duration)
        {
            // Starts from the current Y, so a replaced animation carries on from where the last
            // one stopped.
            float startY = targetVisual.localPosition.y;
            float elapsed = 0f;
            while (elapsed < duration)
            {
                // Unscaled time keeps the ease moving while Time.timeScale is 0.
                elapsed += Time.unscaledDeltaTime;
                float t = Mathf.Clamp01(elapsed / duration);
                // SmoothStep eases in and out; at t 0.5 the Y is exactly halfway.
                SetVisualY(Mathf.LerpUnclamped(startY, targetY, Mathf.SmoothStep(0f, 1f, t)));
                yield return null;
            }

            SetVisualY(targetY);
            transitionRoutine = null;
        }

        private void StopTransition()
        {
            if (transitionRoutine == null)
            {
                return;
            }

            StopCoroutine(transitionRoutine);
            transitionRoutine = null;
        }

        private static bool IsRainFill(int current, int maximum)
        {
            // Only a pond at or over capacity while it rains and no drought is active counts;
            // partial fills use the normal duration.
            return maximum > 0
                && current >= maximum
                && Events.RainWeatherController.IsRaining
                && !Events.DroughtWeatherController.IsDroughtActive;
        }

        private void SetVisualY(float value)
        {
            if (targetVisual == null)
            {
                return;
            }

            Vector3 position = targetVisual.localPosition;
            position.y = value;
            targetVisual.localPosition = position;
        }

        private void ResolveReferences()
        {
            if (pond == null)
            {
                pond = GetComponent<WaterPond>();
            }

            // An assigned visual is kept; the lookups below only fill a missing one.
            if (targetVisual != null)
            {
                return;
            }

            // A direct child named Visual takes priority over any SpriteRenderer.
            Transform childVisual = transform.Find("Visual");
            if (childVisual != null)
            {
                targetVisual = childVisual;
                return;
            }

            // Passing true includes inactive children, and the search also covers this object
            // itself.
            SpriteRenderer spriteRenderer = GetComponentInChildren<SpriteRenderer>(true);
            if (spriteRenderer != null)
            {
                targetVisual = spriteRenderer.transform;
            }
        }
    }
}
