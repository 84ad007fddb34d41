/*
 * Describes when a scheduled world event is active in absolute game days, and provides a
 * serializable UnityEvent type that carries an event definition. Schedule values are clamped in
 * the constructor and again in the getters, so first day and duration are at least 1 and repeat
 * interval and last day at least 0, where 0 means no repeat or no end.
 */
using System;
using UnityEngine;
using UnityEngine.Events;

namespace Fenberio.Events
{
    /// <summary>
    /// 日历中的一条世界事件记录。repeat 为 0 时只触发一次。
    /// </summary>
    [Serializable]
    public sealed class WorldEventScheduleEntry
    {
        [SerializeField]
        private WorldEventDefinition definition;

        [SerializeField]
        [Min(1)]
        private int firstDay = 1;

        [SerializeField]
        [Min(1)]
        private int durationDays = 1;

        [SerializeField]
        [Min(0)]
        private int repeatEveryDays;

        [SerializeField]
        [Min(0)]
        private int lastDay;

        public WorldEventDefinition Definition => definition;
        public int FirstDay => Mathf.Max(1, firstDay);
        public int DurationDays => Mathf.Max(1, durationDays);
        public int RepeatEveryDays => Mathf.Max(0, repeatEveryDays);
        public int LastDay => Mathf.Max(0, lastDay);

        public WorldEventScheduleEntry()
        {
        }

        public WorldEventScheduleEntry(
            WorldEventDefinition eventDefinition,
            int eventFirstDay,
            int eventDurationDays = 1,
            int eventRepeatEveryDays = 0,
            int eventLastDay = 0)
        {
            definition = eventDefinition;
            firstDay = Mathf.Max(1, eventFirstDay);
            durationDays = Mathf.Max(1, eventDurationDays);
            repeatEveryDays = Mathf.Max(0, eventRepeatEveryDays);
            lastDay = Mathf.Max(0, eventLastDay);
        }

        /// <summary>
        /// 判断事件是否会在指定绝对游戏日开始。持续多日的事件不会重复开始。
        /// </summary>
        public bool OccursOn(int absoluteDay)
            => OccursOn(absoluteDay, false);

        /// <summary>
        /// 判断事件是否会在指定绝对游戏日开始。continuePastLastDay 只用于五日范围推演。
        /// </summary>
        public bool OccursOn(int absoluteDay, bool continuePastLastDay)
        {
            if (definition == null || absoluteDay < FirstDay)
            {
                return false;
            }

            // A LastDay of 0 means no end; continuePastLastDay ignores LastDay entirely.
            if (!continuePastLastDay && LastDay > 0 && absoluteDay > LastDay)
            {
                return false;
            }

            // Returns true on every day of an active window, not only its first day: FirstDay 3,
            // DurationDays 2 and RepeatEveryDays 7 give offsets 0, 1, 7, 8, so days 3, 4, 10 and
            // 11 match while day 5 does not.
            int dayOffset = absoluteDay - FirstDay;
            if (RepeatEveryDays <= 0)
            {
                // Without repeat, only the first DurationDays days from FirstDay match.
                return dayOffset < DurationDays;
            }

            // When DurationDays is at least RepeatEveryDays, every remainder is below the
            // duration, so every day from FirstDay on matches.
            return dayOffset % RepeatEveryDays < DurationDays;
        }
    }

    /// <summary>
    /// A non-generic subclass lets Unity serialize this event and show it in the inspector.
    /// </summary>
    [Serializable]
    public sealed class WorldEventDefinitionUnityEvent : UnityEvent<WorldEventDefinition>
    {
    }
}
