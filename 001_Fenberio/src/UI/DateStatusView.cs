/*
 * Shows the current date on a label, redrawing on enable and at each day start; with a world
 * calendar it shows year, month name, day of month and absolute day, otherwise only the day count,
 * clamped to at least 1.
 */
using Fenberio.Events;
using TMPro;
using UnityEngine;

namespace Fenberio.UI
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Date Status View")]
    public sealed class DateStatusView : MonoBehaviour
    {
        [SerializeField] private TMP_Text dateLabel;
        public TMP_Text DateLabel => dateLabel;
        private void OnEnable()
        {
            TimeController.OnDayStarted += Refresh;
            RefreshCurrentDate();
        }

        /// <summary>
        /// Runs again in Start, after every scene object's Awake has run, so singletons assigned
        /// there are picked up.
        /// </summary>
        private void Start() => RefreshCurrentDate();
        private void OnDisable() => TimeController.OnDayStarted -= Refresh;

        public void RefreshCurrentDate()
        {
            Refresh(TimeController.Instance != null ? TimeController.Instance.DayIndex : 1);
        }

        public void Refresh(int absoluteDay)
        {
            if (dateLabel == null) return;
            WorldEventSystem system = WorldEventSystem.Instance;
            if (system == null) { dateLabel.text = $"第 {Mathf.Max(1, absoluteDay)} 天"; return; }
            GameDate date = system.Calendar.GetDate(absoluteDay);
            string month = system.Calendar.GetMonthName(date.Month);
            // When the calendar returns its default Month N form, a numeric month is shown
            // instead: month 3 is written with the number 3.
            if (month == $"Month {date.Month}") month = $"{date.Month} 月";
            dateLabel.text = $"第 {date.Year} 年  {month} {date.DayOfMonth} 日  ·  第 {date.AbsoluteDay} 天";
        }
    }
}
