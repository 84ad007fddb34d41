/*
 * Renders one day cell of a five-day calendar: the day label, a default or end-of-mode frame, a
 * highlight background that fades with DOTween, and a list of event badges. SetDay resets the cell
 * and clears the badges; callers then add badges through AddEvent, SetLoan and SetQuestDeadline,
 * each taking the next slot in a reusable pool. Badges are never destroyed between days:
 * ClearEvents only hides them and resets the count. The loan and quest badges are remembered so
 * the PlayXAndHide methods can run their exit animation once and then forget them.
 */
using System.Collections.Generic;
using DG.Tweening;
using Fenberio.Events;
using Sirenix.OdinInspector;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Fenberio.UI
{
    [DisallowMultipleComponent]
    public sealed class FiveDayCalendarDayView : MonoBehaviour
    {
        /// <summary>
        /// Clamped to at least 1 by SetDay and passed to the loan badge; the label text uses the
        /// day exactly as given.
        /// </summary>
        public int DisplayedDay { get; private set; }

        [SerializeField] private TMP_Text dayLabel;
        [SerializeField] private Image currentDayBackground;
        [SerializeField] private GameObject defaultFrame;
        [SerializeField] private GameObject endFrame;
        [SerializeField] private RectTransform eventList;
        [SerializeField] private FiveDayCalendarEventBadgeView eventPromptPrefab;
        [SerializeField] private Sprite loanIcon;

        [Header("当前日期")]
        [SerializeField, Min(0f)] private float currentDayColorTransitionDuration = 0.25f;
        [SerializeField] private Ease currentDayColorTransitionEase = Ease.InOutSine;

        /// <summary>
        /// The highlight color used when fully shown; the hidden state reuses it with alpha 0.
        /// </summary>
        private static readonly Color CurrentDayColor = new(229f / 255f, 191f / 255f, 161f / 255f, 1f);

        /// <summary>
        /// The badge pool; the first visibleEventCount entries are in use, and the rest stay hidden
        /// until reused.
        /// </summary>
        private readonly List<FiveDayCalendarEventBadgeView> eventPrompts = new();
        private int visibleEventCount;
        private FiveDayCalendarEventBadgeView loanPrompt;
        private FiveDayCalendarEventBadgeView questPrompt;
        private Tween currentDayColorTween;

        /// <summary>
        /// Checks every pooled badge, hidden ones included, so a caller can wait until all result
        /// exit animations have finished.
        /// </summary>
        public bool HasResultExitPlaying
        {
            get
            {
                for (int i = 0; i < eventPrompts.Count; i++)
                {
                    FiveDayCalendarEventBadgeView prompt = eventPrompts[i];
                    if (prompt != null && prompt.IsResultExitPlaying) return true;
                }
                return false;
            }
        }

        /// <summary>本页贷款提示的预付聚焦目标；无贷款时为空。</summary>
        public RectTransform TutorialPrepayFocusTarget =>
            loanPrompt != null ? loanPrompt.TutorialPrepayFocusTarget : null;

        /// <summary>
        /// Replaces the serialized references but not the frames. ResolveReferences later drops a
        /// label that is not under this transform and looks it up again by path.
        /// </summary>
        public void Configure(TMP_Text day, Image background, RectTransform list,
            FiveDayCalendarEventBadgeView promptPrefab, Sprite configuredLoanIcon)
        {
            dayLabel = day;
            currentDayBackground = background;
            eventList = list;
            eventPromptPrefab = promptPrefab;
            loanIcon = configuredLoanIcon;
        }

        public void SetDay(int day, bool isToday, bool isModeEndDay = false)
        {
            ResolveReferences();
            DisplayedDay = Mathf.Max(1, day);
            if (dayLabel != null) dayLabel.text = $"第{day}天";
            // Frame and highlight are set before ClearEvents, so badges added after SetDay belong
            // to the new day.
            SetModeEndDay(isModeEndDay);
            SetCurrentDayAppearance(isToday);
            ClearEvents();
        }

        private void Awake()
        {
            ResolveReferences();
        }

        private void OnValidate()
        {
            ResolveReferences();
            currentDayColorTransitionDuration = Mathf.Max(0f, currentDayColorTransitionDuration);
        }

        private void OnDestroy()
        {
            currentDayColorTween?.Kill();
            currentDayColorTween = null;
        }

        /// <summary>
        /// 序列化引用只在确认位于本视图内时有效；否则按本节点下的路径重新查找。
        /// </summary>
        private void ResolveReferences()
        {
            // IsChildOf also accepts this transform itself. A label outside this cell is
            // discarded, then "Image/Date" is tried before "Date".
            if (dayLabel == null || !dayLabel.transform.IsChildOf(transform))
            {
                dayLabel = null;
                Transform date = transform.Find("Image/Date") ?? transform.Find("Date");
                if (date != null) dayLabel = date.GetComponent<TMP_Text>();
            }

            if (defaultFrame == null || !defaultFrame.transform.IsChildOf(transform))
                defaultFrame = transform.Find("Default")?.gameObject;
            if (endFrame == null || !endFrame.transform.IsChildOf(transform))
                endFrame = transform.Find("End")?.gameObject;
        }

        /// <summary>
        /// 立即切换默认/尾日边框，不改动当前日期背景与事件图标。
        /// </summary>
        public void SetModeEndDay(bool isModeEndDay)
        {
            ResolveReferences();
            // Each frame's SetActive runs only when its state differs; afterwards the default
            // frame is active exactly when the end frame is not.
            if (defaultFrame != null && defaultFrame.activeSelf == isModeEndDay) defaultFrame.SetActive(!isModeEndDay);
            if (endFrame != null && endFrame.activeSelf != isModeEndDay) endFrame.SetActive(isModeEndDay);
        }

        private void SetCurrentDayAppearance(bool isToday)
        {
            if (currentDayBackground == null) return;

            // Kills any running fade first, so two tweens never fight over the color.
            currentDayColorTween?.Kill();
            currentDayColorTween = null;
            Color hiddenColor = CurrentDayColor;
            hiddenColor.a = 0f;

            // 非运行状态下不会推进 DOTween；直接设置最终状态。
            if (!Application.isPlaying || currentDayColorTransitionDuration <= 0f)
            {
                currentDayBackground.color = isToday ? CurrentDayColor : hiddenColor;
                currentDayBackground.enabled = isToday;
                return;
            }

            if (isToday)
            {
                // An already-visible background tweens from its current color, so reversing a
                // half-finished fade-out continues from the current alpha instead of restarting
                // from zero.
                if (!currentDayBackground.enabled)
                {
                    currentDayBackground.color = hiddenColor;
                    currentDayBackground.enabled = true;
                }

                currentDayColorTween = currentDayBackground
                    .DOColor(CurrentDayColor, currentDayColorTransitionDuration)
                    .SetEase(currentDayColorTransitionEase)
                    .SetUpdate(true)
                    .OnComplete(() => currentDayColorTween = null);
                return;
            }

            // An already-hidden background only gets its alpha zeroed, with no tween.
            if (!currentDayBackground.enabled)
            {
                currentDayBackground.color = hiddenColor;
                return;
            }

            currentDayColorTween = currentDayBackground
                .DOColor(hiddenColor, currentDayColorTransitionDuration)
                .SetEase(currentDayColorTransitionEase)
                .SetUpdate(true)
                .OnComplete(() =>
                {
                    // Disabling the image at the end stops the transparent background from still
                    // being drawn.
                    currentDayBackground.enabled = false;
                    currentDayColorTween = null;
                });
        }

        public void ClearEvents()
        {
            visibleEventCount = 0;
            loanPrompt = null;
            questPrompt = null;
            // Badges only hide here. The loan and quest references are dropped, so the
            // PlayXAndHide methods return false until new ones are set.
            for (int i = 0; i < eventPrompts.Count; i++) eventPrompts[i]?.Hide();
        }

        public void AddEvent(Sprite icon, Color color, string fallbackSymbol)
        {
            // When the list or prefab is missing, no badge is created and the call does nothing.
            GetOrCreateEventPrompt()?.Show(icon, color, fallbackSymbol);
        }

        public void AddEvent(WorldEventDefinition definition, string fallbackSymbol)
        {
            if (definition == null) return;
            GetOrCreateEventPrompt()?.Show(definition.CalendarIcon, definition.CalendarColor,
                fallbackSymbol, worldEvent: definition);
        }

        public void SetLoan(System.Action prepay, int currentCoins, int targetAmount,
            bool canPrepay, WorldEventDefinition eventDefinition = null)
        {
            // A target of 0 or less shows no loan badge and leaves any previous loanPrompt
            // unchanged.
            if (targetAmount <= 0) return;

            loanPrompt = GetOrCreateEventPrompt();
            // Uses the event definition's icon when it has one, otherwise the configured loan
            // icon.
            loanPrompt?.ShowLoan(eventDefinition != null && eventDefinition.CalendarIcon != null
                ? eventDefinition.CalendarIcon : loanIcon, DisplayedDay, currentCoins,
                targetAmount, canPrepay, prepay, eventDefinition);
        }

        public void SetQuestDeadline(QuestProgress progress, WorldEventDefinition eventDefinition)
        {
            if (progress == null || progress.Definition == null) return;
            questPrompt = GetOrCreateEventPrompt();
            questPrompt?.ShowQuestProgress(eventDefinition, progress);
        }

        public bool PlayLoanPaidAndHide(System.Action completed)
        {
            // The reference is cleared before the animation plays, so a second call returns false
            // instead of replaying it. The result is whatever the badge reports.
            if (loanPrompt == null) return false;

            FiveDayCalendarEventBadgeView prompt = loanPrompt;
            loanPrompt = null;
            return prompt.PlayLoanPaidAndHide(completed);
        }

        public bool PlayQuestCompletedAndHide(System.Action completed)
        {
            if (questPrompt == null) return false;

            // Completed and expired share a single quest reference, so only the first of the two
            // calls plays an animation.
            FiveDayCalendarEventBadgeView prompt = questPrompt;
            questPrompt = null;
            return prompt.PlayQuestCompletedAndHide(completed);
        }

        public bool PlayQuestExpiredAndHide(System.Action completed)
        {
            if (questPrompt == null) return false;

            FiveDayCalendarEventBadgeView prompt = questPrompt;
            questPrompt = null;
            return prompt.PlayQuestExpiredAndHide(completed);
        }

        private FiveDayCalendarEventBadgeView GetOrCreateEventPrompt()
        {
            if (eventList == null || eventPromptPrefab == null) return null;

            FiveDayCalendarEventBadgeView badge;
            // Example: with three pooled badges after ClearEvents, adding two events reuses slots
            // 0 and 1, and slot 2 stays hidden.
            if (visibleEventCount < eventPrompts.Count)
            {
                badge = eventPrompts[visibleEventCount];
            }
            else
            {
                // New badges are named by pool size, so the fourth one created is EventPrompt4.
                badge = Instantiate(eventPromptPrefab, eventList, false);
                badge.name = $"EventPrompt{eventPrompts.Count + 1}";
                eventPrompts.Add(badge);
            }

            // Sibling order follows the order of the add calls, so reused badges appear in the
            // list in the order the events were added.
            badge.transform.SetSiblingIndex(visibleEventCount);
            visibleEventCount++;
            return badge;
        }
    }
}
