/*
 * Makes world geometry between the camera and the character see-through within a screen-space
 * circle around the character. In LateUpdate it projects a point on the character into the
 * camera's viewport and, at a throttled interval, casts a ray or sphere from the camera toward
 * that point; a hit on any collider outside the character's hierarchy counts as occlusion. A 0..1
 * strength eases toward 1 while occluded and toward 0 otherwise, and the result is cached for
 * rendering. The cached values are written as global shader properties only in the begin-rendering
 * callback of the resolved camera, and the reveal is switched off at the end of every camera's
 * rendering. The static activeController field decides which instance owns these globals.
 */
using Fenberio.Core;
using Fenberio.Exploration;
using UnityEngine;
using UnityEngine.Rendering;

namespace Fenberio.Rendering
{
    /// <summary>
    /// Order 150 places this LateUpdate after components at the default order 0, so their
    /// LateUpdate movement is already applied when the target point is read.
    /// </summary>
    [DefaultExecutionOrder(150)]
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Rendering/Character Occlusion Reveal")]
    public sealed class CharacterOcclusionReveal : MonoBehaviour
    {
        /// <summary>
        /// Compared against the shader name of occluder materials, but only when
        /// requireRevealMaterialOnOccluder is on.
        /// </summary>
        private const string RevealShaderName = "Fenberio/Environment/Occlusion Reveal 3D Lit";

        [Header("目标")]
        [SerializeField, Tooltip("圆心跟随的角色节点。为空时使用当前 GameObject。")]
        private Transform revealTarget;

        [SerializeField]
        [Tooltip("相对于角色节点的局部偏移，用来让圆心对准角色身体中心。")]
        private Vector3 targetLocalOffset = new Vector3(0f, 0.45f, 0f);

        [SerializeField, Tooltip("用于屏幕坐标和遮挡射线的相机。为空时优先使用 CameraFollow3D 的活动相机。")]
        private Camera worldCamera;

        [Header("遮挡检测")]
        [SerializeField, Tooltip("哪些物理层可以触发角色透视。")]
        private LayerMask occluderLayers = Physics.AllLayers;

        [SerializeField, Min(0f), Tooltip("遮挡检测球半径。为 0 时使用单条射线。")]
        private float probeRadius = 0.06f;

        [SerializeField, Min(0f), Tooltip("射线在角色前提前结束的距离，避免角色自身碰撞误判。")]
        private float targetDistancePadding = 0.12f;

        [SerializeField, Tooltip("开启后，只有使用 Occlusion Reveal 3D Lit 的碰撞物才会触发透视。")]
        private bool requireRevealMaterialOnOccluder;

        [SerializeField, Min(0.01f), Tooltip("遮挡检测间隔。屏幕圆心仍然每帧更新。")]
        private float detectionInterval = 0.04f;

        [Header("屏幕圆")]
        [SerializeField, Range(0f, 0.5f), Tooltip("完全透视区域的半径，以屏幕高度为 1 进行计算。")]
        private float innerRadius = 0.065f;

        [SerializeField, Range(0.001f, 1f), Tooltip("像素化过渡结束的最大半径，以屏幕高度为 1 进行计算。")]
        private float outerRadius = 0.15f;

        [SerializeField, Range(1f, 64f), Tooltip("过渡区域中单个像素块的屏幕像素尺寸。数值越大，块状感越强。")]
        private float pixelBlockSize = 7f;

        [Header("过渡")]
        [SerializeField, Min(0f), Tooltip("角色开始被遮挡时，透视圆淡入到完整效果所需的秒数。")]
        private float revealInDuration = 0.12f;

        [SerializeField, Min(0f), Tooltip("角色不再被遮挡时，透视圆恢复 Mesh 所需的秒数。")]
        private float revealOutDuration = 0.18f;

        [Header("调试")]
        [SerializeField]
        private FeatureDebugSettings debug = new FeatureDebugSettings();

        /// <summary>
        /// Reused by the NonAlloc casts so detection allocates nothing. At most 32 hits are
        /// examined per check.
        /// </summary>
        private readonly RaycastHit[] hitBuffer = new RaycastHit[32];
        /// <summary>
        /// Eased reveal amount in 0..1. SmoothDamp updates it through strengthVelocity, and both
        /// are reset together whenever the value snaps.
        /// </summary>
        private float currentStrength;
        private float strengthVelocity;
        /// <summary>
        /// Measured in unscaled time, so detection keeps running while Time.timeScale is 0.
        /// </summary>
        private float nextDetectionTime;
        private bool isOccluded;
        private bool lastLoggedOcclusion;
        /// <summary>
        /// Set in LateUpdate and read in OnBeginCameraRendering. The viewport point starts at
        /// screen centre (0.5, 0.5).
        /// </summary>
        private float cachedShaderStrength;
        private Vector3 cachedViewportPoint = new Vector3(0.5f, 0.5f, 1f);
        /// <summary>
        /// The camera assigned in the inspector, kept apart from the resolved world camera.
        /// </summary>
        private Camera configuredCamera;

        /// <summary>
        /// Property IDs are resolved once. The compatibility ID is only used to test whether an
        /// occluder material exposes that property.
        /// </summary>
        private static readonly int RevealCompatibilityId = Shader.PropertyToID("_FenberioOcclusionReveal");
        private static readonly int RevealCenterId = Shader.PropertyToID("_FenberioOcclusionRevealCenter");
        private static readonly int RevealParamsId = Shader.PropertyToID("_FenberioOcclusionRevealParams");
        private static readonly int RevealEnabledId = Shader.PropertyToID("_FenberioOcclusionRevealEnabled");

        /// <summary>
        /// The instance whose values the begin-rendering callback writes. It is claimed in OnEnable
        /// and reclaimed each LateUpdate, so the last instance to run owns it.
        /// </summary>
        private static CharacterOcclusionReveal activeController;

        /// <summary>
        /// Static, so it suspends every instance at once. Strength fades out and no globals are
        /// applied while it is set.
        /// </summary>
        public static bool Suspended { get; set; }

        /// <summary>
        /// Resolution order: the FocusTarget of a CameraFollow3D on the current camera, then
        /// revealTarget, then this transform.
        /// </summary>
        public Transform RevealTarget
        {
            get
            {
                Transform cameraFocusTarget = ResolveCameraFocusTarget();
                if (cameraFocusTarget != null) return cameraFocusTarget;
                return revealTarget != null ? revealTarget : transform;
            }
        }

        public bool IsOccluded => isOccluded;
        public float CurrentStrength => currentStrength;

        private void Awake()
        {
            // Keeps the inspector camera, because ResolveCamera overwrites worldCamera. This lets
            // the configured camera be chosen again once the follow camera is gone.
            configuredCamera = worldCamera;
        }

        private void OnEnable()
        {
            activeController = this;
            ResolveCamera();
            SpriteOcclusionRevealOccluder.RegisterCompatibleRenderers();
            RenderPipelineManager.beginCameraRendering += OnBeginCameraRendering;
            RenderPipelineManager.endCameraRendering += OnEndCameraRendering;
            // The reveal stays off until the resolved camera's first begin-rendering callback
            // applies the cached values.
            DisableShaderReveal();
        }

        private void OnDisable()
        {
            RenderPipelineManager.beginCameraRendering -= OnBeginCameraRendering;
            RenderPipelineManager.endCameraRendering -= OnEndCameraRendering;
            // Ownership is released only if this instance still holds it, so disabling a stale
            // instance leaves another owner in place.
            if (activeController == this) activeController = null;
            currentStrength = 0f;
            strengthVelocity = 0f;
            cachedShaderStrength = 0f;
            DisableShaderReveal();
        }

        private void OnValidate()
        {
            probeRadius = Mathf.Max(0f, probeRadius);
            targetDistancePadding = Mathf.Max(0f, targetDistancePadding);
            detectionInterval = Mathf.Max(0.01f, detectionInterval);
            innerRadius = Mathf.Max(0f, innerRadius);
            // Keeps the transition band at least 0.001 wide. For example, inner 0.2 with outer
            // 0.15 becomes outer 0.201.
            outerRadius = Mathf.Max(innerRadius + 0.001f, outerRadius);
            pixelBlockSize = Mathf.Max(1f, pixelBlockSize);
            revealInDuration = Mathf.Max(0f, revealInDuration);
            revealOutDuration = Mathf.Max(0f, revealOutDuration);
        }

        private void LateUpdate()
        {
            if (Suspended)
            {
                isOccluded = false;
                UpdateStrength(false);
                cachedShaderStrength = 0f;
                return;
            }
            // Reclaimed every frame, so with several enabled instances the one whose LateUpdate
            // runs last drives the shader.
            if (activeController != this) activeController = this;
            ResolveCamera();
            if (worldCamera == null)
            {
                isOccluded = false;
                UpdateStrength(false);
                cachedShaderStrength = 0f;
                return;
            }

            Vector3 targetPoint = GetTargetPoint();
            Vector3 viewportPoint = worldCamera.WorldToViewportPoint(targetPoint);
            // Viewport z is the distance along the camera's forward axis. Points behind the camera
            // or nearer than the near plane fail this test and never count as occluded.
            bool inFront = viewportPoint.z > worldCamera.nearClipPlane;

            // Detection is throttled, while strength and the screen centre still update every
            // frame. With the 0.04 default, detection runs about 25 times per second.
            if (Time.unscaledTime >= nextDetectionTime)
            {
                isOccluded = inFront && DetectOcclusion(targetPoint);
                nextDetectionTime = Time.unscaledTime + detectionInterval;
                LogOcclusionChange();
            }

            UpdateStrength(inFront && isOccluded);
            cachedViewportPoint = viewportPoint;
            // While the target is behind the camera, strength still eases, but the shader receives
            // 0.
            cachedShaderStrength = inFront ? currentStrength : 0f;
        }

        private void OnBeginCameraRendering(ScriptableRenderContext context, Camera renderingCamera)
        {
            // Only the resolved world camera renders with the reveal. Every other camera, or any
            // camera while suspended or not owned, gets it disabled.
            if (!Suspended && activeController == this && renderingCamera == worldCamera)
            {
                ApplyShaderGlobals(cachedShaderStrength, cachedViewportPoint);
                return;
            }
            DisableShaderReveal();
        }

        private void OnEndCameraRendering(ScriptableRenderContext context, Camera renderingCamera)
        {
            // Clearing the flag after each camera stops the reveal from leaking into the next
            // camera rendered in the same frame.
            if (activeController == this) DisableShaderReveal();
        }

        private void ResolveCamera()
        {
            // Priority: the CameraFollow3D active camera, then the inspector camera, then
            // Camera.main. Each must be active and enabled.
            Camera activeCamera = CameraFollow3D.ActiveCamera;
            if (activeCamera != null && activeCamera.isActiveAndEnabled)
            {
                worldCamera = activeCamera;
                return;
            }
            if (configuredCamera != null && configuredCamera.isActiveAndEnabled)
            {
                worldCamera = configuredCamera;
                return;
            }
            // Camera.main is used only when the current camera is missing or inactive, so a
            // previously resolved working camera is kept.
            if (worldCamera == null || !worldCamera.isActiveAndEnabled) worldCamera = Camera.main;
        }

        private Transform ResolveCameraFocusTarget()
        {
            // Looks first on the resolved camera and falls back to the follow system's active
            // camera.
            Camera activeCamera = worldCamera;
            if (activeCamera == null || !activeCamera.isActiveAndEnabled) activeCamera = CameraFollow3D.ActiveCamera;
            CameraFollow3D cameraFollow = activeCamera != null ? activeCamera.GetComponent<CameraFollow3D>() : null;
            return cameraFollow != null ? cameraFollow.FocusTarget : null;
        }

        private Vector3 GetTargetPoint()
        {
            return RevealTarget.TransformPoint(targetLocalOffset);
        }

        private bool DetectOcclusion(Vector3 targetPoint)
        {
            Vector3 origin = worldCamera.transform.position;
            Vector3 toTarget = targetPoint - origin;
            float distance = toTarget.magnitude;
            // The cast stops short of the target point. For example, a distance of 5 with 0.12
            // padding gives a 4.88 cast. A target within the padding plus 0.001 of the camera is
            // never occluded.
            float castDistance = distance - targetDistancePadding;
            if (castDistance <= 0.001f) return false;

            Vector3 direction = toTarget / distance;
            // Radii up to 0.0001 fall back to a single ray. Collide makes trigger colliders count
            // as occluders too.
            int hitCount = probeRadius > 0.0001f
                ? Physics.SphereCastNonAlloc(origin, probeRadius, direction, hitBuffer, castDistance, occluderLayers, QueryTriggerInteraction.Collide)
                : Physics.RaycastNonAlloc(origin, direction, hitBuffer, castDistance, occluderLayers, QueryTriggerInteraction.Collide);

            Transform targetRoot = RevealTarget.root;
            for (int index = 0; index < hitCount; index++)
            {
                Collider candidate = hitBuffer[index].collider;
                if (candidate == null) continue;
                Transform candidateTransform = candidate.transform;
                // Everything under the target's top-level root is ignored, not only the target's
                // own subtree.
                if (candidateTransform == targetRoot || candidateTransform.IsChildOf(targetRoot)) continue;
                if (requireRevealMaterialOnOccluder && !UsesRevealMaterial(candidate)) continue;
                // The first hit that passes the filters is enough, so hit order does not matter.
                return true;
            }

            return false;
        }

        /// <summary>
        /// Checks the first Renderer found on the collider's object, then the first found searching
        /// up through its parents, then the first found in its children including inactive ones.
        /// </summary>
        private static bool UsesRevealMaterial(Collider candidate)
        {
            if (RendererUsesRevealShader(candidate.GetComponent<Renderer>())) return true;
            if (RendererUsesRevealShader(candidate.GetComponentInParent<Renderer>())) return true;
            return RendererUsesRevealShader(candidate.GetComponentInChildren<Renderer>(true));
        }

        private static bool RendererUsesRevealShader(Renderer renderer)
        {
            if (renderer == null) return false;
            Material[] materials = renderer.sharedMaterials;
            for (int index = 0; index < materials.Length; index++)
            {
                Material material = materials[index];
                Shader shader = material != null ? material.shader : null;
                if (shader != null && shader.name == RevealShaderName) return true;
                // A material qualifies if its shader has the reveal name or it exposes the
                // compatibility property.
                if (material != null && material.HasProperty(RevealCompatibilityId)) return true;
            }
            return false;
        }

        private void UpdateStrength(bool shouldReveal)
        {
            float target = shouldReveal ? 1f : 0f;
            float duration = shouldReveal ? revealInDuration : revealOutDuration;
            // A zero duration snaps strength straight to the target.
            if (duration <= 0.0001f)
            {
                currentStrength = target;
                strengthVelocity = 0f;
                return;
            }
            // The duration is SmoothDamp's smoothing time. Unscaled delta time keeps the fade
            // running during a pause.
            currentStrength = Mathf.SmoothDamp(currentStrength, target, ref strengthVelocity, duration, Mathf.Infinity, Time.unscaledDeltaTime);
            // Snapping the last 0.0005 lets strength reach exactly 0, so ApplyShaderGlobals turns
            // the enabled flag off instead of leaving a residual value.
            if (Mathf.Abs(currentStrength - target) <= 0.0005f)
            {
                currentStrength = target;
                strengthVelocity = 0f;
            }
        }

        private static void DisableShaderReveal()
        {
            Shader.SetGlobalFloat(RevealEnabledId, 0f);
        }

        private void ApplyShaderGlobals(float strength, Vector3 viewportPoint)
        {
            // Only the viewport xy is passed: 0..1, with the origin at the bottom-left.
            Shader.SetGlobalVector(RevealCenterId, new Vector4(viewportPoint.x, viewportPoint.y, 0f, 0f));
            // Packed as x = inner radius, y = outer radius (both as fractions of screen height), z
            // = pixel block size, w = strength.
            Shader.SetGlobalVector(RevealParamsId, new Vector4(
                innerRadius,
                outerRadius,
                pixelBlockSize,
                Mathf.Clamp01(strength)));
            Shader.SetGlobalFloat(RevealEnabledId, strength > 0.0001f ? 1f : 0f);
        }

        private void LogOcclusionChange()
        {
            // Logs only when the occlusion state changes, not on every detection.
            if (lastLoggedOcclusion == isOccluded) return;
            lastLoggedOcclusion = isOccluded;
            debug.Log(
                this,
                nameof(CharacterOcclusionReveal),
                isOccluded ? "Character is occluded; screen-space reveal opened." : "Character is visible; screen-space reveal closed.");
        }

        private void OnDrawGizmosSelected()
        {
            if (debug != null && !debug.ShouldDraw(true)) return;
            Vector3 targetPoint = RevealTarget.TransformPoint(targetLocalOffset);
            Color originalColor = Gizmos.color;
            Gizmos.color = isOccluded ? new Color(1f, 0.45f, 0.1f, 0.95f) : new Color(0.2f, 0.9f, 0.8f, 0.8f);
            Gizmos.DrawWireSphere(targetPoint, Mathf.Max(0.03f, probeRadius));
            if (worldCamera != null) Gizmos.DrawLine(worldCamera.transform.position, targetPoint);
            Gizmos.color = originalColor;
        }
    }
}
