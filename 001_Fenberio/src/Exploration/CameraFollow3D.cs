/*
 * Drives a single gameplay camera that trails a follow target and layers several modes on top of
 * that follow. It supports right-mouse or touch free-look panning, stepped orbiting around world
 * up, scroll zoom by field of view or by distance along the view axis, and temporary focus targets
 * with a timed transition back. Update reads input, gated by the GM panel and GameplayActionGate,
 * and only mutates state such as isFreeLook, queuedRotation, targetFieldOfView, offset and
 * freeLookOffset. LateUpdate then turns that state into the camera transform. Other code reaches
 * the live instance through the static ActiveCamera, and player look preferences persist through
 * PlayerPrefs.
 */
using System;
using Fenberio.Core;
using Fenberio.Farming;
using Fenberio.Gameplay;
using Fenberio.UI;
using Fenberio.World;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Fenberio.Exploration
{
    /// <summary>
    /// An execution order of 100 makes this LateUpdate run after default-order LateUpdate
    /// callbacks, so it reads follow targets after they have moved that frame.
    /// </summary>
    [DefaultExecutionOrder(100)]
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Camera))]
    [AddComponentMenu("Fenberio/Exploration/Camera Follow 3D")]
    public sealed class CameraFollow3D : MonoBehaviour
    {
        [Header("Follow")]
        [SerializeField] private Transform target;
        /// <summary>
        /// SmoothDamp time for ordinary following in LateUpdate; a focus transition replaces it
        /// with focusTransitionSmoothTime.
        /// </summary>
        [SerializeField, Min(0f)] private float smoothTime = 0.12f;

        [Header("Zoom")]
        [SerializeField] private CameraZoomMode zoomMode = CameraZoomMode.LocalForward;
        [SerializeField, Min(0.01f)] private float scrollSensitivity = 1f;

        [Header("FOV Zoom")]
        [SerializeField, Range(1f, 178f)] private float minimumFieldOfView = 20f;
        /// <summary>
        /// OnValidate raises this to the minimum whenever it is set lower, so the clamp range in
        /// ApplyZoom never inverts.
        /// </summary>
        [SerializeField, Range(1f, 178f)] private float maximumFieldOfView = 50f;
        /// <summary>
        /// Field-of-view degrees per scroll unit; positive scroll subtracts it, which narrows the
        /// view.
        /// </summary>
        [SerializeField, Min(0.1f)] private float fieldOfViewStep = 3f;
        [SerializeField, Min(0f)] private float fieldOfViewSmoothTime = 0.08f;

        [Header("Local Forward Zoom")]
        [SerializeField, Min(0.1f)] private float minimumForwardDistance = 5f;
        [SerializeField, Min(0.1f)] private float maximumForwardDistance = 18f;
        /// <summary>
        /// World units moved along forward per scroll unit in LocalForward mode.
        /// </summary>
        [SerializeField, Min(0.01f)] private float forwardStep = 1.25f;

        [Header("Free Look")]
        [SerializeField] private KeyCode freeLookToggleKey = KeyCode.Y;
        /// <summary>
        /// With None, Update skips the key check and ShouldConsumePlayerLockShortcut returns false.
        /// </summary>
        [SerializeField, Tooltip("自由视角或临时聚焦时，重新锁定回玩家的快捷键。None 表示关闭键盘快捷键。")] private KeyCode lockPlayerKey = KeyCode.None;
        /// <summary>
        /// The mouse path also multiplies by FreeLookMouseScale, while the touch path does not.
        /// </summary>
        [SerializeField, Range(0f, 100f), Tooltip("自由视角平移灵敏度（PC 鼠标拖拽和移动端触摸共用）。")] private float freeLookSensitivity = 20f;
        /// <summary>
        /// Divides unscaled delta time in the return lerp in LateUpdate, and is also the focus
        /// transition time used by the lock-player key.
        /// </summary>
        [SerializeField, Min(0.01f)] private float freeLookReturnSmoothTime = 0.3f;
        [Header("Free Look 反向")]
        [SerializeField, Tooltip("自由视角 X 轴平移反向（玩家可设置）。")] private bool freeLookInvertX;
        [SerializeField, Tooltip("自由视角 Y 轴平移反向（玩家可设置）。")] private bool freeLookInvertY;

        [Header("自由视角碰撞")]
        [SerializeField, Tooltip("开启后自由视角相机会像有实体一样被墙体、栅栏等场景碰撞体挡住，不能直接穿模飞过去。")]
        private bool enableFreeLookCollision = true;
        [SerializeField, Min(0.05f), Tooltip("自由视角相机的碰撞检测半径（球形），越大越不容易穿过窄缝但也更容易被小物件卡住。")]
        private float freeLookCollisionRadius = 0.3f;
        [SerializeField, Tooltip("自由视角相机会与这些层的碰撞体发生碰撞（触发器碰撞体始终被忽略）。默认排除 UI/Player/Enemy/Projectile/Ignore Raycast。")]
        private LayerMask freeLookCollisionLayers = ~(
            (1 << 1) | (1 << 2) | (1 << 5) | (1 << 7) | (1 << 9) | (1 << 10));
        [SerializeField, Tooltip("自由视角相机允许下降到的最低世界高度，避免飞到地下。")]
        private float freeLookMinimumHeight = 0.5f;
        /// <summary>
        /// The cast reaches this far past the move and the result is pulled back by the same
        /// amount. For example, a 1-unit move that hits at 0.6 is allowed 0.55.
        /// </summary>
        private const float FreeLookCollisionSkinWidth = 0.05f;
        private const float FreeLookMouseScale = 25f;

        [Header("Orbit")]
        [SerializeField] private bool orbitEnabled = true;
        [SerializeField] private KeyCode rotateLeftKey = KeyCode.Q;
        [SerializeField] private KeyCode rotateRightKey = KeyCode.E;
        /// <summary>
        /// A queued rotation is split into steps no larger than this; Q and E each queue exactly
        /// one step.
        /// </summary>
        [SerializeField, Range(1f, 180f)] private float rotationStep = 45f;
        /// <summary>
        /// Duration of each orbit step in unscaled seconds, which is the denominator of the
        /// normalized time in UpdateOrbitAnimation.
        /// </summary>
        [SerializeField, Min(0.01f)] private float rotationDuration = 0.28f;
        /// <summary>
        /// Evaluated on 0 to 1; OnValidate restores the default ease if the curve is null or has no
        /// keys.
        /// </summary>
        [SerializeField] private AnimationCurve rotationEase = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);

        [Header("Sprite Facing")]
        [SerializeField] private bool billboardFacingEnabled = true;
        [SerializeField, Tooltip("运行时全场景扫描 SpriteRenderer 并自动补挂 BillboardSprite。默认关闭，请让 prefab 自带 BillboardSprite。")] private bool automaticallyBillboardSceneSprites;
        /// <summary>
        /// Unscaled seconds between automatic billboard scans, which only happen when
        /// automaticallyBillboardSceneSprites is on.
        /// </summary>
        [SerializeField, Min(0.1f)] private float billboardRefreshInterval = 1f;

        /// <summary>
        /// Each instance writes this in Awake, OnEnable and every Update, so the most recent writer
        /// decides the value.
        /// </summary>
        public static bool BillboardsEnabled { get; private set; } = true;
        /// <summary>
        /// Set in Awake and OnEnable and cleared in OnDisable only if it still points at this
        /// camera. The static helpers find their controller through it.
        /// </summary>
        public static Camera ActiveCamera { get; private set; }

        /// <summary>
        /// If the override camera has no CameraFollow3D, IsFreeLook and
        /// ShouldConsumePlayerLockShortcut return false and ToggleFreeLook and RequestRotate do
        /// nothing.
        /// </summary>
        public static void SetActiveCameraOverride(Camera camera) => ActiveCamera = camera;

        /// <summary>
        /// Raised only by SetFreeLook, and only when the mode actually changes.
        /// </summary>
        public static event Action FreeLookChanged;

        public static bool IsFreeLook
        {
            get
            {
                Camera cam = ActiveCamera;
                if (cam == null)
                    return false;
                CameraFollow3D mgr = cam.GetComponent<CameraFollow3D>();
                return mgr != null && mgr.isFreeLook;
            }
        }

        public KeyCode LockPlayerKey => lockPlayerKey;

        /// <summary>
        /// Returns true under the same condition in which Update acts on the lock key: the key
        /// matches, and the camera is in free look or has a focus target. Other input handlers can
        /// use it to leave that key alone.
        /// </summary>
        public static bool ShouldConsumePlayerLockShortcut(KeyCode key)
        {
            if (key == KeyCode.None)
            {
                return false;
            }

            Camera camera = ActiveCamera;
            if (camera == null)
            {
                return false;
            }

            CameraFollow3D controller = camera.GetComponent<CameraFollow3D>();
            return controller != null
                && controller.lockPlayerKey == key
                && (controller.isFreeLook || controller.focusTarget != null);
        }

        public static void ToggleFreeLook()
        {
            Camera cam = ActiveCamera;
            if (cam == null)
                return;
            CameraFollow3D mgr = cam.GetComponent<CameraFollow3D>();
            if (mgr == null)
                return;
            mgr.SetFreeLook(!mgr.isFreeLook);
        }

        /// <summary>
        /// Any direction that is not positive, including 0, rotates by the negative step.
        /// </summary>
        public static void RequestRotate(int direction)
        {
            Camera cam = ActiveCamera;
            if (cam == null)
                return;
            CameraFollow3D mgr = cam.GetComponent<CameraFollow3D>();
            if (mgr == null || !mgr.orbitEnabled)
                return;
            mgr.RotateView(direction > 0 ? mgr.rotationStep : -mgr.rotationStep);
        }

        /// <summary>
        /// The early return keeps the event and HUD messages tied to real changes. Enabling freezes
        /// the camera at its current spot as the anchor. Disabling turns the current position into
        /// an offset from the follow position, which LateUpdate then decays so the camera glides
        /// back instead of jumping.
        /// </summary>
        public void SetFreeLook(bool enabled)
        {
            if (isFreeLook == enabled)
                return;
            isFreeLook = enabled;
            if (isFreeLook)
            {
                freeLookAnchor = transform.position;
                freeLookOffset = Vector3.zero;
                isReturningFromFreeLook = false;
                // Clears leftover follow velocity so SmoothDamp does not resume with stale
                // momentum when free look ends.
                followVelocity = Vector3.zero;
                // -1 means no touch finger is tracked; the touch path then waits for a new Began
                // touch.
                freeLookTouchFingerId = -1;
                debug.Log(this, nameof(CameraFollow3D), "Free look enabled.");
                Fenberio.UI.HudFeedback.Show("相机跟随模式：自由模式", Fenberio.UI.HudFeedbackTone.Info);
            }
            else
            {
                Transform followTarget = ActiveFollowTarget;
                if (followTarget != null)
                {
                    // Example: target at origin, offset (0, 4.5, -10), camera at (3, 4.5, -10)
                    // gives freeLookOffset (3, 0, 0), which LateUpdate shrinks toward zero.
                    freeLookOffset = transform.position - (followTarget.position + offset);
                }
                else
                {
                    freeLookOffset = Vector3.zero;
                }
                isReturningFromFreeLook = true;
                freeLookTouchFingerId = -1;
                debug.Log(this, nameof(CameraFollow3D), "Free look disabled; returning to target.");
                Fenberio.UI.HudFeedback.Show("相机跟随模式：锁定模式", Fenberio.UI.HudFeedbackTone.Info);
            }

            FreeLookChanged?.Invoke();
        }

        public CameraZoomMode ZoomMode
        {
            get => zoomMode;
            set => zoomMode = value;
        }

        public float FreeLookSensitivity
        {
            get => freeLookSensitivity;
            set
            {
                // Clamped to the same range as the inspector attribute and saved immediately.
                freeLookSensitivity = UnityEngine.Mathf.Clamp(value, 0f, 100f);
                PlayerPrefs.SetFloat(FreeLookSensitivityPrefKey, freeLookSensitivity);
                PlayerPrefs.Save();
            }
        }

        public void SetFreeLookSensitivity(float value) => FreeLookSensitivity = value;

        public bool FreeLookInvertX
        {
            get => freeLookInvertX;
            set
            {
                freeLookInvertX = value;
                PlayerPrefs.SetInt(FreeLookInvertXKey, value ? 1 : 0);
                PlayerPrefs.Save();
            }
        }

        public bool FreeLookInvertY
        {
            get => freeLookInvertY;
            set
            {
                freeLookInvertY = value;
                PlayerPrefs.SetInt(FreeLookInvertYKey, value ? 1 : 0);
                PlayerPrefs.Save();
            }
        }

        public void SetFreeLookInvertX(bool value) => FreeLookInvertX = value;
        public void SetFreeLookInvertY(bool value) => FreeLookInvertY = value;

        public Transform Target => target;
        public Transform FocusTarget => focusTarget;
        /// <summary>
        /// A focus target, while set, takes precedence over the main target for all following,
        /// orbiting and gizmos.
        /// </summary>
        public Transform ActiveFollowTarget => focusTarget != null ? focusTarget : target;
        public bool IsOrbiting => orbiting;
        public bool IsFocusTransitioning => focusTransitioning;

        /// <summary>
        /// With preserveCurrentOffset and a non-null target, the camera keeps its current framing.
        /// Otherwise offset resets to (0, 4.5, -10), which also discards any zoom or orbit applied
        /// to the old offset.
        /// </summary>
        public void SetTarget(Transform followTarget, bool preserveCurrentOffset = true)
        {
            target = followTarget;

            if (preserveCurrentOffset && target != null)
            {
                offset = transform.position - target.position;
            }
            else
            {
                offset = new Vector3(0f, 4.5f, -10f);
            }

            UpdateDepthSortingAxis();
            debug.Log(this, nameof(CameraFollow3D), "Follow target set to " + (target != null ? target.name : "none") + ".");
        }

        /// <summary>
        /// A null target is delegated to ClearFocusTarget. Re-setting the current focus returns
        /// early so a running transition is not restarted.
        /// </summary>
        public void SetFocusTarget(Transform temporaryTarget, float transitionSmoothTime)
        {
            if (temporaryTarget == null)
            {
                ClearFocusTarget(transitionSmoothTime);
                return;
            }

            if (focusTarget == temporaryTarget)
            {
                return;
            }

            focusTarget = temporaryTarget;
            BeginFocusTransition(transitionSmoothTime);
            debug.Log(this, nameof(CameraFollow3D), "Focus target set to " + focusTarget.name + ".");
        }

        /// <summary>
        /// In free look, the camera is re-anchored where it stands so releasing focus does not move
        /// it. Otherwise a timed transition starts back toward the main target.
        /// </summary>
        public void ClearFocusTarget(float transitionSmoothTime)
        {
            if (focusTarget == null)
            {
                return;
            }

            focusTarget = null;
            if (isFreeLook)
            {
                freeLookAnchor = transform.position;
                freeLookOffset = Vector3.zero;
                debug.Log(this, nameof(CameraFollow3D), "Focus released in free look; anchor updated to current position.");
            }
            else
            {
                BeginFocusTransition(transitionSmoothTime);
                debug.Log(this, nameof(CameraFollow3D), "Focus released; returning to " + (target != null ? target.name : "none") + ".");
            }
        }

        /// <summary>
        /// Smooth time is floored at 0.01, and the transition is cut off after four smooth times at
        /// most. For example, 0.5 gives a 2-second cap unless LateUpdate sees it settle earlier.
        /// </summary>
        private void BeginFocusTransition(float transitionSmoothTime)
        {
            focusTransitionSmoothTime = Mathf.Max(0.01f, transitionSmoothTime);
            focusTransitionRemaining = focusTransitionSmoothTime * 4f;
            focusTransitioning = true;
        }

        /// <summary>
        /// Claims ActiveCamera and disables other MainCamera-tagged cameras. It seeds the zoom
        /// target from the camera's current FOV. Sensitivity is read only when its key exists,
        /// while the invert flags fall back to their current values.
        /// </summary>
        private void Awake()
        {
            controlledCamera = GetComponent<Camera>();
            ActiveCamera = controlledCamera;
            BillboardsEnabled = billboardFacingEnabled;
            DisableOtherMainCameras();
            depthSorting = GetComponent<WorldSpriteDepthSorting>();
            targetFieldOfView = controlledCamera.fieldOfView;
            if (PlayerPrefs.HasKey(FreeLookSensitivityPrefKey))
            {
                freeLookSensitivity = PlayerPrefs.GetFloat(FreeLookSensitivityPrefKey);
            }
            freeLookInvertX = PlayerPrefs.GetInt(FreeLookInvertXKey, freeLookInvertX ? 1 : 0) != 0;
            freeLookInvertY = PlayerPrefs.GetInt(FreeLookInvertYKey, freeLookInvertY ? 1 : 0) != 0;
        }

        private void OnEnable()
        {
            if (controlledCamera == null)
            {
                controlledCamera = GetComponent<Camera>();
            }

            // Re-enabling reclaims ActiveCamera, which OnDisable may have cleared.
            ActiveCamera = controlledCamera;
            BillboardsEnabled = billboardFacingEnabled;
        }

        private void OnDisable()
        {
            // The comparison avoids clearing an ActiveCamera that another camera or an override
            // has already taken.
            if (ActiveCamera == controlledCamera)
            {
                ActiveCamera = null;
            }
        }

        /// <summary>
        /// Offset is derived from where the target and camera were placed in the scene. Camera
        /// disabling runs again here, after every scene object's Awake.
        /// </summary>
        private void Start()
        {
            if (target != null)
            {
                offset = transform.position - target.position;
            }

            DisableOtherMainCameras();
            RefreshSceneBillboards();
            UpdateDepthSortingAxis();
        }

        private void OnValidate()
        {
            if (maximumFieldOfView < minimumFieldOfView)
            {
                maximumFieldOfView = minimumFieldOfView;
            }

            if (maximumForwardDistance < minimumForwardDistance)
            {
                maximumForwardDistance = minimumForwardDistance;
            }

            // A missing or empty curve would make every Evaluate call in UpdateOrbitAnimation
            // meaningless, so the default ease is restored.
            if (rotationEase == null || rotationEase.length == 0)
            {
                rotationEase = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
            }
        }

        private void Update()
        {
            // Billboard upkeep runs before the input gates, so it continues while the GM panel is
            // open or camera input is blocked.
            BillboardsEnabled = billboardFacingEnabled;
            if (billboardFacingEnabled && automaticallyBillboardSceneSprites && Time.unscaledTime >= nextBillboardRefreshTime)
            {
                RefreshSceneBillboards();
                nextBillboardRefreshTime = Time.unscaledTime + billboardRefreshInterval;
            }

            if (GMPanel.IsOpen)
            {
                return;
            }

            if (!GameplayActionGate.Allows(GameplayAction.Camera))
            {
                return;
            }

            // Input is handled in a fixed order: the toggle key, then the lock key, then panning,
            // then the orbit keys, and finally scroll zoom, which returns early when there is
            // nothing to apply.
            if (Input.GetKeyDown(freeLookToggleKey))
            {
                SetFreeLook(!isFreeLook);
            }

            if (lockPlayerKey != KeyCode.None && Input.GetKeyDown(lockPlayerKey))
            {
                // Focus is cleared first, with the return smooth time, then free look is left.
                // When both were active, SetFreeLook(false) measures its return offset from the
                // main target.
                if (isFreeLook || focusTarget != null)
                {
                    ClearFocusTarget(freeLookReturnSmoothTime);
                    SetFreeLook(false);
                }
            }

            if (isFreeLook)
            {
                UpdateFreeLookPan();
            }

            if (orbitEnabled && Input.GetKeyDown(rotateLeftKey))
            {
                RotateView(-rotationStep);
            }
            if (orbitEnabled && Input.GetKeyDown(rotateRightKey))
            {
                RotateView(rotationStep);
            }

            float scroll = Input.mouseScrollDelta.y;
            // Scroll under 0.01 is treated as noise, and scroll over UI is left to the UI.
            if (Mathf.Abs(scroll) <= 0.01f || IsPointerOverUi())
            {
                return;
            }

            ApplyZoom(scroll * scrollSensitivity);
        }

        /// <summary>
        /// FOV smoothing and the orbit animation run before the target check, so they still work
        /// without a follow target. Positioning then takes one of three paths: hold at the
        /// free-look anchor, place directly during an orbit, or SmoothDamp toward target plus
        /// offset.
        /// </summary>
        private void LateUpdate()
        {
            float deltaTime = Time.unscaledDeltaTime;

            if (controlledCamera != null && zoomMode == CameraZoomMode.FieldOfView)
            {
                controlledCamera.fieldOfView = Mathf.SmoothDamp(
                    controlledCamera.fieldOfView,
                    targetFieldOfView,
                    ref fieldOfViewVelocity,
                    fieldOfViewSmoothTime,
                    Mathf.Infinity,
                    deltaTime);
            }

            // When camera actions are gated, the orbit advances with zero time. It stays mid-step
            // but still returns true, so the camera keeps being placed directly.
            bool animatedOrbit = UpdateOrbitAnimation(GameplayActionGate.Allows(GameplayAction.Camera) ? Time.unscaledDeltaTime : 0f);

            Transform followTarget = ActiveFollowTarget;
            if (followTarget == null)
            {
                return;
            }

            Vector3 desiredPosition = followTarget.position + offset;

            // Free-look positioning applies only without a focus target; a focus target is
            // followed normally even in free look. The last target position is still recorded so
            // velocity estimates stay valid.
            if (isFreeLook && focusTarget == null)
            {
                Vector3 freeFollowTarget = freeLookAnchor + freeLookOffset;
                if (enableFreeLookCollision && freeFollowTarget.y < freeLookMinimumHeight)
                {
                    freeFollowTarget.y = freeLookMinimumHeight;
                }
                transform.position = freeFollowTarget;
                followVelocity = Vector3.zero;
                lastFollowTargetPosition = followTarget.position;
                hasLastFollowTargetPosition = true;
                return;
            }

            if (isReturningFromFreeLook)
            {
                // Vector3.Lerp clamps its factor, so a frame longer than the return time snaps the
                // offset. At 60 fps with 0.3 s, about 5.6% is removed per frame until the length
                // drops under roughly 0.032.
                freeLookOffset = Vector3.Lerp(freeLookOffset, Vector3.zero, UnityEngine.Time.unscaledDeltaTime / freeLookReturnSmoothTime);
                if (freeLookOffset.sqrMagnitude < 0.001f)
                {
                    freeLookOffset = Vector3.zero;
                    isReturningFromFreeLook = false;
                }
                desiredPosition += freeLookOffset;
            }

            // The fading lag starts from where the camera lagged behind and reaches zero as the
            // ease completes. Setting followVelocity to the target's own velocity lets SmoothDamp
            // continue without a jolt afterward, and any focus transition is ended.
            if (animatedOrbit)
            {
                transform.position = desiredPosition - orbitCurrentLagFade;
                followVelocity = EstimateFollowVelocity(followTarget);
                focusTransitioning = false;
                lastFollowTargetPosition = followTarget.position;
                hasLastFollowTargetPosition = true;
                return;
            }

            // Uses the focus smooth time while a focus transition runs, otherwise the normal
            // follow smooth time.
            transform.position = Vector3.SmoothDamp(
                transform.position,
                desiredPosition,
                ref followVelocity,
                focusTransitioning ? focusTransitionSmoothTime : smoothTime,
                Mathf.Infinity,
                deltaTime);

            if (focusTransitioning)
            {
                focusTransitionRemaining -= Time.unscaledDeltaTime;
                // Ends when the time budget is spent, or when both position error and velocity
                // fall under 0.01 units.
                if (focusTransitionRemaining <= 0f || ((transform.position - desiredPosition).sqrMagnitude <= 0.0001f && followVelocity.sqrMagnitude <= 0.0001f))
                {
                    focusTransitioning = false;
                }
            }

            lastFollowTargetPosition = followTarget.position;
            hasLastFollowTargetPosition = true;
        }

        /// <summary>
        /// Finite difference of the target position per unscaled second. Returns zero when there is
        /// no earlier sample or the frame time is not positive.
        /// </summary>
        private Vector3 EstimateFollowVelocity(Transform target)
        {
            if (!hasLastFollowTargetPosition)
            {
                return Vector3.zero;
            }

            float deltaTime = Time.unscaledDeltaTime;
            if (deltaTime <= 0f)
            {
                return Vector3.zero;
            }

            return (target.position - lastFollowTargetPosition) / deltaTime;
        }

        /// <summary>
        /// Angles accumulate, so rapid presses queue up. With a 45 step, two quick presses of E
        /// queue 90, which plays as two consecutive 45-degree steps.
        /// </summary>
        public void RotateView(float angle)
        {
            if (!orbitEnabled)
            {
                return;
            }

            queuedRotation += angle;
            debug.Log(this, nameof(CameraFollow3D), $"Queued orbit {angle:F1} degrees.");

            if (!orbiting)
            {
                StartNextOrbitStep();
            }
        }

        /// <summary>
        /// Each step takes at most rotationStep in the sign of the queue. Example: -100 queued runs
        /// as -45, -45, then -10. The lag is the gap between the ideal follow position and where
        /// the camera actually is, so the orbit starts from the camera's real spot.
        /// </summary>
        private void StartNextOrbitStep()
        {
            if (Mathf.Abs(queuedRotation) < 0.01f)
            {
                return;
            }

            float stepAngle = Mathf.Min(rotationStep, Mathf.Abs(queuedRotation));
            orbitAngle = Mathf.Sign(queuedRotation) * stepAngle;
            queuedRotation -= orbitAngle;
            orbitElapsed = 0f;
            orbitStartOffset = offset;
            orbitStartRotation = transform.rotation;

            Transform followTarget = ActiveFollowTarget;
            Vector3 followedPosition = followTarget != null ? followTarget.position + offset : transform.position;
            orbitLagFade = followedPosition - transform.position;
            orbitCurrentLagFade = orbitLagFade;
            orbiting = true;
        }

        /// <summary>
        /// Spin is recomputed from the start offset and rotation every frame, so rounding never
        /// accumulates. Returns true while a step runs, including its final frame, and chains the
        /// next queued step immediately.
        /// </summary>
        private bool UpdateOrbitAnimation(float deltaTime)
        {
            if (!orbiting)
            {
                return false;
            }

            orbitElapsed += deltaTime;
            float normalizedTime = Mathf.Clamp01(orbitElapsed / rotationDuration);
            float easedTime = rotationEase.Evaluate(normalizedTime);
            Quaternion spin = Quaternion.AngleAxis(orbitAngle * easedTime, Vector3.up);

            // Rotating offset about world up swings the camera around the target, and rotating the
            // camera by the same spin keeps its view toward the target unchanged.
            offset = spin * orbitStartOffset;
            transform.rotation = spin * orbitStartRotation;
            orbitCurrentLagFade = orbitLagFade * (1f - easedTime);
            // The horizontal view direction changes every orbit frame, so the sprite sorting axis
            // is pushed each time.
            UpdateDepthSortingAxis();

            if (normalizedTime >= 1f)
            {
                orbiting = false;
                StartNextOrbitStep();
            }

            return true;
        }

        /// <summary>
        /// Mouse panning needs the right button held, no active touches, no inventory drag and a
        /// pointer outside UI. Deltas are clamped to a quarter of the screen height and divided by
        /// screen height, keeping motion consistent across resolutions. Example: 1080 height, dx
        /// 10, sensitivity 20 moves about 4.63 units along the camera's left.
        /// </summary>
        private void UpdateFreeLookPan()
        {
            if (Input.touchCount == 0 && Input.GetMouseButton(1) && !InventoryDragDropCoordinator.IsDragging && !IsPointerOverUi())
            {
                float dx = Input.GetAxisRaw("Mouse X");
                float dy = Input.GetAxisRaw("Mouse Y");

                if (freeLookInvertX)
                {
                    dx = -dx;
                }
                if (freeLookInvertY)
                {
                    dy = -dy;
                }

                if (Mathf.Abs(dx) > 0.001f || Mathf.Abs(dy) > 0.001f)
                {
                    float screenHeight = Screen.height > 0 ? Screen.height : 1080f;
                    float maxMouseDelta = screenHeight * 0.25f;
                    dx = Mathf.Clamp(dx, -maxMouseDelta, maxMouseDelta);
                    dy = Mathf.Clamp(dy, -maxMouseDelta, maxMouseDelta);

                    Vector3 right = transform.right;
                    // Flattening keeps panning horizontal whatever the camera pitch.
                    right.y = 0f;
                    right.Normalize();

                    // Forward is rebuilt from world up and the flat right vector. If right
                    // collapsed to zero, it falls back to the camera's own forward.
                    Vector3 forward = Vector3.Cross(Vector3.up, right).normalized;
                    if (forward.sqrMagnitude < 0.001f)
                    {
                        forward = transform.forward;
                    }

                    Vector3 offsetDelta = (-right * (dx / screenHeight) + forward * (dy / screenHeight))
                        * freeLookSensitivity * FreeLookMouseScale;
                    // Collision is cast from the camera's current position along the move, which
                    // shortens the move in front of colliders.
                    freeLookOffset += CapFreeLookDelta(offsetDelta);
                }
            }

            // Touch panning tracks one finger by id. The tracked finger is dropped when it ends,
            // is canceled, is claimed by UI or disappears. A replacement is adopted only on its
            // Began phase, so a finger already down is never picked up mid-drag.
            if (Input.touchCount > 0)
            {
                if (freeLookTouchFingerId >= 0)
                {
                    bool tracked = false;
                    for (int i = 0; i < Input.touchCount; i++)
                    {
                        Touch scan = Input.GetTouch(i);
                        if (scan.fingerId == freeLookTouchFingerId)
                        {
                            if (scan.phase == TouchPhase.Ended || scan.phase == TouchPhase.Canceled
                                || TouchUIBlocker.IsClaimed(scan.fingerId))
                            {
                                freeLookTouchFingerId = -1;
                            }
                            tracked = true;
                            break;
                        }
                    }
                    if (!tracked)
                    {
                        freeLookTouchFingerId = -1;
                    }
                }

                if (freeLookTouchFingerId < 0)
                {
                    for (int i = 0; i < Input.touchCount; i++)
                    {
                        Touch candidate = Input.GetTouch(i);
                        if (!TouchUIBlocker.IsClaimed(candidate.fingerId)
                            && candidate.phase == TouchPhase.Began)
                        {
                            freeLookTouchFingerId = candidate.fingerId;
                            freeLookTouchLastPosition = candidate.position;
                            break;
                        }
                    }
                }

                if (freeLookTouchFingerId >= 0)
                {
                    for (int i = 0; i < Input.touchCount; i++)
                    {
                        Touch touch = Input.GetTouch(i);
                        if (touch.fingerId == freeLookTouchFingerId)
                        {
                            if (touch.phase == TouchPhase.Moved)
                            {
                                Vector2 delta = touch.deltaPosition;

                                // On WebGL both axes start inverted, and each player flag flips
                                // relative to that default.
                                bool invertXDefault = Application.platform == RuntimePlatform.WebGLPlayer;
                                bool invertYDefault = Application.platform == RuntimePlatform.WebGLPlayer;

                                if (freeLookInvertX != invertXDefault)
                                {
                                    delta.x = -delta.x;
                                }
                                if (freeLookInvertY != invertYDefault)
                                {
                                    delta.y = -delta.y;
                                }

                                float screenHeight = Screen.height > 0 ? Screen.height : 1080f;
                                if (delta.sqrMagnitude > 0.01f)
                                {
                                    Vector3 right = transform.right;
                                    right.y = 0f;
                                    right.Normalize();

                                    Vector3 forward = Vector3.Cross(Vector3.up, right).normalized;
                                    if (forward.sqrMagnitude < 0.001f)
                                    {
                                        forward = transform.forward;
                                    }

                                    // Pixels over screen height times sensitivity, without the
                                    // mouse scale. A 108-pixel drag at 1080 height with
                                    // sensitivity 20 moves 2 units.
                                    Vector3 offsetDelta = (-right * (delta.x / screenHeight) + forward * (delta.y / screenHeight)) * freeLookSensitivity;
                                    freeLookOffset += CapFreeLookDelta(offsetDelta);
                                }
                                freeLookTouchLastPosition = touch.position;
                            }
                            else
                            {
                                freeLookTouchLastPosition = touch.position;
                            }
                            // Returning here stops the scan once the tracked finger has been
                            // handled.
                            return;
                        }
                    }
                    return;
                }
            }
            else
            {
                // With no touches, any tracked finger is forgotten.
                freeLookTouchFingerId = -1;
            }
        }

        /// <summary>
        /// In FOV mode, positive scroll narrows the view: 50 with scroll 1 and step 3 targets 47,
        /// clamped to the range. In forward mode, distance 10 with scroll 1 and step 1.25 becomes
        /// 8.75, and offset moves 1.25 forward. Without a main target the camera itself moves,
        /// unclamped.
        /// </summary>
        private void ApplyZoom(float scroll)
        {
            if (controlledCamera == null)
            {
                return;
            }

            if (zoomMode == CameraZoomMode.FieldOfView)
            {
                targetFieldOfView = Mathf.Clamp(
                    targetFieldOfView - scroll * fieldOfViewStep,
                    minimumFieldOfView,
                    maximumFieldOfView);
                debug.Log(this, nameof(CameraFollow3D), $"Target FOV {targetFieldOfView:F1}.");
                return;
            }

            Vector3 localForward = transform.forward.normalized;

            if (target == null)
            {
                transform.position += localForward * (scroll * forwardStep);
                return;
            }

            float distance = Mathf.Max(0.01f, -Vector3.Dot(offset, localForward));
            float nextDistance = Mathf.Clamp(
                distance - scroll * forwardStep,
                minimumForwardDistance,
                maximumForwardDistance);
            offset += localForward * (distance - nextDistance);
            // In free look, LateUpdate places the camera at the anchor, so the anchor moves by the
            // same collision-capped amount to make the zoom visible.
            MoveFreeLookAnchor(localForward * (distance - nextDistance));
            debug.Log(this, nameof(CameraFollow3D), $"Forward distance {nextDistance:F2}.");
        }

        /// <summary>
        /// Returns how far the camera may travel: the full distance, or the hit distance minus the
        /// skin width and never below zero. Non-positive input is returned unchanged.
        /// </summary>
        private float ResolveFreeLookCollisionDistance(Vector3 origin, Vector3 direction, float distance)
        {
            if (distance <= 0f)
            {
                return distance;
            }

            if (Physics.SphereCast(
                    origin,
                    freeLookCollisionRadius,
                    direction,
                    out RaycastHit hit,
                    distance + FreeLookCollisionSkinWidth,
                    freeLookCollisionLayers,
                    QueryTriggerInteraction.Ignore))
            {
                return Mathf.Max(0f, hit.distance - FreeLookCollisionSkinWidth);
            }

            return distance;
        }

        /// <summary>
        /// Returns 0 at the widest FOV or farthest distance and 1 at the narrowest or closest. The
        /// FOV branch reads the target rather than the current value. Example: target 35 in 20 to
        /// 50 gives 0.5.
        /// </summary>
        public float GetZoomNormalized()
        {
            if (controlledCamera == null)
            {
                return 0f;
            }

            if (zoomMode == CameraZoomMode.FieldOfView)
            {
                float fovSpan = maximumFieldOfView - minimumFieldOfView;
                if (Mathf.Approximately(fovSpan, 0f))
                {
                    return 0f;
                }
                return Mathf.Clamp01((maximumFieldOfView - targetFieldOfView) / fovSpan);
            }

            Vector3 localForward = transform.forward.normalized;
            float distance = Mathf.Max(0.01f, -Vector3.Dot(offset, localForward));
            float distanceSpan = maximumForwardDistance - minimumForwardDistance;
            if (Mathf.Approximately(distanceSpan, 0f))
            {
                return 0f;
            }
            return Mathf.Clamp01((maximumForwardDistance - distance) / distanceSpan);
        }

        /// <summary>
        /// Inverse of GetZoomNormalized. Example: t 0.5 with distances 5 to 18 gives 11.5. Offset
        /// always moves by the difference. Without a main target the camera is moved too; otherwise
        /// only the free-look anchor follows.
        /// </summary>
        public void SetZoomNormalized(float t)
        {
            if (controlledCamera == null)
            {
                return;
            }

            t = Mathf.Clamp01(t);

            if (zoomMode == CameraZoomMode.FieldOfView)
            {
                targetFieldOfView = Mathf.Lerp(maximumFieldOfView, minimumFieldOfView, t);
                return;
            }

            Vector3 localForward = transform.forward.normalized;
            float desiredDistance = Mathf.Lerp(maximumForwardDistance, minimumForwardDistance, t);

            float distance = Mathf.Max(0.01f, -Vector3.Dot(offset, localForward));
            float delta = distance - desiredDistance;
            offset += localForward * delta;
            if (target == null)
            {
                transform.position += localForward * delta;
                return;
            }

            MoveFreeLookAnchor(localForward * delta);

            debug.Log(this, nameof(CameraFollow3D), $"Zoom set to {t:F2} (distance {desiredDistance:F2}).");
        }

        /// <summary>
        /// The anchor only matters in free look without a focus target, because that is the only
        /// case in which LateUpdate reads it.
        /// </summary>
        private void MoveFreeLookAnchor(Vector3 anchorDelta)
        {
            if (!isFreeLook || focusTarget != null)
            {
                return;
            }

            freeLookAnchor += CapFreeLookDelta(anchorDelta);
        }

        /// <summary>
        /// Keeps the direction and only shortens the length. Moves under 0.001 units, and all moves
        /// while collision is off, pass through unchanged.
        /// </summary>
        private Vector3 CapFreeLookDelta(Vector3 delta)
        {
            if (enableFreeLookCollision && delta.sqrMagnitude > 0.000001f)
            {
                float capped = ResolveFreeLookCollisionDistance(
                    transform.position,
                    delta.normalized,
                    delta.magnitude);
                delta = delta.normalized * capped;
            }
            return delta;
        }

        /// <summary>
        /// Adds BillboardSprite to sprites that are not ground, not part of a placement preview,
        /// and not already under a billboard, which prevents stacking. Standalone world-space
        /// canvases get one if they lack it and are reconfigured on every scan.
        /// </summary>
        private void RefreshSceneBillboards()
        {
            if (!billboardFacingEnabled || !automaticallyBillboardSceneSprites)
            {
                return;
            }

            SpriteRenderer[] renderers = FindObjectsOfType<SpriteRenderer>();
            foreach (SpriteRenderer renderer in renderers)
            {
                if (renderer == null || IsGroundRenderer(renderer.transform) || renderer.GetComponentInParent<ObstaclePlacementPreview>() != null || HasBillboardInParents(renderer.transform))
                {
                    continue;
                }

                renderer.gameObject.AddComponent<BillboardSprite>();
            }

            Canvas[] canvases = FindObjectsOfType<Canvas>(true);
            foreach (Canvas canvas in canvases)
            {
                if (!IsStandaloneWorldSpaceCanvas(canvas))
                {
                    continue;
                }

                BillboardSprite billboard = canvas.GetComponent<BillboardSprite>();
                if (billboard == null)
                {
                    billboard = canvas.gameObject.AddComponent<BillboardSprite>();
                }

                billboard.Configure(false);
            }
        }

        /// <summary>
        /// True for a world-space canvas that is its own root, has no root, or sits under a
        /// world-space root; a world-space child of a screen-space canvas is excluded.
        /// </summary>
        private static bool IsStandaloneWorldSpaceCanvas(Canvas canvas)
        {
            if (canvas == null || canvas.renderMode != RenderMode.WorldSpace)
            {
                return false;
            }

            Canvas rootCanvas = canvas.rootCanvas;
            return rootCanvas == null || rootCanvas == canvas || rootCanvas.renderMode == RenderMode.WorldSpace;
        }

        /// <summary>
        /// Checks the given transform itself as well as every ancestor.
        /// </summary>
        private static bool HasBillboardInParents(Transform current)
        {

            while (current != null)
            {
                if (current.GetComponent<BillboardSprite>() != null)
                {
                    return true;
                }

                current = current.parent;
            }

            return false;
        }
        /// <summary>
        /// Counts a renderer as ground when a MovementPlaneSurface registers it, or when its
        /// forward axis is within about 32 degrees of straight up or down (so it lies flat), or
        /// when it or an ancestor is named Ground or starts with "Ground (".
        /// </summary>
        private static bool IsGroundRenderer(Transform current)
        {
            MovementPlaneSurface registeredSurface = current.GetComponentInParent<MovementPlaneSurface>();
            if (registeredSurface != null && registeredSurface.ContainsSurfaceRenderer(current))
            {
                return true;
            }

            Vector3 forward = current.forward;
            if (forward.sqrMagnitude > 0.0001f && Mathf.Abs(Vector3.Dot(forward.normalized, Vector3.up)) > 0.85f)
            {
                return true;
            }

            while (current != null)
            {
                if (current.name == "Ground" || current.name.StartsWith("Ground ("))
                {
                    return true;
                }

                current = current.parent;
            }

            return false;
        }

        /// <summary>
        /// Includes inactive objects. Each AudioListener on a disabled camera is switched off as
        /// well, so this camera's scene keeps one active listener from among them.
        /// </summary>
        private void DisableOtherMainCameras()
        {
            Camera[] cameras = FindObjectsOfType<Camera>(true);
            foreach (Camera camera in cameras)
            {
                if (camera == null || camera == controlledCamera || !camera.CompareTag("MainCamera"))
                {
                    continue;
                }

                camera.enabled = false;

                AudioListener listener = camera.GetComponent<AudioListener>();
                if (listener != null)
                {
                    listener.enabled = false;
                }
            }
        }

        /// <summary>
        /// Looks up the sorting component lazily and skips it when absent or inactive. Looking
        /// straight down leaves no horizontal direction, so the previous axis is kept.
        /// </summary>
        private void UpdateDepthSortingAxis()
        {
            if (depthSorting == null)
            {
                depthSorting = GetComponent<WorldSpriteDepthSorting>();
            }

            if (depthSorting == null || !depthSorting.isActiveAndEnabled)
            {
                return;
            }

            Vector3 horizontalForward = transform.forward;
            horizontalForward.y = 0f;
            if (horizontalForward.sqrMagnitude > 0.0001f)
            {
                depthSorting.SetSortingAxis(horizontalForward.normalized);
            }
        }

        /// <summary>
        /// Checks the gameplay HUD's own hit area first, then the EventSystem's pointer test.
        /// </summary>
        private static bool IsPointerOverUi()
        {
            return ExplorationGameplayHud.IsPointerOverHud(Input.mousePosition)
                || (EventSystem.current != null && EventSystem.current.IsPointerOverGameObject());
        }

        private void OnDrawGizmos()
        {
            if (debug != null && debug.ShouldDraw(false))
            {
                DrawDebugGizmos();
            }
        }

        /// <summary>
        /// When there are no debug settings, gizmos are still drawn while the object is selected.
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
            Transform followTarget = ActiveFollowTarget;
            if (followTarget == null)
                return;
            // An orange line and sphere mean a focus target is being followed; blue means the main
            // target.
            Gizmos.color = focusTarget != null ? new Color(1f, 0.7f, 0.2f, 0.85f) : new Color(0.35f, 0.75f, 1f, 0.75f);
            Gizmos.DrawLine(transform.position, followTarget.position);
            Gizmos.DrawWireSphere(followTarget.position, 0.15f);
        }

        /// <summary>
        /// PlayerPrefs keys shared by Awake and the preference setters.
        /// </summary>
        private static string FreeLookSensitivityPrefKey = "Fenberio.Input.FreeLookSensitivity";
        private const string FreeLookInvertXKey = "Fenberio.Input.FreeLookInvertX";
        private const string FreeLookInvertYKey = "Fenberio.Input.FreeLookInvertY";

        [Header("Debug")]
        [SerializeField] private FeatureDebugSettings debug = new FeatureDebugSettings();

        private Camera controlledCamera;
        private WorldSpriteDepthSorting depthSorting;
        /// <summary>
        /// Camera position minus follow target position. SetTarget, Start, zoom and orbit steps
        /// change it.
        /// </summary>
        private Vector3 offset;
        private Vector3 followVelocity;
        private float targetFieldOfView;
        private float fieldOfViewVelocity;
        /// <summary>
        /// Degrees still waiting to be played as orbit steps, signed by direction.
        /// </summary>
        private float queuedRotation;
        private bool orbiting;
        private float orbitElapsed;
        private float orbitAngle;
        private Vector3 orbitStartOffset;
        private Quaternion orbitStartRotation;
        private float nextBillboardRefreshTime;
        private Transform focusTarget;
        private bool focusTransitioning;
        private float focusTransitionSmoothTime;
        private float focusTransitionRemaining;
        /// <summary>
        /// Lag captured when an orbit step starts; orbitCurrentLagFade is that lag scaled by one
        /// minus the eased time.
        /// </summary>
        private Vector3 orbitLagFade;
        private Vector3 orbitCurrentLagFade;
        /// <summary>
        /// Recorded at the end of each positioned LateUpdate so EstimateFollowVelocity has a
        /// previous sample.
        /// </summary>
        private Vector3 lastFollowTargetPosition;
        private bool hasLastFollowTargetPosition;

        private bool isFreeLook;
        /// <summary>
        /// Free-look position before panning; panning and zoom add to freeLookOffset and the
        /// anchor, and LateUpdate sums the two.
        /// </summary>
        private Vector3 freeLookAnchor;
        private Vector3 freeLookOffset;
        private bool isReturningFromFreeLook;
        private Vector2 freeLookTouchLastPosition;
        /// <summary>
        /// -1 means no finger is tracked.
        /// </summary>
        private int freeLookTouchFingerId = -1;
    }
}
