/*
 * Watches the home's health and, when it dies, either hands the failure to RunDirector or shows
 * its own panel, which can pause time and offers a reload or a title-scene load. Home health is
 * looked up in Start and retried each Update until found, then bound through its Died event.
 * Showing and hiding go through SetVisible, which uses the mounted slide transition or plain
 * SetActive and takes or releases a time pause that saves TimeController speed and Time.timeScale
 * for later restore. Scene loads clear the pause flags first, so OnDestroy restores nothing after
 * leaving.
 */
using System;
using Fenberio.Appearance;
using Fenberio.Combat;
using Fenberio.Gameplay;
using Fenberio.Inventory;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Fenberio.UI
{
    /// <summary>
    /// Shows a failure page when the enemies destroy home, offering to reload the
    /// gameplay scene or return to the title scene.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Game Failure Flow")]
    public sealed class GameFailureFlow : MonoBehaviour
    {
        [Header("Authored UI")]
        [SerializeField] private GameObject failurePanel;
        [SerializeField] private TMP_Text titleLabel;
        [SerializeField] private TMP_Text messageLabel;
        [SerializeField] private Button restartButton;
        [SerializeField] private Button returnToTitleButton;

        [Header("Scene Flow")]
        [SerializeField] private string titleSceneName = "Title";
        /// <summary>
        /// When false, SetVisible only shows or hides the panel, and MaintainTimePause returns at
        /// once.
        /// </summary>
        [SerializeField] private bool pauseWhileVisible = true;

        /// <summary>Raised when the destruction of home has triggered a failure.</summary>
        public static event Action FailureShown;

        /// <summary>
        /// Current target of the Died subscription; changed only through BindHomeHealth so the
        /// handler is removed from the previous health first.
        /// </summary>
        private CharacterHealth homeHealth;
        /// <summary>
        /// Requested panel state, read by MaintainTimePause; it is set even when no panel or
        /// transition exists.
        /// </summary>
        private bool visible;
        private UIPanelSlideTransition panelTransition;
        /// <summary>
        /// timePauseActive marks an outstanding capture; the two fields below hold the values
        /// AcquireTimePause saved and ReleaseTimePause writes back.
        /// </summary>
        private bool timePauseActive;
        private float previousTimeSpeed = 1f;
        private float previousTimeScale = 1f;

        private void Awake()
        {
            // Removing before adding leaves each button with one listener even if Configure
            // already wired the same buttons before Awake.
            restartButton?.onClick.RemoveListener(Restart);
            returnToTitleButton?.onClick.RemoveListener(ReturnToTitle);
            restartButton?.onClick.AddListener(Restart);
            returnToTitleButton?.onClick.AddListener(ReturnToTitle);
            // May be null here; SetVisible retries the lookup before each use.
            panelTransition = UIPanelSlideTransition.GetMounted(failurePanel);
            // Starts hidden without animation; no pause is held yet, so the release inside does
            // nothing.
            SetVisible(false, false);
        }

        private void Start()
        {
            ResolveHomeHealth();
        }

        private void Update()
        {
            // Home may register after Start, so the lookup repeats every frame while nothing is
            // bound.
            if (homeHealth == null)
                ResolveHomeHealth();
            MaintainTimePause();
        }

        private void OnDestroy()
        {
            // Unsubscribes from Died and gives back any pause still held, so destroying the flow
            // while visible restores the saved speeds.
            BindHomeHealth(null);
            ReleaseTimePause();
        }

        /// <summary>
        /// Binds generated root & widget references.
        /// </summary>
        public void Configure(GameObject panel, TMP_Text title, TMP_Text message,
            Button restart, Button returnToTitle)
        {
            failurePanel = panel;
            titleLabel = title;
            messageLabel = message;
            // Listeners move from the old buttons to the new ones, and the transition is
            // re-fetched for the new panel.
            restartButton?.onClick.RemoveListener(Restart);
            returnToTitleButton?.onClick.RemoveListener(ReturnToTitle);
            restartButton = restart;
            returnToTitleButton = returnToTitle;
            restartButton?.onClick.AddListener(Restart);
            returnToTitleButton?.onClick.AddListener(ReturnToTitle);
            panelTransition = UIPanelSlideTransition.GetMounted(failurePanel);
        }

        private void ResolveHomeHealth()
        {
            CharacterHealth health = null;
            // Prefers the first active objective of kind Home; only if none is found does it fall
            // back to a HomeStorage's CharacterHealth.
            for (int index = 0; index < EnemyObjective.AllActive.Count; index++)
            {
                EnemyObjective objective = EnemyObjective.AllActive[index];
                if (objective != null && objective.Kind == EnemyObjectiveKind.Home)
                {
                    health = objective.Health;
                    break;
                }
            }

            if (health == null)
            {
                // The true argument lets inactive HomeStorage objects be found too.
                HomeStorage storage = FindObjectOfType<HomeStorage>(true);
                if (storage != null)
                    health = storage.GetComponent<CharacterHealth>();
            }

            BindHomeHealth(health);
        }

        private void BindHomeHealth(CharacterHealth value)
        {
            // Binding the same value returns early, so repeated resolves do not stack
            // subscriptions on Died.
            if (homeHealth == value)
                return;
            if (homeHealth != null)
                homeHealth.Died -= HandleHomeDied;

            homeHealth = value;
            if (homeHealth != null)
                homeHealth.Died += HandleHomeDied;
        }

        private void HandleHomeDied(CharacterHealth health, CharacterAttack source)
        {
            // RunDirector animates the home-death failure. GameFailureFlow remains
            // only as a no-RunDirector fallback for isolated failure-scene tests.
            if (RunDirector.Instance != null)
            {
                // The local panel is hidden without animation and the failure is left to
                // RunDirector; FailureShown is raised in both branches.
                SetVisible(false, true);
                RunDirector.Instance.FailRun(RunSettlementType.HomeDestroyed, 0, 0);
                FailureShown?.Invoke();
                return;
            }

            if (titleLabel != null)
                titleLabel.text = "家园被摧毁";
            if (messageLabel != null)
                messageLabel.text = "本次守夜失败，重新整备后再试一次。";
            // Shows with animation and, when pauseWhileVisible is set, freezes time until hidden.
            SetVisible(true);
            FailureShown?.Invoke();
        }

        public void Restart()
        {
            // Flags are cleared first so OnDestroy during the load does not restore the saved
            // speeds; TimeController speed and Time.timeScale keep their current values.
            AbandonTimePauseForSceneTransition();
            Scene active = SceneManager.GetActiveScene();
            // A negative build index, which Unity gives a scene not in Build Settings, loads index
            // 0 instead.
            SceneTransitionLoader.LoadScene(active.buildIndex >= 0 ? active.buildIndex : 0);
        }

        public void ReturnToTitle()
        {
            AbandonTimePauseForSceneTransition();
            // Character appearance selection is reset for a new run before any load, in both
            // branches.
            CharacterAppearanceSelection.ResetForNewRun();
            if (!string.IsNullOrWhiteSpace(titleSceneName) && Application.CanStreamedLevelBeLoaded(titleSceneName))
            {
                SceneTransitionLoader.LoadTitleScene(titleSceneName);
                return;
            }

            Debug.LogWarning($"[GameFailureFlow] Scene '{titleSceneName}' is not in Build Settings. " +
                "Reloading the current scene and returning to character selection.", this);
            Scene active = SceneManager.GetActiveScene();
            SceneTransitionLoader.LoadScene(active.buildIndex >= 0 ? active.buildIndex : 0);
        }

        private void SetVisible(bool value, bool animated = true)
        {
            visible = value;
            if (panelTransition == null)
                panelTransition = UIPanelSlideTransition.GetMounted(failurePanel);

            if (panelTransition != null)
            {
                // Shown states use Show or ShowImmediately, hidden states Hide or HideImmediately,
                // chosen by animated.
                if (value)
                {
                    if (animated)
                        panelTransition.Show();
                    else
                        panelTransition.ShowImmediately();
                }
                else if (animated)
                {
                    panelTransition.Hide(null);
                }
                else
                {
                    panelTransition.HideImmediately();
                }
            }
            else if (failurePanel != null)
            {
                // Without a transition the panel is toggled directly and no animation is possible.
                failurePanel.SetActive(value);
            }

            if (!pauseWhileVisible)
                return;

            if (value)
                AcquireTimePause();
            else
                ReleaseTimePause();
        }

        private void AcquireTimePause()
        {
            // The guard stops a second acquire from saving already-zeroed values. Example:
            // timeScale 1 and speed 2 are saved and both set to 0; a later release writes back 2
            // and 1.
            if (timePauseActive)
                return;
            timePauseActive = true;
            previousTimeScale = Time.timeScale;
            if (TimeController.Instance != null)
            {
                previousTimeSpeed = TimeController.Instance.timeSpeedMultiplier;
                TimeController.Instance.SetSpeed(0f);
            }
            Time.timeScale = 0f;
        }

        private void MaintainTimePause()
        {
            if (!visible || !pauseWhileVisible || !timePauseActive)
                return;
            // Re-applies the freeze every frame while visible, in case other code resumed
            // TimeController or changed Time.timeScale.
            if (TimeController.Instance != null && !TimeController.Instance.IsPaused)
                TimeController.Instance.SetSpeed(0f);
            if (!Mathf.Approximately(Time.timeScale, 0f))
                Time.timeScale = 0f;
        }

        private void ReleaseTimePause()
        {
            // Without an outstanding capture nothing is written, so hiding an unpaused panel
            // leaves time untouched.
            if (!timePauseActive)
                return;
            timePauseActive = false;
            if (TimeController.Instance != null)
                TimeController.Instance.SetSpeed(previousTimeSpeed);
            Time.timeScale = previousTimeScale;
        }

        private void AbandonTimePauseForSceneTransition()
        {
            // Clears state without restoring time, unlike ReleaseTimePause.
            visible = false;
            timePauseActive = false;
        }
    }
}
