/*
 * Watches the character's movement input on the world XZ plane, looks ahead for colliders on the
 * fence layers, and plays a scripted hop over one once the input has been held toward it long
 * enough. Update drives detection through TryFindFence and HasHeldVaultInputLongEnough. BeginVault
 * then sizes the jump: a fixed vaultDistance for fences, or a distance worked out from the bounds
 * of a WaterPond's colliders. It switches off collisions against the obstacle and builds one
 * DOTween sequence: takeoff squash, an arc driven by ApplyVaultProgress, landing recovery, then
 * CompleteVault. The temporary state it sets up is undone in CompleteVault, or in OnDisable if the
 * sequence is killed: the motor's movement lock and plane offset, ignored collisions, body scale
 * and hand heights.
 */
using DG.Tweening;
using System.Collections.Generic;
using UnityEngine;
using Fenberio.Core;
using Fenberio.World;

namespace Fenberio.Exploration
{
    /// <summary>
    /// Detects a fence in front of the player and runs a scripted vault.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(CharacterMotor2D))]
    [AddComponentMenu("Fenberio/Character/Character Fence Vault")]
    public sealed class CharacterFenceVault : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private CharacterMotor2D motor;
        /// <summary>
        /// Its world center, radius, height and skinWidth size every cast and overlap below, and it
        /// is the collider whose collisions with fences are switched off during a vault.
        /// </summary>
        [SerializeField] private CharacterController collisionController;
        [SerializeField] private Transform bodyVisual;
        [SerializeField] private CharacterMovementVisualOffset movementVisualOffset;
        /// <summary>
        /// ResolveReferences also appends the children named Visual_RightHand and Visual_LeftHand.
        /// These transforms lag behind the body's height during the arc.
        /// </summary>
        [SerializeField] private List<Transform> handVisuals = new List<Transform>();

        [Header("Fence Detection")]
        [SerializeField] private LayerMask fenceLayers = 1 << 11;
        [SerializeField, Min(0.02f)] private float castRadius = 0.12f;
        /// <summary>
        /// How far ahead the sphere cast in TryFindFence reaches, measured from the controller's
        /// world center.
        /// </summary>
        [SerializeField, Min(0.05f)] private float detectionDistance = 0.5f;
        /// <summary>
        /// Added to Time.time after a vault completes and after a vault is refused in BeginVault,
        /// so a refused target is not retried every frame.
        /// </summary>
        [SerializeField, Min(0)] private float cooldown = 0.15f;
        [SerializeField, Min(0), InspectorName("跳跃持续输入时间"),
         Tooltip("角色抵住可跨越的栅栏或池塘后，需要继续朝该目标输入多久才会起跳。0 表示立即跳跃。")]
        private float requiredVaultInputDuration = 0.2f;
        [Tooltip("最大允许跳跃距离的平方。BeginVault 时算出 activeVaultDistance 后，如果其平方超过此值，拒绝起跳。避免水池过宽或角度太斜导致'大跳'。例如不想跳超过 2 米则填 4，不想跳超过 3 米则填 9。<=0 表示不限制。")]
        [SerializeField] private float maxVaultDistanceSquared = 0f;
        [Min(0f), Tooltip("水池跳跃距离的额外边距。水池跳跃距离 = maxExit + clearance + 此值，clearance 默认是角色半径+skinWidth+0.02。增大此值让角色跳到离对岸更远的位置，避免落点和水池 collider 边缘重叠导致瞬移。默认 0，不影响原有逻辑；栅栏路径不受此字段影响（栅栏用固定 vaultDistance）。")]
        [SerializeField] private float extraLandingMargin = 0f;

        [Header("Vault")]
        [SerializeField, Min(0.05f)] private float vaultHeight = 0.65f;
        /// <summary>
        /// Fixed horizontal length of a fence vault. It is also the lower bound for a pond vault in
        /// ResolveVaultDistance, and the probe distance used by WouldLandOnFence.
        /// </summary>
        [SerializeField, Min(0.05f)] private float vaultDistance = 0.75f;
        /// <summary>
        /// Length of the arc tween only. The takeoff and landing scale transitions and the hand
        /// settle are added to it in the sequence.
        /// </summary>
        [SerializeField, Min(0.05f)] private float vaultDuration = 0.42f;
        [SerializeField] private Ease vaultEase = Ease.Linear;
        [SerializeField, Min(1), Tooltip("水池跳跃落点碰撞时，左右两侧搜索不碰撞替代点的最大尝试次数。每次尝试偏移步长乘以次数，左右对称尝试。只在初始落点检测到碰撞时才尝试，找到不碰撞的点就停止。栅栏不受此字段影响。")]
        private int landingSearchMaxAttempts = 5;
        [SerializeField, Min(0.01f), Tooltip("水池跳跃落点搜索时，每次左右偏移的步长（米）。第 N 次尝试偏移距离 = N * 步长。例如步长 0.1，尝试 5 次，最远偏移 0.5 米。")]
        private float landingSearchStep = 0.1f;
        [SerializeField, Tooltip("Pause planar movement while the takeoff compression is playing.")]
        private bool pauseMovementDuringTakeoffCompression = true;
        [SerializeField, Tooltip("Pause planar movement after touching down until the landing scale transition finishes.")]
        private bool pauseMovementDuringLandingRecovery = true;
        [Header("Visual")]
        [Tooltip("Takeoff scale transition. Smooth is the default and does not use Punch.")]
        [SerializeField] private CharacterVaultScaleTransitionMode takeoffScaleTransition = CharacterVaultScaleTransitionMode.Smooth;
        [Tooltip("Landing scale transition. Punch plays after touching the ground.")]
        [SerializeField] private CharacterVaultScaleTransitionMode landingScaleTransition = CharacterVaultScaleTransitionMode.Punch;
        /// <summary>
        /// Only the magnitudes of x and y matter: ResolveWideAndShort and ResolveNarrowAndTall
        /// impose the signs, so entering (-0.12, 0.12, 0) gives the same squash.
        /// </summary>
        [SerializeField] private Vector3 takeoffScalePunch = new Vector3(0.12f, -0.12f, 0f);
        [SerializeField] private Vector3 landingScalePunch = new Vector3(0.16f, -0.16f, 0f);
        [SerializeField, Min(0.02f)] private float scalePunchDuration = 0.16f;
        [SerializeField, Range(1, 10)] private int scalePunchVibrato = 2;
        [SerializeField, Range(0f, 1f)] private float scalePunchElasticity = 0.35f;
        /// <summary>
        /// Smooth time for Mathf.SmoothDamp in ApplyVaultProgress. Larger values make the hands
        /// trail the body's height further.
        /// </summary>
        [SerializeField, Min(0.01f)] private float handFollowDelay = 0.08f;
        /// <summary>
        /// Duration of the tween that eases the hands from their touch-down offset back to zero.
        /// </summary>
        [SerializeField, Min(0.01f)] private float handSettleDuration = 0.12f;

        [Header("Debug")]
        [SerializeField] private FeatureDebugSettings debug = new FeatureDebugSettings();

        /// <summary>
        /// Every collider that Physics.IgnoreCollision has switched off against collisionController
        /// for the current vault. RestoreFenceCollisions switches each one back on and empties the
        /// list.
        /// </summary>
        private readonly List<Collider> ignoredFenceColliders = new List<Collider>();
        /// <summary>
        /// Parallel to handVisuals by index, filled at vault start. Entries for null hands hold 0
        /// so the indices stay aligned.
        /// </summary>
        private readonly List<float> handBaseLocalY = new List<float>();

        /// <summary>
        /// Holds the running sequence. IsVaulting reads it, CompleteVault sets it to null, and
        /// OnDisable kills it.
        /// </summary>
        private Tween vaultTween;
        /// <summary>
        /// Scale of bodyVisual captured at vault start. The flag below records whether it is valid,
        /// so RestoreBodyScale does nothing when no vault captured a scale.
        /// </summary>
        private Vector3 bodyScaleBeforePunch;
        private bool hasBodyScaleBeforePunch;
        /// <summary>
        /// Planar direction and distance of the current hop. BeginVault may replace both with an
        /// adjusted pond landing before any tween reads them.
        /// </summary>
        private Vector2 vaultDirection;
        private float activeVaultDistance;
        /// <summary>
        /// Last arc progress seen. It turns the tween's absolute 0..1 value into per-callback
        /// displacement steps.
        /// </summary>
        private float previousProgress;
        /// <summary>
        /// SmoothDamp state for the lagging hand height and its velocity. Both are reset to zero at
        /// each vault start.
        /// </summary>
        private float delayedHandHeight;
        private float delayedHandHeightVelocity;
        /// <summary>
        /// Latest offset applied to the hands. BeginLandingRecovery copies it into
        /// landingHandHeightOffset as the start of the settle tween.
        /// </summary>
        private float currentHandHeightOffset;
        private float landingHandHeightOffset;
        /// <summary>
        /// Update ignores input until Time.time reaches this value.
        /// </summary>
        private float nextAllowedTime;
        /// <summary>
        /// Hold-to-vault tracking: the collider and direction being pushed toward, and for how
        /// long. Any break in the input resets all three.
        /// </summary>
        private Collider pendingVaultCollider;
        private Vector2 pendingVaultDirection;
        private float pendingVaultInputDuration;

        /// <summary>True while the scripted vault animation is playing.</summary>
        public bool IsVaulting => vaultTween != null && vaultTween.IsActive();

        /// <summary>
        /// Clamps negative inspector values to zero, which means vault immediately.
        /// </summary>
        public float RequiredVaultInputDuration => Mathf.Max(0f, requiredVaultInputDuration);

        /// <summary>
        /// Returns true when the current planar direction has a reachable fence in front.
        /// </summary>
        public bool CanAutoVault(Vector2 planarDirection)
        {
            // Resolving first lets this query work even when the motor or controller references
            // were left unassigned in the inspector.
            ResolveReferences();
            // Only the world XZ plane is supported. 0.0004 is a magnitude of 0.02 squared, a dead
            // zone that treats tiny input as no direction.
            if (motor == null || motor.MovementPlane != ExplorationMovementPlane.WorldXZ || IsVaulting ||
                planarDirection.sqrMagnitude <= 0.0004f)
            {
                return false;
            }

            // Unlike Update, this ignores the cooldown and the hold duration; it answers only
            // whether a vaultable target is ahead right now.
            return TryFindFence(planarDirection.normalized, out _);
        }

        private void Awake()
        {
            ResolveReferences();
        }

        private void OnValidate()
        {
            // Repeats the inspector Min/Range limits so that values set from script or through old
            // serialized data are also clamped.
            castRadius = Mathf.Max(0.02f, castRadius);
            detectionDistance = Mathf.Max(0.05f, detectionDistance);
            requiredVaultInputDuration = Mathf.Max(0f, requiredVaultInputDuration);
            vaultHeight = Mathf.Max(0.05f, vaultHeight);
            vaultDistance = Mathf.Max(0.05f, vaultDistance);
            vaultDuration = Mathf.Max(0.05f, vaultDuration);
            scalePunchDuration = Mathf.Max(0.02f, scalePunchDuration);
            scalePunchVibrato = Mathf.Clamp(scalePunchVibrato, 1, 10);
            scalePunchElasticity = Mathf.Clamp01(scalePunchElasticity);
            handFollowDelay = Mathf.Max(0.01f, handFollowDelay);
            handSettleDuration = Mathf.Max(0.01f, handSettleDuration);
            ResolveReferences();
        }

        private void Update()
        {
            // During a vault or the cooldown the hold timer is cleared, so the player must push
            // toward the target again for the full duration afterwards.
            if (IsVaulting || Time.time < nextAllowedTime)
            {
                ResetVaultInputHold();
                return;
            }

            if (motor == null || motor.MovementPlane != ExplorationMovementPlane.WorldXZ)
            {
                ResetVaultInputHold();
                return;
            }

            // Raw input from the motor, not velocity, so pushing against a fence still counts even
            // when the character cannot move.
            Vector2 planarDirection = motor.MoveInput;
            if (planarDirection.sqrMagnitude <= 0.0004f)
            {
                ResetVaultInputHold();
                return;
            }

            planarDirection.Normalize();
            if (!TryFindFence(planarDirection, out Collider fence))
            {
                ResetVaultInputHold();
                return;
            }

            // While the hold is still accumulating, return without resetting, so the timer carries
            // over to the next frame.
            if (!HasHeldVaultInputLongEnough(fence, planarDirection, Time.deltaTime))
            {
                return;
            }

            BeginVault(planarDirection, fence);
        }

        /// <summary>
        /// Killing the tween does not run its OnComplete, so CompleteVault's cleanup is repeated
        /// here step by step to leave the motor, colliders, scale and hands as they were.
        /// </summary>
        private void OnDisable()
        {
            vaultTween?.Kill();
            vaultTween = null;
            ReleaseMovementLock();
            RestoreBodyScale();
            if (motor != null)
            {
                motor.SetTransientPlaneOffset(0f, moveImmediately: true);
            }
            RestoreHandHeights();
            RestoreFenceCollisions();
            ResetVaultInputHold();
        }

        /// <summary>
        /// Adds deltaTime only while the same collider stays targeted and the direction stays
        /// within a dot of 0.85 (about 32 degrees) of the first direction. Example: at 0.2 s
        /// required and 60 fps (deltaTime about 0.0167), about 12 frames of steady input are
        /// needed; a different collider or a wider turn restarts the count from zero.
        /// </summary>
        private bool HasHeldVaultInputLongEnough(Collider candidate, Vector2 direction, float deltaTime)
        {
            if (candidate == null || direction.sqrMagnitude <= 0.0004f)
            {
                ResetVaultInputHold();
                return false;
            }

            // A zero requirement returns true on the first frame a target is found.
            if (RequiredVaultInputDuration <= 0f)
            {
                ResetVaultInputHold();
                return true;
            }

            direction.Normalize();
            bool sameTarget = pendingVaultCollider == candidate &&
                              Vector2.Dot(pendingVaultDirection, direction) >= 0.85f;
            if (!sameTarget)
            {
                pendingVaultCollider = candidate;
                pendingVaultDirection = direction;
                pendingVaultInputDuration = 0f;
            }

            pendingVaultInputDuration += Mathf.Max(0f, deltaTime);
            if (pendingVaultInputDuration < RequiredVaultInputDuration)
            {
                return false;
            }

            ResetVaultInputHold();
            return true;
        }

        private void ResetVaultInputHold()
        {
            pendingVaultCollider = null;
            pendingVaultDirection = Vector2.zero;
            pendingVaultInputDuration = 0f;
        }

        /// <summary>
        /// Sphere radius is the smaller of castRadius and 95% of the controller radius, never below
        /// 0.02. Example: controller radius 0.5 gives 0.475, so castRadius 0.12 wins. Triggers are
        /// included through QueryTriggerInteraction.Collide, so trigger-only pond zones on the
        /// fence layers are found too.
        /// </summary>
        private bool TryFindFence(Vector2 planarDirection, out Collider fence)
        {
            fence = null;
            if (collisionController == null || fenceLayers.value == 0)
            {
                return false;
            }

            Vector3 worldDirection = motor.MovementDirectionToWorld(planarDirection).normalized;
            Vector3 center = transform.TransformPoint(collisionController.center);
            float radius = Mathf.Min(castRadius, Mathf.Max(0.02f, collisionController.radius * 0.95f));
            if (Physics.SphereCast(center, radius, worldDirection, out RaycastHit hit, detectionDistance,
                fenceLayers, QueryTriggerInteraction.Collide))
            {
                // A fence approached along its length is refused only if the fixed-distance
                // landing would still be inside a fence collider. Otherwise the pond and fence
                // checks in CanVaultCollider decide.
                if (IsApproachingFenceShortSide(hit.collider, worldDirection) && WouldLandOnFence(planarDirection))
                {
                    return false;
                }

                if (!CanVaultCollider(hit.collider, planarDirection))
                {
                    return false;
                }

                fence = hit.collider;
                return true;
            }

            // A SphereCast does not report colliders the sphere already overlaps at its start, so
            // when the character is already pressed against a fence, this overlap one radius ahead
            // picks it up instead.
            Collider[] overlaps = Physics.OverlapSphere(center + worldDirection * radius, radius,
                fenceLayers, QueryTriggerInteraction.Collide);
            if (overlaps.Length == 0)
            {
                return false;
            }

            // Among the overlaps, the collider whose closest point lies nearest the controller
            // center is chosen.
            float closestSqrDistance = float.PositiveInfinity;
            for (int i = 0; i < overlaps.Length; i++)
            {
                Collider candidate = overlaps[i];
                if (candidate == null)
                {
                    continue;
                }

                float sqrDistance = (candidate.ClosestPoint(center) - center).sqrMagnitude;
                if (sqrDistance >= closestSqrDistance)
                {
                    continue;
                }

                closestSqrDistance = sqrDistance;
                fence = candidate;
            }

            if (fence == null)
            {
                return false;
            }

            if (IsApproachingFenceShortSide(fence, worldDirection) && WouldLandOnFence(planarDirection))
            {
                return false;
            }

            return CanVaultCollider(fence, planarDirection);
        }

        /// <summary>
        /// The order here matters: direction and distance must be final before
        /// IgnoreFenceCollisions, because it sweeps the path using vaultDirection and
        /// activeVaultDistance.
        /// </summary>
        private void BeginVault(Vector2 direction, Collider fence)
        {
            vaultDirection = direction;
            activeVaultDistance = ResolveVaultDistance(direction, fence);
            // Example: with a limit of 4 (2 m), a resolved pond distance of 2.1 gives 4.41 and the
            // vault is refused; fence vaults use vaultDistance and are refused only if that value
            // itself exceeds the limit.
            if (maxVaultDistanceSquared > 0f && activeVaultDistance * activeVaultDistance > maxVaultDistanceSquared)
            {
                debug.Log(this, "CharacterFenceVault",
                    $"Skip vault: distance {activeVaultDistance:F2} exceeds max squared {maxVaultDistanceSquared:F2}.");
                nextAllowedTime = Time.time + cooldown;
                return;
            }

            // ---------- 落点合法性检查 ----------
            // 水池跳跃：前面算的 vaultDirection 和 activeVaultDistance 可能导致落点正好在栅栏/水池
            // collider 上（水池的 Zone 就是正方体的一个面，这种方向容易撞上）。
            // 扩大距离也不行，因为更直的方向仍然会从栅栏侧面进入。
            // 解决：角度不会变化，只能左右偏移——检查落点是否在栅栏 collider 范围内，
            // 如果碰撞了，左右两侧尝试偏移找替代点，一旦找到就立即起跳。
            if ((fence != null ? fence.GetComponentInParent<WaterPond>() : null) != null && WouldLandOverlapFence(direction))
            {
                // If no probe clears the colliders, the vault is refused and the cooldown starts.
                // Otherwise the hop is redirected to the probe point, which keeps
                // IgnoreFenceCollisions and the arc consistent with the new target.
                if (!TryFindSafeLanding(direction, out Vector2 safeDir, out float safeDist))
                {
                    debug.Log(this, "CharacterFenceVault",
                        "Skip vault: landing overlaps fence and no safe alternative found.");
                    nextAllowedTime = Time.time + cooldown;
                    return;
                }

                debug.Log(this, "CharacterFenceVault",
                    $"Vault landing adjusted to safe position (dir={safeDir}, dist={safeDist:F2}).");
                vaultDirection = safeDir;
                activeVaultDistance = safeDist;
            }

            // Per-vault state is reset before anything is tweened, so values left over from an
            // earlier vault cannot leak into this one.
            previousProgress = 0f;
            delayedHandHeight = 0f;
            delayedHandHeightVelocity = 0f;
            currentHandHeightOffset = 0f;
            landingHandHeightOffset = 0f;
            // Base hand heights are captured before any offset is applied, so RestoreHandHeights
            // returns the hands to where they were at takeoff.
            CacheHandHeights();
            IgnoreFenceCollisions(fence);
            // Pond vaults take the movement lock even when the takeoff pause is disabled.
            // BeginLandingRecovery or the landing scale tween releases it.
            if (IsWaterPondVault(fence))
            {
                AcquireMovementLock();
            }
            if (bodyVisual != null)
            {
                bodyScaleBeforePunch = bodyVisual.localScale;
                hasBodyScaleBeforePunch = true;
            }

            if (pauseMovementDuringTakeoffCompression && bodyVisual != null)
            {
                AcquireMovementLock();
            }

            // SetTarget(this) ties the sequence to this component as its DOTween target. The steps
            // run in this order: takeoff scale, arc, landing callback, landing scale joined with
            // hand settle, then CompleteVault.
            Sequence sequence = DOTween.Sequence().SetTarget(this);
            if (bodyVisual != null)
            {
                sequence.Append(CreateTakeoffScaleTransition());
            }

            sequence.Append(DOVirtual.Float(0f, 1f, vaultDuration, ApplyVaultProgress).SetEase(vaultEase));
            sequence.AppendCallback(BeginLandingRecovery);
            Tween landingScaleSequence = bodyVisual != null
                ? CreateLandingScaleTransition()
                : null;
            if (landingScaleSequence != null)
            {
                // The lock is released as soon as the landing squash ends, which can be before the
                // joined hand settle and CompleteVault finish.
                landingScaleSequence.OnComplete(ReleaseMovementLock);
            }

            // The lambda reads landingHandHeightOffset when it runs, so it picks up the value
            // captured in BeginLandingRecovery, not the zero set at vault start.
            Tween handRecovery = DOVirtual.Float(0f, 1f, handSettleDuration, progress =>
            {
                ApplyHandHeightOffset(Mathf.Lerp(landingHandHeightOffset, 0f, progress));
            }).SetEase(Ease.OutQuad);
            if (landingScaleSequence != null)
            {
                sequence.Append(landingScaleSequence);
                // Join runs the hand settle alongside the landing scale rather than after it.
                sequence.Join(handRecovery);
            }
            else
            {
                sequence.Append(handRecovery);
            }

            sequence.OnComplete(CompleteVault);
            vaultTween = sequence;
            debug.Log(this, "CharacterFenceVault", $"Vault started over {fence.name}.");
        }

        /// <summary>
        /// Height follows a sine arch: progress 0 and 1 give 0, and 0.5 gives the full vaultHeight
        /// (0.65 by default). Displacement is applied in steps: with distance 0.75, going from
        /// progress 0.2 to 0.3 moves 0.075, and the steps add up to activeVaultDistance. Negative
        /// deltas from easing are dropped, so the character never moves back along the path.
        /// </summary>
        private void ApplyVaultProgress(float progress)
        {
            float height = Mathf.Sin(progress * Mathf.PI) * vaultHeight;
            motor.SetTransientPlaneOffset(height, moveImmediately: true);

            float progressDelta = Mathf.Max(0f, progress - previousProgress);
            previousProgress = progress;
            if (progressDelta > 0f)
            {
                motor.ApplyPlanarDisplacement(vaultDirection * (activeVaultDistance * progressDelta));
            }

            // The hands chase the body height with a lag. Their offset (delayed minus actual) is
            // negative while rising and becomes positive once the body starts to fall.
            delayedHandHeight = Mathf.SmoothDamp(delayedHandHeight, height, ref delayedHandHeightVelocity,
                handFollowDelay, Mathf.Infinity, Time.deltaTime);
            ApplyHandHeightOffset(delayedHandHeight - height);
            ApplyAirborneScale(progress);
        }

        /// <summary>
        /// Touch-down: the height offset is cleared and fence collisions are switched back on here,
        /// not at sequence end, so the landing recovery already collides normally.
        /// </summary>
        private void BeginLandingRecovery()
        {
            motor.SetTransientPlaneOffset(0f, moveImmediately: true);
            RestoreFenceCollisions();
            landingHandHeightOffset = currentHandHeightOffset;

            // Without a bodyVisual there is no landing scale tween to release the lock later, so
            // the lock is released here, including the one taken for a pond vault.
            if (pauseMovementDuringLandingRecovery && bodyVisual != null)
            {
                AcquireMovementLock();
            }
            else
            {
                ReleaseMovementLock();
            }
        }

        /// <summary>
        /// Punch squashes and springs back to the original scale. Smooth tweens to the squashed
        /// scale and stays there, which ApplyAirborneScale then uses as its starting point.
        /// </summary>
        private Tween CreateTakeoffScaleTransition()
        {
            Vector3 wideAndShort = ResolveWideAndShort(takeoffScalePunch);
            if (takeoffScaleTransition == CharacterVaultScaleTransitionMode.Punch)
            {
                return bodyVisual.DOPunchScale(wideAndShort, scalePunchDuration, scalePunchVibrato, scalePunchElasticity);
            }

            // Example: base (1,1,1) with punch (0.12,-0.12,0) gives (1.12,0.88,1).
            return bodyVisual.DOScale(OffsetScale(bodyScaleBeforePunch, wideAndShort), scalePunchDuration)
                .SetEase(Ease.OutQuad);
        }

        /// <summary>
        /// In Smooth mode the body goes from the squashed landing scale back to the scale captured
        /// at takeoff, continuing from where ApplyAirborneScale finished.
        /// </summary>
        private Tween CreateLandingScaleTransition()
        {
            Vector3 wideAndShort = ResolveWideAndShort(landingScalePunch);
            if (landingScaleTransition == CharacterVaultScaleTransitionMode.Punch)
            {
                return bodyVisual.DOPunchScale(wideAndShort, scalePunchDuration, scalePunchVibrato, scalePunchElasticity);
            }

            Vector3 landingScale = OffsetScale(bodyScaleBeforePunch, wideAndShort);
            return DOVirtual.Float(0f, 1f, scalePunchDuration, progress =>
            {
                bodyVisual.localScale = Vector3.Lerp(landingScale, bodyScaleBeforePunch, progress);
            }).SetEase(Ease.OutQuad);
        }

        /// <summary>
        /// Normal end of the sequence. It undoes all temporary changes and starts the cooldown that
        /// Update checks.
        /// </summary>
        private void CompleteVault()
        {
            vaultTween = null;
            ReleaseMovementLock();
            motor.SetTransientPlaneOffset(0f, moveImmediately: true);
            RestoreFenceCollisions();
            RestoreBodyScale();
            RestoreHandHeights();
            nextAllowedTime = Time.time + cooldown;
            debug.Log(this, "CharacterFenceVault", "Vault completed.");
        }

        /// <summary>
        /// The lock is keyed by this component, so releasing it affects only the lock this
        /// component took.
        /// </summary>
        private void AcquireMovementLock()
        {
            motor?.SetMovementLock(this, true);
        }

        private void ReleaseMovementLock()
        {
            motor?.SetMovementLock(this, false);
        }

        /// <summary>
        /// During the first half of the arc the body eases from the takeoff pose to a narrow, tall
        /// stretch; during the second half it eases from the stretch to the landing pose. Example:
        /// base 1 with takeoff punch 0.12 stretches to (0.88,1.12,1); at progress 0.25,
        /// SmoothStep(0,1,0.5) = 0.5, halfway between the two.
        /// </summary>
        private void ApplyAirborneScale(float progress)
        {
            if (bodyVisual == null || !hasBodyScaleBeforePunch)
            {
                return;
            }

            Vector3 takeoffWide = OffsetScale(bodyScaleBeforePunch, ResolveWideAndShort(takeoffScalePunch));
            Vector3 airborneTall = OffsetScale(bodyScaleBeforePunch, ResolveNarrowAndTall(takeoffScalePunch));
            Vector3 landingWide = OffsetScale(bodyScaleBeforePunch, ResolveWideAndShort(landingScalePunch));
            // A Punch transition has already sprung back to the base scale, so in that mode the
            // arc starts from, or ends on, the unmodified scale.
            Vector3 takeoffEnd = takeoffScaleTransition == CharacterVaultScaleTransitionMode.Smooth
                ? takeoffWide
                : bodyScaleBeforePunch;
            Vector3 landingStart = landingScaleTransition == CharacterVaultScaleTransitionMode.Smooth
                ? landingWide
                : bodyScaleBeforePunch;

            if (progress <= 0.5f)
            {
                float t = Mathf.SmoothStep(0f, 1f, progress * 2f);
                bodyVisual.localScale = Vector3.Lerp(takeoffEnd, airborneTall, t);
            }
            else
            {
                float t = Mathf.SmoothStep(0f, 1f, (progress - 0.5f) * 2f);
                bodyVisual.localScale = Vector3.Lerp(airborneTall, landingStart, t);
            }
        }

        /// <summary>
        /// Forces x positive and y negative, giving a wide, short squash whatever signs were
        /// entered.
        /// </summary>
        private static Vector3 ResolveWideAndShort(Vector3 configured)
        {
            return new Vector3(Mathf.Abs(configured.x), -Mathf.Abs(configured.y), configured.z);
        }

        /// <summary>
        /// The opposite of ResolveWideAndShort, giving a narrow, tall stretch.
        /// </summary>
        private static Vector3 ResolveNarrowAndTall(Vector3 configured)
        {
            return new Vector3(-Mathf.Abs(configured.x), Mathf.Abs(configured.y), configured.z);
        }

        /// <summary>
        /// Each axis is kept at or above 0.01, so a large punch cannot produce a zero or negative
        /// scale.
        /// </summary>
        private static Vector3 OffsetScale(Vector3 baseScale, Vector3 offset)
        {
            return new Vector3(
                Mathf.Max(0.01f, baseScale.x + offset.x),
                Mathf.Max(0.01f, baseScale.y + offset.y),
                Mathf.Max(0.01f, baseScale.z + offset.z));
        }

        /// <summary>
        /// Clearing the flag makes a second call a no-op, so CompleteVault and OnDisable can both
        /// call it.
        /// </summary>
        private void RestoreBodyScale()
        {
            if (!hasBodyScaleBeforePunch || bodyVisual == null)
            {
                return;
            }

            bodyVisual.localScale = bodyScaleBeforePunch;
            hasBodyScaleBeforePunch = false;
        }

        private void CacheHandHeights()
        {
            handBaseLocalY.Clear();
            for (int i = 0; i < handVisuals.Count; i++)
            {
                handBaseLocalY.Add(handVisuals[i] != null ? handVisuals[i].localPosition.y : 0f);
            }
        }

        /// <summary>
        /// Hands that movementVisualOffset accepts get a transient world Y offset; other hands have
        /// their local Y set from the cached base. The loop stops at the shorter list because
        /// ResolveReferences can add hands after the heights were cached.
        /// </summary>
        private void ApplyHandHeightOffset(float offset)
        {
            currentHandHeightOffset = offset;
            for (int i = 0; i < handVisuals.Count && i < handBaseLocalY.Count; i++)
            {
                Transform hand = handVisuals[i];
                if (hand == null)
                {
                    continue;
                }

                if (movementVisualOffset != null &&
                    movementVisualOffset.TrySetTargetTransientWorldYOffset(hand, offset))
                {
                    continue;
                }

                Vector3 position = hand.localPosition;
                position.y = handBaseLocalY[i] + offset;
                hand.localPosition = position;
            }
        }

        /// <summary>
        /// Mirrors ApplyHandHeightOffset with a zero offset.
        /// </summary>
        private void RestoreHandHeights()
        {
            currentHandHeightOffset = 0f;
            for (int i = 0; i < handVisuals.Count && i < handBaseLocalY.Count; i++)
            {
                Transform hand = handVisuals[i];
                if (hand == null)
                {
                    continue;
                }

                if (movementVisualOffset != null &&
                    movementVisualOffset.TrySetTargetTransientWorldYOffset(hand, 0f))
                {
                    continue;
                }

                Vector3 position = hand.localPosition;
                position.y = handBaseLocalY[i];
                hand.localPosition = position;
            }
        }

        /// <summary>
        /// The collisions to switch off are found from one root: the WaterPond if there is one,
        /// else the CharacterObstacle, else the hierarchy root. Every fence-layer collider under
        /// that root, including inactive ones, is ignored.
        /// </summary>
        private void IgnoreFenceCollisions(Collider hitCollider)
        {
            // Clears any earlier set first, so the list only ever holds colliders ignored for this
            // vault.
            RestoreFenceCollisions();
            if (collisionController == null || hitCollider == null)
            {
                return;
            }

            WaterPond pond = hitCollider.GetComponentInParent<WaterPond>();
            CharacterObstacle obstacle = hitCollider.GetComponentInParent<CharacterObstacle>();
            Transform root = pond != null
                ? pond.transform
                : obstacle != null ? obstacle.transform : hitCollider.transform.root;
            Collider[] candidates = root.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < candidates.Length; i++)
            {
                Collider candidate = candidates[i];
                if (candidate == null || !IsFenceLayer(candidate.gameObject.layer))
                {
                    continue;
                }

                Physics.IgnoreCollision(collisionController, candidate, true);
                ignoredFenceColliders.Add(candidate);
            }

            // Fence-layer colliders from other objects along the hop are also ignored: those
            // overlapping the start capsule, those overlapping the landing capsule, and the first
            // hit of each short sphere cast along the path.
            if (motor != null && activeVaultDistance > 0f)
            {
                Vector3 fromCenter = transform.TransformPoint(collisionController.center);
                Vector2 planarDir = vaultDirection.normalized;
                Vector3 worldDir = motor.MovementDirectionToWorld(planarDir).normalized;
                Vector3 toCenter = fromCenter + worldDir * activeVaultDistance;
                // Slightly thinner than the controller and capped at 0.3, so the sweep does not
                // pick up colliders the character only brushes.
                float capsuleRadius = Mathf.Min(collisionController.radius * 0.95f, 0.3f);

                // 起点胶囊检测
                Vector3 capsuleTop = fromCenter + Vector3.up * (collisionController.height * 0.5f - capsuleRadius);
                Vector3 capsuleBot = fromCenter - Vector3.up * (collisionController.height * 0.5f - capsuleRadius);
                Collider[] fromHits = Physics.OverlapCapsule(capsuleTop, capsuleBot, capsuleRadius,
                    fenceLayers, QueryTriggerInteraction.Collide);
                AddPathColliders(fromHits);

                // 终点胶囊检测
                Vector3 toTop = toCenter + Vector3.up * (collisionController.height * 0.5f - capsuleRadius);
                Vector3 toBot = toCenter - Vector3.up * (collisionController.height * 0.5f - capsuleRadius);
                Collider[] toHits = Physics.OverlapCapsule(toTop, toBot, capsuleRadius,
                    fenceLayers, QueryTriggerInteraction.Collide);
                AddPathColliders(toHits);

                // 中间路径射线检测（逐步检测水池 collider 是否在路径上）
                Vector3 segStart = fromCenter;
                float remaining = activeVaultDistance;
                // Each SphereCast reports only its first hit, so the path is split into pieces to
                // catch several colliders. Example: distance 1.2 with radius 0.3 gives four casts
                // of 0.3 each.
                float segLen = Mathf.Max(0.1f, capsuleRadius);
                while (remaining > 0f)
                {
                    float len = Mathf.Min(segLen, remaining);
                    if (Physics.SphereCast(segStart, capsuleRadius, worldDir, out RaycastHit pathHit, len,
                        fenceLayers, QueryTriggerInteraction.Collide))
                    {
                        AddPathColliders(new[] { pathHit.collider });
                    }
                    segStart += worldDir * len;
                    remaining -= len;
                }
            }
        }

        /// <summary>
        /// Skips colliders already in the list, so Physics.IgnoreCollision is called only once per
        /// collider.
        /// </summary>
        private void AddPathColliders(Collider[] hits)
        {
            if (hits == null)
            {
                return;
            }

            for (int i = 0; i < hits.Length; i++)
            {
                Collider c = hits[i];
                if (c == null || !IsFenceLayer(c.gameObject.layer))
                {
                    continue;
                }
                if (!ignoredFenceColliders.Contains(c))
                {
                    Physics.IgnoreCollision(collisionController, c, true);
                    ignoredFenceColliders.Add(c);
                }
            }
        }

        /// <summary>
        /// Destroyed colliders compare equal to null and are skipped. The list is cleared even when
        /// the controller is missing.
        /// </summary>
        private void RestoreFenceCollisions()
        {
            if (collisionController != null)
            {
                for (int i = 0; i < ignoredFenceColliders.Count; i++)
                {
                    Collider fence = ignoredFenceColliders[i];
                    if (fence != null)
                    {
                        Physics.IgnoreCollision(collisionController, fence, false);
                    }
                }
            }

            ignoredFenceColliders.Clear();
        }

        /// <summary>
        /// Bit test against the mask. Example: layer 11 is 1 &lt;&lt; 11 = 2048, which the default
        /// mask contains.
        /// </summary>
        private bool IsFenceLayer(int layer)
        {
            return (fenceLayers.value & (1 << layer)) != 0;
        }

        /// <summary>
        /// Any fence-layer collider outside a WaterPond is vaultable. For a pond, the pond decides
        /// from the collider and direction through CanBeVaultedFrom.
        /// </summary>
        private bool CanVaultCollider(Collider candidate, Vector2 planarDirection)
        {
            if (candidate == null || !IsFenceLayer(candidate.gameObject.layer))
            {
                return false;
            }

            WaterPond pond = candidate.GetComponentInParent<WaterPond>();
            return pond == null || pond.CanBeVaultedFrom(candidate, planarDirection);
        }

        /// <summary>
        /// Takes the long axis of the fence from its world bounds, the larger of the x extent and
        /// the plane's other extent. It returns true when the movement direction is within 30
        /// degrees of that axis (|dot| &gt; 0.866 = cos 30°), that is, when walking toward the
        /// fence's end. Ponds always return false.
        /// </summary>
        private bool IsApproachingFenceShortSide(Collider fence, Vector3 worldDirection)
        {
            if (fence == null || motor == null || fence.GetComponentInParent<WaterPond>() != null)
            {
                return false;
            }

            Bounds bounds = fence.bounds;
            Vector2 localLongAxis;
            if (motor.MovementPlane == ExplorationMovementPlane.WorldXZ)
            {
                localLongAxis = bounds.extents.x >= bounds.extents.z
                    ? Vector2.right
                    : Vector2.up;
            }
            else
            {
                localLongAxis = bounds.extents.x >= bounds.extents.y
                    ? Vector2.right
                    : Vector2.up;
            }

            Vector3 worldPlaneNormal = motor.MovementDirectionToWorld(localLongAxis).normalized;
            return Mathf.Abs(Vector3.Dot(worldPlaneNormal, worldDirection)) > 0.866f;
        }

        /// <summary>
        /// Returns true when vaulting in planarDirection would land the player inside the fence collider.
        /// Uses capsule approximation (not AABB) to match CharacterController's actual collision shape,
        /// so horizontal diagonal falls are not incorrectly blocked.
        /// </summary>
        private bool WouldLandOverlapFence(Vector2 planarDirection)
        {
            // Depends on activeVaultDistance, so it is meaningful only after ResolveVaultDistance
            // has run in BeginVault.
            if (collisionController == null || motor == null || activeVaultDistance <= 0f)
            {
                return false;
            }

            Vector2 dir = planarDirection.normalized;
            if (dir.sqrMagnitude <= 0.0001f)
            {
                return false;
            }

            Vector2 landingPosition = motor.PlanarPosition + dir * activeVaultDistance;
            return IsPlanarPositionOverlappingFence(landingPosition);
        }

        /// <summary>
        /// Returns true if the player at the given planar position (world Y = EffectivePlaneCoordinate)
        /// overlaps any fence collider using the CharacterController capsule.
        /// </summary>
        private bool IsPlanarPositionOverlappingFence(Vector2 planarPosition)
        {
            // Uses the full controller radius, and any fence-layer collider counts, including the
            // pond's own colliders and triggers.
            if (collisionController == null || motor == null)
            {
                return false;
            }

            Vector3 worldPosition = motor.MovementPlaneToWorld(planarPosition, motor.EffectivePlaneCoordinate);
            float radius = collisionController.radius;
            float height = collisionController.height;
            Vector3 center = worldPosition + collisionController.center;
            Vector3 capsuleTop = center + Vector3.up * (height * 0.5f - radius);
            Vector3 capsuleBottom = center - Vector3.up * (height * 0.5f - radius);
            Collider[] hits = Physics.OverlapCapsule(capsuleTop, capsuleBottom, radius,
                fenceLayers, QueryTriggerInteraction.Collide);
            return hits != null && hits.Length > 0;
        }

        /// <summary>
        /// Returns true when vaulting in the given planar direction with the configured distance
        /// would land the player on a fence collider.
        /// Used for non-pond fence vaults: if landing is on the fence, treat as "no reachable target"
        /// so CanAutoVault returns false and the airborne second-vault can activate a pond vault instead.
        /// </summary>
        private bool WouldLandOnFence(Vector2 planarDirection)
        {
            // A missing motor or zero direction counts as landing on the fence, which makes
            // TryFindFence reject the target when it is approached along its length.
            if (motor == null)
            {
                return true;
            }

            Vector2 dir = planarDirection.normalized;
            if (dir.sqrMagnitude <= 0.0001f)
            {
                return true;
            }

            Vector2 landingPosition = motor.PlanarPosition + dir * vaultDistance;
            return IsPlanarPositionOverlappingFence(landingPosition);
        }

        /// <summary>
        /// Uses the CharacterController capsule approximation.
        /// Tries progressively larger left/right offsets perpendicular to the vault direction.
        /// For corner pond vaults the player and the adjusted direction both slide away from the
        /// corner; finding the first non-overlapping position is sufficient.
        /// </summary>
        private bool TryFindSafeLanding(Vector2 originalDir, out Vector2 safeDir, out float safeDist)
        {
            // Example: step 0.1 with 5 attempts probes offsets 0.1, 0.1, 0.2, 0.2 … 0.5, first
            // along +lateral and then along -lateral, at most ten probes. The first clear probe
            // wins, so the hop is redirected as little as possible.
            safeDir = originalDir;
            safeDist = activeVaultDistance;
            if (collisionController == null || motor == null || activeVaultDistance <= 0f)
            {
                return false;
            }

            Vector2 dir = originalDir.normalized;
            if (dir.sqrMagnitude <= 0.0001f)
            {
                return false;
            }

            Vector2 originalLanding = motor.PlanarPosition + dir * activeVaultDistance;
            // The vault direction rotated 90 degrees counterclockwise in the plane.
            Vector2 lateral = new Vector2(-dir.y, dir.x);

            // Offsets grow with each attempt: attempt 1 = step, attempt 2 = 2*step, …, attempt N = N*step.
            // At each radius, check right then left.
            for (int attempt = 1; attempt <= landingSearchMaxAttempts; attempt++)
            {
                float offset = attempt * landingSearchStep;
                Vector2 rightPos = originalLanding + lateral * offset;
                if (!IsPlanarPositionOverlappingFence(rightPos))
                {
                    return TryCommitSafeLanding(rightPos, out safeDir, out safeDist);
                }
                Vector2 leftPos = originalLanding - lateral * offset;
                if (!IsPlanarPositionOverlappingFence(leftPos))
                {
                    return TryCommitSafeLanding(leftPos, out safeDir, out safeDist);
                }
            }

            return false;
        }

        /// <summary>
        /// 把候选落点转为有效的方向+距离输出。
        /// </summary>
        private bool TryCommitSafeLanding(Vector2 candidatePlanar, out Vector2 safeDir, out float safeDist)
        {
            // Measures from the character's current position, so the result both turns the hop and
            // lengthens it. Example: distance 2 with a 0.3 offset gives a distance of √4.09 ≈
            // 2.02.
            safeDir = Vector2.zero;
            safeDist = 0f;

            if (motor == null)
            {
                return false;
            }

            Vector2 currentPos = motor.PlanarPosition;
            Vector2 toTarget = candidatePlanar - currentPos;
            float dist = toTarget.magnitude;
            // Reject a candidate that is effectively the current position, which would give no
            // usable direction.
            if (dist <= 0.001f)
            {
                return false;
            }

            safeDir = toTarget / dist;
            safeDist = dist;
            return true;
        }

        private static bool IsWaterPondVault(Collider candidate)
        {
            return candidate != null && candidate.GetComponentInParent<WaterPond>() != null;
        }

        /// <summary>
        /// Casts a 2D ray from the controller center through every enabled fence-layer collider of
        /// the pond and keeps the farthest exit distance. The result is that exit plus clearance,
        /// and never less than vaultDistance. Example: exit 1.5, radius 0.5, skinWidth 0.08, margin
        /// 0 gives 1.5 + 0.6 = 2.1. Fences, or rays that hit nothing, return vaultDistance.
        /// </summary>
        private float ResolveVaultDistance(Vector2 planarDirection, Collider candidate)
        {
            float resolvedDistance = vaultDistance;
            WaterPond pond = candidate != null ? candidate.GetComponentInParent<WaterPond>() : null;
            if (pond == null || collisionController == null || motor == null)
            {
                return resolvedDistance;
            }

            Vector2 direction = planarDirection.normalized;
            if (direction.sqrMagnitude <= 0.0001f)
            {
                return resolvedDistance;
            }

            Vector3 currentCenter = transform.TransformPoint(collisionController.center);
            bool isXZ = motor.MovementPlane == ExplorationMovementPlane.WorldXZ;
            Vector2 origin = isXZ ? new Vector2(currentCenter.x, currentCenter.z) : new Vector2(currentCenter.x, currentCenter.y);
            Collider[] pondColliders = pond.GetComponentsInChildren<Collider>(true);
            float maxExitDistance = 0f;
            for (int i = 0; i < pondColliders.Length; i++)
            {
                Collider pondCollider = pondColliders[i];
                if (pondCollider == null || !pondCollider.enabled || !IsFenceLayer(pondCollider.gameObject.layer))
                {
                    continue;
                }

                Bounds bounds = pondCollider.bounds;
                Vector2 boundsMin = isXZ
                    ? new Vector2(bounds.min.x, bounds.min.z)
                    : new Vector2(bounds.min.x, bounds.min.y);
                Vector2 boundsMax = isXZ
                    ? new Vector2(bounds.max.x, bounds.max.z)
                    : new Vector2(bounds.max.x, bounds.max.y);
                if (RayAABB2DExit(origin, direction, boundsMin, boundsMax, out float tExit) && tExit > maxExitDistance)
                {
                    maxExitDistance = tExit;
                }
            }

            if (maxExitDistance <= 0f)
            {
                return resolvedDistance;
            }

            float clearance = collisionController.radius + collisionController.skinWidth + 0.02f + extraLandingMargin;
            return Mathf.Max(resolvedDistance, maxExitDistance + clearance);
        }

        /// <summary>
        /// Slab test for a 2D box. tLow starts at 0, so only the part of the line in front of the
        /// origin counts. Example: origin (0,0), direction (1,0), box x 1..3 and y -1..1 gives an x
        /// span of 1..3; the y axis is parallel and inside, so the exit is 3. From inside the box
        /// the exit is the distance to the far side.
        /// </summary>
        private static bool RayAABB2DExit(Vector2 origin, Vector2 dir, Vector2 bMin, Vector2 bMax, out float tExit)
        {
            tExit = 0f;
            float tLow = 0f;
            float tHigh = float.MaxValue;

            // A direction component this small is treated as parallel: the origin must then lie
            // within that slab or there is no hit.
            if (Mathf.Abs(dir.x) < 1e-8f)
            {
                if (origin.x < bMin.x || origin.x > bMax.x)
                {
                    return false;
                }
            }
            else
            {
                float invDx = 1f / dir.x;
                float t1 = (bMin.x - origin.x) * invDx;
                float t2 = (bMax.x - origin.x) * invDx;
                if (t1 > t2)
                {
                    float tmp = t1; t1 = t2; t2 = tmp;
                }
                if (t1 > tLow)
                {
                    tLow = t1;
                }
                if (t2 < tHigh)
                {
                    tHigh = t2;
                }
            }

            if (Mathf.Abs(dir.y) < 1e-8f)
            {
                if (origin.y < bMin.y || origin.y > bMax.y)
                {
                    return false;
                }
            }
            else
            {
                float invDy = 1f / dir.y;
                float t1 = (bMin.y - origin.y) * invDy;
                float t2 = (bMax.y - origin.y) * invDy;
                if (t1 > t2)
                {
                    float tmp = t1; t1 = t2; t2 = tmp;
                }
                if (t1 > tLow)
                {
                    tLow = t1;
                }
                if (t2 < tHigh)
                {
                    tHigh = t2;
                }
            }

            // Slabs that do not overlap mean a miss. A box entirely behind the origin leaves tHigh
            // at or below zero and also returns false.
            if (tLow > tHigh)
            {
                return false;
            }
            tExit = tHigh;
            return tHigh > 0f;
        }

        /// <summary>
        /// Fills only the references that are null. Hand children are added by name without
        /// duplicates, so this can be called repeatedly from Awake, OnValidate, CanAutoVault and
        /// the gizmo.
        /// </summary>
        private void ResolveReferences()
        {
            if (motor == null)
            {
                motor = GetComponent<CharacterMotor2D>();
            }

            if (collisionController == null)
            {
                collisionController = GetComponent<CharacterController>();
            }

            if (bodyVisual == null)
            {
                Transform visual = transform.Find("Visual_Body");
                if (visual != null)
                {
                    bodyVisual = visual;
                }
            }

            if (movementVisualOffset == null)
            {
                movementVisualOffset = GetComponent<CharacterMovementVisualOffset>();
            }

            if (handVisuals == null)
            {
                handVisuals = new List<Transform>();
            }

            AddHandIfMissing("Visual_RightHand");
            AddHandIfMissing("Visual_LeftHand");
        }

        private void AddHandIfMissing(string childName)
        {
            Transform hand = transform.Find(childName);
            if (hand != null && !handVisuals.Contains(hand))
            {
                handVisuals.Add(hand);
            }
        }

        /// <summary>
        /// Draws the detection sphere and its reach, in green during a vault and amber otherwise.
        /// The direction comes from velocity, or from facing when the character is nearly still.
        /// The drawn radius is castRadius itself, while TryFindFence may cast a smaller sphere
        /// limited by the controller radius.
        /// </summary>
        private void OnDrawGizmosSelected()
        {
            if (debug != null && !debug.ShouldDraw(true))
            {
                return;
            }

            ResolveReferences();
            if (motor == null || collisionController == null)
            {
                return;
            }

            Vector2 direction = motor.Velocity.sqrMagnitude > 0.0004f
                ? motor.Velocity.normalized
                : motor.FacingDirection;
            Vector3 worldDirection = motor.MovementDirectionToWorld(direction).normalized;
            Vector3 center = transform.TransformPoint(collisionController.center);
            Gizmos.color = IsVaulting ? new Color(0.25f, 1f, 0.45f, 0.9f) : new Color(1f, 0.75f, 0.15f, 0.9f);
            Gizmos.DrawWireSphere(center, castRadius);
            Gizmos.DrawLine(center, center + worldDirection * detectionDistance);
            Gizmos.DrawWireSphere(center + worldDirection * detectionDistance, castRadius);
        }
    }
}
