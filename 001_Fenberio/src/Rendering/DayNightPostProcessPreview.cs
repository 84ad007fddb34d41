/*
 * Sets the weights of two global Volumes. The day volume is held at weight 1, and the night volume
 * on top of it gets a weight from 0 to 1. In Play Mode with followTimeController on, the night
 * weight follows TimeController's hour, through both its change event and an initial apply on
 * enable. Otherwise it is fixed by the preview mode. EvaluateNightWeight maps an hour on a 24-hour
 * cycle to a dusk ramp ending at night start, full night, and a dawn ramp after night end, all
 * shaped by the curve. ExecuteAlways makes OnEnable apply the preview in edit mode too.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Fenberio.Rendering
{
    [ExecuteAlways]
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Rendering/Day Night Post Process Preview")]
    public sealed class DayNightPostProcessPreview : MonoBehaviour
    {
        [SerializeField, Tooltip("始终生效的白天全局 Volume。")]
        private Volume dayVolume;

        [SerializeField, Tooltip("叠加在白天滤镜之上的夜晚全局 Volume。后续日夜过渡会平滑控制它的 Weight。")]
        private Volume nightVolume;

        [SerializeField, Tooltip("仅用于当前美术调试阶段，手动选择在 Game 视图预览白天或夜晚滤镜。")]
        private DayNightPostProcessPreviewMode previewMode = DayNightPostProcessPreviewMode.Day;

        [SerializeField, Tooltip("进入 Play Mode 后，根据游戏时间自动混合白天与夜晚滤镜。")]
        private bool followTimeController = true;

        [SerializeField, Range(0f, 6f), Tooltip("夜晚开始前，用多少游戏小时从白天滤镜过渡到夜晚滤镜。")]
        private float duskTransitionHours = 1f;

        [SerializeField, Range(0f, 6f), Tooltip("夜晚结束后，用多少游戏小时从夜晚滤镜过渡回白天滤镜。")]
        private float dawnTransitionHours = 1f;

        [SerializeField, Tooltip("滤镜混合曲线。横轴是过渡进度，纵轴是夜晚滤镜权重。")]
        private AnimationCurve transitionCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);

        [Header("Runtime Transition")]
        [SerializeField, Tooltip("运行时使用的时间控制器。未配置时会自动使用场景中的 TimeController。")]
        private TimeController timeController;

        public Volume DayVolume => dayVolume;
        public Volume NightVolume => nightVolume;
        public DayNightPostProcessPreviewMode PreviewMode => previewMode;
        /// <summary>
        /// Reads the live Volume weight, so it also reflects changes made elsewhere.
        /// </summary>
        public float CurrentNightWeight => nightVolume != null ? nightVolume.weight : 0f;

        private void OnEnable()
        {
            TimeController.OnTimeChanged += HandleTimeChanged;
            ApplyCurrentMode();
        }

        private void OnDisable()
        {
            TimeController.OnTimeChanged -= HandleTimeChanged;
        }

        public void Configure(Volume day, Volume night, DayNightPostProcessPreviewMode mode = DayNightPostProcessPreviewMode.Day)
        {
            dayVolume = day;
            nightVolume = night;
            previewMode = mode;
            ApplyCurrentMode();
        }

        public void PreviewDay()
        {
            previewMode = DayNightPostProcessPreviewMode.Day;
            ApplyPreview();
        }

        public void PreviewNight()
        {
            previewMode = DayNightPostProcessPreviewMode.Night;
            ApplyPreview();
        }

        public void ApplyPreview()
        {
            float nightWeight = previewMode == DayNightPostProcessPreviewMode.Night ? 1f : 0f;
            SetNightWeight(nightWeight);
        }

        /// <summary>
        /// Without a TimeController, this falls back to the fixed preview weight.
        /// </summary>
        public void ApplyTime(float hour)
        {
            TimeController controller = ResolveTimeController();
            if (controller == null)
            {
                ApplyPreview();
                return;
            }

            float nightWeight = EvaluateNightWeight(
                hour,
                controller.NightStartHour,
                controller.NightEndHour,
                duskTransitionHours,
                dawnTransitionHours,
                transitionCurve);
            SetNightWeight(nightWeight);
        }

        public static float EvaluateNightWeight(
            float hour,
            float nightStartHour,
            float nightEndHour,
            float duskHours,
            float dawnHours,
            AnimationCurve curve = null)
        {
            // Hours wrap into [0, 24). For example, 25 becomes 1 and -1 becomes 23.
            float start = Mathf.Repeat(nightStartHour, 24f);
            float end = Mathf.Repeat(nightEndHour, 24f);
            float current = Mathf.Repeat(hour, 24f);
            // Equal start and end hours mean permanent night.
            if (Mathf.Approximately(start, end)) return 1f;

            // Clamping below 24 keeps a ramp from covering a whole cycle.
            float clampedDusk = Mathf.Clamp(duskHours, 0f, 23.999f);
            if (clampedDusk > 0.0001f)
            {
                // With night starting at 19 and 1 dusk hour, the ramp starts at 18. Hour 18.5
                // gives elapsed 0.5, which the default EaseInOut curve maps to 0.5.
                float duskStart = Mathf.Repeat(start - clampedDusk, 24f);
                float elapsed = ForwardHours(duskStart, current);
                if (elapsed <= clampedDusk)
                    return EvaluateCurve(curve, elapsed / clampedDusk);
            }

            // Night may wrap midnight. With start 19 and end 6, the duration is 11, and hour 2 is
            // 7 hours past start, so the weight is 1.
            float duration = ForwardHours(start, end);
            if (ForwardHours(start, current) <= duration)
                return 1f;

            float clampedDawn = Mathf.Clamp(dawnHours, 0f, 23.999f);
            if (clampedDawn > 0.0001f)
            {
                // With end 6 and 1 dawn hour, hour 6.25 gives 0.25 into dawn, so the weight is 1
                // minus the curve at 0.25.
                float intoDawn = ForwardHours(end, current);
                if (intoDawn <= clampedDawn)
                    return 1f - EvaluateCurve(curve, intoDawn / clampedDawn);
            }

            return 0f;
        }

        private void ApplyCurrentMode()
        {
            // Time-driven weights apply only in Play Mode. Edit mode always shows the preview.
            if (Application.isPlaying && followTimeController)
            {
                TimeController controller = ResolveTimeController();
                if (controller != null)
                {
                    ApplyTime(controller.timeOfDay);
                    return;
                }
            }

            ApplyPreview();
        }

        private void HandleTimeChanged(float hour)
        {
            if (!Application.isPlaying || !followTimeController) return;
            ApplyTime(hour);
        }

        private TimeController ResolveTimeController()
        {
            if (timeController != null) return timeController;
            // The found controller is cached in the field. FindObjectOfType with true also finds
            // inactive objects.
            if (TimeController.Instance != null) return timeController = TimeController.Instance;
            return timeController = FindObjectOfType<TimeController>(true);
        }

        private void SetNightWeight(float weight)
        {
            if (dayVolume != null)
            {
                // The day volume is forced to global weight 1 on every update, so only the night
                // weight varies.
                dayVolume.isGlobal = true;
                dayVolume.weight = 1f;
            }

            if (nightVolume == null) return;
            nightVolume.isGlobal = true;
            nightVolume.weight = Mathf.Clamp01(weight);
        }

        private static float ForwardHours(float from, float to)
        {
            // Hours moving forward around the clock. For example, 22 to 3 gives 5.
            return Mathf.Repeat(to - from, 24f);
        }

        private static float EvaluateCurve(AnimationCurve curve, float progress)
        {
            float clamped = Mathf.Clamp01(progress);
            // A null curve means linear progress. The output is clamped to 0..1 either way.
            return Mathf.Clamp01(curve != null ? curve.Evaluate(clamped) : clamped);
        }
    }
}
