/*
 * Holds the single active placement grid's settings (origin, cell size, plane coordinate and
 * movement plane) and forwards coordinate conversion and occupancy queries to `LandGridCell`'s
 * static helpers with those settings. Only one enabled grid is kept in `Instance`; a second one
 * logs an error and disables itself. The execution order of -1100 makes its `OnEnable` run before
 * scripts with a later order, so they can find `Instance` already set.
 */
using UnityEngine;
using Fenberio.Exploration;

namespace Fenberio.Farming
{
    /// <summary>
    /// Shared 2D placement grid for all map-placeable Farm Plots.
    /// Cell size is a grid rule, not a per-plot Transform scale.
    /// </summary>
    [DefaultExecutionOrder(-1100), DisallowMultipleComponent,
     AddComponentMenu("Fenberio/Farming/Land Grid")]
    public sealed class LandGrid : MonoBehaviour
    {
        [SerializeField] private Vector2 origin = Vector2.zero;
        /// <summary>
        /// `Min` only limits inspector input; `OnValidate`, `Configure` and `CellSize` each clamp
        /// to 0.1 as well, so no other path yields a smaller size.
        /// </summary>
        [SerializeField, Min(0.1f)] private float cellSize = 1f;
        /// <summary>
        /// This is the world coordinate on the axis perpendicular to the grid: world Y on
        /// `WorldXZ`, world Z on `WorldXY`.
        /// </summary>
        [SerializeField] private float planeCoordinate = 0f;
        /// <summary>
        /// When true, the serialized `movementPlane` is ignored and the plane follows
        /// `MovementPlaneUtility.ActivePlane`.
        /// </summary>
        [SerializeField] private bool useWorldMovementPlane = true;
        [SerializeField] private ExplorationMovementPlane movementPlane = ExplorationMovementPlane.WorldXZ;
        [SerializeField] private bool showGridOrigin = true;

        public static LandGrid Instance { get; private set; }
        public Vector2 Origin => origin;
        public float CellSize => Mathf.Max(0.1f, cellSize);
        public float PlaneCoordinate => planeCoordinate;
        public ExplorationMovementPlane MovementPlane =>
            useWorldMovementPlane ? MovementPlaneUtility.ActivePlane : movementPlane;

        private void OnEnable()
        {
            // The first enabled grid keeps `Instance`; any later one turns itself off instead of
            // replacing it.
            if (Instance != null && Instance != this)
            {
                Debug.LogError("[LandGrid] Only one active land grid is allowed.", this);
                enabled = false;
                return;
            }
            Instance = this;
        }

        private void OnDisable()
        {
            // Only the registered grid clears `Instance`, so disabling a rejected duplicate leaves
            // the active grid in place.
            if (Instance == this)
                Instance = null;
        }

        private void OnValidate()
        {
            cellSize = Mathf.Max(0.1f, cellSize);
        }

        public void Configure(Vector2 gridOrigin, float gridCellSize, float gridPlaneCoordinate,
            bool followWorldPlane = true, ExplorationMovementPlane explicitPlane = ExplorationMovementPlane.WorldXZ)
        {
            origin = gridOrigin;
            cellSize = Mathf.Max(0.1f, gridCellSize);
            planeCoordinate = gridPlaneCoordinate;
            useWorldMovementPlane = followWorldPlane;
            movementPlane = explicitPlane;
        }

        public Vector2Int WorldToGrid(Vector3 worldPosition)
        {
            // The plane coordinate plays no part here, since only the two in-plane axes decide the
            // cell.
            return LandGridCell.WorldToGrid(worldPosition, Origin, CellSize, MovementPlane);
        }

        public Vector3 GridToWorld(Vector2Int coordinate)
        {
            return LandGridCell.GridToWorld(coordinate, Origin, CellSize, PlaneCoordinate, MovementPlane);
        }

        public bool IsOccupied(Vector2Int coordinate)
        {
            // Occupancy is found by scanning every active `LandGridCell`, so the cost grows with
            // the number of cells.
            return LandGridCell.IsOccupied(coordinate, Origin, CellSize, MovementPlane);
        }

        public bool TryGetCell(Vector2Int coordinate, out LandGridCell cell)
        {
            return LandGridCell.TryGetCell(coordinate, Origin, CellSize, MovementPlane, out cell);
        }

        private void OnDrawGizmosSelected()
        {
            if (!showGridOrigin) return;
            // This draws cell (0,0), which is centred on the origin because world positions are
            // rounded to the nearest grid point.
            Vector3 center = LandGridCell.GridToWorld(
                Vector2Int.zero, Origin, CellSize, PlaneCoordinate, MovementPlane);
            // The box is flattened along the axis perpendicular to the grid plane.
            Vector3 size = MovementPlane == ExplorationMovementPlane.WorldXZ
                ? new Vector3(CellSize, 0.02f, CellSize)
                : new Vector3(CellSize, CellSize, 0.02f);
            Gizmos.color = new Color(0.2f, 0.9f, 0.65f, 0.9f);
            Gizmos.DrawWireCube(center, size);
        }
    }
}
