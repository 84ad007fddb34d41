/*
 * Turns presses on an on-screen button into input flags and camera requests read by other systems,
 * choosing the action from the serialized ButtonType. A press sets pressed or held flags or issues
 * one-shot requests, and a release clears only the held flags, so one-shot flags are not touched
 * on release. Every press and release also claims and releases the pointer id through
 * TouchUIBlocker. Attack buttons hide themselves while automatic attack is on, and follow-mode
 * buttons swap their sprite when free look changes. Zoom-slider buttons show and hide a slider
 * with DOTween fade and slide animations, hiding it again after a period with no slider changes.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Fenberio.Combat;
using Fenberio.Exploration;
using DG.Tweening;

namespace Fenberio.UI
{
    [AddComponentMenu("Fenberio/UI/Mobile Button Input")]
    public sealed class MobileButtonInput : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
    {
        public enum ButtonType
        {
            Attack,
            Interact,
            RotateLeft,
            RotateRight,
            FocusHome,
            ToggleCameraFollowMode,
            ToggleCameraZoomSlider,
            TogglePhotoMode,
            PhotoScreenshot,
            PhotoAscend,
            PhotoDescend
        }

        /// <summary>
        /// Set in the inspector; every handler below branches on this value, so one prefab can
        /// serve any button kind.
        /// </summary>
        [SerializeField] private ButtonType buttonType;
        /// <summary>
        /// Sprites shown by RefreshFreeLookIcon for the two camera modes; a null entry leaves the
        /// current sprite in place.
        /// </summary>
        [SerializeField] private Sprite lockedModeSprite;
        [SerializeField] private Sprite freeLookModeSprite;

        [SerializeField]
        [Tooltip("显隐动画时长（秒）。")]
        private float zoomSliderAnimDuration = 0.2f;
        [SerializeField]
        [Tooltip("滑入滑出的位移偏移（相对于原始位置）。例如 (0,-30) 表示从下方滑入。")]
        private Vector2 zoomSliderSlideOffset = new Vector2(0f, -30f);
        [SerializeField]
        [Tooltip("无操作多少秒后自动隐藏拉动条。<=0 表示不自动隐藏。")]
        private float zoomSliderAutoHideTimeout = 5f;
        [SerializeField]
        [Tooltip("点击按钮时切换显隐的拉动条对象。默认应为隐藏状态。")]
        private GameObject cameraZoomSlider;

        private Image cachedImage;

        // 拉动条显隐动画管理
        private CanvasGroup zoomSliderCanvasGroup;
        private RectTransform zoomSliderRectTransform;
        private Slider zoomSlider;
        private Vector2 zoomSliderOriginalPosition;
        /// <summary>
        /// Logical state, flipped as soon as a toggle starts rather than when its animation ends;
        /// the hide callbacks read it so a slider shown again mid-hide is not deactivated.
        /// </summary>
        private bool zoomSliderShown;
        /// <summary>
        /// Set once the slider's components have been looked up; until then zoomSlider is null and
        /// no value listener exists.
        /// </summary>
        private bool zoomSliderInitialized;
        /// <summary>
        /// Unscaled time of the last show or slider value change, the start point for the auto-hide
        /// countdown.
        /// </summary>
        private float zoomSliderLastInteractionTime;

        /// <summary>
        /// The photo toggle stays visible both in and out of photo mode, which is why it appears
        /// here but not in VisibleOnlyDuringPhotoMode.
        /// </summary>
        public bool KeepVisibleDuringPhotoMode
        {
            get
            {
                return buttonType == ButtonType.TogglePhotoMode ||
                    buttonType == ButtonType.PhotoScreenshot ||
                    buttonType == ButtonType.PhotoAscend ||
                    buttonType == ButtonType.PhotoDescend;
            }
        }

        public bool VisibleOnlyDuringPhotoMode
        {
            get
            {
                return buttonType == ButtonType.PhotoScreenshot ||
                    buttonType == ButtonType.PhotoAscend ||
                    buttonType == ButtonType.PhotoDescend;
            }
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            // The pointer id is claimed before any action runs and released on pointer up.
            TouchUIBlocker.Claim(eventData.pointerId);
            switch (buttonType)
            {
                case ButtonType.Attack:
                    // Attack sets a one-shot pressed flag plus a held flag; only the held flag is
                    // cleared on release.
                    CharacterAttackInput.AttackButtonPressed = true;
                    CharacterAttackInput.AttackButtonHeld = true;
                    break;
                case ButtonType.Interact:
                    CharacterInteractionInput.InteractButtonHeld = true;
                    break;
                case ButtonType.RotateLeft:
                    // Left rotation requests +1 and right rotation requests -1.
                    CameraFollow3D.RequestRotate(1);
                    break;
                case ButtonType.RotateRight:
                    CameraFollow3D.RequestRotate(-1);
                    break;
                case ButtonType.FocusHome:
                    CameraHomeFocusInput.FocusHomeButtonHeld = true;
                    break;
                case ButtonType.ToggleCameraFollowMode:
                    CameraFollow3D.ToggleFreeLook();
                    // The icon is refreshed right away; while enabled, the FreeLookChanged
                    // subscription also refreshes it.
                    RefreshFreeLookIcon();
                    break;
                case ButtonType.ToggleCameraZoomSlider:
                    ToggleZoomSlider();
                    break;
                case ButtonType.TogglePhotoMode:
                    CameraPhotoModeController.ToggleButtonPressed = true;
                    break;
                case ButtonType.PhotoScreenshot:
                    CameraPhotoModeController.ScreenshotButtonPressed = true;
                    break;
                case ButtonType.PhotoAscend:
                    CameraPhotoModeController.AscendButtonHeld = true;
                    break;
                case ButtonType.PhotoDescend:
                    CameraPhotoModeController.DescendButtonHeld = true;
                    break;
            }
        }

        /// <summary>
        /// Only button kinds with a held flag have a release case; the others act on press alone.
        /// </summary>
        public void OnPointerUp(PointerEventData eventData)
        {
            TouchUIBlocker.Release(eventData.pointerId);
            switch (buttonType)
            {
                case ButtonType.Attack:
                    CharacterAttackInput.AttackButtonHeld = false;
                    break;
                case ButtonType.Interact:
                    CharacterInteractionInput.InteractButtonHeld = false;
                    break;
                case ButtonType.FocusHome:
                    CameraHomeFocusInput.FocusHomeButtonHeld = false;
                    break;
                case ButtonType.PhotoAscend:
                    CameraPhotoModeController.AscendButtonHeld = false;
                    break;
                case ButtonType.PhotoDescend:
                    CameraPhotoModeController.DescendButtonHeld = false;
                    break;
            }
        }

        /// <summary>
        /// Sets the icon to match the current camera mode before any change event arrives.
        /// </summary>
        private void Start()
        {
            if (buttonType == ButtonType.ToggleCameraFollowMode)
            {
                RefreshFreeLookIcon();
            }
        }

        /// <summary>
        /// Subscribes here and unsubscribes in OnDestroy because RefreshAttackButtonVisibility
        /// deactivates this object itself; an OnDisable unsubscribe would stop a later mode change
        /// from reactivating it.
        /// </summary>
        private void Awake()
        {
            if (buttonType == ButtonType.Attack)
            {
                PlayerAttackPreferences.ModeChanged += HandleAttackModeChanged;
                RefreshAttackButtonVisibility();
            }
        }

        private void OnDestroy()
        {
            if (buttonType == ButtonType.Attack)
            {
                PlayerAttackPreferences.ModeChanged -= HandleAttackModeChanged;
            }
        }

        private void HandleAttackModeChanged(PlayerAttackMode mode)
        {
            RefreshAttackButtonVisibility();
        }

        private void RefreshAttackButtonVisibility()
        {
            gameObject.SetActive(!PlayerAttackPreferences.UsesAutomaticAttack);
        }

        private void OnEnable()
        {
            if (buttonType == ButtonType.ToggleCameraFollowMode)
            {
                CameraFollow3D.FreeLookChanged += RefreshFreeLookIcon;
            }
            // zoomSlider stays null until the first toggle, when InitializeZoomSlider adds the
            // listener itself; on later enables the listener is added here.
            if (buttonType == ButtonType.ToggleCameraZoomSlider && zoomSlider != null)
            {
                zoomSlider.onValueChanged.AddListener(OnZoomSliderValueChanged);
            }
        }

        private void OnDisable()
        {
            if (buttonType == ButtonType.ToggleCameraFollowMode)
            {
                CameraFollow3D.FreeLookChanged -= RefreshFreeLookIcon;
            }
            // 移除滑块自动隐藏监听
            if (buttonType == ButtonType.ToggleCameraZoomSlider && zoomSlider != null)
            {
                zoomSlider.onValueChanged.RemoveListener(OnZoomSliderValueChanged);
            }
        }

        private void Update()
        {
            if (buttonType != ButtonType.ToggleCameraZoomSlider) return;
            if (zoomSliderAutoHideTimeout <= 0f) return;
            // Counting only runs while the slider is shown and its components have been looked up.
            if (!zoomSliderShown || !zoomSliderInitialized) return;

            // Example: shown at 10 s with no value changes and a 5 s timeout, the slider toggles
            // to hidden on the first frame at or after 15 s.
            if (Time.unscaledTime - zoomSliderLastInteractionTime >= zoomSliderAutoHideTimeout)
            {
                ToggleZoomSlider();
            }
        }

        /// <summary>
        /// The Image is looked up lazily and cached; with no Image on this object the method does
        /// nothing.
        /// </summary>
        private void RefreshFreeLookIcon()
        {
            if (cachedImage == null)
            {
                cachedImage = GetComponent<Image>();
            }
            if (cachedImage == null) return;

            Sprite newSprite = CameraFollow3D.IsFreeLook ? freeLookModeSprite : lockedModeSprite;
            if (newSprite != null)
            {
                cachedImage.sprite = newSprite;
            }
        }

        /// <summary>
        /// Runs once, on the first toggle; with no slider object assigned it stays uninitialized
        /// and the toggle does nothing.
        /// </summary>
        private void InitializeZoomSlider()
        {
            if (zoomSliderInitialized || cameraZoomSlider == null) return;

            zoomSliderCanvasGroup = cameraZoomSlider.GetComponent<CanvasGroup>();
            zoomSliderRectTransform = cameraZoomSlider.GetComponent<RectTransform>();
            zoomSlider = cameraZoomSlider.GetComponent<Slider>();

            // 添加滑块值变化监听以实现自动隐藏
            if (zoomSlider != null)
            {
                zoomSlider.onValueChanged.AddListener(OnZoomSliderValueChanged);
            }

            if (zoomSliderRectTransform != null)
            {
                zoomSliderOriginalPosition = zoomSliderRectTransform.anchoredPosition;
            }

            zoomSliderInitialized = true;
        }

        /// <summary>
        /// Any value change restarts the auto-hide countdown.
        /// </summary>
        private void OnZoomSliderValueChanged(float value)
        {
            zoomSliderLastInteractionTime = Time.unscaledTime;
        }

        private void ToggleZoomSlider()
        {
            if (cameraZoomSlider == null) return;

            InitializeZoomSlider();

            // 杀掉该 RectTransform 上的所有动画
            if (zoomSliderRectTransform != null)
            {
                // Tweens still running from an earlier toggle are stopped without completing, so a
                // half-finished show or hide does not fight the new one.
                zoomSliderRectTransform.DOKill(false);
            }
            if (zoomSliderCanvasGroup != null)
            {
                zoomSliderCanvasGroup.DOKill(false);
            }

            zoomSliderShown = !zoomSliderShown;

            if (zoomSliderShown)
            {
                // The object is activated before the show animation so the fade and slide are
                // visible.
                cameraZoomSlider.SetActive(true);
                // Showing restarts the countdown, so auto-hide measures from this moment.
                zoomSliderLastInteractionTime = Time.unscaledTime;
                if (zoomSliderCanvasGroup != null)
                {
                    // 从透明到不透明显示
                    zoomSliderCanvasGroup.alpha = 0f;
                    zoomSliderCanvasGroup.DOFade(1f, zoomSliderAnimDuration).SetEase(Ease.OutCubic);
                }
                if (zoomSliderRectTransform != null)
                {
                    // The slider starts at the offset position and slides back to where it was
                    // first found.
                    zoomSliderRectTransform.anchoredPosition = zoomSliderOriginalPosition + zoomSliderSlideOffset;
                    zoomSliderRectTransform.DOAnchorPos(zoomSliderOriginalPosition, zoomSliderAnimDuration).SetEase(Ease.OutCubic);
                }
            }
            else
            {
                // 隐藏动画
                if (zoomSliderCanvasGroup != null)
                {
                    zoomSliderCanvasGroup.DOFade(0f, zoomSliderAnimDuration).SetEase(Ease.InCubic);
                }
                if (zoomSliderRectTransform != null)
                {
                    // Deactivation waits for the slide-out to finish and happens only if no show
                    // came in meanwhile.
                    zoomSliderRectTransform.DOAnchorPos(zoomSliderOriginalPosition + zoomSliderSlideOffset, zoomSliderAnimDuration)
                        .SetEase(Ease.InCubic)
                        .OnComplete(() =>
                        {
                            // 动画结束后若仍设为隐藏状态，则 SetActive(false)
                            if (!zoomSliderShown)
                            {
                                cameraZoomSlider.SetActive(false);
                            }
                        });
                }
                else
                {
                    // Without a RectTransform there is no slide tween to wait on, so a delayed
                    // call of the same duration deactivates the slider instead.
                    DOVirtual.DelayedCall(zoomSliderAnimDuration, () =>
                    {
                        if (!zoomSliderShown)
                        {
                            cameraZoomSlider.SetActive(false);
                        }
                    });
                }
            }
        }
    }
}
