/*
 * Shows a five-row day strip that always starts at today, with each row carrying that day's world
 * events, any quest deadline and any loan that can be prepaid. Time, run, economy, world-event,
 * inventory and quest notifications all end in Refresh, in a direct redraw, or in one of the row
 * exit animations. When the day advances by exactly one, a DOTween sequence slides the rows up and
 * moves the top row to the bottom; any other change redraws at once. The order of dayViews, the
 * cached daySlotPositions and displayedFirstDay are shared by every path and must stay matched, so
 * ResolveDayViews and EnsureDayLayout run before any roll. Refreshes are held back while a prepay
 * call runs or a row plays its paid, completed or expired exit.
 */
using System.Collections.Generic;
using DG.Tweening;
using Fenberio.Combat;
using Fenberio.Events;
using Fenberio.Economy;
using Fenberio.Gameplay;
using Fenberio.Inventory;
using Fenberio.Tutorials;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Fenberio.UI
{
    /// <summary>
    /// 五天滚动日历的数据层和动画层。视觉格式由 Prefab 保留，
    /// 事件图标只通过脚本实例化，不在 Scene/Prefab 里铺死。
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Five Day Calendar View")]
    public sealed class FiveDayCalendarView : MonoBehaviour
    {
        /// <summary>
        /// The roll duration drives every row's slide and also caps the outgoing row's fade, so a
        /// fade setting longer than the roll is cut to the roll length.
        /// </summary>
        [Header("日期滚动")]
        [SerializeField, Min(0f), Tooltip("跨天时，五行日历整体向上移动一行所需的时间。")]
        private float dayRollDuration = 0.35f;
        /// <summary>
        /// This value is used twice: the top row fades out over the smaller of this and the roll
        /// duration, and after it moves to the bottom it fades back in over the full value.
        /// </summary>
        [SerializeField, Min(0f), Tooltip("末尾新增日期从透明到完全显示所需的时间。")]
        private float incomingDayFadeDuration = 0.2f;
        [SerializeField, Tooltip("日历向上滚动时使用的缓动曲线。")]
        private Ease dayRollEase = Ease.InOutSine;

        /// <summary>
        /// Also serves as the cycle length in GetCycleStart and as the cap on how many rows are
        /// laid out, filled or rolled, even when more day views are assigned.
        /// </summary>
        private const int VisibleDayCount = 5;
        /// <summary>
        /// These ids are looked up in the default WorldEventCatalog to supply the loan and
        /// quest-deadline icons, and the definitions found are cached in the fields below.
        /// </summary>
        private const string RepaymentEventId = "repayment";
        private const string QuestEventId = "quest";
        [SerializeField] private TMP_Text cycleLabel;
        /// <summary>
        /// Order matters: index 0 is always the row for displayedFirstDay. ResolveDayViews may
        /// replace this array with the Days children, EnsureDayLayout sorts it by sibling index,
        /// and CompleteDayRotation rotates it after each roll.
        /// </summary>
        [SerializeField] private FiveDayCalendarDayView[] dayViews;

        private CharacterInventory inventory;
        private RectTransform daysRoot;
        private VerticalLayoutGroup daysLayout;
        private TutorialHudUnlockable daysUnlockable;
        /// <summary>
        /// Shared buffer that WorldEventSystem.GetEventsForDay fills for each day in RefreshDay;
        /// only the first count entries it reports are read.
        /// </summary>
        private readonly List<WorldEventDefinition> eventsForDay = new List<WorldEventDefinition>();
        /// <summary>
        /// Anchored positions of rows 0 to count-1, captured after the layout group's single pass.
        /// Every restore and every tween targets these positions, so rows go back to fixed slots
        /// rather than staying where a tween left them.
        /// </summary>
        private Vector2[] daySlotPositions;
        private Sequence dayRollSequence;
        /// <summary>
        /// A value of -1 means nothing has been drawn yet, which makes the next refresh draw
        /// immediately instead of animating.
        /// </summary>
        private int displayedFirstDay = -1;
        private bool dayLayoutCached;
        /// <summary>
        /// Set when a refresh arrives during a roll; FinishDayRoll then redraws once for the latest
        /// day.
        /// </summary>
        private bool refreshAfterRoll;
        /// <summary>
        /// True only during the TryPrepayLoan call, so the LoanPrepaid event raised from inside it
        /// neither refreshes nor starts a second exit animation.
        /// </summary>
        private bool suppressRefreshForPrepay;
        /// <summary>
        /// While either exit flag is set, refreshes are blocked so a redraw cannot cut the exit
        /// short. IsRefreshSuppressed clears both flags once no row reports an exit still playing.
        /// </summary>
        private bool loanExitPlaying;
        private bool questExitPlaying;
        private WorldEventDefinition repaymentEventDefinition;
        private WorldEventDefinition questEventDefinition;
        private QuestSystem questSystem;

        /// <summary>
        /// Scans the rows in their current order and returns the first non-null prepay focus rect.
        /// Re-resolving the rows first also clears the cached layout.
        /// </summary>
        public RectTransform TutorialPrepayFocusTarget
        {
            get
            {
                ResolveDayViews();
                if (dayViews == null)
                {
                    return null;
                }

                for (int i = 0; i < dayViews.Length; i++)
                {
                    RectTransform target = dayViews[i] != null
                        ? dayViews[i].TutorialPrepayFocusTarget
                        : null;
                    if (target != null)
                    {
                        return target;
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Rows are gathered from the Days child before anything else runs, so the serialized array
        /// may already be replaced here.
        /// </summary>
        private void Awake()
        {
            ResolveDayViews();
            DisableLegacyCurrentDay();
        }

        /// <summary>
        /// 沿用历史场景绑定入口。父节点和旧 CurrentDay 由场景结构与滚动逻辑接管。
        /// </summary>
        public void Configure(TMP_Text cycle, FiveDayCalendarDayView[] views)
        {
            // Clearing the cache and the displayed day forces the next refresh to re-measure slots
            // and draw without animation. ResolveDayViews in OnEnable can still replace these
            // views with the Days children.
            cycleLabel = cycle;
            dayViews = views;
            dayLayoutCached = false;
            displayedFirstDay = -1;
        }

        private void OnEnable()
        {
            // Rows are measured and snapped back to their slots before the subscriptions are made,
            // so the Refresh at the end draws onto stable positions. The exit flags are cleared so
            // a stale flag cannot suppress that first draw.
            ResolveDayViews();
            DisableLegacyCurrentDay();
            EnsureDayLayout();
            RestoreDaySlots();
            loanExitPlaying = false;
            questExitPlaying = false;

            TimeController.OnDayStarted += HandleDayChanged;
            RunDirector.DayConfigured += HandleDayConfigured;
            RunDirector.EndlessModeStarted += HandleEndlessModeStarted;
            EconomyController.LoanCollected += HandleLoanCollected;
            EconomyController.LoanPrepaid += HandleLoanPrepaid;
            WorldEventSystem.EventStarted += HandleWorldEventChanged;
            WorldEventSystem.EventEnded += HandleWorldEventChanged;
            WorldEventSystem.ScheduleChanged += Refresh;
            ResolveInventory();
            ResolveQuestSystem();
            Refresh();
        }

        private void Start()
        {
            // A second refresh after all Awake and OnEnable calls have run, when TimeController,
            // RunDirector or the other singletons may exist by now.
            Refresh();
        }

        private void OnDisable()
        {
            // The roll is killed without completing, and the rows are snapped back so the array
            // order and positions stay matched. Unbinding drops the inventory and quest
            // subscriptions, which Update binds again after the next enable.
            TimeController.OnDayStarted -= HandleDayChanged;
            RunDirector.DayConfigured -= HandleDayConfigured;
            RunDirector.EndlessModeStarted -= HandleEndlessModeStarted;
            EconomyController.LoanCollected -= HandleLoanCollected;
            EconomyController.LoanPrepaid -= HandleLoanPrepaid;
            WorldEventSystem.EventStarted -= HandleWorldEventChanged;
            WorldEventSystem.EventEnded -= HandleWorldEventChanged;
            WorldEventSystem.ScheduleChanged -= Refresh;
            StopDayRoll();
            RestoreDaySlots();
            loanExitPlaying = false;
            questExitPlaying = false;
            BindInventory(null);
            BindQuestSystem(null);
        }

        private void Update()
        {
            // Polls every frame until a player inventory and the quest system exist, and refreshes
            // once as each is first bound.
            if (inventory == null)
            {
                ResolveInventory();
                if (inventory != null)
                {
                    Refresh();
                }
            }

            if (questSystem == null)
            {
                ResolveQuestSystem();
                if (questSystem != null)
                {
                    Refresh();
                }
            }

            // While a roll plays, the day check is skipped; RefreshForDay would only mark a
            // pending refresh here.
            if (dayRollSequence != null && dayRollSequence.IsActive())
            {
                return;
            }

            // 正常睡觉会先刷新再离开时间结算；这里兜住节点跳天、测试推进等没有 HandleDayChanged 的路径。
            int today = GetToday();
            // displayedFirstDay > 0 skips this before the first draw. For example, with day 3
            // shown, today 4 animates, while today 6 redraws at once.
            if (displayedFirstDay > 0 && today != displayedFirstDay)
            {
                RefreshForDay(today, true);
            }
        }

        /// <summary>
        /// Public entry point that is also wired directly as an event handler. It redraws for the
        /// current day through RefreshForDay, so a one-day advance still animates.
        /// </summary>
        public void Refresh()
        {
            if (IsRefreshSuppressed)
            {
                return;
            }

            RefreshForDay(GetToday(), true);
        }

        private static int GetToday()
        {
            // Clamped to at least 1; without a TimeController, day 1 is assumed.
            return TimeController.Instance != null
                ? Mathf.Max(1, TimeController.Instance.DayIndex)
                : 1;
        }

        private void RefreshForDay(int today, bool animate)
        {
            // The order of choices is: skip when suppressed, defer during a roll, draw immediately
            // on the first draw, redraw in place for the same day, roll for exactly +1 day while
            // active, and otherwise draw immediately, including when the day goes backwards.
            today = Mathf.Max(1, today);

            if (IsRefreshSuppressed)
            {
                return;
            }
            if (dayRollSequence != null && dayRollSequence.IsActive())
            {
                refreshAfterRoll = true;
                return;
            }

            if (displayedFirstDay < 1)
            {
                RefreshImmediate(today);
                return;
            }

            if (today == displayedFirstDay)
            {
                // For the same day, rows are only re-snapped and their content rewritten, for
                // example after an inventory change alters whether a prepay is affordable.
                EnsureDayLayout();
                RestoreDaySlots();
                RefreshVisibleDays(displayedFirstDay, today);
                return;
            }

            if (animate && isActiveAndEnabled && today == displayedFirstDay + 1)
            {
                AnimateToNextDay(today);
                return;
            }

            // 首次进入、跨越多天订阅、直接编辑器回退等非相邻变化不补中间动画。
            RefreshImmediate(today);
        }

        /// <summary>
        /// 返回该天所在五天周期的第一天。
        /// </summary>
        public static int GetCycleStart(int day)
        {
            int safeDay = Mathf.Max(1, day);
            // Integer division groups days in blocks of five. Day 7 gives ((7-1)/5)*5+1 = 6, day 5
            // gives 1, and day 0 or below counts as day 1.
            return ((safeDay - 1) / VisibleDayCount) * VisibleDayCount + 1;
        }

        /// <summary>
        /// 可见窗口总是从今天开始。
        /// </summary>
        public static int GetWindowStart(int day)
        {
            // Only clamps and does not align to the cycle, so the label's range and the visible
            // days can differ. For example, today 4 shows days 4-8 under the label 1-5.
            return Mathf.Max(1, day);
        }

        private void RefreshImmediate(int today)
        {
            today = Mathf.Max(1, today);
            // Kills any roll, dropping a pending refresh, then re-measures if needed and snaps
            // every row back before writing content, so this recovers from any mid-animation
            // state.
            StopDayRoll();
            EnsureDayLayout();
            RestoreDaySlots();
            displayedFirstDay = GetWindowStart(today);
            RefreshVisibleDays(displayedFirstDay, today);
        }

        private void RefreshVisibleDays(int firstDay, int today)
        {
            UpdateCycleLabel(today);
            if (dayViews == null)
            {
                return;
            }

            // Rows past the fifth are never touched here. A missing row is skipped but still uses
            // up its day, so day numbers stay tied to row position.
            int count = Mathf.Min(VisibleDayCount, dayViews.Length);
            for (int i = 0; i < count; i++)
            {
                FiveDayCalendarDayView view = dayViews[i];
                int day = firstDay + i;
                bool visible = CanDisplayDay(day);
                if (view == null)
                {
                    continue;
                }

                if (view.gameObject.activeSelf != visible)
                {
                    view.gameObject.SetActive(visible);
                }

                if (visible)
                {
                    RefreshDay(view, day, today);
                }
                else
                {
                    // Hidden rows have their events cleared so old icons do not come back when the
                    // row is shown again.
                    view.ClearEvents();
                }
            }
        }

        private static bool CanDisplayDay(int day)
        {
            RunDirector runDirector = RunDirector.Instance;
            // Every day is shown when there is no run director, in endless mode, or when there is
            // no campaign.
            if (runDirector == null || runDirector.IsEndless)
            {
                return true;
            }

            CampaignDefinition campaign = runDirector.Campaign;
            if (campaign == null)
            {
                return true;
            }

            // 主线在最后一天之后只再多显示一天，其余格子隐藏。
            int lastDisplayableDay = Mathf.Max(1, campaign.TotalDays) + 1;
            // With TotalDays 20, days up to 21 are shown. On day 19, the window 19-23 keeps three
            // rows and hides 22 and 23.
            return day <= lastDisplayableDay;
        }

        private void UpdateCycleLabel(int today)
        {
            int cycleStart = GetCycleStart(today);
            if (cycleLabel != null)
            {
                cycleLabel.text = $"当前五天周期  {cycleStart}-{cycleStart + 4}";
            }
        }

        private void EnsureDayLayout()
        {
            // Runs once per cache. Nulls are dropped and rows ordered by sibling index; the layout
            // group is enabled for one forced rebuild so the children get real positions, which
            // are stored as slots; the group is then disabled so layout does not overwrite tweened
            // or manual positions.
            if (dayLayoutCached || dayViews == null || dayViews.Length == 0)
            {
                return;
            }

            List<FiveDayCalendarDayView> ordered = new List<FiveDayCalendarDayView>();
            for (int i = 0; i < dayViews.Length; i++)
            {
                if (dayViews[i] != null)
                {
                    ordered.Add(dayViews[i]);
                }
            }

            ordered.Sort((left, right) =>
                left.transform.GetSiblingIndex().CompareTo(right.transform.GetSiblingIndex()));
            // Null entries are removed from dayViews for good here, not just skipped.
            dayViews = ordered.ToArray();
            if (dayViews.Length == 0)
            {
                return;
            }

            daysRoot = dayViews[0].transform.parent as RectTransform;
            daysLayout = daysRoot != null
                ? daysRoot.GetComponent<VerticalLayoutGroup>()
                : null;
            if (daysLayout != null)
            {
                // 让布局只完成一次初始排列。开始滚动后要由 Day 1..5 脚位完全接管。
                daysLayout.enabled = true;
            }
            // Forces the canvas and the layout to rebuild now, so the anchoredPosition values read
            // below reflect this frame's layout.
            Canvas.ForceUpdateCanvases();
            if (daysRoot != null)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(daysRoot);
            }

            int count = Mathf.Min(VisibleDayCount, dayViews.Length);
            EnsureDistinctDaySlots(count);
            daySlotPositions = new Vector2[count];
            for (int i = 0; i < count; i++)
            {
                RectTransform rect = dayViews[i].transform as RectTransform;
                daySlotPositions[i] = rect != null
                    ? rect.anchoredPosition
                    : Vector2.zero;
                ResetDayCanvasGroup(dayViews[i], true);
            }

            dayLayoutCached = count > 0;
            if (daysLayout != null)
            {
                daysLayout.enabled = false;
            }
        }

        private void EnsureDistinctDaySlots(int count)
        {
            // Acts only when rows 0 and 1 share a Y within 0.01; otherwise the measured layout is
            // kept as it is.
            if (count < 2 || dayViews == null)
            {
                return;
            }

            RectTransform first = dayViews[0].transform as RectTransform;
            RectTransform second = dayViews[1].transform as RectTransform;
            if (first == null || second == null
                || Mathf.Abs(first.anchoredPosition.y - second.anchoredPosition.y) > 0.01f)
            {
                return;
            }

            // 带 LayoutGroup 的根节点会在启动时把五个格子挤到同一 Y。
            // 这里锁定第一天原始高度，再生成五行滚动脚位。
            float spacing = daysLayout != null ? daysLayout.spacing : 0f;
            float y = first.anchoredPosition.y;
            for (int visibleIndex = 0; visibleIndex < count; visibleIndex++)
            {
                RectTransform rect = dayViews[visibleIndex].transform as RectTransform;
                if (rect == null)
                {
                    continue;
                }

                Vector2 position = rect.anchoredPosition;
                position.y = y;
                rect.anchoredPosition = position;
                // Rows stack downward from the first row's Y using each row's own height. With
                // height 60 and spacing 4, rows sit at y, y-64, y-128 and so on, and a height
                // below 1 counts as 1.
                y -= Mathf.Max(1f, rect.rect.height) + spacing;
            }
        }

        private void RestoreDaySlots()
        {
            // Puts row i back at sibling index i and slot i with full alpha and input. Does
            // nothing until EnsureDayLayout has cached the slots.
            if (!dayLayoutCached || dayViews == null || daySlotPositions == null)
            {
                return;
            }

            int count = Mathf.Min(daySlotPositions.Length, dayViews.Length);
            for (int i = 0; i < count; i++)
            {
                FiveDayCalendarDayView view = dayViews[i];
                if (view == null)
                {
                    continue;
                }

                view.transform.SetSiblingIndex(i);
                RectTransform rect = view.transform as RectTransform;
                if (rect != null)
                {
                    rect.anchoredPosition = daySlotPositions[i];
                }
                ResetDayCanvasGroup(view, true);
            }
        }

        private void AnimateToNextDay(int today)
        {
            today = Mathf.Max(1, today);
            EnsureDayLayout();
            int count = dayViews != null ? Mathf.Min(VisibleDayCount, dayViews.Length) : 0;
            // Falls back to an immediate draw unless slots are cached, at least two rows exist and
            // today is exactly one past the shown first day.
            if (!dayLayoutCached || count < 2 || displayedFirstDay < 1
                || today != displayedFirstDay + 1)
            {
                RefreshImmediate(today);
                return;
            }

            StopDayRoll();
            RestoreDaySlots();
            UpdateCycleLabel(today);

            // Row 0, the previous day, is the row that gets recycled. It stops taking input,
            // slides one slot above the top while fading out, and is later moved to the bottom
            // with new content.
            FiveDayCalendarDayView outgoing = dayViews[0];
            RectTransform outgoingRect = outgoing.transform as RectTransform;
            CanvasGroup outgoingGroup = GetOrCreateCanvasGroup(outgoing);
            outgoingGroup.interactable = false;
            outgoingGroup.blocksRaycasts = false;

            // This is the distance between the first two slots. For example, slots at y 0 and -64
            // give (0,64), so the outgoing row ends at y 64. If the two slots coincide, row height
            // plus spacing is used instead, with 64 as the height when row 0 has no RectTransform.
            Vector2 slotDelta = daySlotPositions[0] - daySlotPositions[1];
            if (Mathf.Abs(slotDelta.y) < 0.01f)
            {
                RectTransform firstRect = dayViews[0].transform as RectTransform;
                float height = firstRect != null ? firstRect.rect.height : 64f;
                float spacing = daysLayout != null ? daysLayout.spacing : 0f;
                slotDelta = Vector2.up * Mathf.Max(1f, height + spacing);
            }

            // SetUpdate(true) runs the sequence on unscaled time, so it still plays when
            // Time.timeScale is 0.
            dayRollSequence = DOTween.Sequence()
                .SetUpdate(true);
            if (outgoingRect != null)
            {
                dayRollSequence.Join(outgoingRect
                    .DOAnchorPos(daySlotPositions[0] + slotDelta, dayRollDuration)
                    .SetEase(dayRollEase));
            }
            dayRollSequence.Join(outgoingGroup
                .DOFade(0f, Mathf.Min(dayRollDuration, incomingDayFadeDuration))
                .SetEase(Ease.InSine));

            // Every other row slides into the slot above it, in parallel with the outgoing row.
            for (int visibleIndex = 1; visibleIndex < count; visibleIndex++)
            {
                RectTransform rect = dayViews[visibleIndex].transform as RectTransform;
                if (rect == null)
                {
                    continue;
                }

                dayRollSequence.Join(rect
                    .DOAnchorPos(daySlotPositions[visibleIndex - 1], dayRollDuration)
                    .SetEase(dayRollEase));
            }

            // After all joined tweens end, the rotation runs first, leaving the recycled row at
            // the bottom with its new day at alpha 0; the appended fade then brings it in.
            // OnComplete clears the sequence and handles any deferred refresh.
            dayRollSequence.AppendCallback(() => CompleteDayRotation(today, outgoing));
            dayRollSequence.Append(
                outgoingGroup.DOFade(1f, incomingDayFadeDuration).SetEase(Ease.OutSine));
            dayRollSequence.OnComplete(() => FinishDayRoll(today));
        }

        private void CompleteDayRotation(int today, FiveDayCalendarDayView outgoing)
        {
            // Rotates the array left by one so index order matches day order again, for example
            // [A,B,C,D,E] becomes [B,C,D,E,A]. All rows are then snapped to their slots, and only
            // the recycled row is left invisible for its fade-in.
            int count = Mathf.Min(VisibleDayCount, dayViews.Length);
            for (int visibleIndex = 0; visibleIndex < count - 1; visibleIndex++)
            {
                dayViews[visibleIndex] = dayViews[visibleIndex + 1];
            }
            dayViews[count - 1] = outgoing;

            for (int visibleIndex = 0; visibleIndex < count; visibleIndex++)
            {
                FiveDayCalendarDayView view = dayViews[visibleIndex];
                view.transform.SetSiblingIndex(visibleIndex);
                RectTransform rect = view.transform as RectTransform;
                if (rect != null)
                {
                    rect.anchoredPosition = daySlotPositions[visibleIndex];
                }
                ResetDayCanvasGroup(view, view != outgoing);
            }

            // displayedFirstDay advances only here, after the visual rotation, so checks made
            // during the roll still see the old day.
            displayedFirstDay = today;
            RefreshVisibleDays(displayedFirstDay, today);
        }

        private void FinishDayRoll(int today)
        {
            // The bottom row is forced fully visible even if its fade was cut short. If a refresh
            // was requested mid-roll, the calendar redraws in place when the day still matches, or
            // immediately when time has moved again.
            dayRollSequence = null;
            if (dayViews != null && dayViews.Length > 0)
            {
                ResetDayCanvasGroup(
                    dayViews[Mathf.Min(VisibleDayCount, dayViews.Length) - 1],
                    true);
            }

            bool refresh = refreshAfterRoll;
            refreshAfterRoll = false;
            if (!refresh)
            {
                return;
            }

            // Reads the live day rather than the captured one, so two day advances during one roll
            // end on the latest day without a second animation.
            int latestDay = TimeController.Instance != null
                ? Mathf.Max(1, TimeController.Instance.DayIndex)
                : today;
            if (latestDay == displayedFirstDay)
            {
                RefreshVisibleDays(displayedFirstDay, latestDay);
            }
            else
            {
                RefreshImmediate(latestDay);
            }
        }

        private void StopDayRoll()
        {
            if (dayRollSequence != null)
            {
                // Kill(false) stops without jumping to the end, so neither CompleteDayRotation nor
                // FinishDayRoll runs. Callers must restore the slots themselves, and any pending
                // refresh is dropped.
                dayRollSequence.Kill(false);
                dayRollSequence = null;
            }
            refreshAfterRoll = false;
        }

        private void ResolveDayViews()
        {
            // Finds the parent of the rows: the child named Days, or else the parent of the first
            // assigned row. Its direct children that have a day view become dayViews in hierarchy
            // order, replacing the array only if at least one is found. The layout cache is always
            // cleared so the slots are measured again.
            RectTransform root = transform.Find("Days") as RectTransform;
            if (root == null && dayViews != null)
            {
                for (int i = 0; i < dayViews.Length; i++)
                {
                    if (dayViews[i] == null)
                    {
                        continue;
                    }

                    root = dayViews[i].transform.parent as RectTransform;
                    if (root != null)
                    {
                        break;
                    }
                }
            }

            if (root == null)
            {
                return;
            }

            daysRoot = root;
            daysLayout = daysRoot.GetComponent<VerticalLayoutGroup>();
            daysUnlockable = daysRoot.GetComponent<TutorialHudUnlockable>();

            List<FiveDayCalendarDayView> children = new List<FiveDayCalendarDayView>();
            for (int i = 0; i < daysRoot.childCount; i++)
            {
                FiveDayCalendarDayView child = daysRoot.GetChild(i)
                    .GetComponent<FiveDayCalendarDayView>();
                if (child != null)
                {
                    children.Add(child);
                }
            }

            if (children.Count > 0)
            {
                dayViews = children.ToArray();
            }
            dayLayoutCached = false;
        }

        private void DisableLegacyCurrentDay()
        {
            // Inactive descendants are included, so a CurrentDay node is switched off even when it
            // sits under an inactive parent.
            Transform[] allTransforms = GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < allTransforms.Length; i++)
            {
                Transform child = allTransforms[i];
                if (child == null || child == transform || child.name != "CurrentDay")
                {
                    continue;
                }

                // 它原本只是背景块。真正日期本体来自第一格的 DayNumber 和活动格背景。
                child.gameObject.SetActive(false);
            }
        }

        private static CanvasGroup GetOrCreateCanvasGroup(FiveDayCalendarDayView view)
        {
            CanvasGroup result = view.GetComponent<CanvasGroup>();
            // A CanvasGroup is added when missing, so every row has one after its first reset.
            return result != null ? result : view.gameObject.AddComponent<CanvasGroup>();
        }

        private static void ResetDayCanvasGroup(FiveDayCalendarDayView view, bool visible)
        {
            if (view == null)
            {
                return;
            }

            CanvasGroup group = GetOrCreateCanvasGroup(view);
            group.alpha = visible ? 1f : 0f;
            group.interactable = visible;
            group.blocksRaycasts = visible;
        }

        /// <summary>
        /// 视觉状态由 FiveDayCalendarDayView 分配到 Prefab 中的节点。
        /// 此函数只写明天数、当前态以及事件/债务数据，不覆盖五行格式。
        /// </summary>
        private void RefreshDay(FiveDayCalendarDayView view, int day, int today)
        {
            // Fills one row in this order: the day number with today and campaign-end flags, an
            // icon for each scheduled world event, a quest deadline marker, and then a loan prepay
            // entry.
            if (view == null)
            {
                return;
            }

            // GetModeEndDay returns 0 when there is no campaign, and since days start at 1, no row
            // then gets the end flag.
            view.SetDay(day, day == today, day == GetModeEndDay());

            WorldEventSystem events = WorldEventSystem.Instance;
            int count = events != null ? events.GetEventsForDay(day, eventsForDay) : 0;
            for (int i = 0; i < count; i++)
            {
                WorldEventDefinition definition = eventsForDay[i];
                if (definition == null)
                {
                    continue;
                }

                view.AddEvent(definition, GetFallbackSymbol(definition));
            }

            QuestProgress deadlineQuest = FindQuestForDeadlineDay(day);
            if (deadlineQuest != null)
            {
                view.SetQuestDeadline(deadlineQuest, ResolveQuestEventDefinition());
            }

            // 前一晚结算的带息应还款显示在当天格子。
            EconomyController economy = EconomyController.Instance;
            // The loan for night N shows in the row for day N+1, so the row for day 1 never has
            // one.
            int completedNightDay = day - 1;
            if (completedNightDay <= 0
                || economy == null
                || !economy.IsLoanOutstanding(completedNightDay, out int repayment))
            {
                return;
            }

            // Affordability uses the bound inventory; with none bound, coins count as 0 and the
            // prepay shows as unaffordable. The click callback captures the night's day rather
            // than the row, so a later roll does not change which loan it pays.
            int coins = inventory != null ? inventory.Coins : 0;
            bool canPrepay = coins >= repayment;
            view.SetLoan(() => TryPrepay(completedNightDay),
                coins, repayment, canPrepay, ResolveRepaymentEventDefinition());
        }

        /// <summary>
        /// 返回主线的总天数。
        /// 返回 0 表示当前没有可识别的模式结算日。
        /// </summary>
        private static int GetModeEndDay()
        {
            CampaignDefinition campaign = RunDirector.Instance != null
                ? RunDirector.Instance.Campaign
                : null;
            return campaign != null ? campaign.TotalDays : 0;
        }

        private WorldEventDefinition ResolveRepaymentEventDefinition()
        {
            // Only a successful lookup is cached. If the id is missing, LoadDefault and TryFind
            // run again on every call and null is passed to the row.
            if (repaymentEventDefinition != null)
            {
                return repaymentEventDefinition;
            }

            WorldEventCatalog catalog = WorldEventCatalog.LoadDefault();
            if (catalog != null && catalog.TryFind(RepaymentEventId, out WorldEventDefinition definition))
            {
                repaymentEventDefinition = definition;
            }
            return repaymentEventDefinition;
        }

        private WorldEventDefinition ResolveQuestEventDefinition()
        {
            if (questEventDefinition != null)
            {
                return questEventDefinition;
            }

            WorldEventCatalog catalog = WorldEventCatalog.LoadDefault();
            if (catalog != null && catalog.TryFind(QuestEventId, out WorldEventDefinition definition))
            {
                questEventDefinition = definition;
            }
            return questEventDefinition;
        }

        private QuestProgress FindQuestForDeadlineDay(int day)
        {
            // Returns the first quest in list order that is due on this day and is Active or
            // ReadyToClaim; other states no longer mark the row.
            if (questSystem == null)
            {
                return null;
            }

            IReadOnlyList<QuestProgress> progresses = questSystem.Progresses;
            for (int i = 0; i < progresses.Count; i++)
            {
                QuestProgress progress = progresses[i];
                if (progress == null || progress.Definition == null
                    || progress.DeadlineDay != day)
                {
                    continue;
                }

                if (progress.State == QuestState.Active
                    || progress.State == QuestState.ReadyToClaim)
                {
                    return progress;
                }
            }

            return null;
        }

        private void TryPrepay(int completedNightDay)
        {
            EconomyController economy = EconomyController.Instance;
            // The suppression flag covers only the economy call, and the finally block resets it
            // even if the call throws, so refreshes cannot stay blocked. On failure a warning and
            // a plain refresh follow; on success the exit animation starts, and it refreshes when
            // it ends.
            suppressRefreshForPrepay = true;
            bool paid;
            int amount = 0;
            try
            {
                paid = economy != null && economy.TryPrepayLoan(completedNightDay, out amount);
            }
            finally
            {
                suppressRefreshForPrepay = false;
            }

            if (!paid)
            {
                HudFeedback.Show("金币不足，无法提前还款", HudFeedbackTone.Warning);
                Refresh();
                return;
            }

            HudFeedback.Show($"已提前还款 {amount} 金币", HudFeedbackTone.Success);
            PlayLoanPaidAnimation(completedNightDay);
        }

        private void PlayLoanPaidAnimation(int completedNightDay)
        {
            // A second call while a loan exit is playing is ignored.
            if (loanExitPlaying)
            {
                return;
            }

            // Maps the night to its collection day and looks for the row showing that day. If that
            // row accepts the animation, refreshes wait for CompleteLoanPaidAnimation; if no row
            // matches or the row declines, the calendar refreshes at once.
            int collectionDay = EconomyController.GetCollectionDayForCompletedNight(completedNightDay);
            if (dayViews != null)
            {
                for (int i = 0; i < dayViews.Length; i++)
                {
                    FiveDayCalendarDayView view = dayViews[i];
                    if (view == null || view.DisplayedDay != collectionDay)
                    {
                        continue;
                    }

                    loanExitPlaying = true;
                    if (view.PlayLoanPaidAndHide(CompleteLoanPaidAnimation))
                    {
                        return;
                    }
                    loanExitPlaying = false;
                    break;
                }
            }

            Refresh();
        }

        private void CompleteLoanPaidAnimation()
        {
            // The flag is cleared before refreshing, otherwise Refresh would return without
            // drawing.
            loanExitPlaying = false;
            Refresh();
        }

        /// <summary>
        /// 成功领取奖励由 QuestSystem 在 Claim 成功后触发；仅在日历可见且目标格仍绑定
        /// 任务时播放，避免 Changed/存档载入等路径伪造「完成」动画。
        /// </summary>
        private void PlayQuestCompletedAnimation(QuestProgress progress)
        {
            // Ignored while another quest exit is playing. If the row declines the animation, the
            // deadline marker is written onto it and the animation is tried once more; only when
            // both attempts fail does it fall back to a plain refresh.
            if (progress == null || questExitPlaying)
            {
                return;
            }

            FiveDayCalendarDayView target = ResolveQuestResultView(progress);
            if (target != null)
            {
                questExitPlaying = true;
                if (target.PlayQuestCompletedAndHide(CompleteQuestAnimation))
                {
                    return;
                }

                // 首次 ClaimReward 触发时 QuestProgress 可能尚未进 FindQuestForDeadlineDay，
                // 格子仍显示普通日期文字。刷新把期限信息写回格子后再播一次，才是用户看到的即时反馈。
                target.SetQuestDeadline(progress, ResolveQuestEventDefinition());
                if (target.PlayQuestCompletedAndHide(CompleteQuestAnimation))
                {
                    return;
                }

                questExitPlaying = false;
            }

            Refresh();
        }

        private void CompleteQuestAnimation()
        {
            questExitPlaying = false;
            Refresh();
        }

        /// <summary>
        /// 任务在玩家条件达成前截止由 QuestSystem 推进到 Expired 后触发；格子播放过期动画后隐藏。
        /// </summary>
        private void PlayQuestExpiredAnimation(QuestProgress progress)
        {
            // Follows the same two-attempt flow as the completed case, using the expired
            // animation.
            if (progress == null || questExitPlaying)
            {
                return;
            }

            FiveDayCalendarDayView target = ResolveQuestResultView(progress);
            if (target != null)
            {
                questExitPlaying = true;
                if (target.PlayQuestExpiredAndHide(CompleteQuestAnimation))
                {
                    return;
                }

                target.SetQuestDeadline(progress, ResolveQuestEventDefinition());
                if (target.PlayQuestExpiredAndHide(CompleteQuestAnimation))
                {
                    return;
                }

                questExitPlaying = false;
            }

            Refresh();
        }

        private FiveDayCalendarDayView ResolveQuestResultView(QuestProgress progress)
        {
            // If the shown window is out of date, it is redrawn immediately first, and both exit
            // flags are cleared so that redraw is not suppressed.
            int today = GetToday();
            if (displayedFirstDay != today)
            {
                loanExitPlaying = false;
                questExitPlaying = false;
                RefreshImmediate(today);
            }

            FiveDayCalendarDayView todayView = null;
            if (dayViews == null)
            {
                return null;
            }

            // Returns the row showing the quest's deadline day, else the row for today, else null.
            // For example, a deadline of day 12 while days 9-13 are shown picks the fourth row.
            for (int i = 0; i < dayViews.Length; i++)
            {
                FiveDayCalendarDayView view = dayViews[i];
                if (view == null)
                {
                    continue;
                }

                if (view.DisplayedDay == progress.DeadlineDay)
                {
                    return view;
                }
                if (view.DisplayedDay == today)
                {
                    todayView = view;
                }
            }

            return todayView;
        }

        private static string GetFallbackSymbol(WorldEventDefinition definition)
        {
            if (definition == null)
            {
                return "事";
            }

            // Weather picks its symbol by substring of the lower-cased event id, with rain checked
            // before drought and a general weather symbol otherwise. Every other category maps to
            // a fixed symbol, and null or unknown categories get the generic one.
            switch (definition.Category)
            {
                case WorldEventCategory.Weather:
                    string eventId = definition.EventId != null
                        ? definition.EventId.ToLowerInvariant()
                        : string.Empty;
                    if (eventId.Contains("rain"))
                    {
                        return "雨";
                    }
                    return eventId.Contains("drought") ? "旱" : "天";
                case WorldEventCategory.Merchant: return "商";
                case WorldEventCategory.Visitor: return "访";
                case WorldEventCategory.Quest: return "任";
                case WorldEventCategory.Treasure: return "宝";
                case WorldEventCategory.Debt: return "债";
                case WorldEventCategory.Special: return "特";
                default: return "事";
            }
        }

        private void HandleDayChanged(int day)
        {
            int sanitizedDay = Mathf.Max(1, day);
            // When the component is inactive, the calendar is redrawn directly without the
            // suppression or roll checks, so it is already correct when shown again.
            if (!isActiveAndEnabled)
            {
                RefreshImmediate(sanitizedDay);
                return;
            }

            RefreshForDay(sanitizedDay, true);
        }

        private void HandleDayConfigured(int day, CampaignDayDefinition definition)
        {
            Refresh();
        }

        private void HandleEndlessModeStarted()
        {
            // Endless mode removes the campaign cap on visible days, so the rows are redrawn
            // immediately and the Days tutorial element is unlocked if one is present.
            RefreshImmediate(GetToday());
            daysUnlockable?.Unlock(true);
        }

        private void HandleLoanCollected(int day, int amount, bool paid)
        {
            Refresh();
        }

        private void HandleLoanPrepaid(int day, int amount)
        {
            // The calendar's own prepay is skipped here because TryPrepay starts the animation
            // itself; prepays made elsewhere animate the row through this path.
            if (suppressRefreshForPrepay)
            {
                return;
            }

            PlayLoanPaidAnimation(day);
        }

        private void HandleWorldEventChanged(WorldEventDefinition definition, GameDate date)
        {
            Refresh();
        }

        private bool IsRefreshSuppressed
        {
            get
            {
                // This getter has a side effect: an exit flag is treated as stale and cleared when
                // no row still reports an exit playing, so a completion callback that never
                // arrives cannot block refreshes for good.
                if ((loanExitPlaying || questExitPlaying) && !HasActiveResultExitAnimation())
                {
                    loanExitPlaying = false;
                    questExitPlaying = false;
                }
                return suppressRefreshForPrepay || loanExitPlaying || questExitPlaying;
            }
        }

        private bool HasActiveResultExitAnimation()
        {
            if (dayViews == null)
            {
                return false;
            }

            for (int i = 0; i < dayViews.Length; i++)
            {
                FiveDayCalendarDayView view = dayViews[i];
                if (view != null && view.HasResultExitPlaying)
                {
                    return true;
                }
            }
            return false;
        }

        private void ResolveInventory()
        {
            // Scans every loaded inventory and binds the first one whose CharacterHealth faction
            // is Player. If none qualifies, the current binding is kept and Update tries again
            // next frame.
            CharacterInventory[] inventories = FindObjectsOfType<CharacterInventory>();
            for (int i = 0; i < inventories.Length; i++)
            {
                CharacterHealth health = inventories[i].GetComponent<CharacterHealth>();
                if (health != null && health.Faction == CombatFaction.Player)
                {
                    BindInventory(inventories[i]);
                    return;
                }
            }
        }

        private void BindInventory(CharacterInventory value)
        {
            // Moves the Changed subscription from the old inventory to the new one; passing null
            // only unsubscribes.
            if (inventory == value)
            {
                return;
            }

            if (inventory != null)
            {
                inventory.Changed -= Refresh;
            }
            inventory = value;
            if (inventory != null)
            {
                inventory.Changed += Refresh;
            }
        }

        private void ResolveQuestSystem()
        {
            BindQuestSystem(QuestSystem.Instance);
        }

        private void BindQuestSystem(QuestSystem value)
        {
            // Moves the Changed, QuestCompleted and QuestExpired subscriptions to the new quest
            // system together, so at most one instance is ever driving the calendar.
            if (questSystem == value)
            {
                return;
            }

            if (questSystem != null)
            {
                questSystem.Changed -= HandleQuestChanged;
                questSystem.QuestCompleted -= PlayQuestCompletedAnimation;
                questSystem.QuestExpired -= PlayQuestExpiredAnimation;
            }
            questSystem = value;
            if (questSystem != null)
            {
                questSystem.Changed += HandleQuestChanged;
                questSystem.QuestCompleted += PlayQuestCompletedAnimation;
                questSystem.QuestExpired += PlayQuestExpiredAnimation;
            }
        }

        private void HandleQuestChanged()
        {
            // Quest changes wait for a running exit animation to finish instead of redrawing over
            // it.
            if (!IsRefreshSuppressed)
            {
                Refresh();
            }
        }
    }
}
