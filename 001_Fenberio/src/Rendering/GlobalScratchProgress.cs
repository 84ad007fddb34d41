/*
 * Drives one shader-global float from the time of day. Hours arrive from TimeController's
 * time-change event and are wrapped into 0–24, then normalized to 0–1. The result goes through an
 * editable curve, is remapped into outputRange, may be clamped, and is written as a global shader
 * value. A second global flag switches Scratch shaders between this override and their material
 * values: SetProgress raises it, and OnDisable lowers it when disableOverrideOnDisable is set.
 * OnEnable subscribes and pushes a value at once, so the global is set before the first time event
 * arrives.
 */
using UnityEngine;

namespace Fenberio.Rendering
{
    [ExecuteAlways]
    [AddComponentMenu("Fenberio/Rendering/Global Scratch Progress")]
    [DisallowMultipleComponent]
    public sealed class GlobalScratchProgress : MonoBehaviour
    {
        private static readonly int GlobalProgressId = Shader.PropertyToID("_GlobalScratchProgress");
        private static readonly int GlobalProgressEnabledId = Shader.PropertyToID("_GlobalScratchProgressEnabled");

        [SerializeField]
        [Tooltip("Maps normalized game time (0 = 00:00, 0.5 = 12:00, 1 = 24:00) to Scratch Progress.")]
        private AnimationCurve progressOverDay = CreateDefaultCurve();
        [SerializeField]
        [Tooltip("Remaps the curve output to the final Scratch Progress range.")]
        private Vector2 outputRange = new Vector2(0f, 1f);
        [SerializeField]
        [Tooltip("Clamp the final global Scratch Progress to the 0-1 shader range.")]
        private bool clampOutput = true;
        [SerializeField]
        [Tooltip("Return all Scratch shaders to their material values when this component is disabled.")]
        private bool disableOverrideOnDisable = true;

        /// <summary>
        /// Last wrapped hour, reused by OnEnable when no TimeController instance exists, so
        /// re-enabling reapplies the previous value.
        /// </summary>
        private float lastTimeHours;

        public float CurrentProgress { get; private set; }

        private void OnEnable()
        {
            // Removing before adding leaves a single subscription even if OnEnable runs again.
            TimeController.OnTimeChanged -= ApplyTimeHours;
            TimeController.OnTimeChanged += ApplyTimeHours;
            Shader.SetGlobalFloat(GlobalProgressEnabledId, 1f);

            var controller = TimeController.Instance;
            ApplyTimeHours(controller != null ? controller.timeOfDay : lastTimeHours);
        }

        private void OnDisable()
        {
            TimeController.OnTimeChanged -= ApplyTimeHours;
            if (disableOverrideOnDisable)
            {
                Shader.SetGlobalFloat(GlobalProgressEnabledId, 0f);
            }
        }

        public void ApplyTimeHours(float hours)
        {
            // Without this guard a call after OnDisable would reach SetProgress, which raises the
            // enabled flag again and undoes the disable.
            if (!isActiveAndEnabled)
            {
                return;
            }

            // Example: 26 hours wraps to 2, giving 2/24 ≈ 0.083; -1 wraps to 23.
            lastTimeHours = Mathf.Repeat(hours, 24f);
            ApplyDayProgress(lastTimeHours / 24f);
        }

        public void ApplyDayProgress(float normalizedTime)
        {
            if (!isActiveAndEnabled)
            {
                return;
            }

            var sourceTime = Mathf.Repeat(normalizedTime, 1f);
            // Without a curve the normalized time passes straight through.
            var curveValue = progressOverDay != null ? progressOverDay.Evaluate(sourceTime) : sourceTime;
            // Unclamped lerp lets curve values outside 0–1 reach past outputRange. For example,
            // range (0.2, 0.8) with curve value 0.5 gives 0.5.
            SetProgress(Mathf.LerpUnclamped(outputRange.x, outputRange.y, curveValue));
        }

        public void SetProgress(float progress)
        {
            // SetProgress has no enabled check, so direct callers can set the global while the
            // component is disabled.
            CurrentProgress = clampOutput ? Mathf.Clamp01(progress) : progress;
            Shader.SetGlobalFloat(GlobalProgressId, CurrentProgress);
            Shader.SetGlobalFloat(GlobalProgressEnabledId, 1f);
        }

        private static AnimationCurve CreateDefaultCurve()
        {
            // 0-6 falls from high to low, 6-18 = low, 18-24 rises back to high. 1 is fully drawn; 0 is undrawn.
            var curve = new AnimationCurve(
                new Keyframe(0f, 1f),
                new Keyframe(0.25f, 0f),
                new Keyframe(0.75f, 0f),
                new Keyframe(1f, 1f));
            // Weight 0 smooths each key so the curve passes through it without a kink between the
            // in and out tangents.
            for (var i = 0; i < curve.length; i++)
            {
                curve.SmoothTangents(i, 0f);
            }

            return curve;
        }
    }
}
