/*
 * Drives the end-of-run screen. ShowVictory gathers statistics and achievements from singletons
 * and passes them to ShowSettlement. ShowSettlement fills the title and message copy and the
 * damage summary, records the run locally, submits it online, selects the summary page and shows
 * the panel. SetResultPage switches between the summary, local and global leaderboard pages,
 * disables the button of the page in view and throttles online refreshes. While the screen is
 * visible and pauseWhileVisible is set, the flow saves and zeroes both Time.timeScale and the
 * TimeController speed, enforces them every frame, and restores them on hide or destroy. Restart
 * and ReturnToTitle drop the pause flags without restoring before loading a scene.
 */
using Fenberio.Appearance;
using Fenberio.Combat;
using Fenberio.Gameplay;
using Fenberio.Gameplay.Online;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Fenberio.UI
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Run Result Flow")]
    public sealed class RunResultFlow : MonoBehaviour
    {
        public const int MaximumDamageRows = 10;
        public const int MaximumLeaderboardRows = 7;

        [SerializeField] private GameObject resultPanel;
        [SerializeField] private TMP_Text titleLabel;
        [SerializeField] private TMP_Text messageLabel;
        [SerializeField] private RunDamageSummaryView summaryView;
        [SerializeField] private RunLeaderboardPageView leaderboardView;
        [SerializeField] private RunGlobalLeaderboardPageView globalLeaderboardView;
        [SerializeField] private Button summaryPageButton;
        [SerializeField] private Button leaderboardPageButton;
        [SerializeField] private Button globalPageButton;
        [SerializeField] private Button continueEndlessButton;
        [SerializeField] private Button restartButton;
        [SerializeField] private Button returnToTitleButton;
        /// <summary>
        /// Used only if the scene can be streamed; otherwise returning reloads the active scene.
        /// </summary>
        [SerializeField] private string titleSceneName = "Title";
        [SerializeField] private bool pauseWhileVisible = true;
        /// <summary>
        /// Seconds of unscaled time between global fetches triggered by page switches. A value of 0
        /// refreshes on every switch.
        /// </summary>
        [SerializeField, Min(0f)] private float globalRefreshCooldown = 5f;

        private RunDirector director;
        /// <summary>
        /// One id per flow instance, so the local leaderboard can single out the entry this run
        /// recorded.
        /// </summary>
        private string currentLeaderboardEntryId;
        /// <summary>
        /// True only during ShowSettlement's SetVisible call. If Awake first runs then, because
        /// that call activates this object, Awake skips resetting the continue button and hiding
        /// the panel.
        /// </summary>
        private bool settlementDisplayRequested;
        private bool canContinueEndless;
        private UIPanelSlideTransition panelTransition;
        private bool visible;
        /// <summary>
        /// Guards acquire and release so the previous values are saved once and restored once.
        /// </summary>
        private bool timePauseActive;
        private float previousTimeSpeed = 1f;
        private float previousTimeScale = 1f;
        /// <summary>
        /// Starts far in the past so that, with the default cooldown, the first visit to the global
        /// page always refreshes.
        /// </summary>
        private float lastGlobalRefreshTime = -999f;

        public GameObject ResultPanel => resultPanel;
        public RunDamageSummaryView SummaryView => summaryView;
        public RunLeaderboardPageView LeaderboardView => leaderboardView;
        public RunGlobalLeaderboardPageView GlobalLeaderboardView => globalLeaderboardView;

        private void Awake()
        {
            // A fresh id is made each time the component wakes, so a reloaded scene records a
            // separate local entry.
            currentLeaderboardEntryId = Guid.NewGuid().ToString("N");
            SetButtonListeners(true);

            if (!settlementDisplayRequested)
            {
                SetContinueEndlessAvailability(false);
            }
            // The page is chosen before the transition is looked up, and the panel is then hidden
            // without animation.
            SetResultPage(RunResultPage.Summary);
            panelTransition = UIPanelSlideTransition.GetMounted(resultPanel);
            if (!settlementDisplayRequested)
            {
                SetVisible(false, animated: false);
            }
        }

        /// <summary>
        /// Takes each button's handler off first, so a button never holds it twice; with listen
        /// it is added back.
        /// </summary>
        private void SetButtonListeners(bool listen)
        {
            SetListener(summaryPageButton, ShowSummaryPage, listen);
            SetListener(leaderboardPageButton, ShowLeaderboardPage, listen);
            SetListener(globalPageButton, ShowGlobalPage, listen);
            SetListener(continueEndlessButton, ContinueEndless, listen);
            SetListener(restartButton, Restart, listen);
            SetListener(returnToTitleButton, ReturnToTitle, listen);
        }

        /// <summary>
        /// Removing before adding keeps at most one copy of the handler, since a method-group
        /// delegate compares equal by target and method.
        /// </summary>
        private static void SetListener(Button button, UnityEngine.Events.UnityAction action, bool listen)
        {
            if (button == null) return;
            button.onClick.RemoveListener(action);
            if (listen) button.onClick.AddListener(action);
        }

        public void ConfigureReferences(
            GameObject valueResultPanel,
            TMP_Text valueTitleLabel,
            TMP_Text valueMessageLabel,
            RunDamageSummaryView valueSummaryView,
            RunLeaderboardPageView valueLeaderboardView,
            Button valueSummaryPageButton,
            Button valueLeaderboardPageButton,
            Button valueContinueEndlessButton,
            Button valueRestartButton,
            Button valueReturnToTitleButton,
            RunGlobalLeaderboardPageView valueGlobalLeaderboardView = null,
            Button valueGlobalPageButton = null)
        {
            // Old buttons are detached before the fields are replaced; otherwise they would keep
            // calling this flow.
            SetButtonListeners(false);
            resultPanel = valueResultPanel;
            titleLabel = valueTitleLabel;
            messageLabel = valueMessageLabel;
            summaryView = valueSummaryView;
            leaderboardView = valueLeaderboardView;
            globalLeaderboardView = valueGlobalLeaderboardView;
            summaryPageButton = valueSummaryPageButton;
            leaderboardPageButton = valueLeaderboardPageButton;
            globalPageButton = valueGlobalPageButton;
            continueEndlessButton = valueContinueEndlessButton;
            restartButton = valueRestartButton;
            returnToTitleButton = valueReturnToTitleButton;
            SetButtonListeners(true);
            // Fetched again because the panel reference may have changed.
            panelTransition = UIPanelSlideTransition.GetMounted(resultPanel);
        }


        public void ShowVictory(RunDirector owner, bool allowEndless, int completedDay)
        {
            var settlement = new RunSettlementContext(
                RunSettlementType.Victory,
                completedDay);
            // Without RunStatistics, a zeroed snapshot with no damage rows is used so the screen
            // still fills.
            var statistics = RunStatistics.Instance != null
                ? RunStatistics.Instance.Capture(completedDay)
                : new RunStatisticsSnapshot(0f, 0f, 0f, 0, completedDay, Array.Empty<RunDamageBreakdown>());
            var achievements = RunAchievementService.Instance != null
                ? RunAchievementService.Instance.EvaluateSettlement(statistics, settlement)
                : Array.Empty<RunAchievementDefinition>();
            ShowSettlement(owner, owner != null ? owner.Campaign : null, settlement, statistics, achievements, allowEndless);
        }


        public void ShowSettlement(
            RunDirector owner,
            CampaignDefinition campaign,
            RunSettlementContext settlement,
            RunStatisticsSnapshot statistics,
            IReadOnlyList<RunAchievementDefinition> achievements,
            bool allowEndless)
        {
            director = owner;
            // Campaign copy is used when its title or message has non-whitespace text. Title and
            // message fall back to the built-in text independently.
            var settlement_copy = campaign != null ? campaign.GetSettlementCopy(settlement.Type) : null;
            var fallback_title = settlement.IsVictory ? "守住了家园" : "本局结束";
            var fallback_message = settlement.IsVictory
                ? "你完成了第 {day} 天。"
                : "本局在第 {day} 天结束。";
            if (titleLabel != null)
            {
                titleLabel.text = settlement_copy != null && !string.IsNullOrWhiteSpace(settlement_copy.Title)
                    ? settlement_copy.Title
                    : fallback_title;
            }

            if (messageLabel != null)
            {
                // The chosen text is passed through FormatCopy, so campaign copy and fallback text
                // share the same placeholders.
                messageLabel.text = FormatCopy(
                    settlement_copy != null && !string.IsNullOrWhiteSpace(settlement_copy.Message)
                        ? settlement_copy.Message
                        : fallback_message,
                    settlement,
                    statistics);
            }

            summaryView?.Populate(statistics, achievements);
            RecordAndPopulateLeaderboard(settlement, statistics);
            // Continuing endless requires a director, a victory and the caller's allowEndless.
            SetContinueEndlessAvailability(owner != null && settlement.IsVictory && allowEndless);
            SetResultPage(RunResultPage.Summary);
            // The flag is raised only around SetVisible and cleared in finally, so an exception
            // cannot leave it set for a later Awake.
            settlementDisplayRequested = true;
            try
            {
                SetVisible(true);
            }
            finally
            {
                settlementDisplayRequested = false;
            }
            // Started after the panel is shown.
            summaryView?.PlayDamageAnimations();
        }


        public void Hide()
        {
            SetVisible(false);
        }

        public void ShowSummaryPage()
        {
            SetResultPage(RunResultPage.Summary);
            // Replays only while the panel is active in the hierarchy.
            if (resultPanel != null && resultPanel.activeInHierarchy)
            {
                summaryView?.PlayDamageAnimations();
            }
        }

        public void ShowLeaderboardPage()
        {
            SetResultPage(RunResultPage.LocalLeaderboard);
        }

        public void ShowGlobalPage()
        {
            SetResultPage(RunResultPage.GlobalLeaderboard);
        }

        private void ContinueEndless()
        {
            // Ignored unless the last settlement enabled it. Hiding first releases the pause
            // before the director resumes.
            if (!canContinueEndless || director == null)
            {
                return;
            }

            SetVisible(false);
            director.ContinueEndless();
        }

        private void Update()
        {
            // Reapplies the pause each frame, so a speed or timeScale change made elsewhere while
            // the screen is visible is undone.
            MaintainTimePause();
        }

        private void OnDestroy()
        {
            // Restores the saved time values if the flow is destroyed while still pausing.
            ReleaseTimePause();
        }

        private void SetContinueEndlessAvailability(bool value)
        {
            canContinueEndless = value;
            if (continueEndlessButton == null)
            {
                return;
            }

            // The button is always activated; only interactable reflects availability.
            continueEndlessButton.gameObject.SetActive(true);
            continueEndlessButton.interactable = value;
        }

        private void Restart()
        {
            AbandonTimePauseForSceneTransition();
            var active = SceneManager.GetActiveScene();
            // A negative build index falls back to index 0.
            SceneTransitionLoader.LoadScene(active.buildIndex >= 0 ? active.buildIndex : 0);
        }

        private void ReturnToTitle()
        {
            AbandonTimePauseForSceneTransition();
            CharacterAppearanceSelection.ResetForNewRun();
            // The title load is used only for a non-blank name that Unity reports as loadable.
            if (!string.IsNullOrWhiteSpace(titleSceneName) && Application.CanStreamedLevelBeLoaded(titleSceneName))
            {
                SceneTransitionLoader.LoadTitleScene(titleSceneName);
                return;
            }

            var active = SceneManager.GetActiveScene();
            SceneTransitionLoader.LoadScene(active.buildIndex >= 0 ? active.buildIndex : 0);
        }

        private void SetVisible(bool value, bool animated = true)
        {
            visible = value;
            // Fetched lazily if Awake or ConfigureReferences left it unset. Without a transition,
            // the panel is toggled with SetActive.
            if (panelTransition is null)
            {
                panelTransition = UIPanelSlideTransition.GetMounted(resultPanel);
            }

            if (panelTransition != null)
            {
                if (value)
                {
                    if (animated)
                    {
                        panelTransition.Show();
                    }
                    else
                    {
                        panelTransition.ShowImmediately();
                    }
                }
                else
                {
                    if (animated)
                    {
                        panelTransition.Hide();
                    }
                    else
                    {
                        panelTransition.HideImmediately();
                    }
                }
            }
            else if (resultPanel != null)
            {
                resultPanel.SetActive(value);
            }

            // With pauseWhileVisible off, visibility never touches time.
            if (!pauseWhileVisible)
            {
                return;
            }

            if (value)
            {
                AcquireTimePause();
            }
            else
            {
                ReleaseTimePause();
            }
        }

        private void AcquireTimePause()
        {
            if (timePauseActive)
            {
                return;
            }

            timePauseActive = true;
            // Saved before zeroing so release restores the prior values, for example a 2x speed
            // returns to 2x.
            previousTimeScale = Time.timeScale;
            if (TimeController.Instance != null)
            {
                previousTimeSpeed = TimeController.Instance.timeSpeedMultiplier;
                TimeController.Instance.SetSpeed(0f);
            }

            // Both time controls are zeroed, so a TimeController-driven clock and Unity's scaled
            // time stop together.
            Time.timeScale = 0f;
        }

        private void MaintainTimePause()
        {
            if (!visible || !pauseWhileVisible || !timePauseActive)
            {
                return;
            }

            if (TimeController.Instance != null && !TimeController.Instance.IsPaused)
            {
                TimeController.Instance.SetSpeed(0f);
            }

            // The Approximately check avoids rewriting a scale that is already zero.
            if (!Mathf.Approximately(Time.timeScale, 0f))
            {
                Time.timeScale = 0f;
            }
        }

        private void ReleaseTimePause()
        {
            if (!timePauseActive)
            {
                return;
            }

            // If no TimeController existed at acquire time, previousTimeSpeed still holds its last
            // value, which starts at 1.
            timePauseActive = false;
            if (TimeController.Instance != null)
            {
                TimeController.Instance.SetSpeed(previousTimeSpeed);
            }

            Time.timeScale = previousTimeScale;
        }

        private void AbandonTimePauseForSceneTransition()
        {
            // Clears the flags without restoring timeScale or speed, so time stays as it is
            // through the load. Afterwards, MaintainTimePause and ReleaseTimePause do nothing.
            visible = false;
            timePauseActive = false;
        }

        private void SetResultPage(RunResultPage page)
        {
            // Exactly one view is active for any enum value listed here; each button is disabled
            // while its own page is shown.
            var show_summary = page == RunResultPage.Summary;
            var show_leaderboard = page == RunResultPage.LocalLeaderboard;
            var show_global = page == RunResultPage.GlobalLeaderboard;
            if (summaryView != null)
            {
                summaryView.gameObject.SetActive(show_summary);
            }

            if (leaderboardView != null)
            {
                leaderboardView.gameObject.SetActive(show_leaderboard);
            }

            if (globalLeaderboardView != null)
            {
                globalLeaderboardView.gameObject.SetActive(show_global);
            }

            if (summaryPageButton != null)
            {
                summaryPageButton.interactable = !show_summary;
            }

            if (leaderboardPageButton != null)
            {
                leaderboardPageButton.interactable = !show_leaderboard;
            }

            if (globalPageButton != null)
            {
                globalPageButton.interactable = !show_global;
            }

            // Example with a 5 s cooldown: opening the global page at 10 s refreshes, at 13 s it
            // does not, and at 15 s it does. Refreshes from the submission callback do not move
            // this timer.
            if (show_global && globalLeaderboardView != null && Time.unscaledTime - lastGlobalRefreshTime >= globalRefreshCooldown)
            {
                RefreshGlobalLeaderboardView();
                lastGlobalRefreshTime = Time.unscaledTime;
            }
        }

        private void RecordAndPopulateLeaderboard(
            RunSettlementContext settlement,
            RunStatisticsSnapshot statistics)
        {
            if (leaderboardView == null)
            {
                return;
            }

            // Guarded so the recorded entry never gets a blank id.
            if (string.IsNullOrWhiteSpace(currentLeaderboardEntryId))
            {
                currentLeaderboardEntryId = Guid.NewGuid().ToString("N");
            }

            // Online submission is chained here, so it is skipped whenever leaderboardView is
            // null, even if a global view exists.
            leaderboardView.RecordAndPopulate(currentLeaderboardEntryId, settlement, statistics);
            
            // Submit to online leaderboard async
            SubmitToGlobalLeaderboard(settlement, statistics);
        }

        private void SubmitToGlobalLeaderboard(
            RunSettlementContext settlement,
            RunStatisticsSnapshot statistics)
        {
            if (globalLeaderboardView == null)
            {
                return;
            }

            // Statistics take precedence. A null snapshot submits the settlement day and zero
            // damage.
            var day = statistics != null ? statistics.DayReached : settlement.Day;
            var damage = statistics != null ? statistics.TotalDamage : 0f;
            var playerName = LocalLeaderboardService.GetPlayerName();
            // The endless flag is read from the director at submission time. On success, the
            // callback refreshes the global view directly, ignoring the cooldown.
            OnlineLeaderboardProvider.SubmitScore(
                day,
                settlement.IsVictory,
                damage,
                playerName,
                statistics != null ? statistics.LastNightPlantIds : null,
                director != null && director.IsEndless,
                (success) =>
                {
                    if (success)
                    {
                        Debug.Log("[RunResult] Global score submitted.");
                        RefreshGlobalLeaderboardView();
                    }
                    else
                    {
                        Debug.LogWarning("[RunResult] Global score submission failed, local leaderboard unaffected.");
                    }
                });
        }

        private void RefreshGlobalLeaderboardView()
        {
            if (globalLeaderboardView == null)
            {
                return;
            }

            OnlineLeaderboardProvider.GetTopEntries((success, entries) =>
            {
                // Failure, a null list and an empty list all clear the view to no entries.
                if (!success || entries == null || entries.Count == 0)
                {
                    globalLeaderboardView.Populate(Array.Empty<GlobalLeaderboardEntry>(), OnlineLeaderboardProvider.CurrentPlayerId, -1);
                    return;
                }

                // Populated at once with rank -1. If the player is missing from the top list, a
                // second Populate follows once their rank arrives.
                globalLeaderboardView.Populate(entries, OnlineLeaderboardProvider.CurrentPlayerId, -1);

                // Check if current player is in top list
                var has_player = false;
                for (var index = 0; index < entries.Count; index++)
                {
                    // Ids are matched with an exact, case-sensitive ordinal comparison.
                    if (string.Equals(entries[index].PlayerId, OnlineLeaderboardProvider.CurrentPlayerId, StringComparison.Ordinal))
                    {
                        has_player = true;
                        break;
                    }
                }

                if (!has_player)
                {
                    // Load current player's rank async
                    OnlineLeaderboardProvider.GetCurrentPlayerRank((rank) =>
                    {
                        globalLeaderboardView.Populate(entries, OnlineLeaderboardProvider.CurrentPlayerId, rank);
                    });
                }
            });
        }

        private void PopulateLeaderboard(
            IReadOnlyList<LocalLeaderboardEntry> entries,
            string currentEntryId)
        {
            // Fills the local view from given entries without recording a new one, unlike
            // RecordAndPopulate.
            leaderboardView?.Populate(entries, currentEntryId);
        }

        private void PopulateStatistics(RunStatisticsSnapshot statistics)
        {
            // Shows statistics with an empty achievement list.
            summaryView?.Populate(statistics, Array.Empty<RunAchievementDefinition>());
        }

        private static string FormatCopy(
            string source,
            RunSettlementContext settlement,
            RunStatisticsSnapshot statistics)
        {
            var total_damage = statistics != null ? statistics.TotalDamage : 0f;
            var player_damage = statistics != null ? statistics.PlayerDamage : 0f;
            var defeated = statistics != null ? statistics.EnemiesDefeated : 0;
            // Tokens are replaced literally, and unknown ones stay as written. Example: "Day
            // {day}, {enemiesDefeated} down" with day 4 and 12 defeats gives "Day 4, 12 down". A
            // null source yields an empty string.
            return (source ?? string.Empty)
                .Replace("{day}", settlement.Day.ToString())
                .Replace("{required}", settlement.RequiredPayment.ToString())
                .Replace("{available}", settlement.AvailableCoins.ToString())
                .Replace("{totalDamage}", FormatDamage(total_damage))
                .Replace("{playerDamage}", FormatDamage(player_damage))
                .Replace("{enemiesDefeated}", defeated.ToString());
        }

        private static string FormatDamage(float value)
        {
            // Negative values clamp to 0 and at most one decimal is shown: 12.34 gives "12.3" and
            // 5 gives "5".
            return Mathf.Max(0f, value).ToString("0.#");
        }
    }
}
