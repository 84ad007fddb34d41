/*
 * Runs the coin economy of a run: it pays each completed night's reward into the player's
 * inventory once and collects the loan repayments the campaign schedules, plus an optional endless
 * schedule. When no collection is pending, Update follows the next outstanding repayment and
 * raises HUD reminders as time milestones pass. Once the estimated real time to the collection
 * hour fits inside the countdown window, it starts a countdown, and CollectLoan runs when that
 * countdown reaches zero. Each settled day is stored in collectedLoans, which stops the same day
 * from being collected, prepaid or counted down twice, and is saved and restored through
 * RunSaveData. A failed payment takes all remaining coins and then either ends the run or damages
 * the home.
 */
using System;
using System.Collections.Generic;
using Fenberio.Combat;
using Fenberio.Core;
using Fenberio.Gameplay;
using Fenberio.Inventory;
using UnityEngine;

namespace Fenberio.Economy
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Economy/Economy Controller")]
    public sealed class EconomyController : MonoBehaviour
    {
        /// <summary>
        /// Set to whichever controller was enabled last, and cleared on disable only if it still
        /// points at this one.
        /// </summary>
        public static EconomyController Instance { get; private set; }
        /// <summary>
        /// Arguments are the clamped night day and the coins granted; raised only when a positive
        /// reward actually reached an inventory.
        /// </summary>
        public static event Action<int, int> NightRewardGranted;
        /// <summary>
        /// Arguments are day, required amount and whether it was paid; raised by CollectLoan for
        /// each first-time collection of a positive amount, including failed ones.
        /// </summary>
        public static event Action<int, int, bool> LoanCollected;
        /// <summary>
        /// Raised by TryPrepayLoan after the coins have been spent.
        /// </summary>
        public static event Action<int, int> LoanPrepaid;
        public static event Action<int, int, LoanReminderMilestone> LoanReminderReached;
        /// <summary>
        /// Raised from PublishCountdown on every countdown update, not only when the displayed
        /// second changes.
        /// </summary>
        public static event Action<int, int, float> LoanCountdownChanged;
        /// <summary>
        /// Raised only when the settled day was the pending countdown day, whether it was settled
        /// by collection or by prepayment.
        /// </summary>
        public static event Action<int, bool> LoanCollectionResolved;

        [SerializeField] private CampaignDefinition campaign;
        [SerializeField] private CharacterInventory playerInventory;
        [SerializeField] private CharacterHealth homeHealth;
        /// <summary>
        /// EndRun ends the run through RunDirector when one exists; any other mode damages the home
        /// by insufficientPaymentHomeDamage instead.
        /// </summary>
        [SerializeField] private LoanFailureMode loanFailureMode = LoanFailureMode.EndRun;
        [SerializeField, Min(0f)] private float insufficientPaymentHomeDamage = 10f;
        [Header("还款倒计时")]
        [Tooltip("在天亮收款前多少现实秒开始显示倒计时。倒计时会随暂停停住，并根据当前游戏倍速校准，确保归零时正好天亮。")]
        [SerializeField, Min(1f)] private float collectionCountdownSeconds = 30f;
        [Tooltip("距离还款节点的阶段提醒在 HUD 中显示多久。")]
        [SerializeField, Min(0.1f)] private float reminderDisplaySeconds = 3f;
        [Header("Debug")]
        [SerializeField] private FeatureDebugSettings debug = new FeatureDebugSettings();
        /// <summary>
        /// The same key registers and unregisters the GM panel drawer.
        /// </summary>
        private const string GmKey = "Economy / Loan";
        public int LastNightReward { get; private set; }
        public int LastLoanPayment { get; private set; }
        /// <summary>
        /// Starts true, so it reads as paid until a collection fails.
        /// </summary>
        public bool LastLoanPaid { get; private set; } = true;
        /// <summary>
        /// A pending day of 0 means no countdown is running; every positive value is a countdown in
        /// progress.
        /// </summary>
        public bool IsLoanCountdownActive => pendingLoanDay > 0;
        public int PendingLoanDay => pendingLoanDay;
        /// <summary>
        /// Maps the pending night to the calendar day of its collection, for example pending day 4
        /// gives 5, and no pending loan gives 0.
        /// </summary>
        public int PendingLoanCollectionDay => GetCollectionDayForCompletedNight(pendingLoanDay);
        public int PendingLoanAmount => pendingLoanAmount;
        public float LoanCountdownRemainingSeconds => Mathf.Max(0f, pendingLoanRemainingSeconds);
        public float CollectionCountdownSeconds => Mathf.Max(1f, collectionCountdownSeconds);
        /// <summary>
        /// Falls back to hour 6 when no TimeController exists.
        /// </summary>
        public float CollectionHour => TimeController.Instance != null ? TimeController.Instance.NightEndHour : 6f;

        /// <summary>
        /// Nights whose reward has been paid; a night is added only after coins are actually
        /// granted.
        /// </summary>
        private readonly HashSet<int> rewardedNights = new HashSet<int>();
        /// <summary>
        /// Settled repayments by completed-night day: true means paid, false means defaulted. Any
        /// key here counts as settled for every lookup in this class.
        /// </summary>
        private readonly Dictionary<int, bool> collectedLoans = new Dictionary<int, bool>();
        /// <summary>
        /// Keys have the form "day:milestone", so each reminder fires at most once per due day,
        /// even across frames or schedule resets.
        /// </summary>
        private readonly HashSet<string> sentReminders = new HashSet<string>();
        /// <summary>
        /// Positive infinity means no earlier sample, so the next reminder check treats every
        /// threshold above the current time as crossed.
        /// </summary>
        private float previousRemainingGameHours = float.PositiveInfinity;
        private int observedLoanDay;
        private int pendingLoanDay;
        private int pendingLoanAmount;
        /// <summary>
        /// Real seconds left, kept at zero or above by every writer.
        /// </summary>
        private float pendingLoanRemainingSeconds;
        private int lastCountdownSecond = -1;
        /// <summary>
        /// True when the countdown is recomputed from game time every frame, false when it simply
        /// counts down unscaled real time.
        /// </summary>
        private bool pendingLoanTracksDawn;
        /// <summary>
        /// Changes the loan amounts that GetLoanPayment reads from the campaign and switches
        /// TryGetNextEndlessLoan on.
        /// </summary>
        private bool endlessScheduleEnabled;
        private const string CountdownFeedbackKey = "economy.loan.countdown";

        /// <summary>
        /// Besides publishing Instance, this registers the GM drawer and the "coins" command and
        /// looks up any missing scene references.
        /// </summary>
        private void OnEnable()
        { Instance = this; GMPanel.RegisterCustomDrawer("World", GmKey, DrawGm); GMCommandRegistry.Register("coins", "coins [amount]", "show or set player coins", HandleCoinsCommand); ResolveReferences(); }
        private void OnDisable()
        {
            GMPanel.UnregisterCustomDrawer(GmKey);
            // Removes any countdown banner still on the HUD, so none is left behind when the
            // controller goes away.
            Fenberio.UI.HudFeedback.ClearPersistent(CountdownFeedbackKey);
            if (Instance == this) Instance = null;
        }

        private void Update()
        {
            // Stops the countdown and reminders from running outside play mode.
            if (!Application.isPlaying) return;
            // Only one of the two runs per frame. Once a countdown starts, reminders stop until it
            // is settled. Unscaled delta keeps a fixed-length countdown in real seconds whatever
            // Time.timeScale is.
            if (IsLoanCountdownActive) UpdateLoanCountdown(Time.unscaledDeltaTime);
            else UpdateLoanReminders();
        }

        public void Configure(CampaignDefinition definition)
        { bool campaignChanged = campaign != definition; campaign = definition; if (campaignChanged) endlessScheduleEnabled = false; }
        public void SetEndlessMode(bool enabled)
        { endlessScheduleEnabled = enabled;
            // Reminder tracking starts over for the changed schedule.
            observedLoanDay = 0; previousRemainingGameHours = float.PositiveInfinity; }

        public int GrantNightReward(int day)
        {
            // Days below 1 are treated as day 1. A night is marked as rewarded only when a
            // positive reward reaches an inventory, so a zero reward or a missing inventory can be
            // granted again later.
            int safeDay=Mathf.Max(1,day); if(rewardedNights.Contains(safeDay)) return 0; ResolveReferences();
            int reward = campaign != null ? campaign.GetNightReward(safeDay) : 0;
            if(reward <= 0 || playerInventory == null) return 0;
            rewardedNights.Add(safeDay); playerInventory.AddCoins(reward); LastNightReward = reward; NightRewardGranted?.Invoke(safeDay,reward);
            debug.Log(this,nameof(EconomyController),$"Night {safeDay} reward: {reward} coins."); return reward;
        }

        public bool CollectLoan(int day)
        {
            // A day already in collectedLoans returns its stored result without spending again.
            // For example, a second call for a defaulted day returns false without charging or
            // penalising anything.
            int safeDay=Mathf.Max(1,day); if(collectedLoans.TryGetValue(safeDay,out bool settled)) return settled; int required=GetLoanPayment(safeDay);
            // A day with nothing owed counts as paid but is not recorded, so it never enters saves
            // or debt totals.
            if(required<=0) return true; ResolveReferences(); LastLoanPayment=required;
            // Payment is all or nothing: TrySpendCoins either covers the full amount here or the
            // branch below runs.
            LastLoanPaid=playerInventory!=null && playerInventory.TrySpendCoins(required);
            if(LastLoanPaid) debug.Log(this,nameof(EconomyController),$"Night {safeDay} settlement collected {required} coins.");
            else
            {
                // Coins are read before they are drained so that the penalty context and the log
                // report how much the player had.
                int available=playerInventory!=null ? playerInventory.Coins : 0;
                // 现金不足时按设计扣光现有金币，再立刻结算惩罚。
                if(available>0) playerInventory.TrySpendCoins(available);
                // Mark the day as settled before the penalty so a re-entrant collection returns early.
                collectedLoans[safeDay] = false;
                // Runs before the events below, so listeners see the run already failed or the
                // home already damaged.
                ApplyLoanFailure(safeDay,required,available);
            }
            // Checked before the final write, because ClearPendingLoan resets pendingLoanDay.
            bool settledPendingLoan=pendingLoanDay==safeDay;
            collectedLoans[safeDay]=LastLoanPaid;
            if(settledPendingLoan)
                ClearPendingLoan();
            // Raised before LoanCollectionResolved, so listeners see the settlement before the
            // countdown is closed.
            LoanCollected?.Invoke(safeDay,required,LastLoanPaid);
            if(settledPendingLoan) LoanCollectionResolved?.Invoke(safeDay,LastLoanPaid);
            return LastLoanPaid;
        }

        /// <summary>
        /// Starts the final countdown to the repayment night's collection time. Re-entry is
        /// harmless; the same final account can never start twice.
        /// </summary>
        public bool BeginLoanCollection(int day)
        { return BeginLoanCollection(day, CollectionCountdownSeconds, false); }

        /// <summary>
        /// Returns true when this day is already the pending countdown, and false when it is
        /// settled or owes nothing. Starting a new countdown replaces any other pending day.
        /// </summary>
        private bool BeginLoanCollection(int day,float initialSeconds,bool trackDawn)
        {
            int safeDay = Mathf.Max(1, day);
            if(pendingLoanDay == safeDay) return true;
            // Stops a settled day, paid or defaulted, from being counted down again.
            if(collectedLoans.ContainsKey(safeDay)) return false;
            int required = GetLoanPayment(safeDay);
            if(required <= 0) return false;
            pendingLoanDay = safeDay; pendingLoanAmount = required;
            // Clamping caps a dawn-based estimate at the window length, for example 42 seconds
            // becomes 30 with the default window.
            pendingLoanRemainingSeconds = Mathf.Clamp(initialSeconds,0f,CollectionCountdownSeconds);
            lastCountdownSecond = -1;
            // Publishing at once puts the banner on screen before the first Update tick.
            pendingLoanTracksDawn = trackDawn; PublishCountdown();
            debug.Log(this,nameof(EconomyController),$"Day {safeDay} collection countdown started: "
                + $"{pendingLoanRemainingSeconds:F1} real seconds" + (trackDawn ? ", synchronized to dawn." : "."));
            return true;
        }

        /// <summary>
        /// Stores settled days as signed values: paid day 3 becomes 3 and defaulted day 5 becomes
        /// -5. Countdown state is copied as it is, so a restored save can resume a collection in
        /// progress.
        /// </summary>
        public void CaptureProgress(RunSaveData data)
        {
            if(data==null) return;
            data.collectedLoanDays.Clear();
            foreach(KeyValuePair<int,bool> entry in collectedLoans)
                data.collectedLoanDays.Add(entry.Value ? entry.Key : -entry.Key);
            // The list is cleared first so that repeated captures into the same data don't add
            // duplicates.
            data.rewardedNights.Clear(); data.rewardedNights.AddRange(rewardedNights);
            data.pendingLoanDay = pendingLoanDay;
            data.pendingLoanAmount = pendingLoanAmount;
            data.pendingLoanRemainingSeconds = pendingLoanRemainingSeconds;
        }

        /// <summary>
        /// Replaces all economy state with the saved state, decoding the signed day list written by
        /// CaptureProgress.
        /// </summary>
        public void RestoreProgress(RunSaveData data)
        {
            if(data==null) return;
            collectedLoans.Clear();
            for(int i=0;i<data.collectedLoanDays.Count;i++)
            {
                // Zero carries no day and no sign, so it is skipped. A repeated day keeps the last
                // value read.
                int value=data.collectedLoanDays[i]; if(value==0) continue;
                collectedLoans[Mathf.Abs(value)] = value>0;
            }
            rewardedNights.Clear();
            for(int i=0;i<data.rewardedNights.Count;i++) rewardedNights.Add(data.rewardedNights[i]);
            pendingLoanDay=data.pendingLoanDay;
            pendingLoanAmount=data.pendingLoanAmount;
            // Negative saved times are clamped to 0, so a restored pending loan with no time left
            // is collected on the next Update.
            pendingLoanRemainingSeconds=Mathf.Max(0f,data.pendingLoanRemainingSeconds);
            // Reminder progress is not saved, so it starts over. The dedup keys are cleared too,
            // so milestones already passed may be shown again.
            sentReminders.Clear(); observedLoanDay=0; previousRemainingGameHours=float.PositiveInfinity;
            // Resetting the last shown second makes the next publish refresh the HUD banner.
            lastCountdownSecond=-1;
            if(pendingLoanDay>0) PublishCountdown();
        }

        /// <summary>
        /// The reward is granted first, so a night's reward can help pay that night's repayment.
        /// </summary>
        public bool SettleCompletedNight(int day) { GrantNightReward(day); return CollectLoan(day); }

        /// <summary>
        /// Finds the earliest unsettled repayment strictly after afterDay, comparing the campaign's
        /// authored days with the next endless one. For example, with loans on days 3 and 7, day 3
        /// already settled, and afterDay 2, the result is day 7.
        /// </summary>
        public bool TryGetNextLoan(int afterDay,out int dueDay,out int amount)
        {
            dueDay = 0; amount = 0; if(campaign==null) return false;
            int minimumDay = Mathf.Max(0,afterDay);
            for(int i=0;i<campaign.Days.Count;i++)
            {
                // Skips null entries, days not after the limit, days with nothing owed, and days
                // already settled.
                CampaignDayDefinition day=campaign.Days[i]; if(day==null || day.Day<=minimumDay || day.LoanPayment<=0 || collectedLoans.ContainsKey(day.Day)) continue;
                if(dueDay<=0 || day.Day<dueDay) { dueDay=day.Day; amount=day.LoanPayment; }
            }
            // Endless repayment wins only when it falls strictly earlier than the best authored
            // day found.
            if(TryGetNextEndlessLoan(minimumDay,out int endlessDay,out int endlessAmount) && (dueDay<=0 || endlessDay<dueDay))
            {
                dueDay=endlessDay; amount=endlessAmount;
            }
            return dueDay>0;
        }

        /// <summary>
        /// Uses currentDay - 1 as the limit, so the current day's own night is included. On day 4
        /// this looks at day 4 and later.
        /// </summary>
        public bool TryGetNextUpcomingLoan(out int dueDay,out int amount)
        { int currentDay = TimeController.Instance != null ? TimeController.Instance.DayIndex : 1; return TryGetNextLoan(Mathf.Max(0,currentDay-1),out dueDay,out amount); }

        /// <summary>
        /// Returns the player's current nominal liability: every unsettled authored repayment
        /// after the given day plus the next endless repayment, if any.
        /// </summary>
        public int GetOutstandingDebt(int afterDay)
        {
            // With no campaign there is no debt, because even endless loans come from the
            // campaign.
            if(campaign == null) return 0;
            int minimumDay = Mathf.Max(0,afterDay), total = 0;
            for(int i=0;i<campaign.Days.Count;i++)
            {
                CampaignDayDefinition day=campaign.Days[i];
                if(day!=null && day.Day>minimumDay && day.LoanPayment>0 && !collectedLoans.ContainsKey(day.Day))
                    total+=day.LoanPayment;
            }
            // Only one endless cycle is added, even if several cycles lie ahead.
            if(TryGetNextEndlessLoan(minimumDay,out _,out int endlessAmount))
                total+=endlessAmount;
            return total;
        }

        /// <summary>Outstanding debt from today on, counted like TryGetNextUpcomingLoan.</summary>
        public int GetOutstandingDebt()
        { int currentDay = TimeController.Instance != null ? TimeController.Instance.DayIndex : 1; return GetOutstandingDebt(Mathf.Max(0,currentDay-1)); }

        /// <summary>Pay the next upcoming repayment immediately.</summary>
        public bool TryPrepayNextLoan(int afterDay,out int dueDay,out int amount)
        {
            // Prepays only the earliest upcoming loan. When the coins don't cover it, nothing is
            // spent and false is returned.
            if(!TryGetNextLoan(afterDay,out dueDay,out amount)) return false;
            return TryPrepayLoan(dueDay,out amount);
        }

        /// <summary>
        /// Outstanding means a positive amount owed and no settlement recorded; a defaulted day is
        /// no longer outstanding.
        /// </summary>
        public bool IsLoanOutstanding(int completedNightDay,out int amount)
        { int safeDay=Mathf.Max(1,completedNightDay); amount=GetLoanPayment(safeDay); return amount>0 && !collectedLoans.ContainsKey(safeDay); }

        /// <summary>
        /// A calendar day collects the previous night's loan. Calendar day 1 maps to night 0 and so
        /// never has a collection.
        /// </summary>
        public bool IsLoanCollectionScheduled(int calendarDay)
        { int nightDay=Mathf.Max(1,calendarDay)-1; return nightDay>0 && IsLoanOutstanding(nightDay,out _); }

        /// <summary>
        /// Settles a specific outstanding repayment in advance. Paid loans can no longer fail on
        /// their original deadline, and the change is saved with ordinary campaign progress.
        /// </summary>
        public bool TryPrepayLoan(int completedNightDay,out int amount)
        {
            int safeDay=Mathf.Max(1,completedNightDay);
            if(!IsLoanOutstanding(safeDay,out amount)) return false;
            ResolveReferences();
            // A failed spend leaves the state unchanged, with no partial payment and no failure
            // penalty.
            if(playerInventory==null || !playerInventory.TrySpendCoins(amount)) return false;
            bool settledPendingLoan = pendingLoanDay==safeDay;
            // Recorded as paid, so a countdown or CollectLoan for this day later returns true
            // without charging.
            collectedLoans[safeDay]=true;
            if(settledPendingLoan) ClearPendingLoan();
            LastLoanPayment=amount; LastLoanPaid=true; LoanPrepaid?.Invoke(safeDay,amount);
            if(settledPendingLoan) LoanCollectionResolved?.Invoke(safeDay,true);
            debug.Log(this,nameof(EconomyController),$"Prepaid day {safeDay} loan: {amount} coins.");
            return true;
        }

        /// <summary>
        /// Without a TimeController it measures from day 1 at hour 0.
        /// </summary>
        public float GetRemainingGameHoursToLoan(int dueDay)
        {
            TimeController time = TimeController.Instance;
            int currentDay = time != null ? time.DayIndex : 1;
            float currentHour = time != null ? time.timeOfDay : 0f;
            return CalculateRemainingGameHours(dueDay,currentDay,currentHour,CollectionHour);
        }

        /// <summary>
        /// For example, completed night 3 is collected on day 4. Values of 0 or less map to 0,
        /// meaning no collection.
        /// </summary>
        public static int GetCollectionDayForCompletedNight(int completedNightDay)
        {
            // A night becomes complete at dawn of the next calendar day; its
            // repayment is therefore collected during that following night.
            return completedNightDay <= 0 ? 0 : completedNightDay + 1;
        }

        /// <summary>
        /// Both points are counted on a timeline whose days start at the collection hour. For
        /// example, due day 3, collection hour 6, current day 3 at 22:00: target 3*24+6=78, current
        /// 48+6+16=70, giving 8 hours.
        /// </summary>
        public static float CalculateRemainingGameHours(int dueDay,int currentDay,float currentHour,float collectionHour)
        {
            float safeCollectionHour=Mathf.Repeat(collectionHour,24f);
            float target = Mathf.Max(1,dueDay)*24f + safeCollectionHour;
            // Hours before the collection hour wrap forward within the same day index. For
            // example, day 3 at 02:00 gives 48+6+20=74, leaving 4 hours to target 78.
            float current = (Mathf.Max(1,currentDay)-1)*24f + safeCollectionHour + Mathf.Repeat(currentHour-safeCollectionHour,24f);
            return target-current;
        }

        /// <summary>Advances only the economy collection countdown; used by non-frame validation.</summary>
        public void AdvanceLoanCountdownForTesting(float unscaledSeconds)
        { UpdateLoanCountdown(Mathf.Max(0f,unscaledSeconds)); }

        /// <summary>
        /// If the mode is EndRun but no RunDirector exists, the home takes damage equal to its full
        /// MaxHealth instead. Every other mode uses the configured damage.
        /// </summary>
        private void ApplyLoanFailure(int day,int required,int available)
        {
            ResolveReferences();
            bool endsRun=false; float homeDamage=0f;
            if(loanFailureMode==LoanFailureMode.EndRun && RunDirector.Instance!=null)
            {
                RunDirector.Instance.FailRun(new RunSettlementContext(RunSettlementType.LoanDefault,day,required,available));
                endsRun=true;
            }
            else
            {
                // The configured damage is clamped to zero or above, so a negative Inspector value
                // deals no damage.
                homeDamage=loanFailureMode==LoanFailureMode.EndRun && homeHealth!=null ? homeHealth.MaxHealth : Mathf.Max(0f,insufficientPaymentHomeDamage);
                homeHealth?.TakeDamage(homeDamage,null);
            }
            if(debug!=null && debug.LogEvents)
                Debug.LogWarning($"[{nameof(EconomyController)}] Day {day} loan failed: required {required}, "
                    + $"available {available}; "+(endsRun ? "run ended directly." : $"home damage {homeDamage:F1}."),this);
        }

        /// <summary>
        /// Reads the amount from the campaign, including endless repayments when that schedule is
        /// on; with no campaign, nothing is owed.
        /// </summary>
        private int GetLoanPayment(int completedDay)
        {
            return campaign != null ? campaign.GetLoanPayment(completedDay,endlessScheduleEnabled) : 0;
        }

        /// <summary>
        /// Gives nothing unless endless mode is on here, allowed by the campaign, and enabled in
        /// its repayment settings.
        /// </summary>
        private bool TryGetNextEndlessLoan(int afterDay,out int dueDay,out int amount)
        {
            dueDay = 0; amount = 0;
            if(!endlessScheduleEnabled || campaign==null || !campaign.AllowEndlessMode || !campaign.EndlessRepayment.Enabled) return false;
            CampaignEndlessRepaymentSettings endless=campaign.EndlessRepayment;
            int minimumDay=Mathf.Max(0,afterDay);
            // Estimates the first cycle that could fall after the limit. For example, with 10
            // campaign days, a 5-day cycle and afterDay 17, this gives (17-10)/5+1 = 2.
            int cycle = Mathf.Max(0,minimumDay-campaign.TotalDays)/endless.CycleDays + 1;
            dueDay = endless.GetDueDay(campaign.TotalDays,cycle);
            // Steps forward past due days that aren't after the limit or that are already settled.
            while(dueDay<=minimumDay || collectedLoans.ContainsKey(dueDay))
            {
                cycle++; dueDay=endless.GetDueDay(campaign.TotalDays,cycle);
            }
            // The amount belongs to the cycle finally chosen, and a cycle that owes nothing makes
            // the whole lookup fail.
            amount=endless.EvaluateTarget(cycle);
            return amount>0;
        }
        /// <summary>
        /// Called each frame while a countdown is pending; also called directly by
        /// AdvanceLoanCountdownForTesting.
        /// </summary>
        private void UpdateLoanCountdown(float unscaledDeltaTime)
        {
            if(!IsLoanCountdownActive) return;
            // Dawn-based countdowns are recomputed from game time instead of subtracting, so they
            // follow speed changes.
            if(pendingLoanTracksDawn && TimeController.Instance!=null)
            {
                float remainingGameHours=GetRemainingGameHoursToLoan(pendingLoanDay);
                float realSeconds=EstimateRealSecondsUntilCollection(remainingGameHours);
                // A paused or stopped clock gives infinity, so the previous value stays and the
                // countdown freezes.
                if(!float.IsInfinity(realSeconds)) pendingLoanRemainingSeconds=Mathf.Max(0f,realSeconds);
            }
            else
                pendingLoanRemainingSeconds = Mathf.Max(0f,pendingLoanRemainingSeconds - Mathf.Max(0f,unscaledDeltaTime));
            PublishCountdown();
            // Collection happens on the first update that reaches zero; CollectLoan then clears
            // the pending state.
            if(pendingLoanRemainingSeconds>0f) return;
            int day=pendingLoanDay;
            CollectLoan(day);
        }
        /// <summary>
        /// The HUD text updates only when the rounded-up second changes, while the change event
        /// fires on every call.
        /// </summary>
        private void PublishCountdown()
        {
            // Rounds up, so 4.2 seconds shows as 5; the banner switches to the error tone at 5 or
            // below.
            int displaySeconds = Mathf.CeilToInt(pendingLoanRemainingSeconds);
            if(displaySeconds != lastCountdownSecond)
            {
                lastCountdownSecond = displaySeconds;
                Fenberio.UI.HudFeedback.SetPersistent(CountdownFeedbackKey,
                    $"还款倒计时：{displaySeconds}",
                    displaySeconds <= 5 ? Fenberio.UI.HudFeedbackTone.Error : Fenberio.UI.HudFeedbackTone.Warning,
                    100);
            }
            LoanCountdownChanged?.Invoke(pendingLoanDay,pendingLoanAmount,pendingLoanRemainingSeconds);
        }
        /// <summary>
        /// Resets every piece of countdown state, including the dawn flag, and removes the HUD
        /// banner.
        /// </summary>
        private void ClearPendingLoan()
        {
            pendingLoanDay=0; pendingLoanAmount=0; pendingLoanRemainingSeconds=0f;
            lastCountdownSecond=-1; pendingLoanTracksDawn=false;
            Fenberio.UI.HudFeedback.ClearPersistent(CountdownFeedbackKey);
        }
        /// <summary>
        /// Runs only while no countdown is pending; it either starts one or raises milestone
        /// reminders.
        /// </summary>
        private void UpdateLoanReminders()
        {
            if(!TryGetNextUpcomingLoan(out int dueDay,out int amount))
            { observedLoanDay=0; previousRemainingGameHours=float.PositiveInfinity; return; }
            float remainingGameHours=GetRemainingGameHoursToLoan(dueDay);
            // A due time already passed gives no reminder and no countdown.
            if(remainingGameHours<=0f) return;
            if(observedLoanDay!=dueDay)
            {
                observedLoanDay=dueDay;
                // A new due day restarts the crossing history, so the next check reports the
                // closest milestone at or above the time left.
                previousRemainingGameHours=float.PositiveInfinity;
            }
            float realSeconds=EstimateRealSecondsUntilCollection(remainingGameHours);
            // Once the estimated real time fits in the window, a dawn-based countdown starts with
            // that estimate, so it reaches zero at the collection hour.
            if(!float.IsInfinity(realSeconds) && realSeconds<=CollectionCountdownSeconds)
            {
                BeginLoanCollection(dueDay,realSeconds,true);
                return;
            }
            if(!TryGetCrossedReminder(previousRemainingGameHours,remainingGameHours,out LoanReminderMilestone milestone))
            { previousRemainingGameHours=remainingGameHours; return; }
            previousRemainingGameHours=remainingGameHours;
            // A milestone shown before for this due day is skipped, though the sampled hours above
            // are still updated.
            string key=$"{dueDay}:{milestone}"; if(!sentReminders.Add(key)) return;
            LoanReminderReached?.Invoke(dueDay,amount,milestone);
            Fenberio.UI.HudFeedback.Show($"第 {GetCollectionDayForCompletedNight(dueDay)} 天 "
                +$"{FormatHour(CollectionHour)} 需还款 {amount} 金币，{FormatReminder(milestone)}",Fenberio.UI.HudFeedbackTone.Warning,reminderDisplaySeconds);
        }

        /// <summary>
        /// Returns infinity when there is no TimeController, when time is paused, or when speed is
        /// near zero, so callers neither start nor move a countdown.
        /// </summary>
        private float EstimateRealSecondsUntilCollection(float remainingGameHours)
        {
            TimeController time=TimeController.Instance;
            if(time==null || time.IsPaused || time.timeSpeedMultiplier<=0.0001f) return float.PositiveInfinity;
            return CalculateRealSecondsUntilCollection(time.timeOfDay,remainingGameHours,time.NightStartHour,time.NightEndHour,
                time.DayDurationSeconds,time.NightDurationSeconds,time.timeSpeedMultiplier);
        }

        /// <summary>
        /// Walks game time forward through alternating day and night spans, turning each span into
        /// real seconds at that phase's rate, divided by the speed.
        /// </summary>
        private static float CalculateRealSecondsUntilCollection(float currentHour,float remainingGameHours,
            float nightStartHour,float nightEndHour,float dayDurationSeconds,float nightDurationSeconds,float speedMultiplier)
        {
            float speed=Mathf.Max(0f,speedMultiplier);
            if(remainingGameHours<=0f) return 0f;
            if(speed<=0.0001f) return float.PositiveInfinity;
            float safeNightStart=Mathf.Repeat(nightStartHour,24f), safeNightEnd=Mathf.Repeat(nightEndHour,24f);
            // Night length wraps past midnight: start 18, end 6 gives 12 hours. Equal start and
            // end count as a 24-hour night.
            float nightDuration=Mathf.Repeat(safeNightEnd-safeNightStart,24f);
            if(Mathf.Approximately(nightDuration,0f)) nightDuration=24f;
            float dayDuration=Mathf.Max(0.0001f,24f-nightDuration);
            // Rates are game hours per real second. For example, 12 day hours over 120 seconds
            // gives 0.1.
            float dayRate=dayDuration/Mathf.Max(0.0001f,dayDurationSeconds);
            float nightRate=nightDuration/Mathf.Max(0.0001f,nightDurationSeconds);
            float cursor=Mathf.Repeat(currentHour,24f);
            float remaining=remainingGameHours;
            float seconds=0f;
            int safety=0;
            // The counter caps the walk at 512 spans; an unfinished walk returns infinity.
            while(remaining>0.0001f && safety++<512)
            {
                bool isNight=safeNightStart<safeNightEnd
                    ? cursor>=safeNightStart && cursor<safeNightEnd
                    : cursor>=safeNightStart || cursor<safeNightEnd;
                // Hours until this phase ends. For example, at 22:00 in an 18-to-6 night this is
                // 8, which takes 160 seconds at 0.05 per second and speed 1.
                float boundary=Mathf.Repeat((isNight ? safeNightEnd : safeNightStart)-cursor,24f);
                // At an exact boundary, the span uses the whole phase length so the loop still
                // moves forward.
                if(boundary<=0.0001f) boundary=isNight ? nightDuration : dayDuration;
                float chunk=Mathf.Min(remaining,boundary);
                float rate=isNight ? nightRate : dayRate;
                seconds += chunk/Mathf.Max(0.0001f,rate*speed);
                remaining -= chunk;
                cursor=Mathf.Repeat(cursor+chunk,24f);
            }
            return remaining>0.0001f ? float.PositiveInfinity : seconds;
        }

        /// <summary>
        /// Scans every threshold and keeps the last one crossed, which is the smallest. For
        /// example, going from 50 to 11 hours crosses 48, 24 and 12, giving TwelveHours. It is
        /// false when no threshold lies in (current, previous].
        /// </summary>
        public static bool TryGetCrossedReminder(float previousHours,float currentHours,out LoanReminderMilestone milestone)
        {
            float[] thresholds = {48f,24f,12f,6f,3f,1f};
            LoanReminderMilestone[] values = {LoanReminderMilestone.TwoDays,LoanReminderMilestone.OneDay,LoanReminderMilestone.TwelveHours,
                LoanReminderMilestone.SixHours,LoanReminderMilestone.ThreeHours,LoanReminderMilestone.OneHour};
            milestone = LoanReminderMilestone.TwoDays;
            bool crossed=false;
            for(int i=0;i<thresholds.Length;i++)
            {
                // A threshold counts as crossed when current is at or below it and previous was
                // above it.
                if(currentHours>thresholds[i] || previousHours<=thresholds[i]) continue;
                milestone=values[i]; crossed=true;
            }
            return crossed;
        }

        /// <summary>
        /// Any value not listed, including OneHour, falls to the default text.
        /// </summary>
        private static string FormatReminder(LoanReminderMilestone milestone)
        {
            switch(milestone)
            {
                case LoanReminderMilestone.TwoDays: return "还剩 2 天";
                case LoanReminderMilestone.OneDay: return "还剩 1 天";
                case LoanReminderMilestone.TwelveHours: return "还剩 12 小时";
                case LoanReminderMilestone.SixHours: return "还剩 6 小时";
                case LoanReminderMilestone.ThreeHours: return "还剩 3 小时";
                default: return "还剩 1 小时";
            }
        }

        /// <summary>
        /// Wraps into 0 to 24 and drops fractional minutes: 6.5 gives "06:30" and 25 gives "01:00".
        /// </summary>
        public static string FormatHour(float hour)
        { float safeHour=Mathf.Repeat(hour,24f); int wholeHour=Mathf.FloorToInt(safeHour); int minute=Mathf.FloorToInt((safeHour-wholeHour)*60f); return $"{wholeHour:00}:{minute:00}"; }

        /// <summary>
        /// Fills in only the references that are missing. The player inventory is the first one
        /// whose object has Player-faction health, and the home is the first active Home
        /// objective's health.
        /// </summary>
        private void ResolveReferences()
        {
            if(playerInventory==null)
            {
                CharacterInventory[] inventories=FindObjectsOfType<CharacterInventory>();
                for(int i=0;i<inventories.Length;i++)
                {
                    CharacterHealth health=inventories[i].GetComponent<CharacterHealth>();
                    if(health!=null && health.Faction==CombatFaction.Player) { playerInventory=inventories[i]; break; }
                }
            }
            if(homeHealth==null)
                for(int i=0;i<EnemyObjective.AllActive.Count;i++)
                {
                    EnemyObjective objective=EnemyObjective.AllActive[i];
                    if(objective!=null && objective.Kind==EnemyObjectiveKind.Home) { homeHealth=objective.Health; break; }
                }
        }

        /// <summary>
        /// With no arguments it reports the balance; a negative or non-numeric amount returns the
        /// usage text.
        /// </summary>
        private string HandleCoinsCommand(string[] args)
        {
            ResolveReferences(); if(playerInventory==null) return "No player inventory.";
            if(args.Length==0) return $"Coins: {playerInventory.Coins}.";
            if(!int.TryParse(args[0],out int amount) || amount<0) return "Usage: coins [amount].";
            // Sets the balance by adding the difference: 120 coins with "coins 50" adds -70.
            playerInventory.AddCoins(amount-playerInventory.Coins);
            return $"Coins set to {playerInventory.Coins}.";
        }
        /// <summary>
        /// Treats the current DayIndex as the completed-night day for both buttons, and lists loans
        /// from that day on.
        /// </summary>
        private void DrawGm()
        {
            ResolveReferences(); int day=TimeController.Instance!=null ? TimeController.Instance.DayIndex : 1;
            GUILayout.Label($"Coins: {(playerInventory!=null ? playerInventory.Coins : 0)}");
            if(TryGetNextLoan(day-1,out int due,out int amount))
                GUILayout.Label($"Next collection: day {GetCollectionDayForCompletedNight(due)} "+
                    $"{FormatHour(CollectionHour)}, {amount} coins");
            else GUILayout.Label("Next collection: none");
            if(IsLoanCountdownActive)
                GUILayout.Label($"Countdown: day {PendingLoanCollectionDay} {FormatHour(CollectionHour)}, {pendingLoanRemainingSeconds:F1}s");
            if(GUILayout.Button("Grant current completed-night reward")) GrantNightReward(day);
            if(GUILayout.Button("Collect current completed-night loan")) CollectLoan(day);
        }
    }

    /// <summary>
    /// One independent drop roll: with probability Chance it yields an amount between MinimumAmount
    /// and MaximumAmount.
    /// </summary>
    [Serializable]
    public sealed class LootItemEntry
    {
        [SerializeField, Tooltip("命中本条掉落时生成的物品。")] private ItemDefinition item;
        [SerializeField, Range(0f, 1f), Tooltip("该物品独立掉落的概率，1 表示必定掉落。")] private float chance = 1f;
        [SerializeField, Min(1), Tooltip("成功掉落时生成数量的下限。")] private int minimumAmount = 1;
        [SerializeField, Min(1), Tooltip("成功掉落时生成数量的上限，不能低于最少数量。")] private int maximumAmount = 1;
        public ItemDefinition Item => item; public float Chance => Mathf.Clamp01(chance);
        /// <summary>
        /// The getters clamp again, so Inspector values stay valid: minimum 3 with maximum 1 reads
        /// as 3 and 3.
        /// </summary>
        public int MinimumAmount => Mathf.Max(1,minimumAmount); public int MaximumAmount => Mathf.Max(MinimumAmount,maximumAmount);

        public LootItemEntry() { }

        /// <summary>
        /// Applies the same clamps as the getters when the entry is built in code.
        /// </summary>
        public LootItemEntry(ItemDefinition definition, float dropChance, int minimum, int maximum)
        {
            item = definition;
            chance = Mathf.Clamp01(dropChance);
            minimumAmount = Mathf.Max(1,minimum);
            maximumAmount = Mathf.Max(minimumAmount,maximum);
        }
    }
    /// <summary>
    /// One resolved drop: an item and how many of it to spawn.
    /// </summary>
    public readonly struct LootItemRoll
    { public LootItemRoll(ItemDefinition item, int amount) { Item=item; Amount=amount; } public ItemDefinition Item{get;} public int Amount{get;} }

}
