/*
 * Keeps three speed toggles in sync with TimeController and forwards the player's choices to it. A
 * toggle turning on asks for speed 0, 1 or 2, and the request is dropped unless GameplayInputGate
 * reports gameplay ready. While enabled the view listens to the static speed and readiness events,
 * and Update polls for a replaced TimeController instance; readiness and instance changes call
 * Refresh, which sets interactability and redraws the selection. Redraws use SetIsOnWithoutNotify
 * plus each toggle's Image colour, so syncing does not feed back into SetSpeed.
 */
using Fenberio.Gameplay;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Serialization;
using UnityEngine.UI;

namespace Fenberio.UI
{
    /// <summary>
    /// UI presentation for the three gameplay-speed choices. It deliberately does
    /// not touch Time.timeScale directly: TimeController remains the sole owner of
    /// game-clock and Animator-speed propagation.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Gameplay Speed Controls View")]
    public sealed class GameplaySpeedControlsView : MonoBehaviour
    {
        [Header("Toggles")]
        [FormerlySerializedAs("pauseButton")]
        [SerializeField, Tooltip("暂停选项。选中后将游戏速度切换为 0。")]
        private Toggle pauseToggle;
        [FormerlySerializedAs("normalSpeedButton")]
        [SerializeField, Tooltip("恢复一倍速的选项。")]
        private Toggle normalSpeedToggle;
        [FormerlySerializedAs("fastSpeedButton")]
        [SerializeField, Tooltip("切换二倍速的选项。")]
        private Toggle fastSpeedToggle;

        [Header("Visual State")]
        [SerializeField, Tooltip("当前速度按钮的背景颜色。")]
        private Color selectedColor = new Color(0.95f, 0.78f, 0.2f, 1f);
        [SerializeField, Tooltip("未选中速度按钮的背景颜色。")]
        private Color unselectedColor = new Color(0.18f, 0.16f, 0.12f, 0.94f);

        /// <summary>
        /// Looked up lazily from the toggles' own GameObjects by ResolveImages.
        /// </summary>
        private Image pauseImage;
        private Image normalImage;
        private Image fastImage;
        /// <summary>
        /// The instance Refresh last ran against, compared in Update to detect a new or removed
        /// controller.
        /// </summary>
        private TimeController observedController;

        public Toggle PauseToggle => pauseToggle;
        public Toggle NormalSpeedToggle => normalSpeedToggle;
        public Toggle FastSpeedToggle => fastSpeedToggle;

        private void Awake()
        {
            ResolveImages();
            // Added once in Awake and removed in OnDestroy, unlike the static subscriptions that
            // follow enable state.
            pauseToggle?.onValueChanged.AddListener(HandlePauseToggleChanged);
            normalSpeedToggle?.onValueChanged.AddListener(HandleNormalToggleChanged);
            fastSpeedToggle?.onValueChanged.AddListener(HandleFastToggleChanged);
        }

        private void OnEnable()
        {
            // Static events hold the handler, so they are removed in OnDisable to stop calls into
            // a disabled or destroyed view.
            TimeController.OnSpeedChanged += HandleSpeedChanged;
            GameplayInputGate.GameplayReadyChanged += HandleGameplayReadyChanged;
            observedController = TimeController.Instance;
            Refresh();
        }

        private void OnDisable()
        {
            TimeController.OnSpeedChanged -= HandleSpeedChanged;
            GameplayInputGate.GameplayReadyChanged -= HandleGameplayReadyChanged;
        }

        private void OnDestroy()
        {
            pauseToggle?.onValueChanged.RemoveListener(HandlePauseToggleChanged);
            normalSpeedToggle?.onValueChanged.RemoveListener(HandleNormalToggleChanged);
            fastSpeedToggle?.onValueChanged.RemoveListener(HandleFastToggleChanged);
        }

        private void Update()
        {
            // Picks up a TimeController that appears or changes after this view was enabled.
            if (observedController == TimeController.Instance)
                return;
            observedController = TimeController.Instance;
            Refresh();
        }

        private void HandlePauseToggleChanged(bool isOn)
        {
            // Off events are ignored, so only a toggle turning on requests a speed.
            if (isOn)
                SetSpeed(0f);
        }

        private void HandleNormalToggleChanged(bool isOn)
        {
            if (isOn)
                SetSpeed(1f);
        }

        private void HandleFastToggleChanged(bool isOn)
        {
            if (isOn)
                SetSpeed(2f);
        }

        private static void SetSpeed(float speed)
        {
            // Requests made before gameplay is ready, or with no TimeController, change nothing.
            if (!GameplayInputGate.IsGameplayReady)
                return;
            TimeController.Instance?.SetSpeed(speed);
        }

        private void Refresh()
        {
            // Both gameplay readiness and a live TimeController are needed before any toggle can
            // be clicked.
            bool controlsReady = GameplayInputGate.IsGameplayReady
                && TimeController.Instance != null;
            if (pauseToggle != null)
                pauseToggle.interactable = controlsReady;
            if (normalSpeedToggle != null)
                normalSpeedToggle.interactable = controlsReady;
            if (fastSpeedToggle != null)
                fastSpeedToggle.interactable = controlsReady;

            // With no controller the speed is treated as 1, so the normal toggle is highlighted.
            float speed = TimeController.Instance != null ? TimeController.Instance.timeSpeedMultiplier : 1f;
            HandleSpeedChanged(speed);
        }

        private void HandleGameplayReadyChanged(bool _)
        {
            Refresh();
        }

        private void HandleSpeedChanged(float speed)
        {
            ResolveImages();
            // Thresholds split any speed into one state: 0 gives pause, 1 gives normal (above
            // 0.0001 and below 1.5), 2 gives fast (1.5 or more).
            ApplySelectedState(speed <= 0.0001f, speed > 0.0001f && speed < 1.5f, speed >= 1.5f);
        }

        /// <summary>
        /// Temporarily presents the tutorial's paused state without committing it
        /// as the player's selected gameplay speed.
        /// </summary>
        public void SetTutorialModeVisual(bool paused)
        {
            // Fast is never shown here, and TimeController is not called; RestoreActualSpeedVisual
            // redraws from the real speed afterwards.
            ApplySelectedState(paused, !paused, false);
        }

        public void RestoreActualSpeedVisual()
        {
            float speed = TimeController.Instance != null ? TimeController.Instance.timeSpeedMultiplier : 1f;
            HandleSpeedChanged(speed);
        }

        private void ApplySelectedState(bool pause, bool normal, bool fast)
        {
            // Setting without notify keeps these visual updates from invoking the handlers and
            // requesting a speed.
            pauseToggle?.SetIsOnWithoutNotify(pause);
            normalSpeedToggle?.SetIsOnWithoutNotify(normal);
            fastSpeedToggle?.SetIsOnWithoutNotify(fast);

            SetSelected(pauseImage, pause);
            SetSelected(normalImage, normal);
            SetSelected(fastImage, fast);
        }

        private void ResolveImages()
        {
            // Fills only slots still empty, so repeated calls are cheap and a toggle assigned
            // later still gets its Image.
            if (pauseImage == null && pauseToggle != null) pauseImage = pauseToggle.GetComponent<Image>();
            if (normalImage == null && normalSpeedToggle != null) normalImage = normalSpeedToggle.GetComponent<Image>();
            if (fastImage == null && fastSpeedToggle != null) fastImage = fastSpeedToggle.GetComponent<Image>();
        }

        private void SetSelected(Image image, bool selected)
        {
            // A toggle without an Image keeps its look; only the toggle state changes.
            if (image != null)
                image.color = selected ? selectedColor : unselectedColor;
        }
    }
}
