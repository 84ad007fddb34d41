/*
 * Binds one ability effect module to a plant runtime and stores separate power and duration values
 * for enemy and friendly targets, floored at 0.01 and 0.05. The Configure overloads all lead into
 * the six-argument overload. The shorter ones fill missing durations from the configuration's
 * Duration, or 2, and missing powers from the owner, or 1. For damage or projectile setups, the
 * final overload reuses or adds an attack emitter sized from the owner's range and interval, binds
 * a projectile emitter to it, and re-binds an attack-pulse bend. Apply runs the module only when
 * the engagement check passes, and PlayCastEffect spawns the cast prefab and schedules its
 * destruction from its particle lifetimes.
 */
using System.Collections.Generic;
using Fenberio.Combat;
using UnityEngine;

namespace Fenberio.Farming.Hybridization
{
    /// <summary>技能能力部件，拥有装备者自己的攻击发射器。</summary>
    [AddComponentMenu("Fenberio/Farming/Runtime/Plant Ability Effect")]
    public sealed class PlantAbilityEffectComponent : MonoBehaviour
    {
        /// <summary>
        /// Stays null until Configure runs, and while it is null CanApplyForCurrentEngagement is
        /// false, so Apply returns 0.
        /// </summary>
        private IPlantAbilityEffectModule configuration;
        private PlantHybridRuntime owner;
        /// <summary>
        /// Both emitters stay null unless InstallModuleDependencies sees a Damage enemy effect or a
        /// configured projectile, so sourceAttack can reach IsEnemyEngaged as null.
        /// </summary>
        private CharacterAttack sourceAttack;
        private CharacterProjectileAttack projectileAttack;
        /// <summary>
        /// These defaults matter only before Configure, which overwrites all four fields.
        /// </summary>
        private float enemyAbilityPower = 1f;
        private float friendlyAbilityPower = 1f;
        private float enemyEffectDuration = 2f;
        private float friendlyEffectDuration = 2f;

        /// <summary>效果强度与时长，敌我分离。</summary>
        public float EnemyAbilityPower => Mathf.Max(0.01f, enemyAbilityPower);
        /// <summary>
        /// Each getter applies the same floor as Configure (0.01 for power, 0.05 for duration), so
        /// callers get a positive value even before Configure.
        /// </summary>
        public float FriendlyAbilityPower => Mathf.Max(0.01f, friendlyAbilityPower);
        public float EnemyEffectDuration => Mathf.Max(0.05f, enemyEffectDuration);
        public float FriendlyEffectDuration => Mathf.Max(0.05f, friendlyEffectDuration);

        /// <summary>当前效果器配置。</summary>
        public IPlantAbilityEffectModule Configuration => configuration;

        /// <summary>能力所属实例。</summary>
        public PlantHybridRuntime Owner => owner;

        /// <summary>接触型直接攻击发射器。</summary>
        public CharacterAttack SourceAttack => sourceAttack;

        /// <summary>投射物攻击发射器。</summary>
        public CharacterProjectileAttack ProjectileAttack => projectileAttack;

        /// <summary>敌对强度兼容别名。</summary>
        public float AbilityPower => EnemyAbilityPower;

        /// <summary>当前技能配置要求进入战斗时，只能在战斗中运行。</summary>
        public bool CanApplyForCurrentEngagement
        {
            // Fails when the component is inactive or disabled, or has no owner or configuration.
            get
            {
                if (!isActiveAndEnabled || owner == null || configuration == null)
                {
                    return false;
                }

                // Passes for module types other than the concrete configuration, and for
                // configurations that do not require engagement; otherwise the owner decides,
                // given the current sourceAttack.
                return !(configuration is PlantAbilityEffectConfiguration effectConfiguration)
                    || !effectConfiguration.RequiresEnemyEngagement
                    || owner.IsEnemyEngaged(sourceAttack);
            }
        }

        /// <summary>管理器初始化时绑定一次。</summary>
        public void Configure(PlantHybridRuntime abilityOwner, IPlantAbilityEffectModule valueConfiguration)
        {
            // With an owner, all four values come from it and the resolved duration goes unused.
            // Without an owner, both powers are 1 and both durations are the configuration's
            // Duration, or 2 for other module types.
            float duration = ResolveLegacyDuration(valueConfiguration);
            Configure(abilityOwner, valueConfiguration,
                abilityOwner != null ? abilityOwner.EnemyAbilityPower : 1f,
                abilityOwner != null ? abilityOwner.FriendlyAbilityPower : 1f,
                abilityOwner != null ? abilityOwner.EnemyEffectDuration : duration,
                abilityOwner != null ? abilityOwner.FriendlyEffectDuration : duration);
        }

        /// <summary>兼容单一强度接口。</summary>
        public void Configure(PlantHybridRuntime abilityOwner, IPlantAbilityEffectModule valueConfiguration, float valueAbilityPower)
        {
            float duration = ResolveLegacyDuration(valueConfiguration);
            // One power serves both relations: a value of 3 gives enemy and friendly power 3, with
            // both durations taken from the configuration.
            Configure(abilityOwner, valueConfiguration, valueAbilityPower, valueAbilityPower, duration, duration);
        }

        /// <summary>兼容敌我双强度接口。</summary>
        public void Configure(PlantHybridRuntime abilityOwner, IPlantAbilityEffectModule valueConfiguration,
            float valueEnemyAbilityPower, float valueFriendlyAbilityPower)
        {
            float duration = ResolveLegacyDuration(valueConfiguration);
            // The two powers are kept apart, but both durations still share the configuration's
            // Duration, or 2.
            Configure(abilityOwner, valueConfiguration, valueEnemyAbilityPower, valueFriendlyAbilityPower, duration, duration);
        }

        /// <summary>
        /// All overloads end here. It can run again, and each call repeats dependency installation
        /// while reusing attack components already on the GameObject.
        /// </summary>
        public void Configure(PlantHybridRuntime abilityOwner, IPlantAbilityEffectModule valueConfiguration,
            float valueEnemyAbilityPower, float valueFriendlyAbilityPower,
            float valueEnemyEffectDuration, float valueFriendlyEffectDuration)
        {
            owner = abilityOwner;
            configuration = valueConfiguration;
            // Inputs below the floor are raised, so a power of 0 or less becomes 0.01 and a
            // duration of 0 becomes 0.05.
            enemyAbilityPower = Mathf.Max(0.01f, valueEnemyAbilityPower);
            friendlyAbilityPower = Mathf.Max(0.01f, valueFriendlyAbilityPower);
            enemyEffectDuration = Mathf.Max(0.05f, valueEnemyEffectDuration);
            friendlyEffectDuration = Mathf.Max(0.05f, valueFriendlyEffectDuration);
            // A null configuration disables the component, and isActiveAndEnabled then fails the
            // engagement check that Apply depends on.
            enabled = configuration != null;
            // Must run after the fields are set, because installation reads EnemyAbilityPower and
            // the owner.
            InstallModuleDependencies();
        }

        public float ResolveAbilityPower(PlantAbilityTargetRelation relation)
        {
            // Every relation other than Friendly, Unsupported included, takes the enemy value.
            return relation == PlantAbilityTargetRelation.Friendly ? FriendlyAbilityPower : EnemyAbilityPower;
        }

        public float ResolveEffectDuration(PlantAbilityTargetRelation relation)
        {
            return relation == PlantAbilityTargetRelation.Friendly ? FriendlyEffectDuration : EnemyEffectDuration;
        }

        /// <summary>执行当前效果。</summary>
        public int Apply(PlantAbilityContext context, IReadOnlyList<CharacterHealth> targets)
        {
            // The module is not called at all when the gate fails.
            if (!CanApplyForCurrentEngagement)
            {
                return 0;
            }

            // The gate has already ensured that configuration is not null here.
            return configuration.Apply(context, targets);
        }

        /// <summary>播放蓄力/施放特效并保留特效自身实际寿命。</summary>
        public bool PlayCastEffect()
        {
            // Only the concrete configuration type carries a cast prefab, so other module types
            // return false.
            if (!(configuration is PlantAbilityEffectConfiguration effectConfiguration)
                || effectConfiguration.CastEffectPrefab == null)
            {
                return false;
            }

            // TransformVector applies this object's rotation and scale, so an offset of (0, 1, 0)
            // on an unrotated object scaled 2 spawns the effect 2 units above it.
            Vector3 position = transform.position + transform.TransformVector(effectConfiguration.CastEffectSpawnOffset);
            // Keeps the prefab's own rotation rather than this object's.
            Quaternion rotation = effectConfiguration.CastEffectPrefab.transform.rotation;
            float scale = effectConfiguration.CastEffectScale;
            var effect = Instantiate(effectConfiguration.CastEffectPrefab, position, rotation);
            // A scale of 1 leaves the prefab's local scale as it is, and any other value replaces
            // it with a uniform scale.
            if (!Mathf.Approximately(scale, 1f))
            {
                effect.transform.localScale = Vector3.one * scale;
            }

            float lifetime = PlayParticlesAndComputeLifetime(effect);
            // In play mode the instance outlives its longest particle system by 0.25 s, and
            // outside play mode it is destroyed at once.
            if (Application.isPlaying)
            {
                Destroy(effect, lifetime + 0.25f);
            }
            else
            {
                DestroyImmediate(effect);
            }

            return true;
        }

        /// <summary>
        /// Starts every particle system under root, inactive ones included. It returns the largest
        /// duration plus maximum start lifetime, and never less than 1; for example, a duration of
        /// 2 with start lifetime up to 1.5 gives 3.5.
        /// </summary>
        private static float PlayParticlesAndComputeLifetime(GameObject root)
        {
            ParticleSystem[] systems = root.GetComponentsInChildren<ParticleSystem>(true);
            float lifetime = 1f;
            for (int index = 0; index < systems.Length; index++)
            {
                ParticleSystem system = systems[index];
                ParticleSystem.MainModule main = system.main;
                lifetime = Mathf.Max(lifetime, main.duration + main.startLifetime.constantMax);
                system.Play(true);
            }

            return lifetime;
        }

        private void InstallModuleDependencies()
        {
            // For other module types or an unconfigured configuration, the emitters are left
            // exactly as they were.
            if (!(configuration is PlantAbilityEffectConfiguration effectConfiguration) || !effectConfiguration.IsConfigured)
            {
                return;
            }

            bool needsProjectile = effectConfiguration.Projectile != null && effectConfiguration.Projectile.IsConfigured;
            // An attack emitter is needed only when the enemy effect is Damage or a configured
            // projectile exists.
            if (effectConfiguration.EnemyEffectType != PlantAbilityEnemyEffectType.Damage && !needsProjectile)
            {
                return;
            }

            // Reuses an existing emitter on the GameObject before adding a new one.
            sourceAttack = GetComponent<CharacterAttack>();
            if (sourceAttack == null)
            {
                sourceAttack = gameObject.AddComponent<CharacterAttack>();
            }

            // Only the listed enemy-seeking range types lend their Radius, while any other range
            // type, or no owner, gives 0.05.
            float attackRange = owner != null && owner.Range is PlantAbilityRangeConfiguration rangeConfiguration
                && (rangeConfiguration.Type == PlantAbilityRangeType.NearestEnemy
                    || rangeConfiguration.Type == PlantAbilityRangeType.EnemiesInRadius
                    || rangeConfiguration.Type == PlantAbilityRangeType.EnemiesInAnnulus
                    || rangeConfiguration.Type == PlantAbilityRangeType.NearestEnemiesInAnnulus
                    || rangeConfiguration.Type == PlantAbilityRangeType.FastestEnemy)
                    ? rangeConfiguration.Radius : 0.05f;
            // Passes the floored enemy power, the resolved range, the owner's trigger interval
            // (0.05 without an owner), the Enemy faction mask and a zero vector.
            sourceAttack.Configure(
                EnemyAbilityPower,
                attackRange,
                owner != null ? owner.TriggerInterval : 0.05f,
                CombatFactionMask.Enemy,
                Vector2.zero);

            if (needsProjectile)
            {
                projectileAttack = GetComponent<CharacterProjectileAttack>();
                if (projectileAttack == null)
                {
                    projectileAttack = gameObject.AddComponent<CharacterProjectileAttack>();
                }

                // Bound to sourceAttack, so it has to be configured after that emitter exists.
                projectileAttack.Configure(sourceAttack, null);
            }

            // An attack-pulse bend is re-bound to the current sourceAttack and keeps its own
            // settings. When it has no target renderer, it falls back to the first SpriteRenderer
            // among the children, inactive ones included.
            var bend = GetComponent<Exploration.CharacterDirectionalBend>();
            if (bend != null && bend.DriveMode == Exploration.DirectionalBendDriveMode.AttackPulse)
            {
                SpriteRenderer renderer = bend.TargetRenderer != null ? bend.TargetRenderer : GetComponentInChildren<SpriteRenderer>(true);
                bend.ConfigureAttackPulse(
                    sourceAttack,
                    renderer,
                    bend.LeftValue,
                    bend.RightValue,
                    bend.TransitionDuration,
                    bend.AttackHoldDuration,
                    bend.IdleValue,
                    bend.FollowAttackDirection);
            }
        }

        /// <summary>
        /// Uses the concrete configuration's Duration, and 2 for any other module type or null.
        /// </summary>
        private static float ResolveLegacyDuration(IPlantAbilityEffectModule valueConfiguration)
        {
            return valueConfiguration is PlantAbilityEffectConfiguration effectConfiguration
                ? effectConfiguration.Duration
                : 2f;
        }
    }
}
