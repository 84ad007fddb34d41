/*
 * Tracks timed combat statuses on one character: shield, invincibility, vulnerability, disarm,
 * stun, control immunity, movement and attack tempo, and burn. Callers add statuses through the
 * Add methods, usually after GetOrAdd. Update counts every timer down, then pushes the combined
 * result to the motor, the plant runtime and the attacks. The damage pipeline calls the two Modify
 * methods through the modifier interfaces to change incoming and outgoing damage. Particle visuals
 * are held per effect type and destroyed once IsEffectActive reports that no linked timer remains.
 * Disabling the component or the character's death resets what it has pushed out.
 */
namespace Fenberio.Farming.Hybridization
{
    using System.Collections.Generic;
    using Fenberio.Combat;
    using Fenberio.Exploration;
    using UnityEngine;

    [DisallowMultipleComponent]
    [AddComponentMenu("")]
    public sealed class PlantAbilityTimedStatus : MonoBehaviour, ICharacterDamageModifier, ICharacterOutgoingDamageModifier
    {
        private CharacterHealth health;
        private CharacterMotor2D motor;
        private PlantHybridRuntime plantRuntime;
        private CharacterAttack[] attacks = System.Array.Empty<CharacterAttack>();
        /// <summary>
        /// One visual instance per effect type, created by ShowEffectVisual and removed by
        /// CleanupExpiredEffectVisuals or ClearEffectVisuals.
        /// </summary>
        private readonly Dictionary<PlantAbilityEffectType, GameObject> effectVisuals = new Dictionary<PlantAbilityEffectType, GameObject>();
        /// <summary>
        /// Reusable scratch list, so cleanup can collect keys without allocating and without
        /// changing the dictionary while enumerating it.
        /// </summary>
        private readonly List<PlantAbilityEffectType> expiredEffectVisuals = new List<PlantAbilityEffectType>();
        private GameObject stunEffectVisual;
        private CharacterDamageGlowFeedback damageGlowFeedback;
        /// <summary>
        /// Remembers whether this component turned the glow shine on, so turning it off when it was
        /// never on does not create a glow component.
        /// </summary>
        private bool movementSlowShineActive;

        private bool healthSubscribed;
        private float shieldAmount;
        private float shieldRemaining;
        private float invincibilityRemaining;
        private float vulnerabilityRemaining;
        /// <summary>
        /// Each multiplier rests at the neutral value 1 and is set back to 1 when its timer
        /// expires.
        /// </summary>
        private float vulnerabilityMultiplier = 1f;
        private float disarmRemaining;
        private float stunRemaining;
        private float controlImmunityRemaining;
        private float movementBuffRemaining;
        private float movementBuffMultiplier = 1f;
        private float movementSlowRemaining;
        private float movementSlowMultiplier = 1f;
        private float actionBuffRemaining;
        private float actionBuffMultiplier = 1f;
        private float actionSlowRemaining;
        private float actionSlowMultiplier = 1f;
        private float burnRemaining;
        private float burnDamagePerSecond;
        private CharacterHealth burnSourceOwner;
        private CharacterAttack burnSourceAttack;

        /// <summary>
        /// Returns null for a null target and otherwise reuses or adds the component on the
        /// target's own GameObject. Subscribing a second time is harmless because SubscribeToHealth
        /// checks healthSubscribed. The target is asked to refresh its damage modifiers after a new
        /// component is added.
        /// </summary>
        public static PlantAbilityTimedStatus GetOrAdd(CharacterHealth target)
        {
            if (target == null)
            {
                return null;
            }

            PlantAbilityTimedStatus status = target.GetComponent<PlantAbilityTimedStatus>();
            if (status == null)
            {
                status = target.gameObject.AddComponent<PlantAbilityTimedStatus>();
            }

            status.ResolveReferences();
            // An inactive object does not subscribe here; OnEnable subscribes once the object
            // becomes active.
            if (status.isActiveAndEnabled)
            {
                status.SubscribeToHealth();
            }

            target.RefreshDamageModifiers();
            return status;
        }

        private void Awake()
        {
            ResolveReferences();
        }

        private void OnEnable()
        {
            ResolveReferences();
            SubscribeToHealth();
        }

        private void Update()
        {
            // While the simulation gate blocks this character's faction, the whole update is
            // skipped, so every timer freezes instead of running out.
            if (health != null && Fenberio.Gameplay.GameplaySimulationGate.IsBlockedFor(health.Faction))
            {
                return;
            }

            // Clamped so a negative frame delta can never extend a timer.
            float deltaTime = Mathf.Max(0f, Time.deltaTime);
            TickShield(deltaTime);
            invincibilityRemaining = Mathf.Max(0f, invincibilityRemaining - deltaTime);
            TickVulnerability(deltaTime);
            disarmRemaining = Mathf.Max(0f, disarmRemaining - deltaTime);
            stunRemaining = Mathf.Max(0f, stunRemaining - deltaTime);
            controlImmunityRemaining = Mathf.Max(0f, controlImmunityRemaining - deltaTime);
            TickMovementTempo(deltaTime);
            TickActionTempo(deltaTime);
            TickBurn(deltaTime);
            // The state is applied after all timers tick, so an expiry this frame already restores
            // neutral speed, movement and attacks.
            ApplyMovementState();
            ApplyActionState();
            CleanupExpiredEffectVisuals();
            if (stunRemaining <= 0f)
            {
                ClearStunEffectVisual();
            }
        }

        /// <summary>
        /// Pushes neutral values (multiplier 1, no lock, no suppression) to everything this
        /// component affects, so a disabled status leaves no slow or stun behind.
        /// </summary>
        private void OnDisable()
        {
            UnsubscribeFromHealth();
            SetMovementSlowShine(false);

            if (motor != null)
            {
                motor.SetRuntimeSpeedMultiplier(this, 1f);
                motor.SetMovementLock(this, false);
            }

            plantRuntime?.SetAttackSpeedMultiplier(this, 1f);
            for (int i = 0; i < attacks.Length; i++)
            {
                CharacterAttack attack = attacks[i];
                if (attack == null)
                {
                    continue;
                }

                attack.SetRuntimeAttackSpeedMultiplier(this, 1f);
                attack.SetRuntimeDamageSuppressed(this, false);
            }

            ClearEffectVisuals();
            ClearStunEffectVisual();
        }

        /// <summary>
        /// Accepts only the six timed effect types. A live instance is restarted rather than
        /// duplicated. An entry whose object was already destroyed is dropped and rebuilt.
        /// </summary>
        public void ShowEffectVisual(PlantAbilityEffectType type, GameObject effectPrefab)
        {
            if (effectPrefab == null || !IsTimedEffectType(type))
            {
                return;
            }

            if (effectVisuals.TryGetValue(type, out GameObject existing))
            {
                if (existing != null)
                {
                    RestartParticleSystems(existing);
                    return;
                }

                effectVisuals.Remove(type);
            }

            GameObject instance = Instantiate(effectPrefab, transform);
            instance.transform.localPosition = Vector3.zero;
            instance.SetActive(true);
            RestartParticleSystems(instance);
            effectVisuals.Add(type, instance);
        }

        /// <summary>
        /// Amounts add up, while the duration takes the longer of the old and new timer, with a
        /// floor of 0.05 s. For example, 30 for 5 s followed by 20 for 2 s gives a shield of 50
        /// with 5 s left. Non-positive amounts are rejected.
        /// </summary>
        public bool AddShield(float amount, float duration)
        {
            if (amount <= 0f)
            {
                return false;
            }

            shieldAmount += amount;
            shieldRemaining = Mathf.Max(shieldRemaining, Mathf.Max(0.05f, duration));
            return true;
        }

        public bool AddInvincibility(float duration)
        {
            invincibilityRemaining = Mathf.Max(invincibilityRemaining, Mathf.Max(0.05f, duration));
            return true;
        }

        /// <summary>
        /// Multipliers at or below 1.0001 count as no effect and return false. The strongest
        /// multiplier and the longest duration are kept, not summed.
        /// </summary>
        public bool AddVulnerability(float multiplier, float duration)
        {
            float clamped = Mathf.Max(1f, multiplier);
            if (clamped <= 1.0001f)
            {
                return false;
            }

            vulnerabilityMultiplier = Mathf.Max(vulnerabilityMultiplier, clamped);
            vulnerabilityRemaining = Mathf.Max(vulnerabilityRemaining, Mathf.Max(0.05f, duration));
            return true;
        }

        public bool AddDisarm(float duration)
        {
            disarmRemaining = Mathf.Max(disarmRemaining, Mathf.Max(0.05f, duration));
            ApplyActionState();
            return true;
        }

        /// <summary>
        /// The multiplier is clamped to 0.05–20. Values of 1 or more feed the buff track, which
        /// keeps the maximum, and values below 1 feed the slow track, which keeps the minimum. The
        /// two tracks are multiplied later in ApplyMovementState. Slows are refused during control
        /// immunity. The return value reports whether a motor exists, but the timers are recorded
        /// either way.
        /// </summary>
        public bool AddMovementTempo(float multiplier, float duration)
        {
            ResolveReferences();
            float clamped = Mathf.Clamp(multiplier, 0.05f, 20f);
            if (clamped < 1f && controlImmunityRemaining > 0f)
            {
                return false;
            }

            if (clamped >= 1f)
            {
                movementBuffMultiplier = Mathf.Max(movementBuffMultiplier, clamped);
                movementBuffRemaining = Mathf.Max(movementBuffRemaining, Mathf.Max(0.05f, duration));
            }
            else
            {
                movementSlowMultiplier = Mathf.Min(movementSlowMultiplier, clamped);
                movementSlowRemaining = Mathf.Max(movementSlowRemaining, Mathf.Max(0.05f, duration));
            }

            ApplyMovementState();
            return motor != null;
        }

        /// <summary>
        /// Follows the same buff and slow rules as AddMovementTempo, applied to attack speed. It
        /// returns true when there is a plant runtime or at least one attack to receive the value.
        /// </summary>
        public bool AddAttackTempo(float multiplier, float duration)
        {
            ResolveReferences();
            float clamped = Mathf.Clamp(multiplier, 0.05f, 20f);
            if (clamped < 1f && controlImmunityRemaining > 0f)
            {
                return false;
            }

            if (clamped >= 1f)
            {
                actionBuffMultiplier = Mathf.Max(actionBuffMultiplier, clamped);
                actionBuffRemaining = Mathf.Max(actionBuffRemaining, Mathf.Max(0.05f, duration));
            }
            else
            {
                actionSlowMultiplier = Mathf.Min(actionSlowMultiplier, clamped);
                actionSlowRemaining = Mathf.Max(actionSlowRemaining, Mathf.Max(0.05f, duration));
            }

            ApplyActionState();
            return plantRuntime != null || attacks.Length > 0;
        }

        /// <summary>
        /// Both calls always run because their results are stored before combining, so a multiplier
        /// of 1 or more buffs both movement and attack speed despite the method's name.
        /// </summary>
        public bool AddSlow(float multiplier, float duration)
        {
            bool movement = AddMovementTempo(multiplier, duration);
            bool action = AddAttackTempo(multiplier, duration);
            return movement || action;
        }

        public bool AddAttackSpeedBuff(float multiplier, float duration)
        {
            return AddAttackTempo(multiplier, duration);
        }

        /// <summary>
        /// Refused during control immunity. A stun locks movement and suppresses attack damage
        /// until it expires, and both states are applied at once instead of waiting for the next
        /// Update.
        /// </summary>
        public bool AddStun(float duration, GameObject effectPrefab = null)
        {
            if (controlImmunityRemaining > 0f)
            {
                return false;
            }

            stunRemaining = Mathf.Max(stunRemaining, Mathf.Max(0.05f, duration));
            ShowStunEffectVisual(effectPrefab);
            ApplyMovementState();
            ApplyActionState();
            return true;
        }

        /// <summary>
        /// Removes only the negative controls (slows, stun and disarm) and keeps buffs, shield and
        /// burn. It then grants control immunity, which blocks new slows and stuns, and resets
        /// attack and ability cooldowns.
        /// </summary>
        public bool CleanseAndInspire(float immunityDuration)
        {
            movementSlowRemaining = 0f;
            movementSlowMultiplier = 1f;
            actionSlowRemaining = 0f;
            actionSlowMultiplier = 1f;
            stunRemaining = 0f;
            disarmRemaining = 0f;
            ClearStunEffectVisual();
            controlImmunityRemaining = Mathf.Max(controlImmunityRemaining, Mathf.Max(0.05f, immunityDuration));
            ApplyMovementState();
            ApplyActionState();
            // References are resolved again so the cooldown refresh reaches attacks added since
            // the last lookup.
            ResolveReferences();
            for (int i = 0; i < attacks.Length; i++)
            {
                attacks[i]?.RefreshCooldown();
            }
            plantRuntime?.RefreshAbilityCooldowns();
            return true;
        }

        /// <summary>
        /// Unspent burn damage is carried into the new burn. For example, 4 damage per second with
        /// 2 s left leaves 8 pending, and adding 12 over 3 s gives 3 s at (8 + 12) / 3 ≈ 6.67 per
        /// second. The latest source replaces the earlier one for credit.
        /// </summary>
        public bool AddBurn(
            float totalDamage,
            float duration,
            CharacterHealth sourceOwner,
            CharacterAttack sourceAttack)
        {
            if (totalDamage <= 0f)
            {
                return false;
            }

            float clampedDuration = Mathf.Max(0.05f, duration);
            float previousPendingDamage = burnDamagePerSecond * burnRemaining;
            burnRemaining = Mathf.Max(burnRemaining, clampedDuration);
            burnDamagePerSecond = (previousPendingDamage + totalDamage) / burnRemaining;
            burnSourceOwner = sourceOwner;
            burnSourceAttack = sourceAttack;
            return true;
        }

        /// <summary>
        /// Order matters: invincibility returns 0 before anything else, vulnerability multiplies
        /// next, and the shield absorbs the scaled amount last. For example, 10 damage with
        /// vulnerability 1.5 and a shield of 20 becomes 15, all of it absorbed, leaving a shield of
        /// 5 and returning 0.
        /// </summary>
        public float ModifyIncomingDamage(
            CharacterHealth target,
            CharacterHealth sourceOwner,
            CharacterAttack sourceAttack,
            float amount)
        {
            if (!isActiveAndEnabled)
            {
                return amount;
            }

            if (invincibilityRemaining > 0f)
            {
                return 0f;
            }

            if (vulnerabilityRemaining > 0f)
            {
                amount *= Mathf.Max(1f, vulnerabilityMultiplier);
            }

            // A shield whose timer has run out absorbs nothing, even if some amount is left over.
            if (shieldRemaining <= 0f || shieldAmount <= 0f)
            {
                return amount;
            }

            float absorbed = Mathf.Min(shieldAmount, Mathf.Max(0f, amount));
            shieldAmount -= absorbed;
            // An emptied shield also ends its timer, so the Shield visual can expire unless
            // vulnerability keeps it alive.
            if (shieldAmount <= 0f)
            {
                shieldAmount = 0f;
                shieldRemaining = 0f;
            }

            return Mathf.Max(0f, amount - absorbed);
        }

        public float ModifyOutgoingDamage(
            CharacterHealth source,
            CharacterHealth target,
            CharacterAttack sourceAttack,
            float amount)
        {
            // && binds tighter than ||, so damage passes unchanged unless the component is enabled
            // and the character is disarmed or stunned; in that case it becomes 0.
            if (!isActiveAndEnabled || disarmRemaining <= 0f && stunRemaining <= 0f)
            {
                return amount;
            }

            return 0f;
        }

        /// <summary>
        /// Health is looked up only on this object, while the motor and plant runtime are looked up
        /// here and then on parents. The attacks array is rebuilt on every call, including inactive
        /// children, and falls back to parent attacks when no child has one.
        /// </summary>
        private void ResolveReferences()
        {
            if (health == null)
            {
                health = GetComponent<CharacterHealth>();
            }

            if (motor == null)
            {
                motor = GetComponent<CharacterMotor2D>();
                if (motor == null) motor = GetComponentInParent<CharacterMotor2D>();
            }

            if (plantRuntime == null)
            {
                plantRuntime = GetComponent<PlantHybridRuntime>();
                if (plantRuntime == null) plantRuntime = GetComponentInParent<PlantHybridRuntime>();
            }

            attacks = GetComponentsInChildren<CharacterAttack>(true);
            if (attacks.Length == 0)
            {
                attacks = GetComponentsInParent<CharacterAttack>(true);
            }
        }

        private void SubscribeToHealth()
        {
            if (healthSubscribed || health == null)
            {
                return;
            }

            health.Died += HandleHealthDied;
            healthSubscribed = true;
        }

        private void UnsubscribeFromHealth()
        {
            if (!healthSubscribed)
            {
                return;
            }

            if (health != null)
            {
                health.Died -= HandleHealthDied;
            }

            healthSubscribed = false;
        }

        /// <summary>
        /// On death only the slows and all visuals are cleared. Buff, stun, shield and burn timers
        /// keep their values.
        /// </summary>
        private void HandleHealthDied(CharacterHealth receiver, CharacterAttack source)
        {
            movementSlowRemaining = 0f;
            movementSlowMultiplier = 1f;
            actionSlowRemaining = 0f;
            actionSlowMultiplier = 1f;
            SetMovementSlowShine(false);
            ClearEffectVisuals();
            ClearStunEffectVisual();
        }

        /// <summary>
        /// When the timer runs out, the remaining shield amount is discarded.
        /// </summary>
        private void TickShield(float deltaTime)
        {
            if (shieldRemaining <= 0f)
            {
                return;
            }

            shieldRemaining = Mathf.Max(0f, shieldRemaining - deltaTime);
            if (shieldRemaining <= 0f)
            {
                shieldAmount = 0f;
            }
        }

        private void TickVulnerability(float deltaTime)
        {
            if (vulnerabilityRemaining <= 0f)
            {
                return;
            }

            vulnerabilityRemaining = Mathf.Max(0f, vulnerabilityRemaining - deltaTime);
            if (vulnerabilityRemaining <= 0f)
            {
                vulnerabilityMultiplier = 1f;
            }
        }

        private void TickMovementTempo(float deltaTime)
        {
            TickTempo(ref movementBuffRemaining, ref movementBuffMultiplier, deltaTime);
            TickTempo(ref movementSlowRemaining, ref movementSlowMultiplier, deltaTime);
        }

        private void TickActionTempo(float deltaTime)
        {
            TickTempo(ref actionBuffRemaining, ref actionBuffMultiplier, deltaTime);
            TickTempo(ref actionSlowRemaining, ref actionSlowMultiplier, deltaTime);
        }

        /// <summary>
        /// Resets the multiplier to 1 on expiry, so the next Add call compares against a neutral
        /// base instead of a stale strength.
        /// </summary>
        private static void TickTempo(ref float remaining, ref float multiplier, float deltaTime)
        {
            if (remaining <= 0f)
            {
                return;
            }

            remaining = Mathf.Max(0f, remaining - deltaTime);
            if (remaining <= 0f)
            {
                multiplier = 1f;
            }
        }

        private void TickBurn(float deltaTime)
        {
            if (burnRemaining <= 0f ||
                burnDamagePerSecond <= 0f ||
                health == null)
            {
                return;
            }

            // The step is capped at the remaining time, so the total damage dealt never exceeds
            // what AddBurn set up. For example, with 0.01 s left and a 0.016 s frame, only 0.01 s
            // of damage is applied.
            float tickDuration = Mathf.Min(burnRemaining, deltaTime);
            burnRemaining = Mathf.Max(0f, burnRemaining - tickDuration);
            health.TakeDamageOverTime(
                burnDamagePerSecond * tickDuration,
                burnSourceOwner,
                burnSourceAttack);
            // After expiry the source references are dropped so they are not kept alive.
            if (burnRemaining <= 0f)
            {
                burnDamagePerSecond = 0f;
                burnSourceOwner = null;
                burnSourceAttack = null;
            }
        }

        private void CleanupExpiredEffectVisuals()
        {
            if (effectVisuals.Count == 0)
            {
                return;
            }

            expiredEffectVisuals.Clear();
            foreach (KeyValuePair<PlantAbilityEffectType, GameObject> pair in effectVisuals)
            {
                if (!IsEffectActive(pair.Key))
                {
                    expiredEffectVisuals.Add(pair.Key);
                }
            }

            for (int i = 0; i < expiredEffectVisuals.Count; i++)
            {
                PlantAbilityEffectType type = expiredEffectVisuals[i];
                if (effectVisuals.TryGetValue(type, out GameObject instance))
                {
                    DestroyEffectVisual(instance);
                }

                effectVisuals.Remove(type);
            }

            expiredEffectVisuals.Clear();
        }

        /// <summary>
        /// Each visual stays alive while any linked timer runs. Slow covers every tempo track,
        /// Shield also covers vulnerability, Invincible also covers stun, Stun also covers control
        /// immunity, and GrantGrowth follows burn.
        /// </summary>
        private bool IsEffectActive(PlantAbilityEffectType type)
        {
            switch (type)
            {
                case PlantAbilityEffectType.Slow:
                    return movementBuffRemaining > 0f ||
                           movementSlowRemaining > 0f ||
                           actionBuffRemaining > 0f ||
                           actionSlowRemaining > 0f;
                case PlantAbilityEffectType.Shield:
                    return shieldRemaining > 0f || vulnerabilityRemaining > 0f;
                case PlantAbilityEffectType.Invincible:
                    return invincibilityRemaining > 0f || stunRemaining > 0f;
                case PlantAbilityEffectType.Stun:
                    return stunRemaining > 0f || controlImmunityRemaining > 0f;
                case PlantAbilityEffectType.AttackSpeedBuff:
                    return actionBuffRemaining > 0f || actionSlowRemaining > 0f;
                case PlantAbilityEffectType.GrantGrowth:
                    return burnRemaining > 0f;
                default:
                    return false;
            }
        }

        private static bool IsTimedEffectType(PlantAbilityEffectType type)
        {
            return type == PlantAbilityEffectType.Slow ||
                   type == PlantAbilityEffectType.Shield ||
                   type == PlantAbilityEffectType.Invincible ||
                   type == PlantAbilityEffectType.Stun ||
                   type == PlantAbilityEffectType.AttackSpeedBuff ||
                   type == PlantAbilityEffectType.GrantGrowth;
        }

        /// <summary>
        /// The stun visual is kept apart from the per-type dictionary. It is spawned at world
        /// position and then parented with that position kept, and Update clears it once the stun
        /// ends.
        /// </summary>
        private void ShowStunEffectVisual(GameObject effectPrefab)
        {
            if (effectPrefab == null)
            {
                return;
            }

            if (stunEffectVisual != null)
            {
                RestartParticleSystems(stunEffectVisual);
                return;
            }

            stunEffectVisual = Instantiate(effectPrefab, transform.position, Quaternion.identity);
            stunEffectVisual.transform.SetParent(transform, true);
        }

        private void ClearStunEffectVisual()
        {
            if (stunEffectVisual == null)
            {
                return;
            }

            DestroyEffectVisual(stunEffectVisual);
            stunEffectVisual = null;
        }

        /// <summary>
        /// Stopping with clear before playing makes a reused instance replay from the start instead
        /// of continuing its old emission.
        /// </summary>
        private static void RestartParticleSystems(GameObject instance)
        {
            if (instance == null)
            {
                return;
            }

            ParticleSystem[] systems = instance.GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < systems.Length; i++)
            {
                systems[i].Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                systems[i].Play(true);
            }
        }

        private void ClearEffectVisuals()
        {
            foreach (KeyValuePair<PlantAbilityEffectType, GameObject> pair in effectVisuals)
            {
                DestroyEffectVisual(pair.Value);
            }

            effectVisuals.Clear();
            expiredEffectVisuals.Clear();
        }

        /// <summary>
        /// Particles are stopped and the object is deactivated so it disappears at once. Outside
        /// play mode, Unity's deferred Destroy is not available, so DestroyImmediate is used there.
        /// </summary>
        private static void DestroyEffectVisual(GameObject instance)
        {
            if (instance == null)
            {
                return;
            }

            ParticleSystem[] systems = instance.GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < systems.Length; i++)
            {
                systems[i]?.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }

            instance.SetActive(false);
            if (Application.isPlaying)
            {
                Destroy(instance);
            }
            else
            {
                DestroyImmediate(instance);
            }
        }

        private void ApplyMovementState()
        {
            // The glow shine shows only on enemy-faction characters under a real slow, meaning a
            // multiplier below 0.999.
            bool showMovementSlowShine = health != null &&
                                         health.Faction == CombatFaction.Enemy &&
                                         movementSlowRemaining > 0f &&
                                         movementSlowMultiplier < 0.999f;
            SetMovementSlowShine(showMovementSlowShine);

            if (motor == null)
            {
                return;
            }

            // The buff and slow tracks are multiplied and then clamped. For example, a buff of 1.5
            // and a slow of 0.5 give a speed of 0.75.
            float speedMultiplier = Mathf.Clamp(
                movementBuffMultiplier * movementSlowMultiplier,
                0.05f,
                20f);
            motor.SetRuntimeSpeedMultiplier(this, speedMultiplier);
            motor.SetMovementLock(this, stunRemaining > 0f);
        }

        /// <summary>
        /// Creates the glow feedback lazily, and only when there is something to turn on or off,
        /// and records the new state only after it has been applied.
        /// </summary>
        private void SetMovementSlowShine(bool enabled)
        {
            if (!enabled && !movementSlowShineActive)
            {
                return;
            }

            if (health == null)
            {
                health = GetComponent<CharacterHealth>();
            }

            if (health == null)
            {
                return;
            }

            if (damageGlowFeedback == null)
            {
                damageGlowFeedback = CharacterDamageGlowFeedback.Ensure(health);
            }

            if (damageGlowFeedback == null)
            {
                return;
            }

            damageGlowFeedback.SetShine(this, enabled);
            movementSlowShineActive = enabled;
        }

        /// <summary>
        /// Mirrors ApplyMovementState for attacks. The combined multiplier goes to the plant
        /// runtime and every attack, and damage is suppressed while disarmed or stunned.
        /// </summary>
        private void ApplyActionState()
        {
            float actionMultiplier = Mathf.Clamp(
                actionBuffMultiplier * actionSlowMultiplier,
                0.05f,
                20f);
            plantRuntime?.SetAttackSpeedMultiplier(this, actionMultiplier);

            bool suppressesAttacks = disarmRemaining > 0f || stunRemaining > 0f;
            for (int i = 0; i < attacks.Length; i++)
            {
                CharacterAttack attack = attacks[i];
                if (attack == null)
                {
                    continue;
                }

                attack.SetRuntimeAttackSpeedMultiplier(this, actionMultiplier);
                attack.SetRuntimeDamageSuppressed(this, suppressesAttacks);
            }
        }
    }
}
