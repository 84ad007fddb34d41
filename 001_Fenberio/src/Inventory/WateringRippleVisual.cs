/*
 * Draws the ground effect where water lands: a fixed ring marking the watering radius, a second
 * ring that expands and fades in a loop, and an optional splash particle prefab. DrawRipple is
 * meant to be called while watering. Each call redraws both rings around a point lifted slightly
 * off the surface and moves and scales the splash. SetVisible(false), which also runs on disable
 * or when DrawRipple gets visible false or a zero radius, clears the rings and stops the splash.
 * The splash is created lazily, only in play mode, and kept as a child for reuse.
 */
using Fenberio.Exploration;
using UnityEngine;

namespace Fenberio.Inventory
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Inventory/Watering Ripple Visual")]
    public sealed class WateringRippleVisual : MonoBehaviour
    {
        [SerializeField] private LineRenderer rangeRing;
        [SerializeField] private LineRenderer pulseRing;
        [SerializeField, Min(0.05f), Tooltip("非循环水花特效在持续浇水时的重播间隔。")] private float splashReplayInterval = 1.25f;
        [SerializeField, Tooltip("持续浇水时在落点播放的地面范围水花特效。")] private GameObject splashEffectPrefab;
        [SerializeField, Range(16, 128)] private int segments = 64;
        [SerializeField, Min(0f), Tooltip("避免水波和地面共面闪烁。")] private float surfaceOffset = 0.025f;
        [SerializeField, Min(0.01f)] private float pulseCyclesPerSecond = 1.35f;
        [SerializeField, Range(0.05f, 1f)] private float pulseStartRadius = 0.28f;
        [SerializeField] private Color rangeColor = new Color(0.32f, 0.82f, 1f, 0.58f);
        [SerializeField] private Color pulseColor = new Color(0.55f, 0.92f, 1f, 0.82f);
        /// <summary>
        /// Created once by EnsureSplashEffect and then shown, hidden and replayed, never destroyed
        /// here.
        /// </summary>
        private GameObject splashEffectInstance;
        private ParticleSystem[] splashParticles = System.Array.Empty<ParticleSystem>();
        /// <summary>
        /// The prefab's own scale. DrawRipple multiplies it by the radius, so a radius of 1 keeps
        /// the prefab's size and a radius of 2 doubles it.
        /// </summary>
        private Vector3 splashAuthoredScale = Vector3.one;
        /// <summary>
        /// Tells UpdateSplashEffect whether this is the first frame of a new watering session
        /// (restart now) or a running one (restart only when the replay timer has expired).
        /// </summary>
        private bool splashVisible;
        private float nextSplashReplayTime;

        public LineRenderer RangeRing => rangeRing;
        public LineRenderer PulseRing => pulseRing;
        public GameObject SplashEffectPrefab => splashEffectPrefab;

        /// <summary>
        /// The splash instance is created before SetVisible(false), so it starts inactive and its
        /// particles start cleared.
        /// </summary>
        private void Awake() { ResolveReferences(); EnsureSplashEffect(); SetVisible(false); }
        private void OnDisable() { SetVisible(false); }
        private void OnValidate() { segments = Mathf.Clamp(segments, 16, 128); surfaceOffset = Mathf.Max(0f, surfaceOffset); pulseCyclesPerSecond = Mathf.Max(0.01f, pulseCyclesPerSecond); pulseStartRadius = Mathf.Clamp(pulseStartRadius, 0.05f, 1f); splashReplayInterval = Mathf.Max(0.05f, splashReplayInterval); ResolveReferences(); }

        public void DrawRipple(Vector3 target, ExplorationMovementPlane plane, float radius, bool visible)
        {
            ResolveReferences();
            // Any radius at or below 0.0001 counts as nothing to show, and everything is hidden.
            if (!visible || radius <= 0.0001f) { SetVisible(false); return; }

            // The lift keeps the rings off the ground: along +Y on the XZ plane, along -Z
            // otherwise.
            Vector3 normal = plane == ExplorationMovementPlane.WorldXZ ? Vector3.up : Vector3.back;
            Vector3 center = target + normal * surfaceOffset;
            float resolvedRadius = Mathf.Max(0.01f, radius);
            DrawCircle(rangeRing, center, plane, resolvedRadius, rangeColor);

            // The phase runs from 0 to 1 once per cycle. For example, at 1.35 cycles per second
            // and Time.time 1.0, the phase is 0.35. The ring's radius is then radius × (0.28 +
            // 0.72 × 0.35) ≈ 0.53 × radius, and its alpha is scaled by 1 - smoothstep(0.35) ≈
            // 0.72, so it fades to nothing as it reaches full size.
            float phase = Mathf.Repeat(Time.time * pulseCyclesPerSecond, 1f);
            float ringRadius = resolvedRadius * Mathf.Lerp(pulseStartRadius, 1f, phase);
            Color color = pulseColor;
            color.a *= 1f - Mathf.SmoothStep(0f, 1f, phase);
            DrawCircle(pulseRing, center, plane, ringRadius, color);

            UpdateSplashEffect(center, plane, resolvedRadius);
        }

        /// <summary>
        /// Showing only re-enables the lines. They hold no points until DrawRipple draws them,
        /// because hiding reset their point count to zero.
        /// </summary>
        public void SetVisible(bool visible)
        {
            SetLineVisible(rangeRing, visible);
            SetLineVisible(pulseRing, visible);
            if (!visible) HideSplashEffect();
        }

        private void UpdateSplashEffect(Vector3 center, ExplorationMovementPlane plane, float radius)
        {
            EnsureSplashEffect();
            if (splashEffectInstance == null) return;

            splashEffectInstance.transform.position = center;
            // On the XZ plane the prefab keeps its own orientation. On the other plane it is
            // tilted 90 degrees about X to lie in that plane.
            splashEffectInstance.transform.rotation = plane == ExplorationMovementPlane.WorldXZ
                ? Quaternion.identity
                : Quaternion.Euler(90f, 0f, 0f);

            splashEffectInstance.transform.localScale = splashAuthoredScale * radius;
            if (!splashVisible)
            {
                splashVisible = true;
                splashEffectInstance.SetActive(true);
                RestartSplashParticles();
            }
            else if (Time.time >= nextSplashReplayTime)
            {
                RestartSplashParticles();
            }
        }

        private void EnsureSplashEffect()
        {
            // Never instantiates in edit mode, where OnValidate and editor calls could otherwise
            // leave copies in the scene.
            if (splashEffectInstance != null || splashEffectPrefab == null || !Application.isPlaying)
                return;

            // Passing false places the instance at its prefab-local position and scale under this
            // transform. That scale is what splashAuthoredScale records.
            splashEffectInstance = Object.Instantiate(splashEffectPrefab, transform, false);
            splashEffectInstance.name = "WateringRangeSplash";
            splashAuthoredScale = splashEffectInstance.transform.localScale;
            // Collects every particle system in the splash, including inactive ones, so restarts
            // and stops need no search later.
            splashParticles = splashEffectInstance.GetComponentsInChildren<ParticleSystem>(true);
            splashEffectInstance.SetActive(false);
        }

        private void RestartSplashParticles()
        {
            if (splashEffectInstance == null) return;
            if (!splashEffectInstance.activeSelf) splashEffectInstance.SetActive(true);
            for (int i = 0; i < splashParticles.Length; i++)
            {
                ParticleSystem particle = splashParticles[i];
                if (particle == null) continue;
                // Stopping with clear and playing again restarts non-looping systems from the
                // beginning. The children flag is false because child systems are already in the
                // array and are restarted one by one.
                particle.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                particle.Play(false);
            }
            // The interval never drops below 0.05 s, even if it was set lower outside OnValidate.
            nextSplashReplayTime = Time.time + Mathf.Max(0.05f, splashReplayInterval);
        }

        private void HideSplashEffect()
        {
            splashVisible = false;
            // Resetting the timer and flag makes the next DrawRipple show the splash and restart
            // it at once.
            nextSplashReplayTime = 0f;
            if (splashEffectInstance == null) return;
            for (int i = 0; i < splashParticles.Length; i++)
                splashParticles[i]?.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
            splashEffectInstance.SetActive(false);
        }

        private void DrawCircle(LineRenderer line, Vector3 center, ExplorationMovementPlane plane, float radius, Color color)
        {
            if (line == null) return;
            int count = Mathf.Max(16, segments);
            line.useWorldSpace = true; line.loop = true; line.positionCount = count; line.startColor = color; line.endColor = color; line.enabled = true;
            for (int i = 0; i < count; i++)
            {
                // The angle steps by 2π/count, and the last point stops one step short of a full
                // turn. The loop flag closes the gap back to the first point.
                float angle = Mathf.PI * 2f * i / count;
                float x = Mathf.Cos(angle) * radius;
                float y = Mathf.Sin(angle) * radius;
                Vector3 point = plane == ExplorationMovementPlane.WorldXZ
                    ? center + new Vector3(x, 0f, y)
                    : center + new Vector3(x, y, 0f);
                line.SetPosition(i, point);
            }
        }

        private static void SetLineVisible(LineRenderer line, bool visible) { if (line != null) { line.enabled = visible; if (!visible) line.positionCount = 0; } }
        private void ResolveReferences()
        {
            // A ring left unassigned is looked up by child name. If the child is missing it stays
            // null, and DrawCircle and SetLineVisible skip it.
            if (rangeRing == null) { Transform found = transform.Find("RangeRing"); if (found != null) rangeRing = found.GetComponent<LineRenderer>(); }
            if (pulseRing == null) { Transform found = transform.Find("PulseRing"); if (found != null) pulseRing = found.GetComponent<LineRenderer>(); }
        }
    }
}
