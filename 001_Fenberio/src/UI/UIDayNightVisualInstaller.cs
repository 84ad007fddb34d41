/*
 * Lets one component declare which UI GameObjects change their look between day and night, and
 * drives them from TimeController. The serializable style, material-parameter and binding classes
 * hold the settings for each target. InstallTargets adds or reuses one UIDayNightVisualTarget on
 * each distinct GameObject and passes it its binding. ApplyPhase records the current phase and
 * pushes it to every installed target. It is triggered by TimeController's night-start, night-end,
 * time-change and schedule-change events. If no TimeController exists when the component is
 * enabled, needsInitialPhaseSync makes Update or the first time-change event do the first
 * application instead.
 */
using DG.Tweening;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Fenberio.UI
{
    /// <summary>
    /// Settings for one phase of one binding. Each value is paired with an override flag. The
    /// setters only store what they are given, except CanvasGroupAlpha, which is clamped.
    /// </summary>
    [Serializable]
    public sealed class UIDayNightVisualStyle
    {
        [SerializeField]
        [Tooltip("启用后，目标 Graphic（Image、TextMeshProUGUI 等）会使用原始颜色乘以下方颜色。")]
        [InspectorName("覆盖 Graphic 颜色")]
        private bool overrideGraphicColor;

        [SerializeField]
        [InspectorName("Graphic 颜色乘数")]
        private Color graphicColorMultiplier = Color.white;

        [SerializeField]
        [Tooltip("启用后，目标 Button、Toggle、Slider 等 Selectable 的各状态颜色都会乘以下方颜色。")]
        [InspectorName("覆盖 Selectable 状态色")]
        private bool overrideSelectableColors;

        [SerializeField]
        [InspectorName("Selectable 颜色乘数")]
        private Color selectableColorMultiplier = Color.white;

        [SerializeField]
        [Tooltip("启用后，目标上已有的 CanvasGroup 会使用指定透明度。")]
        [InspectorName("覆盖 CanvasGroup 透明度")]
        private bool overrideCanvasGroupAlpha;

        [SerializeField]
        [Range(0f, 1f)]
        [InspectorName("CanvasGroup 透明度")]
        private float canvasGroupAlpha = 1f;

        [SerializeField]
        [Tooltip("启用后替换该阶段使用的 UI 材质。运行时会自动复制材质，绝不会修改材质资源本身。")]
        [InspectorName("覆盖材质")]
        private bool overrideMaterial;

        [SerializeField]
        [InspectorName("UI 材质")]
        private Material material;

        public bool OverrideGraphicColor { get => overrideGraphicColor; set => overrideGraphicColor = value; }
        public Color GraphicColorMultiplier { get => graphicColorMultiplier; set => graphicColorMultiplier = value; }
        public bool OverrideSelectableColors { get => overrideSelectableColors; set => overrideSelectableColors = value; }
        public Color SelectableColorMultiplier { get => selectableColorMultiplier; set => selectableColorMultiplier = value; }
        public bool OverrideCanvasGroupAlpha { get => overrideCanvasGroupAlpha; set => overrideCanvasGroupAlpha = value; }
        /// <summary>
        /// Clamped to the inspector range: setting 1.4 stores 1, and setting -0.2 stores 0.
        /// </summary>
        public float CanvasGroupAlpha { get => canvasGroupAlpha; set => canvasGroupAlpha = Mathf.Clamp01(value); }
        public bool OverrideMaterial { get => overrideMaterial; set => overrideMaterial = value; }
        public Material Material { get => material; set => material = value; }
    }

    /// <summary>
    /// One named shader property, holding a day value and a night value for each of four kinds.
    /// Each Get method returns the night value when passed true and the day value otherwise.
    /// </summary>
    [Serializable]
    public sealed class UIDayNightMaterialParameter
    {
        [SerializeField]
        [Tooltip("Shader 属性名，例如 _Color、_Glow、_Intensity。不存在的属性会被安全忽略。")]
        [InspectorName("Shader 属性名")]
        private string propertyName = "_Color";

        [SerializeField]
        [InspectorName("参数类型")]
        private UIDayNightMaterialParameterType parameterType;

        [SerializeField]
        [InspectorName("白天 Float")]
        private float dayFloat;

        [SerializeField]
        [InspectorName("夜晚 Float")]
        private float nightFloat = 1f;

        [SerializeField]
        [InspectorName("白天 Color")]
        private Color dayColor = Color.white;

        [SerializeField]
        [InspectorName("夜晚 Color")]
        private Color nightColor = Color.white;

        [SerializeField]
        [InspectorName("白天 Vector")]
        private Vector4 dayVector;

        [SerializeField]
        [InspectorName("夜晚 Vector")]
        private Vector4 nightVector;

        [SerializeField]
        [InspectorName("白天 Texture")]
        private Texture dayTexture;

        [SerializeField]
        [InspectorName("夜晚 Texture")]
        private Texture nightTexture;

        public string PropertyName { get => propertyName; set => propertyName = value; }
        public UIDayNightMaterialParameterType ParameterType { get => parameterType; set => parameterType = value; }
        public float DayFloat { get => dayFloat; set => dayFloat = value; }
        public float NightFloat { get => nightFloat; set => nightFloat = value; }
        public Color DayColor { get => dayColor; set => dayColor = value; }
        public Color NightColor { get => nightColor; set => nightColor = value; }
        public Vector4 DayVector { get => dayVector; set => dayVector = value; }
        public Vector4 NightVector { get => nightVector; set => nightVector = value; }
        public Texture DayTexture { get => dayTexture; set => dayTexture = value; }
        public Texture NightTexture { get => nightTexture; set => nightTexture = value; }
        /// <summary>
        /// A null, empty or whitespace-only name makes the parameter invalid.
        /// </summary>
        public bool IsValid => !string.IsNullOrWhiteSpace(propertyName);

        public float GetFloat(bool night) => night ? nightFloat : dayFloat;
        public Color GetColor(bool night) => night ? nightColor : dayColor;
        public Vector4 GetVector(bool night) => night ? nightVector : dayVector;
        public Texture GetTexture(bool night) => night ? nightTexture : dayTexture;
    }

    /// <summary>
    /// Everything the installer passes to one target GameObject: the day and night styles, the
    /// shader parameters, and the transition duration, easing and time mode.
    /// </summary>
    [Serializable]
    public sealed class UIDayNightVisualBinding
    {
        [SerializeField]
        [Tooltip("运行时会在这个 GameObject 上动态挂载“UI 昼夜视觉目标”组件。")]
        [InspectorName("目标 UI GameObject")]
        private GameObject target;

        [SerializeField]
        [Tooltip("启用后同时处理该 GameObject 子级中的 Graphic、Selectable 和 CanvasGroup。")]
        [InspectorName("包含子级 UI")]
        private bool includeChildren;

        [SerializeField]
        [InspectorName("白天参数")]
        private UIDayNightVisualStyle dayStyle = new UIDayNightVisualStyle();

        [SerializeField]
        [InspectorName("夜晚参数")]
        private UIDayNightVisualStyle nightStyle = new UIDayNightVisualStyle();

        [SerializeField]
        [Tooltip("这里配置的 Shader 参数会应用到运行时材质副本，并在白天值与夜晚值之间切换。")]
        [InspectorName("材质动态参数")]
        private List<UIDayNightMaterialParameter> materialParameters = new List<UIDayNightMaterialParameter>();

        [SerializeField]
        [Min(0f)]
        [InspectorName("过渡时间（秒）")]
        private float transitionDuration = 0.3f;

        [SerializeField]
        [InspectorName("过渡缓动")]
        private Ease transitionEase = Ease.InOutSine;

        [SerializeField]
        [Tooltip("UI 昼夜过渡不受暂停和游戏倍速影响。")]
        [InspectorName("使用真实时间")]
        private bool useUnscaledTime = true;

        /// <summary>
        /// Keeps all field defaults. The other constructor only sets the target.
        /// </summary>
        public UIDayNightVisualBinding()
        {
        }

        public UIDayNightVisualBinding(GameObject targetObject)
        {
            target = targetObject;
        }

        public GameObject Target { get => target; set => target = value; }
        public bool IncludeChildren { get => includeChildren; set => includeChildren = value; }
        /// <summary>
        /// If the field is null, these getters create an empty style or list, store it and return
        /// it, so callers never receive null.
        /// </summary>
        public UIDayNightVisualStyle DayStyle => dayStyle ?? (dayStyle = new UIDayNightVisualStyle());
        public UIDayNightVisualStyle NightStyle => nightStyle ?? (nightStyle = new UIDayNightVisualStyle());
        public List<UIDayNightMaterialParameter> MaterialParameters => materialParameters ?? (materialParameters = new List<UIDayNightMaterialParameter>());
        /// <summary>
        /// Negative durations are stored as 0; for example, -0.5 becomes 0.
        /// </summary>
        public float TransitionDuration { get => transitionDuration; set => transitionDuration = Mathf.Max(0f, value); }
        public Ease TransitionEase { get => transitionEase; set => transitionEase = value; }
        public bool UseUnscaledTime { get => useUnscaledTime; set => useUnscaledTime = value; }
    }

    /// <summary>
    /// 选中主界面对象后直接勾选，即可在运行时为目标 UI 声明并挂载昼夜视觉逻辑。
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/UI 昼夜视觉动态挂载器")]
    public sealed class UIDayNightVisualInstaller : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("进入运行时后自动给下方目标挂载昼夜视觉组件。")]
        [InspectorName("启用时自动挂载")]
        private bool installOnEnable = true;

        [SerializeField]
        [Tooltip("首次挂载时直接应用当前昼夜状态，不播放过渡动画。")]
        [InspectorName("首次立即应用")]
        private bool applyImmediatelyOnEnable = true;

        [SerializeField]
        [Tooltip("需要随昼夜变化的 UI GameObject。每项可以配置独立的颜色、效果、材质和 Shader 参数。")]
        [InspectorName("UI 昼夜目标")]
        private List<UIDayNightVisualBinding> targets = new List<UIDayNightVisualBinding>();

        /// <summary>
        /// Components set up by the last InstallTargets call, in binding order with duplicate
        /// GameObjects removed. ApplyPhase walks this list.
        /// </summary>
        private readonly List<UIDayNightVisualTarget> installedTargets = new List<UIDayNightVisualTarget>();
        private bool subscribed;
        /// <summary>
        /// hasPhase and currentNight remember the last applied phase, so targets installed later
        /// can be brought to it at once.
        /// </summary>
        private bool hasPhase;
        private bool currentNight;
        /// <summary>
        /// Set when OnEnable found no TimeController. Cleared by the first ApplyCurrentPhase that
        /// finds a controller, or by HandleTimeChanged.
        /// </summary>
        private bool needsInitialPhaseSync;

        /// <summary>
        /// Does nothing outside play mode. Because it subscribes before installing, any phase event
        /// raised afterwards reaches the targets installed here.
        /// </summary>
        private void OnEnable()
        {
            if (!Application.isPlaying)
                return;

            Subscribe();
            if (installOnEnable)
                InstallTargets();

            TimeController controller = TimeController.Instance;
            // With a controller present the phase is applied right away. Without one, the sync
            // waits for Update or HandleTimeChanged.
            needsInitialPhaseSync = controller == null;
            if (controller != null)
                ApplyPhase(controller.IsNight, applyImmediatelyOnEnable);
        }

        /// <summary>
        /// Removes the event handlers and stops running transitions. The installed components and
        /// the installedTargets list stay in place.
        /// </summary>
        private void OnDisable()
        {
            Unsubscribe();
            foreach (UIDayNightVisualTarget visualTarget in installedTargets)
            {
                if (visualTarget != null)
                    visualTarget.StopTransition();
            }
        }

        /// <summary>
        /// Polls only while the first sync is pending. ApplyCurrentPhase clears the flag as soon as
        /// a controller exists.
        /// </summary>
        private void Update()
        {
            // 补偿 OnEnable 早于 TimeController 初始化的情况。
            if (needsInitialPhaseSync && TimeController.Instance != null)
                ApplyCurrentPhase(applyImmediatelyOnEnable);
        }

        public List<UIDayNightVisualBinding> Targets => targets;
        public IReadOnlyList<UIDayNightVisualTarget> InstalledTargets => installedTargets;

        /// <summary>
        /// Rebuilds installedTargets from the bindings. Only the first binding for a given
        /// GameObject is used, and later bindings for the same object are skipped. An existing
        /// UIDayNightVisualTarget on the object is reused and reconfigured, not added again. Since
        /// the list is cleared first, a null targets list leaves nothing installed.
        /// </summary>
        [ContextMenu("运行时重建昼夜 UI 目标")]
        public void InstallTargets()
        {
            installedTargets.Clear();
            HashSet<GameObject> uniqueTargets = new HashSet<GameObject>();
            if (targets == null)
                return;

            foreach (UIDayNightVisualBinding binding in targets)
            {
                GameObject targetObject = binding?.Target;
                if (targetObject == null || !uniqueTargets.Add(targetObject))
                    continue;

                UIDayNightVisualTarget visualTarget = targetObject.GetComponent<UIDayNightVisualTarget>();
                if (visualTarget == null)
                    visualTarget = targetObject.AddComponent<UIDayNightVisualTarget>();

                visualTarget.Configure(binding);
                installedTargets.Add(visualTarget);

                // A target installed after a phase is known goes straight to that phase, with no
                // transition.
                if (hasPhase)
                    visualTarget.Apply(currentNight, true);
            }
        }

        /// <summary>
        /// Reads the phase from TimeController. While no controller exists it does nothing and
        /// leaves any pending initial sync in place.
        /// </summary>
        public void ApplyCurrentPhase(bool immediate = false)
        {
            TimeController controller = TimeController.Instance;
            if (controller == null)
                return;

            needsInitialPhaseSync = false;
            ApplyPhase(controller.IsNight, immediate);
        }

        /// <summary>
        /// Records the phase even when no targets are installed, so a later InstallTargets can
        /// apply it. Null entries, such as destroyed components, are skipped.
        /// </summary>
        public void ApplyPhase(bool night, bool immediate = false)
        {
            currentNight = night;
            hasPhase = true;

            foreach (UIDayNightVisualTarget visualTarget in installedTargets)
            {
                if (visualTarget != null)
                    visualTarget.Apply(night, immediate);
            }
        }

        /// <summary>
        /// The TimeController events are static, so the subscribed flag stops the handlers from
        /// being added twice when OnEnable runs again.
        /// </summary>
        private void Subscribe()
        {
            if (subscribed)
                return;

            TimeController.OnNightStarted += HandleNightStarted;
            TimeController.OnNightEnded += HandleNightEnded;
            TimeController.OnTimeChanged += HandleTimeChanged;
            TimeController.OnDayNightScheduleChanged += HandleScheduleChanged;
            subscribed = true;
        }

        private void Unsubscribe()
        {
            if (!subscribed)
                return;

            TimeController.OnNightStarted -= HandleNightStarted;
            TimeController.OnNightEnded -= HandleNightEnded;
            TimeController.OnTimeChanged -= HandleTimeChanged;
            TimeController.OnDayNightScheduleChanged -= HandleScheduleChanged;
            subscribed = false;
        }

        /// <summary>
        /// These handlers ignore the day number and apply the phase with a transition.
        /// </summary>
        private void HandleNightStarted(int day) => ApplyPhase(true);
        private void HandleNightEnded(int day) => ApplyPhase(false);

        /// <summary>
        /// Re-applies only when the phase has changed or none has been applied yet, so time updates
        /// within one phase do nothing. Example: with currentNight false and IsNight now true, a
        /// transition to night starts. If this is the first sync after an enable that found no
        /// controller, the phase is applied immediately when applyImmediatelyOnEnable is set.
        /// </summary>
        private void HandleTimeChanged(float hour)
        {
            TimeController controller = TimeController.Instance;
            if (controller == null)
                return;

            bool night = controller.IsNight;
            if (needsInitialPhaseSync || !hasPhase || currentNight != night)
            {
                bool immediate = needsInitialPhaseSync && applyImmediatelyOnEnable;
                needsInitialPhaseSync = false;
                ApplyPhase(night, immediate);
            }
        }

        /// <summary>
        /// Re-reads IsNight and applies it with a transition on every schedule change, even when
        /// the phase has not changed.
        /// </summary>
        private void HandleScheduleChanged() => ApplyCurrentPhase();
    }
}
