/*
 * Shows the current clock time, the date and a handle sliding along a 24-hour track, plus optional
 * battle and loan markers placed at the night start and night end hours. Every subscribed
 * TimeController, RunDirector and EconomyController event leads into Refresh. Refresh re-reads all
 * state from the singletons instead of using the event arguments, so the order in which events
 * arrive does not change the result. Refresh also runs on enable, so the bar is current before any
 * event fires. Without a TimeController it falls back to day 1 at hour 0, with night running from
 * 18 to 6.
 */
using Fenberio.Economy;
using Fenberio.Events;
using Fenberio.Gameplay;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Fenberio.UI
{
    /// <summary>
    /// Read-only title/run time axis with day- and night-boundary markers.
    /// The scene-provided bar graphic and label objects are inputs; combat and
    /// time progression remain owned by TimeController/RunDirector.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Time Timeline Bar")]
    public sealed class TimeTimelineBar : MonoBehaviour
    {
        [Header("只读时间轴")]
        [SerializeField]
        private RectTransform handleTrack;
        [SerializeField]
        private RectTransform handle;
        [SerializeField]
        private Image backgroundImage;
        [SerializeField]
        private TMP_Text timeLabel;
        [SerializeField]
        private TMP_Text dateLabel;

        [Header("时间节点")]
        [SerializeField]
        private RectTransform battleMarker;
        [SerializeField]
        private RectTransform loanMarker;

        /// <summary>Rectangle used to map hour 0 to hour 24 across its full width.</summary>
        public RectTransform HandleTrack => handleTrack;

        /// <summary>Scene child that follows realtime progress.</summary>
        public RectTransform Handle => handle;

        /// <summary>Image whose material receives the rect values for its gradient.</summary>
        public Image BackgroundImage => backgroundImage;

        /// <summary>Large clock label using 24-hour HH:mm.</summary>
        public TMP_Text TimeLabel => timeLabel;

        /// <summary>Small date label under the clock.</summary>
        public TMP_Text DateLabel => dateLabel;

        /// <summary>Optional battle start marker, normally the night boundary.</summary>
        public RectTransform BattleMarker => battleMarker;

        /// <summary>Optional loan marker, usually the night-to-day boundary.</summary>
        public RectTransform LoanMarker => loanMarker;

        /// <summary>
        /// Awake runs once before the first OnEnable. The gradient rect is sent to the material
        /// only here, so the shader values reflect the background size at that moment.
        /// </summary>
        private void Awake()
        {
            ConfigureHandle();
            ConfigureGradientRect();
        }

        private void OnEnable()
        {
            // These are static events, so each subscription is removed in OnDisable. That keeps a
            // disabled or destroyed bar from receiving callbacks.
            TimeController.OnTimeChanged += HandleTimeChanged;
            TimeController.OnDayStarted += HandleDayStarted;
            TimeController.OnDayNightScheduleChanged += HandleScheduleChanged;
            RunDirector.DayConfigured += HandleDayConfigured;
            EconomyController.LoanCollected += HandleLoanChanged;
            EconomyController.LoanPrepaid += HandleLoanPrepaid;
            // Refreshes immediately instead of waiting for the next time or day event.
            Refresh();
        }

        private void OnDisable()
        {
            TimeController.OnTimeChanged -= HandleTimeChanged;
            TimeController.OnDayStarted -= HandleDayStarted;
            TimeController.OnDayNightScheduleChanged -= HandleScheduleChanged;
            RunDirector.DayConfigured -= HandleDayConfigured;
            EconomyController.LoanCollected -= HandleLoanChanged;
            EconomyController.LoanPrepaid -= HandleLoanPrepaid;
        }

        /// <summary>Refreshes both time/date text and the traveling handle.</summary>
        public void Refresh()
        {
            TimeController time = TimeController.Instance;
            // Fallbacks used when no TimeController exists: day 1 at midnight.
            int day = time != null ? time.DayIndex : 1;
            float currentHour = time != null ? time.timeOfDay : 0f;

            // Reapplied on every refresh, so a handle assigned after Awake still gets a centred
            // pivot and no raycasts.
            ConfigureHandle();
            // Mathf.Repeat wraps hours outside [0,24) back into range. For example, 30.5 becomes
            // 6.5, which places the handle at about 0.27 of the width.
            SetHandlePosition(Mathf.Repeat(currentHour, 24f) / 24f);

            int wholeHour = Mathf.FloorToInt(Mathf.Repeat(currentHour, 24f));
            // Minutes come from the fractional hour. For example, 13.755 gives hour 13 and
            // floor(0.755 × 60) = 45, so the label reads 13:45. Flooring means the label never
            // rounds up to the next minute.
            int wholeMinute = Mathf.FloorToInt((Mathf.Repeat(currentHour, 24f) - wholeHour) * 60f);
            if (timeLabel != null)
                timeLabel.text = $"{wholeHour:00}:{wholeMinute:00}";
            if (dateLabel != null)
                dateLabel.text = FormatDate(day);

            // Default night window of 18:00 to 6:00 when no TimeController exists.
            float battleHour = time != null ? time.NightStartHour : 18f;
            float loanHour = time != null ? time.NightEndHour : 6f;
            SetMarkerPosition(battleMarker, battleHour);
            SetMarkerPosition(loanMarker, loanHour);

            // The battle marker shows only when the campaign has a wave for the displayed day.
            // With no RunDirector or campaign it stays hidden.
            CampaignDayDefinition definition = RunDirector.Instance != null && RunDirector.Instance.Campaign != null
                ? RunDirector.Instance.Campaign.GetDay(day)
                : null;
            if (battleMarker != null)
                battleMarker.gameObject.SetActive(definition != null && definition.Wave != null);

            // The loan marker stays hidden unless a loan day is found whose collection falls on
            // the displayed day.
            bool showLoanMarker = false;
            if (TryGetLoanMarkerDay(EconomyController.Instance, out int completedNightDay))
                showLoanMarker = ShouldShowLoanMarker(completedNightDay, day);
            if (loanMarker != null)
                loanMarker.gameObject.SetActive(showLoanMarker);
        }

        /// <summary>
        /// Gets the visible loan due day. A collectible cash prompt is the active timer;
        /// otherwise a durable scheduled settlement may target another day.
        /// </summary>
        public static bool TryGetLoanMarkerDay(EconomyController economy, out int completedNightDay)
        {
            completedNightDay = 0;
            if (economy == null)
                return false;
            // An active countdown takes precedence over any scheduled loan. A PendingLoanDay of 0
            // or less yields no marker.
            if (economy.IsLoanCountdownActive)
            {
                completedNightDay = economy.PendingLoanDay;
                return completedNightDay > 0;
            }

            // Otherwise uses the next upcoming loan's day, discarding the second output.
            return economy.TryGetNextUpcomingLoan(out completedNightDay, out _);
        }

        /// <summary>Loan is collected at the night-to-day boundary of the next day.</summary>
        public static bool ShouldShowLoanMarker(int completedNightDay, int displayedDay)
            => EconomyController.GetCollectionDayForCompletedNight(completedNightDay)
               == Mathf.Max(1, displayedDay);

        private void ConfigureHandle()
        {
            if (handle == null)
                return;
            // A centred pivot means a zero anchoredPosition puts the handle's middle exactly on
            // the time point.
            handle.pivot = new Vector2(0.5f, 0.5f);

            // Raycasts are turned off on the handle and background, so this read-only bar does not
            // take pointer hits.
            if (handle.TryGetComponent(out Graphic handleGraphic))
                handleGraphic.raycastTarget = false;
            if (backgroundImage != null)
                backgroundImage.raycastTarget = false;
        }

        private void SetHandlePosition(float normalizedTime)
        {
            if (handleTrack == null || handle == null)
                return;

            // Setting anchorMin and anchorMax to the same point pins the handle at that fraction
            // of its parent's width, vertically centred.
            float normalized = Mathf.Clamp01(normalizedTime);
            Vector2 anchor = new Vector2(normalized, 0.5f);
            handle.anchorMin = anchor;
            handle.anchorMax = anchor;
            handle.anchoredPosition = Vector2.zero;
        }

        private void ConfigureGradientRect()
        {
            // Skips when there is no material or the rect has no width yet. The shader receives
            // the left edge and width in the image's local rect space.
            if (backgroundImage == null || backgroundImage.material == null)
                return;

            Rect rect = backgroundImage.rectTransform.rect;
            if (rect.width <= 0.0001f)
                return;

            backgroundImage.material.SetFloat("_RectMinX", rect.xMin);
            backgroundImage.material.SetFloat("_RectWidth", rect.width);
        }

        private static void SetMarkerPosition(RectTransform marker, float hour)
        {
            if (marker == null)
                return;

            // Uses the same wrap as the handle: hour 18 gives 0.75 and hour 6 gives 0.25.
            float normalized = Mathf.Repeat(hour, 24f) / 24f;
            marker.anchorMin = new Vector2(normalized, 0.5f);
            marker.anchorMax = new Vector2(normalized, 0.5f);
            marker.anchoredPosition = Vector2.zero;
        }

        private static string FormatDate(int absoluteDay)
        {
            // Without a world event system the label is just the day count, never below 1.
            WorldEventSystem events = WorldEventSystem.Instance;
            if (events == null)
                return $"第 {Mathf.Max(1, absoluteDay)} 天";

            GameDate date = events.Calendar.GetDate(absoluteDay);
            string month = events.Calendar.GetMonthName(date.Month);
            // When the calendar returns the generic "Month N" name, it is replaced with the N 月
            // form.
            if (month == $"Month {date.Month}")
                month = $"{date.Month} 月";
            return $"第 {date.Year} 年  {month} {date.DayOfMonth} 日";
        }

        /// <summary>
        /// All handlers ignore their arguments and just run a full Refresh.
        /// </summary>
        private void HandleTimeChanged(float hour) => Refresh();

        private void HandleDayStarted(int day) => Refresh();

        private void HandleScheduleChanged() => Refresh();

        private void HandleDayConfigured(int day, CampaignDayDefinition definition) => Refresh();

        private void HandleLoanChanged(int day, int amount, bool paid) => Refresh();

        private void HandleLoanPrepaid(int day, int amount) => Refresh();
    }
}
