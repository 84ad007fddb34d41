/*
 * Defines ScriptableObject assets that make up plant ability chains. Two trigger modules each
 * build a per-plant runtime through CreateRuntime, and that runtime decides when to call
 * owner.ExecuteFromTrigger. Two effect modules apply damage or healing to a list of targets and
 * return how many succeeded. The asset holds shared configuration, while each runtime keeps its
 * own countdown in remaining. The damage-triggered runtime subscribes to the static
 * CharacterHealth.DamageApplied event when it is built and leaves it only in Dispose. The effects
 * take their strength from context.Runtime when it exists and play their sound once per Apply,
 * only if at least one target succeeded.
 */
using System.Collections.Generic;
using UnityEngine;
using Fenberio.Combat;
using Fenberio.Audio;
using Fenberio.Exploration;
using Fenberio.Managers;
using Sirenix.OdinInspector;

namespace Fenberio.Farming.Hybridization
{
    /// <summary>
    /// 受击时触发能力链，并把本次命中的攻击者写入能力上下文。
    /// </summary>
    [CreateAssetMenu(fileName = "DamagedTrigger", menuName = "Fenberio/Farming/Ability/Trigger/Damaged")]
    public sealed class DamagedPlantAbilityTriggerModule : PlantAbilityTriggerModule
    {
        /// <summary>
        /// Negative values are clamped to zero by Cooldown, so the serialized field is never read
        /// directly at trigger time.
        /// </summary>
        [SerializeField]
        [Min(0f)]
        [Tooltip("受到伤害后再次允许触发所需的等待时间；0 表示每次受击都可触发。")]
        private float cooldown;

        public float Cooldown => Mathf.Max(0f, cooldown);
        /// <summary>
        /// TriggerInterval never drops below 0.05 seconds. DamagedRuntime itself uses Cooldown, so
        /// with a cooldown of 0, TriggerInterval reports 0.05 but every qualifying hit still fires.
        /// </summary>
        public override float TriggerInterval => Mathf.Max(0.05f, Cooldown);

        protected override string ModuleTypeName => "受击触发器";

        protected override string ConfigurationGuideText =>
            "当该植物受到伤害时触发，并把本次攻击者写入能力上下文，可供“本次触发来源”范围器使用。";

        public override string BuildSummary()
        {
            // The "0.##" format drops trailing zeros, so a cooldown of 1.5 shows as 1.5 and a
            // cooldown of 2 shows as 2.
            return Cooldown <= 0f ? "受击时" : $"受击时（冷却 {Cooldown:0.##} 秒）";
        }

        public override IPlantAbilityTriggerRuntime CreateRuntime(PlantHybridRuntime runtime)
        {
            return new DamagedRuntime(this, runtime);
        }
        /// <summary>
        /// One instance exists per plant runtime. remaining is the seconds left before another hit
        /// may trigger the chain.
        /// </summary>
        private sealed class DamagedRuntime : IPlantAbilityTriggerRuntime, IPlantAbilityRefreshableTriggerRuntime
        {
            private readonly DamagedPlantAbilityTriggerModule module;
            private readonly PlantHybridRuntime owner;
            private float remaining;

            public DamagedRuntime(DamagedPlantAbilityTriggerModule valueModule,
                PlantHybridRuntime valueOwner)
            {
                module = valueModule;
                owner = valueOwner;
                // The static event holds this handler until Dispose removes it. A runtime that is
                // never disposed keeps reacting to every damage event in the game.
                CharacterHealth.DamageApplied += HandleDamage;
            }

            public void Tick(float deltaTime)
            {
                // Negative deltaTime is ignored and remaining stops at zero, so HandleDamage's
                // remaining > 0 check ends exactly when the cooldown has run out.
                remaining = Mathf.Max(0f, remaining - Mathf.Max(0f, deltaTime));
            }

            public void Dispose()
            {
                CharacterHealth.DamageApplied -= HandleDamage;
            }

            public void RefreshCooldown()
            {
                // Clearing the countdown lets the very next qualifying hit fire, whatever cooldown
                // is left.
                remaining = 0f;
            }

            private void HandleDamage(CharacterDamageEvent damage)
            {
                // A hit counts only if it triggers hit reactions, the ability is active, the
                // cooldown has elapsed, and the damaged health is this plant's own.
                if (!damage.TriggersHitReactions || owner == null || !owner.IsAbilityActive
                    || remaining > 0f || damage.Target != owner.Source?.Health)
                {
                    return;
                }

                // The cooldown is set before the chain runs. With a positive cooldown, damage the
                // chain deals back to this plant cannot re-enter the trigger.
                remaining = module.Cooldown;
                // The context carries the attacker, its attack and the damage amount, so later
                // modules can target the source of this hit.
                owner.ExecuteFromTrigger(new PlantAbilityContext(
                    owner, damage.SourceOwner, damage.SourceAttack, damage.Amount));
            }
        }
    }

    /// <summary>
    /// 按完全独立于植物自身攻速的固定间隔触发能力链。
    /// </summary>
    [CreateAssetMenu(fileName = "IntervalTrigger", menuName = "Fenberio/Farming/Ability/Trigger/Interval")]
    public sealed class IntervalPlantAbilityTriggerModule : PlantAbilityTriggerModule
    {
        /// <summary>
        /// Values under 0.05 are lifted to 0.05 by Interval.
        /// </summary>
        [SerializeField]
        [Min(0.05f)]
        [Tooltip("每经过多少现实秒触发一次完整能力链。")]
        private float interval = 2f;

        [SerializeField]
        [Tooltip("始终：白天和夜晚都可触发；仅夜晚：只在夜间执行。")]
        private PlantEffectTiming timing;

        [SerializeField]
        [Tooltip("勾选后，植物成熟或能力启用时不等待首个间隔。")]
        private bool triggerImmediately;

        public float Interval => Mathf.Max(0.05f, interval);
        public override float TriggerInterval => Interval;
        public PlantEffectTiming Timing => timing;
        public bool TriggerImmediately => triggerImmediately;

        protected override string ModuleTypeName => "时间间隔触发器";

        protected override string ConfigurationGuideText =>
            "按固定现实时间间隔触发。“触发间隔”就是能力的实际频率，不再从头部读取攻速。";

        public override string BuildSummary()
        {
            // For example, an interval of 2 with NightOnly timing gives "每 2 秒（仅夜晚）". Always
            // timing gives just "每 2 秒".
            return $"每 {Interval:0.##} 秒{(timing == PlantEffectTiming.NightOnly ? "（仅夜晚）" : string.Empty)}";
        }

        public override IPlantAbilityTriggerRuntime CreateRuntime(PlantHybridRuntime runtime)
        {
            return new IntervalRuntime(this, runtime);
        }

        private sealed class IntervalRuntime : IPlantAbilityTriggerRuntime, IPlantAbilityRefreshableTriggerRuntime
        {
            private readonly IntervalPlantAbilityTriggerModule module;
            private readonly PlantHybridRuntime owner;
            private float remaining;

            public IntervalRuntime(IntervalPlantAbilityTriggerModule valueModule,
                PlantHybridRuntime valueOwner)
            {
                module = valueModule;
                owner = valueOwner;
                // Starting at zero makes the first active Tick fire, because subtracting any delta
                // leaves remaining at or below zero.
                remaining = module.TriggerImmediately ? 0f : ResolveInterval();
            }

            public void Tick(float deltaTime)
            {
                // Every inactive Tick restarts the full interval, so the countdown only begins
                // with the first Tick that finds the ability active.
                if (owner == null || !owner.IsAbilityActive)
                {
                    remaining = ResolveInterval();
                    return;
                }

                // Overshoot is discarded. With an interval of 2, remaining 0.1 and delta 0.3,
                // remaining reaches -0.2 and is reset to 2, not 1.8, so a Tick fires at most once.
                remaining -= Mathf.Max(0f, deltaTime);
                if (remaining > 0f)
                {
                    return;
                }

                // The reset happens before the night check, so an expiry during the day uses up
                // that cycle. The next attempt comes one full interval later.
                remaining = ResolveInterval();
                // If no TimeController exists, NightOnly never fires.
                if (module.Timing == PlantEffectTiming.NightOnly
                    && (TimeController.Instance == null || !TimeController.Instance.IsNight))
                {
                    return;
                }

                // This context has only the owner, with no attacker or amount, unlike the
                // damage-triggered one.
                owner.ExecuteFromTrigger(new PlantAbilityContext(owner));
            }

            private float ResolveInterval()
            {
                return module.Interval;
            }

            public void Dispose()
            {
            }

            public void RefreshCooldown()
            {
                remaining = 0f;
            }
        }
    }

    /// <summary>
    /// 对范围器提供的每个目标执行伤害，并可发射子弹和生成命中特效。
    /// </summary>
    [CreateAssetMenu(fileName = "DamageEffect", menuName = "Fenberio/Farming/Ability/Effect/Damage")]
    public sealed class DamagePlantAbilityEffectModule : PlantAbilityEffectModule
    {
        /// <summary>
        /// Hidden from the inspector. It is used only as the fallback damage when the context has
        /// no Runtime.
        /// </summary>
        [SerializeField]
        [HideInInspector]
        [Min(0.01f)]
        private float damage = 1f;

        [SerializeField]
        [Tooltip("留空时直接对目标结算伤害；配置后发射子弹。")]
        private ProjectileDefinition projectile;

        [SerializeField]
        [Tooltip("子弹相对植物原点的发射位置。")]
        private Vector3 projectileSpawnOffset = new Vector3(0f, 0.55f, 0f);

        [SerializeField]
        [Tooltip("一次攻击同时生成的子弹数量。子弹会以瞄准方向为中心对称展开。")]
        private int simultaneousProjectileCount = 1;

        [SerializeField]
        [Tooltip("相邻两发子弹的角度差。例如 2 发、30 度时分别为 -15 度与 +15 度。")]
        private float adjacentProjectileAngle;

        [SerializeField]
        [Tooltip("目标原击退组件距离的倍率：0 不击退，1 使用原距离，2 为两倍距离。时长与曲线仍读取目标的 CharacterKnockback。")]
        private float knockbackStrength = 1f;

        [SerializeField]
        [Tooltip("命中或直接结算成功时生成的视觉效果。")]
        private GameObject effectPrefab;

        [SerializeField]
        [Tooltip("至少一个目标成功受到伤害时播放。")]
        private SoundCue sound = new SoundCue();

        protected override string ModuleTypeName => "伤害效果器";

        protected override string ConfigurationGuideText =>
            "对范围器选中的每个目标造成伤害。伤害值读取头部 SO 的“效果强度／攻击力”；此 SO 配置子弹、特效、发射点和声音。";

        public float Damage => Mathf.Max(0.01f, damage);
        public ProjectileDefinition Projectile => projectile;
        public GameObject EffectPrefab => effectPrefab;
        public Vector3 ProjectileSpawnOffset => projectileSpawnOffset;
        /// <summary>
        /// At least one projectile is fired, and the spread angle is never negative.
        /// </summary>
        public int SimultaneousProjectileCount => Mathf.Max(1, simultaneousProjectileCount);
        public float AdjacentProjectileAngle => Mathf.Max(0f, adjacentProjectileAngle);

        public float KnockbackStrength => Mathf.Max(0f, knockbackStrength);
        public SoundCue Sound => sound;

        public override string BuildSummary()
        {
            return $"造成 {Damage:0.##} 点伤害";
        }

        public override int Apply(PlantAbilityContext context, IReadOnlyList<CharacterHealth> targets)
        {
            // A source plant is required because the projectile path measures its distance to each
            // target.
            if (context?.Source == null || targets == null)
            {
                return 0;
            }

            // The runtime's EnemyAbilityPower replaces the asset's own Damage whenever a runtime
            // exists.
            float resolvedDamage = context.Runtime != null ? context.Runtime.EnemyAbilityPower : Damage;
            int applied = 0;
            for (int index = 0; index < targets.Count; index++)
            {
                CharacterHealth target = targets[index];
                if (target == null || !target.IsAlive)
                {
                    continue;
                }

                CharacterProjectileAttack projectileAttack = context.Runtime != null
                    ? context.Runtime.ProjectileAttack
                    : null;
                CharacterAttack sourceAttack = context.Runtime != null ? context.Runtime.SourceAttack : null;
                bool completed;
                // Firing a projectile needs a configured projectile asset and the runtime's
                // ProjectileAttack. If either is missing, damage is applied directly.
                if (projectile != null && projectile.IsConfigured && projectileAttack != null)
                {
                    // The plant-to-target distance and effectPrefab go to the projectile call, and
                    // no hit effect is spawned here. completed only reports that the volley was
                    // fired.
                    completed = projectileAttack.TryFireSupplemental(
                    projectile, effectPrefab, projectileSpawnOffset, target,
                    resolvedDamage, Vector3.Distance(context.Source.transform.position, target.transform.position),
                    SimultaneousProjectileCount, AdjacentProjectileAngle,
                    KnockbackStrength);
                }
                else
                {
                    // With a source attack, damage goes through it with the knockback multiplier.
                    // Otherwise the target takes attributed damage directly, sourceAttack is null,
                    // and no knockback value is passed.
                    completed = sourceAttack != null
                        ? sourceAttack.ApplyAttributedDamage(
                            target,
                            context.SourceHealth,
                            resolvedDamage,
                            KnockbackStrength)
                        : target.TakeAttributedDamage(
                            resolvedDamage,
                            context.SourceHealth,
                            sourceAttack);
                    if (completed)
                    {
                        // Only the direct path spawns the effect here, once per target.
                        PlantAbilityEffectSpawner.SpawnOncePerTarget(effectPrefab, target.transform);
                    }
                }

                if (completed)
                {
                    applied++;
                }
            }

            // The sound plays once per Apply, not once per target.
            if (applied > 0)
            {
                SoundManager.TryPlaySfx(sound);
            }

            return applied;
        }
    }

    /// <summary>
    /// 对范围器提供的每个友方目标恢复生命。
    /// </summary>
    [CreateAssetMenu(fileName = "HealEffect", menuName = "Fenberio/Farming/Ability/Effect/Heal")]
    public sealed class HealPlantAbilityEffectModule : PlantAbilityEffectModule
    {
        /// <summary>
        /// Hidden from the inspector. It is used only when the context or its Runtime is null.
        /// </summary>
        [SerializeField]
        [HideInInspector]
        [Min(0.01f)]
        private float amount = 1f;

        [SerializeField]
        [Tooltip("治疗成功时在目标位置生成的视觉效果。")]
        private GameObject effectPrefab;

        [SerializeField]
        [Tooltip("至少一个目标成功恢复生命时播放。")]
        private SoundCue sound = new SoundCue();

        protected override string ModuleTypeName => "治疗效果器";

        protected override string ConfigurationGuideText =>
            "对范围器选中的每个友方目标恢复生命。回复量读取头部 SO 的“效果强度／攻击力”；此 SO 配置治疗特效和声音。";

        public float Amount => Mathf.Max(0.01f, amount);
        public GameObject EffectPrefab => effectPrefab;
        public SoundCue Sound => sound;

        public override string BuildSummary()
        {
            return $"回复 {Amount:0.##} 点生命";
        }

        public override int Apply(PlantAbilityContext context, IReadOnlyList<CharacterHealth> targets)
        {
            if (targets == null)
            {
                return 0;
            }

            // Unlike damage, healing needs no source plant, so a null context still heals using
            // Amount.
            float resolvedAmount = context?.Runtime != null ? context.Runtime.FriendlyAbilityPower : Amount;
            int applied = 0;
            for (int index = 0; index < targets.Count; index++)
            {
                CharacterHealth target = targets[index];
                // A target is counted and gets the effect only when Heal returns true.
                if (target == null || !target.Heal(resolvedAmount))
                {
                    continue;
                }

                applied++;
                PlantAbilityEffectSpawner.SpawnOncePerTarget(effectPrefab, target.transform);
            }

            if (applied > 0)
            {
                SoundManager.TryPlaySfx(sound);
            }

            return applied;
        }
    }
}
