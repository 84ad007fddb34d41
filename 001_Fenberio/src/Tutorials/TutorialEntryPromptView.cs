/*
 * Drives a two-button prompt shown before the tutorial. Show switches on the parent
 * TutorialHudView and this object, takes the gameplay modal block and the tutorial HUD lock, sets
 * the message and fades in. The buttons only play a sound and raise StartRequested or
 * SkipRequested; a listener acts on them. Hiding fades the CanvasGroup out on unscaled time and
 * drops both locks when the fade ends, or drops them at once when the hide is immediate or the
 * view is inactive. Two ownership flags keep each lock taken at most once and released at most
 * once, and OnDisable releases whatever is still held.
 */
using System;
using System.Collections;
using Fenberio.Audio;
using Fenberio.Gameplay;
using Fenberio.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Fenberio.Tutorials
{
    /// <summary>
    /// 新手教学开始前的询问面板。
    ///
    /// 该面板只发出“开始教学”与“跳过教学”两个意图事件；本脚本从显示开始就接管 Modal 锁，
    /// 避免玩家在询问期间操控游戏世界。
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Tutorial/Tutorial Entry Prompt View")]
    public sealed class TutorialEntryPromptView : MonoBehaviour
    {
        [SerializeField] private GameObject visualRoot;
        [SerializeField] private CanvasGroup canvasGroup;
        [SerializeField] private TMP_Text messageLabel;
        [SerializeField] private Button startButton;
        [SerializeField] private Button skipButton;
        /// <summary>
        /// Copied into messageLabel on each Show, so a change takes effect the next time the prompt
        /// opens.
        /// </summary>
        [SerializeField] private string message = "是否跳过新手教学？";
        /// <summary>
        /// Seconds for a full fade; zero or less makes FadeRoutine switch visibility at once.
        /// </summary>
        [SerializeField] private float fadeDuration = 0.18f;

        [Tooltip("每次显示是否跳过教学的询问时播放。")]
        [SerializeField] private SoundCue openedSound = new SoundCue();
        [Tooltip("点击开始教学时播放。")]
        [SerializeField] private SoundCue startSound = new SoundCue();
        [Tooltip("点击跳过教学时播放。")]
        [SerializeField] private SoundCue skipSound = new SoundCue();

        /// <summary>
        /// Raised after the click sound; the view does not hide itself, so the subscriber decides
        /// when to call Hide.
        /// </summary>
        public event Action StartRequested;
        public event Action SkipRequested;

        /// <summary>
        /// The running fade, if any; FadeTo stops it before starting another, so two fades never
        /// fight over alpha.
        /// </summary>
        private Coroutine fadeRoutine;
        /// <summary>
        /// True while this view holds one push on GameplayInputGate, so the matching pop happens
        /// exactly once.
        /// </summary>
        private bool ownsModalBlock;
        private bool ownsHudUnlockLock;

        private void Awake()
        {
            // Starts hidden and non-interactive whatever state the prefab was saved in; no locks
            // are held yet, so the releases inside do nothing.
            SetVisibleImmediately(false);
        }

        private void OnEnable()
        {
            startButton?.onClick.AddListener(HandleStartClicked);
            skipButton?.onClick.AddListener(HandleSkipClicked);

            // Re-enabling while the panel is still open takes back only the HUD lock; the modal
            // block returns through Show.
            if (Application.isPlaying && IsVisuallyOpen())
            {
                AcquireHudUnlockLock();
            }
        }

        private void OnDisable()
        {
            startButton?.onClick.RemoveListener(HandleStartClicked);
            skipButton?.onClick.RemoveListener(HandleSkipClicked);

            if (fadeRoutine != null)
            {
                StopCoroutine(fadeRoutine);
            }

            fadeRoutine = null;
            // A fade-out stopped above never reaches its own release calls, so both locks are
            // dropped here.
            ReleaseModalBlock();
            ReleaseHudUnlockLock();
        }

        public void Show()
        {
            // Searches inactive parents too, so a prompt under a disabled HUD root can still open;
            // the root is activated first so this object can become active in the hierarchy.
            TutorialHudView hudView = GetComponentInParent<TutorialHudView>(true);

            if (hudView != null && !hudView.gameObject.activeSelf)
            {
                hudView.gameObject.SetActive(true);
            }

            if (!gameObject.activeSelf)
            {
                gameObject.SetActive(true);
            }

            // Locks are taken before the fade starts, so gameplay input is blocked from the first
            // frame rather than once alpha reaches one.
            AcquireModalBlock();
            AcquireHudUnlockLock();

            if (messageLabel != null)
            {
                messageLabel.text = message;
            }

            FadeTo(true);
            SoundManager.TryPlaySfx(openedSound);
        }

        public void Hide(bool immediate = false)
        {
            // A coroutine cannot run on an inactive or disabled behaviour, so those cases hide at
            // once instead of fading.
            if (immediate || !isActiveAndEnabled)
            {
                SetVisibleImmediately(false);
                return;
            }

            FadeTo(false);
        }

        private void FadeTo(bool visible)
        {
            if (fadeRoutine != null)
            {
                StopCoroutine(fadeRoutine);
            }

            // Fading in turns on the root and raycasts right away so the buttons respond during
            // the fade; fading out leaves them on until FadeRoutine finishes.
            if (visualRoot != null && visible)
            {
                visualRoot.SetActive(true);
            }

            if (canvasGroup != null && visible)
            {
                canvasGroup.interactable = true;
                canvasGroup.blocksRaycasts = true;
            }

            // When this behaviour cannot run coroutines, visibility is applied instantly and any
            // old routine handle is cleared.
            if (!isActiveAndEnabled)
            {
                SetVisibleImmediately(visible);
                fadeRoutine = null;
                return;
            }

            fadeRoutine = StartCoroutine(FadeRoutine(visible ? 1f : 0f, visible));
        }

        private IEnumerator FadeRoutine(float target, bool keepVisible)
        {
            // With no CanvasGroup or a duration of zero or less there is nothing to animate, so
            // the end state is applied directly, including the lock release on hide.
            if (canvasGroup == null || fadeDuration <= 0f)
            {
                SetVisibleImmediately(keepVisible);
                fadeRoutine = null;
                yield break;
            }

            // Starting from the current alpha lets an interrupted fade carry on smoothly; for
            // example, start 0.4, target 1, duration 0.18 and elapsed 0.09 give alpha 0.7.
            float start = canvasGroup.alpha;
            float elapsed = 0f;

            while (elapsed < fadeDuration)
            {
                // 询问面板可能在 Time.timeScale 暂停期间显示；使用 unscaled 时间保证仍能平滑过渡。
                elapsed += Time.unscaledDeltaTime;
                canvasGroup.alpha = Mathf.Lerp(start, target, Mathf.Clamp01(elapsed / fadeDuration));
                yield return null;
            }

            canvasGroup.alpha = target;

            // Interactivity and both locks are dropped only after the fade-out finishes, so the
            // prompt keeps blocking gameplay while still visible.
            if (!keepVisible)
            {
                canvasGroup.interactable = false;
                canvasGroup.blocksRaycasts = false;

                if (visualRoot != null)
                {
                    visualRoot.SetActive(false);
                }

                ReleaseModalBlock();
                ReleaseHudUnlockLock();
            }

            fadeRoutine = null;
        }

        private void SetVisibleImmediately(bool visible)
        {
            if (canvasGroup != null)
            {
                canvasGroup.alpha = visible ? 1f : 0f;
                canvasGroup.interactable = visible;
                canvasGroup.blocksRaycasts = visible;
            }

            if (visualRoot != null)
            {
                visualRoot.SetActive(visible);
            }

            // Showing instantly takes only the modal block, since the HUD lock comes from Show and
            // OnEnable; hiding releases both.
            if (visible)
            {
                AcquireModalBlock();
            }
            else
            {
                ReleaseModalBlock();
                ReleaseHudUnlockLock();
            }
        }

        private void AcquireModalBlock()
        {
            // Repeated Show calls reach this point more than once; the flag keeps the gate's push
            // count from growing.
            if (ownsModalBlock)
            {
                return;
            }

            GameplayInputGate.PushModalBlock();
            ownsModalBlock = true;
        }

        private void ReleaseModalBlock()
        {
            if (!ownsModalBlock)
            {
                return;
            }

            GameplayInputGate.PopModalBlock();
            ownsModalBlock = false;
        }

        private bool IsVisuallyOpen()
        {
            // A missing visualRoot counts as closed; with no CanvasGroup, an active root alone
            // counts as open.
            return visualRoot != null &&
                   visualRoot.activeSelf &&
                   (canvasGroup == null || canvasGroup.alpha > 0f);
        }

        private void AcquireHudUnlockLock()
        {
            if (ownsHudUnlockLock)
            {
                return;
            }

            TutorialHudUnlockable.BeginTutorialLock(this);
            ownsHudUnlockLock = true;
        }

        private void ReleaseHudUnlockLock()
        {
            if (!ownsHudUnlockLock)
            {
                return;
            }

            // Passes this view as the owner, the same instance given to BeginTutorialLock.
            TutorialHudUnlockable.EndTutorialLock(this, false);
            ownsHudUnlockLock = false;
        }

        private void HandleStartClicked()
        {
            // If the start cue does not play, the shared tutorial play sound is used instead.
            if (!SoundManager.TryPlaySfx(startSound))
            {
                GameplayAudioRouter.TryPlayTutorialPlay();
            }

            StartRequested?.Invoke();
        }

        private void HandleSkipClicked()
        {
            SoundManager.TryPlaySfx(skipSound);
            SkipRequested?.Invoke();
        }
    }
}
