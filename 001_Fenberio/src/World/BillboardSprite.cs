/*
 * Two world-presentation components. BillboardSprite turns each sprite toward the active camera
 * every LateUpdate, using one camera facing computed once per frame and shared by all instances;
 * per-instance yaw and roll offsets are applied on top. Its Flat mode lays the sprite on the
 * ground instead, and it remembers the upright local rotation so switching back can restore it. A
 * static override can force yaw-only facing on every billboard, including ones enabled later.
 * CloudLoopMover slides its direct children along a horizontal world direction and wraps each one
 * back into a fixed range along that direction.
 */
using Fenberio.Exploration;
using UnityEngine;
using UnityEngine.Rendering;

namespace Fenberio.World
{
    /// <summary>
    /// 广告牌渲染组件。朝向优先从 CameraFollow3D.ActiveCamera 读取，缺失时退回 Camera.main；
    /// 所有实例每帧共享同一次朝向计算，不由每个物体自行 LookAt。
    /// </summary>
    [DefaultExecutionOrder(300)]
    [DisallowMultipleComponent]
    public sealed class BillboardSprite : MonoBehaviour
    {
        [Header("Surface")]
        [Tooltip("Upright faces the camera. Flat lies on the XZ ground plane.")]
        [SerializeField] private BillboardSurfaceMode surfaceMode = BillboardSurfaceMode.Upright;
        [Tooltip("For Upright only. Keeps the sprite vertical while it follows camera yaw.")]
        [SerializeField] private bool yawOnly = true;
        [Tooltip("Keeps local Z rotation authored by an Animator while facing the camera.")]
        [SerializeField] private bool preserveAnimatorRoll = true;

        /// <summary>
        /// These are serialized but hidden so the remembered upright rotation survives reloads and
        /// can be restored when leaving Flat mode.
        /// </summary>
        [SerializeField, HideInInspector] private BillboardSurfaceMode appliedSurfaceMode = BillboardSurfaceMode.Upright;
        [SerializeField, HideInInspector] private Quaternion uprightLocalRotation = Quaternion.identity;
        [SerializeField, HideInInspector] private bool hasUprightLocalRotation;

        private Animator localAnimator;
        private float presentationRoll;
        private float presentationYaw;
        private float equipmentPresentationRoll;
        /// <summary>
        /// Makes the Animator lookup happen at most once per instance, even though GetAnimatedRoll
        /// asks for it every frame.
        /// </summary>
        private bool _animatorResolved;
        /// <summary>
        /// Together these record what LateUpdate last wrote, so GetAnimatedRoll can tell whether an
        /// Animator has changed the rotation since.
        /// </summary>
        private bool hasAppliedLocalRotation;
        private Quaternion appliedLocalRotation = Quaternion.identity;
        private float lastAnimatorRoll;

        public BillboardSurfaceMode SurfaceMode => surfaceMode;
        /// <summary>
        /// While the global override is set, it wins over this instance's own field.
        /// </summary>
        public bool YawOnly => hasGlobalYawOnlyOverride ? globalYawOnly : yawOnly;
        public bool PreserveAnimatorRoll => preserveAnimatorRoll;
        public float PresentationRoll => presentationRoll;
        public float PresentationYaw => presentationYaw;
        public float EquipmentPresentationRoll => equipmentPresentationRoll;
        public static bool HasGlobalYawOnlyOverride => hasGlobalYawOnlyOverride;
        /// <summary>
        /// Without an override, this scans the scene and is true only if every billboard is
        /// yaw-only, which includes a scene with none.
        /// </summary>
        public static bool GlobalYawOnly => hasGlobalYawOnlyOverride ? globalYawOnly : AreAllYawOnly();
        /// <summary>
        /// Rescans the scene, inactive objects included, on every read.
        /// </summary>
        public static int SceneBillboardCount => FindSceneBillboards().Length;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetRuntimeState()
        {
            // SubsystemRegistration 早于场景对象创建，这里只清除静态覆盖，不扫描实例。
            ClearGlobalYawOnlyOverride();
        }

        private void Awake()
        {
            ResolveAnimator();
            ApplySurfaceModeImmediately();
        }

        private void OnEnable()
        {
            // Copies the global override into the field, so billboards enabled after SetAllYawOnly
            // match the others.
            if (hasGlobalYawOnlyOverride) yawOnly = globalYawOnly;
            ApplySurfaceModeImmediately();
        }

        private void OnValidate()
        {
            ResolveAnimator();
            ApplySurfaceModeImmediately();
        }

        /// <summary>
        /// Unlike the other overload, this does not reapply the surface mode, and YawOnly ignores
        /// this field while a global override is set.
        /// </summary>
        public void Configure(bool useYawOnly)
        {
            yawOnly = useYawOnly;
        }

        public void Configure(BillboardSurfaceMode mode, bool useYawOnly = true)
        {
            surfaceMode = mode;
            yawOnly = useYawOnly;
            ApplySurfaceModeImmediately();
        }

        public void SetPresentationRoll(float angle) => presentationRoll = angle;
        public void SetEquipmentPresentationRoll(float angle) => equipmentPresentationRoll = angle;
        public void SetPresentationYaw(float angle) => presentationYaw = angle;

        // ---------------------------------------------------------------
        // 批量切换 Upright 物体的朝向模式
        // ---------------------------------------------------------------
        private static bool globalYawOnly = true;
        private static bool hasGlobalYawOnlyOverride;

        /// <summary>一次性将当前场景所有 BillboardSprite 设为 全朝向 / 仅水平朝向。</summary>
        public static int SetAllYawOnly(bool enabled)
        {
            // Setting the override before the scan lets objects created later pick it up in
            // OnEnable; the return value is how many existing billboards were changed.
            hasGlobalYawOnlyOverride = true;
            globalYawOnly = enabled;
            var sprites = FindSceneBillboards();
            for (int i = 0; i < sprites.Length; i++)
                sprites[i].yawOnly = enabled;
            return sprites.Length;
        }

        /// <summary>
        /// Fields already written by SetAllYawOnly keep their values; only the static state is
        /// reset.
        /// </summary>
        public static void ClearGlobalYawOnlyOverride()
        {
            hasGlobalYawOnlyOverride = false;
            globalYawOnly = true;
        }

        private static bool AreAllYawOnly()
        {
            var sprites = FindSceneBillboards();
            foreach (var s in sprites)
                if (!s.yawOnly) return false;
            return true;
        }

        private static BillboardSprite[] FindSceneBillboards()
        {
            // includeInactive 使未激活的物体也一并更新
            return FindObjectsOfType<BillboardSprite>(true);
        }

        /// <summary>
        /// This per-frame cache is keyed on Time.frameCount, so the first billboard to update in a
        /// frame computes the facing for all the rest.
        /// </summary>
        private static int _sharedFacingFrame = -1;
        private static Quaternion _sharedYawFacing = Quaternion.identity;
        private static Quaternion _sharedFullFacing = Quaternion.identity;
        private static bool _sharedFacingValid;

        /// <summary>
        /// The execution order of 300 places this after scripts with a lower order, including the
        /// default of 0.
        /// </summary>
        private void LateUpdate()
        {
            if (surfaceMode == BillboardSurfaceMode.Flat)
            {
                // Flat mode forces this world rotation every frame, whatever the parent does.
                transform.rotation = Quaternion.Euler(90f, 0f, 0f);
                return;
            }

            // When no facing is available, the rotation from the previous frame stays in place.
            if (!TryEnsureSharedFacing()) return;
            Quaternion baseFacing = YawOnly ? _sharedYawFacing : _sharedFullFacing;
            // For example, an Animator roll of 10, a presentation roll of 5 and an equipment roll
            // of -3 give a 12 degree turn about local Z after the base facing.
            float rollAngle = GetAnimatedRoll() + presentationRoll + equipmentPresentationRoll;
            // When both offsets are zero, the extra quaternion multiply is skipped.
            transform.rotation = presentationYaw != 0f || rollAngle != 0f
                ? baseFacing * Quaternion.Euler(0f, presentationYaw, rollAngle)
                : baseFacing;
            appliedLocalRotation = transform.localRotation;
            hasAppliedLocalRotation = true;
        }

        private static bool TryEnsureSharedFacing()
        {
            // Later callers in the same frame get the cached result, including a cached failure.
            if (_sharedFacingFrame == Time.frameCount) return _sharedFacingValid;
            _sharedFacingFrame = Time.frameCount;
            _sharedFacingValid = false;

            if (!CameraFollow3D.BillboardsEnabled) return false;
            Camera cam = CameraFollow3D.ActiveCamera ?? Camera.main;
            if (cam == null) return false;

            // This uses the camera's forward vector rather than each sprite's offset to the
            // camera, so all billboards share one orientation.
            Vector3 toCam = cam.transform.forward;
            if (toCam.sqrMagnitude < 0.0001f) return false;

            _sharedFullFacing = Quaternion.LookRotation(toCam.normalized, Vector3.up);
            Vector3 horizontal = toCam;
            horizontal.y = 0f;
            // If the camera looks straight down, for example with forward (0,-1,0), the horizontal
            // part is zero and yaw-only falls back to full facing.
            _sharedYawFacing = horizontal.sqrMagnitude < 0.0001f
                ? _sharedFullFacing
                : Quaternion.LookRotation(horizontal.normalized, Vector3.up);
            _sharedFacingValid = true;
            return true;
        }

        private void ApplySurfaceModeImmediately()
        {
            if (surfaceMode == BillboardSurfaceMode.Flat)
            {
                if (appliedSurfaceMode != BillboardSurfaceMode.Flat || !hasUprightLocalRotation)
                {
                    // Remember the upright rotation authored in its current parent before yielding to flat mode.
                    uprightLocalRotation = hasUprightLocalRotation || Quaternion.Angle(transform.rotation, Quaternion.Euler(90f, 0f, 0f)) > 0.01f
                        ? transform.localRotation
                        : Quaternion.identity;
                    hasUprightLocalRotation = true;
                }
                transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            }
            else if (appliedSurfaceMode == BillboardSurfaceMode.Flat && hasUprightLocalRotation)
            {
                // Leaving Flat restores the local rotation captured before the switch.
                transform.localRotation = uprightLocalRotation;
            }
            else
            {
                // While upright, every call overwrites the snapshot with the current local
                // rotation.
                uprightLocalRotation = transform.localRotation;
                hasUprightLocalRotation = true;
            }
            appliedSurfaceMode = surfaceMode;
        }

        private float GetAnimatedRoll()
        {
            if (!preserveAnimatorRoll) return 0f;
            ResolveAnimator();
            if (localAnimator == null || !localAnimator.enabled || localAnimator.runtimeAnimatorController == null) return 0f;
            // An unchanged local rotation means the Animator wrote nothing since the last
            // LateUpdate, so the previous roll is reused instead of reading back the roll added
            // here.
            if (hasAppliedLocalRotation && transform.localRotation == appliedLocalRotation) return lastAnimatorRoll;
            // DeltaAngle maps the Euler z into -180 to 180; for example, 350 becomes -10.
            lastAnimatorRoll = Mathf.DeltaAngle(0f, transform.localEulerAngles.z);
            return lastAnimatorRoll;
        }

        private void ResolveAnimator()
        {
            if (_animatorResolved) return;
            _animatorResolved = true;
            if (localAnimator == null) localAnimator = GetComponent<Animator>();
        }
    }

    /// <summary>
    /// 让天气云以世界方向保持匀速横向循环。
    /// 该组件只维护各子物体的世界位移。
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class CloudLoopMover : MonoBehaviour
    {
        /// <summary>
        /// The y component is dropped and the rest normalized; a zero vector becomes Vector3.right.
        /// </summary>
        [SerializeField] [Tooltip("云在世界 XZ 平面中的移动方向。")] private Vector3 worldMoveDirection = Vector3.right;
        [SerializeField] [Min(0f)] [Tooltip("云在世界空间中的移动速度，单位为米/秒。")] private float worldSpeed = 0.5f;
        [SerializeField] [Tooltip("云沿世界移动方向允许到达的最小投影坐标。越过另一端后会回到这里。")] private float wrapMinimum = -65f;
        [SerializeField] [Tooltip("云沿世界移动方向允许到达的最大投影坐标。越过这里后会回到另一端。")] private float wrapMaximum = 40f;
        [SerializeField] [Tooltip("开启后云不受游戏暂停和时间缩放影响。")] private bool useUnscaledTime;

        public Vector3 WorldMoveDirection => GetPlanarDirection(worldMoveDirection);
        public float WorldSpeed => Mathf.Max(0f, worldSpeed);
        /// <summary>
        /// Reversed bounds are swapped on read, so inspector edits cannot produce a negative span.
        /// </summary>
        public float WrapMinimum => Mathf.Min(wrapMinimum, wrapMaximum);
        public float WrapMaximum => Mathf.Max(wrapMinimum, wrapMaximum);

        /// <summary>
        /// Unscaled time keeps the clouds moving while Time.timeScale is zero.
        /// </summary>
        private void Update() => Advance(useUnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime);

        public void Configure(Vector3 direction, float speed, float minimum, float maximum, bool ignoreTimeScale = false)
        {
            worldMoveDirection = GetPlanarDirection(direction);
            worldSpeed = Mathf.Max(0f, speed);
            wrapMinimum = Mathf.Min(minimum, maximum);
            wrapMaximum = Mathf.Max(minimum, maximum);
            useUnscaledTime = ignoreTimeScale;
        }

        public void Advance(float deltaTime)
        {
            float minimum = WrapMinimum;
            float maximum = WrapMaximum;
            float span = maximum - minimum;
            float speed = WorldSpeed;
            // Nothing moves for a non-positive delta, zero speed, or bounds that are equal.
            if (deltaTime <= 0f || speed <= 0f || span <= Mathf.Epsilon) return;

            Vector3 direction = WorldMoveDirection;
            Vector3 displacement = direction * (speed * deltaTime);
            // Only direct children move; the root transform itself stays where it is.
            for (int i = 0; i < transform.childCount; i++)
            {
                Transform cloudElement = transform.GetChild(i);
                cloudElement.position += displacement;
                Vector3 position = cloudElement.position;
                // The projection is measured from the world origin along the move direction, so
                // the bounds are world coordinates along that axis.
                float projection = Vector3.Dot(position, direction);
                if (projection >= minimum && projection <= maximum) continue;

                // With bounds -65 and 40 the span is 105; a projection of 41 wraps to -65 +
                // Repeat(106, 105) = -64.
                float wrappedProjection = minimum + Mathf.Repeat(projection - minimum, span);
                // The correction is applied along the direction only, so each cloud keeps its
                // perpendicular offset and height.
                cloudElement.position = position + direction * (wrappedProjection - projection);
            }
        }

        private static Vector3 GetPlanarDirection(Vector3 direction)
        {
            direction.y = 0f;
            return direction.sqrMagnitude > 0.000001f ? direction.normalized : Vector3.right;
        }
    }
}
