/*
 * Steers an enemy on a 2D plane relative to its target. ResolveDirection returns a unit direction,
 * or zero when the enemy is on the target, and SpeedMultiplier tells the mover how fast to go.
 * Update counts down the charge, charge-cooldown and orbit-flip timers while the simulation gate
 * is open. ResolveDirection is the only place a charge starts, and orbitSign, chosen at random
 * once in Awake, decides which side the enemy sidesteps toward.
 */
using Fenberio.Gameplay;
using UnityEngine;

namespace Fenberio.Combat
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Character/Character Enemy Movement Behavior")]
    public sealed class CharacterEnemyMovementBehavior : MonoBehaviour
    {
        [SerializeField] private EnemyMovementBehavior behavior;
        [SerializeField, Min(0.1f)] private float preferredDistance = 1.5f;
        [SerializeField, Min(0.1f)] private float chargeSpeedMultiplier = 1.8f;
        [SerializeField, Min(0.05f)] private float chargeDuration = 0.65f;
        [SerializeField, Min(0.05f)] private float chargeCooldown = 2.5f;

        /// <summary>
        /// Charge time left at boosted speed; the cooldown below is counted from the charge's
        /// start, not its end.
        /// </summary>
        private float chargeRemaining;
        private float chargeCooldownRemaining;
        /// <summary>
        /// Either -1 or 1; it flips the perpendicular used for sidestepping and orbiting.
        /// </summary>
        private float orbitSign;
        private float orbitFlipCooldown;

        public EnemyMovementBehavior Behavior => behavior;
        public float PreferredDistance => Mathf.Max(0.1f, preferredDistance);
        public bool MovesWhileInAttackRange =>
            behavior == EnemyMovementBehavior.KeepDistance ||
            behavior == EnemyMovementBehavior.Orbit;
        public bool UsesTargetPathfinding => true;
        /// <summary>
        /// The charge multiplier applies only to a Charger during an active charge; every other
        /// case moves at normal speed.
        /// </summary>
        public float SpeedMultiplier =>
            behavior == EnemyMovementBehavior.Charger && chargeRemaining > 0f
                ? chargeSpeedMultiplier
                : 1f;

        private void Awake()
        {
            orbitSign = Random.value < 0.5f ? -1f : 1f;
        }

        private void Update()
        {
            if (GameplaySimulationGate.IsBlocked)
                return;

            // Timers pause while the gate is blocked, so charges and flip lockouts do not expire
            // during a pause.
            chargeRemaining = Mathf.Max(0f, chargeRemaining - Time.deltaTime);
            chargeCooldownRemaining = Mathf.Max(0f, chargeCooldownRemaining - Time.deltaTime);
            orbitFlipCooldown = Mathf.Max(0f, orbitFlipCooldown - Time.deltaTime);
        }

        /// <summary>
        /// Clamps each value to its floor but leaves running timers and orbitSign untouched, so a
        /// charge in progress continues.
        /// </summary>
        public void Configure(
            EnemyMovementBehavior movementBehavior,
            float distance,
            float speedMultiplier,
            float duration,
            float cooldown)
        {
            behavior = movementBehavior;
            preferredDistance = Mathf.Max(0.1f, distance);
            chargeSpeedMultiplier = Mathf.Max(0.1f, speedMultiplier);
            chargeDuration = Mathf.Max(0.05f, duration);
            chargeCooldown = Mathf.Max(0.05f, cooldown);
        }

        /// <summary>
        /// The 0.5 s lockout keeps repeated calls from flipping direction every frame; a refused
        /// call returns false and leaves the direction unchanged.
        /// </summary>
        public bool TryFlipOrbitDirection()
        {
            if (orbitFlipCooldown > 0f)
                return false;

            orbitSign = -orbitSign;
            orbitFlipCooldown = 0.5f;
            return true;
        }

        public Vector2 ResolveDirection(Vector2 origin, Vector2 target, float attackRange)
        {
            var toTarget = target - origin;
            var distance = toTarget.magnitude;
            if (distance <= 0.0001f)
                return Vector2.zero;

            var towards = toTarget / distance;
            // The preferred distance is capped at 90% of attack range so keep-distance and orbit
            // enemies stay within reach. Example: 1.5 preferred and 1.2 range give 1.08.
            var effectivePreferred = Mathf.Min(preferredDistance, attackRange * 0.9f);
            switch (behavior)
            {
                case EnemyMovementBehavior.KeepDistance:
                    // With 1.08 preferred, the enemy approaches beyond 1.188, backs off inside
                    // 0.81, and sidesteps within that band.
                    if (distance > effectivePreferred * 1.1f) return towards;
                    if (distance < effectivePreferred * 0.75f) return -towards;
                    return new Vector2(-towards.y, towards.x) * orbitSign;
                case EnemyMovementBehavior.Orbit:
                    var tangent = new Vector2(-towards.y, towards.x) * orbitSign;
                    if (distance > effectivePreferred * 1.15f) return towards;
                    // Beyond 1.15 times the preferred distance it closes in straight. Inside that,
                    // the tangent is blended with a radial pull. Example: distance 0.54 against
                    // 1.08 gives -0.5, steering outward, while 1.2 gives about 0.11 inward.
                    var radialCorrection = Mathf.Clamp(
                        (distance - effectivePreferred) / effectivePreferred, -1f, 1f);
                    return (tangent + towards * radialCorrection).normalized;
                case EnemyMovementBehavior.Charger:
                    // A charge starts only when out of attack range and both timers are clear. The
                    // cooldown is set to duration plus cooldown, so with the defaults the next
                    // charge comes no sooner than 3.15 s later. Direction is always straight at
                    // the target.
                    if (chargeRemaining <= 0f && chargeCooldownRemaining <= 0f &&
                        distance > attackRange)
                    {
                        chargeRemaining = chargeDuration;
                        chargeCooldownRemaining = chargeDuration + chargeCooldown;
                    }
                    return towards;
                default:
                    return towards;
            }
        }
    }
}
