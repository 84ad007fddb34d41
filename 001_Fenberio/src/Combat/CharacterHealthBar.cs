/*
 * Keeps a Canvas health bar in step with a CharacterHealth by setting a Slider, the fill color and
 * whether the canvas is enabled. In play mode it refreshes only on health, death, revive and
 * global-visibility events; in edit mode Update refreshes every frame with a full-bar preview.
 * Missing references are looked up from the hierarchy, and Subscribe moves the event handlers
 * whenever the bound health changes. A static switch, toggled from a GM panel control, decides
 * whether bars that are not visible by default appear.
 */
using Fenberio.World;
using UnityEngine;
using UnityEngine.UI;

namespace Fenberio.Combat
{
    /// <summary>
    /// ExecuteAlways lets Update and OnEnable run in the editor, which the edit-mode preview relies
    /// on.
    /// </summary>
    [ExecuteAlways]
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Character/Character Health Bar")]
    public sealed class CharacterHealthBar : MonoBehaviour
    {
        [Header("Binding")]
        [SerializeField] private CharacterHealth health;
        [SerializeField] private Canvas rootCanvas;
        [SerializeField] private Slider slider;
        [SerializeField] private Image fillImage;
        [SerializeField] private bool hideWhenDead = true;
        /// <summary>
        /// Affects only edit mode; in play mode the visibility rules in Refresh apply instead.
        /// </summary>
        [SerializeField] private bool showInEditMode = true;

        [Header("Display")]
        [Tooltip("无需开启全局调试开关也参与血条显示；仍会遵循满血／死亡隐藏规则。")]
        [SerializeField] private bool visibleByDefault;
        /// <summary>
        /// A bar counts as full at a normalized value of 0.999 or above, which absorbs float error.
        /// </summary>
        [SerializeField] private bool hideWhenFull;
        /// <summary>
        /// Fill color is interpolated by normalized health, from lowHealthColor at 0 to
        /// healthyColor at 1.
        /// </summary>
        [SerializeField] private Color healthyColor = new Color(0.2f, 0.85f, 0.35f, 1f);
        [SerializeField] private Color lowHealthColor = new Color(0.95f, 0.2f, 0.12f, 1f);

        /// <summary>
        /// Remembers which instance holds the handlers, so rebinding can detach them from the old
        /// one.
        /// </summary>
        private CharacterHealth subscribedHealth;

        public CharacterHealth Health => health;
        public Slider Slider => slider;
        public Image FillImage => fillImage;
        public bool VisibleByDefault => visibleByDefault;

        /// <summary>
        /// For example, 3 of 12 health gives 0.25. A missing health target gives 0.
        /// </summary>
        public float NormalizedHealth
        {
            get
            {
                if (health == null || health.MaxHealth <= 0f)
                {
                    return 0f;
                }

                return Mathf.Clamp01(health.Health / health.MaxHealth);
            }
        }

        private void Awake()
        {
            ResolveReferences();
            Refresh();
        }

        private void OnEnable()
        {
            ResolveReferences();
            Subscribe();
            CharacterHealthBarVisibility.Changed += HandleGlobalVisibilityChanged;
            Refresh();
        }

        /// <summary>
        /// Detaching from the static event keeps disabled bars from being refreshed and held by the
        /// static list of handlers.
        /// </summary>
        private void OnDisable()
        {
            CharacterHealthBarVisibility.Changed -= HandleGlobalVisibilityChanged;
            Unsubscribe();
        }

        private void OnValidate()
        {
            ResolveReferences();
            if (isActiveAndEnabled)
            {
                Subscribe();
            }
        }

        /// <summary>
        /// A new parent may hold a different CharacterHealth, found on the next lookup when none is
        /// bound.
        /// </summary>
        private void OnTransformParentChanged()
        {
            ResolveReferences();
            if (isActiveAndEnabled)
            {
                Subscribe();
            }

            Refresh();
        }

        private void Update()
        {
            // Edit mode receives no HealthChanged events, so the preview
            // refreshes every editor frame. Play mode stays purely event-driven.
            if (!Application.isPlaying)
            {
                Refresh();
            }
        }

        /// <summary>
        /// Detaches from the previous target before replacing references, then attaches only if
        /// enabled; OnEnable attaches otherwise.
        /// </summary>
        public void Configure(CharacterHealth targetHealth, Canvas canvas, Slider healthSlider, Image fill)
        {
            Unsubscribe();
            health = targetHealth;
            rootCanvas = canvas;
            slider = healthSlider;
            fillImage = fill;

            if (isActiveAndEnabled)
            {
                Subscribe();
            }

            Refresh();
        }

        public void Refresh()
        {
            ResolveReferences();

            var normalized = Application.isPlaying ? NormalizedHealth : 1f;

            if (slider != null)
            {
                // Maps into the slider's own range; for example, min 0, max 100 and 0.25 give 25.
                // SetValueWithoutNotify keeps onValueChanged from firing.
                var value = Mathf.Lerp(slider.minValue, slider.maxValue, normalized);
                slider.SetValueWithoutNotify(value);
            }

            if (fillImage != null)
            {
                // Slider already drives a child fill Image; driving fillAmount here too would compound.
                if (slider == null)
                {
                    fillImage.fillAmount = normalized;
                }

                fillImage.color = Color.Lerp(lowHealthColor, healthyColor, normalized);
            }

            // In play mode a bar needs either visibleByDefault or the global switch, a bound
            // health, and life when hideWhenDead is set.
            bool shouldShow;
            if (!Application.isPlaying)
            {
                shouldShow = showInEditMode;
            }
            else if (!(visibleByDefault || CharacterHealthBarVisibility.Visible)
                     || health == null
                     || (hideWhenDead && !health.IsAlive))
            {
                shouldShow = false;
            }
            else
            {
                shouldShow = !hideWhenFull || normalized < 0.999f;
            }

            if (rootCanvas != null)
            {
                rootCanvas.enabled = shouldShow;
            }
        }

        /// <summary>
        /// Fills only fields that are still null. Health is searched up the parents, inactive ones
        /// included, and the fill image at the child path Background/Fill.
        /// </summary>
        private void ResolveReferences()
        {
            if (health == null)
            {
                health = GetComponentInParent<CharacterHealth>(true);
            }

            if (rootCanvas == null)
            {
                rootCanvas = GetComponent<Canvas>();
            }

            if (slider == null)
            {
                slider = GetComponent<Slider>();
            }

            if (fillImage == null)
            {
                var fill = transform.Find("Background/Fill");
                if (fill != null)
                {
                    fillImage = fill.GetComponent<Image>();
                }
            }

            EnsureCameraFacing();
        }

        /// <summary>
        /// Only world-space canvases get a billboard. In edit mode an existing one is configured,
        /// but none is added.
        /// </summary>
        private void EnsureCameraFacing()
        {
            if (rootCanvas == null || rootCanvas.renderMode != RenderMode.WorldSpace)
            {
                return;
            }

            var billboard = rootCanvas.GetComponent<BillboardSprite>();
            if (billboard == null)
            {
                if (!Application.isPlaying)
                {
                    return;
                }

                billboard = rootCanvas.gameObject.AddComponent<BillboardSprite>();
            }

            billboard.Configure(useYawOnly: false);
        }

        /// <summary>
        /// Returns early when the binding is unchanged, so repeated calls never attach handlers
        /// twice.
        /// </summary>
        private void Subscribe()
        {
            if (subscribedHealth == health)
            {
                return;
            }

            Unsubscribe();
            if (health == null)
            {
                return;
            }

            subscribedHealth = health;
            subscribedHealth.HealthChanged += HandleHealthChanged;
            subscribedHealth.Died += HandleDied;
            subscribedHealth.Revived += HandleRevived;
        }

        private void Unsubscribe()
        {
            if (subscribedHealth == null)
            {
                return;
            }

            subscribedHealth.HealthChanged -= HandleHealthChanged;
            subscribedHealth.Died -= HandleDied;
            subscribedHealth.Revived -= HandleRevived;
            subscribedHealth = null;
        }

        /// <summary>
        /// Every handler ignores its arguments and rebuilds the whole display through Refresh.
        /// </summary>
        private void HandleHealthChanged(float current, float maximum)
        {
            Refresh();
        }

        private void HandleDied(CharacterHealth target, CharacterAttack source)
        {
            Refresh();
        }

        private void HandleRevived(CharacterHealth target)
        {
            Refresh();
        }

        private void HandleGlobalVisibilityChanged(bool visible)
        {
            Refresh();
        }
    }

    /// <summary>
    /// 全局血条开关的运行时状态。进入播放时回到隐藏。
    /// </summary>
    public static class CharacterHealthBarVisibility
    {
        private const string GmKey = "Health Bars";

        private static bool visible;

        public static event System.Action<bool> Changed;

        public static bool Visible => visible;

        /// <summary>
        /// Raises Changed only on an actual change, so repeated calls with the same value refresh
        /// nothing.
        /// </summary>
        public static void SetVisible(bool value)
        {
            if (visible == value)
            {
                return;
            }

            visible = value;
            Changed?.Invoke(visible);
        }

        /// <summary>
        /// SubsystemRegistration runs at the start of play, clearing the switch and old subscribers
        /// that would otherwise survive when domain reload is skipped.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetRuntimeState()
        {
            visible = false;
            Changed = null;
        }

        /// <summary>
        /// Registered after the first scene loads, under the Combat group with GmKey as its label.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void RegisterGmDrawer()
        {
            GMPanel.RegisterCustomDrawer("Combat", GmKey, DrawGmControls);
        }

        private static void DrawGmControls()
        {
            // IMGUI toggle drawn each GUI pass; SetVisible runs only when the user flips it.
            var next = UnityEngine.GUILayout.Toggle(visible, "Show global health bars");
            if (next != visible)
            {
                SetVisible(next);
            }
        }
    }
}
