/*
 * Decides when a character may attack, picks a target, and applies damage immediately, after a
 * delay, or by handing the hit to a weapon-collider component. The public Try* entry points check
 * IsReady and targeting, then go through PerformAttack or TryAttackUnconditionally. Both of those
 * call BeginAttack, which charges the cooldown, plays the pulse and sound, and raises the attack
 * events. Delayed hits are stored in the pending-impact fields; Update ticks the cooldown and
 * LateUpdate resolves those hits through AdvancePendingImpact. Runtime speed, interval, range and
 * damage-suppression overrides are keyed by a caller-supplied source object, so several systems
 * can apply and release them independently. Inventory equipment modifiers add area hits around the
 * primary target and scale attack speed.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Fenberio.Audio;
using Fenberio.Core;
using Fenberio.Exploration;
using Fenberio.Gameplay;
using Fenberio.Inventory;
using Fenberio.Managers;
using UnityEngine;

namespace Fenberio.Combat
{
    /// <summary>
    /// Execution order 200 makes Update and LateUpdate run after scripts with a lower order in the
    /// same frame.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(200)]
    [AddComponentMenu("Fenberio/Character/Character Attack")]
    public sealed class CharacterAttack : MonoBehaviour, IGMDebugInfoProvider
    {
        /// <summary>
        /// Raised for every instance, right after the instance's own AttackPerformed. The target
        /// argument can be null when TryAttackNearest swings with nothing in range, so handlers
        /// must accept null.
        /// </summary>
        public static event Action<CharacterAttack, CharacterHealth> AnyAttackPerformed;
        public event Action<CharacterAttack, CharacterHealth> AttackPerformed;
        /// <summary>
        /// Raised once per target actually damaged, including each extra area target, not once per
        /// swing.
        /// </summary>
        public event Action<CharacterAttack, CharacterHealth> Hit;

        public float Damage => Mathf.Max(0f, damage);
        /// <summary>
        /// The runtime override applies only while some source owns it; either way the result is
        /// floored at 0.05.
        /// </summary>
        public float Range => runtimeRangeOverrideOwner == null ? Mathf.Max(0.05f, range) : Mathf.Max(0.05f, runtimeRangeOverride);
        public float Interval => runtimeIntervalOverrideOwner == null ? Mathf.Max(0.05f, interval) : Mathf.Max(0.05f, runtimeIntervalOverride);
        /// <summary>
        /// Divides the base interval by the combined speed multiplier. For example, an interval of
        /// 0.5 at multiplier 2 gives 0.25, and at multiplier 20 gives 0.025, which is floored to
        /// 0.05.
        /// </summary>
        public float EffectiveInterval => Mathf.Max(0.05f, Interval / ResolveAttackSpeedMultiplier());
        public float RuntimeAttackSpeedMultiplier => ResolveAttackSpeedMultiplier();
        public bool CanDealDamage => damageSuppressionOwners.Count == 0;
        public float CooldownRemaining => cooldown;
        public float ImpactDelayRemaining => impactPending ? pendingImpactDelay : 0f;
        /// <summary>
        /// While an impact is pending this includes the padding that will be used when the hit
        /// lands.
        /// </summary>
        public float PendingImpactRange => impactPending ? Range + pendingImpactRangePadding : Range;
        public Vector2 CenterOffset => centerOffset;
        public ExplorationMovementPlane MovementPlane => Exploration.MovementPlaneUtility.Resolve(this);
        /// <summary>
        /// The center is the transform position shifted by centerOffset in the movement plane; all
        /// range checks and FindNearestTarget measure from here.
        /// </summary>
        public Vector3 WorldCenter => Exploration.MovementPlaneUtility.LocalPlanarOffsetToWorld(transform, centerOffset, MovementPlane);
        public CombatFactionMask TargetFactions => targetFactions;
        public CharacterHealth OwnerHealth => ownerHealth;
        public float ActiveHitKnockbackStrength => Mathf.Max(0f, activeHitKnockbackStrength);
        /// <summary>
        /// Fetches the inventory lazily and re-resolves the modifiers on every access, so equipment
        /// changes take effect without any refresh call.
        /// </summary>
        public AuxiliaryEquipmentModifiers AuxiliaryModifiers
        {
            get
            {
                if (ownerInventory == null)
                {
                    ownerInventory = GetComponent<CharacterInventory>();
                }

                return AuxiliaryEquipmentEffects.Resolve(ownerInventory);
            }
        }

        public bool HasAuxiliaryAttackAoe => AuxiliaryModifiers.HasAttackAoe;

        /// <summary>
        /// Factions are bit flags; enabling ORs the faction's bit into the mask and disabling
        /// clears only that bit.
        /// </summary>
        public void SetTargetFactionEnabled(CombatFaction faction, bool enabled)
        {
            CombatFactionMask mask = faction.ToMask();
            if (enabled)
            {
                targetFactions |= mask;
            }
            else
            {
                targetFactions &= ~mask;
            }
        }

        /// <summary>
        /// A multiplier within 0.0001 of 1 removes the source instead of storing it. Any other
        /// value is stored clamped to 0.05–20 and replaces that source's earlier value.
        /// </summary>
        public void SetRuntimeAttackSpeedMultiplier(object source, float multiplier)
        {
            if (source == null)
            {
                return;
            }

            float previousInterval = EffectiveInterval;
            if (Mathf.Abs(multiplier - 1f) <= 0.0001f)
            {
                runtimeAttackSpeedMultipliers.Remove(source);
            }
            else
            {
                runtimeAttackSpeedMultipliers[source] = Mathf.Clamp(multiplier, 0.05f, 20f);
            }

            // Rescales the remaining cooldown so the same fraction stays. For example, a cooldown
            // of 0.4 with an effective interval of 0.5, after a new multiplier of 2 (interval
            // 0.25), becomes 0.2.
            if (cooldown > 0f && previousInterval > 0.0001f)
            {
                cooldown *= EffectiveInterval / previousInterval;
            }
        }

        /// <summary>
        /// Only one source owns the interval override, and the latest positive call replaces any
        /// previous owner. A value of zero or less clears the override only when it comes from the
        /// current owner; from anyone else it does nothing.
        /// </summary>
        public void SetRuntimeAttackIntervalOverride(object source, float newInterval)
        {
            if (source == null)
            {
                return;
            }

            float previousInterval = EffectiveInterval;
            if (newInterval <= 0f)
            {
                if (runtimeIntervalOverrideOwner != source)
                {
                    return;
                }

                runtimeIntervalOverrideOwner = null;
                runtimeIntervalOverride = 0f;
            }
            else
            {
                runtimeIntervalOverrideOwner = source;
                runtimeIntervalOverride = Mathf.Max(0.05f, newInterval);
            }

            // Applies the same proportional cooldown rescale as the speed multiplier, using the
            // effective interval before and after the change.
            if (cooldown > 0f && previousInterval > 0.0001f)
            {
                cooldown *= EffectiveInterval / previousInterval;
            }
        }

        /// <summary>
        /// Uses the same single-owner rules as the interval override. It does not touch the
        /// cooldown, but it refreshes the visual because the visual shows the range.
        /// </summary>
        public void SetRuntimeAttackRangeOverride(object source, float newRange)
        {
            if (source == null)
            {
                return;
            }

            if (newRange <= 0f)
            {
                if (runtimeRangeOverrideOwner != source)
                {
                    return;
                }

                runtimeRangeOverrideOwner = null;
                runtimeRangeOverride = 0f;
            }
            else
            {
                runtimeRangeOverrideOwner = source;
                runtimeRangeOverride = Mathf.Max(0.05f, newRange);
            }

            RefreshVisual();
        }

        /// <summary>
        /// Stored in a set, so repeated suppress calls from one source count once. Damage stays
        /// blocked until every suppressing source has released it.
        /// </summary>
        public void SetRuntimeDamageSuppressed(object source, bool suppressed)
        {
            if (source == null)
            {
                return;
            }

            if (suppressed)
            {
                damageSuppressionOwners.Add(source);
            }
            else
            {
                damageSuppressionOwners.Remove(source);
            }
        }

        /// <summary>
        /// Clears only the cooldown. A pending impact or a playing hand motion still keeps IsReady
        /// false.
        /// </summary>
        public void RefreshCooldown()
        {
            cooldown = 0f;
        }

        public bool IsImpactPending => impactPending;
        /// <summary>
        /// Readiness needs all of these: no cooldown, no pending impact, no hand motion playing,
        /// positive damage, and no suppression.
        /// </summary>
        public bool IsReady => cooldown <= 0f && !impactPending && (attackHandMotion == null || !attackHandMotion.IsPlaying) && Damage > 0f && CanDealDamage;
        public int GMDebugPriority => 110;
        public string GMDebugTitle => name;

        private void Awake()
        {
            ResolveReferences();
            RefreshVisual();
        }

        /// <summary>
        /// The cooldown freezes while the simulation gate blocks the owner's faction; without owner
        /// health it always ticks.
        /// </summary>
        private void Update()
        {
            if (ownerHealth != null && GameplaySimulationGate.IsBlockedFor(ownerHealth.Faction))
            {
                return;
            }

            cooldown = Mathf.Max(0f, cooldown - Time.deltaTime);
        }

        /// <summary>
        /// Uses the same gate as Update, so a pending impact delay also freezes while gameplay is
        /// blocked for this faction.
        /// </summary>
        private void LateUpdate()
        {
            if (ownerHealth != null && GameplaySimulationGate.IsBlockedFor(ownerHealth.Faction))
            {
                return;
            }

            AdvancePendingImpact(Time.deltaTime);
        }

        /// <summary>
        /// Drops any pending hit and prepared weapon attack, then clears the speed multipliers, the
        /// interval override and the suppression sources. Their owners must reapply them after
        /// re-enabling. The range override is left as it is.
        /// </summary>
        private void OnDisable()
        {
            CancelPendingImpact();
            weaponCollisionAttack?.CancelPreparedAttack();
            runtimeAttackSpeedMultipliers.Clear();
            runtimeIntervalOverrideOwner = null;
            runtimeIntervalOverride = 0f;
            damageSuppressionOwners.Clear();
        }

        /// <summary>
        /// Editor-only path that applies the same floors as the properties to the serialized values
        /// and rewires references and the visual.
        /// </summary>
        private void OnValidate()
        {
            damage = Mathf.Max(0f, damage);
            range = Mathf.Max(0.05f, range);
            interval = Mathf.Max(0.05f, interval);
            ResolveReferences();
            RefreshVisual();
        }

        /// <summary>
        /// When no target lies within Range, PerformAttack still runs with null. The swing charges
        /// the cooldown and raises events, and the method returns true as a miss.
        /// </summary>
        public bool TryAttackNearest()
        {
            if (!IsReady || ownerHealth != null && !ownerHealth.IsAlive)
            {
                return false;
            }

            return PerformAttack(FindNearestTarget(Range));
        }

        public bool TryAttack(CharacterHealth target)
        {
            return TryAttack(target, 0f);
        }

        public bool TryAttack(CharacterHealth target, float impactDelay)
        {
            return TryAttack(target, impactDelay, 0f);
        }

        /// <summary>
        /// The range check here happens before the swing and uses no padding. The padding only
        /// widens the check made when the impact lands.
        /// </summary>
        public bool TryAttack(CharacterHealth target, float impactDelay, float impactRangePadding)
        {
            if (!IsReady || !CanTarget(target) || !IsInRange(target))
            {
                return false;
            }

            return PerformAttack(target, impactDelay, impactRangePadding);
        }

        /// <summary>
        /// Skips the pre-swing range check, so a locked target can be swung at from any distance.
        /// The impact-time check still applies unless the weapon collider resolves the hit.
        /// </summary>
        public bool TryAttackLockedTarget(CharacterHealth target, float impactDelay, float impactRangePadding)
        {
            if (!IsReady || !CanTarget(target))
            {
                return false;
            }

            return PerformAttack(target, impactDelay, impactRangePadding);
        }

        /// <summary>
        /// Only starts the swing and reports the nearest target. No damage is dealt here; the
        /// projectile is expected to call ApplyProjectileHit when it arrives.
        /// </summary>
        public bool TryBeginProjectileAttack(out CharacterHealth target)
        {
            target = null;
            if (!IsReady || ownerHealth != null && !ownerHealth.IsAlive)
            {
                return false;
            }

            target = FindNearestTarget(Range);
            if (target == null)
            {
                return false;
            }

            BeginAttack(target);
            return true;
        }

        /// <summary>
        /// Starts the swing for an explicit target with no range check and no damage, leaving the
        /// hit for a later call.
        /// </summary>
        public bool TryBeginPreparedAttack(CharacterHealth target)
        {
            if (!IsReady || !CanTarget(target) || ownerHealth != null && !ownerHealth.IsAlive)
            {
                return false;
            }

            BeginAttack(target);
            return true;
        }

        public bool ApplyProjectileHit(CharacterHealth target)
        {
            return ApplyProjectileHit(target, 1f);
        }

        public bool ApplyProjectileHit(CharacterHealth target, float damageMultiplier)
        {
            return ApplyProjectileHit(target, damageMultiplier, Damage);
        }

        public bool ApplyProjectileHit(CharacterHealth target, float damageMultiplier, float baseDamageOverride)
        {
            return ApplyProjectileHit(target, damageMultiplier, baseDamageOverride, 1f);
        }

        public bool ApplyProjectileHit(CharacterHealth target, float damageMultiplier, float baseDamageOverride, float knockbackStrength)
        {
            // Negative inputs are treated as zero. For example, a base of 3 with multiplier 1.5
            // deals 4.5, and a multiplier of 0 makes the call fail.
            float appliedDamage = Mathf.Max(0f, baseDamageOverride) * Mathf.Max(0f, damageMultiplier);
            if (!CanDealDamage || !CanTarget(target) || appliedDamage <= 0f)
            {
                return false;
            }

            // Area targets are collected before the primary takes damage, because CanTarget
            // rejects a primary that dies from this hit and would leave the area list empty.
            CollectAttackTargets(target, auxiliaryAttackTargets);
            // When the primary hit is refused, the collected list is discarded and no area damage
            // or hit sound follows.
            if (!ApplyWithKnockbackStrength(knockbackStrength, () => target.TakeDamage(appliedDamage, this)))
            {
                auxiliaryAttackTargets.Clear();
                return false;
            }

            SoundManager.TryPlaySfx(hitSound);
            Hit?.Invoke(this, target);
            debug.Log(this, nameof(CharacterAttack), $"{name} projectile hit {target.name} for {appliedDamage:F1}.");
            // Each extra area target takes the same damage and knockback as the primary.
            ApplyAuxiliaryAreaDamage(auxiliaryAttackTargets, appliedDamage, knockbackStrength);
            auxiliaryAttackTargets.Clear();
            return true;
        }

        /// <summary>
        /// Fills the caller's list with the primary target at index 0. When equipment grants an
        /// area attack, it appends the nearest other valid targets within the area radius of the
        /// primary. Ties in distance are broken by instance ID, so the order stays stable. It
        /// returns the list size, which is 0 when the list is null or the primary is invalid.
        /// </summary>
        public int CollectAttackTargets(CharacterHealth primaryTarget, List<CharacterHealth> targets)
        {
            if (targets == null)
            {
                return 0;
            }

            targets.Clear();
            if (!CanTarget(primaryTarget))
            {
                return 0;
            }

            targets.Add(primaryTarget);
            AuxiliaryEquipmentModifiers modifiers = AuxiliaryModifiers;
            if (!modifiers.HasAttackAoe)
            {
                return targets.Count;
            }

            Vector3 primaryTargetPosition = primaryTarget.TargetTransform.position;
            auxiliaryAoeCandidates.Clear();
            // Candidates come from every active health component, filtered by CanTarget, not only
            // from the factions bucket used by FindNearestTarget.
            foreach (CharacterHealth candidate in CharacterHealth.AllActive)
            {
                if (candidate == primaryTarget || !CanTarget(candidate))
                {
                    continue;
                }

                float distance = Exploration.MovementPlaneUtility.Distance(primaryTargetPosition, candidate.TargetTransform.position, MovementPlane);
                if (distance <= modifiers.AttackAoeRadius)
                {
                    auxiliaryAoeCandidates.Add(candidate);
                }
            }

            auxiliaryAoeCandidates.Sort((CharacterHealth a, CharacterHealth b) =>
            {
                float aDistance = Exploration.MovementPlaneUtility.Distance(primaryTargetPosition, a.TargetTransform.position, MovementPlane);
                float bDistance = Exploration.MovementPlaneUtility.Distance(primaryTargetPosition, b.TargetTransform.position, MovementPlane);
                int distanceOrder = aDistance.CompareTo(bDistance);
                return distanceOrder != 0
                    ? distanceOrder
                    : a.GetInstanceID().CompareTo(b.GetInstanceID());
            });

            // The primary counts toward the maximum. For example, a maximum of 3 with 5 candidates
            // adds 2, and a maximum of 1 or less adds none.
            int extraTargetLimit = Mathf.Min(modifiers.AttackAoeMaxTargets - 1, auxiliaryAoeCandidates.Count);
            for (int index = 0; index < extraTargetLimit; index++)
            {
                targets.Add(auxiliaryAoeCandidates[index]);
            }

            auxiliaryAoeCandidates.Clear();
            return targets.Count;
        }

        /// <summary>
        /// Starts at index 1 because the primary has already been damaged. Each candidate is
        /// checked again with CanTarget at damage time.
        /// </summary>
        private void ApplyAuxiliaryAreaDamage(IReadOnlyList<CharacterHealth> attackTargets, float appliedDamage, float knockbackStrength)
        {
            if (attackTargets == null || attackTargets.Count <= 1)
            {
                return;
            }

            int hitCount = 0;
            for (int index = 1; index < attackTargets.Count; index++)
            {
                CharacterHealth candidate = attackTargets[index];
                if (!CanTarget(candidate))
                {
                    continue;
                }

                if (ApplyWithKnockbackStrength(knockbackStrength, () => candidate.TakeDamage(appliedDamage, this)))
                {
                    Hit?.Invoke(this, candidate);
                    hitCount++;
                }
            }

            if (hitCount > 0)
            {
                debug.Log(this, nameof(CharacterAttack), $"{name} equipped AOE hit {hitCount} extra target(s) within " +
                                                     $"R{AuxiliaryModifiers.AttackAoeRadius:F2}.");
            }
        }

        /// <summary>
        /// Passes sourceOwner to TakeAttributedDamage for attribution. It checks only suppression,
        /// liveness and amount; it does not check the faction mask or the owner.
        /// </summary>
        public bool ApplyAttributedDamage(CharacterHealth target, CharacterHealth sourceOwner, float amount, float knockbackStrength)
        {
            if (!CanDealDamage || target == null || !target.IsAlive || amount <= 0f)
            {
                return false;
            }

            return ApplyWithKnockbackStrength(knockbackStrength, () => target.TakeAttributedDamage(amount, sourceOwner, this));
        }

        /// <summary>
        /// Sets the knockback strength exposed by ActiveHitKnockbackStrength for the duration of
        /// the damage call, so code reacting inside TakeDamage can read it. The finally block
        /// restores the previous value even if the call throws, which also keeps nested calls
        /// correct.
        /// </summary>
        private bool ApplyWithKnockbackStrength(float strength, Func<bool> applyDamage)
        {
            if (applyDamage == null)
            {
                return false;
            }

            float previousStrength = activeHitKnockbackStrength;
            activeHitKnockbackStrength = Mathf.Max(0f, strength);
            try
            {
                return applyDamage();
            }
            finally
            {
                activeHitKnockbackStrength = previousStrength;
            }
        }

        /// <summary>
        /// Presentation-only: plays the pulse and sound and raises the attack events without
        /// charging the cooldown or dealing damage, but still requires a targetable target.
        /// </summary>
        public bool PlaySupplementalAttack(CharacterHealth target, float visualRange)
        {
            if (!CanTarget(target) || ownerHealth != null && !ownerHealth.IsAlive)
            {
                return false;
            }

            combatVisual?.PlayAttackPulse(Mathf.Max(0.05f, visualRange));
            // Falls back to the gameplay audio router when the configured cue does not play.
            if (!SoundManager.TryPlaySfx(attackSound))
            {
                GameplayAudioRouter.TryPlayAttack(this);
            }

            NotifyAttackPerformed(target);
            return true;
        }

        /// <summary>
        /// Plays an attack through the usual local attack pulse, sound and
        /// notification paths without charging local cooldown or applying damage.
        /// </summary>
        public bool PlaySupplementalAttackUnconditionally(CharacterHealth target, float visualRange)
        {
            // Checks only that the target and owner are alive, so it accepts targets outside the
            // faction mask.
            if (target == null || !target.IsAlive || ownerHealth != null && !ownerHealth.IsAlive)
            {
                return false;
            }

            combatVisual?.PlayAttackPulse(Mathf.Max(0.05f, visualRange));
            if (!SoundManager.TryPlaySfx(attackSound))
            {
                GameplayAudioRouter.TryPlayAttack(this);
            }

            NotifyAttackPerformed(target);
            return true;
        }

        /// <summary>
        /// Scans only the buckets of factions whose bit is set in the mask, where the bucket index
        /// equals the bit position. It compares squared planar distances. For example, a maximum of
        /// 2 gives a threshold of 4; a candidate at 1.5 (2.25) is taken and the threshold tightens
        /// to 2.25. Because the comparison is strict, an equally distant later candidate replaces
        /// the earlier one.
        /// </summary>
        public CharacterHealth FindNearestTarget(float maximumDistance = float.PositiveInfinity)
        {
            IReadOnlyList<CharacterHealth>[] bucket = CharacterHealth.ByFaction;
            int targetMask = (int)targetFactions;
            CharacterHealth bestTarget = null;
            float bestDistanceSqr = float.IsPositiveInfinity(maximumDistance)
                ? float.PositiveInfinity
                : Mathf.Max(0f, maximumDistance) * Mathf.Max(0f, maximumDistance);
            Vector3 origin = WorldCenter;

            for (int faction = 0; faction < bucket.Length; faction++)
            {
                if ((targetMask & (1 << faction)) == 0)
                {
                    continue;
                }

                IReadOnlyList<CharacterHealth> candidates = bucket[faction];
                for (int index = 0; index < candidates.Count; index++)
                {
                    CharacterHealth candidate = candidates[index];
                    if (!CanTarget(candidate))
                    {
                        continue;
                    }

                    // Unlike IsInRange, this distance adds no capsule radius, so a large home
                    // objective can count as in range but still not be found here.
                    float distanceSqr = (Exploration.MovementPlaneUtility.WorldToPlanar(candidate.TargetTransform.position, MovementPlane) - Exploration.MovementPlaneUtility.WorldToPlanar(origin, MovementPlane)).sqrMagnitude;
                    if (distanceSqr > bestDistanceSqr)
                    {
                        continue;
                    }

                    bestDistanceSqr = distanceSqr;
                    bestTarget = candidate;
                }
            }

            return bestTarget;
        }

        public bool IsInRange(CharacterHealth target)
        {
            return IsInRange(target, 0f);
        }

        /// <summary>
        /// The target must be within Range plus the capsule radius (home objectives only) plus the
        /// extra range. For example, range 1.5 plus a home capsule of radius 0.5 at scale 2 (1.0)
        /// plus padding 0.25 gives 2.75.
        /// </summary>
        public bool IsInRange(CharacterHealth target, float additionalRange)
        {
            return CanTarget(target) &&
                   Exploration.MovementPlaneUtility.Distance(WorldCenter, target.TargetTransform.position, MovementPlane) <=
                Range + ResolveBaseCapsuleRadius(target) + Mathf.Max(0f, additionalRange);
        }

        /// <summary>
        /// Only home-kind objectives get a radius. The first capsule found on the target or its
        /// children is used, scaled by the larger of its world x and z scale, since the distance is
        /// measured in the plane.
        /// </summary>
        private static float ResolveBaseCapsuleRadius(CharacterHealth target)
        {
            if (target == null)
            {
                return 0f;
            }

            EnemyObjective objective = target.GetComponent<EnemyObjective>();
            if (objective == null || objective.Kind != EnemyObjectiveKind.Home)
            {
                return 0f;
            }

            CapsuleCollider capsule = target.GetComponentInChildren<CapsuleCollider>();
            if (capsule == null)
            {
                return 0f;
            }

            Vector3 scale = capsule.transform.lossyScale;
            return capsule.radius * Mathf.Max(scale.x, scale.z);
        }

        /// <summary>
        /// Rejects null, dead, and this character's own health, then requires the target's faction
        /// bit to be in the mask.
        /// </summary>
        public bool CanTarget(CharacterHealth target)
        {
            if (target == null || !target.IsAlive || target == ownerHealth)
            {
                return false;
            }

            return (targetFactions & target.Faction.ToMask()) != 0;
        }

        /// <summary>
        /// Skips the faction and pre-swing range checks. When not using the weapon collider, it
        /// applies plain Damage through TakeDamage, with no area targets and no projectile path.
        /// Suppression is checked only through IsReady at the start.
        /// </summary>
        public bool TryAttackUnconditionally(CharacterHealth target, float impactDelay, float impactRangePadding)
        {
            if (!IsReady || target == null || !target.IsAlive)
            {
                return false;
            }

            // The weapon collider is prepared before BeginAttack, so it already knows the target
            // when the attack events fire.
            bool usesWeaponCollider = weaponCollisionAttack != null && weaponCollisionAttack.CanResolveHits;
            if (usesWeaponCollider)
            {
                weaponCollisionAttack.PrepareAttack(target);
            }

            BeginAttack(target);
            if (usesWeaponCollider)
            {
                debug.Log(this, nameof(CharacterAttack), $"{name} unconditional attack will resolve from weapon collider.");
                return true;
            }

            // A miss still returns true, because the swing has already begun and charged the
            // cooldown.
            float delay = Mathf.Max(0f, impactDelay);
            if (delay <= 0f)
            {
                float unconditionalRangePadding = Mathf.Max(0f, impactRangePadding);
                // The immediate unconditional check uses plain Range plus padding, without the
                // home-capsule radius.
                if (Exploration.MovementPlaneUtility.Distance(WorldCenter, target.TargetTransform.position, MovementPlane) > Range + unconditionalRangePadding)
                {
                    debug.Log(this, nameof(CharacterAttack), $"{name} unconditional attack missed outside " +
                                                         $"{Range + unconditionalRangePadding:F2} impact range.");
                    return true;
                }

                if (target.TakeDamage(Damage, this))
                {
                    SoundManager.TryPlaySfx(hitSound);
                    Hit?.Invoke(this, target);
                }
                return true;
            }

            // The flag makes AdvancePendingImpact use the unconditional rules when the delay runs
            // out.
            pendingImpactTarget = target;
            pendingImpactDelay = delay;
            pendingImpactRangePadding = Mathf.Max(0f, impactRangePadding);
            impactPending = true;
            m_isUnconditionalImpact = true;
            debug.Log(this, nameof(CharacterAttack), $"{name} unconditional attack will apply after {delay:F2}s within " +
                                                 $"{Range + pendingImpactRangePadding:F2} range.");
            return true;
        }

        /// <summary>
        /// Resets the base values only. Runtime overrides, multipliers and the current cooldown are
        /// left as they are.
        /// </summary>
        public void Configure(float newDamage, float newRange, float newInterval, CombatFactionMask newTargetFactions, Vector2 newCenterOffset)
        {
            damage = Mathf.Max(0f, newDamage);
            range = Mathf.Max(0.05f, newRange);
            interval = Mathf.Max(0.05f, newInterval);
            targetFactions = newTargetFactions;
            centerOffset = newCenterOffset;
            RefreshVisual();
        }

        private bool PerformAttack(CharacterHealth target)
        {
            return PerformAttack(target, 0f, 0f);
        }

        /// <summary>
        /// Shared core for the normal attack paths. It begins the swing, then either defers to the
        /// weapon collider, resolves the hit now, or stores it as a pending impact.
        /// </summary>
        private bool PerformAttack(CharacterHealth target, float impactDelay, float impactRangePadding)
        {
            bool usesWeaponCollider = weaponCollisionAttack != null && weaponCollisionAttack.CanResolveHits;
            if (usesWeaponCollider)
            {
                weaponCollisionAttack.PrepareAttack(target);
            }

            BeginAttack(target);
            if (usesWeaponCollider)
            {
                debug.Log(this, nameof(CharacterAttack), $"{name} will resolve damage from the weapon collider at impact.");
                return true;
            }

            // A null target comes from TryAttackNearest when nothing is in range; the swing still
            // costs a full cooldown.
            if (target == null)
            {
                debug.Log(this, nameof(CharacterAttack), $"{name} attacked and missed.");
                return true;
            }

            float delay = Mathf.Max(0f, impactDelay);
            if (delay <= 0f)
            {
                float immediateRangePadding = Mathf.Max(0f, impactRangePadding);
                // The miss log fires both when the target is out of range and when the hit is
                // refused for other reasons, such as suppressed damage.
                if (!IsInRange(target, immediateRangePadding) || !ApplyProjectileHit(target))
                {
                    debug.Log(this, nameof(CharacterAttack), $"{name} attack missed outside {Range + immediateRangePadding:F2} impact range.");
                }

                return true;
            }

            pendingImpactTarget = target;
            pendingImpactDelay = delay;
            pendingImpactRangePadding = Mathf.Max(0f, impactRangePadding);
            impactPending = true;
            debug.Log(this, nameof(CharacterAttack), $"{name} attack will apply after {delay:F2}s within " +
                                                 $"{Range + pendingImpactRangePadding:F2} range.");
            return true;
        }

        /// <summary>
        /// Counts the delay down and resolves the hit once it reaches zero. For example, a delay of
        /// 0.3 with frames of 0.2 drops to 0.1 and then to 0, so the hit lands on the second frame.
        /// </summary>
        private void AdvancePendingImpact(float deltaTime)
        {
            if (!impactPending)
            {
                return;
            }

            pendingImpactDelay = Mathf.Max(0f, pendingImpactDelay - Mathf.Max(0f, deltaTime));
            if (pendingImpactDelay > 0f)
            {
                return;
            }

            // The pending values are copied before clearing, because CancelPendingImpact wipes
            // them.
            CharacterHealth target = pendingImpactTarget;
            float rangePadding = pendingImpactRangePadding;
            bool unconditional = m_isUnconditionalImpact;
            // Clearing before applying the hit means any attack started by a Hit handler during
            // resolution is not wiped afterward.
            CancelPendingImpact();
            if (unconditional)
            {
                if (target != null && target.IsAlive && Exploration.MovementPlaneUtility.Distance(WorldCenter, target.TargetTransform.position, MovementPlane) <= Range + rangePadding)
                {
                    if (target.TakeDamage(Damage, this))
                    {
                        SoundManager.TryPlaySfx(hitSound);
                        Hit?.Invoke(this, target);
                    }
                }
                else
                {
                    debug.Log(this, nameof(CharacterAttack), $"{name} unconditional delayed attack missed.");
                }

                return;
            }

            // The normal delayed path re-checks targeting with the padded range and goes through
            // ApplyProjectileHit, so area damage applies here.
            if (!IsInRange(target, rangePadding) || !ApplyProjectileHit(target))
            {
                debug.Log(this, nameof(CharacterAttack), $"{name} delayed attack missed because its target was invalid or outside " +
                                                     $"{Range + rangePadding:F2} impact range.");
            }
        }

        private void CancelPendingImpact()
        {
            pendingImpactTarget = null;
            pendingImpactDelay = 0f;
            pendingImpactRangePadding = 0f;
            impactPending = false;
            m_isUnconditionalImpact = false;
        }

        /// <summary>
        /// Every started swing passes through here. It sets the cooldown to the current effective
        /// interval, plays the pulse at the current Range, plays the sound with the router
        /// fallback, and raises the events.
        /// </summary>
        private void BeginAttack(CharacterHealth target)
        {
            cooldown = EffectiveInterval;
            combatVisual?.PlayAttackPulse(Range);
            if (!SoundManager.TryPlaySfx(attackSound))
            {
                GameplayAudioRouter.TryPlayAttack(this);
            }

            NotifyAttackPerformed(target);
        }

        private void NotifyAttackPerformed(CharacterHealth target)
        {
            AttackPerformed?.Invoke(this, target);
            AnyAttackPerformed?.Invoke(this, target);
        }

        /// <summary>
        /// Fills only references that are still null, so inspector assignments are kept. Every
        /// lookup is on this same GameObject.
        /// </summary>
        private void ResolveReferences()
        {
            if (combatVisual == null)
            {
                combatVisual = GetComponent<CharacterAttackVisual>();
            }

            if (weaponCollisionAttack == null)
            {
                weaponCollisionAttack = GetComponent<CharacterWeaponCollisionAttack>();
            }

            if (attackHandMotion == null)
            {
                attackHandMotion = GetComponent<CharacterAttackHandMotion>();
            }

            if (ownerHealth == null)
            {
                ownerHealth = GetComponent<CharacterHealth>();
            }

            if (ownerInventory == null)
            {
                ownerInventory = GetComponent<CharacterInventory>();
            }
        }

        /// <summary>
        /// Only the strongest speed-up and the strongest slowdown combine, not the product of every
        /// source. For example, sources 1.5, 2 and 0.5 give 2 × 0.5 = 1; with equipment at 1.2 the
        /// result is 1.2, clamped to 0.05–20.
        /// </summary>
        private float ResolveAttackSpeedMultiplier()
        {
            float fastest = 1f;
            float slowest = 1f;
            foreach (KeyValuePair<object, float> multiplier in runtimeAttackSpeedMultipliers)
            {
                float clamped = Mathf.Clamp(multiplier.Value, 0.05f, 20f);
                if (clamped >= 1f)
                {
                    fastest = Mathf.Max(fastest, clamped);
                }
                else
                {
                    slowest = Mathf.Min(slowest, clamped);
                }
            }

            float equipmentMultiplier = AuxiliaryModifiers.PlayerAttackSpeedMultiplier;
            return Mathf.Clamp(fastest * slowest * equipmentMultiplier, 0.05f, 20f);
        }

        /// <summary>
        /// Pushes the offset and current range into the visual, keeping whatever range visibility
        /// the visual already has.
        /// </summary>
        private void RefreshVisual()
        {
            if (combatVisual == null)
            {
                return;
            }

            combatVisual.SetCenterOffset(centerOffset);
            combatVisual.ConfigureRange(Range, combatVisual.IsRangeVisible);
        }

        /// <summary>
        /// Writes a multi-line status block using effective values, so overrides and equipment
        /// scaling appear as they currently apply.
        /// </summary>
        public void AppendGMDebugInfo(StringBuilder builder)
        {
            builder.AppendLine("[Attack]");
            builder.Append("Damage: ").Append(Damage.ToString("F1"))
                .Append("  Range: ").AppendLine(Range.ToString("F2"));
            builder.Append("Interval: ").Append(EffectiveInterval.ToString("F2"))
                .Append("s  Cooldown: ").Append(CooldownRemaining.ToString("F2")).AppendLine("s");
            builder.Append("Attack speed: x").Append(RuntimeAttackSpeedMultiplier.ToString("F2"))
                .Append("  Damage: ").AppendLine(CanDealDamage ? "enabled" : "suppressed");
            builder.Append("Impact: ").Append(IsImpactPending
                    ? $"pending ({ImpactDelayRemaining:F2}s, range {PendingImpactRange:F2})"
                    : "idle")
                .AppendLine();
            builder.Append("Targets: ").AppendLine(targetFactions.ToString());
            builder.Append("Hit mode: ").AppendLine(
                weaponCollisionAttack != null && weaponCollisionAttack.CanResolveHits ? "weapon collider" : "range");
            AuxiliaryEquipmentModifiers equipment = AuxiliaryModifiers;
            builder.Append("Equipment: AOE ")
                .Append(equipment.HasAttackAoe
                    ? $"R{equipment.AttackAoeRadius:F2} x{equipment.AttackAoeMaxTargets}"
                    : "off")
                .Append("  Hybrid +").Append((equipment.HybridizationSeedInfluenceBonus * 100f).ToString("F0"))
                .Append("%  Interaction -").Append((equipment.InteractionTimeReduction * 100f).ToString("F0"))
                .Append("%  Attack speed x").Append(equipment.PlayerAttackSpeedMultiplier.ToString("F2"))
                .Append("  Harvest ").Append((equipment.HarvestBonusCoinChance * 100f).ToString("F0")).Append("% +")
                .Append(equipment.HarvestBonusCoinMinimum).Append('-').Append(equipment.HarvestBonusCoinMaximum)
                .Append("  Merchant -").Append((equipment.MerchantPurchaseDiscount * 100f).ToString("F0"))
                .Append("%  Rain +").Append((equipment.RainChanceBonus * 100f).ToString("F0"))
                .Append("%  Drought -").Append((equipment.DroughtChanceReduction * 100f).ToString("F0"))
                .Append("%  Player aggro +").Append(equipment.MonsterPlayerAggroThreatPerSecondBonus.ToString("F2")).AppendLine("/s");
        }

        /// <summary>
        /// When the object is unselected, gizmos draw only if debug settings exist and allow it.
        /// </summary>
        private void OnDrawGizmos()
        {
            if (debug != null && debug.ShouldDraw(false))
            {
                DrawDebugGizmos();
            }
        }

        /// <summary>
        /// When the object is selected, gizmos draw if there are no debug settings or if they allow
        /// it.
        /// </summary>
        private void OnDrawGizmosSelected()
        {
            if (debug == null || debug.ShouldDraw(true))
            {
                DrawDebugGizmos();
            }
        }

        private void DrawDebugGizmos()
        {
            if (!showRangeGizmo)
            {
                return;
            }

            // Falls back to GetComponent because gizmos can draw in the editor before Awake has
            // cached the owner.
            CharacterHealth health = ownerHealth != null ? ownerHealth : GetComponent<CharacterHealth>();
            Gizmos.color = health != null ? ResolveRangeGizmoColor(health.Faction) : new Color(1f, 0.45f, 0.15f, 0.8f);
            Exploration.MovementPlaneUtility.DrawWireCircle(WorldCenter, Range, MovementPlane);
            Gizmos.DrawLine(transform.position, WorldCenter);
        }

        /// <summary>
        /// Colours the range circle by faction; factions not listed use the default colour.
        /// </summary>
        private static Color ResolveRangeGizmoColor(CombatFaction faction)
        {
            switch (faction)
            {
                case CombatFaction.Player:
                    return new Color(0.2f, 0.75f, 1f, 0.9f);
                case CombatFaction.Enemy:
                    return new Color(1f, 0.2f, 0.2f, 0.9f);
                case CombatFaction.Plant:
                    return new Color(0.35f, 1f, 0.3f, 0.9f);
                default:
                    return new Color(1f, 0.75f, 0.2f, 0.85f);
            }
        }

        [Header("Attack")]
        [SerializeField, Min(0f)] private float damage = 1f;
        [SerializeField, Min(0.05f)] private float range = 1f;
        [SerializeField, Min(0.05f)] private float interval = 0.5f;
        /// <summary>
        /// Defaults to enemies only; SetTargetFactionEnabled and Configure change it at runtime.
        /// </summary>
        [SerializeField] private CombatFactionMask targetFactions = CombatFactionMask.Enemy;
        [SerializeField] private Vector2 centerOffset;
        [SerializeField] private bool showRangeGizmo = true;

        [Header("Presentation")]
        [SerializeField] private CharacterAttackVisual combatVisual;
        /// <summary>
        /// When present and able to resolve hits, damage is left to this component instead of the
        /// range checks.
        /// </summary>
        [SerializeField] private CharacterWeaponCollisionAttack weaponCollisionAttack;
        [SerializeField] private CharacterAttackHandMotion attackHandMotion;

        [Header("Audio")]
        [SerializeField] private Audio.SoundCue attackSound = new Audio.SoundCue();
        [SerializeField] private Audio.SoundCue hitSound = new Audio.SoundCue();

        [Header("Debug")]
        [SerializeField] private FeatureDebugSettings debug = new FeatureDebugSettings();

        private CharacterHealth ownerHealth;
        private CharacterInventory ownerInventory;
        /// <summary>
        /// Counts down in Update and is set to the effective interval by BeginAttack.
        /// </summary>
        private float cooldown;
        /// <summary>
        /// Stays 1 outside ApplyWithKnockbackStrength, which only changes it for the duration of a
        /// single damage call.
        /// </summary>
        private float activeHitKnockbackStrength = 1f;
        private CharacterHealth pendingImpactTarget;
        private float pendingImpactDelay;
        private float pendingImpactRangePadding;
        private bool impactPending;
        private bool m_isUnconditionalImpact;
        /// <summary>
        /// Keyed by source object; ResolveAttackSpeedMultiplier combines the values.
        /// </summary>
        private readonly Dictionary<object, float> runtimeAttackSpeedMultipliers = new Dictionary<object, float>();
        private readonly HashSet<object> damageSuppressionOwners = new HashSet<object>();
        /// <summary>
        /// Reused buffers that avoid allocating a list on every hit. auxiliaryAttackTargets is
        /// cleared after each projectile hit.
        /// </summary>
        private readonly List<CharacterHealth> auxiliaryAoeCandidates = new List<CharacterHealth>();
        private readonly List<CharacterHealth> auxiliaryAttackTargets = new List<CharacterHealth>();
        /// <summary>
        /// A null owner means no range override is active and the serialized range applies.
        /// </summary>
        private object runtimeRangeOverrideOwner;
        private float runtimeRangeOverride;
        private object runtimeIntervalOverrideOwner;
        private float runtimeIntervalOverride;
    }
}
