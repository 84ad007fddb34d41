/*
 * Coordinates a single run by reacting to the time controller's day start, night start, midnight
 * and dawn events. It starts night encounters on the scene's spawners, pays night rewards and
 * collects the loan at dawn, and settles the run as a victory or a failure while raising static
 * events for other systems. Startup is split between Start and Update: Update keeps retrying home
 * resolution, consumption of a pending save restore, and application of the campaign's starting
 * inventory and chest reward until the scene objects they need exist. The starting inventory and
 * chest reward wait for saveRestoreCompleted, so a resumed session keeps its persisted state. The
 * shared settled flag makes SettleRun return early on every later call and blocks dawn
 * progression, loan callbacks, home-death checks and midnight checkpoints until ContinueEndless
 * clears it. A GM panel drawer and the "run" and "wave" console commands expose status, start
 * waves, enable endless mode or force settlement.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Fenberio.Combat;
using Fenberio.Core;
using Fenberio.Economy;
using Fenberio.Events;
using Fenberio.Inventory;
using Fenberio.UI;

namespace Fenberio.Gameplay
{
    /// <summary>
    /// Owns the campaign loop wiring for finite victories and optional Endless.
    /// </summary>
    [DefaultExecutionOrder(-500)]
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Gameplay/Run Director")]
    public sealed class RunDirector : MonoBehaviour
    {
        /// <summary>
        /// Key under which the GM drawer is registered in OnEnable and removed again in OnDisable.
        /// </summary>
        private const string GmKey = "Run / Waves";

        [SerializeField] private CampaignDefinition campaign;
        /// <summary>
        /// Single fallback spawner. ActiveSpawners uses it only when the enemySpawners array below
        /// is null or empty, and ResolveReferences fills both by scene search when they are unset.
        /// </summary>
        [SerializeField] private CharacterNightEnemySpawner enemySpawner;
        [SerializeField] private CharacterNightEnemySpawner[] enemySpawners;
        [SerializeField] private EconomyController economy;
        [SerializeField] private RunResultFlow resultFlow;
        [SerializeField] private RunStatistics statistics;
        [SerializeField] private RunAchievementService achievementService;
        [Header("Debug")]
        [SerializeField] private FeatureDebugSettings debug = new FeatureDebugSettings();

        /// <summary>
        /// Set once by SettleRun. While it is true, further settlement, home-failure checks, dawn
        /// progression and midnight checkpoints are skipped. Only ContinueEndless resets it.
        /// </summary>
        private bool settled;
        /// <summary>
        /// Stays false until Start, so a home that is found dead during OnEnable's
        /// ResolveHomeHealth cannot fail the run before Start runs. OnDisable clears it again.
        /// </summary>
        private bool homeFailureArmed;
        private bool initialItemsApplied;
        private bool initialTreasureChestContentApplied;
        /// <summary>
        /// Becomes true once any pending save has been consumed, or when there was none. The
        /// initial items and the chest content both wait on it.
        /// </summary>
        private bool saveRestoreCompleted;
        /// <summary>
        /// True only while HandleNightEnded is inside economy.CollectLoan, so a
        /// LoanCollectionResolved callback raised during that call does not progress the same night
        /// a second time.
        /// </summary>
        private bool collectingLoanAtDawn;
        /// <summary>
        /// Changed only by ContinueEndless and ApplyRestoredRunMode. It is pushed to the economy
        /// through SynchronizeEconomyEndlessMode each time it changes.
        /// </summary>
        [SerializeField, HideInInspector] private bool isEndless;
        /// <summary>
        /// Day of the encounter currently running, or 0 when none is running. HandleNightEnded
        /// reads it to credit the correct night and then resets it.
        /// </summary>
        private int activeEncounterDay;
        /// <summary>
        /// Home health whose Died event is subscribed. It is replaced only through BindHomeHealth,
        /// so the subscription always follows the stored value.
        /// </summary>
        private CharacterHealth homeHealth;

        /// <summary>
        /// Points at the first director to be enabled. Any later director disables itself in
        /// OnEnable and never replaces it.
        /// </summary>
        public static RunDirector Instance { get; private set; }
        public static event Action<int, CampaignDayDefinition> DayConfigured;
        public static event Action EndlessModeStarted;
        public static event Action<int, NightWaveDefinition> EncounterStarted;
        public static event Action<int> EncounterCompleted;
        public static event Action<int> RunWon;
        public static event Action<RunSettlementContext, RunStatisticsSnapshot> RunSettled;

        public CampaignDefinition Campaign => campaign;
        public RunPhase Phase { get; private set; }
        /// <summary>
        /// Falls back to day 1 when no TimeController exists.
        /// </summary>
        public int CurrentDay => TimeController.Instance != null ? TimeController.Instance.DayIndex : 1;
        public bool IsEndless => isEndless;
        public RunSettlementContext LastSettlement { get; private set; }

        private void OnEnable()
        {
            // A second director turns itself off before subscribing to anything. Its OnDisable
            // then removes nothing that it added and leaves Instance alone.
            if (Instance != null && Instance != this)
            {
                enabled = false;
                return;
            }
            Instance = this;
            ResolveReferences();
            // Pushes the serialized isEndless value to the economy before any day or night event
            // can arrive.
            SynchronizeEconomyEndlessMode();
            ResolveHomeHealth();
            // Each of these subscriptions is removed in OnDisable in the same form.
            TimeController.OnDayStarted += HandleDayStarted;
            TimeController.OnNightStarted += HandleNightStarted;
            TimeController.OnNightEnded += HandleNightEnded;
            TimeController.OnMidnightPassed += HandleMidnightPassed;
            EconomyController.LoanCollectionResolved += HandleLoanCollectionResolved;
            GMPanel.RegisterCustomDrawer("Combat", GmKey, DrawGm);
            GMCommandRegistry.Register("run", "run <status|endless|settle [victory]>",
                "inspect, continue or force-settle the run", HandleRunCommand);
            GMCommandRegistry.Register("wave", "wave [day]", "start a configured wave", HandleWaveCommand);
        }

        private void Start()
        {
            // A fresh session resets the opened state of chests authored in the scene. A session
            // being restored keeps that state so RestoreWorld can apply the saved one.
            if (!RunSaveService.HasPendingRestore)
                TreasureChest.ResetSceneAuthoredOpenedState();
            ResolveHomeHealth();
            // The failure check is armed only after the home has been resolved, so a home that is
            // already dead at start fails the run immediately.
            homeFailureArmed = true;
            CheckResolvedHomeDestroyed();
            // Apply the authored hour-level cycle before the first day publishes
            // its boundary state.
            ApplyCampaignTimeSettings();
            // These two may not succeed yet, because the inventory or chest can be missing or a
            // restore can still be pending. Update keeps retrying them.
            TryApplyInitialItems();
            TryApplyInitialTreasureChestContent();
            ConfigureDay(CurrentDay);
            // When the scene starts at night with no restore pending, the encounter is begun here
            // directly. A restored night begins its encounter in TryApplySavedRun instead.
            if (!RunSaveService.HasPendingRestore && TimeController.Instance != null && TimeController.Instance.IsNight)
                BeginEncounter(CurrentDay);
        }

        private void Update()
        {
            // The home may become observable only after Awake/OnEnable;
            // retry until it can be resolved.
            if (!settled && homeHealth == null)
                ResolveHomeHealth();
            // The restore is tried before the endless recovery, which runs only after the restore
            // is complete. This keeps a saved day from being read as an unexplained progression.
            if (!saveRestoreCompleted)
                TryApplySavedRun();
            if (saveRestoreCompleted)
                RecoverEndlessModeFromProgressedDay();
            // Both appliers return early on their own flags. The checks here only avoid the calls.
            if (!initialItemsApplied)
                TryApplyInitialItems();
            if (!initialTreasureChestContentApplied)
                TryApplyInitialTreasureChestContent();
        }


        /// <summary>
        /// Consumes the pending save exactly once and rebuilds day, time, run mode, world state
        /// and, when needed, the encounter.
        /// </summary>
        private void TryApplySavedRun()
        {
            if (!RunSaveService.HasPendingRestore)
            {
                saveRestoreCompleted = true;
                return;
            }
            // The restore waits until a CharacterInventory exists in the scene, inactive ones
            // included, and Update calls it again each frame until then.
            if (FindObjectOfType<CharacterInventory>(true) == null)
                return;

            RunSaveData save = RunSaveService.ConsumePendingRestore();
            // The flag is set even when the consumed save is null, so Update stops retrying and
            // the normal initial loadout can apply.
            saveRestoreCompleted = true;
            if (save == null)
                return;
            // Marking the items as applied keeps the campaign loadout from ever replacing the
            // restored inventory.
            initialItemsApplied = true;

            try
            {
                // A saved dayIndex of 0 or less is clamped to day 1.
                int day = Mathf.Max(1, save.dayIndex);
                TimeController time = TimeController.Instance;
                if (time != null)
                {
                    // The day is set with notify: false, and ConfigureDay below publishes
                    // DayConfigured for it directly.
                    time.SetDay(day, notify: false);
                    time.SetTime(save.timeOfDay);
                }
                // The run mode is restored before the world and day are configured, so handlers of
                // DayConfigured and of the world-event sync see the correct endless state.
                ApplyRestoredRunMode(ResolveRestoredEndlessMode(save.isEndless, day));
                WorldEventSystem.Instance?.SynchronizeDay(day, notify: true);
                ConfigureDay(day);
                RunSaveService.RestoreWorld(save);
                // A chest that the save records as opened must not receive the campaign's initial
                // content.
                if (save.chestOpened) initialTreasureChestContentApplied = true;
                RefreshDayDependentUI();
                debug.Log(this, nameof(RunDirector), $"Restored run save from day {day} ({save.timeOfDay:F1}h).");
            }
            catch (System.Exception exception)
            {
                Debug.LogError($"[{nameof(RunDirector)}] Failed to restore run save.\n{exception}", this);
            }

            // At night the encounter is begun and the saved wave progress is restored on top of
            // it. During the day, only saved live enemies are brought back, with no wave progress.
            if (TimeController.Instance != null && TimeController.Instance.IsNight)
            {
                BeginEncounter(CurrentDay);
                RunSaveService.RestoreEncounter(save, restoreWaveProgress: true);
            }
            else if (HasSavedAliveEnemies(save))
            {
                RunSaveService.RestoreEncounter(save, restoreWaveProgress: false);
            }
        }

        /// <summary>
        /// Returns true when any saved spawner holds at least one enemy. A null save, null list or
        /// null entry counts as having none.
        /// </summary>
        private static bool HasSavedAliveEnemies(RunSaveData save)
        {
            if (save == null || save.spawners == null) return false;
            for (int i = 0; i < save.spawners.Count; i++)
            {
                RunSaveSpawnerState state = save.spawners[i];
                if (state != null && state.enemies != null && state.enemies.Count > 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Refreshes the first instance found of each view. Any view that is missing is skipped.
        /// </summary>
        private static void RefreshDayDependentUI()
        {
            FindObjectOfType<TimeTimelineBar>()?.Refresh();
            FindObjectOfType<FiveDayCalendarView>()?.Refresh();
            FindObjectOfType<DateStatusView>()?.RefreshCurrentDate();
        }

        private void OnDisable()
        {
            TimeController.OnDayStarted -= HandleDayStarted;
            TimeController.OnNightStarted -= HandleNightStarted;
            TimeController.OnNightEnded -= HandleNightEnded;
            TimeController.OnMidnightPassed -= HandleMidnightPassed;
            EconomyController.LoanCollectionResolved -= HandleLoanCollectionResolved;
            GMPanel.UnregisterCustomDrawer(GmKey);
            // Disarming and unbinding here leaves no Died handler attached to the home after the
            // director is disabled.
            homeFailureArmed = false;
            BindHomeHealth(null);
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Swaps the campaign at runtime. It clears the chest flag so the new campaign's chest
        /// content can still be applied, and it touches time settings only in play mode.
        /// </summary>
        public void Configure(CampaignDefinition definition)
        {
            campaign = definition;
            initialTreasureChestContentApplied = false;
            economy?.Configure(campaign);
            SynchronizeEconomyEndlessMode();
            if (Application.isPlaying)
            {
                ApplyCampaignTimeSettings();
                TryApplyInitialTreasureChestContent();
            }
        }

        /// <summary>
        /// Replaces the player's starting inventory with the campaign authored
        /// loadout. The inventory is cleared first so reloading or restarting
        /// cannot accumulate duplicate items. Returns how many items did not fit.
        /// </summary>
        public int ApplyInitialItems(CharacterInventory inventory)
        {
            if (inventory == null || campaign == null)
                return 0;

            inventory.Hotbar.Clear();
            inventory.Backpack.Clear();
            inventory.PersistentPassiveItems.Clear();
            // After the clear, the selection is put back on the first slot.
            inventory.SelectSlot(0);

            int overflow = 0;
            IReadOnlyList<CampaignInitialItem> loadout = campaign.InitialItems;
            for (int i = 0; i < loadout.Count; i++)
            {
                CampaignInitialItem entry = loadout[i];
                if (entry == null || entry.Item == null)
                    continue;
                // Items that enter the persistent passive bar go through Acquire and all others
                // through Add. The return value of each call is added to the overflow count that
                // is returned.
                overflow += entry.Item.EntersPersistentPassiveBar
                    ? inventory.Acquire(entry.Item, entry.Quantity)
                    : inventory.Add(entry.Item, entry.Quantity);
            }
            return overflow;
        }

        /// <summary>
        /// Applies the campaign's authored reward to the given chest.
        /// A chest that has already been opened is left untouched.
        /// </summary>
        public bool ApplyInitialTreasureChestContent(TreasureChest chest)
        {
            // Returns false, and leaves the flag unchanged, for a null chest, an opened chest, a
            // missing campaign, or content that is missing or has no valid reward.
            TreasureChestContentDefinition content = campaign != null
                ? campaign.InitialTreasureChestContent
                : null;
            if (chest == null || chest.IsOpened || content == null || !content.HasValidReward)
                return false;

            chest.ConfigureContent(content);
            initialTreasureChestContentApplied = true;
            return true;
        }

        /// <summary>
        /// Shared by save restore and by the endless recovery. It sets the flag, the phase and the
        /// economy mode together.
        /// </summary>
        private void ApplyRestoredRunMode(bool isEndless)
        {
            this.isEndless = isEndless;
            Phase = IsEndless ? RunPhase.Endless : RunPhase.Day;
            SynchronizeEconomyEndlessMode();
        }

        /// <summary>
        /// A save that is not endless is still read as endless when the campaign allows it and the
        /// saved day is past the final day. For example, with TotalDays 5, day 6 returns true and
        /// day 5 returns false.
        /// </summary>
        private bool ResolveRestoredEndlessMode(bool savedIsEndless, int savedDay)
        {
            if (savedIsEndless)
                return true;
            return campaign != null && campaign.AllowEndlessMode && savedDay > campaign.TotalDays;
        }

        /// <summary>
        /// Switches to Endless when the current day has progressed past the
        /// campaign's final day without the mode having been enabled.
        /// </summary>
        private void RecoverEndlessModeFromProgressedDay()
        {
            // Skipped while a restore is pending, because the day may still be about to be
            // overwritten.
            if (IsEndless || RunSaveService.HasPendingRestore || campaign == null || !campaign.AllowEndlessMode)
                return;
            // With TotalDays 5, day 6 leaves the mode unchanged and day 7 or later switches to
            // endless.
            if (CurrentDay <= campaign.TotalDays + 1)
                return;

            ApplyRestoredRunMode(true);
            WorldEventSystem.Instance?.SynchronizeDay(CurrentDay, notify: true);
            RefreshDayDependentUI();
            EndlessModeStarted?.Invoke();
            debug.Log(this, nameof(RunDirector), $"Recovered endless mode from progressed day {CurrentDay}.");
        }

        private void SynchronizeEconomyEndlessMode()
        {
            economy?.SetEndlessMode(IsEndless);
        }

        /// <summary>
        /// Runs the same checks as ApplyInitialTreasureChestContent, but uses caller-supplied
        /// content instead of the campaign's.
        /// </summary>
        public bool OverrideInitialTreasureChestContent(TreasureChest chest, TreasureChestContentDefinition content)
        {
            if (chest == null || chest.IsOpened || content == null || !content.HasValidReward)
                return false;
            chest.ConfigureContent(content);
            initialTreasureChestContentApplied = true;
            return true;
        }

        /// <summary>
        /// Does nothing if the run is already endless. Clearing settled lets later nights and home
        /// failure settle the run again. LastSettlement is left as it was.
        /// </summary>
        public void ContinueEndless()
        {
            if (IsEndless)
                return;
            isEndless = true;
            Phase = RunPhase.Endless;
            settled = false;
            SynchronizeEconomyEndlessMode();
            resultFlow?.Hide();
            // A paused clock is resumed at speed 1 so the run continues after the result screen is
            // hidden.
            if (TimeController.Instance != null && TimeController.Instance.IsPaused)
                TimeController.Instance.SetSpeed(1f);
            EndlessModeStarted?.Invoke();
            debug.Log(this, nameof(RunDirector), "Endless mode enabled.");
        }

        private void HandleDayStarted(int day)
        {
            // In endless mode the phase stays Endless instead of Day.
            Phase = IsEndless ? RunPhase.Endless : RunPhase.Day;
            ConfigureDay(day);
        }

        private void HandleMidnightPassed(int day)
        {
            // No checkpoint is saved after the run has settled.
            if (settled)
                return;
            RunSaveService.SaveCheckpoint();
        }

        private void HandleNightStarted(int day) => BeginEncounter(day);

        private void HandleNightEnded(int day)
        {
            // An encounter begun on day 3 completes night 3. If no encounter was recorded, dawn of
            // day 4 credits night 3, and dawn of day 1 is clamped to night 1.
            int completedDay = activeEncounterDay > 0 ? activeEncounterDay : Mathf.Max(1, day - 1);
            activeEncounterDay = 0;
            // The reward and the completion event are raised before the settled check, so they
            // still happen after settlement.
            economy?.GrantNightReward(completedDay);
            EncounterCompleted?.Invoke(completedDay);
            debug.Log(this, nameof(RunDirector), $"Night {completedDay} completed at day {day} dawn.");

            if (settled)
                return;
            // The flag is cleared in finally, so an exception thrown from CollectLoan cannot leave
            // later callbacks suppressed.
            if (economy != null)
            {
                collectingLoanAtDawn = true;
                bool sufficient;
                try { sufficient = economy.CollectLoan(completedDay); }
                finally { collectingLoanAtDawn = false; }
                // An unpaid loan stops the progression here. So does a settlement that happened
                // during collection. Without an economy, progression goes straight on.
                if (!sufficient || settled)
                    return;
            }

            CompleteNightProgression(completedDay);
        }

        /// <summary>
        /// Handles a loan that is paid outside the dawn collection by resuming the night
        /// progression that HandleNightEnded stopped.
        /// </summary>
        private void HandleLoanCollectionResolved(int completedDay, bool paid)
        {
            // Collection during dawn is progressed by HandleNightEnded itself.
            if (collectingLoanAtDawn || !paid || settled) return;
            CompleteNightProgression(completedDay);
        }

        private void CompleteNightProgression(int completedDay)
        {
            // With TotalDays 5, completing night 5 or later wins the run. Endless runs never reach
            // victory here.
            if (!IsEndless && campaign != null && completedDay >= campaign.TotalDays)
            {
                RunWon?.Invoke(completedDay);
                SettleRun(new RunSettlementContext(RunSettlementType.Victory, completedDay));
                return;
            }
            Phase = IsEndless ? RunPhase.Endless : RunPhase.Day;
        }

        public void FailRun(RunSettlementType type = RunSettlementType.GenericFailure,
            int requiredPayment = 0, int availableCoins = 0)
        {
            // Builds the context from CurrentDay. Payment details default to 0.
            FailRun(new RunSettlementContext(type, CurrentDay, requiredPayment, availableCoins));
        }

        public void FailRun(RunSettlementContext settlement)
        {
            // A Victory type is turned into GenericFailure, so FailRun can never report a win.
            var failureType = settlement.Type == RunSettlementType.Victory
                ? RunSettlementType.GenericFailure
                : settlement.Type;
            SettleRun(new RunSettlementContext(failureType, settlement.Day, settlement.RequiredPayment,
                settlement.AvailableCoins));
        }

        private void ConfigureDay(int day)
        {
            // Subscribers receive a null definition when there is no campaign or no entry for the
            // day.
            CampaignDayDefinition definition = campaign != null ? campaign.GetEncounterDay(day) : null;
            DayConfigured?.Invoke(day, definition);
        }

        private void ApplyCampaignTimeSettings()
        {
            TimeController time = TimeController.Instance;
            if (time == null)
                return;

            // With no campaign, any earlier overrides are removed, so the controller falls back to
            // its own schedule and durations.
            if (campaign == null)
            {
                time.ClearPhaseDurationOverride();
                time.ClearDayNightScheduleOverride();
                return;
            }

            // The schedule hours are set before the phase durations.
            time.ConfigureDayNightSchedule(campaign.DayStartHour, campaign.NightStartHour);
            time.ConfigurePhaseDurations(campaign.DayDurationSeconds, campaign.NightDurationSeconds);
        }

        /// <summary>
        /// Returns early until a restore is consumed and an inventory exists. It marks itself done
        /// only once it has applied the loadout or found no campaign.
        /// </summary>
        private void TryApplyInitialItems()
        {
            if (initialItemsApplied) return;

            // Resume sessions own their exact persisted inventory; wait until
            // the pending save has been consumed.
            if (!saveRestoreCompleted) return;

            // A null campaign deliberately leaves the player's loadout untouched.
            if (campaign == null)
            {
                initialItemsApplied = true;
                return;
            }

            CharacterInventory inventory = FindObjectOfType<CharacterInventory>(true);
            if (inventory == null)
                return;

            int overflow = ApplyInitialItems(inventory);
            initialItemsApplied = true;
            // A positive overflow is only logged, and the items that did not fit are not placed
            // anywhere else.
            if (overflow > 0)
                Debug.LogWarning($"[{nameof(RunDirector)}] Campaign '{campaign.DisplayName}' initial items exceeded " +
                                 $"the visible hotbar capacity by {overflow} item(s).", this);
            debug.Log(this, nameof(RunDirector),
                $"Applied {campaign.InitialItems.Count} configured initial item stack(s).");
        }

        private void TryApplyInitialTreasureChestContent()
        {
            if (initialTreasureChestContentApplied) return;

            // Wait until a pending save restore has been consumed.
            if (!saveRestoreCompleted) return;

            // A missing campaign or missing content marks the step as done, so Update stops
            // retrying.
            if (campaign == null || campaign.InitialTreasureChestContent == null)
            {
                initialTreasureChestContentApplied = true;
                return;
            }
            if (!campaign.InitialTreasureChestContent.HasValidReward)
            {
                initialTreasureChestContentApplied = true;
                Debug.LogWarning($"[{nameof(RunDirector)}] Campaign '{campaign.DisplayName}' initial chest content has no valid reward and was ignored.", this);
                return;
            }

            TreasureChest chest = FindSceneAuthoredInitialTreasureChest();
            // No matching chest may exist yet, so the flag stays false and Update retries on the
            // next frame.
            if (chest == null)
                return;
            // The flag stays false if the chest was already opened, so a later call may try again.
            initialTreasureChestContentApplied = ApplyInitialTreasureChestContent(chest);
            if (initialTreasureChestContentApplied)
                debug.Log(this, nameof(RunDirector), $"Applied initial chest content '{campaign.InitialTreasureChestContent.DisplayName}' to '{chest.name}'.");
        }

        /// <summary>
        /// Returns the first chest named exactly "TreasureChest", ignoring case, that belongs to a
        /// valid scene. Prefab and asset instances fail the scene check. When several match, the
        /// one returned depends on the order FindObjectsOfType returns them in.
        /// </summary>
        private static TreasureChest FindSceneAuthoredInitialTreasureChest()
        {
            // Include disabled scene instances but skip objects that do not
            // belong to a valid scene.
            TreasureChest[] chests = FindObjectsOfType<TreasureChest>(true);
            for (int i = 0; i < chests.Length; i++)
            {
                TreasureChest chest = chests[i];
                if (chest == null || !chest.gameObject.scene.IsValid())
                    continue;
                if (!string.Equals(chest.name, "TreasureChest", StringComparison.OrdinalIgnoreCase))
                    continue;
                return chest;
            }
            return null;
        }

        /// <summary>
        /// Starts the night wave for a day. References are resolved again first, so spawners that
        /// appeared since OnEnable are included. A null wave or missing campaign still starts the
        /// spawners, with multipliers of 1.
        /// </summary>
        private void BeginEncounter(int day)
        {
            ResolveReferences();
            // Calling this again, for example from the wave command, overwrites the day that dawn
            // will credit. A day of 0 or less is stored as 1.
            activeEncounterDay = Mathf.Max(1, day);
            CampaignDayDefinition definition = campaign != null ? campaign.GetEncounterDay(day) : null;
            NightWaveDefinition wave = definition != null ? definition.Wave : null;
            float healthMultiplier = campaign != null ? campaign.GetEnemyHealthMultiplier(day) : 1f;
            float lootMultiplier = campaign != null ? campaign.GetEnemyLootMultiplier(day) : 1f;
            // An endless run keeps the Endless phase even at night.
            Phase = IsEndless ? RunPhase.Endless : RunPhase.Night;
            CharacterNightEnemySpawner[] spawnPoints = ActiveSpawners;
            for (int i = 0; i < spawnPoints.Length; i++)
            {
                if (spawnPoints[i] != null)
                    spawnPoints[i].BeginWave(wave, 1f, i, spawnPoints.Length, healthMultiplier, lootMultiplier);
            }
            EncounterStarted?.Invoke(day, wave);
            debug.Log(this, nameof(RunDirector), $"Day {day} encounter started: " +
                (wave != null && campaign != null ? campaign.GetNightWaveDisplayName(day) : "none") + ".");
        }

        /// <summary>
        /// Fills only references that are still unset. Statistics and achievements are looked for
        /// on this GameObject first and then in the scene. Every call configures the economy with
        /// the current campaign again.
        /// </summary>
        private void ResolveReferences()
        {
            if (enemySpawner == null) enemySpawner = FindObjectOfType<CharacterNightEnemySpawner>(true);
            if (enemySpawners == null || enemySpawners.Length == 0)
                enemySpawners = FindObjectsOfType<CharacterNightEnemySpawner>(true);
            if (economy == null) economy = GetComponent<EconomyController>();
            if (resultFlow == null) resultFlow = FindObjectOfType<RunResultFlow>(true);
            if (statistics == null) statistics = GetComponent<RunStatistics>();
            if (statistics == null) statistics = FindObjectOfType<RunStatistics>(true);
            if (achievementService == null) achievementService = GetComponent<RunAchievementService>();
            if (achievementService == null) achievementService = FindObjectOfType<RunAchievementService>(true);
            if (economy != null && campaign != null) economy.Configure(campaign);
        }

        /// <summary>
        /// Takes the health of the first active objective of kind Home. If there is none, it uses
        /// the health on a HomeStorage, then binds the result and checks whether it is already
        /// dead.
        /// </summary>
        private void ResolveHomeHealth()
        {
            CharacterHealth health = null;
            for (int i = 0; i < EnemyObjective.AllActive.Count; i++)
            {
                EnemyObjective objective = EnemyObjective.AllActive[i];
                if (objective != null && objective.Kind == EnemyObjectiveKind.Home)
                {
                    health = objective.Health;
                    break;
                }
            }
            if (health == null)
            {
                // Fallback when no Home objective is registered.
                HomeStorage storage = FindObjectOfType<HomeStorage>();
                if (storage != null) health = storage.GetComponent<CharacterHealth>();
            }
            BindHomeHealth(health);
            CheckResolvedHomeDestroyed();
        }

        private void CheckResolvedHomeDestroyed()
        {
            if (!homeFailureArmed || settled || homeHealth == null)
                return;
            // An inactive or disabled home is not treated as destroyed, even when it reports that
            // it is not alive.
            if (!homeHealth.isActiveAndEnabled || !homeHealth.gameObject.activeInHierarchy)
                return;
            if (!homeHealth.IsAlive)
                HandleHomeDied(homeHealth, null);
        }

        private void BindHomeHealth(CharacterHealth value)
        {
            // Rebinding the same health is a no-op, so the Died handler is never added twice.
            if (homeHealth == value) return;
            if (homeHealth != null) homeHealth.Died -= HandleHomeDied;
            homeHealth = value;
            if (homeHealth != null) homeHealth.Died += HandleHomeDied;
        }

        private void HandleHomeDied(CharacterHealth health, CharacterAttack source)
        {
            // Deaths reported by a health object other than the one currently bound are ignored.
            if (settled || health != homeHealth) return;
            FailRun(RunSettlementType.HomeDestroyed);
        }

        /// <summary>
        /// Only the first call has any effect. It records the settlement, sets the phase, captures
        /// statistics and achievements, shows the result flow and then raises RunSettled.
        /// </summary>
        private void SettleRun(RunSettlementContext settlement)
        {
            if (settled)
                return;
            settled = true;
            ResolveReferences();
            LastSettlement = settlement;
            Phase = settlement.IsVictory ? RunPhase.Victory : RunPhase.Failed;
            // Without a statistics component, a zeroed snapshot for the settlement day is used
            // instead.
            RunStatisticsSnapshot snapshot = statistics != null
                ? statistics.Capture(settlement.Day)
                : new RunStatisticsSnapshot(0f, 0f, 0f, 0, settlement.Day,
                    Array.Empty<RunDamageBreakdown>(), null);
            IReadOnlyList<RunAchievementDefinition> achievements = achievementService != null
                ? achievementService.EvaluateSettlement(snapshot, settlement)
                : Array.Empty<RunAchievementDefinition>();
            // The last argument offers endless mode only on a victory, and only when the campaign
            // allows it.
            resultFlow?.ShowSettlement(this, campaign, settlement, snapshot, achievements,
                settlement.IsVictory && campaign != null && campaign.AllowEndlessMode);
            RunSettled?.Invoke(settlement, snapshot);
            debug.Log(this, nameof(RunDirector),
                $"Run settled as {settlement.Type} on day {settlement.Day}; " +
                $"damage {snapshot.TotalDamage:F1}, achievements {achievements.Count}.");
        }

        /// <summary>
        /// "run endless" enables endless mode and "run settle [victory]" forces a settlement. Any
        /// other input returns a status line. A forced victory calls SettleRun directly, so RunWon
        /// is not raised.
        /// </summary>
        private string HandleRunCommand(string[] args)
        {
            if (args.Length > 0 && string.Equals(args[0], "endless", StringComparison.OrdinalIgnoreCase))
            {
                ContinueEndless();
                return "Endless mode enabled.";
            }
            if (args.Length > 0 && string.Equals(args[0], "settle", StringComparison.OrdinalIgnoreCase))
            {
                if (settled)
                    return "Run already settled.";
                RunSettlementType type = args.Length > 1 && string.Equals(args[1], "victory", StringComparison.OrdinalIgnoreCase)
                    ? RunSettlementType.Victory
                    : RunSettlementType.GenericFailure;
                SettleRun(new RunSettlementContext(type, CurrentDay));
                return $"Run force-settled as {type} on day {CurrentDay}.";
            }
            return $"Run: day {CurrentDay}, phase {Phase}, endless {IsEndless}.";
        }

        private string HandleWaveCommand(string[] args)
        {
            int day = CurrentDay;
            // With no argument the current day is used. A non-numeric argument or a day below 1
            // returns the usage text, so "wave 3" starts the encounter for day 3.
            if (args.Length > 0 && (!int.TryParse(args[0], out day) || day < 1))
                return "Usage: wave [day].";
            BeginEncounter(day);
            return $"Started wave for day {day}.";
        }

        /// <summary>
        /// Draws the GM status labels, totals AliveCount across the active spawners, and offers
        /// buttons that start the current wave or enable endless mode.
        /// </summary>
        private void DrawGm()
        {
            CampaignDayDefinition definition = campaign != null ? campaign.GetEncounterDay(CurrentDay) : null;
            GUILayout.Label($"Day: {CurrentDay}  Phase: {Phase}");
            GUILayout.Label($"Encounter: {(definition != null ? definition.EncounterRank.ToString() : "none")}");
            GUILayout.Label($"Wave: {(definition != null && definition.Wave != null && campaign != null ? campaign.GetNightWaveDisplayName(CurrentDay) : "none")}");
            int alive = 0;
            CharacterNightEnemySpawner[] registries = ActiveSpawners;
            for (int i = 0; i < registries.Length; i++)
                if (registries[i] != null)
                    alive += registries[i].AliveCount;
            GUILayout.Label($"Alive: {alive}");
            if (GUILayout.Button("Start current wave"))
                BeginEncounter(CurrentDay);
            if (!IsEndless && GUILayout.Button("Enable endless mode"))
                ContinueEndless();
        }

        /// <summary>
        /// Builds a new array on each call. The first pass counts the active spawners and the
        /// second fills an array of exactly that size, which is then sorted by SpawnPointId,
        /// ignoring case, so spawner indices stay stable. When the array is non-empty but nothing
        /// in it is active, the result is empty and the single fallback is not used.
        /// </summary>
        private CharacterNightEnemySpawner[] ActiveSpawners
        {
            get
            {
                if (enemySpawners != null && enemySpawners.Length > 0)
                {
                    int count = 0;
                    for (int i = 0; i < enemySpawners.Length; i++)
                        if (enemySpawners[i] != null && enemySpawners[i].isActiveAndEnabled)
                            count++;
                    CharacterNightEnemySpawner[] result = new CharacterNightEnemySpawner[count];
                    int cursor = 0;
                    for (int i = 0; i < enemySpawners.Length; i++)
                    {
                        CharacterNightEnemySpawner spawner = enemySpawners[i];
                        if (spawner != null && spawner.isActiveAndEnabled)
                            result[cursor++] = spawner;
                    }
                    Array.Sort(result, (left, right) =>
                        string.Compare(left.SpawnPointId, right.SpawnPointId, StringComparison.OrdinalIgnoreCase));
                    return result;
                }
                return enemySpawner != null && enemySpawner.isActiveAndEnabled
                    ? new[] { enemySpawner }
                    : Array.Empty<CharacterNightEnemySpawner>();
            }
        }
    }
}
