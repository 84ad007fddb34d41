/*
 * Converts between 1-based absolute game days and a year, month, day and weekday, using months of
 * equal length. GameCalendarSettings does the arithmetic, and GameDate is the immutable value it
 * returns. Two dates are equal exactly when their absolute day matches. The weekday runs on a
 * 7-day cycle from day 1 and does not depend on month length.
 */
using System;
using UnityEngine;

namespace Fenberio.Events
{
    [Serializable]
    public readonly struct GameDate : IEquatable<GameDate>
    {
        public GameDate(int absoluteDay, int year, int month, int dayOfMonth, int dayOfWeek)
        {
            AbsoluteDay = absoluteDay;
            Year = year;
            Month = month;
            DayOfMonth = dayOfMonth;
            DayOfWeek = dayOfWeek;
        }

        /// <summary>从 1 开始的项目内绝对游戏日。</summary>
        public int AbsoluteDay { get; }
        public int Year { get; }
        /// <summary>年内月份，从 1 开始。</summary>
        public int Month { get; }
        public int DayOfMonth { get; }
        /// <summary>以绝对第 1 天为星期零的 0-6 星期序号。</summary>
        public int DayOfWeek { get; }

        /// <summary>
        /// Only AbsoluteDay is compared, so dates built by calendars with different settings are
        /// still equal if they share the same absolute day. GetHashCode stays consistent with this.
        /// </summary>
        public bool Equals(GameDate other)
        {
            return AbsoluteDay == other.AbsoluteDay;
        }

        public override bool Equals(object obj)
        {
            return obj is GameDate date && Equals(date);
        }

        public override int GetHashCode()
        {
            return AbsoluteDay;
        }

        public static bool operator ==(GameDate left, GameDate right) => left.Equals(right);
        public static bool operator !=(GameDate left, GameDate right) => !left.Equals(right);
    }

    /// <summary>
    /// 将 1 开始的游戏日转换为可配置的年、月、日日期。
    /// 默认每月 28 天、每年 4 月，即每年 112 天。
    /// </summary>
    [Serializable]
    public sealed class GameCalendarSettings
    {
        [SerializeField, Min(1)] private int daysPerMonth = 28;
        [SerializeField, Min(1)] private int monthsPerYear = 4;
        [SerializeField] private string[] monthNames = { "一月", "二月", "三月", "四月" };

        /// <summary>
        /// Clamping to at least 1 keeps the divisions and modulos in GetDate from dividing by zero,
        /// even if the stored values are 0.
        /// </summary>
        public int DaysPerMonth => Mathf.Max(1, daysPerMonth);
        public int MonthsPerYear => Mathf.Max(1, monthsPerYear);
        public int DaysPerYear => DaysPerMonth * MonthsPerYear;

        public GameDate GetDate(int absoluteDay)
        {
            // Days below 1 become day 1. With the defaults of 28 days and 4 months, day 150 traces
            // as follows: zeroBased is 149, year is 149/112+1=2, dayOfYear is 37, month is
            // 37/28+1=2, dayOfMonth is 37%28+1=10, and the weekday is 149%7=2.
            int day = Mathf.Max(1, absoluteDay);
            int zeroBased = day - 1;
            int year = zeroBased / DaysPerYear + 1;
            int dayOfYear = zeroBased % DaysPerYear;
            int month = dayOfYear / DaysPerMonth + 1;
            int dayOfMonth = dayOfYear % DaysPerMonth + 1;
            int weekday = zeroBased % 7;
            return new GameDate(day, year, month, dayOfMonth, weekday);
        }

        public int GetAbsoluteDay(int year, int month, int dayOfMonth)
        {
            int safeYear = Mathf.Max(1, year);
            int safeMonth = Mathf.Clamp(month, 1, MonthsPerYear);
            int safeDay = Mathf.Clamp(dayOfMonth, 1, DaysPerMonth);
            // This is the inverse of GetDate. A month or day out of range is clamped, not rolled
            // over. For year 2, month 2, day 10: ((1*4)+1)*28+10 gives 150.
            return ((safeYear - 1) * MonthsPerYear + (safeMonth - 1)) * DaysPerMonth + safeDay;
        }

        public int GetMonthIndex(GameDate date)
        {
            // Gives a zero-based count of months since the start. Year 2, month 2 gives 4+1=5.
            return (date.Year - 1) * MonthsPerYear + date.Month - 1;
        }

        public int GetFirstDayOfMonth(int monthIndex)
        {
            // Month index 5 gives 5*28+1=141, and GetDate(141) returns year 2, month 2, day 1.
            // Negative indexes map to day 1.
            return Mathf.Max(0, monthIndex) * DaysPerMonth + 1;
        }

        public string GetMonthName(int month)
        {
            int index = month - 1;
            // A missing array, an index out of range or a blank name all fall back to a generated
            // label that uses the month number, raised to at least 1.
            if (monthNames != null && index >= 0 && index < monthNames.Length && !string.IsNullOrWhiteSpace(monthNames[index]))
                return monthNames[index];

            return $"第 {Mathf.Max(1, month)} 月";
        }

        public void Configure(int newDaysPerMonth, int newMonthsPerYear, string[] newMonthNames = null)
        {
            daysPerMonth = Mathf.Max(1, newDaysPerMonth);
            monthsPerYear = Mathf.Max(1, newMonthsPerYear);
            // Passing null keeps the current names. A shorter array leaves the later months to the
            // generated label.
            if (newMonthNames != null)
                monthNames = newMonthNames;
        }
    }
}
