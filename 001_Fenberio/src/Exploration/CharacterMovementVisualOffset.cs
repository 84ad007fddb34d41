/*
 * Moves child visuals, such as hands or outfit parts, around a body visual so they sway with the
 * character's horizontal movement, and rolls them about their own Z axis. Each LateUpdate, the
 * component reads the motor's velocity or a timed test direction and reduces it to a normalized XZ
 * direction and a moving flag. It also works out how far the camera has yawed since the first
 * frame it was measured, then ticks every target with these values. Each target smooths a world XZ
 * offset toward a point on a circle or an eight-direction point, adds a looping tangential DOTween
 * punch, and writes the result back as a parent-local position. Rest poses are captured once, on
 * enable or lazily, and restored on disable or destroy.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using Fenberio.World;
using UnityEngine;

namespace Fenberio.Exploration
{
    /// <summary>
    /// Holds the settings and per-frame runtime state for one moved visual. Runtime fields are
    /// NonSerialized, so the captured pose never persists into the asset.
    /// </summary>
    [Serializable]
    public sealed class CharacterMovementVisualOffsetTarget
    {
        [SerializeField]
        [Tooltip("用于在列表和预览工具中区分该 Visual。")]
        private string displayName = "Visual";

        [SerializeField]
        [Tooltip("实际被移动的手、装扮或其他子 Visual。")]
        private Transform targetVisual;

        [SerializeField]
        [Tooltip("运动中心相对主体 Visual 的世界 XZ 偏移。")]
        private Vector2 centerOffset;

        [SerializeField]
        [Tooltip("使用统一半径，或分别配置八个方向的位置。")]
        private CharacterMovementOffsetTargetMode targetMode;

        [SerializeField]
        [Tooltip("暂停时是否仍然更新该 Visual 的 Punch。")]
        private bool ignoreTimeScale;

        [SerializeField]
        [Min(0f)]
        [Tooltip("径向模式下的完整运动半径。")]
        private float radius = 0.15f;

        [SerializeField]
        [Range(0f, 1f)]
        [Tooltip("该 Visual 实际使用完整半径的比例。")]
        private float radiusCoefficient = 1f;

        [SerializeField]
        [Tooltip("每个点都是相对中心点的世界 XZ 偏移，可在下方预览中拖动。")]
        private CharacterEightDirectionOffsetPoints eightDirectionPoints = new CharacterEightDirectionOffsetPoints();

        [SerializeField]
        [Tooltip("同向会移向角色移动方向；反向会移向其反方向。")]
        private CharacterMovementOffsetSyncMode directionMode = CharacterMovementOffsetSyncMode.OppositeDirection;

        [SerializeField]
        [Min(0f)]
        [Tooltip("移动或改变方向时到达目标点的平滑时间。")]
        private float followSmoothTime = 0.08f;

        [SerializeField]
        [Min(0f)]
        [Tooltip("停止移动后回到初始位置的平滑时间。")]
        private float returnSmoothTime = 0.12f;

        [SerializeField]
        [Tooltip("移动时仅绕 Visual 自身 Z 轴旋转，停止后平滑回到配置的初始角度。")]
        private bool movementRotationEnabled = true;

        [SerializeField]
        private float movementRotationAngle = 12f;

        [SerializeField]
        [Range(-2f, 2f)]
        [Tooltip("1 使用自动方向，-1 在自动方向基础上再次取反，可让左右手采用不同旋转方向。")]
        private float movementRotationDirection = 1f;

        [SerializeField]
        [Min(0f)]
        private float movementRotationSmoothTime = 0.08f;

        [SerializeField]
        [Min(0f)]
        [Tooltip("按屏幕左右方向自动取反。接近竖直移动时保持上一次旋转方向。")]
        private float movementRotationFlipThreshold = 0.02f;

        [SerializeField]
        [Tooltip("移动时沿运动圆切线方向循环播放位置 Punch。")]
        private bool tangentialPunchEnabled = true;

        [SerializeField]
        [Min(0f)]
        private float tangentialPunchStrength = 0.04f;

        [SerializeField]
        [Range(-1f, 1f)]
        [Tooltip("正负值代表相反切线方向，绝对值是倍率，0 表示关闭。")]
        private float tangentialPunchDirection = 1f;

        [SerializeField]
        [Min(0.01f)]
        private float tangentialPunchDuration = 0.24f;

        [SerializeField]
        [Range(1, 20)]
        private int tangentialPunchVibrato = 1;

        [SerializeField]
        [Range(0f, 1f)]
        private float tangentialPunchElasticity = 0.35f;

        /// <summary>
        /// Captured rest pose. Every frame's position is rebuilt from this value rather than from
        /// the current localPosition, so offsets never accumulate across frames.
        /// </summary>
        [NonSerialized]
        private Vector3 baseLocalPosition;

        /// <summary>
        /// Smoothed offset from the view-aligned authored position; x maps to world X and y maps to
        /// world Z.
        /// </summary>
        [NonSerialized]
        private Vector2 currentWorldOffsetXZ;

        [NonSerialized]
        private Vector2 worldOffsetVelocityXZ;

        /// <summary>
        /// Written only by the punch tween's setter and zeroed whenever the punch stops, so it is
        /// zero while no punch plays.
        /// </summary>
        [NonSerialized]
        private Vector2 tangentialPunchOffsetXZ;

        /// <summary>
        /// Radial direction the running punch was started for; a later direction is compared
        /// against it with a dot product.
        /// </summary>
        [NonSerialized]
        private Vector2 lastRadialDirectionXZ;

        /// <summary>
        /// Previous screen-side sign, passed back into the resolver each moving frame; it starts at
        /// 1.
        /// </summary>
        [NonSerialized]
        private float movementRotationSign = 1f;

        [NonSerialized]
        private Tween tangentialPunchTween;

        [NonSerialized]
        private Quaternion baseLocalRotation;

        /// <summary>
        /// Signed Z angle of the rest rotation, for example a local Z of 350 becomes -10.
        /// </summary>
        [NonSerialized]
        private float baseBillboardRoll;

        /// <summary>
        /// When present, roll goes through the billboard's presentation roll instead of
        /// localRotation.
        /// </summary>
        [NonSerialized]
        private BillboardSprite billboard;

        [NonSerialized]
        private float currentMovementRoll;

        [NonSerialized]
        private float movementRollVelocity;

        /// <summary>
        /// Extra local Z requested from outside, stored relative to baseLocalPosition.z so it
        /// survives being folded into the authored position.
        /// </summary>
        [NonSerialized]
        private float presentationLocalZOffset;

        /// <summary>
        /// World-space Y shift re-added on top of the authored position every Tick.
        /// </summary>
        [NonSerialized]
        private float transientWorldYOffset;

        /// <summary>
        /// Guards capture so the rest pose is read only once until RestoreBasePosition clears it.
        /// </summary>
        [NonSerialized]
        private bool hasCapturedPosition;

        /// <summary>
        /// isMoving from the previous Tick; the punch logic reads it before Tick overwrites it.
        /// </summary>
        [NonSerialized]
        private bool wasMoving;

        /// <summary>
        /// Falls back to the transform's name, then to a fixed placeholder, when the configured
        /// name is blank.
        /// </summary>
        public string DisplayName => string.IsNullOrWhiteSpace(displayName)
            ? targetVisual != null ? targetVisual.name : "未命名 Visual"
            : displayName;

        public Transform TargetVisual => targetVisual;

        public Vector2 CenterOffset => centerOffset;

        public CharacterMovementOffsetTargetMode TargetMode => targetMode;

        public float Radius => radius;

        public float RadiusCoefficient => radiusCoefficient;

        public CharacterEightDirectionOffsetPoints EightDirectionPoints => eightDirectionPoints;

        public CharacterMovementOffsetSyncMode DirectionMode => directionMode;

        private bool IsEightDirectionMode => targetMode == CharacterMovementOffsetTargetMode.EightDirectionPoints;

        /// <summary>
        /// Does nothing once captured, so calling it from both Awake and OnEnable cannot re-read an
        /// already offset pose as the rest pose.
        /// </summary>
        internal void CaptureBasePosition()
        {
            if (targetVisual == null || hasCapturedPosition)
            {
                return;
            }

            baseLocalPosition = targetVisual.localPosition;
            baseLocalRotation = targetVisual.localRotation;
            baseBillboardRoll = Mathf.DeltaAngle(0f, targetVisual.localEulerAngles.z);
            billboard = targetVisual.GetComponent<BillboardSprite>();
            currentWorldOffsetXZ = Vector2.zero;
            worldOffsetVelocityXZ = Vector2.zero;
            tangentialPunchOffsetXZ = Vector2.zero;
            hasCapturedPosition = true;
            wasMoving = false;
        }

        /// <summary>
        /// Per-frame step, in this order: target offset, punch update, smoothing, position write,
        /// then rotation. wasMoving is updated last because the punch logic needs the previous
        /// frame's value.
        /// </summary>
        internal void Tick(Transform bodyVisual, Vector2 movementDirectionXZ, bool isMoving, float deltaTime, UnityEngine.Object tweenOwner, Quaternion viewYawDelta)
        {
            if (targetVisual == null)
            {
                return;
            }

            if (!hasCapturedPosition)
            {
                CaptureBasePosition();
            }

            // Capture bails out only when there is no visual, so this stays false only in that
            // case.
            if (!hasCapturedPosition)
            {
                return;
            }

            // Opposite mode mirrors the direction. Moving along (1,0) gives a radial direction of
            // (-1,0), so the visual swings behind the motion.
            float directionSign = directionMode == CharacterMovementOffsetSyncMode.OppositeDirection ? -1f : 1f;
            Vector2 radialDirectionXZ = movementDirectionXZ * directionSign;
            // When stopped, the target is zero, so the smoothed offset relaxes back onto the
            // authored position.
            Vector2 targetOffsetXZ = isMoving
                ? CalculateTargetWorldOffsetXZ(bodyVisual, radialDirectionXZ, viewYawDelta)
                : Vector2.zero;
            UpdateTangentialPunch(isMoving, radialDirectionXZ, tweenOwner);
            // Separate smoothing times for following while moving and for returning after a stop.
            float smoothTime = isMoving ? followSmoothTime : returnSmoothTime;
            currentWorldOffsetXZ = SmoothOffset(currentWorldOffsetXZ, targetOffsetXZ, ref worldOffsetVelocityXZ, smoothTime, deltaTime);

            // The punch is added after smoothing, so its oscillation is not damped away by
            // SmoothDamp.
            Vector2 worldOffsetXZ = currentWorldOffsetXZ + tangentialPunchOffsetXZ;
            Vector3 authoredWorldPosition = GetViewAlignedAuthoredWorldPosition(bodyVisual, viewYawDelta);
            Vector3 animatedWorldPosition = authoredWorldPosition + new Vector3(
                worldOffsetXZ.x,
                transientWorldYOffset,
                worldOffsetXZ.y);

            // Converts the world result back into parent space, so any parent rotation or scale is
            // accounted for.
            Transform parent = targetVisual.parent;
            targetVisual.localPosition = parent != null
                ? parent.InverseTransformPoint(animatedWorldPosition)
                : animatedWorldPosition;

            UpdateMovementRotation(movementDirectionXZ, isMoving, deltaTime);
            wasMoving = isMoving;
        }

        /// <summary>
        /// Puts the visual back to its captured pose and clears all runtime offsets. Clearing
        /// hasCapturedPosition makes the next capture read the transform afresh.
        /// </summary>
        internal void RestoreBasePosition()
        {
            StopTangentialPunch();

            if (targetVisual != null && hasCapturedPosition)
            {
                targetVisual.localPosition = baseLocalPosition;
                // Roll is restored through the same channel that UpdateMovementRotation writes to.
                if (billboard != null)
                {
                    billboard.SetPresentationRoll(baseBillboardRoll);
                }
                else
                {
                    targetVisual.localRotation = baseLocalRotation;
                }
            }

            currentWorldOffsetXZ = Vector2.zero;
            worldOffsetVelocityXZ = Vector2.zero;
            tangentialPunchOffsetXZ = Vector2.zero;
            currentMovementRoll = 0f;
            movementRollVelocity = 0f;
            presentationLocalZOffset = 0f;
            transientWorldYOffset = 0f;
            hasCapturedPosition = false;
            wasMoving = false;
        }

        /// <summary>
        /// Returns false for any transform other than this target. It stores the requested Z as an
        /// offset from the base and shifts the current position only by the change, so the
        /// in-progress sway is kept. Example: base z 0.1, a request for 0.3 stores 0.2 and moves by
        /// 0.2; a later request for 0.25 stores 0.15 and moves by -0.05.
        /// </summary>
        internal bool TrySetPresentationBaseLocalZ(Transform target, float localZ)
        {
            if (targetVisual == null || targetVisual != target)
            {
                return false;
            }

            if (!hasCapturedPosition)
            {
                CaptureBasePosition();
            }

            if (!hasCapturedPosition)
            {
                return false;
            }

            float nextOffset = localZ - baseLocalPosition.z;
            float delta = nextOffset - presentationLocalZOffset;
            presentationLocalZOffset = nextOffset;

            Vector3 localPosition = targetVisual.localPosition;
            localPosition.z += delta;
            targetVisual.localPosition = localPosition;
            return true;
        }

        /// <summary>
        /// Works the same way in world Y. Example: a request for 0.5 and then 0.2 moves the visual
        /// by 0.5 and then by -0.3. Tick keeps applying the stored value each frame.
        /// </summary>
        internal bool TrySetTransientWorldYOffset(Transform target, float worldYOffset)
        {
            if (targetVisual == null || targetVisual != target)
            {
                return false;
            }

            if (!hasCapturedPosition)
            {
                CaptureBasePosition();
            }

            if (!hasCapturedPosition)
            {
                return false;
            }

            float delta = worldYOffset - transientWorldYOffset;
            transientWorldYOffset = worldYOffset;

            Vector3 position = targetVisual.position;
            position.y += delta;
            targetVisual.position = position;
            return true;
        }

        /// <summary>
        /// Clamps every serialized number into its attribute range and recreates a missing points
        /// object.
        /// </summary>
        internal void Validate()
        {
            radius = Mathf.Max(0f, radius);
            radiusCoefficient = Mathf.Clamp01(radiusCoefficient);
            followSmoothTime = Mathf.Max(0f, followSmoothTime);
            returnSmoothTime = Mathf.Max(0f, returnSmoothTime);
            movementRotationSmoothTime = Mathf.Max(0f, movementRotationSmoothTime);
            movementRotationFlipThreshold = Mathf.Max(0f, movementRotationFlipThreshold);
            tangentialPunchStrength = Mathf.Max(0f, tangentialPunchStrength);
            tangentialPunchDirection = Mathf.Clamp(tangentialPunchDirection, -1f, 1f);
            tangentialPunchDuration = Mathf.Max(0.01f, tangentialPunchDuration);
            tangentialPunchVibrato = Mathf.Clamp(tangentialPunchVibrato, 1, 20);
            tangentialPunchElasticity = Mathf.Clamp01(tangentialPunchElasticity);

            if (eightDirectionPoints == null)
            {
                eightDirectionPoints = new CharacterEightDirectionOffsetPoints();
            }
        }

        /// <summary>
        /// Preview center: the body position plus centerOffset at the authored height. Unlike Tick,
        /// it applies no view-yaw rotation.
        /// </summary>
        public Vector3 GetWorldCenter(Transform fallbackBodyVisual)
        {
            Vector3 authoredWorldPosition = GetAuthoredWorldPositionForPreview();
            Vector3 referenceWorldPosition = fallbackBodyVisual != null
                ? fallbackBodyVisual.position
                : authoredWorldPosition;

            referenceWorldPosition.x += centerOffset.x;
            referenceWorldPosition.y = authoredWorldPosition.y;
            referenceWorldPosition.z += centerOffset.y;
            return referenceWorldPosition;
        }

        /// <summary>
        /// Applies the same direction flip and mode choice as Tick, but returns an offset from the
        /// center with no view yaw. Example: radius 0.15, coefficient 1, opposite mode, direction
        /// (0,1) gives (0,-0.15).
        /// </summary>
        public Vector2 ResolvePreviewOffset(Vector2 movementDirectionXZ)
        {
            Vector2 syncedDirectionXZ = directionMode == CharacterMovementOffsetSyncMode.OppositeDirection
                ? -movementDirectionXZ
                : movementDirectionXZ;

            return targetMode == CharacterMovementOffsetTargetMode.EightDirectionPoints && eightDirectionPoints != null
                ? eightDirectionPoints.Resolve(syncedDirectionXZ)
                : syncedDirectionXZ * (radius * radiusCoefficient);
        }

        /// <summary>
        /// Target point = body position + yaw-rotated centerOffset + radial point. The method
        /// returns that point minus the view-aligned authored position, so the result is the offset
        /// that Tick adds to the authored position.
        /// </summary>
        private Vector2 CalculateTargetWorldOffsetXZ(
            Transform bodyVisual,
            Vector2 radialDirectionXZ,
            Quaternion viewYawDelta)
        {
            Vector3 authoredWorldPosition = GetViewAlignedAuthoredWorldPosition(bodyVisual, viewYawDelta);
            Vector3 referenceWorldPosition = bodyVisual != null
                ? bodyVisual.position
                : authoredWorldPosition;
            Vector3 rotatedCenterOffset = viewYawDelta * new Vector3(centerOffset.x, 0f, centerOffset.y);

            referenceWorldPosition.x += rotatedCenterOffset.x;
            referenceWorldPosition.y = authoredWorldPosition.y;
            referenceWorldPosition.z += rotatedCenterOffset.z;

            Vector2 targetWorldPosition;
            // Eight-direction points are defined in the reference view frame. The direction is
            // rotated back by the inverse yaw to pick a point, and that point is rotated forward
            // into the current view.
            if (targetMode == CharacterMovementOffsetTargetMode.EightDirectionPoints && eightDirectionPoints != null)
            {
                Vector3 motorAxisDirection = Quaternion.Inverse(viewYawDelta)
                    * new Vector3(radialDirectionXZ.x, 0f, radialDirectionXZ.y);
                Vector2 motorAxisDirectionXZ = new Vector2(motorAxisDirection.x, motorAxisDirection.z);
                Vector2 authoredPoint = eightDirectionPoints.Resolve(motorAxisDirectionXZ);
                Vector3 rotatedPoint = viewYawDelta * new Vector3(authoredPoint.x, 0f, authoredPoint.y);
                targetWorldPosition = new Vector2(rotatedPoint.x, rotatedPoint.z);
            }
            else
            {
                // Radial mode: with radius 0.15 and coefficient 0.5, the point lies 0.075 along
                // the radial direction.
                targetWorldPosition = radialDirectionXZ * (radius * radiusCoefficient);
            }

            return new Vector2(referenceWorldPosition.x, referenceWorldPosition.z)
                + targetWorldPosition
                - new Vector2(authoredWorldPosition.x, authoredWorldPosition.z);
        }

        /// <summary>
        /// Base local position plus the Z presentation offset, transformed through the current
        /// parent, so parent motion carries the visual along.
        /// </summary>
        private Vector3 GetAuthoredWorldPosition()
        {
            Transform parent = targetVisual != null ? targetVisual.parent : null;
            Vector3 currentLocalPosition = baseLocalPosition;
            currentLocalPosition.z += presentationLocalZOffset;
            return parent != null
                ? parent.TransformPoint(currentLocalPosition)
                : currentLocalPosition;
        }

        /// <summary>
        /// Rotates the visual's horizontal offset from the body around the body by the yaw delta,
        /// keeping Y. Example: authored at body + (0.2,0,0) with a 90 degree yaw delta lands at
        /// body + (0,0,-0.2).
        /// </summary>
        private Vector3 GetViewAlignedAuthoredWorldPosition(Transform bodyVisual, Quaternion viewYawDelta)
        {
            Vector3 authoredWorldPosition = GetAuthoredWorldPosition();
            if (bodyVisual == null)
            {
                return authoredWorldPosition;
            }

            Vector3 referenceWorldPosition = bodyVisual.position;
            Vector3 relativeWorldPosition = authoredWorldPosition - referenceWorldPosition;
            Vector3 rotatedRelativeWorldPosition = viewYawDelta
                * new Vector3(relativeWorldPosition.x, 0f, relativeWorldPosition.z);

            return new Vector3(
                referenceWorldPosition.x + rotatedRelativeWorldPosition.x,
                authoredWorldPosition.y,
                referenceWorldPosition.z + rotatedRelativeWorldPosition.z);
        }

        /// <summary>
        /// Before capture there is no base pose, so the live world position is used.
        /// </summary>
        private Vector3 GetAuthoredWorldPositionForPreview()
        {
            if (targetVisual == null)
            {
                return Vector3.zero;
            }

            return hasCapturedPosition
                ? GetAuthoredWorldPosition()
                : targetVisual.position;
        }

        /// <summary>
        /// Stops the punch when not moving, when it is disabled, or when its strength or direction
        /// is zero. Otherwise it restarts on movement start or on a direction change beyond dot
        /// 0.995, about 5.7 degrees. A new tween starts only when none is running, and completion
        /// clears the field, so the punch loops while moving.
        /// </summary>
        private void UpdateTangentialPunch(bool isMoving, Vector2 radialDirectionXZ, UnityEngine.Object tweenOwner)
        {
            if (!isMoving || !tangentialPunchEnabled || tangentialPunchStrength <= 0f || Mathf.Approximately(tangentialPunchDirection, 0f))
            {
                if (wasMoving || tangentialPunchTween != null)
                {
                    StopTangentialPunch();
                }

                return;
            }

            // !wasMoving forces a restart so a direction stored from earlier movement is not
            // reused.
            bool directionChanged = !wasMoving || Vector2.Dot(lastRadialDirectionXZ, radialDirectionXZ) < 0.995f;
            if (directionChanged)
            {
                StopTangentialPunch();
                lastRadialDirectionXZ = radialDirectionXZ;
            }

            if (tangentialPunchTween == null)
            {
                PlayTangentialPunch(radialDirectionXZ, tweenOwner);
            }
        }

        /// <summary>
        /// The tangent is the radial direction rotated 90 degrees counterclockwise, so (1,0)
        /// becomes (0,1). Strength 0.04 with direction -0.5 gives a punch of 0.02 along the
        /// opposite tangent.
        /// </summary>
        private void PlayTangentialPunch(Vector2 radialDirectionXZ, UnityEngine.Object tweenOwner)
        {
            Vector2 tangentialDirectionXZ = new Vector2(-radialDirectionXZ.y, radialDirectionXZ.x);
            Vector2 punch = tangentialDirectionXZ * (tangentialPunchStrength * tangentialPunchDirection);
            tangentialPunchOffsetXZ = Vector2.zero;

            // The punch animates a Vector3 through the getter and setter, and z is dropped on the
            // cast back. SetTarget ties the tween to the owner component.
            tangentialPunchTween = DOTween
                .Punch(
                    () => (Vector3)tangentialPunchOffsetXZ,
                    value => tangentialPunchOffsetXZ = (Vector2)value,
                    (Vector3)punch,
                    tangentialPunchDuration,
                    tangentialPunchVibrato,
                    tangentialPunchElasticity)
                .SetUpdate(ignoreTimeScale)
                .SetTarget(tweenOwner)
                .OnComplete(() =>
                {
                    tangentialPunchOffsetXZ = Vector2.zero;
                    tangentialPunchTween = null;
                })
                .OnKill(() => tangentialPunchTween = null);
        }

        /// <summary>
        /// Nulls the field and zeroes the offset even when no tween exists, so callers can always
        /// use it to reset.
        /// </summary>
        private void StopTangentialPunch()
        {
            tangentialPunchTween?.Kill();
            tangentialPunchTween = null;
            tangentialPunchOffsetXZ = Vector2.zero;
        }

        /// <summary>
        /// The screen-side sign is refreshed only while moving, so the last sign holds while the
        /// roll returns. The target angle is angle × direction × sign; for example, 12 × -1 × 1 =
        /// -12. A smooth time of zero snaps, and a deltaTime of zero holds the current roll.
        /// </summary>
        private void UpdateMovementRotation(Vector2 movementDirectionXZ, bool isMoving, float deltaTime)
        {
            if (targetVisual == null)
            {
                return;
            }

            if (billboard == null)
            {
                billboard = targetVisual.GetComponent<BillboardSprite>();
            }

            if (isMoving)
            {
                movementRotationSign = MovementPlaneUtility.ResolveScreenHorizontalSign(
                    movementDirectionXZ,
                    ExplorationMovementPlane.WorldXZ,
                    movementRotationSign,
                    movementRotationFlipThreshold);
            }

            float targetAngle = movementRotationEnabled && isMoving
                ? movementRotationAngle * movementRotationDirection * movementRotationSign
                : 0f;

            if (movementRotationSmoothTime <= 0f)
            {
                currentMovementRoll = targetAngle;
                movementRollVelocity = 0f;
            }
            else if (deltaTime > 0f)
            {
                currentMovementRoll = Mathf.SmoothDampAngle(
                    currentMovementRoll,
                    targetAngle,
                    ref movementRollVelocity,
                    movementRotationSmoothTime,
                    float.PositiveInfinity,
                    deltaTime);
            }

            // Disabling rotation drops the roll to zero at once instead of smoothing it.
            float movementRoll = movementRotationEnabled ? currentMovementRoll : 0f;
            if (billboard != null)
            {
                // The billboard receives an absolute roll, while the fallback composes the roll
                // onto the captured rotation.
                billboard.SetPresentationRoll(baseBillboardRoll + movementRoll);
            }
            else
            {
                targetVisual.localRotation = baseLocalRotation * Quaternion.Euler(0f, 0f, movementRoll);
            }
        }

        /// <summary>
        /// A smooth time of zero snaps to the target, and a zero deltaTime, such as when paused,
        /// keeps the current value. Velocity is cleared in both cases so no stale speed carries
        /// over.
        /// </summary>
        private static Vector2 SmoothOffset(
            Vector2 current,
            Vector2 target,
            ref Vector2 velocity,
            float smoothTime,
            float deltaTime)
        {
            if (smoothTime <= 0f || deltaTime <= 0f)
            {
                velocity = Vector2.zero;
                return smoothTime <= 0f ? target : current;
            }

            return Vector2.SmoothDamp(current, target, ref velocity, smoothTime, float.PositiveInfinity, deltaTime);
        }
    }

    /// <summary>
    /// Execution order 210 makes this LateUpdate run after components with lower order values.
    /// </summary>
    [DefaultExecutionOrder(210)]
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Character/Character Movement Visual Offset")]
    public sealed class CharacterMovementVisualOffset : MonoBehaviour
    {
        /// <summary>
        /// Compared squared, so 0.03 becomes 0.0009.
        /// </summary>
        [SerializeField]
        [Min(0f)]
        [Tooltip("XZ 速度低于该值时视为停止。")]
        private float movementThreshold = 0.03f;

        [SerializeField]
        [Tooltip("统一为所有目标 Visual 提供移动方向。")]
        private CharacterMotor2D motor;

        [SerializeField]
        [Tooltip("所有配置对象共享的中心基准。")]
        private Transform bodyVisual;

        [SerializeField]
        private List<CharacterMovementVisualOffsetTarget> targets = new List<CharacterMovementVisualOffsetTarget>();

        [SerializeField]
        [Min(0.05f)]
        [Tooltip("点击方向按钮后，持续模拟该方向移动的秒数，结束后自动回到静止表现。")]
        private float directionTestDuration = 0.8f;

        [SerializeField]
        [Tooltip("开启后，即使游戏暂停，八方向测试仍会继续播放。")]
        private bool directionTestIgnoreTimeScale = true;

        /// <summary>
        /// Test state: remaining seconds, plus a flag that forces one stopped frame after the test
        /// ends.
        /// </summary>
        private Vector2 testMovementDirection;
        private float testMovementRemaining;
        private bool stopTestThisFrame;
        /// <summary>
        /// The first camera yaw seen becomes the reference; all later yaws are measured relative to
        /// it.
        /// </summary>
        private Quaternion referenceViewYaw = Quaternion.identity;
        private bool hasReferenceViewYaw;

        public CharacterMotor2D Motor => motor;

        public Transform BodyVisual => bodyVisual;

        public IReadOnlyList<CharacterMovementVisualOffsetTarget> Targets => targets;

        private bool CanRunDirectionTest => Application.isPlaying && isActiveAndEnabled;

        /// <summary>
        /// Capture is idempotent, so running it in both Awake and OnEnable stores the rest pose
        /// once. After a disable, restore clears the pose, so OnEnable captures it again.
        /// </summary>
        private void Awake()
        {
            ResolveReferences();
            CaptureTargets();
        }

        private void OnEnable()
        {
            ResolveReferences();
            CaptureTargets();
        }

        /// <summary>
        /// Movement comes from one of three sources, in priority order: a running test, the single
        /// forced stop frame after a test, then the motor.
        /// </summary>
        private void LateUpdate()
        {
            if (targets == null)
            {
                return;
            }

            bool isMoving;
            Vector2 movementDirectionXZ;
            // When the countdown reaches zero this frame still counts as moving. The flag then
            // makes the next frame a forced stop.
            if (testMovementRemaining > 0f)
            {
                float testDeltaTime = directionTestIgnoreTimeScale ? Time.unscaledDeltaTime : Time.deltaTime;
                testMovementRemaining = Mathf.Max(0f, testMovementRemaining - testDeltaTime);
                isMoving = true;
                movementDirectionXZ = testMovementDirection;
                stopTestThisFrame = testMovementRemaining <= 0f;
            }
            else if (stopTestThisFrame)
            {
                isMoving = false;
                movementDirectionXZ = Vector2.zero;
            }
            else
            {
                if (motor == null)
                {
                    return;
                }

                // Only the world XZ part of the velocity is used. Example: (0.02,0,0.02) has a
                // squared length of 0.0008, below 0.0009, so it counts as stopped.
                Vector3 movementAxis = motor.MovementDirectionToWorld(motor.Velocity);
                Vector2 movementInput = new Vector2(movementAxis.x, movementAxis.z);
                isMoving = movementInput.sqrMagnitude > movementThreshold * movementThreshold;
                movementDirectionXZ = isMoving ? movementInput.normalized : Vector2.zero;
            }

            // During a test and its stop frame, smoothing uses unscaled time when the test ignores
            // time scale.
            float deltaTime = directionTestIgnoreTimeScale && (testMovementRemaining > 0f || stopTestThisFrame)
                ? Time.unscaledDeltaTime
                : Time.deltaTime;
            Quaternion viewYawDelta = ResolveViewYawDelta();
            // Null entries are skipped, and this component is passed as the tween owner.
            for (int i = 0; i < targets.Count; i++)
            {
                targets[i]?.Tick(bodyVisual, movementDirectionXZ, isMoving, deltaTime, this, viewYawDelta);
            }

            if (!isMoving && stopTestThisFrame)
            {
                stopTestThisFrame = false;
            }
        }

        /// <summary>
        /// Only runs in play mode on an active component. A near-zero direction falls back to
        /// right, and diagonals are normalized, so (-1,1) becomes about (-0.707,0.707). Duration is
        /// at least 0.05 seconds.
        /// </summary>
        public void PlayTestMovement(Vector2 direction)
        {
            if (!CanRunDirectionTest)
            {
                return;
            }

            testMovementDirection = direction.sqrMagnitude > 0.0001f
                ? direction.normalized
                : Vector2.right;
            testMovementRemaining = Mathf.Max(0.05f, directionTestDuration);
            stopTestThisFrame = false;
        }

        /// <summary>
        /// The first target whose visual matches wins; later entries with the same transform are
        /// left untouched.
        /// </summary>
        public bool TrySetTargetPresentationBaseLocalZ(Transform target, float localZ)
        {
            if (target == null || targets == null)
            {
                return false;
            }

            for (int index = 0; index < targets.Count; index++)
            {
                CharacterMovementVisualOffsetTarget movementTarget = targets[index];
                if (movementTarget != null && movementTarget.TrySetPresentationBaseLocalZ(target, localZ))
                {
                    return true;
                }
            }

            return false;
        }

        public bool TrySetTargetTransientWorldYOffset(Transform target, float worldYOffset)
        {
            if (target == null || targets == null)
            {
                return false;
            }

            for (int index = 0; index < targets.Count; index++)
            {
                CharacterMovementVisualOffsetTarget movementTarget = targets[index];
                if (movementTarget != null && movementTarget.TrySetTransientWorldYOffset(target, worldYOffset))
                {
                    return true;
                }
            }

            return false;
        }

        private void TestMovementUpperLeft()
        {
            PlayTestMovement(new Vector2(-1f, 1f));
        }

        private void TestMovementUp()
        {
            PlayTestMovement(Vector2.up);
        }

        private void TestMovementUpperRight()
        {
            PlayTestMovement(new Vector2(1f, 1f));
        }

        private void TestMovementLeft()
        {
            PlayTestMovement(Vector2.left);
        }

        /// <summary>
        /// Ends any test immediately, and the next LateUpdate becomes the forced stop frame.
        /// </summary>
        private void StopMovementTest()
        {
            testMovementRemaining = 0f;
            stopTestThisFrame = true;
        }

        private void TestMovementRight()
        {
            PlayTestMovement(Vector2.right);
        }

        private void TestMovementLowerLeft()
        {
            PlayTestMovement(new Vector2(-1f, -1f));
        }

        private void TestMovementDown()
        {
            PlayTestMovement(Vector2.down);
        }

        private void TestMovementLowerRight()
        {
            PlayTestMovement(new Vector2(1f, -1f));
        }

        /// <summary>
        /// Returns every visual to its captured pose while the component is inactive.
        /// </summary>
        private void OnDisable()
        {
            RestoreTargets();
        }

        private void OnDestroy()
        {
            RestoreTargets();
        }

        /// <summary>
        /// Fills only references left empty; the body visual is looked up as a child named
        /// Visual_Body.
        /// </summary>
        private void ResolveReferences()
        {
            if (motor == null)
            {
                motor = GetComponent<CharacterMotor2D>();
            }

            if (bodyVisual == null)
            {
                bodyVisual = transform.Find("Visual_Body");
            }
        }

        private void CaptureTargets()
        {
            if (targets == null)
            {
                return;
            }

            for (int i = 0; i < targets.Count; i++)
            {
                targets[i]?.CaptureBasePosition();
            }
        }

        private void RestoreTargets()
        {
            if (targets == null)
            {
                return;
            }

            for (int i = 0; i < targets.Count; i++)
            {
                targets[i]?.RestoreBasePosition();
            }
        }

        /// <summary>
        /// Only applies on the WorldXZ plane. It takes the camera's forward direction flattened
        /// onto XZ and returns the rotation from the reference yaw to the current one. Example:
        /// reference facing +Z and camera now facing +X gives 90 degrees about Y.
        /// </summary>
        private Quaternion ResolveViewYawDelta()
        {
            if (motor == null || motor.MovementPlane != ExplorationMovementPlane.WorldXZ)
            {
                return Quaternion.identity;
            }

            Camera screenCamera = CameraFollow3D.ActiveCamera != null
                ? CameraFollow3D.ActiveCamera
                : Camera.main;
            if (screenCamera == null)
            {
                return Quaternion.identity;
            }

            Vector3 cameraForwardOnXZ = Vector3.ProjectOnPlane(screenCamera.transform.forward, Vector3.up);
            // A camera looking straight down has no usable horizontal forward, so no rotation is
            // applied.
            if (cameraForwardOnXZ.sqrMagnitude <= 0.000001f)
            {
                return Quaternion.identity;
            }

            Quaternion currentViewYaw = Quaternion.LookRotation(cameraForwardOnXZ.normalized, Vector3.up);
            if (!hasReferenceViewYaw)
            {
                referenceViewYaw = currentViewYaw;
                hasReferenceViewYaw = true;
            }

            return currentViewYaw * Quaternion.Inverse(referenceViewYaw);
        }
    }
}
