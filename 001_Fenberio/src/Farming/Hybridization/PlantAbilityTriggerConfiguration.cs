/*
 * Holds one serializable trigger setup for a hybrid plant ability: a trigger type plus its
 * parameters, clamped on read, with a readable summary and help text. CreateRuntime turns the
 * setup into a runtime object that listens for one signal: its own timer, a global damage event,
 * the plant health's Died event, a global attack event, or its farm plot's water event. When the
 * signal passes that runtime's filters, it starts a TriggerBurst. The burst runs the ability
 * TriggerCount times through the owning PlantHybridRuntime, spaced by RepeatInterval. Timers and
 * bursts advance only when the caller keeps calling Tick with elapsed seconds. Runtimes that
 * subscribe to events in their constructor must be disposed to unsubscribe.
 */
using System;
using Fenberio.Combat;
using UnityEngine;

namespace Fenberio.Farming.Hybridization
{
    /// <summary>
    /// 单一触发器：发生条件、触发次数和组间隔都属于触发器。
    /// </summary>
    [Serializable]
    public sealed class PlantAbilityTriggerConfiguration : IPlantAbilityTriggerModule
    {
        /// <summary>
        /// Chooses which runtime CreateRuntime builds and which label, guide and summary are shown;
        /// None yields no runtime at all.
        /// </summary>
        [SerializeField]
        [Tooltip("身体／茎决定完整能力在什么时候触发。")]
        private PlantAbilityTriggerType type;

        /// <summary>
        /// Read through Interval, which never returns less than 0.05 seconds, so a zero or negative
        /// inspector value cannot make the timer fire every tick.
        /// </summary>
        [SerializeField]
        [Tooltip("每经过多少现实秒开始一组完整能力触发。")]
        private float interval = 2f;

        /// <summary>
        /// Only IntervalRuntime reads this; the other trigger types ignore it.
        /// </summary>
        [SerializeField]
        [Tooltip("始终：白天和夜晚都可触发；仅夜晚：只在夜间执行。")]
        private PlantEffectTiming timing;

        /// <summary>
        /// Only IntervalRuntime reads this, and only in its constructor, to start its countdown at
        /// zero.
        /// </summary>
        [SerializeField]
        [Tooltip("植物成熟或能力启用时，不等待第一个触发周期。")]
        private bool triggerImmediately;

        /// <summary>
        /// Read by DamagedRuntime as the wait after a hit has started a burst; values below zero
        /// read as 0.
        /// </summary>
        [SerializeField]
        [Tooltip("0 表示每次受击都可以触发。")]
        private float cooldown;

        /// <summary>
        /// Used by SelfDeathRuntime to hold the death context before starting the burst.
        /// </summary>
        [SerializeField]
        [Tooltip("植物死亡后等待多久再执行能力。0 表示死亡事件发生时立即执行。")]
        private float selfDeathDelay;

        /// <summary>
        /// Counted by PlayerAttackRuntime; values below 1 read as 1, so every Player attack counts
        /// toward a trigger.
        /// </summary>
        [SerializeField]
        [Tooltip("Player 每完成多少次攻击后开始一组能力触发。")]
        private int playerAttackInterval = 1;

        /// <summary>
        /// Shared by every trigger type through TriggerBurst; values below 1 read as 1, so a
        /// started burst always runs at least once.
        /// </summary>
        [SerializeField]
        [Tooltip("一次触发条件成立后，完整执行“范围器 → 效果器”的次数。")]
        private int triggerCount = 1;

        /// <summary>
        /// Spacing between executions inside one burst, and also the retry wait while the owner is
        /// still executing; floored at 0.01 seconds.
        /// </summary>
        [SerializeField]
        [Tooltip("仅当触发次数大于 1 时生效，表示同一组内相邻两次执行之间的时间。")]
        private float repeatInterval = 0.2f;

        public PlantAbilityTriggerType Type => type;
        /// <summary>
        /// False only for None; CreateRuntime returns null in that case.
        /// </summary>
        public bool IsConfigured => type != PlantAbilityTriggerType.None;
        /// <summary>
        /// These getters clamp the raw serialized values on every read. For example, triggerCount 0
        /// reads as 1 and interval 0 reads as 0.05, so runtimes never see an out-of-range value
        /// even if the inspector holds one.
        /// </summary>
        public float Interval => Mathf.Max(0.05f, interval);
        public PlantEffectTiming Timing => timing;
        public bool TriggerImmediately => triggerImmediately;
        public float Cooldown => Mathf.Max(0f, cooldown);
        public float SelfDeathDelay => Mathf.Max(0f, selfDeathDelay);
        public int PlayerAttackInterval => Mathf.Max(1, playerAttackInterval);
        public int TriggerCount => Mathf.Max(1, triggerCount);
        public float RepeatInterval => Mathf.Max(0.01f, repeatInterval);

        /// <summary>
        /// Rebuilt on each access, so it always reflects the current field values.
        /// </summary>
        public string DisplayName => BuildSummary();

        /// <summary>
        /// Short per-type label; the default branch covers None and any value not listed.
        /// </summary>
        public string ModuleType
        {
            get
            {
                switch (type)
                {
                    case PlantAbilityTriggerType.Interval:
                        return "时间间隔触发器";
                    case PlantAbilityTriggerType.Damaged:
                        return "受击触发器";
                    case PlantAbilityTriggerType.SelfDeath:
                        return "自身死亡触发器";
                    case PlantAbilityTriggerType.PlayerAttack:
                        return "Player 攻击触发器";
                    case PlantAbilityTriggerType.Watered:
                        return "被浇灌触发器";
                    default:
                        return "未配置触发器";
                }
            }
        }

        /// <summary>
        /// Per-type help text describing how each trigger behaves; the default asks for a type to
        /// be chosen first.
        /// </summary>
        public string ConfigurationGuide
        {
            get
            {
                switch (type)
                {
                    case PlantAbilityTriggerType.Interval:
                        return "按触发周期开始一组能力；生效时段和首次触发决定何时开始，触发次数与多次触发间隔决定组内执行。";
                    case PlantAbilityTriggerType.Damaged:
                        return "植物受到伤害时开始一组能力，并把本次攻击者写入能力上下文；同组的多次执行共用该上下文。";
                    case PlantAbilityTriggerType.SelfDeath:
                        return "植物自身死亡后按配置延迟开始一组能力。死亡来源会写入能力上下文；触发次数与多次触发间隔决定组内执行，建议搭配触发来源、敌人或友军范围。";
                    case PlantAbilityTriggerType.PlayerAttack:
                        return "累计 Player 攻击；每攻击 X 次开始一组连续 Y 次的能力，并把第 X 次攻击的 Player 与目标写入上下文。连发尚未结束时到达的新门槛会被跳过。";
                    case PlantAbilityTriggerType.Watered:
                        return "所在田地的实际储水增加时开始一组能力；田地已满而未增加储水时不会触发，连发尚未结束时不会重开一组。";
                    default:
                        return "请先选择触发器类型。";
                }
            }
        }

        /// <summary>
        /// For Damaged this reports the cooldown, but floored at 0.05 even though Cooldown itself
        /// may be 0 (cooldown 0 gives 0.05). Every other type reports Interval, including types
        /// that have no timer.
        /// </summary>
        public float TriggerInterval =>
            type == PlantAbilityTriggerType.Damaged ? Mathf.Max(0.05f, Cooldown) : Interval;

        private bool IsInterval => type == PlantAbilityTriggerType.Interval;
        private bool IsDamaged => type == PlantAbilityTriggerType.Damaged;
        private bool IsSelfDeath => type == PlantAbilityTriggerType.SelfDeath;
        private bool IsPlayerAttack => type == PlantAbilityTriggerType.PlayerAttack;

        private bool SupportsBurst => IsConfigured;
        private bool HasMultipleTriggers => SupportsBurst && TriggerCount > 1;

        /// <summary>
        /// Each case appends BuildBurstSummary except PlayerAttack, which writes its own count. For
        /// example, Interval 2, NightOnly, count 3 and repeat 0.2 produce "每 2 秒（仅夜晚），连续 3 次（间隔 0.2
        /// 秒）". The "0.##" format prints at most two decimals.
        /// </summary>
        public string BuildSummary()
        {
            switch (type)
            {
                case PlantAbilityTriggerType.Interval:
                    return $"每 {Interval:0.##} 秒{(timing == PlantEffectTiming.NightOnly ? "（仅夜晚）" : string.Empty)}{BuildBurstSummary()}";
                case PlantAbilityTriggerType.Damaged:
                    return $"{(Cooldown > 0f ? $"受击时（冷却 {Cooldown:0.##} 秒）" : "受击时")}{BuildBurstSummary()}";
                case PlantAbilityTriggerType.SelfDeath:
                    return $"{(SelfDeathDelay > 0f ? $"自身死亡后 {SelfDeathDelay:0.##} 秒" : "自身死亡时")}{BuildBurstSummary()}";
                case PlantAbilityTriggerType.PlayerAttack:
                    return $"Player 每攻击 {PlayerAttackInterval} 次触发 {TriggerCount} 次{(TriggerCount > 1 ? $"（间隔 {RepeatInterval:0.##} 秒）" : string.Empty)}";
                case PlantAbilityTriggerType.Watered:
                    return $"被浇灌时{BuildBurstSummary()}";
                default:
                    return "未配置触发器";
            }
        }

        /// <summary>
        /// Returns null for None, so callers must handle a missing runtime. Each runtime keeps a
        /// reference to this object and reads the clamped properties when it uses them, so later
        /// Configure calls change its timings. The runtime class itself stays fixed once created.
        /// </summary>
        public IPlantAbilityTriggerRuntime CreateRuntime(PlantHybridRuntime runtime)
        {
            switch (type)
            {
                case PlantAbilityTriggerType.Interval:
                    return new IntervalRuntime(this, runtime);
                case PlantAbilityTriggerType.Damaged:
                    return new DamagedRuntime(this, runtime);
                case PlantAbilityTriggerType.SelfDeath:
                    return new SelfDeathRuntime(this, runtime);
                case PlantAbilityTriggerType.PlayerAttack:
                    return new PlayerAttackRuntime(this, runtime);
                case PlantAbilityTriggerType.Watered:
                    return new WateredRuntime(this, runtime);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Clamps on write as well as on read. Only the interval-related fields change; burst
        /// settings and the other types' fields keep their values.
        /// </summary>
        public void ConfigureInterval(float valueInterval, PlantEffectTiming valueTiming, bool immediate)
        {
            type = PlantAbilityTriggerType.Interval;
            interval = Mathf.Max(0.05f, valueInterval);
            timing = valueTiming;
            triggerImmediately = immediate;
        }

        /// <summary>
        /// Switches the type and stores a non-negative cooldown; burst settings stay as they were.
        /// </summary>
        public void ConfigureDamaged(float valueCooldown)
        {
            type = PlantAbilityTriggerType.Damaged;
            cooldown = Mathf.Max(0f, valueCooldown);
        }

        /// <summary>
        /// Stores a non-negative delay; 0 means the burst starts inside the Died handler itself.
        /// </summary>
        public void ConfigureSelfDeath(float valueDelay = 0f)
        {
            type = PlantAbilityTriggerType.SelfDeath;
            selfDeathDelay = Mathf.Max(0f, valueDelay);
        }

        /// <summary>
        /// The count is floored at 1; the runtime's attack counter is not reset here.
        /// </summary>
        public void ConfigurePlayerAttack(int attacksPerTrigger = 1)
        {
            type = PlantAbilityTriggerType.PlayerAttack;
            playerAttackInterval = Mathf.Max(1, attacksPerTrigger);
        }

        /// <summary>
        /// Watered has no parameters of its own beyond the burst settings.
        /// </summary>
        public void ConfigureWatered()
        {
            type = PlantAbilityTriggerType.Watered;
        }

        /// <summary>
        /// Independent of type, so it can be called before or after any of the type-specific
        /// Configure methods.
        /// </summary>
        public void ConfigureBurst(int count, float valueRepeatInterval)
        {
            triggerCount = Mathf.Max(1, count);
            repeatInterval = Mathf.Max(0.01f, valueRepeatInterval);
        }

        /// <summary>
        /// Copies only interval and damaged legacy modules. For any other input it returns false
        /// and leaves this object unchanged. Burst count and spacing are never copied and keep
        /// their current values.
        /// </summary>
        public bool ImportLegacy(PlantAbilityTriggerModule legacy)
        {
            if (legacy is IntervalPlantAbilityTriggerModule interval)
            {
                ConfigureInterval(interval.Interval, interval.Timing, interval.TriggerImmediately);
                return true;
            }

            if (legacy is DamagedPlantAbilityTriggerModule damaged)
            {
                ConfigureDamaged(damaged.Cooldown);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Empty for a single execution, so summaries gain a suffix only when a burst repeats.
        /// </summary>
        private string BuildBurstSummary()
        {
            if (TriggerCount <= 1)
            {
                return string.Empty;
            }

            return $"，连续 {TriggerCount} 次（间隔 {RepeatInterval:0.##} 秒）";
        }

        /// <summary>
        /// 一次触发条件加上常开条件已成立后的执行组。
        /// </summary>
        private sealed class TriggerBurst
        {
            private readonly PlantAbilityTriggerConfiguration configuration;
            private readonly PlantHybridRuntime owner;
            private readonly bool allowDeadSource;
            /// <summary>
            /// A non-null context is the only marker of an active burst; Cancel clears it and every
            /// execution in the burst shares it.
            /// </summary>
            private PlantAbilityContext context;
            private int remainingExecutions;
            /// <summary>
            /// Counts down to the next execution; Tick carries any overshoot past zero into the
            /// following step.
            /// </summary>
            private float timeUntilNext;

            /// <summary>
            /// With allowDeadSource the burst checks IsDeathAbilityActive and calls
            /// ExecuteFromDeathTrigger instead of the regular owner check and call.
            /// </summary>
            public TriggerBurst(PlantAbilityTriggerConfiguration valueConfiguration, PlantHybridRuntime valueOwner, bool valueAllowDeadSource = false)
            {
                configuration = valueConfiguration;
                owner = valueOwner;
                allowDeadSource = valueAllowDeadSource;
            }

            public bool IsActive => context != null;

            /// <summary>
            /// Refuses when a burst is already running, the context is null or the owner cannot
            /// run, so overlapping signals are dropped, not queued. The first execution happens
            /// inside Start. It returns true even if that first step was deferred because the owner
            /// was busy.
            /// </summary>
            public bool Start(PlantAbilityContext valueContext)
            {
                if (IsActive || valueContext == null || !CanRun())
                {
                    return false;
                }

                context = valueContext;
                remainingExecutions = configuration.TriggerCount;
                timeUntilNext = 0f;
                ExecuteNext();
                return true;
            }

            /// <summary>
            /// Cancels the whole burst as soon as the owner stops being runnable, so remaining
            /// executions are lost rather than paused.
            /// </summary>
            public void Tick(float deltaTime)
            {
                if (!IsActive)
                {
                    return;
                }

                if (!CanRun())
                {
                    Cancel();
                    return;
                }

                // The loop lets one large delta run several executions. With RepeatInterval 0.2, a
                // timer at 0.2 and a delta of 0.5, the timer falls to -0.3. The first pass
                // executes and sets 0.2 - 0.3 = -0.1; the second executes and sets 0.2 - 0.1 =
                // 0.1.
                timeUntilNext -= Mathf.Max(0f, deltaTime);
                while (IsActive && timeUntilNext <= 0f)
                {
                    var overflow = -timeUntilNext;
                    // A false result means the owner is busy. ExecuteNext has already reset the
                    // wait to a full RepeatInterval, so the overshoot is dropped and the loop
                    // stops.
                    if (!ExecuteNext())
                    {
                        break;
                    }

                    if (IsActive)
                    {
                        timeUntilNext -= overflow;
                    }
                }
            }

            /// <summary>
            /// Resets the burst to idle; runtimes call this on disable, dispose and refresh.
            /// </summary>
            public void Cancel()
            {
                context = null;
                remainingExecutions = 0;
                timeUntilNext = 0f;
            }

            /// <summary>
            /// Returns false only when it deferred because the owner is busy. True means the step
            /// is settled: either it executed or the burst ended.
            /// </summary>
            private bool ExecuteNext()
            {
                // Returning true here lets the Tick loop end, because Cancel has made the burst
                // inactive.
                if (!IsActive || remainingExecutions <= 0)
                {
                    Cancel();
                    return true;
                }

                // 上一输出尚未完成时等待下一输出周期，而不是提前开始下一个输出。
                if (owner.IsExecutingAbility)
                {
                    timeUntilNext = configuration.RepeatInterval;
                    return false;
                }

                // Death bursts use the owner's death entry point so they can run under
                // IsDeathAbilityActive.
                if (allowDeadSource)
                {
                    owner.ExecuteFromDeathTrigger(context);
                }
                else
                {
                    owner.ExecuteFromTrigger(context);
                }

                // After the last execution the burst cancels itself, freeing the runtime to start
                // a new one.
                remainingExecutions--;
                if (remainingExecutions <= 0)
                {
                    Cancel();
                }
                else
                {
                    timeUntilNext = configuration.RepeatInterval;
                }

                return true;
            }

            /// <summary>
            /// A burst with no owner can never start or continue.
            /// </summary>
            private bool CanRun()
            {
                if (owner != null)
                {
                    return allowDeadSource
                        ? owner.IsDeathAbilityActive
                        : owner.IsAbilityActive;
                }

                return false;
            }
        }

        /// <summary>
        /// Fires on a repeating countdown whose length comes from owner.ResolveTriggerInterval
        /// applied to Interval. TriggerImmediately starts the countdown at zero, so the first
        /// active Tick with any delta starts a burst.
        /// </summary>
        private sealed class IntervalRuntime : IPlantAbilityTriggerRuntime, IDisposable, IPlantAbilityRefreshableTriggerRuntime
        {
            private readonly PlantAbilityTriggerConfiguration configuration;
            private readonly PlantHybridRuntime owner;
            private readonly TriggerBurst burst;
            private float remaining;

            public IntervalRuntime(PlantAbilityTriggerConfiguration valueConfiguration, PlantHybridRuntime valueOwner)
            {
                configuration = valueConfiguration;
                owner = valueOwner;
                burst = new TriggerBurst(configuration, owner);
                remaining = configuration.TriggerImmediately ? 0f : owner.ResolveTriggerInterval(configuration.Interval);
            }

            public void Tick(float deltaTime)
            {
                // While the ability is inactive the countdown is held at a full period and any
                // burst is cancelled. After reactivation the trigger waits a full period even when
                // TriggerImmediately is set.
                if (owner == null || !owner.IsAbilityActive)
                {
                    remaining = owner != null
                        ? owner.ResolveTriggerInterval(configuration.Interval)
                        : configuration.Interval;
                    burst.Cancel();
                    return;
                }

                // The burst is ticked before the timer, so a burst started in this call only
                // begins counting toward its next step on the following Tick.
                burst.Tick(deltaTime);
                remaining -= Mathf.Max(0f, deltaTime);
                if (remaining > 0f)
                {
                    return;
                }

                // The countdown restarts at a full period and any overshoot is discarded. The
                // period restarts even when the night check below skips the burst, so a daytime
                // expiry uses up that cycle.
                remaining = owner.ResolveTriggerInterval(configuration.Interval);
                // A missing TimeController counts as daytime, so NightOnly triggers never fire
                // without one.
                if (configuration.Timing == PlantEffectTiming.NightOnly
                    && (TimeController.Instance == null || !TimeController.Instance.IsNight))
                {
                    return;
                }

                // Start ignores this if the previous burst is still running, and that cycle is
                // skipped.
                burst.Start(new PlantAbilityContext(owner));
            }

            public void Dispose()
            {
                burst.Cancel();
            }

            /// <summary>
            /// Zeroing the countdown makes the next active Tick start a burst at once.
            /// </summary>
            public void RefreshCooldown()
            {
                remaining = 0f;
                burst.Cancel();
            }
        }

        /// <summary>
        /// Subscribes to the static CharacterHealth.DamageApplied, so it hears every damage event
        /// and filters for its own plant. Dispose must run to remove the handler.
        /// </summary>
        private sealed class DamagedRuntime : IPlantAbilityTriggerRuntime, IDisposable, IPlantAbilityRefreshableTriggerRuntime
        {
            private readonly PlantAbilityTriggerConfiguration configuration;
            private readonly PlantHybridRuntime owner;
            private readonly TriggerBurst burst;
            private float remaining;

            public DamagedRuntime(PlantAbilityTriggerConfiguration valueConfiguration, PlantHybridRuntime valueOwner)
            {
                configuration = valueConfiguration;
                owner = valueOwner;
                burst = new TriggerBurst(configuration, owner);
                CharacterHealth.DamageApplied += HandleDamage;
            }

            public void Tick(float deltaTime)
            {
                // The cooldown counts down to zero and does not go below it; it advances even
                // while the ability is inactive.
                remaining = Mathf.Max(0f, remaining - Mathf.Max(0f, deltaTime));
                burst.Tick(deltaTime);
            }

            public void Dispose()
            {
                CharacterHealth.DamageApplied -= HandleDamage;
                burst.Cancel();
            }

            public void RefreshCooldown()
            {
                remaining = 0f;
                burst.Cancel();
            }

            private void HandleDamage(CharacterDamageEvent damage)
            {
                // Ignores hits that do not trigger hit reactions, hits while inactive or cooling
                // down, hits during a running burst, and hits on any health other than the plant's
                // own. With cooldown 0, hits still cannot overlap an active burst.
                if (!damage.TriggersHitReactions
                    || owner == null
                    || !owner.IsAbilityActive
                    || remaining > 0f
                    || burst.IsActive
                    || damage.Target != owner.Source?.Health)
                {
                    return;
                }

                // The cooldown starts when the burst starts, not when it ends. The attacker,
                // attack and damage amount go into the context that every execution in the burst
                // shares.
                remaining = configuration.Cooldown;
                burst.Start(new PlantAbilityContext(
                    owner,
                    damage.SourceOwner,
                    damage.SourceAttack,
                    damage.Amount));
            }
        }

        /// <summary>
        /// Reacts once to the plant's own death. The health component is captured at construction
        /// and only its Died event is subscribed. triggered keeps the runtime one-shot for its
        /// whole lifetime.
        /// </summary>
        private sealed class SelfDeathRuntime : IPlantAbilityTriggerRuntime, IDisposable
        {
            private readonly PlantAbilityTriggerConfiguration configuration;
            private readonly PlantHybridRuntime owner;
            private readonly TriggerBurst burst;
            private readonly CharacterHealth sourceHealth;
            private PlantAbilityContext pendingContext;
            private float remainingDelay;
            private bool triggered;

            public SelfDeathRuntime(PlantAbilityTriggerConfiguration valueConfiguration, PlantHybridRuntime valueOwner)
            {
                configuration = valueConfiguration;
                owner = valueOwner;
                sourceHealth = owner != null ? owner.Source?.Health : null;
                burst = new TriggerBurst(configuration, owner, valueAllowDeadSource: true);
                if (sourceHealth != null)
                {
                    sourceHealth.Died += HandleDied;
                }
            }

            public void Tick(float deltaTime)
            {
                var seconds = Mathf.Max(0f, deltaTime);
                // While a delayed death is pending, only the delay counts down and the burst is
                // not ticked. On the tick that starts the burst, the burst waits until the next
                // Tick to advance.
                if (pendingContext != null)
                {
                    remainingDelay -= seconds;
                    if (remainingDelay <= 0f)
                    {
                        ExecutePending();
                    }
                    return;
                }

                burst.Tick(seconds);
            }

            public void Dispose()
            {
                if (sourceHealth != null)
                {
                    sourceHealth.Died -= HandleDied;
                }

                pendingContext = null;
                burst.Cancel();
            }

            private void HandleDied(CharacterHealth health, CharacterAttack sourceAttack)
            {
                // Matching on the captured health rejects events from any other health component.
                if (triggered || owner == null || health != sourceHealth)
                {
                    return;
                }

                triggered = true;
                // The killer is taken from the attack's owner; a null attack leaves both the
                // source and the attack null.
                pendingContext = new PlantAbilityContext(
                    owner,
                    sourceAttack != null ? sourceAttack.OwnerHealth : null,
                    sourceAttack);
                remainingDelay = configuration != null ? configuration.SelfDeathDelay : 0f;
                if (remainingDelay <= 0f)
                {
                    ExecutePending();
                }
            }

            /// <summary>
            /// Clears the pending state before starting, so later Ticks go back to advancing the
            /// burst.
            /// </summary>
            private void ExecutePending()
            {
                var context = pendingContext;
                pendingContext = null;
                remainingDelay = 0f;
                if (context != null)
                {
                    burst.Start(context);
                }
            }
        }

        /// <summary>
        /// Subscribes to the static CharacterAttack.AnyAttackPerformed and counts only attacks
        /// whose owner is in the Player faction, while the ability is active. Dispose removes the
        /// handler.
        /// </summary>
        private sealed class PlayerAttackRuntime : IPlantAbilityTriggerRuntime, IDisposable, IPlantAbilityRefreshableTriggerRuntime
        {
            private readonly PlantAbilityTriggerConfiguration configuration;
            private readonly PlantHybridRuntime owner;
            private readonly TriggerBurst burst;
            private int performedAttackCount;

            public PlayerAttackRuntime(PlantAbilityTriggerConfiguration configuration, PlantHybridRuntime valueOwner)
            {
                this.configuration = configuration;
                owner = valueOwner;
                burst = new TriggerBurst(configuration, owner);
                CharacterAttack.AnyAttackPerformed += HandleAttack;
            }

            public void Tick(float deltaTime)
            {
                burst.Tick(deltaTime);
            }

            public void Dispose()
            {
                CharacterAttack.AnyAttackPerformed -= HandleAttack;
                burst.Cancel();
            }

            public void RefreshCooldown()
            {
                performedAttackCount = 0;
                burst.Cancel();
            }

            private void HandleAttack(CharacterAttack attack, CharacterHealth target)
            {
                var attacker = attack != null ? attack.OwnerHealth : null;
                if (owner == null
                    || !owner.IsAbilityActive
                    || attacker == null
                    || attacker.Faction != CombatFaction.Player)
                {
                    return;
                }

                performedAttackCount++;
                // With PlayerAttackInterval 3, the first and second attacks only count; the third
                // resets the counter and starts a burst carrying that third attack and its target.
                if (performedAttackCount < configuration.PlayerAttackInterval)
                {
                    return;
                }

                performedAttackCount = 0;
                // The counter has already reset, so a threshold reached during a running burst is
                // skipped, not kept for later.
                if (burst.IsActive)
                {
                    return;
                }

                // The damage amount is 0 because no hit has happened; the attacked target is
                // passed separately.
                burst.Start(new PlantAbilityContext(owner, attacker, attack, 0f, target));
            }
        }

        /// <summary>
        /// Starts a burst when the plot the plant stands on reports that its stored water
        /// increased. The plot is captured at construction; a plant without one never triggers.
        /// </summary>
        private sealed class WateredRuntime : IPlantAbilityTriggerRuntime, IDisposable, IPlantAbilityRefreshableTriggerRuntime
        {
            private readonly PlantHybridRuntime owner;
            private readonly TriggerBurst burst;
            private readonly FarmPlot farmPlot;

            public WateredRuntime(PlantAbilityTriggerConfiguration configuration, PlantHybridRuntime valueOwner)
            {
                owner = valueOwner;
                burst = new TriggerBurst(configuration, owner);
                farmPlot = owner != null ? owner.Source?.FarmPlot : null;
                if (farmPlot != null)
                {
                    farmPlot.WaterStorageIncreased += HandleWaterStorageIncreased;
                }
            }

            public void Tick(float deltaTime)
            {
                burst.Tick(deltaTime);
            }

            public void Dispose()
            {
                if (farmPlot != null)
                {
                    farmPlot.WaterStorageIncreased -= HandleWaterStorageIncreased;
                }

                burst.Cancel();
            }

            /// <summary>
            /// There is no timer or counter to clear, so refreshing only stops a running burst.
            /// </summary>
            public void RefreshCooldown()
            {
                burst.Cancel();
            }

            private void HandleWaterStorageIncreased(FarmPlot plot)
            {
                // The plot must match because the handler is bound to the captured plot's event.
                // Increases during a running burst are ignored rather than starting a new group.
                if (plot != farmPlot || owner == null || !owner.IsAbilityActive || burst.IsActive)
                {
                    return;
                }

                burst.Start(new PlantAbilityContext(owner));
            }
        }
    }
}
