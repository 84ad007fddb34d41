/*
 * Static helpers for code that moves in 2D on either the world XY plane or the world XZ plane. The
 * active plane comes from ExplorationWorldContext when one exists, and otherwise from a fallback
 * that the context writes. Resolve prefers the plane of a CharacterMotor2D on the given component
 * or one of its parents. In XZ, planar (x, y) maps to world (x, z) and world y is the plane
 * coordinate. In XY, planar (x, y) maps to world (x, y) and world z is the plane coordinate.
 * Screen helpers project directions through CameraFollow3D.ActiveCamera, or Camera.main, to get a
 * left/right sign or an on-screen angle. DrawWireCircle draws a gizmo circle lying in the plane.
 */
using UnityEngine;

namespace Fenberio.Exploration
{
    public static class MovementPlaneUtility
    {
        /// <summary>
        /// Starts as WorldXY and changes only through SetFallbackPlane.
        /// </summary>
        private static ExplorationMovementPlane fallbackPlane = ExplorationMovementPlane.WorldXY;

        public static ExplorationMovementPlane ActivePlane =>
            ExplorationWorldContext.Instance != null
            ? ExplorationWorldContext.Instance.MovementPlane
            : fallbackPlane;

        [System.Obsolete("Configure ExplorationWorldContext instead of changing global movement state.")]
        public static void SetActivePlane(ExplorationMovementPlane plane)
        {
            SetFallbackPlane(plane);
        }

        /// <summary>
        /// Internal, so only code in this assembly, such as ExplorationWorldContext, can change the
        /// fallback.
        /// </summary>
        internal static void SetFallbackPlane(ExplorationMovementPlane plane)
        {
            fallbackPlane = plane;
        }

        public static ExplorationMovementPlane Resolve(Component context)
        {
            CharacterMotor2D motor = null;
            if (context != null)
            {
                context.TryGetComponent(out motor);
                // The parent search runs only when the object itself has no motor.
                if (motor == null)
                    motor = context.GetComponentInParent<CharacterMotor2D>();
            }

            // A motor's own plane takes priority over the global active plane.
            return motor != null ? motor.MovementPlane : ActivePlane;
        }

        public static Vector2 WorldToPlanar(Vector3 worldPosition, ExplorationMovementPlane plane)
        {
            // Example: the world point (1, 2, 3) becomes (1, 3) in XZ and (1, 2) in XY.
            return plane == ExplorationMovementPlane.WorldXZ
                ? new Vector2(worldPosition.x, worldPosition.z)
                : new Vector2(worldPosition.x, worldPosition.y);
        }

        public static Vector3 PlanarToWorld(
            Vector2 planarPosition,
            float planeCoordinate,
            ExplorationMovementPlane plane)
        {
            // The reverse of WorldToPlanar: planeCoordinate fills the axis that WorldToPlanar
            // drops.
            return plane == ExplorationMovementPlane.WorldXZ
                ? new Vector3(planarPosition.x, planeCoordinate, planarPosition.y)
                : new Vector3(planarPosition.x, planarPosition.y, planeCoordinate);
        }

        public static Vector3 PlanarDirectionToWorld(Vector2 direction, ExplorationMovementPlane plane)
        {
            // A direction has no offset along the depth axis, so that component is zero.
            return plane == ExplorationMovementPlane.WorldXZ
                ? new Vector3(direction.x, 0.0f, direction.y)
                : new Vector3(direction.x, direction.y, 0.0f);
        }

        public static float ResolveScreenHorizontalSign(
            Vector2 planarDirection,
            ExplorationMovementPlane plane,
            float fallbackSign = 1f,
            float threshold = 0.02f)
        {
            // Any fallback that is not negative, including 0, becomes +1, so the result is always
            // exactly -1 or +1.
            float safeFallback = fallbackSign < 0f ? -1f : 1f;
            if (planarDirection.sqrMagnitude < 0.000001f)
                return safeFallback;

            Vector3 worldDirection = PlanarDirectionToWorld(
                planarDirection.normalized,
                plane);
            Camera camera = CameraFollow3D.ActiveCamera != null
                ? CameraFollow3D.ActiveCamera
                : Camera.main;
            Vector3 screenRight = camera != null
                ? camera.transform.right
                : Vector3.right;
            // Camera right is flattened onto the movement plane so that camera tilt does not
            // change the sign; if flattening leaves almost nothing, world right is used instead.
            if (plane == ExplorationMovementPlane.WorldXZ)
                screenRight.y = 0f;
            else
                screenRight.z = 0f;
            if (screenRight.sqrMagnitude < 0.000001f)
                screenRight = Vector3.right;

            float screenSide = Vector3.Dot(
                worldDirection.normalized,
                screenRight.normalized);
            // Example: with the default threshold 0.02, a direction almost along screen up or down
            // (dot 0.01) returns the caller's fallback instead of switching sides.
            if (Mathf.Abs(screenSide) <= Mathf.Max(0f, threshold))
                return safeFallback;
            return screenSide < 0f ? -1f : 1f;
        }

        public static float ResolveScreenAngle(
            Vector2 planarDirection,
            ExplorationMovementPlane plane)
        {
            // A near-zero direction has no angle, so 0 is returned.
            if (planarDirection.sqrMagnitude < 0.000001f)
                return 0f;

            Vector3 worldDirection = PlanarDirectionToWorld(
                planarDirection.normalized,
                plane);
            Camera camera = CameraFollow3D.ActiveCamera != null
                ? CameraFollow3D.ActiveCamera
                : Camera.main;
            if (camera == null)
                return Mathf.Atan2(planarDirection.y, planarDirection.x) * Mathf.Rad2Deg;

            // Projects the direction onto the camera's right and up axes, so 0 degrees means
            // screen right and 90 degrees means screen up.
            float screenX = Vector3.Dot(worldDirection, camera.transform.right);
            float screenY = Vector3.Dot(worldDirection, camera.transform.up);
            // A direction pointing along the camera's view axis projects to almost nothing, so the
            // planar angle is used instead.
            if ((screenX * screenX) + (screenY * screenY) < 0.000001f)
                return Mathf.Atan2(planarDirection.y, planarDirection.x) * Mathf.Rad2Deg;
            return Mathf.Atan2(screenY, screenX) * Mathf.Rad2Deg;
        }

        public static Vector3 LocalPlanarOffsetToWorld(
            Transform origin,
            Vector2 localOffset,
            ExplorationMovementPlane plane)
        {
            // The offset is placed in the origin's local space, so TransformPoint applies the
            // origin's position, rotation and scale; with no origin, the local point is returned
            // as a world point.
            Vector3 localPoint = plane == ExplorationMovementPlane.WorldXZ
                ? new Vector3(localOffset.x, 0.0f, localOffset.y)
                : new Vector3(localOffset.x, localOffset.y, 0.0f);
            return origin != null ? origin.TransformPoint(localPoint) : localPoint;
        }

        public static float Distance(Vector3 a, Vector3 b, ExplorationMovementPlane plane)
        {
            // Ignores the depth axis; example: in XZ, (0, 5, 0) and (3, 0, 4) are 5 apart.
            return Vector2.Distance(WorldToPlanar(a, plane), WorldToPlanar(b, plane));
        }

        public static Vector2 Direction(Vector3 from, Vector3 to, ExplorationMovementPlane plane)
        {
            Vector2 delta = WorldToPlanar(to, plane) - WorldToPlanar(from, plane);
            // Coincident points give Vector2.zero instead of a normalized vector.
            return delta.sqrMagnitude > 0.000001f ? delta.normalized : Vector2.zero;
        }

        public static float GetPlaneCoordinate(Vector3 worldPosition, ExplorationMovementPlane plane)
        {
            // Returns the axis that WorldToPlanar drops: y for XZ and z for XY.
            return plane == ExplorationMovementPlane.WorldXZ
                ? worldPosition.y
                : worldPosition.z;
        }

        public static void DrawWireCircle(
            Vector3 center,
            float radius,
            ExplorationMovementPlane plane,
            int segments = 64)
        {
            // At least 12 segments, so a small segment count still draws a recognizable circle.
            int safeSegments = Mathf.Max(12, segments);
            // Starts at angle 0 and runs through i equal to safeSegments, so the last line returns
            // to the starting point and closes the circle.
            Vector3 previous = center + PlanarDirectionToWorld(Vector2.right * radius, plane);
            for (int i = 1; i <= safeSegments; i++)
            {
                float angle = i / (float)safeSegments * Mathf.PI * 2.0f;
                Vector2 offset = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
                Vector3 next = center + PlanarDirectionToWorld(offset, plane);
                Gizmos.DrawLine(previous, next);
                previous = next;
            }
        }
    }
}
