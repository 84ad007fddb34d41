/*
 * Keeps the game clock and day count, and drives a light's color and intensity from them. Each
 * frame in play mode, Update advances the hour at a rate set by the current phase: that phase's
 * game hours divided by its real-time duration, times the speed multiplier. The duration comes
 * from the inspector day length or from campaign overrides. Advancing counts crossings of midnight
 * and dawn to raise events and bump the day index. Lighting is then re-evaluated, and change
 * events go out only when values have moved. Night bounds can also be overridden, and
 * weighted-hours helpers measure or invert progress that accrues at different rates by day and by
 * night.
 */
using System;
using Fenberio.Core;
using Fenberio.Inventory;
using Fenberio.UI;
using UnityEngine;
using UnityEngine.Serialization;

namespace Fenberio.Core
{
    // Single source of truth for daylight and game time.
    //
    // - Hours range 0..24 ("18.5" == 18:30).
    // - Drives the directional light's color + intensity over a full day.
    // - Auto-advances in real time, with separate day and night durations.
    [ExecuteAlways]
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Light))]
    [AddComponentMenu("Fenberio/Time/Time Controller")]
    public sealed class TimeController : MonoBehaviour
    {
        [Header("3D Daylight")]
        [FormerlySerializedAs("sunLight")]
        [Tooltip("Directional light controlled by this component. Defaults to the Light on this GameObject.")]
        [SerializeField] private Light daylight;

        [Tooltip("Light color over one game day. Gradient time 0-1 maps to 00:00-24:00.")]
        [FormerlySerializedAs("sunColorOverDay")]
        public Gradient colorOverDay = CreateDefaultColorGradient();

        [Tooltip("Light intensity over one game day. Curve time 0-1 maps to 00:00-24:00.")]
        [FormerlySerializedAs("sunIntensityOverDay")]
        public AnimationCurve intensityOverDay = CreateDefaultIntensityCurve();

        [Header("Time")]
        [Range(0f, 24f)]
        public float timeOfDay = 8f;

        [Tooltip("0 pauses time, 1 is normal speed, and 2 is double speed.")]
        [Range(0f, 8f)]
        public float timeSpeedMultiplier = 1f;

        [Tooltip("Real-time seconds required for one 24-hour game day at 1x speed.")]
        [Min(1f)]
        public float dayLengthSeconds = 120f;

        [Header("Night Phase")]
        [SerializeField, Range(0f, 24f), Tooltip("进入夜晚状态的游戏时间。当前值 18 表示 18:00 开始夜晚。")]
        private float nightStartHour = 18f;

        [SerializeField, Range(0f, 24f), Tooltip("退出夜晚并进入白天状态的游戏时间。当前值 6 表示 06:00 天亮。")]
        private float nightEndHour = 6f;

        [SerializeField, Tooltip("夜晚结束、进入白天时显示的屏幕提示。")]
        private EventAnnouncementSettings dawnAnnouncement = new("天亮了");

        [Header("Debug")]
        [SerializeField] private bool gmReadout = true;
        /// <summary>
        /// Used only for its Log calls on day, night, schedule and speed changes.
        /// </summary>
        [SerializeField] private FeatureDebugSettings debug = new();

        [Header("Events")]
        [Tooltip("Invoked when game time changes. The argument is the current hour in the 0-24 range.")]
        [SerializeField] private TimeHoursEvent timeChangedHours = new();

        /// <summary>
        /// Key for registering and unregistering the GM panel drawer; the readout uses a separate
        /// section name.
        /// </summary>
        private const string GmKey = "Day / Night";
        /// <summary>
        /// Speed restored when unpausing, so toggling pause returns to the previous speed rather
        /// than 1x.
        /// </summary>
        private float lastNonZeroSpeed = 1f;
        /// <summary>
        /// NaN start values make the first BroadcastChanges raise every event, because NaN never
        /// compares approximately equal, and the absolute-hours check tests for NaN explicitly.
        /// </summary>
        private float lastBroadcastTime = float.NaN;
        private float lastBroadcastSpeed = float.NaN;
        private double lastBroadcastAbsoluteHours = double.NaN;
        /// <summary>
        /// Last night state seen by BroadcastNightState; while hasNightState is false, the first
        /// check only records the state and raises no night event.
        /// </summary>
        private bool lastNightState;
        private bool hasNightState;
        /// <summary>
        /// When set, phase durations come from the two campaign fields instead of scaling
        /// dayLengthSeconds.
        /// </summary>
        private bool usesCampaignPhaseDurations;
        private float campaignDayDurationSeconds;
        private float campaignNightDurationSeconds;
        /// <summary>
        /// Extra real seconds added to the day phase only, in either duration mode.
        /// </summary>
        private float passiveDayDurationBonusSeconds;
        /// <summary>
        /// When set, the campaign dawn and dusk hours replace the inspector night bounds in every
        /// night calculation.
        /// </summary>
        private bool usesCampaignDayNightSchedule;
        private float campaignNightStartHour;
        private float campaignNightEndHour;

        public static TimeController Instance { get; private set; }

        public static event Action<float> OnTimeChanged;
        public static event Action<double> OnAbsoluteTimeChanged;
        public static event Action<float> OnSpeedChanged;
        public static event Action<int> OnDayStarted;
        public static event Action<int> OnDayEnded;
        public static event Action<int> OnNightStarted;
        public static event Action<int> OnNightEnded;
        public static event Action<int> OnMidnightPassed;
        public static event Action OnDayNightScheduleChanged;

        /// <summary>
        /// Counts from 1; it rises once per dawn crossing and is also set by SetDay, which floors
        /// it at 1.
        /// </summary>
        [Min(1f)]
        [SerializeField] private int dayIndex = 1;

        public int DayIndex => dayIndex;

        // Continuous game-time value. Day 1 starts at dawn, and each day adds 24 hours
        // (with dawn at 06:00, dawn on day 2 is 30:00).
        public double AbsoluteHours
        {
            // Finds the hours since dawn and adds them to dawn and the whole days before it. With
            // dawn at 6, day 2 at 03:00 gives 24 + 6 + 21 = 51, so hours after midnight still
            // count toward the previous dawn's day.
            get
            {
                double dawn = Mathf.Repeat(DayStartHour, 24f);
                double sinceDawn = Mathf.Repeat(timeOfDay - (float)dawn, 24f);
                return (Mathf.Max(1, dayIndex) - 1) * 24.0 + dawn + sinceDawn;
            }
        }

        public TimeHoursEvent TimeChangedHours => timeChangedHours;

        public Light Daylight
        {
            get
            {
                // Falls back to the Light on this GameObject, which RequireComponent ensures
                // exists, and caches it.
                if (daylight == null)
                {
                    daylight = GetComponent<Light>();
                }
                return daylight;
            }
        }

        /// <summary>
        /// Speeds at or below 0.0001 count as paused; Update and the speed-restore paths use the
        /// same threshold.
        /// </summary>
        public bool IsPaused => timeSpeedMultiplier <= 0.0001f;
        public bool IsNight => IsHourInNight(timeOfDay);
        /// <summary>
        /// Both bounds switch to the campaign schedule together, so every night test follows the
        /// override.
        /// </summary>
        public float NightStartHour => usesCampaignDayNightSchedule ? campaignNightStartHour : nightStartHour;
        public float NightEndHour => usesCampaignDayNightSchedule ? campaignNightEndHour : nightEndHour;
        /// <summary>
        /// Day begins when night ends, so the night end is also the boundary where the day index
        /// advances.
        /// </summary>
        public float DayStartHour => NightEndHour;

        /// <summary>
        /// Without overrides, the day share of dayLengthSeconds follows its game hours: 120 s with
        /// night 18:00-06:00 gives 60 s. The passive bonus is added after the 1-second floor.
        /// </summary>
        public float DayDurationSeconds =>
            (usesCampaignPhaseDurations
                ? Mathf.Max(1f, campaignDayDurationSeconds)
                : Mathf.Max(1f, dayLengthSeconds * GetDayGameHours() / 24f))
            + passiveDayDurationBonusSeconds;

        /// <summary>
        /// Night gets no bonus; both modes floor at 1 second.
        /// </summary>
        public float NightDurationSeconds => usesCampaignPhaseDurations
            ? Mathf.Max(1f, campaignNightDurationSeconds)
            : Mathf.Max(1f, dayLengthSeconds * GetNightGameHours() / 24f);

        public bool UsesCampaignPhaseDurations => usesCampaignPhaseDurations;
        public float PassiveDayDurationBonusSeconds => passiveDayDurationBonusSeconds;

        /// <summary>
        /// Game hours per real second at 1x for the current phase. A 12-hour day over 60 s runs at
        /// 0.2 hours per second, so a day bonus slows only the daytime clock.
        /// </summary>
        public float CurrentGameHoursPerRealSecond
        {
            get
            {
                float phaseHours = IsNight ? GetNightGameHours() : GetDayGameHours();
                float phaseSeconds = IsNight ? NightDurationSeconds : DayDurationSeconds;
                return phaseHours / Mathf.Max(0.0001f, phaseSeconds);
            }
        }

        /// <summary>
        /// Recreated on access if the serialized value is null.
        /// </summary>
        public EventAnnouncementSettings DawnAnnouncement => dawnAnnouncement ??= new("天亮了");

        public float NightProgress01
        {
            get
            {
                // Fraction of the night elapsed, 0 during the day: with night 18:00-06:00, 03:00
                // gives 9 / 12 = 0.75. Equal bounds count as a 24-hour night.
                if (!IsNight) return 0f;
                float start = Mathf.Repeat(NightStartHour, 24f);
                float end = Mathf.Repeat(NightEndHour, 24f);
                float duration = Mathf.Repeat(end - start, 24f);
                if (Mathf.Approximately(duration, 0f)) duration = 24f;
                return Mathf.Clamp01(Mathf.Repeat(timeOfDay - start, 24f) / duration);
            }
        }

        // Convenience accessor for external systems that care about "play" vs "paused".
        public bool autoAdvance
        {
            get => !IsPaused;
            set
            {
                // Turning this on while running leaves the speed untouched; turning it on while
                // paused restores the last nonzero speed, or 1x.
                if (value)
                {
                    if (IsPaused)
                    {
                        SetSpeed(lastNonZeroSpeed > 0.0001f ? lastNonZeroSpeed : 1f);
                    }
                }
                else
                {
                    SetSpeed(0f);
                }
            }
        }

        private void OnEnable()
        {
            // The most recently enabled controller becomes Instance.
            Instance = this;
            if (Application.isPlaying)
            {
                // In play mode, the day bonus is taken from the equipment of the inventory found
                // at enable time; in edit mode the existing bonus stays.
                CharacterInventory inventory = FindObjectOfType<CharacterInventory>();
                SetPassiveDayDurationBonus(AuxiliaryEquipmentEffects.Resolve(inventory).DayDurationBonusSeconds);
            }
            // Mirrors the multiplier into Unity's time scale, which happens only in play mode.
            ApplyUnityTimeScale(timeSpeedMultiplier);

            if (daylight == null) daylight = GetComponent<Light>();
            GMPanel.RegisterCustomDrawer("World", GmKey, DrawGmControls);
            // Records the current night state so that enabling into night raises no night-started
            // event.
            hasNightState = true;
            lastNightState = IsNight;

            ApplyLighting();
            // On first enable, the NaN trackers make this send the absolute hour, time and speed
            // to listeners.
            BroadcastChanges();
        }

        private void OnDisable()
        {
            // Clears Instance only if it still points here, so disabling an older controller does
            // not unset a newer one.
            if (Instance == this) Instance = null;
            GMPanel.UnregisterCustomDrawer(GmKey);
            // Removes the readout section written by WriteGmReadout.
            GMPanel.ClearSection("Day / Night (state)");
        }

        private void Update()
        {
            // Remembered every frame, so speed edits made directly in the inspector are also
            // restored after a pause.
            if (timeSpeedMultiplier > 0.0001f)
            {
                lastNonZeroSpeed = timeSpeedMultiplier;
            }

            // Advance the in-game clock in real time. Pausing or speed 0 stops it.
            if (Application.isPlaying
                && !Gameplay.GameplayProgressionGate.IsBlocked
                && !IsPaused && Time.timeScale > 0.0001f)
            {
                // Real unscaled seconds times the phase rate and the multiplier: at 1x, 0.2 hours
                // per second over a 0.016 s frame advances 0.0032 hours. The gameplay gate, a
                // pause or a zero Unity time scale each stop the clock.
                float advancedHours = CurrentGameHoursPerRealSecond * timeSpeedMultiplier * Time.unscaledDeltaTime;
                AdvanceClock(advancedHours);
            }

            // Runs every frame, in edit mode too through ExecuteAlways, so an hour edited in the
            // inspector updates the light and listeners immediately.
            ApplyLighting();
            BroadcastChanges();
            WriteGmReadout();
        }

        private void AdvanceClock(float advancedHours)
        {
            if (advancedHours <= 0f)
            {
                return;
            }

            // Crossings are counted from the old hour before it wraps, so a step longer than a day
            // still raises one event per boundary passed.
            int dayBoundaryCrossings = CountForwardBoundaryCrossings(timeOfDay, advancedHours, DayStartHour);
            int midnightCrossings = CountForwardBoundaryCrossings(timeOfDay, advancedHours, 0f);
            timeOfDay = Mathf.Repeat(timeOfDay + advancedHours, 24f);

            // Midnight events fire before dawn events and carry the day index as it was before
            // this step's increments.
            for (int i = 0; i < midnightCrossings; i++)
            {
                debug.Log(this, nameof(TimeController), $"Midnight passed on day {dayIndex}.");
                OnMidnightPassed?.Invoke(dayIndex);
            }

            // Each dawn crossing ends the current day and starts the next, keeping dayIndex in
            // step with AbsoluteHours.
            for (int i = 0; i < dayBoundaryCrossings; i++)
            {
                debug.Log(this, nameof(TimeController), $"Day {dayIndex} ended at dawn.");
                OnDayEnded?.Invoke(dayIndex);
                dayIndex++;
                debug.Log(this, nameof(TimeController), $"Day {dayIndex} started at dawn.");
                OnDayStarted?.Invoke(dayIndex);
            }
        }

        /// <summary>
        /// Counts how often the span from start to start + advanced reaches boundary + 24k. From
        /// 23, advancing 8 hours past a boundary of 6 floors 17/24 and 25/24 to 0 and 1, giving one
        /// crossing. Landing exactly on the boundary counts; starting on it does not.
        /// </summary>
        private static int CountForwardBoundaryCrossings(float startHour, float advancedHours, float boundaryHour)
        {
            if (advancedHours <= 0f)
            {
                return 0;
            }

            double start = Mathf.Repeat(startHour, 24f);
            double end = start + advancedHours;
            double boundary = Mathf.Repeat(boundaryHour, 24f);
            double startIndex = Math.Floor((start - boundary) / 24.0);
            double endIndex = Math.Floor((end - boundary) / 24.0);
            return Math.Max(0, (int)(endIndex - startIndex));
        }

        /// <summary>
        /// Jumps the hour without midnight or dawn events and without changing the day index; night
        /// start or end can still fire through BroadcastChanges.
        /// </summary>
        public void SetTime(float hours)
        {
            timeOfDay = Mathf.Repeat(hours, 24f);
            ApplyLighting();
            BroadcastChanges();
        }

        /// <summary>
        /// Returns false when the floored day equals the current one. With notify, listeners get
        /// day-ended for the old index and day-started for the new one, even when several days are
        /// skipped; the hour is unchanged.
        /// </summary>
        public bool SetDay(int absoluteDay, bool notify = true)
        {
            int normalized = Mathf.Max(1, absoluteDay);
            if (normalized == dayIndex)
            {
                return false;
            }

            int previousDay = dayIndex;
            if (notify)
            {
                OnDayEnded?.Invoke(previousDay);
            }

            dayIndex = normalized;

            if (notify)
            {
                OnDayStarted?.Invoke(dayIndex);
            }

            debug.Log(this, nameof(TimeController), $"Date changed from day {previousDay} to day {dayIndex}.");
            BroadcastChanges();
            return true;
        }

        /// <summary>
        /// Negative values become 0. An unchanged speed still reapplies the Unity time scale but
        /// broadcasts nothing.
        /// </summary>
        public void SetSpeed(float multiplier)
        {
            float normalized = Mathf.Max(0f, multiplier);
            if (Mathf.Approximately(normalized, timeSpeedMultiplier))
            {
                ApplyUnityTimeScale(normalized);
                return;
            }

            timeSpeedMultiplier = normalized;
            if (!IsPaused) lastNonZeroSpeed = normalized;
            ApplyUnityTimeScale(normalized);
            BroadcastChanges();
            debug.Log(this, nameof(TimeController), $"Time speed changed to {timeSpeedMultiplier:F2}x.");
        }

        public void ConfigurePhaseDurations(float daySeconds, float nightSeconds)
        {
            // Values below 1 second become 1. The early return keeps repeated calls with equal
            // values silent.
            float day = Mathf.Max(1f, daySeconds);
            float night = Mathf.Max(1f, nightSeconds);
            if (usesCampaignPhaseDurations
                && Mathf.Approximately(campaignDayDurationSeconds, day)
                && Mathf.Approximately(campaignNightDurationSeconds, night))
            {
                return;
            }

            campaignDayDurationSeconds = day;
            campaignNightDurationSeconds = night;
            // From here on, the phase duration properties use these values, and the passive bonus
            // still adds to the day.
            usesCampaignPhaseDurations = true;
            debug.Log(this, nameof(TimeController),
                $"Campaign time configured: day {campaignDayDurationSeconds:F1}s, " +
                $"night {campaignNightDurationSeconds:F1}s at 1x.");
        }

        /// <summary>
        /// Negative bonuses become 0. The bonus lengthens only the day phase in real time, not its
        /// game hours.
        /// </summary>
        public void SetPassiveDayDurationBonus(float seconds)
        {
            float normalized = Mathf.Max(0f, seconds);
            if (Mathf.Approximately(passiveDayDurationBonusSeconds, normalized))
            {
                return;
            }

            passiveDayDurationBonusSeconds = normalized;
            debug.Log(this, nameof(TimeController),
                $"Passive day duration bonus changed to +{passiveDayDurationBonusSeconds:F1}s.");
        }

        /// <summary>
        /// Returns to scaling dayLengthSeconds and raises no event or log.
        /// </summary>
        public void ClearPhaseDurationOverride()
        {
            usesCampaignPhaseDurations = false;
        }

        /// <summary>
        /// Dawn sets the night end and dusk the night start; both are wrapped into 0..24, so 30
        /// becomes 6.
        /// </summary>
        public void ConfigureDayNightSchedule(float dawnHour, float duskHour)
        {
            float dawn = Mathf.Repeat(dawnHour, 24f);
            float dusk = Mathf.Repeat(duskHour, 24f);
            if (usesCampaignDayNightSchedule
                && Mathf.Approximately(campaignNightEndHour, dawn)
                && Mathf.Approximately(campaignNightStartHour, dusk))
            {
                return;
            }

            campaignNightEndHour = dawn;
            campaignNightStartHour = dusk;
            usesCampaignDayNightSchedule = true;
            // Re-records the night state under the new bounds so the switch raises no
            // night-started or night-ended event; listeners get OnDayNightScheduleChanged instead.
            hasNightState = true;
            lastNightState = IsNight;
            OnDayNightScheduleChanged?.Invoke();
            debug.Log(this, nameof(TimeController),
                $"Campaign schedule configured: day {DayStartHour:00.##}:00 - " +
                $"{NightStartHour:00.##}:00, night until {NightEndHour:00.##}:00.");
        }

        public void ClearDayNightScheduleOverride()
        {
            if (!usesCampaignDayNightSchedule)
            {
                return;
            }

            usesCampaignDayNightSchedule = false;
            // Same re-recording as when configuring, this time under the inspector bounds.
            hasNightState = true;
            lastNightState = IsNight;
            OnDayNightScheduleChanged?.Invoke();
        }

        private static void ApplyUnityTimeScale(float speed)
        {
            if (!Application.isPlaying) return;
            // The Unity time scale mirrors the multiplier, so a speed of 0 also freezes scaled
            // gameplay time.
            Time.timeScale = speed;
        }

        public void TogglePause()
        {
            // Uses the same restore rule as autoAdvance.
            SetSpeed(IsPaused ? (lastNonZeroSpeed > 0.0001f ? lastNonZeroSpeed : 1f) : 0f);
        }

        private void ApplyLighting()
        {
            Light target = Daylight;
            if (target == null) return;

            // Maps the hour to 0..1, so 18:00 samples the gradient and the curve at 0.75.
            float day01 = Mathf.Repeat(timeOfDay, 24f) / 24f;

            // A missing gradient leaves the light color unchanged, while a missing curve sets the
            // intensity to 0.
            if (colorOverDay != null)
            {
                target.color = colorOverDay.Evaluate(day01);
            }

            // Allow zero intensity; the curve drives it directly.
            target.intensity = intensityOverDay != null
                ? Mathf.Max(0f, intensityOverDay.Evaluate(day01))
                : 0f;
        }

        /// <summary>
        /// Each event group is sent only when its value moved since the last send, so per-frame
        /// calls raise events only on change.
        /// </summary>
        private void BroadcastChanges()
        {
            // Epsilon only suppresses floating-point noise.
            double absoluteHours = AbsoluteHours;
            if (double.IsNaN(lastBroadcastAbsoluteHours) ||
                Math.Abs(absoluteHours - lastBroadcastAbsoluteHours) > 1e-6)
            {
                lastBroadcastAbsoluteHours = absoluteHours;
                OnAbsoluteTimeChanged?.Invoke(absoluteHours);
            }

            if (!Mathf.Approximately(timeOfDay, lastBroadcastTime))
            {
                lastBroadcastTime = timeOfDay;
                OnTimeChanged?.Invoke(timeOfDay);
                timeChangedHours?.Invoke(timeOfDay);
                // Night transitions are checked only when the hour moves. When the clock runs
                // across dawn, the day index has already advanced, so a night started on day 3
                // ends with index 4.
                BroadcastNightState();
            }

            if (!Mathf.Approximately(timeSpeedMultiplier, lastBroadcastSpeed))
            {
                lastBroadcastSpeed = timeSpeedMultiplier;
                OnSpeedChanged?.Invoke(timeSpeedMultiplier);
            }
        }

        /// <summary>
        /// Handles nights that wrap past midnight: with 18 to 6, hours 23 and 5 are night and 6 is
        /// day. With 1 to 5, the end hour is also excluded.
        /// </summary>
        public bool IsHourInNight(float hour)
        {
            float normalized = Mathf.Repeat(hour, 24f);
            float start = Mathf.Repeat(NightStartHour, 24f);
            float end = Mathf.Repeat(NightEndHour, 24f);

            // Equal boundaries mean a full 24-hour night.
            if (Mathf.Approximately(start, end)) return true;
            return start < end
                ? normalized >= start && normalized < end
                : normalized >= start || normalized < end;
        }

        /// <summary>
        /// Weighted hours between two absolute hours, taken as the difference of cumulative sums
        /// from hour 0. Reversed or empty ranges give 0, and negative weights count as 0.
        /// AbsoluteHours modulo 24 equals the clock hour, so the night overlaps line up.
        /// </summary>
        public double GetWeightedPhaseHours(
            double fromAbsoluteHour,
            double toAbsoluteHour,
            float dayWeight,
            float nightWeight)
        {
            if (toAbsoluteHour <= fromAbsoluteHour)
            {
                return 0d;
            }

            dayWeight = Mathf.Max(0f, dayWeight);
            nightWeight = Mathf.Max(0f, nightWeight);

            double end = GetWeightedCumulativeHours(toAbsoluteHour, dayWeight, nightWeight);
            double start = GetWeightedCumulativeHours(fromAbsoluteHour, dayWeight, nightWeight);
            return Math.Max(0d, end - start);
        }

        /// <summary>
        /// Inverts GetWeightedPhaseHours. With day weight 1, night weight 0, night 18:00-06:00 and
        /// a start of 0, requiring 6 weighted hours returns about 12, since 00:00-06:00 adds
        /// nothing. A requirement near 0 gives 0, and a day worth nothing gives positive infinity.
        /// </summary>
        public double GetGameHoursUntilWeightedProgress(
            double fromAbsoluteHour,
            double requiredWeightedHours,
            float dayWeight,
            float nightWeight)
        {
            if (requiredWeightedHours <= 0.000001d)
            {
                return 0d;
            }

            dayWeight = Mathf.Max(0f, dayWeight);
            nightWeight = Mathf.Max(0f, nightWeight);

            double oneFullDay = GetWeightedPhaseHours(0d, 24d, dayWeight, nightWeight);
            if (oneFullDay <= 0.000001d)
            {
                return double.PositiveInfinity;
            }

            // Starts one day past the average-rate estimate and doubles until enough progress
            // fits, so the bisection below brackets the answer.
            double high = Math.Max(24d, requiredWeightedHours * 24d / oneFullDay + 24d);
            while (GetWeightedPhaseHours(fromAbsoluteHour, fromAbsoluteHour + high, dayWeight, nightWeight)
                < requiredWeightedHours)
            {
                high *= 2d;
            }

            double low = 0d;
            // Forty halvings shrink the bracket by about a factor of 10^12. Returning high gives
            // the smallest span found that still meets the requirement.
            for (int i = 0; i < 40; i++)
            {
                double mid = (low + high) * 0.5d;
                double progress = GetWeightedPhaseHours(
                    fromAbsoluteHour,
                    fromAbsoluteHour + mid,
                    dayWeight,
                    nightWeight);
                if (progress >= requiredWeightedHours)
                {
                    high = mid;
                }
                else
                {
                    low = mid;
                }
            }

            return high;
        }

        /// <summary>
        /// Whole days count at the per-day weighted total, and the partial day is split into night
        /// and day parts. With night 18-06, day weight 1 and night weight 0.5, hour 30 gives 18 for
        /// day 1 plus 6 night hours at 0.5, for 21.
        /// </summary>
        private double GetWeightedCumulativeHours(double absoluteHour, float dayWeight, float nightWeight)
        {
            double fullDays = Math.Floor(absoluteHour / 24.0);
            double hourOfDay = absoluteHour - fullDays * 24.0;
            double nightGameHours = GetNightGameHours();
            double weightedDay = (24.0 - nightGameHours) * dayWeight + nightGameHours * nightWeight;
            double nightOverlap = GetNightOverlapUntil(hourOfDay);
            double dayOverlap = hourOfDay - nightOverlap;
            return fullDays * weightedDay + dayOverlap * dayWeight + nightOverlap * nightWeight;
        }

        /// <summary>
        /// Night hours between 00:00 and the given hour. A wrapping night adds the early-morning
        /// part and the evening part: with 18 to 6, hour 20 gives 6 + 2 = 8. Equal bounds make
        /// every hour night.
        /// </summary>
        private double GetNightOverlapUntil(double hourOfDay)
        {
            double clampedHour = Math.Max(0d, Math.Min(24d, hourOfDay));
            double start = Mathf.Repeat(NightStartHour, 24f);
            double end = Mathf.Repeat(NightEndHour, 24f);
            if (Math.Abs(start - end) <= 0.000001d)
            {
                return clampedHour;
            }

            if (start < end)
            {
                return Math.Max(0d, Math.Min(clampedHour, end) - start);
            }

            return Math.Min(clampedHour, end) + Math.Max(0d, clampedHour - start);
        }

        /// <summary>
        /// Equal bounds mean 24 night hours, matching IsHourInNight; GetDayGameHours floors the
        /// remainder at 0.0001 so day hours stay positive.
        /// </summary>
        private float GetNightGameHours()
        {
            float start = Mathf.Repeat(NightStartHour, 24f);
            float end = Mathf.Repeat(NightEndHour, 24f);
            if (Mathf.Approximately(start, end)) return 24f;
            return Mathf.Repeat(end - start, 24f);
        }

        private float GetDayGameHours()
        {
            return Mathf.Max(0.0001f, 24f - GetNightGameHours());
        }

        private void BroadcastNightState()
        {
            // Raises night-started or night-ended with the current day index, but only when the
            // state differs from the recorded one.
            bool isNight = IsNight;
            if (!hasNightState)
            {
                hasNightState = true;
                lastNightState = isNight;
                return;
            }

            if (isNight == lastNightState) return;

            lastNightState = isNight;
            if (isNight)
            {
                debug.Log(this, nameof(TimeController), $"Night {dayIndex} started at {timeOfDay:F2}.");
                OnNightStarted?.Invoke(dayIndex);
            }
            else
            {
                debug.Log(this, nameof(TimeController), $"Night {dayIndex} ended at {timeOfDay:F2}.");
                OnNightEnded?.Invoke(dayIndex);
            }
        }

        private void WriteGmReadout()
        {
            // Writes only while the panel is open; turning the readout flag off clears the section
            // every frame.
            if (!gmReadout || !GMPanel.IsOpen)
            {
                if (!gmReadout) GMPanel.ClearSection("Day / Night (state)");
                return;
            }

            int h = Mathf.FloorToInt(timeOfDay);
            // Minutes are floored, so 18.5 shows 18:30 and 18.999 shows 18:59.
            int m = Mathf.FloorToInt((timeOfDay - h) * 60f);
            Color lit = Daylight != null ? Daylight.color : Color.black;
            float intensity = Daylight != null ? Daylight.intensity : 0f;
            string speedLabel = IsPaused ? "PAUSED" : $"{timeSpeedMultiplier:F1}x";

            GMPanel.SetSection("Day / Night (state)",
                $"time   : {h:00}:{m:00}  ({timeOfDay:F2} h)\n" +
                $"speed  : {speedLabel}  (day {DayDurationSeconds:F0}s / night {NightDurationSeconds:F0}s @ 1x)\n" +
                $"color  : RGBA({lit.r:F2}, {lit.g:F2}, {lit.b:F2}, {lit.a:F2})\n" +
                $"inten  : {intensity:F2}");
        }

        private void DrawGmControls()
        {
            // Every control goes through the public setters, so events, logs and the time scale
            // stay consistent with gameplay changes.
            int hours = Mathf.FloorToInt(timeOfDay);
            int minutes = Mathf.FloorToInt((timeOfDay - hours) * 60f);
            string speedLabel = IsPaused ? "PAUSED" : $"{timeSpeedMultiplier:F1}x";

            UnityEngine.GUILayout.Label($"Time: {hours:00}:{minutes:00} ({timeOfDay:F2} h)  Speed: {speedLabel}");

            UnityEngine.GUILayout.BeginHorizontal();
            UnityEngine.GUILayout.Label($"Day: {dayIndex}", UnityEngine.GUILayout.Width(90));
            // Day minus is disabled on day 1; SetDay would floor it anyway.
            UnityEngine.GUI.enabled = dayIndex > 1;
            if (UnityEngine.GUILayout.Button("- Day")) SetDay(dayIndex - 1, true);
            UnityEngine.GUI.enabled = true;
            if (UnityEngine.GUILayout.Button("+ Day")) SetDay(dayIndex + 1, true);
            UnityEngine.GUILayout.EndHorizontal();

            float next = UnityEngine.GUILayout.HorizontalSlider(timeOfDay, 0f, 24f);
            // Only a slider move calls SetTime, which raises no midnight or dawn events.
            if (!Mathf.Approximately(next, timeOfDay)) SetTime(next);

            UnityEngine.GUILayout.BeginHorizontal();
            DrawSpeedButton("Pause", 0f);
            DrawSpeedButton("1x", 1f);
            DrawSpeedButton("2x", 2f);
            UnityEngine.GUILayout.EndHorizontal();

            UnityEngine.GUILayout.BeginHorizontal();
            UnityEngine.GUILayout.Label("Day / Night seconds", UnityEngine.GUILayout.Width(118));
            string dayShown = DayDurationSeconds.ToString("F0");
            string nightShown = NightDurationSeconds.ToString("F0");
            string dayInput = UnityEngine.GUILayout.TextField(dayShown, UnityEngine.GUILayout.Width(48));
            string nightInput = UnityEngine.GUILayout.TextField(nightShown, UnityEngine.GUILayout.Width(48));
            // The fields show the current durations every pass; only an edit applies, as soon as it
            // parses, and unparsable text changes nothing.
            if ((dayInput != dayShown || nightInput != nightShown)
                && float.TryParse(dayInput, out float dayValue) && float.TryParse(nightInput, out float nightValue))
            {
                // The shown day duration already includes the passive bonus.
                ConfigurePhaseDurations(dayValue - passiveDayDurationBonusSeconds, nightValue);
            }
            UnityEngine.GUILayout.EndHorizontal();

            UnityEngine.GUILayout.BeginHorizontal();
            if (UnityEngine.GUILayout.Button("00:00")) SetTime(0f);
            if (UnityEngine.GUILayout.Button("06:00")) SetTime(6f);
            if (UnityEngine.GUILayout.Button("12:00")) SetTime(12f);
            if (UnityEngine.GUILayout.Button("18:00")) SetTime(18f);
            UnityEngine.GUILayout.EndHorizontal();
        }

        private void DrawSpeedButton(string label, float speed)
        {
            // Tints the button that matches the current speed, then restores the previous GUI
            // color so later controls are unaffected.
            bool selected = Mathf.Approximately(timeSpeedMultiplier, speed);
            UnityEngine.Color previous = UnityEngine.GUI.color;
            if (selected) UnityEngine.GUI.color = new UnityEngine.Color(1f, 0.85f, 0.3f);
            if (UnityEngine.GUILayout.Button(label, UnityEngine.GUILayout.Height(24f)))
            {
                SetSpeed(speed);
            }
            UnityEngine.GUI.color = previous;
        }

        // Defaults map gradient/curve x = normalized time of day. 0.25 is dawn start, 0.5 is noon,
        // and 0.75 is dusk.
        private static Gradient CreateDefaultColorGradient()
        {
            var g = new Gradient();
            // Starts and ends on the same color, so 24:00 blends into 00:00 without a jump; alpha
            // stays 1 throughout.
            g.SetKeys(
                new[]
                {
                    new GradientColorKey(new Color(0.05f, 0.08f, 0.20f), 0.00f),
                    new GradientColorKey(new Color(0.3f,  0.25f, 0.45f), 0.20f),
                    new GradientColorKey(new Color(1.0f,  0.65f, 0.40f), 0.27f),
                    new GradientColorKey(new Color(1.0f,  0.96f, 0.88f), 0.50f),
                    new GradientColorKey(new Color(1.0f,  0.55f, 0.30f), 0.77f),
                    new GradientColorKey(new Color(0.2f,  0.15f, 0.35f), 0.85f),
                    new GradientColorKey(new Color(0.05f, 0.08f, 0.20f), 1.00f),
                },
                new[]
                {
                    new GradientAlphaKey(1f, 0f),
                    new GradientAlphaKey(1f, 1f),
                });
            return g;
        }

        private static AnimationCurve CreateDefaultIntensityCurve()
        {
            // Intensity is 0 until 0.20 (04:48) and after 0.80 (19:12), and peaks at 1 at noon.
            var curve = new AnimationCurve(
                new Keyframe(0.00f, 0.0f),
                new Keyframe(0.20f, 0.0f),
                new Keyframe(0.25f, 0.2f),
                new Keyframe(0.30f, 0.7f),
                new Keyframe(0.50f, 1.0f),
                new Keyframe(0.75f, 0.7f),
                new Keyframe(0.80f, 0.0f),
                new Keyframe(1.00f, 0.0f));
            // Smooths the tangents at every key so intensity changes gradually between keys.
            for (int i = 0; i < curve.length; i++)
            {
                curve.SmoothTangents(i, 0f);
            }
            return curve;
        }
    }
}
