/*
 * Registers every enabled instance in a static list and provides the static math between world
 * positions and integer cell coordinates. A cell's coordinate is never stored; `TryGetCell`
 * recomputes it from each registered transform's position, so moving a cell object changes its
 * coordinate. Overloads without a plane argument assume `WorldXY`. `LandGrid` calls the
 * plane-aware overloads with its own settings.
 */
using System.Collections.Generic;
using UnityEngine;
using Fenberio.Exploration;

namespace Fenberio.Farming
{
    /// <summary>
    /// Optional per-cell component for Prefabs that already carry a MovementPlaneSurface.
    /// Cell index is derived from world position and global grid settings.
    /// </summary>
    [DisallowMultipleComponent, AddComponentMenu("Fenberio/Farming/Land Grid Cell")]
    public sealed class LandGridCell : MonoBehaviour
    {
        [SerializeField] private bool showCoordinateGizmo = true;
        /// <summary>
        /// Shared by all instances; entries leave on disable, and destroyed ones are purged during
        /// `TryGetCell`.
        /// </summary>
        private static readonly List<LandGridCell> ActiveCells = new List<LandGridCell>();

        public static IReadOnlyList<LandGridCell> All => ActiveCells;

        private void OnEnable()
        {
            // The `Contains` check keeps one entry per instance even if `OnEnable` runs again
            // without a matching `OnDisable`.
            if (!ActiveCells.Contains(this))
                ActiveCells.Add(this);
        }

        private void OnDisable()
        {
            ActiveCells.Remove(this);
        }

        public static Vector2Int WorldToGrid(Vector3 worldPosition, Vector2 origin, float cellSize)
        {
            return WorldToGrid(worldPosition, origin, cellSize, ExplorationMovementPlane.WorldXY);
        }

        public static Vector2Int WorldToGrid(Vector3 worldPosition, Vector2 origin, float cellSize,
            ExplorationMovementPlane plane)
        {
            // This clamps to 0.01, below `LandGrid`'s 0.1, which only keeps zero or negative sizes
            // from dividing by zero.
            float safeCellSize = Mathf.Max(0.01f, cellSize);
            // The second grid axis reads world Z on `WorldXZ` and world Y on any other plane.
            float horizontal = plane == ExplorationMovementPlane.WorldXZ
                ? worldPosition.z : worldPosition.y;
            // Rounding centres each cell on a grid point; with origin (1,0) and size 2, world x =
            // 6.2 gives (6.2 - 1) / 2 = 2.6, so column 3.
            return new Vector2Int(
                Mathf.RoundToInt((worldPosition.x - origin.x) / safeCellSize),
                Mathf.RoundToInt((horizontal - origin.y) / safeCellSize));
        }

        public static Vector3 GridToWorld(Vector2Int coordinate, Vector2 origin, float cellSize, float z)
        {
            return GridToWorld(coordinate, origin, cellSize, z, ExplorationMovementPlane.WorldXY);
        }

        public static Vector3 GridToWorld(Vector2Int coordinate, Vector2 origin, float cellSize,
            float planeCoordinate, ExplorationMovementPlane plane)
        {
            float safeCellSize = Mathf.Max(0.01f, cellSize);
            // This is the inverse of `WorldToGrid`: coordinate (3,-1) with origin (1,0) and size 2
            // gives x = 7 and a second-axis value of -2, so (7, planeCoordinate, -2) on `WorldXZ`.
            float x = origin.x + coordinate.x * safeCellSize;
            float horizontal = origin.y + coordinate.y * safeCellSize;
            return plane == ExplorationMovementPlane.WorldXZ
                ? new Vector3(x, planeCoordinate, horizontal)
                : new Vector3(x, horizontal, planeCoordinate);
        }

        public static bool IsOccupied(Vector2Int coordinate, Vector2 origin, float cellSize)
        {
            return TryGetCell(coordinate, origin, cellSize, ExplorationMovementPlane.WorldXY, out _);
        }

        public static bool IsOccupied(Vector2Int coordinate, Vector2 origin, float cellSize,
            ExplorationMovementPlane plane)
        {
            return TryGetCell(coordinate, origin, cellSize, plane, out _);
        }

        public static bool TryGetCell(Vector2Int coordinate, Vector2 origin, float cellSize, out LandGridCell result)
        {
            return TryGetCell(coordinate, origin, cellSize, ExplorationMovementPlane.WorldXY, out result);
        }

        public static bool TryGetCell(Vector2Int coordinate, Vector2 origin, float cellSize,
            ExplorationMovementPlane plane, out LandGridCell result)
        {
            // Iterating backwards lets `RemoveAt` drop entries without skipping the next one, and
            // Unity's null check also catches destroyed objects.
            for (int i = ActiveCells.Count - 1; i >= 0; i--)
            {
                var cell = ActiveCells[i];
                if (cell == null)
                {
                    ActiveCells.RemoveAt(i);
                    continue;
                }

                // The first match from the end wins, so if several cells round to one coordinate,
                // the most recently added one is returned.
                if (WorldToGrid(cell.transform.position, origin, cellSize, plane) == coordinate)
                {
                    result = cell;
                    return true;
                }
            }
            result = null;
            return false;
        }

        private void OnDrawGizmosSelected()
        {
            if (!showCoordinateGizmo) return;
            var surface = GetComponent<MovementPlaneSurface>();
            // The gizmo takes its plane from this object's `MovementPlaneSurface` rather than from
            // `LandGrid`, and its size is a fixed 1 unit regardless of the grid's cell size.
            int plane = surface != null ? (int)surface.ConfiguredPlane : (int)ExplorationMovementPlane.WorldXY;
            Gizmos.color = new Color(0.25f, 0.9f, 0.55f, 0.85f);
            Vector3 size = plane == (int)ExplorationMovementPlane.WorldXZ
                ? new Vector3(1f, 0.02f, 1f)
                : new Vector3(1f, 1f, 0.02f);
            Gizmos.DrawWireCube(transform.position, size);
        }
    }
}
