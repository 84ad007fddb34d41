/*
 * Drives a heads-up panel that shows one quest's event icon, description, reward and progress
 * count, and animates it with DOTween sequences. In play mode it binds to QuestSystem.Instance
 * once that exists and shows the first Active or ReadyToClaim quest. It then reacts to accept,
 * complete and expire events: the panel slides in, holds a check mark or a drawn strike, slides
 * out and chains to the next quest it can show. ShowCalendarEntry switches to a calendar entry
 * mode that unbinds from the system, where callers run completion or expiry animations that report
 * back through callbacks. In edit mode it renders a preview quest from a catalog and redraws only
 * when a state hash changes.
 */
using DG.Tweening;
using Fenberio.Events;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Fenberio.UI
{
    /// <summary>
    /// Lifecycle callbacks also run outside play mode, which is what feeds the edit-mode preview;
    /// each one branches on Application.isPlaying.
    /// </summary>
    [ExecuteAlways]
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Quest Progress HUD View")]
    public sealed class QuestProgressHudView : MonoBehaviour
    {
        [Header("Motion")]
        [SerializeField] private Vector2 hiddenOffset = new Vector2(0f, 78f);
        /// <summary>
        /// Durations are in seconds; the tween code still raises each to at least 0.01, so a zero
        /// here gives a near-instant tween.
        /// </summary>
        [SerializeField, Min(0f)] private float enterDuration = 0.35f;
        [SerializeField, Min(0f)] private float exitDuration = 0.35f;
        /// <summary>
        /// How long a completed or expired result stays on screen before the exit tween; in
        /// PlayCalendarCompletedFeedback it is the whole wait before the callback.
        /// </summary>
        [SerializeField, Min(0f)] private float resultHoldDuration = 5f;
        [SerializeField, Min(0f)] private float strikeDrawDuration = 0.4f;
        /// <summary>
        /// Applied to all three labels on expiry; ResetResultVisuals restores the captured colors.
        /// </summary>
        [SerializeField] private Color expiredTextColor = new Color(0.45f, 0.45f, 0.45f, 1f);

        [SerializeField] private RectTransform panel;
        [SerializeField] private CanvasGroup canvasGroup;
        [SerializeField] private Image icon;
        [SerializeField] private TMP_Text descriptionLabel;
        [SerializeField] private TMP_Text rewardLabel;
        [SerializeField] private TMP_Text progressLabel;
        [SerializeField] private GameObject completionCheck;
        /// <summary>
        /// Its fillAmount is tweened from 0 to 1 to draw the strike, so it needs to be a filled
        /// Image for the draw to show.
        /// </summary>
        [SerializeField] private Image failureStrike;

        [Header("编辑模式预览")]
        [SerializeField, Tooltip("HUD 图标始终读取这里所选任务事件的事件图标，不由单个任务配置。")]
        private WorldEventDefinition questEvent;
        [SerializeField, Tooltip("仅用于编辑模式预览；不会影响运行时实际显示的任务。")]
        private QuestCatalog editModePreviewCatalog;
        [SerializeField, Min(0), Tooltip("预览任务在目录中的下标。")]
        private int editModePreviewQuestIndex;
        [SerializeField, Min(0), Tooltip("预览任务进度。")]
        private int editModePreviewProgress;
        private QuestSystem questSystem;
        private QuestProgress current;
        /// <summary>
        /// The panel's home position, from which the hidden slot is derived. It is serialized so
        /// the edit-time value carries into play. CaptureAuthoredState only overwrites it outside
        /// play mode, and Awake records it once before any tween can move the panel.
        /// </summary>
        [SerializeField, HideInInspector] private Vector2 authoredVisiblePosition;
        /// <summary>
        /// Captured label colors, so that ResetResultVisuals can undo the expired grey.
        /// </summary>
        private Color descriptionColor, rewardColor, progressColor;
        /// <summary>
        /// The one running sequence; every animation path kills it before building a new one.
        /// </summary>
        private Sequence sequence;
        /// <summary>
        /// Set by ShowCalendarEntry; while true, system events are ignored and Update stops trying
        /// to rebind.
        /// </summary>
        private bool calendarEntryMode;
        /// <summary>
        /// int.MinValue acts as a dirty marker that forces the next RefreshEditModePreview to
        /// redraw; being non-serialized, it also starts dirty after a reload.
        /// </summary>
        [System.NonSerialized] private int editModePreviewStateHash = int.MinValue;

        public RectTransform Panel => panel;
        /// <summary>
        /// Clamped on read as well as in OnValidate, so a value set without validation still cannot
        /// go negative.
        /// </summary>
        public float ResultHoldDuration => Mathf.Max(0f, resultHoldDuration);
        /// <summary>
        /// Falls back to a catalog lookup when no event is assigned; see ResolveQuestEvent.
        /// </summary>
        public WorldEventDefinition QuestEvent => ResolveQuestEvent();
        public QuestCatalog EditModePreviewCatalog => editModePreviewCatalog;
        public QuestDefinition EditModePreviewQuest => ResolveEditModePreviewQuest();

        /// <summary>
        /// Records the home position even in play mode, where CaptureAuthoredState would skip it,
        /// and then starts the runtime panel in the hidden slot.
        /// </summary>
        private void Awake()
        {
            ResolveReferences();
            if (panel != null) authoredVisiblePosition = panel.anchoredPosition;
            CaptureAuthoredState();
            if (Application.isPlaying) HideImmediately();
        }

        /// <summary>
        /// In play mode it tries to bind right away. In edit mode it clears the hash so the preview
        /// redraws even when nothing changed.
        /// </summary>
        private void OnEnable()
        {
            ResolveReferences();
            CaptureAuthoredState();
            if (Application.isPlaying) TryBind();
            else
            {
                editModePreviewStateHash = int.MinValue;
                RefreshEditModePreview();
            }
        }

        private void Update()
        {
            // Polls each frame until the QuestSystem instance appears; after binding, questSystem
            // is non-null and this branch stops.
            if (Application.isPlaying && !calendarEntryMode && questSystem == null)
            {
                TryBind();
                return;
            }
            // Runs every editor update, but RefreshEditModePreview returns early unless the hash
            // changed.
            if (!Application.isPlaying) RefreshEditModePreview();
        }

        /// <summary>
        /// Unsubscribing here stops QuestSystem events from calling into a disabled view.
        /// </summary>
        private void OnDisable()
        {
            KillSequence();
            Bind(null);
        }

        /// <summary>
        /// Wires references from code instead of the inspector, then recaptures the label colors
        /// and, outside play mode, the home position.
        /// </summary>
        public void Configure(RectTransform targetPanel, CanvasGroup targetCanvasGroup, Image questIcon,
            TMP_Text description, TMP_Text reward, TMP_Text progress, GameObject check, Image strike)
        {
            panel = targetPanel;
            canvasGroup = targetCanvasGroup;
            icon = questIcon;
            descriptionLabel = description;
            rewardLabel = reward;
            progressLabel = progress;
            completionCheck = check;
            failureStrike = strike;
            CaptureAuthoredState();
        }

        /// <summary>
        /// Negative arguments are clamped to 0, and the hash is cleared so the preview redraws on
        /// the next refresh.
        /// </summary>
        public void ConfigureEditModePreview(QuestCatalog catalog, int questIndex = 0, int progress = 0)
        {
            editModePreviewCatalog = catalog;
            editModePreviewQuestIndex = Mathf.Max(0, questIndex);
            editModePreviewProgress = Mathf.Max(0, progress);
            editModePreviewStateHash = int.MinValue;
            if (!Application.isPlaying) RefreshEditModePreview();
        }

        public void ConfigureQuestEvent(WorldEventDefinition definition)
        {
            questEvent = definition;
            editModePreviewStateHash = int.MinValue;
            if (!Application.isPlaying) RefreshEditModePreview();
        }

        /// <summary>
        /// Ignores a null progress or one with no definition. Otherwise it detaches from the system
        /// so its events cannot replace this entry, then shows the panel at full alpha and unit
        /// scale without a tween.
        /// </summary>
        public void ShowCalendarEntry(QuestProgress progress, WorldEventDefinition eventDefinition)
        {
            if (progress?.Definition == null) return;
            calendarEntryMode = true;
            Bind(null);
            current = progress;
            if (eventDefinition != null) questEvent = eventDefinition;
            ResolveReferences();
            KillSequence();
            ResetResultVisuals();
            panel.gameObject.SetActive(true);
            panel.localScale = Vector3.one;
            canvasGroup.alpha = 1f;
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;
            // The count is capped at the required amount, so a progress of 7 against 5 displays
            // 5/5.
            ApplyContent(progress, Mathf.Min(progress.Progress, progress.Definition.RequiredAmount),
                progress.DeadlineDay);
        }

        /// <summary>
        /// Does nothing outside calendar mode. The scale is reset because the exit tweens shrink
        /// the panel to zero.
        /// </summary>
        public void HideCalendarEntryImmediately()
        {
            if (!calendarEntryMode) return;
            KillSequence();
            if (panel != null)
            {
                panel.localScale = Vector3.one;
                panel.gameObject.SetActive(false);
            }
            if (canvasGroup != null) canvasGroup.alpha = 0f;
            current = null;
        }

        /// <summary>
        /// Returns false when no calendar entry is visible, letting the caller proceed without
        /// waiting. It forces the count to full and shows the check mark. Then it holds, fades and
        /// shrinks the panel in parallel, hides it and invokes the callback. SetUpdate(true) makes
        /// the timing ignore Time.timeScale; with defaults the total is 5 + 0.35 = 5.35 seconds.
        /// </summary>
        public bool PlayCalendarCompletedAndHide(System.Action completed)
        {
            if (!calendarEntryMode || current == null || panel == null || !panel.gameObject.activeInHierarchy)
                return false;
            KillSequence();
            ApplyContent(current, current.Definition.RequiredAmount, current.DeadlineDay);
            completionCheck?.SetActive(true);
            sequence = DOTween.Sequence().SetUpdate(true).AppendInterval(ResultHoldDuration)
                .Append(canvasGroup.DOFade(0f, Mathf.Max(0.01f, exitDuration)))
                .Join(panel.DOScale(Vector3.zero, Mathf.Max(0.01f, exitDuration)).SetEase(Ease.InBack))
                .OnComplete(() =>
                {
                    sequence = null;
                    HideCalendarEntryImmediately();
                    completed?.Invoke();
                });
            return true;
        }

        /// <summary>
        /// Like PlayCalendarCompletedAndHide, but it only holds the completed state and leaves the
        /// panel visible; the caller decides how to exit after readyToExit.
        /// </summary>
        public bool PlayCalendarCompletedFeedback(System.Action readyToExit)
        {
            if (!calendarEntryMode || current == null || panel == null || !panel.gameObject.activeInHierarchy)
                return false;
            KillSequence();
            ApplyContent(current, current.Definition.RequiredAmount, current.DeadlineDay);
            completionCheck?.SetActive(true);
            sequence = DOTween.Sequence().SetUpdate(true).AppendInterval(ResultHoldDuration)
                .OnComplete(() =>
                {
                    sequence = null;
                    readyToExit?.Invoke();
                });
            return true;
        }

        /// <summary>
        /// Greys the labels, draws the strike over strikeDrawDuration if one is assigned, holds,
        /// then fades and shrinks the panel. With defaults the total is 0.4 + 5 + 0.35 = 5.75
        /// seconds; without a strike the draw step is skipped.
        /// </summary>
        public bool PlayCalendarExpiredAndHide(System.Action completed)
        {
            if (!calendarEntryMode || current == null || panel == null || !panel.gameObject.activeInHierarchy)
                return false;
            KillSequence();
            if (descriptionLabel != null) descriptionLabel.color = expiredTextColor;
            if (rewardLabel != null) rewardLabel.color = expiredTextColor;
            if (progressLabel != null) progressLabel.color = expiredTextColor;
            sequence = DOTween.Sequence().SetUpdate(true);
            if (failureStrike != null)
            {
                failureStrike.gameObject.SetActive(true);
                failureStrike.fillAmount = 0f;
                sequence.Append(failureStrike.DOFillAmount(1f,
                    Mathf.Max(0.01f, strikeDrawDuration)));
            }
            sequence.AppendInterval(ResultHoldDuration)
                .Append(canvasGroup.DOFade(0f, Mathf.Max(0.01f, exitDuration)))
                .Join(panel.DOScale(Vector3.zero, Mathf.Max(0.01f, exitDuration)).SetEase(Ease.InBack))
                .OnComplete(() =>
                {
                    sequence = null;
                    HideCalendarEntryImmediately();
                    completed?.Invoke();
                });
            return true;
        }

        /// <summary>
        /// Outside play mode only. It needs a preview definition, a panel and a canvas group. The
        /// preview uses the definition's DeadlineDays as the deadline, its own reward text and an
        /// accepted day of 1.
        /// </summary>
        public void RefreshEditModePreview()
        {
            if (Application.isPlaying) return;
            ResolveReferences();
            QuestDefinition definition = ResolveEditModePreviewQuest();
            if (definition == null || panel == null || canvasGroup == null) return;
            int stateHash = CalculateEditModePreviewStateHash(definition);
            if (stateHash == editModePreviewStateHash) return;
            editModePreviewStateHash = stateHash;
            ApplyContent(definition, Mathf.Min(editModePreviewProgress, definition.RequiredAmount),
                definition.DeadlineDays);
            ShowImmediately();
        }

        /// <summary>
        /// Binds even when no quest can be shown, so a later accept event still reaches
        /// HandleAccepted; in that case the panel is hidden.
        /// </summary>
        private void TryBind()
        {
            if (calendarEntryMode) return;
            QuestSystem system = QuestSystem.Instance;
            if (system == null) return;

            Bind(system);
            QuestProgress progress = FindDisplayQuest(system);
            if (progress == null)
            {
                HideImmediately();
                return;
            }

            current = progress;
            Refresh();
            ShowImmediately();
        }

        /// <summary>
        /// Calling it with the current system is a no-op. Otherwise all four handlers move from the
        /// old system to the new one, and null just unsubscribes.
        /// </summary>
        private void Bind(QuestSystem value)
        {
            if (questSystem == value) return;
            if (questSystem != null)
            {
                questSystem.Changed -= Refresh;
                questSystem.QuestAccepted -= HandleAccepted;
                questSystem.QuestCompleted -= HandleCompleted;
                questSystem.QuestExpired -= HandleExpired;
            }
            questSystem = value;
            if (questSystem != null)
            {
                questSystem.Changed += Refresh;
                questSystem.QuestAccepted += HandleAccepted;
                questSystem.QuestCompleted += HandleCompleted;
                questSystem.QuestExpired += HandleExpired;
            }
        }

        /// <summary>
        /// A newly accepted quest always replaces the displayed one and plays the enter animation.
        /// </summary>
        private void HandleAccepted(QuestProgress progress)
        {
            if (calendarEntryMode) return;
            current = progress;
            Refresh();
            PlayEnter();
        }

        private void HandleCompleted(QuestProgress progress)
        {
            // Completion of a quest other than the displayed one is ignored; when nothing is
            // displayed, the completed quest is adopted.
            if (calendarEntryMode) return;
            if (current != null && !ReferenceEquals(progress, current)) return;
            current = progress;
            Refresh();
            completionCheck?.SetActive(true);
            PlayResultExit(false);
        }

        private void HandleExpired(QuestProgress progress)
        {
            // Same filter as HandleCompleted, with the labels greyed and a strike added to the
            // exit.
            if (calendarEntryMode) return;
            if (current != null && !ReferenceEquals(progress, current)) return;
            current = progress;
            Refresh();
            if (descriptionLabel != null) descriptionLabel.color = expiredTextColor;
            if (rewardLabel != null) rewardLabel.color = expiredTextColor;
            if (progressLabel != null) progressLabel.color = expiredTextColor;
            PlayResultExit(true);
        }

        private void Refresh()
        {
            // Subscribed to Changed, and active only in play mode while bound. When current is
            // missing or has no definition, it falls back to the first quest that can be shown.
            if (!Application.isPlaying || questSystem == null) return;
            if (current == null || current.Definition == null) current = FindDisplayQuest(questSystem);
            if (current == null || current.Definition == null) return;
            ApplyContent(current, Mathf.Min(current.Progress, current.Definition.RequiredAmount),
                current.DeadlineDay);
        }

        private void ApplyContent(QuestProgress questProgress, int progress, int deadlineDay)
        {
            if (questProgress?.Definition == null) return;
            // The runtime overload passes the progress object's own reward text and accepted day
            // into the definition-based overload.
            ApplyContent(questProgress.Definition, progress, deadlineDay, questProgress.FormatRewardValue(),
                questProgress.AcceptedDay);
        }

        /// <summary>
        /// Texts and the sprite are assigned only when they differ, so frequent Changed events and
        /// preview refreshes do not reassign identical values. The icon is disabled when the
        /// resolved event has no sprite.
        /// </summary>
        private void ApplyContent(QuestDefinition definition, int progress, int deadlineDay,
            string rewardValue = null, int acceptedDay = 1)
        {
            if (definition == null) return;
            if (icon != null)
            {
                Sprite nextIcon = ResolveQuestEvent()?.EventIcon;
                if (icon.sprite != nextIcon) icon.sprite = nextIcon;
                bool iconVisible = nextIcon != null;
                if (icon.enabled != iconVisible) icon.enabled = iconVisible;
            }
            string description = definition.FormatProgressDescription(progress, deadlineDay, acceptedDay);
            if (descriptionLabel != null && descriptionLabel.text != description)
                descriptionLabel.text = description;
            if (rewardLabel != null)
            {
                // A null rewardValue, as on the preview path, falls back to the definition's
                // reward text.
                string reward = rewardValue ?? definition.FormatRewardDescription();
                if (rewardLabel.text != reward) rewardLabel.text = reward;
            }
            if (progressLabel != null)
            {
                // Produces text such as 3/5.
                string text = $"{progress}/{definition.RequiredAmount}";
                if (progressLabel.text != text) progressLabel.text = text;
            }
        }

        /// <summary>
        /// Starts from the hidden slot at alpha 0. Both tweens are joined at the start, so the
        /// slide and the fade run together over enterDuration.
        /// </summary>
        private void PlayEnter()
        {
            KillSequence();
            ResetResultVisuals();
            panel.gameObject.SetActive(true);
            panel.anchoredPosition = authoredVisiblePosition + hiddenOffset;
            canvasGroup.alpha = 0f;
            sequence = DOTween.Sequence().SetUpdate(true)
                .Join(panel.DOAnchorPos(authoredVisiblePosition, Mathf.Max(0.01f, enterDuration))
                    .SetEase(Ease.OutCubic))
                .Join(canvasGroup.DOFade(1f, Mathf.Max(0.01f, enterDuration)));
        }

        /// <summary>
        /// Draws the optional strike first, then holds, then slides back to the hidden slot while
        /// fading out. On completion it clears current and picks the first Active or ReadyToClaim
        /// quest, if any, to play in. Otherwise the panel stays hidden, and FindDisplayQuest
        /// returns null when the view is unbound.
        /// </summary>
        private void PlayResultExit(bool drawStrike)
        {
            KillSequence();
            sequence = DOTween.Sequence().SetUpdate(true);
            if (drawStrike && failureStrike != null)
            {
                failureStrike.gameObject.SetActive(true);
                failureStrike.fillAmount = 0f;
                sequence.Append(failureStrike.DOFillAmount(1f,
                    Mathf.Max(0.01f, strikeDrawDuration)));
            }
            sequence.AppendInterval(ResultHoldDuration)
                .Append(panel.DOAnchorPos(authoredVisiblePosition + hiddenOffset,
                    Mathf.Max(0.01f, exitDuration)).SetEase(Ease.InCubic))
                .Join(canvasGroup.DOFade(0f, Mathf.Max(0.01f, exitDuration)))
                .OnComplete(() =>
                {
                    sequence = null;
                    current = null;
                    QuestProgress next = FindDisplayQuest(questSystem);
                    if (next == null) return;
                    current = next;
                    Refresh();
                    PlayEnter();
                });
        }

        /// <summary>
        /// Clears any result visuals and snaps the panel to its home position at full alpha,
        /// without a tween.
        /// </summary>
        private void ShowImmediately()
        {
            ResetResultVisuals();
            panel.gameObject.SetActive(true);
            panel.anchoredPosition = authoredVisiblePosition;
            canvasGroup.alpha = 1f;
        }

        /// <summary>
        /// Kills any running tween, parks the panel in the hidden slot at alpha 0 and turns off
        /// interaction and raycasts. The panel GameObject is left active.
        /// </summary>
        private void HideImmediately()
        {
            if (panel == null || canvasGroup == null) return;
            KillSequence();
            panel.anchoredPosition = authoredVisiblePosition + hiddenOffset;
            canvasGroup.alpha = 0f;
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;
        }

        /// <summary>
        /// Hides the check mark and strike and restores the label colors recorded by
        /// CaptureAuthoredState.
        /// </summary>
        private void ResetResultVisuals()
        {
            completionCheck?.SetActive(false);
            if (failureStrike != null)
            {
                failureStrike.fillAmount = 0f;
                failureStrike.gameObject.SetActive(false);
            }
            if (descriptionLabel != null) descriptionLabel.color = descriptionColor;
            if (rewardLabel != null) rewardLabel.color = rewardColor;
            if (progressLabel != null) progressLabel.color = progressColor;
        }

        /// <summary>
        /// Fallbacks for unassigned references: the panel defaults to this object's own
        /// RectTransform, the canvas group to its own CanvasGroup, and the reward label to a child
        /// named Reward.
        /// </summary>
        private void ResolveReferences()
        {
            if (panel == null) panel = transform as RectTransform;
            if (canvasGroup == null) canvasGroup = GetComponent<CanvasGroup>();
            if (rewardLabel == null)
            {
                Transform reward = transform.Find("Reward");
                if (reward != null) rewardLabel = reward.GetComponent<TMP_Text>();
            }
        }

        private void CaptureAuthoredState()
        {
            ResolveReferences();
            // The position is skipped in play mode, so re-enabling during a tween does not record
            // a moved position as home.
            if (panel != null && !Application.isPlaying) authoredVisiblePosition = panel.anchoredPosition;
            if (descriptionLabel != null) descriptionColor = descriptionLabel.color;
            if (rewardLabel != null) rewardColor = rewardLabel.color;
            if (progressLabel != null) progressColor = progressLabel.color;
        }

        private void KillSequence()
        {
            sequence?.Kill();
            sequence = null;
        }

        /// <summary>
        /// Returns the first non-null entry in list order whose state is Active or ReadyToClaim, or
        /// null when the system is null or has no such entry.
        /// </summary>
        private static QuestProgress FindDisplayQuest(QuestSystem system)
        {
            if (system == null) return null;
            for (int index = 0; index < system.Progresses.Count; index++)
            {
                QuestProgress progress = system.Progresses[index];
                if (progress == null) continue;
                if (progress.State == QuestState.Active || progress.State == QuestState.ReadyToClaim)
                    return progress;
            }
            return null;
        }

        /// <summary>
        /// Uses the assigned catalog, or else the default one. The index is clamped to the list,
        /// and the search walks forward with wraparound past null entries. Example: with 4 quests
        /// and index 9, it starts at 3; if entry 3 is null, it tries 0, 1 and then 2.
        /// </summary>
        private QuestDefinition ResolveEditModePreviewQuest()
        {
            QuestCatalog editModeCatalog = editModePreviewCatalog != null
                ? editModePreviewCatalog
                : QuestCatalog.LoadDefault();
            if (editModeCatalog == null || editModeCatalog.Quests == null || editModeCatalog.Quests.Count == 0)
                return null;
            int firstIndex = Mathf.Clamp(editModePreviewQuestIndex, 0,
                editModeCatalog.Quests.Count - 1);
            for (int offset = 0; offset < editModeCatalog.Quests.Count; offset++)
            {
                QuestDefinition definition = editModeCatalog.Quests[(firstIndex + offset)
                    % editModeCatalog.Quests.Count];
                if (definition != null) return definition;
            }
            return null;
        }

        /// <summary>
        /// An assigned event wins. Otherwise it takes the catalog entry found under "quest" when
        /// its category is Quest, and failing that, the first Quest-category event in list order.
        /// </summary>
        private WorldEventDefinition ResolveQuestEvent()
        {
            if (questEvent != null) return questEvent;
            WorldEventCatalog catalog = WorldEventCatalog.LoadDefault();
            if (catalog == null || catalog.Events == null) return null;
            if (catalog.TryFind("quest", out WorldEventDefinition direct) && direct != null
                && direct.Category == WorldEventCategory.Quest)
                return direct;
            for (int index = 0; index < catalog.Events.Count; index++)
            {
                WorldEventDefinition definition = catalog.Events[index];
                if (definition != null && definition.Category == WorldEventCategory.Quest)
                    return definition;
            }
            return null;
        }

        /// <summary>
        /// Combines every input that changes the preview's look using the 17/31 multiply-and-add
        /// pattern, including the resolved icon, so swapping the event sprite also triggers a
        /// redraw.
        /// </summary>
        private int CalculateEditModePreviewStateHash(QuestDefinition definition)
        {
            int hash = 17;
            hash = hash * 31 + definition.GetInstanceID();
            WorldEventDefinition eventDefinition = ResolveQuestEvent();
            hash = hash * 31 + (eventDefinition != null ? eventDefinition.GetInstanceID() : 0);
            hash = hash * 31 + (eventDefinition?.EventIcon != null
                ? eventDefinition.EventIcon.GetInstanceID()
                : 0);
            hash = hash * 31 + (definition.Description?.GetHashCode() ?? 0);
            hash = hash * 31 + (definition.ProgressDescription?.GetHashCode() ?? 0);
            hash = hash * 31 + definition.FormatRewardDescription().GetHashCode();
            hash = hash * 31 + definition.RequiredAmount;
            hash = hash * 31 + definition.DeadlineDays;
            hash = hash * 31 + editModePreviewQuestIndex;
            hash = hash * 31 + editModePreviewProgress;
            return hash;
        }

        /// <summary>
        /// Clamps the inspector values. In edit mode it also recaptures the authored state and
        /// forces a preview redraw.
        /// </summary>
        private void OnValidate()
        {
            enterDuration = Mathf.Max(0f, enterDuration);
            exitDuration = Mathf.Max(0f, exitDuration);
            resultHoldDuration = Mathf.Max(0f, resultHoldDuration);
            strikeDrawDuration = Mathf.Max(0f, strikeDrawDuration);
            editModePreviewQuestIndex = Mathf.Max(0, editModePreviewQuestIndex);
            editModePreviewProgress = Mathf.Max(0, editModePreviewProgress);
            if (!Application.isPlaying)
            {
                CaptureAuthoredState();
                editModePreviewStateHash = int.MinValue;
                RefreshEditModePreview();
            }
        }
    }
}
