/*
 * Turns a world point into a placement position on this surface, keeping the surface's own depth
 * on the axis off the movement plane. With snapping on, the two in-plane coordinates are rounded
 * to the nearest multiple of the grid size, measured from the world origin rather than from the
 * surface.
 */
using Fenberio.Exploration;
using UnityEngine;

namespace Fenberio.Farming
{
    [DisallowMultipleComponent]
    public sealed class PlantingSurface : MonoBehaviour
    {
        [SerializeField]
        [Min(0.1f)]
        private float gridSize = 1f;

        [SerializeField]
        private bool snapToGrid = true;

        [SerializeField]
        private ExplorationMovementPlane plane = ExplorationMovementPlane.WorldXY;

        public Vector3 ResolvePosition(Vector3 worldPoint)
        {
            if (!snapToGrid)
            {
                // Any plane other than WorldXY is treated as the XZ plane, keeping the surface's
                // y.
                return plane == ExplorationMovementPlane.WorldXY
                    ? new Vector3(worldPoint.x, worldPoint.y, transform.position.z)
                    : new Vector3(worldPoint.x, transform.position.y, worldPoint.z);
            }

            // Clamped again because the Min attribute only limits inspector edits. With size 0.5,
            // x = 1.3 gives 2.6, rounded to 3, so 1.5; exact halves round to even, so x = 1.25
            // gives 2.5, then 2, so 1.0.
            float size = Mathf.Max(0.1f, gridSize);
            if (plane == ExplorationMovementPlane.WorldXY)
            {
                return new Vector3(
                    Mathf.Round(worldPoint.x / size) * size,
                    Mathf.Round(worldPoint.y / size) * size,
                    transform.position.z);
            }

            return new Vector3(
                Mathf.Round(worldPoint.x / size) * size,
                transform.position.y,
                Mathf.Round(worldPoint.z / size) * size);
        }
    }
}
