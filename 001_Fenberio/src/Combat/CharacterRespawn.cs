/*
 * Runs a character's death and revival around its CharacterHealth. On death it removes the
 * character from a static list of living characters. It disables control behaviours, or keeps
 * movement in spirit state under a per-instance action mask. It may also hide renderers and
 * colliders. It then starts a countdown in unscaled time, publishes each whole second, holds on
 * zero, and revives the character in place at full health. Revival undoes the hiding, the disabled
 * controls and the mask, in that order, before healing. Health events are forwarded through its
 * own events once Subscribe has hooked them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Fenberio.Audio;
using Fenberio.Combat;
using Fenberio.Core;
using Fenberio.Exploration;
using Fenberio.Gameplay;
using Fenberio.Managers;
using UnityEngine;
using UnityEngine.Serialization;

namespace Fenberio.Combat
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Character/Character Respawn")]
    public sealed class CharacterRespawn : MonoBehaviour
    {
        /// <summary>
        /// HealthChanged is re-raised from CharacterHealth. Died and Respawned bracket the dead
        /// period, and RespawnCountdownChanged fires only when the shown whole number changes.
        /// </summary>
        public event Action<float, float> HealthChanged;
        public event Action Died;
        public event Action<int> RespawnCountdownChanged;
        public event Action Respawned;

        [FormerlySerializedAs("damageReceiver")]
        [SerializeField]
        private CharacterHealth health;

        [SerializeField]
        [Min(0f)]
        [Tooltip("角色死亡后开始复活前的倒计时秒数。使用真实时间，不受游戏倍速影响。")]
        private float respawnDelay = 2f;

        [SerializeField]
        [Min(0f)]
        [Tooltip("倒计时显示 0 后继续保留的真实时间，结束后角色才会复活。")]
        private float zeroDisplayDuration = 0.35f;

        [SerializeField]
        [Tooltip("启用后，角色死亡时进入灵体状态：保留移动与显示，禁止攻击、交互、背包和放置操作。")]
        private bool useSpiritState = true;

        [SerializeField]
        private bool hideWhileDead = true;

        /// <summary>
        /// Disabled on death together with the ICharacterControl behaviours found on this object,
        /// unless spirit state keeps them running.
        /// </summary>
        [SerializeField]
        private Behaviour[] additionalControls = Array.Empty<Behaviour>();

        [HideInInspector]
        [SerializeField]
        private float maxHealth = 20f;

        [HideInInspector]
        [SerializeField]
        private SoundCue damagedSound = new SoundCue();

        [HideInInspector]
        [SerializeField]
        private SoundCue healedSound = new SoundCue();

        [HideInInspector]
        [SerializeField]
        private SoundCue deathSound = new SoundCue();

        [Header("Audio")]
        [SerializeField]
        private SoundCue respawnSound = new SoundCue();

        [Header("Debug")]
        [SerializeField]
        private FeatureDebugSettings debug = new FeatureDebugSettings();

        /// <summary>
        /// The cached arrays run parallel. rendererStates[i] records whether renderers[i] was
        /// enabled before hiding, so restore only turns back on what was on.
        /// </summary>
        private SpriteRenderer[] renderers;
        private Collider2D[] colliders;
        private bool[] rendererStates;
        private bool[] colliderStates;
        /// <summary>
        /// Holds only what DisableControl actually turned off, so RestoreControl leaves components
        /// that were already off alone.
        /// </summary>
        private readonly List<Behaviour> disabledBehaviours = new List<Behaviour>();
        private CharacterSpawnPoint spawnPoint;
        private Coroutine respawnRoutine;
        private bool initialized;
        private bool subscribed;
        private bool presentationHidden;
        /// <summary>
        /// Set to -1 when no countdown is active. It returns to -1 on revival.
        /// </summary>
        private int countdownValue = -1;
        private string spiritActionMaskOwner;

        /// <summary>
        /// A static registry shared by every instance. Entries are added on enable or revival while
        /// alive, and removed on disable or death, with Contains guarding against duplicates.
        /// </summary>
        private static readonly List<CharacterRespawn> AliveCharacters =
            new List<CharacterRespawn>();

        public static IReadOnlyList<CharacterRespawn> AllAlive => AliveCharacters;

        public CharacterHealth CharacterHealth => health;
        public float Health => health != null ? health.Health : 0f;
        public float MaxHealth => health != null ? health.MaxHealth : 1f;
        public bool IsAlive => health != null && health.IsAlive;
        public bool IsDead => !IsAlive;
        public Transform TargetTransform => transform;
        public CharacterSpawnPoint SpawnPoint => spawnPoint;
        public Vector3 RespawnPosition => transform.position;
        public float RespawnDelay => Mathf.Max(0f, respawnDelay);
        public float ZeroDisplayDuration => Mathf.Max(0f, zeroDisplayDuration);
        public int CountdownValue => countdownValue;
        public bool UsesSpiritState => useSpiritState;
        public bool IsSpirit => useSpiritState && IsDead;

        /// <summary>
        /// Built on first use from the instance ID, so two characters never share a mask owner key.
        /// </summary>
        private string SpiritActionMaskOwner =>
            spiritActionMaskOwner ??= $"{nameof(CharacterRespawn)}:{GetInstanceID()}";

        private void Awake()
        {
            EnsureInitialized();
        }

        /// <summary>
        /// Subscribing here, and not in Awake, pairs it with Unsubscribe in OnDisable.
        /// </summary>
        private void OnEnable()
        {
            EnsureInitialized();
            Subscribe();
            if (IsAlive && !AliveCharacters.Contains(this))
            {
                AliveCharacters.Add(this);
            }
        }

        /// <summary>
        /// Clearing the mask here means a character disabled while a spirit does not leave its
        /// action mask set.
        /// </summary>
        private void OnDisable()
        {
            AliveCharacters.Remove(this);
            ClearSpiritActionMask();

            Unsubscribe();
        }

        private void OnValidate()
        {
            if (health == null)
            {
                health = GetComponent<CharacterHealth>();
            }

            respawnDelay = Mathf.Max(0f, respawnDelay);
            zeroDisplayDuration = Mathf.Max(0f, zeroDisplayDuration);
        }

        public void SetRespawnPoint(CharacterSpawnPoint value)
        {
            EnsureInitialized();
            spawnPoint = value;
        }

        /// <summary>
        /// Subscribes first, so a death caused before OnEnable still reaches HandleDied.
        /// </summary>
        public void TakeDamage(float amount)
        {
            EnsureInitialized();
            Subscribe();
            health?.TakeDamage(amount);
        }

        public void Heal(float amount)
        {
            EnsureInitialized();
            health?.Heal(amount);
        }

        /// <summary>
        /// Revives in place. The position is not changed here. Any pending countdown is stopped so
        /// a later automatic revival cannot follow a manual one.
        /// </summary>
        public void RespawnNow()
        {
            EnsureInitialized();

            if (health == null)
            {
                return;
            }

            if (respawnRoutine != null)
            {
                StopCoroutine(respawnRoutine);
                respawnRoutine = null;
            }

            Rigidbody2D body = GetComponent<Rigidbody2D>();
            CharacterMotor2D motor = GetComponent<CharacterMotor2D>();
            // Velocity is zeroed only for a body moving in the world XY plane, or when there is no
            // motor at all.
            if (body != null &&
                (motor == null || motor.MovementPlane == ExplorationMovementPlane.WorldXY))
            {
                body.velocity = Vector2.zero;
                body.angularVelocity = 0f;
            }

            // Presentation, controls and the mask are restored before ReviveFull is called.
            RestorePresentation();
            RestoreControl();
            ClearSpiritActionMask();
            health.ReviveFull();
            countdownValue = -1;
            SoundManager.TryPlaySfx(respawnSound);
            debug.Log(this, nameof(CharacterRespawn), $"Revived in place at {transform.position}.");
            if (!AliveCharacters.Contains(this))
            {
                AliveCharacters.Add(this);
            }

            Respawned?.Invoke();
        }

        private void HandleHealthChanged(float current, float maximum)
        {
            HealthChanged?.Invoke(current, maximum);
        }

        /// <summary>
        /// Called by CharacterHealth's Died event. Spirit state sets a Movement action mask and
        /// leaves the character visible. Otherwise, hideWhileDead hides the renderers and
        /// colliders.
        /// </summary>
        private void HandleDied(CharacterHealth receiver, CharacterAttack source)
        {
            AliveCharacters.Remove(this);
            if (useSpiritState)
            {
                GameplayActionGate.SetMask(
                    SpiritActionMaskOwner,
                    GameplayAction.Movement);
            }
            DisableControl();
            if (!useSpiritState && hideWhileDead)
            {
                HidePresentation();
            }

            debug.Log(
                this,
                nameof(CharacterRespawn),
                $"Died; respawn in {respawnDelay:F2}s.");
            Died?.Invoke();
            // A repeated death restarts the countdown instead of running two at once.
            if (respawnRoutine != null)
            {
                StopCoroutine(respawnRoutine);
            }

            // Coroutines only run in play mode, so outside it there is no automatic revival.
            if (Application.isPlaying)
            {
                respawnRoutine = StartCoroutine(RespawnAfterDelay());
            }
        }

        /// <summary>
        /// With a 2 s delay this publishes 2 at once. CeilToInt keeps 2 until a full second of
        /// unscaled time has passed, then 1, then 0. After that, zero stays shown for
        /// zeroDisplayDuration before RespawnNow runs.
        /// </summary>
        private IEnumerator RespawnAfterDelay()
        {
            float remaining = Mathf.Max(0f, respawnDelay);
            PublishCountdown(Mathf.CeilToInt(remaining));
            while (remaining > 0f)
            {
                yield return null;
                remaining = Mathf.Max(0f, remaining - Time.unscaledDeltaTime);
                PublishCountdown(Mathf.CeilToInt(remaining));
            }

            PublishCountdown(0);
            // The hold on zero also uses unscaled time, so pausing or changing the game speed does
            // not stretch it.
            for (float zeroRemaining = Mathf.Max(0f, zeroDisplayDuration);
                 zeroRemaining > 0f;
                 zeroRemaining -= Time.unscaledDeltaTime)
            {
                yield return null;
            }

            // Cleared before RespawnNow, so it does not try to stop the coroutine that is running
            // it.
            respawnRoutine = null;
            RespawnNow();
        }

        /// <summary>
        /// Negative values are clamped to 0. A timer that is already running keeps its own copy of
        /// the delay.
        /// </summary>
        public void ConfigureRespawnTiming(float delay, float zeroHoldDuration)
        {
            respawnDelay = Mathf.Max(0f, delay);
            zeroDisplayDuration = Mathf.Max(0f, zeroHoldDuration);
        }

        /// <summary>
        /// Turning spirit state off clears any mask already set. Turning it on only affects the
        /// next death.
        /// </summary>
        public void ConfigureSpiritState(bool enabled)
        {
            useSpiritState = enabled;
            if (!enabled)
            {
                ClearSpiritActionMask();
            }
        }

        private void PublishCountdown(int value)
        {
            value = Mathf.Max(0, value);
            if (countdownValue == value)
            {
                return;
            }

            countdownValue = value;
            RespawnCountdownChanged?.Invoke(countdownValue);
        }

        private void DisableControl()
        {
            disabledBehaviours.Clear();
            MonoBehaviour[] behaviours = GetComponents<MonoBehaviour>();
            for (int index = 0; index < behaviours.Length; index++)
            {
                // Only components that implement ICharacterControl are disabled automatically.
                // Anything else must be listed in additionalControls.
                if (behaviours[index] is ICharacterControl && !ShouldRemainEnabledInSpirit(behaviours[index]))
                {
                    DisableIfEnabled(behaviours[index]);
                }
            }

            for (int index = 0; index < additionalControls.Length; index++)
            {
                if (!ShouldRemainEnabledInSpirit(additionalControls[index]))
                {
                    DisableIfEnabled(additionalControls[index]);
                }
            }
        }

        private bool ShouldRemainEnabledInSpirit(Behaviour behaviour)
        {
            return useSpiritState &&
                (behaviour is CharacterMovementInput || behaviour is CharacterMotor2D);
        }

        /// <summary>
        /// A component that appears both on the object and in additionalControls is recorded once,
        /// because the second visit finds it already disabled.
        /// </summary>
        private void DisableIfEnabled(Behaviour behaviour)
        {
            if (behaviour == null || !behaviour.enabled)
            {
                return;
            }

            // The motor is stopped before it is disabled, so it is not left with motion still
            // applied.
            if (behaviour is CharacterMotor2D motor)
            {
                motor.Stop();
            }

            disabledBehaviours.Add(behaviour);
            behaviour.enabled = false;
        }

        private void RestoreControl()
        {
            for (int index = 0; index < disabledBehaviours.Count; index++)
            {
                if (disabledBehaviours[index] != null)
                {
                    disabledBehaviours[index].enabled = true;
                }
            }

            disabledBehaviours.Clear();
        }

        /// <summary>
        /// Includes inactive children, but only once. Renderers or colliders added after the first
        /// initialization are never hidden.
        /// </summary>
        private void CachePresentation()
        {
            renderers = GetComponentsInChildren<SpriteRenderer>(true);
            colliders = GetComponentsInChildren<Collider2D>(true);
            rendererStates = new bool[renderers.Length];
            colliderStates = new bool[colliders.Length];
        }

        /// <summary>
        /// Idempotent, so Awake, OnEnable and the public methods can all call it in any order.
        /// </summary>
        private void EnsureInitialized()
        {
            if (initialized)
            {
                return;
            }

            initialized = true;
            if (health == null)
            {
                health = GetComponent<CharacterHealth>();
            }
            CachePresentation();
        }

        private void ClearSpiritActionMask()
        {
            // Reads the backing field, so if no mask owner key was ever created there is nothing
            // to clear and no key is made just to clear it.
            if (string.IsNullOrEmpty(spiritActionMaskOwner))
            {
                return;
            }

            GameplayActionGate.ClearMask(spiritActionMaskOwner);
        }

        /// <summary>
        /// The subscribed flag keeps the handlers from being attached twice when both OnEnable and
        /// TakeDamage call this.
        /// </summary>
        private void Subscribe()
        {
            if (subscribed || health == null)
            {
                return;
            }

            health.HealthChanged += HandleHealthChanged;
            health.Died += HandleDied;
            subscribed = true;
        }

        private void Unsubscribe()
        {
            if (!subscribed || health == null)
            {
                return;
            }

            health.HealthChanged -= HandleHealthChanged;
            health.Died -= HandleDied;
            subscribed = false;
        }

        private void HidePresentation()
        {
            presentationHidden = true;
            for (int index = 0; index < renderers.Length; index++)
            {
                rendererStates[index] = renderers[index] != null && renderers[index].enabled;
                if (renderers[index] != null)
                {
                    renderers[index].enabled = false;
                }
            }

            for (int index = 0; index < colliders.Length; index++)
            {
                colliderStates[index] = colliders[index] != null && colliders[index].enabled;
                if (colliders[index] != null)
                {
                    colliders[index].enabled = false;
                }
            }
        }

        /// <summary>
        /// Guarded by presentationHidden, so a revival without a prior hide does not overwrite the
        /// current enabled flags with stale ones.
        /// </summary>
        private void RestorePresentation()
        {
            if (!presentationHidden)
            {
                return;
            }

            for (int index = 0; index < renderers.Length; index++)
            {
                if (renderers[index] != null)
                {
                    renderers[index].enabled = rendererStates[index];
                }
            }

            for (int index = 0; index < colliders.Length; index++)
            {
                if (colliders[index] != null)
                {
                    colliders[index].enabled = colliderStates[index];
                }
            }

            presentationHidden = false;
        }
    }
}
