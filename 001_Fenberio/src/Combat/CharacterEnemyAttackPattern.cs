/*
 * Holds at most one delayed impact per enemy for every non-melee mode. TryAttackLockedTarget
 * stores the target, delay and range padding; LateUpdate counts the delay down while the gameplay
 * simulation gate is open; ResolvePendingImpact then dispatches on the current mode. The pending
 * fields are cleared before that dispatch, and also by Configure and OnDisable, so an enemy that
 * is reconfigured or disabled drops its wind-up without landing it. Every special mode scales
 * damage by DamageMultiplier: area modes hit each targetable active character within AreaRadius on
 * the movement plane, and projectile modes fire through a CharacterProjectileAttack that Configure
 * adds when missing.
 */
using System.Text;
using Fenberio.Core;
using Fenberio.Exploration;
using UnityEngine;

namespace Fenberio.Combat
{
    /// <summary>
    /// Decides how an enemy's attack on a locked target resolves. Melee is handed entirely to
    /// CharacterAttack. The other modes start a prepared attack on CharacterAttack, then resolve
    /// here once their own delay runs out.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(CharacterAttack))]
    [AddComponentMenu("Fenberio/Character/Character Enemy Attack Pattern")]
    public sealed class CharacterEnemyAttackPattern : MonoBehaviour, IGMDebugInfoProvider
    {
        [Header("Components")]
        [SerializeField] private CharacterAttack attack;
        /// <summary>
        /// Optional; ResolveReferences fills it from this GameObject, and Configure adds one when a
        /// projectile mode is chosen and none exists.
        /// </summary>
        [SerializeField] private CharacterProjectileAttack projectileAttack;
        [Header("Pattern")]
        [SerializeField] private EnemyAttackMode mode;
        [SerializeField] private ProjectileDefinition projectile;
        /// <summary>
        /// The Min attributes only limit the inspector; the same floors are also applied in
        /// OnValidate, Configure and each getter below.
        /// </summary>
        [SerializeField, Min(0.01f)] private float damageMultiplier = 1f;
        [SerializeField, Min(0.05f)] private float areaRadius = 1f;
        [SerializeField] private Vector3 projectileSpawnOffset = new(0f, 0.35f, 0f);
        [SerializeField, Min(2)] private int volleyProjectileCount = 3;
        [SerializeField, Min(0f)] private float volleyAdjacentAngle = 12f;
        [Header("AOE Slam")]
        [SerializeField] private GameObject slamImpactEffectPrefab;
        [SerializeField] private Vector3 slamImpactEffectOffset;
        [SerializeField, Min(0f)] private float slamShakeDuration = 0.22f;
        [SerializeField, Min(0f)] private float slamShakeStrength = 0.16f;
        [SerializeField, Min(0.1f)] private float slamShakeFrequency = 28f;
        /// <summary>
        /// These cast-effect fields have no SerializeField, so Unity does not save them; only
        /// Configure sets them, and SpawnAttackCastEffect does nothing until a prefab is given
        /// there.
        /// </summary>
        private GameObject attackCastEffectPrefab;
        private Vector3 attackCastEffectOffset;
        private float attackCastEffectScale = 1f;
        [Header("Debug")]
        [SerializeField] private FeatureDebugSettings debug = new();
        /// <summary>
        /// Arguments are the number of targets actually damaged and whether an impact effect was
        /// spawned; only ResolveAoeSlam raises it, after damage and the shake request.
        /// </summary>
        public event System.Action<int, bool> AoeSlamResolved;
        /// <summary>
        /// pendingTarget, pendingDelay and pendingRangePadding carry meaning only while
        /// specialImpactPending is true; melee attacks never write them.
        /// </summary>
        private CharacterHealth pendingTarget;
        private float pendingDelay;
        private float pendingRangePadding;
        private bool specialImpactPending;
        public CharacterAttack Attack => attack;
        public EnemyAttackMode Mode => mode;
        public ProjectileDefinition Projectile => projectile;
        /// <summary>
        /// Each getter re-applies the same floor as OnValidate and Configure, so readers get an
        /// in-range value however the field was set.
        /// </summary>
        public float DamageMultiplier => Mathf.Max(0.01f, damageMultiplier);
        public float AreaRadius => Mathf.Max(0.05f, areaRadius);
        public Vector3 ProjectileSpawnOffset => projectileSpawnOffset;
        public int VolleyProjectileCount => Mathf.Max(2, volleyProjectileCount);
        public float VolleyAdjacentAngle => Mathf.Max(0f, volleyAdjacentAngle);
        public GameObject SlamImpactEffectPrefab => slamImpactEffectPrefab;
        public Vector3 SlamImpactEffectOffset => slamImpactEffectOffset;
        public float SlamShakeDuration => Mathf.Max(0f, slamShakeDuration);
        public float SlamShakeStrength => Mathf.Max(0f, slamShakeStrength);
        public float SlamShakeFrequency => Mathf.Max(0.1f, slamShakeFrequency);
        public GameObject AttackCastEffectPrefab => attackCastEffectPrefab;
        public Vector3 AttackCastEffectOffset => attackCastEffectOffset;
        public float AttackCastEffectScale => Mathf.Max(0.01f, attackCastEffectScale);
        /// <summary>
        /// &amp;&amp; binds tighter than ||, so this reads as "not a projectile mode, or a
        /// configured projectile exists"; melee and area modes need only the CharacterAttack.
        /// </summary>
        public bool IsConfigured =>
            attack != null && (!UsesProjectile || projectile != null && projectile.IsConfigured);
        /// <summary>
        /// Also requires CharacterAttack's own readiness, so every mode is gated by the same attack
        /// readiness.
        /// </summary>
        public bool IsReady => IsConfigured && attack.IsReady;
        /// <summary>
        /// Pending if either this component's delayed impact or CharacterAttack's own impact of a
        /// Melee attack, the mode handed to it, is waiting.
        /// </summary>
        public bool IsImpactPending => specialImpactPending || (attack != null && attack.IsImpactPending);
        /// <summary>
        /// Reports this component's countdown while a special impact waits, otherwise
        /// CharacterAttack's, and 0 when no CharacterAttack is present.
        /// </summary>
        public float ImpactDelayRemaining => specialImpactPending
            ? Mathf.Max(0f, pendingDelay)
            : (attack != null ? attack.ImpactDelayRemaining : 0f);
        public int GMDebugPriority => 112;
        public string GMDebugTitle => name + " (Enemy Attack Pattern)";

        private void Awake()
        {
            ResolveReferences();
        }

        private void LateUpdate()
        {
            // While the gate is blocked the countdown is frozen, not skipped, so the impact lands
            // only after the gate opens again.
            if (Gameplay.GameplaySimulationGate.IsBlocked)
                return;

            AdvancePendingImpact(Time.deltaTime);
        }

        private void OnDisable()
        {
            // Clearing here keeps a wind-up from resuming and landing after the component is
            // re-enabled.
            CancelPendingImpact();
        }

        private void OnValidate()
        {
            damageMultiplier = Mathf.Max(0.01f, damageMultiplier);
            areaRadius = Mathf.Max(0.05f, areaRadius);
            slamShakeDuration = Mathf.Max(0f, slamShakeDuration);
            slamShakeStrength = Mathf.Max(0f, slamShakeStrength);
            slamShakeFrequency = Mathf.Max(0.1f, slamShakeFrequency);
            volleyProjectileCount = Mathf.Max(2, volleyProjectileCount);
            volleyAdjacentAngle = Mathf.Max(0f, volleyAdjacentAngle);
            // Also fills missing references, so components added in the editor are picked up
            // without a play session.
            ResolveReferences();
        }

        /// <summary>
        /// Replaces the whole pattern at once, clamping each value to the same floor as OnValidate,
        /// then clears any pending special impact so the new mode never resolves a wind-up started
        /// under the old one.
        /// </summary>
        public void Configure(
            EnemyAttackMode attackMode,
            ProjectileDefinition attackProjectile,
            float multiplier,
            float pulseRadius,
            Vector3 spawnOffset,
            GameObject slamEffectPrefab = null,
            Vector3 slamEffectOffset = default,
            float shakeDuration = 0.22f,
            float shakeStrength = 0.16f,
            float shakeFrequency = 28f,
            GameObject castEffectPrefab = null,
            Vector3 castEffectOffset = default,
            float castEffectScale = 1f,
            int volleyCount = 3,
            float volleyAngle = 12f)
        {
            // Must run first so attack is set before it is handed to a newly found or added
            // CharacterProjectileAttack below.
            ResolveReferences();
            mode = attackMode;
            projectile = attackProjectile;
            damageMultiplier = Mathf.Max(0.01f, multiplier);
            areaRadius = Mathf.Max(0.05f, pulseRadius);
            projectileSpawnOffset = spawnOffset;
            slamImpactEffectPrefab = slamEffectPrefab;
            slamImpactEffectOffset = slamEffectOffset;
            slamShakeDuration = Mathf.Max(0f, shakeDuration);
            slamShakeStrength = Mathf.Max(0f, shakeStrength);
            slamShakeFrequency = Mathf.Max(0.1f, shakeFrequency);
            attackCastEffectPrefab = castEffectPrefab;
            attackCastEffectOffset = castEffectOffset;
            attackCastEffectScale = Mathf.Max(0.01f, castEffectScale);
            volleyProjectileCount = Mathf.Max(2, volleyCount);
            volleyAdjacentAngle = Mathf.Max(0f, volleyAngle);
            // Only a projectile component that was not already assigned gets configured here; an
            // existing assigned one is left as it is.
            if (UsesProjectile && projectileAttack == null)
            {
                projectileAttack = GetComponent<CharacterProjectileAttack>();
                if (projectileAttack == null)
                    projectileAttack = gameObject.AddComponent<CharacterProjectileAttack>();
                projectileAttack.Configure(attack, null);
            }

            CancelPendingImpact();
        }

        /// <summary>
        /// Returns false without side effects when not ready or the target cannot be targeted. A
        /// true result means the attack started, not that it hit: a zero delay resolves inside this
        /// call, so a miss is only logged. Example: impactDelay -0.2 clamps to 0 and the strike
        /// resolves before returning.
        /// </summary>
        public bool TryAttackLockedTarget(CharacterHealth target, float impactDelay, float impactRangePadding)
        {
            ResolveReferences();
            if (!IsReady || !attack.CanTarget(target))
                return false;

            if (mode == EnemyAttackMode.Melee)
            {
                return attack.TryAttackLockedTarget(target, impactDelay, impactRangePadding);
            }
            // If CharacterAttack refuses the prepared attack, no pending state is stored and
            // nothing resolves later.
            if (!attack.TryBeginPreparedAttack(target))
                return false;

            pendingTarget = target;
            pendingDelay = Mathf.Max(0f, impactDelay);
            pendingRangePadding = Mathf.Max(0f, impactRangePadding);
            specialImpactPending = true;
            // Resolving at once avoids waiting a frame for LateUpdate when there is no wind-up.
            if (pendingDelay <= 0f)
                ResolvePendingImpact();
            return true;
        }

        private void AdvancePendingImpact(float deltaTime)
        {
            if (!specialImpactPending)
                return;

            // Example: 0.3 s remaining and a 0.5 s frame gives 0, so the impact resolves this
            // frame; a negative deltaTime is treated as 0.
            pendingDelay = Mathf.Max(0f, pendingDelay - Mathf.Max(0f, deltaTime));
            if (pendingDelay <= 0f)
                ResolvePendingImpact();
        }

        private void ResolvePendingImpact()
        {
            if (!specialImpactPending)
                return;

            // Copies are taken because CancelPendingImpact nulls the fields. Clearing before
            // dispatch leaves the state idle, so a new attack started from inside a resolve step,
            // such as an AoeSlamResolved handler, is not wiped.
            var target = pendingTarget;
            var rangePadding = pendingRangePadding;
            CancelPendingImpact();

            // Melee has no case because TryAttackLockedTarget returns before storing any pending
            // state for it.
            switch (mode)
            {
                case EnemyAttackMode.HeavyStrike:
                    ResolveHeavyStrike(target, rangePadding);
                    break;
                case EnemyAttackMode.Projectile:
                    ResolveProjectile(target);
                    break;
                case EnemyAttackMode.ProjectileVolley:
                    ResolveProjectileVolley(target);
                    break;
                case EnemyAttackMode.AreaPulse:
                    ResolveAreaPulse();
                    break;
                case EnemyAttackMode.AoeSlam:
                    ResolveAoeSlam();
                    break;
            }
        }

        /// <summary>
        /// Range is checked again at impact with the stored padding, so a target that moved away
        /// during the delay is missed. The same log covers both a failed range check and a refused
        /// hit.
        /// </summary>
        private void ResolveHeavyStrike(CharacterHealth target, float rangePadding)
        {
            if (attack.IsInRange(target, rangePadding) &&
                attack.ApplyProjectileHit(target, DamageMultiplier))
            {
                debug.Log(this, nameof(CharacterEnemyAttackPattern),
                    $"Heavy strike hit {target.name} at x{DamageMultiplier:F2} damage.");
            }
            else
            {
                debug.Log(this, nameof(CharacterEnemyAttackPattern),
                    "Heavy strike missed because its target became invalid or left the impact range.");
            }
        }

        /// <summary>
        /// Damage passed is attack.Damage times the multiplier; for example, 10 damage at x1.5
        /// sends 15. A missing projectile component counts as a failed launch.
        /// </summary>
        private void ResolveProjectile(CharacterHealth target)
        {
            if (projectileAttack != null && projectileAttack.TryFirePrepared(
                    projectile, null, projectileSpawnOffset, target, attack.Damage * DamageMultiplier))
            {
                debug.Log(this, nameof(CharacterEnemyAttackPattern),
                    $"Launched {projectile.DisplayName} at {target.name}.");
            }
            else
            {
                debug.Log(this, nameof(CharacterEnemyAttackPattern),
                    "Projectile attack could not launch because its projectile or target was invalid.");
            }
        }

        /// <summary>
        /// Same as a single projectile but passes VolleyProjectileCount (at least 2) and
        /// VolleyAdjacentAngle, for example 3 projectiles at 12 degrees with the defaults.
        /// </summary>
        private void ResolveProjectileVolley(CharacterHealth target)
        {
            if (projectileAttack != null && projectileAttack.TryFirePrepared(
                    projectile, null, projectileSpawnOffset, target,
                    attack.Damage * DamageMultiplier, VolleyProjectileCount,
                    VolleyAdjacentAngle))
            {
                debug.Log(this, nameof(CharacterEnemyAttackPattern),
                    $"Launched a {VolleyProjectileCount}-projectile volley at {target.name}.");
            }
            else
            {
                debug.Log(this, nameof(CharacterEnemyAttackPattern),
                    "Projectile volley could not launch because its projectile or target was invalid.");
            }
        }

        /// <summary>
        /// Damage only, with no effect, shake or event, unlike the slam.
        /// </summary>
        private void ResolveAreaPulse()
        {
            var hitCount = ResolveAreaDamage();
            debug.Log(this, nameof(CharacterEnemyAttackPattern),
                $"Area pulse hit {hitCount} target(s) within {AreaRadius:F2} radius.");
        }

        /// <summary>
        /// Order is damage, effect, shake, event, then log. The shake is requested even when
        /// nothing was hit or no effect prefab is set.
        /// </summary>
        private void ResolveAoeSlam()
        {
            var hitCount = ResolveAreaDamage();
            var effectSpawned = SpawnSlamImpactEffect();
            CameraScreenShake.Request(
                SlamShakeDuration, SlamShakeStrength, SlamShakeFrequency);
            AoeSlamResolved?.Invoke(hitCount, effectSpawned);
            debug.Log(this, nameof(CharacterEnemyAttackPattern),
                $"AOE slam hit {hitCount} target(s) within {AreaRadius:F2} radius.");
        }

        /// <summary>
        /// Targets are collected in one pass and damaged in a second, so any change that a hit
        /// makes to AllActive cannot shift the indices being walked. Distance is measured on the
        /// movement plane from attack.WorldCenter, and a target exactly at AreaRadius is still hit.
        /// Only hits that ApplyProjectileHit accepts are counted.
        /// </summary>
        private int ResolveAreaDamage()
        {
            var targets = CharacterHealth.AllActive;
            var candidates = new System.Collections.Generic.List<CharacterHealth>(targets.Count);
            for (var i = 0; i < targets.Count; i++)
            {
                var target = targets[i];
                if (!attack.CanTarget(target) || MovementPlaneUtility.Distance(
                        attack.WorldCenter, target.TargetTransform.position, attack.MovementPlane) > AreaRadius)
                {
                    continue;
                }

                candidates.Add(target);
            }

            var hitCount = 0;
            for (var i = 0; i < candidates.Count; i++)
            {
                if (attack.ApplyProjectileHit(candidates[i], DamageMultiplier))
                    hitCount++;
            }
            return hitCount;
        }

        /// <summary>
        /// TransformVector applies this transform's rotation and scale to the offset, and the
        /// prefab keeps its own rotation. Lifetime is at least 1 s, or the longest duration plus
        /// maximum start lifetime over all particle systems, inactive ones included. Example: 0.5 +
        /// 1.2 gives 1.7, so the effect is destroyed after 1.95 s. Outside play mode it is
        /// destroyed immediately.
        /// </summary>
        private bool SpawnSlamImpactEffect()
        {
            if (slamImpactEffectPrefab == null)
                return false;

            var worldOffset = transform.TransformVector(slamImpactEffectOffset);
            var position = attack.WorldCenter + worldOffset;
            var effect = Instantiate(
                slamImpactEffectPrefab, position, slamImpactEffectPrefab.transform.rotation);
            var particleSystems = effect.GetComponentsInChildren<ParticleSystem>(true);
            var longestLifetime = 1f;
            for (var i = 0; i < particleSystems.Length; i++)
            {
                var particles = particleSystems[i];
                var main = particles.main;
                longestLifetime = Mathf.Max(
                    longestLifetime, main.duration + main.startLifetime.constantMax);
                particles.Play(true);
            }

            if (Application.isPlaying)
                Destroy(effect, longestLifetime + 0.25f);
            else
                DestroyImmediate(effect);

            return true;
        }

        /// <summary>
        /// Works like the slam effect, but falls back to the transform position when no
        /// CharacterAttack exists, and a non-1 scale replaces the root's local scale outright. For
        /// example, 2 sets (2, 2, 2) whatever scale the prefab had.
        /// </summary>
        public bool SpawnAttackCastEffect()
        {
            if (attackCastEffectPrefab == null)
                return false;

            ResolveReferences();
            var worldOffset = transform.TransformVector(attackCastEffectOffset);
            var position = (attack != null ? attack.WorldCenter : transform.position) + worldOffset;
            var effect = Instantiate(
                attackCastEffectPrefab, position, attackCastEffectPrefab.transform.rotation);
            var effectScale = AttackCastEffectScale;
            if (!Mathf.Approximately(effectScale, 1f))
                effect.transform.localScale = Vector3.one * effectScale;
            var particleSystems = effect.GetComponentsInChildren<ParticleSystem>(true);
            var longestLifetime = 1f;
            for (var i = 0; i < particleSystems.Length; i++)
            {
                var particles = particleSystems[i];
                var main = particles.main;
                longestLifetime = Mathf.Max(
                    longestLifetime, main.duration + main.startLifetime.constantMax);
                particles.Play(true);
            }

            if (Application.isPlaying)
                Destroy(effect, longestLifetime + 0.25f);
            else
                DestroyImmediate(effect);

            return true;
        }

        /// <summary>
        /// Resets only this component's state; a melee impact pending on CharacterAttack is left
        /// alone.
        /// </summary>
        private void CancelPendingImpact()
        {
            pendingTarget = null;
            pendingDelay = 0f;
            pendingRangePadding = 0f;
            specialImpactPending = false;
        }

        /// <summary>
        /// Fills only null references, so explicitly assigned components are kept.
        /// </summary>
        private void ResolveReferences()
        {
            if (attack == null)
                attack = GetComponent<CharacterAttack>();
            if (projectileAttack == null)
                projectileAttack = GetComponent<CharacterProjectileAttack>();
        }

        /// <summary>
        /// Sections appear only for the modes they apply to: the projectile name for projectile
        /// modes, the radius for area modes, and the effect and shake only for the slam.
        /// </summary>
        public void AppendGMDebugInfo(StringBuilder builder)
        {
            builder.AppendLine("[Enemy Attack Pattern]");
            builder.Append("Mode: ").AppendLine(mode.ToString());
            builder.Append("Configured: ").AppendLine(IsConfigured ? "yes" : "no");
            builder.Append("Damage multiplier: ").AppendLine(DamageMultiplier.ToString("F2"));
            if (UsesProjectile)
            {
                builder.Append("Projectile: ")
                    .AppendLine(projectile != null ? projectile.DisplayName : "none");
                if (mode == EnemyAttackMode.ProjectileVolley)
                {
                    builder.Append("Volley: ").Append(VolleyProjectileCount).Append(" x ")
                        .Append(VolleyAdjacentAngle.ToString("F1")).AppendLine(" degrees");
                }
            }
            if (mode == EnemyAttackMode.AreaPulse || mode == EnemyAttackMode.AoeSlam)
            {
                builder.Append("Area radius: ").AppendLine(AreaRadius.ToString("F2"));
            }
            if (mode == EnemyAttackMode.AoeSlam)
            {
                builder.Append("Impact VFX: ")
                    .AppendLine(slamImpactEffectPrefab != null ? slamImpactEffectPrefab.name : "none");
                builder.Append("Shake: ")
                    .Append(SlamShakeStrength.ToString("F2"))
                    .Append(" / ")
                    .Append(SlamShakeDuration.ToString("F2"))
                    .AppendLine("s");
            }
            builder.Append("Impact: ")
                .AppendLine(IsImpactPending ? $"pending ({ImpactDelayRemaining:F2}s)" : "idle");
        }

        /// <summary>
        /// The radius circle is drawn only for the two area modes, on the same plane and center
        /// that ResolveAreaDamage measures from, with a plane resolved from this component when no
        /// CharacterAttack is found.
        /// </summary>
        private void OnDrawGizmosSelected()
        {
            if (mode != EnemyAttackMode.AreaPulse && mode != EnemyAttackMode.AoeSlam)
                return;

            ResolveReferences();
            var center = attack != null ? attack.WorldCenter : transform.position;
            var plane = attack != null
                ? attack.MovementPlane
                : MovementPlaneUtility.Resolve(this);
            Gizmos.color = new Color(1f, 0.32f, 0.1f, 0.8f);
            MovementPlaneUtility.DrawWireCircle(center, AreaRadius, plane, 64);
        }

        private bool UsesProjectile =>
            mode == EnemyAttackMode.Projectile ||
            mode == EnemyAttackMode.ProjectileVolley;
    }
}
