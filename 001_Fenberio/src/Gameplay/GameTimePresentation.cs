/*
 * Turns a stream of absolute in-game hours into whole interval ticks. GameTimeIntervalClock
 * remembers the hour of the next tick and the last hour it saw. ConsumeElapsed returns how many
 * ticks have passed since the previous call, and GetRemainingHours reports the time to the next
 * tick without changing state. GameTimeCountdownInfo is a read-only carrier that pairs a label
 * with remaining hours and an optional status.
 */
using System;

namespace Fenberio.Gameplay
{
    [Serializable]
    public struct GameTimeIntervalClock
    {
        private const double Epsilon = 0.000001d;

        private bool initialized;
        private double nextTickHour;
        private double lastObservedHour;

        public bool IsInitialized => initialized;
        public double NextTickHour => nextTickHour;

        public void Reset(double currentAbsoluteHour, double intervalHours)
        {
            // Intervals are floored at Epsilon, so zero or negative input can't stall the schedule
            // or divide by zero.
            double interval = Math.Max(Epsilon, intervalHours);
            initialized = true;
            lastObservedHour = currentAbsoluteHour;
            nextTickHour = currentAbsoluteHour + interval;
        }

        public int ConsumeElapsed(double currentAbsoluteHour, double intervalHours)
        {
            double interval = Math.Max(Epsilon, intervalHours);
            if (!initialized)
            {
                Reset(currentAbsoluteHour, interval);
                return 0;
            }

            // If the clock went backwards, the schedule restarts from the new hour and no ticks
            // are counted.
            if (currentAbsoluteHour + Epsilon < lastObservedHour)
            {
                Reset(currentAbsoluteHour, interval);
                return 0;
            }

            lastObservedHour = currentAbsoluteHour;
            if (currentAbsoluteHour + Epsilon < nextTickHour) return 0;

            double elapsed = Math.Max(0d, currentAbsoluteHour - nextTickHour);
            // Counts the due tick plus every whole interval after it. With next at 10, interval 2
            // and current 15: elapsed is 5, count is 1+2=3, and next becomes 16.
            long count = 1L + (long)Math.Floor(elapsed / interval);
            nextTickHour += count * interval;
            return count <= int.MaxValue ? (int)count : int.MaxValue;
        }

        public double GetRemainingHours(double currentAbsoluteHour, double intervalHours)
        {
            double interval = Math.Max(Epsilon, intervalHours);
            if (!initialized) return interval;
            return currentAbsoluteHour + Epsilon < lastObservedHour
                ? interval
                : Math.Max(0d, nextTickHour - currentAbsoluteHour);
        }
    }

    public readonly struct GameTimeCountdownInfo
    {
        public GameTimeCountdownInfo(string label, double remainingHours, string status = null)
        {
            Label = label;
            RemainingHours = remainingHours;
            Status = status;
        }

        public string Label { get; }
        public double RemainingHours { get; }
        public string Status { get; }
        /// <summary>
        /// A negative remaining value means there is no countdown to show.
        /// </summary>
        public bool HasCountdown => RemainingHours >= 0d;
    }
}
