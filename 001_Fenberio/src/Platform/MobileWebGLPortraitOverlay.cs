/*
 * Pauses gameplay on mobile WebGL until the screen is landscape and fullscreen, and shows a prompt
 * until then. Awake removes the object on any other platform, wires the two buttons and starts
 * intercepting. While intercepting, Update re-runs UpdatePanels every frame and drives the phone
 * rotation. Once cleared, it polls every idleCheckInterval seconds and starts intercepting again
 * on portrait or windowed. Pausing goes through TimeController's toggle, and a cancelled
 * fullscreen prompt stays suppressed until the device goes portrait again.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Fenberio.Platform
{
    /// <summary>
    /// 移动端 Web GL：强制横屏模式。
    /// 检测是否为横屏全屏，不满足就暂停游戏并弹框提示玩家操作。
    /// </summary>
    [AddComponentMenu("Fenberio/Platform/Mobile WebGL Portrait Overlay")]
    public sealed class MobileWebGLPortraitOverlay : MonoBehaviour
    {
        [Header("UI 引用")]
        [SerializeField] private GameObject panelPortraitWarning;
        [SerializeField] private GameObject panelFullscreenPrompt;
        [SerializeField] private RectTransform phoneImageRect;
        [SerializeField] private Button confirmFullscreenButton;
        [SerializeField] private Button cancelFullscreenButton;

        [Header("动画")]
        [SerializeField] private float phoneRotateDuration = 0.8f;

        [Header("检测")]
        [SerializeField, Min(0.1f)]
        [Tooltip("非拦截状态下每隔多少秒检测一次是否需要重新拦截（竖屏/非全屏）。")]
        private float idleCheckInterval = 0.5f;

        private bool intercepting;
        private bool phoneAnimStarted;
        private float animElapsed;
        /// <summary>
        /// Set only when this overlay itself toggled the pause on, so ResumeGame never lifts a
        /// pause that something else started.
        /// </summary>
        private bool gamePausedByOverlay;
        private float idleCheckTimer;
        /// <summary>
        /// Set by the cancel button. In landscape it lets play go on without fullscreen until a
        /// portrait orientation clears it.
        /// </summary>
        private bool fullscreenDismissed;

        private void Awake()
        {
            // Both conditions must hold. Desktop WebGL and native mobile builds destroy the whole
            // overlay object.
            if (Application.platform != RuntimePlatform.WebGLPlayer || !Application.isMobilePlatform)
            {
                Destroy(gameObject);
                return;
            }

            if (confirmFullscreenButton != null)
            {
                confirmFullscreenButton.onClick.AddListener(OnConfirmFullscreen);
            }

            if (cancelFullscreenButton != null)
            {
                cancelFullscreenButton.onClick.AddListener(OnCancelFullscreen);
            }

            BeginIntercept();
        }

        private void BeginIntercept()
        {
            intercepting = true;
            idleCheckTimer = 0f;
            UpdatePanels();
        }

        private void StartPhoneRotateAnim()
        {
            // UpdatePanels calls this every portrait frame, so the flag keeps the animation from
            // restarting at zero each frame.
            if (phoneAnimStarted || phoneImageRect == null)
            {
                return;
            }

            phoneAnimStarted = true;
            animElapsed = 0f;
        }

        private void Update()
        {
            if (intercepting)
            {
                UpdatePanels();

                if (phoneAnimStarted && phoneImageRect != null)
                {
                    animElapsed += Time.unscaledDeltaTime;
                    // t is not clamped, so the ease does not stop at 90 degrees. With duration 0.8
                    // and elapsed 0.4, t = 0.5, s = 0.5 and the angle is -45°. At t = 2, s falls
                    // back to 0, so the phone keeps swinging between 0 and -90°.
                    float t = animElapsed / phoneRotateDuration;
                    float s = (1f - Mathf.Cos(t * Mathf.PI)) * 0.5f;
                    phoneImageRect.localRotation = Quaternion.Euler(0f, 0f, -90f * s);
                }
                return;
            }

            idleCheckTimer += Time.unscaledDeltaTime;
            if (idleCheckTimer < idleCheckInterval)
            {
                return;
            }

            idleCheckTimer = 0f;

            // This is the same portrait-or-windowed test that UpdatePanels uses, so re-entering
            // interception always finds something to show.
            if (Screen.height > Screen.width || !Screen.fullScreen)
            {
                BeginIntercept();
            }
        }

        private void UpdatePanels()
        {
            // Only strictly taller-than-wide counts as portrait, so a square screen is treated as
            // landscape.
            bool isPortrait = Screen.height > Screen.width;
            bool isFullscreen = Screen.fullScreen;

            if (isPortrait)
            {
                // Going portrait clears an earlier cancel, so the next landscape windowed state
                // prompts for fullscreen again.
                fullscreenDismissed = false;
                PauseGame();
                if (panelPortraitWarning != null && !panelPortraitWarning.activeSelf)
                {
                    panelPortraitWarning.SetActive(true);
                }

                if (panelFullscreenPrompt != null && panelFullscreenPrompt.activeSelf)
                {
                    panelFullscreenPrompt.SetActive(false);
                }

                StartPhoneRotateAnim();
            }
            else
            {
                if (panelPortraitWarning != null && panelPortraitWarning.activeSelf)
                {
                    panelPortraitWarning.SetActive(false);
                }

                // Landscape and fullscreen is the only state that ends interception without the
                // player pressing a button.
                if (isFullscreen)
                {
                    ResumeGame();
                    HideAllPanels();
                    intercepting = false;
                }
                else if (!fullscreenDismissed)
                {
                    PauseGame();
                    if (panelFullscreenPrompt != null && !panelFullscreenPrompt.activeSelf)
                    {
                        panelFullscreenPrompt.SetActive(true);
                    }
                }
                else
                {
                    ResumeGame();
                    HideAllPanels();
                    intercepting = false;
                }
            }
        }

        private void PauseGame()
        {
            if (gamePausedByOverlay)
            {
                return;
            }

            // If the game is already paused by other code, the flag stays false, and ResumeGame
            // will later leave that pause alone.
            if (TimeController.Instance != null && !TimeController.Instance.IsPaused)
            {
                TimeController.Instance.TogglePause();
                gamePausedByOverlay = true;
            }
        }

        private void ResumeGame()
        {
            if (!gamePausedByOverlay)
            {
                return;
            }

            if (TimeController.Instance != null && TimeController.Instance.IsPaused)
            {
                TimeController.Instance.TogglePause();
            }

            // The flag is cleared even when TimeController is missing or already unpaused, so the
            // next PauseGame can act again.
            gamePausedByOverlay = false;
        }

        private void HideAllPanels()
        {
            if (panelPortraitWarning != null)
            {
                panelPortraitWarning.SetActive(false);
            }

            if (panelFullscreenPrompt != null)
            {
                panelFullscreenPrompt.SetActive(false);
            }

            // This only lets the animation restart from zero next time. The phone's current
            // rotation is left as it was.
            phoneAnimStarted = false;
        }

        private void OnConfirmFullscreen()
        {
            // Interception ends at once. If fullscreen does not take effect, the idle poll starts
            // it again within idleCheckInterval seconds.
            UI.GameSettingsView.SetFullscreen(true);
            ResumeGame();
            HideAllPanels();
            intercepting = false;
        }

        private void OnCancelFullscreen()
        {
            fullscreenDismissed = true;
            ResumeGame();
            HideAllPanels();
            intercepting = false;
        }
    }
}
