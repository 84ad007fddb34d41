/*
 * Fades a list of scene Lights with a night weight from 0 to 1. In play mode NightLightGroup takes
 * the weight from DayNightPostProcessPreview's CurrentNightWeight when one is found, otherwise
 * from TimeController.IsNight as 0 or 1. Outside play mode it uses a fixed preview value. Each
 * NightLightEntry sets its Light's intensity to nightIntensity times the weight and may disable
 * the Light at zero. Writes are skipped while the weight is unchanged, unless enabling,
 * configuring or toggling preview forces them. Disabling forces weight 0 so no night light stays
 * on.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Fenberio.Rendering
{
    [Serializable]
    public sealed class NightLightEntry
    {
        [SerializeField]
        [Tooltip("由夜间灯组控制的 3D Light。颜色、范围和阴影仍直接在 Light 上配置。")]
        private Light source;
        [SerializeField]
        [Min(0f)]
        [Tooltip("完全进入夜晚时的目标强度。实际强度会乘以当前夜晚过渡权重。")]
        private float nightIntensity = 1f;
        [SerializeField]
        [Tooltip("关闭后，这盏灯不会参与夜间灯组。")]
        private bool included = true;

        public Light Source => source;
        public float NightIntensity => nightIntensity;
        public bool Included => included;

        public NightLightEntry(Light target, float intensity)
        {
            source = target;
            // Negative intensities become 0, matching the field's Min attribute.
            nightIntensity = Mathf.Max(0f, intensity);
        }

        public void Apply(float nightWeight, bool disableAtZero)
        {
            if (source == null)
            {
                return;
            }

            // Excluded entries are driven to 0 rather than left untouched, so unticking an entry
            // turns its light off. Example: nightIntensity 2 at weight 0.5 gives 1.
            var targetIntensity = included ? nightIntensity * Mathf.Clamp01(nightWeight) : 0f;
            source.intensity = targetIntensity;
            // Intensities at or below 0.0001 count as off. When disableAtZero is false the Light
            // is left enabled at any intensity.
            source.enabled = !disableAtZero || targetIntensity > 0.0001f;
        }
    }

    [ExecuteAlways]
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Rendering/Night Light Group")]
    public sealed class NightLightGroup : MonoBehaviour
    {
        [Header("Night Weight")]
        [SerializeField]
        [Tooltip("日夜后处理控制器。运行时优先复用它的夜晚权重，使灯光和滤镜同步过渡。")]
        private DayNightPostProcessPreview postProcess;
        [SerializeField]
        [Tooltip("时间控制器。没有日夜后处理控制器时，用它判断当前是否为夜晚。")]
        private TimeController timeController;
        [SerializeField]
        [Tooltip("非运行状态下预览完整夜间灯光，方便直接在 Scene/Game 视图调灯。")]
        private bool previewNightInEditMode = true;
        [SerializeField]
        [Tooltip("权重为 0 时禁用 Light 组件，减少白天的附加灯开销。")]
        private bool disableLightsAtZero = true;

        [Header("Lights")]
        [SerializeField]
        [Tooltip("夜间灯列表。强度在这里配置，颜色、范围、角度和阴影在各自的 Light 子物体上配置。")]
        private List<NightLightEntry> lights = new List<NightLightEntry>();

        /// <summary>
        /// -1 lies outside the clamped 0–1 range, so the first comparison in ApplyNightWeight never
        /// matches and lights are always written once.
        /// </summary>
        private float currentWeight = -1f;

        public IReadOnlyList<NightLightEntry> Lights => lights;
        /// <summary>
        /// Hides the -1 marker from callers before any weight has been applied.
        /// </summary>
        public float CurrentWeight => Mathf.Max(0f, currentWeight);
        public bool PreviewNightInEditMode => previewNightInEditMode;

        private void OnEnable()
        {
            ResolveReferences();
            ApplyCurrentWeight(force: true);
        }

        private void OnDisable()
        {
            // Avoid leaving night lights active after the controlling object
            // is disabled.
            ApplyNightWeight(0f, force: true);
        }

        private void Update()
        {
            ApplyCurrentWeight(force: false);
        }

        public void Configure(DayNightPostProcessPreview dayNightPostProcess, TimeController clock, bool previewInEditMode, bool disableAtZero, IEnumerable<NightLightEntry> entries)
        {
            postProcess = dayNightPostProcess;
            timeController = clock;
            previewNightInEditMode = previewInEditMode;
            disableLightsAtZero = disableAtZero;
            // Entries are replaced, not merged. A null argument leaves the list empty.
            lights.Clear();
            if (entries != null)
            {
                lights.AddRange(entries);
            }

            ApplyCurrentWeight(force: true);
        }

        public void SetEditModePreview(bool enabled)
        {
            previewNightInEditMode = enabled;
            ApplyCurrentWeight(force: true);
        }

        public void ApplyNightWeight(float weight, bool force = false)
        {
            var clamped = Mathf.Clamp01(weight);
            // The approximate comparison stops Update from rewriting every Light each frame while
            // the weight holds steady.
            if (!force && Mathf.Approximately(currentWeight, clamped))
            {
                return;
            }

            currentWeight = clamped;
            for (var i = 0; i < lights.Count; i++)
            {
                // Null entries in the serialized list are skipped.
                lights[i]?.Apply(clamped, disableLightsAtZero);
            }
        }

        private void ApplyCurrentWeight(bool force)
        {
            ApplyNightWeight(EvaluateNightWeight(), force);
        }

        private float EvaluateNightWeight()
        {
            // Edit mode shows either full night or no night lights, following the preview toggle.
            if (!Application.isPlaying)
            {
                return previewNightInEditMode ? 1f : 0f;
            }

            // Resolving in play mode picks up controllers that appear after OnEnable; the searches
            // run only while a reference is still missing.
            ResolveReferences();
            if (postProcess != null)
            {
                // Reuse the controller's curve and transition time so the Light
                // intensity and post-processing filter advance as one cycle.
                return postProcess.CurrentNightWeight;
            }

            // Without the post-process controller the lights switch fully on or off with no
            // transition.
            return timeController != null && timeController.IsNight ? 1f : 0f;
        }

        private void ResolveReferences()
        {
            if (postProcess == null)
            {
                // Passing true lets the search include inactive objects.
                postProcess = FindObjectOfType<DayNightPostProcessPreview>(true);
            }

            if (timeController == null)
            {
                timeController = TimeController.Instance != null ? TimeController.Instance : FindObjectOfType<TimeController>(true);
            }
        }
    }
}
