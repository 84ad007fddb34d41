/*
 * Decides which world events are active on each calendar day and keeps the active set in step with
 * the day that TimeController reports. For a given day, GetEventsForDay gathers the scheduled
 * non-persistent entries whose replayed refresh history says they fire that day. It then lets the
 * player's auxiliary equipment suppress drought or add rain, appends an elite or boss wave marker
 * taken from the campaign, and, when enabled, fills an empty day from a fallback pool. Every roll
 * is a hash of day, seed and salt, so for a given schedule and equipment any day gives the same
 * answer, however often or in whatever order it is queried. RefreshActiveEvents adds catalog
 * persistent events, diffs the result against the previous set and raises end and start
 * notifications; a GM panel drawer renders a month grid from the same queries.
 */
using System;
using System.Collections.Generic;
using Fenberio.Combat;
using Fenberio.Gameplay;
using Fenberio.Inventory;
using UnityEngine;

namespace Fenberio.Events
{
    /// <summary>世界事件调度权威系统。日期计算委托给 GameCalendarSettings，避免事件系统复制月份/年份算法。</summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Events/World Event System")]
    public sealed class WorldEventSystem : MonoBehaviour
    {
        /// <summary>
        /// Key under which the calendar drawer is registered on, and removed from, the GM panel.
        /// </summary>
        private const string GmKey = "日历 / 事件";
        /// <summary>
        /// Catalog ids looked up when a campaign encounter day contains an elite or boss enemy; see
        /// TryGetEncounterCalendarEventId.
        /// </summary>
        private const string EliteWaveEventId = "elite_wave";
        private const string BossWaveEventId = "boss_wave";

        /// <summary>
        /// Set only by the first enabled component; a second instance disables itself in OnEnable,
        /// and OnDisable clears this only when the instance being disabled is the one stored here.
        /// </summary>
        public static WorldEventSystem Instance { get; private set; }
        /// <summary>
        /// Raised together with the serialized UnityEvents, from RefreshActiveEvents when notify is
        /// true and from TriggerEvent and EndEvent.
        /// </summary>
        public static event Action<WorldEventDefinition, GameDate> EventStarted;
        public static event Action<WorldEventDefinition, GameDate> EventEnded;
        /// <summary>
        /// Raised after ReplaceSchedule or ConfigureDailyEventGuarantee, which refresh the active
        /// set without sending per-event notifications.
        /// </summary>
        public static event Action ScheduleChanged;

        [Header("Calendar")]
        [SerializeField] private GameCalendarSettings calendar = new GameCalendarSettings();

        [Header("Schedule")]
        [SerializeField] private List<WorldEventScheduleEntry> schedule = new List<WorldEventScheduleEntry>();
        /// <summary>
        /// Seed for every refresh roll. Changing it reshuffles the entire calendar, past days
        /// included, because each query replays history from the first eligible day.
        /// </summary>
        [SerializeField] private int eventRefreshRollSeed = 81173;

        [Header("Daily Guarantee")]
        [SerializeField] private bool guaranteeAtLeastOneEventPerDay = true;
        [SerializeField] private List<WorldEventDefinition> dailyGuaranteePool = new List<WorldEventDefinition>();
        /// <summary>
        /// Separate seeds keep the fallback pick and the equipment weather rolls independent of the
        /// refresh rolls for the same day.
        /// </summary>
        [SerializeField] private int dailyGuaranteeRollSeed = 104729;
        [SerializeField] private int weatherRollSeed = 1979;

        [Header("Weather Equipment")]
        [SerializeField] private CharacterInventory playerInventory;
        /// <summary>
        /// When unassigned, ResolveWeatherDefinitions fills these from schedule entries whose
        /// EventId matches "rain" or "drought", ignoring case.
        /// </summary>
        [SerializeField] private WorldEventDefinition rainEvent;
        [SerializeField] private WorldEventDefinition droughtEvent;

        [Header("Events")]
        [SerializeField] private WorldEventDefinitionUnityEvent eventStarted = new WorldEventDefinitionUnityEvent();
        [SerializeField] private WorldEventDefinitionUnityEvent eventEnded = new WorldEventDefinitionUnityEvent();

        /// <summary>
        /// Events currently considered running; replaced wholesale on each refresh, so additions
        /// made by TriggerEvent last only until the next refresh.
        /// </summary>
        private readonly List<WorldEventDefinition> activeEvents = new List<WorldEventDefinition>();
        /// <summary>
        /// Scratch buffers reused on every call to avoid allocating: nextEvents for refreshes,
        /// gmEvents for the GM grid, dailyGuaranteeCandidates for the fallback pick.
        /// </summary>
        private readonly List<WorldEventDefinition> nextEvents = new List<WorldEventDefinition>();
        private readonly List<WorldEventDefinition> gmEvents = new List<WorldEventDefinition>();
        private readonly List<WorldEventDefinition> dailyGuaranteeCandidates = new List<WorldEventDefinition>();
        private int currentDay = 1;
        /// <summary>
        /// -1 means unset. DrawGmCalendar sets these to today's month and the current day on first
        /// draw.
        /// </summary>
        private int gmMonthIndex = -1;
        private int gmSelectedDay = -1;
        private GUIStyle calendarCellStyle;
        /// <summary>
        /// Cached results of catalog lookups for the wave events; lookups that fail are not cached
        /// and are retried on each call.
        /// </summary>
        private WorldEventDefinition eliteWaveEventDefinition;
        private WorldEventDefinition bossWaveEventDefinition;

        public GameCalendarSettings Calendar => calendar;
        public IReadOnlyList<WorldEventScheduleEntry> Schedule => schedule;
        public IReadOnlyList<WorldEventDefinition> ActiveEvents => activeEvents;
        public int CurrentDay => currentDay;
        /// <summary>
        /// Computed from currentDay on every read, so it follows SynchronizeDay immediately.
        /// </summary>
        public GameDate CurrentDate => calendar.GetDate(currentDay);
        public WorldEventDefinitionUnityEvent EventStartedUnity => eventStarted;
        public WorldEventDefinitionUnityEvent EventEndedUnity => eventEnded;
        /// <summary>当前是否保证每个日历日期至少有一个事件。</summary>
        public bool GuaranteesDailyEvent => guaranteeAtLeastOneEventPerDay;

        /// <summary>
        /// Column headers for the GM grid, one per column, in the order that DayOfWeek selects
        /// columns.
        /// </summary>
        private static readonly string[] WeekdayNames = { "周一", "周二", "周三", "周四", "周五", "周六", "周日" };

        private void OnEnable()
        {
            // A duplicate turns itself off before subscribing to anything. Its later OnDisable
            // still removes HandleDayStarted, which does nothing for a delegate that was never
            // added.
            if (Instance != null && Instance != this)
            {
                enabled = false;
                return;
            }

            Instance = this;
            TimeController.OnDayStarted += HandleDayStarted;
            GMPanel.RegisterCustomDrawer("World", GmKey, DrawGmCalendar);
            // The active lists are cleared here without EndEvent notifications; Start then
            // resynchronizes with notify on, so everything active on that day raises EventStarted.
            currentDay = TimeController.Instance != null ? TimeController.Instance.DayIndex : 1;
            activeEvents.Clear();
            nextEvents.Clear();
        }

        private void Start()
        {
            // Start runs after every OnEnable in the scene, so TimeController.Instance is read
            // again here in case it was not yet set during OnEnable.
            int day = TimeController.Instance != null ? TimeController.Instance.DayIndex : currentDay;
            SynchronizeDay(day, true);
        }

        private void OnDisable()
        {
            // Runs before the instance check so that a duplicate also detaches cleanly.
            TimeController.OnDayStarted -= HandleDayStarted;
            if (Instance != this)
            {
                return;
            }

            GMPanel.UnregisterCustomDrawer(GmKey);
            Instance = null;
        }

        /// <summary>返回指定日期的所有激活事件（不含持久事件）。</summary>
        public int GetEventsForDay(int absoluteDay, List<WorldEventDefinition> results)
        {
            // Endless runs keep the last schedule entry going past its last day; otherwise entries
            // stop where they end.
            bool continuePastLastDay = RunDirector.Instance != null && RunDirector.Instance.IsEndless;
            return GetEventsForDay(absoluteDay, results, continuePastLastDay);
        }

        /// <summary>返回指定日期激活状态。无尽模式可显式把最后一个条目延续到当前日期。</summary>
        public int GetEventsForDay(int absoluteDay, List<WorldEventDefinition> results, bool continuePastLastDay)
        {
            if (results == null)
            {
                throw new ArgumentNullException(nameof(results));
            }

            results.Clear();
            // Day numbers are 1-based; zero and negative requests are treated as day 1.
            int day = Mathf.Max(1, absoluteDay);
            for (int i = 0; i < schedule.Count; i++)
            {
                WorldEventScheduleEntry entry = schedule[i];
                if (entry == null || !entry.OccursOn(day, continuePastLastDay))
                {
                    continue;
                }

                WorldEventDefinition definition = entry.Definition;
                // A definition reached through several schedule entries is added only once.
                // ShouldRefreshDefinitionOnDay runs last because it replays history from the first
                // eligible day, which makes it the most expensive check.
                if (definition != null && !definition.IsPersistentEvent && definition.CanAppearOnDay(day)
                    && CanScheduleEvent(definition, day)
                    && !results.Contains(definition)
                    && ShouldRefreshDefinitionOnDay(definition, day, continuePastLastDay))
                {
                    TryAddEvent(results, definition);
                }
            }

            // The order matters: equipment adjusts drought and rain first, then the wave marker is
            // added, and only then does the fallback check whether the day is still empty. The
            // returned flag means drought was removed by equipment, so the fallback must not bring
            // it back.
            bool confirmedDrought = ApplyWeatherEquipment(day, results, continuePastLastDay);
            AppendEncounterWaveEvent(day, results);
            EnsureDailyEvent(day, results, confirmedDrought ? droughtEvent : null);
            // 兜底事件可能选中旱情，因此此处需要用同一个确定性随机值重新评估一次干旱冲突。
            if (!confirmedDrought && results.Contains(droughtEvent))
            {
                // The weather roll is the same for the same day, so this call either suppresses
                // the fallback's drought or leaves it. If it is suppressed, the list may be empty
                // again and the fallback retries with drought excluded.
                confirmedDrought = ApplyWeatherEquipment(day, results, continuePastLastDay);
                EnsureDailyEvent(day, results, confirmedDrought ? droughtEvent : null);
            }

            return results.Count;
        }


        /// <summary>
        /// The wave marker skips the schedule and refresh rules and checks only CanAppearOnDay,
        /// duplicates, and mutual exclusion inside TryAddEvent.
        /// </summary>
        private void AppendEncounterWaveEvent(int absoluteDay, List<WorldEventDefinition> results)
        {
            if (!TryGetEncounterCalendarEventId(RunDirector.Instance != null ? RunDirector.Instance.Campaign : null, absoluteDay, out string eventId))
            {
                return;
            }

            WorldEventDefinition definition = ResolveEncounterWaveEventDefinition(eventId);
            if (definition != null && definition.CanAppearOnDay(absoluteDay) && !results.Contains(definition))
            {
                TryAddEvent(results, definition);
            }
        }

        private WorldEventDefinition ResolveEncounterWaveEventDefinition(string eventId)
        {
            // Returns the cached definition when there is one; otherwise it falls through to the
            // catalog lookup.
            if (eventId == EliteWaveEventId && eliteWaveEventDefinition != null) return eliteWaveEventDefinition;
            if (eventId == BossWaveEventId && bossWaveEventDefinition != null) return bossWaveEventDefinition;

            WorldEventCatalog catalog = WorldEventCatalog.LoadDefault();
            if (catalog == null || !catalog.TryFind(eventId, out WorldEventDefinition definition))
            {
                return null;
            }

            if (eventId == EliteWaveEventId) eliteWaveEventDefinition = definition;
            else if (eventId == BossWaveEventId) bossWaveEventDefinition = definition;
            return definition;
        }

        public static bool TryGetEncounterCalendarEventId(CampaignDefinition campaign, int absoluteDay, out string eventId)
        {
            // eventId is always assigned, and it is empty whenever the method returns false.
            eventId = string.Empty;
            if (campaign == null)
            {
                return false;
            }

            int day = Mathf.Max(1, absoluteDay);
            CampaignDayDefinition encounter = campaign.GetEncounterDay(day);
            // Rejects days with no encounter, encounters dated after the queried day, and
            // encounters without a wave.
            if (encounter == null || encounter.Day > day || encounter.Wave == null)
            {
                return false;
            }

            EnemyRank highestRank = EnemyRank.Normal;
            IReadOnlyList<EnemySpawnGroup> groups = encounter.Wave.Groups;
            for (int i = 0; i < groups.Count; i++)
            {
                EnemyDefinition enemy = groups[i]?.Enemy;
                if (enemy == null)
                {
                    continue;
                }

                // Any boss wins at once, even if elites come earlier in the list. Elites are only
                // remembered, so a wave with a boss anywhere reports boss_wave, one with elites
                // but no boss reports elite_wave, and a wave of normal enemies reports nothing.
                if (enemy.Rank == EnemyRank.Boss)
                {
                    eventId = BossWaveEventId;
                    return true;
                }

                if (enemy.Rank == EnemyRank.Elite)
                {
                    highestRank = EnemyRank.Elite;
                }
            }

            if (highestRank != EnemyRank.Elite)
            {
                return false;
            }

            eventId = EliteWaveEventId;
            return true;
        }

        private bool ApplyWeatherEquipment(int absoluteDay, List<WorldEventDefinition> results, bool continuePastLastDay)
        {
            AuxiliaryEquipmentModifiers modifiers = AuxiliaryEquipmentEffects.Resolve(ResolvePlayerInventory());
            // With no rain bonus and no drought reduction, the weather lists are left alone and
            // nothing is resolved.
            if (modifiers.RainChanceBonus <= 0f && modifiers.DroughtChanceReduction <= 0f)
            {
                return false;
            }

            ResolveWeatherDefinitions();
            bool droughtWouldRefreshOnItsOwn = ShouldRefreshDefinitionOnDay(
                droughtEvent,
                absoluteDay,
                continuePastLastDay,
                out bool droughtRefreshGuaranteed);
            // A drought that refreshes only because its guaranteed-refresh count was reached
            // cannot be suppressed. A drought that refreshed on an ordinary roll can be.
            bool droughtIsGuaranteed = droughtWouldRefreshOnItsOwn && droughtRefreshGuaranteed;
            bool confirmedDrought = false;

            if (ShouldSuppressDrought(
                    results.Contains(droughtEvent),
                    modifiers.DroughtChanceReduction,
                    DeterministicWeatherRoll(absoluteDay, weatherRollSeed, "drought-reduction"),
                    droughtIsGuaranteed))
            {
                // confirmedDrought reports that equipment removed drought, not that drought is
                // happening.
                results.Remove(droughtEvent);
                confirmedDrought = true;
            }

            if (ShouldAddBonusRain(
                    results.Contains(rainEvent),
                    modifiers.RainChanceBonus,
                    DeterministicWeatherRoll(absoluteDay, weatherRollSeed, "bonus-rain"))
                && rainEvent != null && rainEvent.CanAppearOnDay(absoluteDay))
            {
                TryAddEvent(results, rainEvent);
            }

            return confirmedDrought;
        }

        private void EnsureDailyEvent(int absoluteDay, List<WorldEventDefinition> results, WorldEventDefinition excludedDefinition)
        {
            // Runs only on an empty day. When it runs, the list is empty, so TryAddEvent can only
            // fail on a null and the chosen candidate is always added.
            if (!guaranteeAtLeastOneEventPerDay || results.Count > 0)
            {
                return;
            }

            dailyGuaranteeCandidates.Clear();
            // An explicit pool takes priority. Without one, every definition that appears anywhere
            // in the schedule is a candidate, whether or not its entry covers this day, and the
            // refresh rules are not applied to it.
            if (dailyGuaranteePool.Count > 0)
            {
                for (int i = 0; i < dailyGuaranteePool.Count; i++)
                {
                    AddDailyGuaranteeCandidate(dailyGuaranteePool[i], excludedDefinition, absoluteDay);
                }
            }
            else
            {
                for (int i = 0; i < schedule.Count; i++)
                {
                    AddDailyGuaranteeCandidate(schedule[i]?.Definition, excludedDefinition, absoluteDay);
                }
            }

            if (dailyGuaranteeCandidates.Count == 0)
            {
                return;
            }

            float roll = DeterministicWeatherRoll(absoluteDay, dailyGuaranteeRollSeed, "daily-event-guarantee");
            // The roll lies in [0, 1), so floor(roll × count) picks an index evenly; for example,
            // 3 candidates with roll 0.7 gives floor(2.1) = 2. Min caps the index at the last
            // candidate.
            int chosenIndex = Mathf.Min(
                dailyGuaranteeCandidates.Count - 1,
                Mathf.FloorToInt(roll * dailyGuaranteeCandidates.Count));
            TryAddEvent(results, dailyGuaranteeCandidates[chosenIndex]);
        }

        /// <summary>
        /// Rejects null, duplicates, and any definition that is mutually exclusive with one already
        /// present. The first event in the list wins a conflict, so the order of insertion decides
        /// which of two exclusive events survives.
        /// </summary>
        private static bool TryAddEvent(List<WorldEventDefinition> destination, WorldEventDefinition definition)
        {
            if (destination == null || definition == null || destination.Contains(definition))
            {
                return false;
            }

            for (int i = 0; i < destination.Count; i++)
            {
                WorldEventDefinition existing = destination[i];
                if (existing != null && definition.IsMutuallyExclusiveWith(existing))
                {
                    return false;
                }
            }

            destination.Add(definition);
            return true;
        }

        private void AddDailyGuaranteeCandidate(
            WorldEventDefinition definition,
            WorldEventDefinition excludedDefinition,
            int absoluteDay)
        {
            // The fallback never uses persistent events, which are appended separately; never uses
            // Debt events; and never uses the definition that equipment has just suppressed.
            if (definition == null
                || definition == excludedDefinition
                || definition.IsPersistentEvent
                || !definition.CanAppearOnDay(absoluteDay)
                || !CanScheduleEvent(definition, absoluteDay)
                || definition.Category == WorldEventCategory.Debt
                || dailyGuaranteeCandidates.Contains(definition))
            {
                return;
            }

            dailyGuaranteeCandidates.Add(definition);
        }

        /// <summary>
        /// Quest events are allowed only on days the QuestBoard accepts new quests; every other
        /// category, and null, passes.
        /// </summary>
        private static bool CanScheduleEvent(WorldEventDefinition definition, int absoluteDay)
        {
            return definition == null
                || definition.Category != WorldEventCategory.Quest
                || QuestBoard.CanOfferQuestOnDay(absoluteDay);
        }

        /// <summary>
        /// Both inputs are clamped to 0..1, so a bonus of 0.25 adds rain when the roll is below
        /// 0.25, for example 0.1, and a bonus of 1 or more always adds it unless it is already
        /// raining.
        /// </summary>
        public static bool ShouldAddBonusRain(bool alreadyRaining, float chanceBonus, float roll)
        {
            return !alreadyRaining && Mathf.Clamp01(roll) < Mathf.Clamp01(chanceBonus);
        }

        public static bool ShouldSuppressDrought(
            bool droughtScheduled,
            float chanceReduction,
            float roll,
            bool guaranteedRefresh = false)
        {
            // Suppression needs a drought in the list, no guaranteed refresh that day, and a roll
            // below the clamped reduction.
            return !guaranteedRefresh
                && droughtScheduled
                && Mathf.Clamp01(roll) < Mathf.Clamp01(chanceReduction);
        }

        public static bool PassesDailyRefreshRules(
            float probability,
            int maximumConsecutiveDays,
            int previousConsecutiveDays,
            float roll)
        {
            // Overload without a guaranteed refresh: passing 0 for guaranteedRefreshDays turns
            // that rule off.
            return PassesDailyRefreshRules(probability, maximumConsecutiveDays, previousConsecutiveDays, 0, 0, roll);
        }

        public static bool PassesDailyRefreshRules(
            float probability,
            int maximumConsecutiveDays,
            int previousConsecutiveDays,
            int guaranteedRefreshDays,
            int daysSinceLastRefresh,
            float roll)
        {
            // The rules are checked in order: the consecutive-run cap beats the guarantee, and the
            // guarantee beats the roll. With a cap of 2, a day that follows two refreshed days
            // fails even if its guarantee is due.
            int maximumDays = Mathf.Max(0, maximumConsecutiveDays);
            if (maximumDays > 0 && previousConsecutiveDays >= maximumDays)
            {
                return false;
            }

            int guaranteedDays = Mathf.Max(0, guaranteedRefreshDays);
            // The comparison is with guaranteedDays - 1 because the current day counts. With
            // guaranteedDays = 3, two days without a refresh (daysSinceLastRefresh = 2) force a
            // refresh on the third.
            if (guaranteedDays > 0 && daysSinceLastRefresh >= guaranteedDays - 1)
            {
                return true;
            }

            return Mathf.Clamp01(roll) < Mathf.Clamp01(probability);
        }

        /// <summary>返回 0..1 的确定性均匀值；相位独立于 UnityEngine.Random，重复查询绝不会改变日历结果。</summary>
        public static float DeterministicWeatherRoll(int absoluteDay, int seed, string salt)
        {
            // FNV-1a-style mixing, one whole int per step rather than one byte. Day, seed and
            // every salt character all change the result, so different salts give independent
            // rolls for the same day.
            uint hash = 2166136261u;
            MixHash(ref hash, absoluteDay);
            MixHash(ref hash, seed);
            if (!string.IsNullOrEmpty(salt))
            {
                for (int i = 0; i < salt.Length; i++)
                {
                    MixHash(ref hash, salt[i]);
                }
            }

            // Keeps the low 24 bits, which a float represents exactly, and divides by 2^24. The
            // result lies in [0, 1) and never reaches 1; the largest value is 16777215 / 16777216.
            return (hash & 0x00FFFFFFu) / 16777216f;
        }

        private static void MixHash(ref uint hash, int value)
        {
            // The unchecked cast keeps negative days and seeds as their bit pattern.
            hash ^= unchecked((uint)value);
            hash *= 16777619u;
        }

        private bool ShouldRefreshDefinitionOnDay(WorldEventDefinition definition, int absoluteDay)
        {
            return ShouldRefreshDefinitionOnDay(definition, absoluteDay, false, out _);
        }

        private bool ShouldRefreshDefinitionOnDay(WorldEventDefinition definition, int absoluteDay, bool continuePastLastDay)
        {
            return ShouldRefreshDefinitionOnDay(definition, absoluteDay, continuePastLastDay, out _);
        }

        /// <summary>
        /// Replays every day from the first eligible day up to the requested day, because the
        /// consecutive-run cap and the guaranteed refresh depend on history. A query therefore
        /// costs days × schedule entries, and each day is rolled the same way every time.
        /// </summary>
        private bool ShouldRefreshDefinitionOnDay(
            WorldEventDefinition definition,
            int absoluteDay,
            bool continuePastLastDay,
            out bool guaranteeApplied)
        {
            guaranteeApplied = false;
            if (definition == null)
            {
                return false;
            }

            int day = Mathf.Max(1, absoluteDay);
            if (!definition.CanAppearOnDay(day))
            {
                return false;
            }

            // An AvailableAfterDay of int.MaxValue means never. The start is then int.MaxValue,
            // the loop does not run, and the result is false. Otherwise the event becomes eligible
            // the day after AvailableAfterDay, and no earlier than day 1.
            int firstEligibleDay = definition.AvailableAfterDay == int.MaxValue
                ? int.MaxValue
                : Mathf.Max(1, definition.AvailableAfterDay + 1);
            int consecutiveDays = 0;
            int daysSinceLastRefresh = 0;
            bool refreshed = false;
            // Rolls are salted by EventId, so two definitions that share an id also share their
            // refresh rolls.
            string salt = "event-refresh:" + definition.EventId;

            for (int refreshDay = firstEligibleDay; refreshDay <= day; refreshDay++)
            {
                // A day with no covering schedule entry breaks the consecutive run but still
                // counts toward the guaranteed refresh, so a gap can make the next scheduled day a
                // forced refresh.
                if (!IsDefinitionScheduledOn(definition, refreshDay, continuePastLastDay))
                {
                    consecutiveDays = 0;
                    refreshed = false;
                    daysSinceLastRefresh++;
                    continue;
                }

                int maximumConsecutiveDays = definition.MaximumConsecutiveRefreshDays;
                // This repeats the checks inside PassesDailyRefreshRules so the caller can tell
                // whether the refresh on the target day happened because of the guarantee rather
                // than the roll.
                bool atMaximumConsecutiveRun = maximumConsecutiveDays > 0 && consecutiveDays >= maximumConsecutiveDays;
                bool reachedGuaranteedRefresh = !atMaximumConsecutiveRun
                    && definition.GuaranteedRefreshDays > 0
                    && daysSinceLastRefresh >= definition.GuaranteedRefreshDays - 1;
                refreshed = PassesDailyRefreshRules(
                    definition.RefreshProbability,
                    definition.MaximumConsecutiveRefreshDays,
                    consecutiveDays,
                    definition.GuaranteedRefreshDays,
                    daysSinceLastRefresh,
                    DeterministicWeatherRoll(refreshDay, eventRefreshRollSeed, salt));
                if (refreshDay == day)
                {
                    guaranteeApplied = refreshed && reachedGuaranteedRefresh;
                }

                // Example with GuaranteedRefreshDays = 3 and every roll failing: day 1 leaves
                // since = 1, day 2 leaves since = 2, and day 3 meets 2 ≥ 2, refreshes, and resets
                // since to 0.
                consecutiveDays = refreshed ? consecutiveDays + 1 : 0;
                daysSinceLastRefresh = refreshed ? 0 : daysSinceLastRefresh + 1;
            }

            // This is the result of the last iteration, the requested day itself. If that day is
            // not scheduled, the result is false.
            return refreshed;
        }

        private bool IsDefinitionScheduledOn(WorldEventDefinition definition, int absoluteDay, bool continuePastLastDay)
        {
            for (int i = 0; i < schedule.Count; i++)
            {
                WorldEventScheduleEntry entry = schedule[i];
                if (entry != null && entry.Definition == definition && entry.OccursOn(absoluteDay, continuePastLastDay))
                {
                    return true;
                }
            }

            return false;
        }

        private CharacterInventory ResolvePlayerInventory()
        {
            if (playerInventory != null)
            {
                return playerInventory;
            }

            // Indexed by the faction's integer value. Dead players and players without a
            // CharacterInventory are skipped.
            IReadOnlyList<CharacterHealth> players = CharacterHealth.ByFaction[(int)CombatFaction.Player];
            for (int i = 0; i < players.Count; i++)
            {
                CharacterHealth player = players[i];
                if (player == null || !player.IsAlive)
                {
                    continue;
                }

                playerInventory = player.GetComponent<CharacterInventory>();
                if (playerInventory != null)
                {
                    return playerInventory;
                }
            }

            return null;
        }

        private void ResolveWeatherDefinitions()
        {
            if (rainEvent != null && droughtEvent != null)
            {
                return;
            }

            // Scans only the schedule; an event with the same id that appears only in the catalog
            // is not found. Each slot keeps the first match.
            for (int i = 0; i < schedule.Count; i++)
            {
                WorldEventDefinition definition = schedule[i]?.Definition;
                if (definition == null)
                {
                    continue;
                }

                if (rainEvent == null && string.Equals(definition.EventId, "rain", StringComparison.OrdinalIgnoreCase))
                {
                    rainEvent = definition;
                }
                else if (droughtEvent == null && string.Equals(definition.EventId, "drought", StringComparison.OrdinalIgnoreCase))
                {
                    droughtEvent = definition;
                }
            }
        }

        public void ReplaceSchedule(IEnumerable<WorldEventScheduleEntry> entries)
        {
            // The entries are copied before Clear, so passing the current schedule, or a lazy
            // sequence built over it, still works.
            if (entries != null) entries = new List<WorldEventScheduleEntry>(entries);
            schedule.Clear();
            if (entries != null)
            {
                schedule.AddRange(entries);
            }

            // No per-event notifications: activeEvents is replaced silently, and listeners learn
            // of the change through ScheduleChanged.
            RefreshActiveEvents(currentDay, false);
            ScheduleChanged?.Invoke();
        }

        /// <summary>切换每日兜底事件，并可配置兜底候选。</summary>
        public void ConfigureDailyEventGuarantee(
            bool enabled,
            IEnumerable<WorldEventDefinition> fallbackPool = null)
        {
            guaranteeAtLeastOneEventPerDay = enabled;
            // The new pool replaces the old one completely; nulls and duplicates are dropped. An
            // empty or null pool makes the fallback draw from the schedule instead.
            dailyGuaranteePool.Clear();
            if (fallbackPool != null)
            {
                foreach (WorldEventDefinition definition in fallbackPool)
                {
                    if (definition != null && !dailyGuaranteePool.Contains(definition))
                    {
                        dailyGuaranteePool.Add(definition);
                    }
                }
            }

            RefreshActiveEvents(currentDay, false);
            ScheduleChanged?.Invoke();
        }

        public void SynchronizeDay(int day, bool notify = true)
        {
            RefreshActiveEvents(day, notify);
        }

        /// <summary>手动激活一个事件。</summary>
        public bool TriggerEvent(WorldEventDefinition definition)
        {
            // Rejects null, an event already active, or one that is mutually exclusive with an
            // active event. The next refresh drops the event again, raising EventEnded, unless the
            // schedule also produces it.
            if (!TryAddEvent(activeEvents, definition))
            {
                return false;
            }

            GameDate date = calendar.GetDate(currentDay);
            EventStarted?.Invoke(definition, date);
            eventStarted?.Invoke(definition);
            return true;
        }

        public bool EndEvent(WorldEventDefinition definition)
        {
            // The next refresh starts the event again if the schedule or the persistent set still
            // produces it that day.
            if (definition == null || !activeEvents.Remove(definition))
            {
                return false;
            }

            GameDate date = calendar.GetDate(currentDay);
            EventEnded?.Invoke(definition, date);
            eventEnded?.Invoke(definition);
            return true;
        }

        private void HandleDayStarted(int day)
        {
            // The GM grid follows the clock only if it was already showing the month of the
            // previous current day; a month the user navigated to stays in view.
            int previousMonthIndex = calendar.GetMonthIndex(calendar.GetDate(currentDay));
            SynchronizeDay(day, true);
            int currentMonthIndex = calendar.GetMonthIndex(calendar.GetDate(currentDay));
            if (gmMonthIndex < 0 || gmMonthIndex == previousMonthIndex)
            {
                gmMonthIndex = currentMonthIndex;
            }
        }

        private void RefreshActiveEvents(int day, bool notify)
        {
            // Persistent events are added only here, so they count toward the active set but never
            // make GetEventsForDay's result non-empty, and they never stop the fallback from
            // running.
            currentDay = Mathf.Max(1, day);
            GetEventsForDay(currentDay, nextEvents);
            AppendPersistentEvents(nextEvents, currentDay);
            GameDate date = calendar.GetDate(currentDay);

            if (notify)
            {
                // Events that ended are reported before events that started, so listeners can
                // release old state first. The diff compares by reference against the previous
                // activeEvents.
                for (int i = activeEvents.Count - 1; i >= 0; i--)
                {
                    WorldEventDefinition definition = activeEvents[i];
                    if (!nextEvents.Contains(definition))
                    {
                        EventEnded?.Invoke(definition, date);
                        eventEnded?.Invoke(definition);
                    }
                }

                for (int i = 0; i < nextEvents.Count; i++)
                {
                    WorldEventDefinition definition = nextEvents[i];
                    if (!activeEvents.Contains(definition))
                    {
                        EventStarted?.Invoke(definition, date);
                        eventStarted?.Invoke(definition);
                    }
                }
            }

            activeEvents.Clear();
            activeEvents.AddRange(nextEvents);
        }

        private static void AppendPersistentEvents(List<WorldEventDefinition> destination, int absoluteDay)
        {
            if (destination == null)
            {
                return;
            }

            // Persistent events come from the default catalog, not the schedule; the only
            // conditions are the persistent flag and CanAppearOnDay.
            WorldEventCatalog catalog = WorldEventCatalog.LoadDefault();
            if (catalog == null)
            {
                return;
            }

            for (int i = 0; i < catalog.Events.Count; i++)
            {
                WorldEventDefinition definition = catalog.Events[i];
                if (definition != null
                    && definition.IsPersistentEvent
                    && definition.CanAppearOnDay(absoluteDay)
                    && !destination.Contains(definition))
                {
                    destination.Add(definition);
                }
            }
        }

        private void DrawGmCalendar()
        {
            GameDate today = calendar.GetDate(currentDay);
            int todayMonthIndex = calendar.GetMonthIndex(today);
            if (gmMonthIndex < 0)
            {
                gmMonthIndex = todayMonthIndex;
            }

            if (gmSelectedDay < 1)
            {
                gmSelectedDay = currentDay;
            }

            GameDate visibleMonth = calendar.GetDate(calendar.GetFirstDayOfMonth(gmMonthIndex));
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("<", GUILayout.Width(34f)))
            {
                gmMonthIndex = Mathf.Max(0, gmMonthIndex - 1);
            }

            if (GUILayout.Button("今天", GUILayout.Width(64f)))
            {
                // Jumps the view to today's month and selects the current day.
                gmMonthIndex = todayMonthIndex;
                gmSelectedDay = currentDay;
            }

            GUILayout.FlexibleSpace();
            GUILayout.Label($"第 {visibleMonth.Year} 年  {calendar.GetMonthName(visibleMonth.Month)}");
            GUILayout.FlexibleSpace();
            if (GUILayout.Button(">", GUILayout.Width(34f)))
            {
                gmMonthIndex++;
            }

            GUILayout.EndHorizontal();
            DrawWeekdayHeader();
            DrawMonthGrid(today);
            DrawSelectedDay();
        }

        private void DrawWeekdayHeader()
        {
            GUILayout.BeginHorizontal();
            for (int i = 0; i < WeekdayNames.Length; i++)
            {
                GUILayout.Label(WeekdayNames[i], GUI.skin.box, GUILayout.Width(118f));
            }

            GUILayout.EndHorizontal();
        }

        private void DrawMonthGrid(GameDate today)
        {
            // Created lazily because GUI.skin can only be read during OnGUI.
            if (calendarCellStyle == null)
            {
                calendarCellStyle = new GUIStyle(GUI.skin.button)
                {
                    alignment = TextAnchor.MiddleCenter,
                    wordWrap = true,
                    fontSize = 12,
                };
            }

            int firstAbsoluteDay = calendar.GetFirstDayOfMonth(gmMonthIndex);
            int firstWeekday = calendar.GetDate(firstAbsoluteDay).DayOfWeek;
            // Cells before the first weekday stay blank. Example: first weekday 5 with 30 days
            // needs ceil(35 / 7) = 5 rows.
            int rows = Mathf.CeilToInt((firstWeekday + calendar.DaysPerMonth) / 7f);
            int monthDay = 1;
            for (int row = 0; row < rows; row++)
            {
                GUILayout.BeginHorizontal();
                for (int column = 0; column < 7; column++)
                {
                    if (row * 7 + column < firstWeekday || monthDay > calendar.DaysPerMonth)
                    {
                        GUILayout.Label(string.Empty, GUI.skin.box, GUILayout.Width(118f), GUILayout.Height(58f));
                        continue;
                    }

                    int absoluteDay = firstAbsoluteDay + monthDay - 1;
                    // Every visible cell runs a full GetEventsForDay, refresh-history replay
                    // included, on each GUI pass.
                    GetEventsForDay(absoluteDay, gmEvents);
                    string label = BuildCellLabel(monthDay, gmEvents);
                    Color previousColor = GUI.backgroundColor;
                    // Today's green takes precedence over the first event's calendar colour, and
                    // the selected cell is lightened 35% toward white on top of either. The
                    // previous colour is restored after each cell.
                    if (absoluteDay == today.AbsoluteDay)
                    {
                        GUI.backgroundColor = new Color(0.35f, 0.85f, 0.45f, 1f);
                    }
                    else if (gmEvents.Count > 0)
                    {
                        GUI.backgroundColor = gmEvents[0].CalendarColor;
                    }

                    if (absoluteDay == gmSelectedDay)
                    {
                        GUI.backgroundColor = Color.Lerp(GUI.backgroundColor, Color.white, 0.35f);
                    }

                    if (GUILayout.Button(label, calendarCellStyle, GUILayout.Width(118f), GUILayout.Height(58f)))
                    {
                        gmSelectedDay = absoluteDay;
                    }

                    GUI.backgroundColor = previousColor;
                    monthDay++;
                }

                GUILayout.EndHorizontal();
            }
        }

        private void DrawSelectedDay()
        {
            GameDate selected = calendar.GetDate(gmSelectedDay);
            GetEventsForDay(selected.AbsoluteDay, gmEvents);
            GUILayout.Space(4f);
            GUILayout.Label($"已选日期：第 {selected.Year} 年 {calendar.GetMonthName(selected.Month)} " +
                            $"{selected.DayOfMonth} 日（总第 {selected.AbsoluteDay} 天）");
            TimeController timeController = TimeController.Instance;
            GUI.enabled = timeController != null && selected.AbsoluteDay != currentDay;
            if (GUILayout.Button("设为当前日期", GUILayout.Height(26f)))
            {
                timeController.SetDay(selected.AbsoluteDay, true);
            }

            GUI.enabled = true;

            if (gmEvents.Count == 0)
            {
                GUILayout.Label("当天没有安排事件。");
                return;
            }

            for (int i = 0; i < gmEvents.Count; i++)
            {
                WorldEventDefinition definition = gmEvents[i];
                string category = GetCategoryName(definition.Category);
                string description = string.IsNullOrWhiteSpace(definition.Description)
                    ? $"[{category}] {definition.DisplayName}"
                    : $"[{category}] {definition.DisplayName}：{definition.Description}";
                // Zero or negative values mean the limit or guarantee is switched off, matching
                // PassesDailyRefreshRules.
                string consecutiveLimit = definition.MaximumConsecutiveRefreshDays <= 0
                    ? "不限制"
                    : definition.MaximumConsecutiveRefreshDays + " 天";
                string guaranteedRefresh = definition.GuaranteedRefreshDays <= 0
                    ? "不启用"
                    : definition.GuaranteedRefreshDays + " 天";
                description += $"\n刷新概率：{definition.RefreshProbability:P0}" +
                    $"；保底刷新：{guaranteedRefresh}" +
                    $"；最多连续：{consecutiveLimit}";
                GUILayout.Label(description, GUI.skin.box);
            }
        }

        private static string GetCategoryName(WorldEventCategory category)
        {
            switch (category)
            {
                case WorldEventCategory.Weather: return "天气";
                case WorldEventCategory.Merchant: return "商人";
                case WorldEventCategory.Visitor: return "访客";
                case WorldEventCategory.Special: return "特殊";
                case WorldEventCategory.Quest: return "任务";
                case WorldEventCategory.Treasure: return "宝箱";
                case WorldEventCategory.Debt: return "债务";
                // Categories not listed here fall back to a generic label.
                default: return "世界";
            }
        }

        private static string BuildCellLabel(int dayOfMonth, List<WorldEventDefinition> definitions)
        {
            // Shows the day of the month, followed by one line per event name.
            string label = dayOfMonth.ToString();
            for (int i = 0; i < definitions.Count; i++)
            {
                label += "\n" + definitions[i].DisplayName;
            }

            return label;
        }
    }
}
