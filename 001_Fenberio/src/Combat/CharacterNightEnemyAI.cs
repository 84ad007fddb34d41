/*
 * Drives one night enemy each frame. It applies daylight damage, picks a target through the aggro
 * component, and then either moves toward the target or runs a timed attack. Update runs a fixed
 * pipeline: simulation gate, daylight damage, dead or staggered check, stuck timer, player
 * reachability, one-shot base route evaluation, windup, pending impact, target refresh, and
 * finally the attack or move decision. MoveForBehavior mixes the movement behavior's direction
 * with pathfinder detours, and it may overwrite the target with a barricade that blocks the route.
 * A static list shared by all instances tracks enabled enemies: OnEnable adds to it and OnDisable
 * removes from it. Static event subscriptions must be undone in OnDisable, or a destroyed enemy
 * would still receive callbacks.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Fenberio.Audio;
using Fenberio.Core;
using Fenberio.Exploration;
using Fenberio.Gameplay;
using UnityEngine;
using UnityEngine.Serialization;

namespace Fenberio.Combat
{
    /// <summary>
    /// 夜晚敌人：追踪仇恨目标，在攻击范围内切换到显著的 Bend 攻击呈现。
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(CharacterMotor2D))]
    [RequireComponent(typeof(CharacterFacing2D))]
    [RequireComponent(typeof(CharacterAggro))]
    [RequireComponent(typeof(CharacterController))]
    [AddComponentMenu("Fenberio/Character/Character Night Enemy AI")]
    public sealed class CharacterNightEnemyAI : MonoBehaviour, IGMDebugInfoProvider
    {
        /// <summary>
        /// Used only while performance mode is enabled. Otherwise the straight-line reachability
        /// test against the tracked player runs every frame, because the cooldown is reset to 0.
        /// </summary>
        private const float PerformanceReachabilityCheckInterval = 0.25f;

        /// <summary>
        /// Shared by every instance. It is filled in OnEnable and emptied in OnDisable and
        /// HandleReceiverDied, so it can briefly hold entries whose health has reached zero.
        /// </summary>
        private static readonly List<CharacterNightEnemyAI> AliveEnemies = new List<CharacterNightEnemyAI>();

        /// <summary>
        /// Exposes the list as it stands, with no pruning; only GlobalAliveCount removes stale
        /// entries.
        /// </summary>
        public static IReadOnlyList<CharacterNightEnemyAI> AllAlive
        {
            get { return AliveEnemies; }
        }

        public static int GlobalAliveCount
        {
            get
            {
                // Walks backward so that RemoveAt does not shift entries that have not been
                // visited yet. The null test uses Unity's equality, so destroyed components are
                // also treated as null and removed.
                for (int i = AliveEnemies.Count - 1; i >= 0; i--)
                {
                    CharacterNightEnemyAI enemy = AliveEnemies[i];
                    if (enemy == null || !enemy.IsAlive)
                    {
                        AliveEnemies.RemoveAt(i);
                    }
                }

                return AliveEnemies.Count;
            }
        }

        [Header("Components")]
        [SerializeField]
        private CharacterAttack attack;

        [SerializeField]
        private CharacterEnemyAttackPattern attackPattern;

        /// <summary>
        /// FormerlySerializedAs lets data serialized under the name damageReceiver load into this
        /// field.
        /// </summary>
        [SerializeField, FormerlySerializedAs("damageReceiver")]
        private CharacterHealth health;

        [SerializeField]
        private CharacterMotor2D motor;

        [SerializeField]
        private CharacterStagger stagger;

        [SerializeField]
        private CharacterAggro aggro;

        [SerializeField]
        private CharacterEnemyMovementBehavior movementBehavior;

        [SerializeField]
        private CharacterSimplePathfinder pathfinder;

        [Header("Decision")]
        [SerializeField, Min(0.05f)]
        private float targetRefreshInterval = 0.3f;

        [SerializeField, Min(0f)]
        [Tooltip("怪物在白天每秒损失的生命值。使用持续伤害链路，不播放普通受击反馈。")]
        private float daylightDamagePerSecond = 2f;

        [SerializeField]
        [Tooltip("旧关卡兼容项：开启后怪物会在黎明直接销毁。默认关闭时，怪物会留在白天并持续损失生命。")]
        private bool despawnAtDawn;

        [Header("Attack Timing")]
        [SerializeField, InspectorName("攻击前停顿"), Min(0f)]
        [Tooltip("怪物进入攻击范围并准备攻击后，会立即停住并等待这段时间，再播放攻击表现。")]
        private float attackWindupDuration = 0.25f;

        [SerializeField, InspectorName("命中冗余半径"), Min(0f)]
        [Tooltip("Bend 攻击动画结束并结算伤害时，在原攻击范围外额外允许的命中距离。")]
        private float attackImpactRangePadding = 0.55f;

        [Header("Debug")]
        [SerializeField]
        private FeatureDebugSettings debug = new FeatureDebugSettings();

        [HideInInspector]
        [SerializeField]
        private SpriteRenderer facingRenderer;

        [HideInInspector]
        [SerializeField]
        private CharacterAttackVisual combatVisual;

        [HideInInspector]
        [SerializeField]
        private bool characterComponentsMigrated;

        [HideInInspector]
        [SerializeField]
        private float moveSpeed = 1.4f;

        [HideInInspector]
        [SerializeField]
        private bool spriteFacesRight = true;

        [HideInInspector]
        [SerializeField]
        private float maxHealth = 8f;

        [HideInInspector]
        [SerializeField]
        private float attackDamage = 1f;

        [HideInInspector]
        [SerializeField]
        private float attackRange = 0.55f;

        [HideInInspector]
        [SerializeField]
        private float attackInterval = 1f;

        [HideInInspector]
        [SerializeField]
        private bool showAttackRange = true;

        [HideInInspector]
        [SerializeField]
        private SoundCue attackSound = new SoundCue();

        [HideInInspector]
        [SerializeField]
        private SoundCue damagedSound = new SoundCue();

        [HideInInspector]
        [SerializeField]
        private SoundCue deathSound = new SoundCue();

        /// <summary>
        /// Current chase target. RefreshTarget sets it from aggro, and MoveForBehavior may
        /// overwrite it directly with a blocking barricade.
        /// </summary>
        private CharacterHealth target;
        private CharacterDirectionalBend attackBend;
        private float targetRefreshCooldown;
        /// <summary>
        /// Counts down only while performance mode is on; when it reaches zero,
        /// cachedPlayerUnreachable is recomputed.
        /// </summary>
        private float playerReachabilityCheckCooldown;
        private bool cachedPlayerUnreachable;
        /// <summary>
        /// Target locked when a windup begins. The attack fires at this target even if target
        /// changes during the windup.
        /// </summary>
        private CharacterHealth windupTarget;
        private float attackWindupRemaining;
        private bool isPreparingAttack;
        /// <summary>
        /// Guards against adding the handlers twice when OnEnable runs again after a disable.
        /// </summary>
        private bool subscribed;

        public event Action<CharacterNightEnemyAI> Died;

        public CharacterAttack Attack
        {
            get { return attack; }
        }

        public CharacterEnemyAttackPattern AttackPattern
        {
            get { return attackPattern; }
        }

        public CharacterHealth CharacterHealth
        {
            get { return health; }
        }

        public float Health
        {
            get { return health != null ? health.Health : 0f; }
        }

        public float MaxHealth
        {
            // Falls back to 1 rather than 0, so Health divided by MaxHealth gives 0 instead of
            // dividing by zero.
            get { return health != null ? health.MaxHealth : 1f; }
        }

        public bool IsAlive
        {
            get { return health != null && health.IsAlive; }
        }

        public bool DespawnAtDawn
        {
            get { return despawnAtDawn; }
        }

        public float DaylightDamagePerSecond
        {
            get { return Mathf.Max(0f, daylightDamagePerSecond); }
        }

        public float AttackWindupDuration
        {
            get { return Mathf.Max(0f, attackWindupDuration); }
        }

        public float AttackWindupRemaining
        {
            // Reports 0 whenever no windup is running, even if a stale remainder is stored.
            get { return isPreparingAttack ? Mathf.Max(0f, attackWindupRemaining) : 0f; }
        }

        public float AttackImpactRangePadding
        {
            get { return Mathf.Max(0f, attackImpactRangePadding); }
        }

        public float AttackImpactRange
        {
            // Sums the attack's own range and the padding. For example, a range of 0.55 plus the
            // default padding of 0.55 gives an impact range of 1.10.
            get { return attack != null ? attack.Range + AttackImpactRangePadding : AttackImpactRangePadding; }
        }

        public bool IsPreparingAttack
        {
            get { return isPreparingAttack; }
        }

        /// <summary>
        /// One-shot flag for EvaluateRouteToBase. It is cleared when any barricade is destroyed,
        /// when a targeted barricade dies, or when the path search is still waiting for budget or
        /// cooldown.
        /// </summary>
        private bool routeToBaseEvaluated;

        /// <summary>
        /// Set only through ConfigureIgnoreBarricades. When true, MoveForBehavior retargets to the
        /// first live barricade on the current route.
        /// </summary>
        private bool ignoresBarricades;

        private Vector3 previousFramePosition;

        /// <summary>
        /// Seconds spent moving less than 0.1 units per second. MoveForBehavior needs at least 0.6
        /// of them before it retargets an obstructing barricade.
        /// </summary>
        private float barricadeStuckTimer;

        private float EffectiveTargetRefreshInterval
        {
            get { return PerformanceModePreferences.ResolveEnemyDecisionInterval(targetRefreshInterval); }
        }

        public float AttackImpactDelay
        {
            get
            {
                // Damage is delayed by the bend's transition time only when the bend is in
                // AttackPulse mode and bound to this same attack; in every other case the impact
                // is immediate. The bend is looked up lazily on first use.
                ResolveAttackBend();
                return attackBend != null &&
                       attackBend.DriveMode == DirectionalBendDriveMode.AttackPulse &&
                       attackBend.Attack == attack
                    ? attackBend.TransitionDuration
                    : 0f;
            }
        }

        public int GMDebugPriority
        {
            get { return 300; }
        }

        public string GMDebugTitle
        {
            get { return name + " (Enemy)"; }
        }

        private void Awake()
        {
            ResolveReferences();
        }

        /// <summary>
        /// References are resolved before Subscribe because Subscribe needs health. The
        /// reachability cooldown is zeroed so the first enabled frame checks reachability at once.
        /// </summary>
        private void OnEnable()
        {
            ResolveReferences();
            Subscribe();
            if (!AliveEnemies.Contains(this))
            {
                AliveEnemies.Add(this);
            }

            playerReachabilityCheckCooldown = 0f;
            TimeController.OnNightEnded += HandleNightEnded;
        }

        private void OnDisable()
        {
            // Undoes every registration made in OnEnable. Removing SuppressPlayerThreat ensures a
            // disabled enemy does not leave the aggro component stuck ignoring the player.
            AliveEnemies.Remove(this);
            Unsubscribe();
            CancelAttackWindup(false);
            motor?.Stop();
            if (aggro != null)
            {
                aggro.SuppressPlayerThreat = false;
            }

            TimeController.OnNightEnded -= HandleNightEnded;
        }

        /// <summary>
        /// Editor-only clamp that keeps inspector values non-negative and fills in missing
        /// component references.
        /// </summary>
        private void OnValidate()
        {
            attackWindupDuration = Mathf.Max(0f, attackWindupDuration);
            attackImpactRangePadding = Mathf.Max(0f, attackImpactRangePadding);
            daylightDamagePerSecond = Mathf.Max(0f, daylightDamagePerSecond);
            ResolveReferences();
        }

        private void Update()
        {
            // The debug route is cleared at the top of every frame, so only routes drawn during
            // this frame stay visible.
            pathfinder?.ClearDebugRoute();
            // While the simulation is blocked, the enemy stands still with its speed multiplier
            // reset, and windup timers and cooldowns do not advance.
            if (GameplaySimulationGate.IsBlocked)
            {
                motor?.SetMoveInput(Vector2.zero);
                motor?.SetRuntimeSpeedMultiplier(1f);
                return;
            }

            // Daylight damage runs before the alive check, so a frame of sun damage that kills the
            // enemy already stops it in the same frame.
            TimeController timeController = TimeController.Instance;
            if (timeController != null)
            {
                ApplyDaylightDamage(Time.deltaTime, timeController.IsNight);
            }

            // A dead or staggered enemy, or one with no attack, cancels its windup with a log and
            // stays still.
            if (!IsAlive || (stagger != null && stagger.IsStaggered) || attack == null)
            {
                CancelAttackWindup();
                motor?.SetMoveInput(Vector2.zero);
                motor?.SetRuntimeSpeedMultiplier(1f);
                return;
            }

            if (motor != null)
            {
                // Measures per-frame displacement against a speed of 0.1 units per second. At 60
                // fps that threshold is about 0.0017 units per frame, and moving less than that
                // adds the frame time to the stuck timer, while any faster move resets it to 0.
                float movedDistance = Vector3.Distance(transform.position, previousFramePosition);
                previousFramePosition = transform.position;
                barricadeStuckTimer = movedDistance < 0.1f * Time.deltaTime ? barricadeStuckTimer + Time.deltaTime : 0f;
            }

            // The straight segment to the tracked player is tested against obstacles, and the
            // cached result tells aggro to ignore player threat while the player is walled off.
            // Without a tracked player, pathfinder or motor, the suppression is cleared.
            if (aggro != null && aggro.TrackedPlayer != null && pathfinder != null && motor != null)
            {
                playerReachabilityCheckCooldown -= Time.deltaTime;
                if (!PerformanceModePreferences.IsEnabled || playerReachabilityCheckCooldown <= 0f)
                {
                    cachedPlayerUnreachable = pathfinder.IsSegmentBlocked(
                        motor.PlanarPosition,
                        motor.WorldToMovementPlane(aggro.TrackedPlayer.TargetTransform.position),
                        motor.MovementPlane,
                        out _);
                    playerReachabilityCheckCooldown = PerformanceModePreferences.IsEnabled ? PerformanceReachabilityCheckInterval : 0f;
                }

                aggro.SuppressPlayerThreat = cachedPlayerUnreachable;
            }
            else if (aggro != null)
            {
                cachedPlayerUnreachable = false;
                aggro.SuppressPlayerThreat = false;
            }

            // Runs once until something clears the flag. If the route search showed barricades no
            // longer need breaking, a barricade target the attack can no longer hit is dropped
            // immediately instead of waiting for the refresh cooldown.
            if (!routeToBaseEvaluated)
            {
                routeToBaseEvaluated = true;
                EvaluateRouteToBase();
                if (target != null &&
                    target.Faction == CombatFaction.Barricade &&
                    target.IsAlive &&
                    !attack.CanTarget(target) &&
                    pathfinder != null &&
                    (!pathfinder.RouteBlocked || pathfinder.LastSearchSucceeded))
                {
                    RefreshTarget();
                    targetRefreshCooldown = EffectiveTargetRefreshInterval;
                }
            }

            // AdvanceAttackWindup returns true while it owns the frame, that is while counting
            // down or when it has just fired. A cancelled windup returns false and falls through
            // to the normal decision below.
            if (isPreparingAttack && AdvanceAttackWindup(Time.deltaTime))
            {
                return;
            }

            // Holds still while an earlier attack's delayed damage has not landed yet.
            if (IsAttackImpactPending())
            {
                motor?.SetMoveInput(Vector2.zero);
                motor?.SetRuntimeSpeedMultiplier(1f);
                return;
            }

            targetRefreshCooldown -= Time.deltaTime;
            bool tracksLiveBarricade = target != null && target.Faction == CombatFaction.Barricade && target.IsAlive;
            bool refreshDue = targetRefreshCooldown <= 0f || (target != null && !target.IsAlive);
            // A live barricade target is kept until the player is both aggro-worthy and reachable
            // in a straight line. This test is not cached, and the cooldown is reset whether or
            // not the target changes.
            if (tracksLiveBarricade)
            {
                bool canKeepPlayerAggro = aggro != null && aggro.CanKeepPlayerAggro();
                bool canTargetPlayer = aggro != null && attack.CanTarget(aggro.TrackedPlayer);
                bool playerReachable = true;
                if (canKeepPlayerAggro && canTargetPlayer && aggro.TrackedPlayer != null && pathfinder != null && motor != null)
                {
                    Vector2 origin = motor.PlanarPosition;
                    Vector2 playerPosition = motor.WorldToMovementPlane(aggro.TrackedPlayer.TargetTransform.position);
                    playerReachable = !pathfinder.IsSegmentBlocked(origin, playerPosition, motor.MovementPlane, out _);
                }

                if (canKeepPlayerAggro && canTargetPlayer && playerReachable)
                {
                    RefreshTarget();
                }

                targetRefreshCooldown = EffectiveTargetRefreshInterval;
            }
            else if (refreshDue)
            {
                // When the targeted barricade has died, the route to base is evaluated again on
                // the next frame, because the way through may now be open.
                if (target != null && target.Faction == CombatFaction.Barricade && !target.IsAlive)
                {
                    routeToBaseEvaluated = false;
                }

                RefreshTarget();
                targetRefreshCooldown = EffectiveTargetRefreshInterval;
            }

            if (target == null)
            {
                motor?.SetMoveInput(Vector2.zero);
                motor?.SetRuntimeSpeedMultiplier(1f);
                return;
            }

            // A barricade outside the attack's target factions is handled here: its own range
            // check without padding, no windup, and an attack that skips the attack's targeting
            // rules.
            if (target.Faction == CombatFaction.Barricade && !attack.CanTarget(target))
            {
                if (IsInAttackRange(target) && IsAttackReady())
                {
                    motor?.SetMoveInput(Vector2.zero);
                    motor?.SetRuntimeSpeedMultiplier(1f);
                    attack.TryAttackUnconditionally(target, AttackImpactDelay, AttackImpactRangePadding);
                    return;
                }

                MoveForBehavior(target);
                return;
            }

            bool inRange = attack.IsInRange(target);
            if (inRange && IsAttackReady())
            {
                motor?.SetMoveInput(Vector2.zero);
                motor?.SetRuntimeSpeedMultiplier(1f);
                // A zero windup attacks in the same frame the enemy stops. Otherwise the enemy
                // freezes for AttackWindupDuration first.
                if (AttackWindupDuration <= 0f)
                {
                    TryPerformAttack(target);
                    return;
                }

                BeginAttackWindup(target);
                return;
            }

            // In range but waiting for the attack to become ready, the enemy stands still unless
            // its movement behavior keeps moving inside attack range.
            if (!inRange || (movementBehavior != null && movementBehavior.MovesWhileInAttackRange))
            {
                MoveForBehavior(target);
                return;
            }

            motor?.SetMoveInput(Vector2.zero);
            motor?.SetRuntimeSpeedMultiplier(1f);
        }

        /// <summary>
        /// Applies continuous sun damage by day, with no attacker. For example, 2 per second over a
        /// 0.02 s frame deals 0.04 damage.
        /// </summary>
        private void ApplyDaylightDamage(float deltaTime, bool isNight)
        {
            if (isNight || deltaTime <= 0f || DaylightDamagePerSecond <= 0f || health == null || !health.IsAlive)
            {
                return;
            }

            health.TakeDamageOverTime(DaylightDamagePerSecond * deltaTime, null, null);
        }

        /// <summary>
        /// Passes no attacker, so the damage source is null.
        /// </summary>
        public void TakeDamage(float amount)
        {
            health?.TakeDamage(amount, null);
        }

        /// <summary>
        /// Changes only the stop duration and keeps the current impact padding.
        /// </summary>
        public void ConfigureAttackWindup(float duration)
        {
            ConfigureAttackTiming(duration, attackImpactRangePadding);
        }

        /// <summary>
        /// Negative inputs are clamped to 0, as OnValidate does for inspector values.
        /// </summary>
        public void ConfigureAttackTiming(float stopDuration, float impactRangePadding)
        {
            attackWindupDuration = Mathf.Max(0f, stopDuration);
            attackImpactRangePadding = Mathf.Max(0f, impactRangePadding);
        }

        public void ConfigureAttackPattern(CharacterEnemyAttackPattern pattern)
        {
            attackPattern = pattern;
        }

        /// <summary>
        /// References are resolved first when the pathfinder is missing, so a call made before
        /// Awake still reaches the pathfinder.
        /// </summary>
        public void ConfigureIgnoreBarricades(bool value)
        {
            ignoresBarricades = value;
            if (pathfinder == null)
                ResolveReferences();
            pathfinder?.SetIgnoreBarricades(value);
        }

        /// <summary>
        /// Locks the target, starts the countdown and stops the motor. It does nothing if the
        /// attack is not ready.
        /// </summary>
        private void BeginAttackWindup(CharacterHealth attackTarget)
        {
            if (attackTarget == null || attack == null || !IsAttackReady())
            {
                return;
            }

            windupTarget = attackTarget;
            attackWindupRemaining = AttackWindupDuration;
            isPreparingAttack = true;
            motor?.Stop();
            debug.Log(
                this,
                "CharacterNightEnemyAI",
                string.Format("Preparing attack against {0} for {1:F2}s.", attackTarget.name, attackWindupRemaining));
        }

        /// <summary>
        /// Each frame, the windup is cancelled if the locked target is gone, the attack stopped
        /// being ready or can no longer target it; range is not rechecked. With a duration of 0.25
        /// and frames of 0.1 s, the remainder goes 0.15, 0.05, then clamps to 0 on the third frame
        /// and the attack fires.
        /// </summary>
        private bool AdvanceAttackWindup(float deltaTime)
        {
            if (!isPreparingAttack)
            {
                return false;
            }

            motor?.SetMoveInput(Vector2.zero);
            motor?.SetRuntimeSpeedMultiplier(1f);

            if (windupTarget == null || attack == null || !IsAttackReady() || !attack.CanTarget(windupTarget))
            {
                CancelAttackWindup();
                return false;
            }

            attackWindupRemaining = Mathf.Max(0f, attackWindupRemaining - Mathf.Max(0f, deltaTime));
            if (attackWindupRemaining > 0f)
            {
                return true;
            }

            // The target is copied before cancelling, because CancelAttackWindup nulls
            // windupTarget.
            CharacterHealth lockedTarget = windupTarget;
            CancelAttackWindup(false);
            TryPerformAttack(lockedTarget);
            return true;
        }

        private bool TryPerformAttack(CharacterHealth attackTarget)
        {
            // An attack pattern, when present, takes precedence over the plain attack component
            // for firing, readiness and pending impact alike.
            return attackPattern != null
                ? attackPattern.TryAttackLockedTarget(attackTarget, AttackImpactDelay, AttackImpactRangePadding)
                : attack.TryAttackLockedTarget(attackTarget, AttackImpactDelay, AttackImpactRangePadding);
        }

        private bool IsAttackReady()
        {
            return attackPattern != null ? attackPattern.IsReady : attack != null && attack.IsReady;
        }

        private bool IsAttackImpactPending()
        {
            return attackPattern != null ? attackPattern.IsImpactPending : attack != null && attack.IsImpactPending;
        }

        /// <summary>
        /// Computes a move direction in the movement plane, using MovementPlaneUtility when there
        /// is no motor. A pathfinder detour replaces the behavior's direction, and several branches
        /// may swap target for a barricade. The target is written directly here, so no
        /// target-change log or route reset happens as it would in RefreshTarget.
        /// </summary>
        private void MoveForBehavior(CharacterHealth moveTarget)
        {
            Vector2 origin = motor != null
                ? motor.PlanarPosition
                : MovementPlaneUtility.WorldToPlanar(transform.position, MovementPlaneUtility.Resolve(this));
            Vector2 destination = motor != null
                ? motor.WorldToMovementPlane(moveTarget.TargetTransform.position)
                : MovementPlaneUtility.WorldToPlanar(moveTarget.TargetTransform.position, MovementPlaneUtility.Resolve(this));
            ExplorationMovementPlane plane = motor != null
                ? motor.MovementPlane
                : MovementPlaneUtility.Resolve(this);
            Vector2 delta = movementBehavior != null
                ? movementBehavior.ResolveDirection(origin, destination, attack.Range)
                : MovementPlaneUtility.Direction(motor != null ? motor.MovementPlaneToWorld(motor.PlanarPosition, motor.EffectivePlaneCoordinate) : transform.position, moveTarget.TargetTransform.position, plane);
            bool usesPathfinding = movementBehavior == null || movementBehavior.UsesTargetPathfinding;

            // Player-side targets are never traded for barricades in the branches below.
            bool isPlayerUnit = moveTarget != null && aggro != null && aggro.CanKeepPlayerAggro() && aggro.IsPlayerUnit(moveTarget);

            bool pathfinderProvidedDetour = false;
            // The detour is used only when it yields a non-zero steering vector.
            if (usesPathfinding && pathfinder != null &&
                pathfinder.TryResolveDetour(origin, destination, plane, out Vector2 Steering) && Steering.sqrMagnitude > 1e-6f)
            {
                delta = Steering;
                pathfinderProvidedDetour = true;
                // While a detour exists, the first live barricade on the phase-two path becomes
                // the target.
                if (!isPlayerUnit &&
                    pathfinder.TryGetFirstBarricadeOnPhase2Path(out CharacterHealth blockingBarricade) &&
                    blockingBarricade != null &&
                    blockingBarricade.IsAlive &&
                    target != blockingBarricade)
                {
                    target = blockingBarricade;
                    targetRefreshCooldown = EffectiveTargetRefreshInterval;
                }
                else
                {
                    // Otherwise, a live barricade directly in line is targeted only when phase two
                    // is forced and the enemy has been nearly motionless for at least 0.6 seconds.
                    bool hasObstruction = pathfinder.IsSegmentBlocked(origin, destination, plane, out CharacterObstacle obs);
                    var obsHealth = obs != null ? obs.GetComponent<CharacterHealth>() : null;
                    if (!isPlayerUnit &&
                        pathfinder.PhaseTwoForced &&
                        barricadeStuckTimer >= 0.6f &&
                        hasObstruction &&
                        obsHealth != null &&
                        obsHealth.Faction == CombatFaction.Barricade &&
                        obsHealth.IsAlive &&
                        target != obsHealth)
                    {
                        target = obsHealth;
                        targetRefreshCooldown = EffectiveTargetRefreshInterval;
                    }
                }
            }
            else if (!isPlayerUnit && usesPathfinding && pathfinder != null &&
                     pathfinder.RouteBlocked && pathfinder.SearchState == CharacterPathSearchState.Failed)
            {
                // Phase 1 exhausted and Phase 2 found nothing.
                // Find a barricade on the route that is still alive and target it.
                var blockingObstacle = pathfinder.DebugBlockingObstacle;
                var barricadeHealth = blockingObstacle != null
                    ? blockingObstacle.GetComponent<CharacterHealth>()
                    : null;

                if (barricadeHealth != null
                    && barricadeHealth.Faction == CombatFaction.Barricade
                    && barricadeHealth.IsAlive)
                {
                    target = barricadeHealth;
                    // Barricade targeting is switched on for the attack so the normal CanTarget
                    // path can hit this barricade.
                    attack.SetTargetFactionEnabled(CombatFaction.Barricade, true);
                    // Recompute direction; pathfinder has no route, fall back to direct.
                    delta = MovementPlaneUtility.Direction(
                        motor != null
                            ? motor.MovementPlaneToWorld(motor.PlanarPosition, motor.EffectivePlaneCoordinate)
                            : transform.position,
                        target.TargetTransform.position, plane);
                    pathfinderProvidedDetour = true; // reuse flag so the fallback below doesn't override
                }
            }

            // When barricades are ignored for routing, the first live barricade on the current
            // route is targeted instead.
            if (ignoresBarricades && !isPlayerUnit && pathfinder != null &&
                pathfinder.TryGetFirstBarricadeOnCurrentRoute(origin, destination, out CharacterHealth routeBarricade) &&
                routeBarricade != null && routeBarricade.IsAlive && target != routeBarricade)
            {
                target = routeBarricade;
                targetRefreshCooldown = EffectiveTargetRefreshInterval;
            }

            // If phase one of the search failed, a plant target is excluded in aggro and a player
            // target loses its threat, then a new target is chosen. The movement input from the
            // previous frame is left unchanged for this frame.
            if (usesPathfinding && pathfinder != null && pathfinder.PhaseOneFailed)
            {
                if (moveTarget.Faction == CombatFaction.Plant)
                {
                    if (isPlayerUnit)
                        aggro.ClearPlayerThreat();
                    aggro.ExcludePlant(moveTarget);
                    RefreshTarget();
                    return;
                }
                if (moveTarget.Faction == CombatFaction.Player && aggro != null)
                {
                    aggro.ClearPlayerThreat();
                    RefreshTarget();
                    return;
                }
            }

            // Orbit avoidance applies only when no detour or barricade fallback has already set
            // the direction.
            if (!pathfinderProvidedDetour)
                delta = ResolveOrbitTangentAvoidance(origin, destination, plane, delta);

            motor?.SetRuntimeSpeedMultiplier(movementBehavior != null ? movementBehavior.SpeedMultiplier : 1f);
            // Near-zero directions become a full stop rather than a normalized jitter.
            motor?.SetMoveInput(delta.sqrMagnitude > 1e-6f ? delta.normalized : Vector2.zero);
        }

        /// <summary>
        /// Applies only to Orbit and KeepDistance behaviors. It probes AgentPadding plus
        /// GridCellSize ahead, for example 0.3 plus 0.5 gives 0.8 units. If that probe is blocked,
        /// it tries the flipped orbit direction, and if that is also blocked or zero, it heads
        /// straight at the destination.
        /// </summary>
        private Vector2 ResolveOrbitTangentAvoidance(Vector2 origin, Vector2 destination, ExplorationMovementPlane plane, Vector2 delta)
        {
            if (delta.sqrMagnitude <= 1e-6f || movementBehavior == null || pathfinder == null)
            {
                return delta;
            }

            if (movementBehavior.Behavior != EnemyMovementBehavior.Orbit &&
                movementBehavior.Behavior != EnemyMovementBehavior.KeepDistance)
            {
                return delta;
            }

            float lookAhead = pathfinder.AgentPadding + pathfinder.GridCellSize;
            Vector2 probe = origin + delta.normalized * lookAhead;
            if (!pathfinder.IsSegmentBlocked(origin, probe, plane, out _))
            {
                return delta;
            }

            if (movementBehavior.TryFlipOrbitDirection())
            {
                Vector2 flippedDelta = movementBehavior.ResolveDirection(origin, destination, attack.Range);
                if (flippedDelta.sqrMagnitude > 1e-6f)
                {
                    Vector2 flippedProbe = origin + flippedDelta.normalized * lookAhead;
                    if (!pathfinder.IsSegmentBlocked(origin, flippedProbe, plane, out _))
                    {
                        return flippedDelta;
                    }
                }
            }

            Vector2 direct = destination - origin;
            return direct.sqrMagnitude > 1e-6f ? direct.normalized : delta;
        }

        /// <summary>
        /// Picks the available objective nearest by straight planar distance and runs one detour
        /// search toward it. A failed search enables barricade targeting, a search still waiting
        /// clears the flag so the next frame retries, and any other state disables barricade
        /// targeting.
        /// </summary>
        private void EvaluateRouteToBase()
        {
            if (attack == null || pathfinder == null)
                return;

            IReadOnlyList<EnemyObjective> objectives = EnemyObjective.AllActive;
            ExplorationMovementPlane plane = motor != null
                ? motor.MovementPlane
                : MovementPlaneUtility.Resolve(this);
            Vector2 origin = motor != null
                ? motor.PlanarPosition
                : MovementPlaneUtility.WorldToPlanar(transform.position, plane);

            EnemyObjective nearest = null;
            float nearestDistance = float.MaxValue;

            for (int i = 0; i < objectives.Count; i++)
            {
                EnemyObjective objective = objectives[i];
                if (objective == null || !objective.IsAvailable)
                    continue;

                CharacterHealth objectiveHealth = objective.Health;
                if (objectiveHealth == null)
                    continue;

                Vector2 destination = motor != null
                    ? motor.WorldToMovementPlane(objectiveHealth.TargetTransform.position)
                    : MovementPlaneUtility.WorldToPlanar(objectiveHealth.TargetTransform.position, plane);
                float distance = Vector2.Distance(origin, destination);

                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearest = objective;
                }
            }

            if (nearest == null)
                return;

            Vector2 destinationPoint = motor != null
                ? motor.WorldToMovementPlane(nearest.Health.TargetTransform.position)
                : MovementPlaneUtility.WorldToPlanar(nearest.Health.TargetTransform.position, plane);

            pathfinder.TryResolveDetour(origin, destinationPoint, plane, out _);
            CharacterPathSearchState summaryState = pathfinder.SearchState;

            if (summaryState == CharacterPathSearchState.Failed)
            {
                // No path exists at all — barricades are the only way through.
                attack.SetTargetFactionEnabled(CombatFaction.Barricade, true);
                debug.Log(this, "CharacterNightEnemyAI", "No path to base found; barricades added to target factions.");
            }
            else if (summaryState == CharacterPathSearchState.WaitingForSearchBudget ||
                     summaryState == CharacterPathSearchState.WaitingForRetryCooldown)
            {
                routeToBaseEvaluated = false;
            }
            else
            {
                attack.SetTargetFactionEnabled(CombatFaction.Barricade, false);
            }
        }

        /// <summary>
        /// Uses the attack's plain range without the impact padding, measured from the attack's
        /// world center in its movement plane.
        /// </summary>
        private bool IsInAttackRange(CharacterHealth checkTarget)
        {
            if (attack == null || checkTarget == null)
            {
                return false;
            }

            return MovementPlaneUtility.Distance(attack.WorldCenter, checkTarget.TargetTransform.position, attack.MovementPlane) <= attack.Range;
        }

        /// <summary>
        /// Does nothing when no windup is running, so calls from OnDisable and from the dead or
        /// staggered path are harmless.
        /// </summary>
        private void CancelAttackWindup(bool writeDebugLog = true)
        {
            if (!isPreparingAttack)
            {
                return;
            }

            if (writeDebugLog)
            {
                debug.Log(this, "CharacterNightEnemyAI", "Attack preparation cancelled.");
            }

            windupTarget = null;
            attackWindupRemaining = 0f;
            isPreparingAttack = false;
        }

        /// <summary>
        /// On a change of target, the pathfinder route is reset so it does not keep steering along
        /// the path to the previous target.
        /// </summary>
        private void RefreshTarget()
        {
            CharacterHealth previousTarget = target;
            target = aggro != null ? aggro.SelectTarget(attack) : null;

            if (target != previousTarget)
            {
                debug.Log(this, "CharacterNightEnemyAI", "Target changed to " + (target != null ? target.name : "none") + ".");
                if (pathfinder != null)
                    pathfinder.ForceResetRoute();
            }
        }

        /// <summary>
        /// Died is raised before Destroy, and Unity destroys the object only at the end of the
        /// frame, so listeners still see a valid object. OnDisable then runs during destruction and
        /// removes the enemy from the list again, which is harmless.
        /// </summary>
        private void HandleReceiverDied(CharacterHealth receiver, CharacterAttack source)
        {
            AliveEnemies.Remove(this);
            debug.Log(this, "CharacterNightEnemyAI", "Died.");
            Died?.Invoke(this);
            Destroy(gameObject);
        }

        /// <summary>
        /// Only enemies with despawnAtDawn set are removed here. Others stay into the day and lose
        /// health through ApplyDaylightDamage.
        /// </summary>
        private void HandleNightEnded(int day)
        {
            if (!despawnAtDawn)
            {
                return;
            }

            debug.Log(this, "CharacterNightEnemyAI", string.Format("Despawned at dawn of day {0}.", day));
            Destroy(gameObject);
        }

        /// <summary>
        /// Only empty fields are filled from components on the same object, so references assigned
        /// in the inspector take precedence.
        /// </summary>
        private void ResolveReferences()
        {
            if (attack == null)
                attack = GetComponent<CharacterAttack>();
            if (attackPattern == null)
                attackPattern = GetComponent<CharacterEnemyAttackPattern>();
            if (health == null)
                health = GetComponent<CharacterHealth>();
            if (motor == null)
                motor = GetComponent<CharacterMotor2D>();
            if (stagger == null)
                stagger = GetComponent<CharacterStagger>();
            if (aggro == null)
                aggro = GetComponent<CharacterAggro>();
            if (movementBehavior == null)
                movementBehavior = GetComponent<CharacterEnemyMovementBehavior>();
            if (pathfinder == null)
                pathfinder = GetComponent<CharacterSimplePathfinder>();
            ResolveAttackBend();
        }

        private void ResolveAttackBend()
        {
            if (attackBend == null)
                attackBend = GetComponent<CharacterDirectionalBend>();
        }

        /// <summary>
        /// Writes a text block for the debug panel. The state line reports staggered before
        /// tracking, and the A* details appear only when a pathfinder exists.
        /// </summary>
        public void AppendGMDebugInfo(StringBuilder builder)
        {
            builder.AppendLine("[Enemy AI]");
            builder.Append("State: ").AppendLine(stagger != null && stagger.IsStaggered ? "staggered" : target != null ? "tracking" : "idle");
            builder.Append("Target: ").AppendLine(target != null ? target.name : "none");
            builder.Append("Player threat: ").AppendLine(aggro != null ? aggro.PlayerThreat.ToString("F2") : "none");
            builder.Append("Attack impact delay: ").Append(AttackImpactDelay.ToString("F2")).Append("s  Impact range: ")
                .AppendLine(AttackImpactRange.ToString("F2"));
            builder.Append("Attack preparation: ")
                .Append(IsPreparingAttack ? string.Format("{0:F2}s remaining", AttackWindupRemaining) : "idle")
                .Append("  Duration: ")
                .Append(AttackWindupDuration.ToString("F2"))
                .AppendLine("s");
            builder.Append("Attack mode: ").AppendLine(attackPattern != null ? attackPattern.Mode.ToString() : "Melee (legacy)");
            if (pathfinder != null)
            {
                builder.Append("A* 状态: ").AppendLine(pathfinder.SearchStatusDescription);
                if (pathfinder.RouteBlocked)
                {
                    PlanarAStarGrid grid = pathfinder.LastSearchGrid;
                    builder.Append("A* 结果: ").Append(CharacterSimplePathfinder.GetSearchResultDescription(pathfinder.LastSearchResult))
                        .Append("  来源: ")
                        .Append(pathfinder.LastSearchUsedBakedGrid ? "完整烘焙网格" : "局部回退网格")
                        .Append("  网格: ")
                        .Append(grid.IsValid ? string.Format("{0}x{1}", grid.Width, grid.Height) : "尚未生成")
                        .Append("  展开: ").AppendLine(pathfinder.LastExpandedNodes.ToString());
                }

                if (pathfinder.HasWaypoint)
                {
                    builder.Append("A* 路径: ").Append(pathfinder.PathPoints.Count).Append(" 点，当前索引 ").AppendLine(pathfinder.CurrentWaypointIndex.ToString());
                }
            }
            builder.Append("Despawn at dawn: ").AppendLine(despawnAtDawn ? "yes" : "no");
        }

        /// <summary>
        /// Also subscribes to the static barricade-destroyed event. Both subscriptions depend on
        /// health being present.
        /// </summary>
        private void Subscribe()
        {
            if (subscribed || health == null)
            {
                return;
            }

            health.Died += HandleReceiverDied;
            CharacterObstacle.BarricadeDestroyed += HandleBarricadeDestroyed;
            subscribed = true;
        }

        private void Unsubscribe()
        {
            if (!subscribed || health == null)
            {
                return;
            }

            health.Died -= HandleReceiverDied;
            CharacterObstacle.BarricadeDestroyed -= HandleBarricadeDestroyed;
            subscribed = false;
        }

        /// <summary>
        /// Fires when any barricade is destroyed, not only one this enemy attacked. It makes the
        /// next Update re-run the base route search and lets aggro select a previously excluded
        /// plant again.
        /// </summary>
        private void HandleBarricadeDestroyed()
        {
            routeToBaseEvaluated = false;
            if (aggro != null)
                aggro.ClearExcludedPlant();
        }

        /// <summary>
        /// Draws the impact range including padding, which is wider than the range used to start an
        /// attack, plus a line to the current target.
        /// </summary>
        private void OnDrawGizmosSelected()
        {
            ResolveReferences();

            if (attack != null)
            {
                Gizmos.color = new Color(1f, 0.15f, 0.15f, 0.65f);
                MovementPlaneUtility.DrawWireCircle(attack.WorldCenter, AttackImpactRange, attack.MovementPlane, 64);
            }

            if (target != null)
            {
                Gizmos.color = new Color(1f, 0.2f, 0.2f, 0.75f);
                Gizmos.DrawLine(transform.position, target.TargetTransform.position);
            }
        }
    }
}
