/*
 * Keeps a ground surface object aligned with the chosen movement plane. ApplyPlane can move the
 * object so its planar coordinates carry over to the new plane, with the depth axis set to
 * planeCoordinate. It then resets the object's own rotation, turns the visual child to that
 * plane's configured Euler angles, and records the plane. Configure only stores the visual and the
 * plane, without moving or rotating anything. ContainsSurfaceRenderer tells whether a transform
 * belongs to the visual's hierarchy.
 */
using Fenberio.Core;
using UnityEngine;

namespace Fenberio.Exploration
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Exploration/Movement Plane Surface")]
    public sealed class MovementPlaneSurface : MonoBehaviour
    {
        [SerializeField] private Transform surfaceVisual;
        [SerializeField] private ExplorationMovementPlane configuredPlane;
        [SerializeField] private float planeCoordinate;
        [SerializeField] private Vector3 worldXYVisualEulerAngles = Vector3.zero;
        [SerializeField] private Vector3 worldXZVisualEulerAngles = new Vector3(90.0f, 0.0f, 0.0f);
        public Transform SurfaceVisual => surfaceVisual;
        public ExplorationMovementPlane ConfiguredPlane => configuredPlane;
        public float PlaneCoordinate => planeCoordinate;

        public bool ContainsSurfaceRenderer(Transform candidate)
        {
            // Matches the visual itself or any transform beneath it; a null candidate or a missing
            // visual gives false.
            return candidate != null
                && surfaceVisual != null
                && (candidate == surfaceVisual || candidate.IsChildOf(surfaceVisual));
        }

        public void ApplyPlane(ExplorationMovementPlane plane, bool convertWorldPosition)
        {
            // Example: moving from XY at (2, 3, 0) to XZ with planeCoordinate 0.5 gives (2, 0.5,
            // 3); the original depth value is dropped.
            if (convertWorldPosition && configuredPlane != plane)
            {
                Vector3 oldPosition = transform.position;
                Vector2 oldPlanarPosition =
                    configuredPlane == ExplorationMovementPlane.WorldXZ
                    ? new Vector2(oldPosition.x, oldPosition.z)
                    : new Vector2(oldPosition.x, oldPosition.y);
                transform.position = plane == ExplorationMovementPlane.WorldXZ
                    ? new Vector3(oldPlanarPosition.x, planeCoordinate, oldPlanarPosition.y)
                    : new Vector3(oldPlanarPosition.x, oldPlanarPosition.y, planeCoordinate);
            }

            // With its own rotation reset, only the visual's local Euler angles set the surface
            // orientation under this object.
            transform.rotation = Quaternion.identity;
            if (surfaceVisual != null)
            {
                surfaceVisual.localRotation = Quaternion.Euler(
                    plane == ExplorationMovementPlane.WorldXZ
                    ? worldXZVisualEulerAngles
                    : worldXYVisualEulerAngles);
            }
            // Stored last, because the conversion above must read the plane in use before the
            // call.
            configuredPlane = plane;
        }
        /// <summary>
        /// Does not call ApplyPlane, so the transforms stay as they are until ApplyPlane runs.
        /// </summary>
        public void Configure(Transform visual, ExplorationMovementPlane plane)
        {
            surfaceVisual = visual;
            configuredPlane = plane;
        }
    }
}
