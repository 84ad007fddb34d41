/*
 * Draws a watering can's water stream and turns the can so its nozzle faces where the water lands.
 * Callers request a stream with DrawStream, which only stores the target and plane. LateUpdate
 * then turns the can toward that target and redraws the arc each frame while the request is
 * active. SetStreamVisible(false), which also runs on disable, ends the request and snaps the can
 * back to the rest rotation captured the first time a stream was requested.
 */
using Fenberio.Exploration;
using UnityEngine;

namespace Fenberio.Inventory
{
    [DefaultExecutionOrder(320)]
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Inventory/Watering Can Held Visual")]
    public sealed class WateringCanHeldVisual : MonoBehaviour
    {
        [SerializeField] private Transform nozzle;
        [SerializeField] private LineRenderer streamLine;
        [SerializeField, Range(4, 64)] private int streamSegments = 20;
        [SerializeField, Min(0f)] private float arcHeight = 0.75f;
        [SerializeField, Min(0.01f), Tooltip("壶嘴追踪洒水落点的平滑时间。数值越小转向越快，但始终保留过渡。")]
        private float aimSmoothTime = 0.08f;

        /// <summary>
        /// The rest pose is captured once and never overwritten. Each frame's aim is worked out
        /// from this pose rather than from the current rotation, so turns do not build up over
        /// frames, and SetStreamVisible restores it.
        /// </summary>
        private Quaternion authoredLocalRotation;
        /// <summary>
        /// The nozzle's offset from the can's pivot, in local space and normalized. It stays
        /// forward when the nozzle is the pivot itself, because that offset has zero length.
        /// </summary>
        private Vector3 authoredLocalNozzleDirection = Vector3.forward;
        private Vector3 requestedTarget;
        private ExplorationMovementPlane requestedPlane;
        private bool poseCaptured;
        private bool streamRequested;

        public Transform Nozzle => nozzle != null ? nozzle : transform;
        public LineRenderer StreamLine => streamLine;

        /// <summary>正在向目标洒水。停止洒水后会回到已烘焙的静止姿态。</summary>
        public bool IsAiming => streamRequested;

        /// <summary>壶嘴转向目标的平滑时间。</summary>
        public float AimSmoothTime => Mathf.Max(0.01f, aimSmoothTime);
        /// <summary>
        /// Resolves references before capturing the pose, so the captured nozzle direction comes
        /// from the real nozzle child.
        /// </summary>
        private void Awake() { ResolveReferences(); CaptureAuthoredPose(); SetStreamVisible(false); }
        /// <summary>
        /// With an execution order of 320, this LateUpdate runs after scripts with a lower order,
        /// so the aim and stream use positions those scripts have already set this frame.
        /// </summary>
        private void LateUpdate()
        {
            if (!streamRequested)
                return;

            ApplyNozzleAim(requestedTarget, requestedPlane);
            DrawStreamGeometry(requestedTarget, requestedPlane);
        }
        private void OnDisable() { SetStreamVisible(false); }
        private void OnValidate() { streamSegments = Mathf.Clamp(streamSegments, 4, 64); arcHeight = Mathf.Max(0f, arcHeight); aimSmoothTime = Mathf.Max(0.01f, aimSmoothTime); ResolveReferences(); }

        /// <summary>
        /// Only records the request and returns. The rotation and line are updated later, in
        /// LateUpdate, so calling this every frame just refreshes the target.
        /// </summary>
        public void DrawStream(Vector3 target, ExplorationMovementPlane plane, bool visible)
        {
            ResolveReferences();
            if (!visible) { SetStreamVisible(false); return; }
            CaptureAuthoredPose();
            requestedTarget = target;
            requestedPlane = plane;
            streamRequested = true;
        }

        /// <summary>
        /// Every point lies on the straight line from nozzle to target, lifted by a bump that is
        /// zero at both ends. The stream therefore starts exactly at the nozzle and ends exactly at
        /// the target.
        /// </summary>
        private void DrawStreamGeometry(Vector3 target, ExplorationMovementPlane plane)
        {
            if (streamLine == null) return;
            Vector3 start = Nozzle.position;
            int count = Mathf.Max(4, streamSegments);
            streamLine.useWorldSpace = true;
            streamLine.positionCount = count;
            streamLine.enabled = true;
            Vector3 axis = plane == ExplorationMovementPlane.WorldXZ ? Vector3.up : Vector3.up;
            for (int i = 0; i < count; i++)
            {
                float t = count <= 1 ? 1f : i / (float)(count - 1);
                // 4t(1-t) peaks at 1 when t is 0.5. With the default 20 points, point 0 sits at
                // the nozzle, point 19 at the target, and the middle points rise by up to
                // arcHeight (0.75).
                float arc = 4f * t * (1f - t);
                streamLine.SetPosition(i, Vector3.LerpUnclamped(start, target, t) + axis * (arcHeight * arc));
            }
        }

        public void SetStreamVisible(bool visible)
        {
            ResolveReferences();
            if (!visible)
            {
                // The pose is restored only if a stream was active. Hiding an idle can, for
                // example from Awake, leaves its rotation alone.
                bool restorePose = streamRequested;
                streamRequested = false;
                if (restorePose) RestoreAuthoredPose();
            }
            if (streamLine != null) { streamLine.enabled = visible; if (!visible) streamLine.positionCount = 0; }
        }

        private void CaptureAuthoredPose()
        {
            if (poseCaptured) return;
            ResolveReferences();
            authoredLocalRotation = transform.localRotation;
            // The nozzle's position expressed in the can's local frame, i.e. the direction from
            // pivot to nozzle.
            Vector3 localDirection = transform.InverseTransformPoint(Nozzle.position);
            if (localDirection.sqrMagnitude > 0.000001f)
                authoredLocalNozzleDirection = localDirection.normalized;
            poseCaptured = true;
        }

        private void RestoreAuthoredPose()
        {
            if (!poseCaptured) return;
            transform.localRotation = authoredLocalRotation;
        }

        private void ApplyNozzleAim(Vector3 target, ExplorationMovementPlane plane)
        {
            CaptureAuthoredPose();
            // The base is the parent's current world rotation combined with the rest pose, so the
            // aim follows the parent as it moves.
            Quaternion baseWorldRotation = transform.parent != null
                ? transform.parent.rotation * authoredLocalRotation
                : authoredLocalRotation;
            Quaternion desiredWorldRotation = CalculateAimedWorldRotation(
                baseWorldRotation,
                authoredLocalNozzleDirection,
                target - transform.position,
                plane);
            // Uses unscaled time, so the nozzle keeps turning even when the game's time scale is
            // zero.
            float blend = CalculateAimBlendFactor(Time.unscaledDeltaTime, AimSmoothTime);
            transform.rotation = Quaternion.Slerp(transform.rotation, desiredWorldRotation, blend);
        }

        /// <summary>
        /// An exponential blend that converges at the same rate whatever the frame rate. For
        /// example, with a 0.016 s frame and a 0.08 s smooth time, 1 - e^-0.2 ≈ 0.18 of the
        /// remaining turn is covered this frame. A negative deltaTime is clamped to 0, which gives
        /// 0, so no movement.
        /// </summary>
        public static float CalculateAimBlendFactor(float deltaTime, float smoothTime)
        {
            float resolvedSmoothTime = Mathf.Max(0.01f, smoothTime);
            return 1f - Mathf.Exp(-Mathf.Max(0f, deltaTime) / resolvedSmoothTime);
        }

        public static Quaternion CalculateAimedWorldRotation(
            Quaternion baseWorldRotation,
            Vector3 authoredLocalNozzleDirection,
            Vector3 targetDirection,
            ExplorationMovementPlane plane)
        {
            // The can turns only about this axis: up for the XZ plane, forward otherwise. Both
            // directions are flattened onto the plane that axis defines before the angle is
            // measured.
            Vector3 axis = plane == ExplorationMovementPlane.WorldXZ
                ? Vector3.up
                : Vector3.forward;
            Vector3 authoredNozzle = Vector3.ProjectOnPlane(
                baseWorldRotation * authoredLocalNozzleDirection,
                axis);
            Vector3 projectedTarget = Vector3.ProjectOnPlane(targetDirection, axis);
            // If either flattened direction has almost no length, no angle can be measured, so the
            // unturned base rotation is returned.
            if (authoredNozzle.sqrMagnitude <= 0.000001f || projectedTarget.sqrMagnitude <= 0.000001f)
                return baseWorldRotation;

            // For example, with axis up, a nozzle pointing +X and a target along +Z give -90
            // degrees. AngleAxis(-90, up) then carries +X onto +Z.
            float delta = Vector3.SignedAngle(authoredNozzle, projectedTarget, axis);
            return Quaternion.AngleAxis(delta, axis) * baseWorldRotation;
        }

        private void ResolveReferences()
        {
            // Uses a child named "Nozzle" if one exists, otherwise the can itself. After that the
            // field is non-null and is not searched again. The LineRenderer search includes
            // inactive children.
            if (nozzle == null) { Transform found = transform.Find("Nozzle"); nozzle = found != null ? found : transform; }
            if (streamLine == null) streamLine = GetComponentInChildren<LineRenderer>(true);
        }
    }
}
