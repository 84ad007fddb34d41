/*
 * Stores a baked occupancy grid of square cells on a two-dimensional movement plane as a
 * serialized bit array, and answers point, square-area and segment blocking queries against it.
 * Cell k is centered at k times the cell size, so planar coordinates map to cells by rounding.
 * Enabled instances register in a static list that FindMatching searches by plane, agent padding
 * and cell size, and registration changes, bakes, clears and inspector edits call
 * PlanarNavigationWorld.Invalidate. Until Bake succeeds IsValid is false and each query reports
 * unblocked. At runtime ClearRuntimeBlockedCells can reopen baked-blocked cells through a
 * non-serialized set that IsCellBlocked consults before the bits.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Fenberio.Exploration
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/World/Baked Planar Navigation Grid")]
    public sealed class BakedPlanarNavigationGrid : MonoBehaviour
    {
        /// <summary>
        /// Written into bakeFormatVersion by each successful Bake; Clear sets the stored value back
        /// to 0.
        /// </summary>
        public const int CurrentBakeFormatVersion = 2;
        /// <summary>
        /// Registry scanned by FindMatching; OnEnable adds, OnDisable removes, and ResetRegistry
        /// empties it when play starts.
        /// </summary>
        private static readonly List<BakedPlanarNavigationGrid> ActiveGrids = new List<BakedPlanarNavigationGrid>();

        /// <summary>
        /// Row-major indices of baked-blocked cells reopened at runtime; not serialized, so it
        /// starts empty on load, and Bake and Clear empty it.
        /// </summary>
        private readonly HashSet<int> runtimeWalkableCells = new HashSet<int>();

        [Header("Bake Profile")]
        [SerializeField] private ExplorationMovementPlane movementPlane;
        /// <summary>
        /// Also clamped in OnValidate, the CellSize getter and Bake, so divisions by the cell size
        /// never divide by zero.
        /// </summary>
        [SerializeField, Min(0.05f)] private float cellSize = 0.4f;
        [SerializeField, Min(0f)] private float agentPadding = 0.12f;
        [SerializeField] private ProjectedPlanarCollider sourceCollider;

        [Header("Baked Data")]
        [SerializeField] private int minimumCellX;
        [SerializeField] private int minimumCellY;
        [SerializeField, Min(0)] private int width;
        [SerializeField, Min(0)] private int height;
        /// <summary>
        /// Equals the number of set bits, because MarkBlocked counts only bits that flip from 0 to
        /// 1; reopened runtime cells do not lower it.
        /// </summary>
        [SerializeField, Min(0)] private int blockedCellCount;
        /// <summary>
        /// One bit per cell, row-major: index row * width + column lives in byte index &gt;&gt; 3
        /// at bit index &amp; 7. A 9 by 9 grid needs (81 + 7) / 8 = 11 bytes.
        /// </summary>
        [SerializeField] private byte[] blockedBits = new byte[0];
        [SerializeField, HideInInspector] private int bakeFormatVersion;

        [Header("Debug")]
        [SerializeField, Tooltip("选中该对象时，在 Scene 视图显示已烘焙的导航网格。")]
        private bool drawBakedGrid = true;
        [SerializeField, Min(256), Tooltip("Scene 视图最多检查并填充的烘焙格数量。网格线始终显示完整烘焙范围。")]
        private int maximumGizmoCells = 30000;
        [SerializeField, Min(0f), Tooltip("调试网格高于移动平面的距离。")]
        private float gizmoHeightOffset = 0.06f;
        [SerializeField] private Color walkableGizmoColor = new Color(0.1f, 0.85f, 1f, 0.45f);
        [SerializeField] private Color blockedGizmoColor = new Color(1f, 0.08f, 0.05f, 0.55f);

        /// <summary>
        /// Used for profile comparisons and to pull cell-range edges inward so a query edge that
        /// only touches a cell boundary does not pull in the neighbouring cell.
        /// </summary>
        private const float MatchTolerance = 0.0005f;
        /// <summary>
        /// Checked in Bake with long arithmetic before the bit array is allocated.
        /// </summary>
        private const int MaximumCellCount = 8000000;

        public static IReadOnlyList<BakedPlanarNavigationGrid> AllActive => ActiveGrids;

        public ExplorationMovementPlane MovementPlane { get { return movementPlane; } }
        public float CellSize { get { return Mathf.Max(0.05f, cellSize); } }
        public float AgentPadding { get { return Mathf.Max(0f, agentPadding); } }
        public ProjectedPlanarCollider SourceCollider { get { return sourceCollider; } }
        public int MinimumCellX { get { return minimumCellX; } }
        public int MinimumCellY { get { return minimumCellY; } }
        /// <summary>
        /// With width 0 this is minimumCellX - 1, so every minimum-to-maximum loop is empty.
        /// </summary>
        public int MaximumCellX { get { return minimumCellX + width - 1; } }
        public int MaximumCellY { get { return minimumCellY + height - 1; } }
        public int Width { get { return width; } }
        public int Height { get { return height; } }
        public int CellCount { get { return width <= 0 || height <= 0 ? 0 : width * height; } }
        public int BlockedCellCount { get { return blockedCellCount; } }
        public int BakeFormatVersion { get { return bakeFormatVersion; } }
        public float PlaneCoordinate
        {
            get
            {
                // Prefers the source collider's position so the gizmo sits on the collider's plane
                // rather than on this object's.
                Vector3 position = sourceCollider != null ? sourceCollider.transform.position : transform.position;
                return MovementPlaneUtility.GetPlaneCoordinate(position, movementPlane);
            }
        }
        public bool IsValid
        {
            get
            {
                // Rejects data whose bit array is shorter than the cell count needs, so the byte
                // lookups in the queries stay in range.
                return width > 0
                    && height > 0
                    && blockedBits != null
                    && blockedBits.Length >= (CellCount + 7) / 8;
            }
        }

        private void OnEnable()
        {
            // The flag is switched on while the grid is enabled and switched off again in
            // OnDisable.
            if (sourceCollider != null) sourceCollider.SetRuntimeBakedSource(true);
            // Keeps a single entry if OnEnable runs twice, and invalidates only when the list
            // actually changed.
            if (!ActiveGrids.Contains(this))
            {
                ActiveGrids.Add(this);
                PlanarNavigationWorld.Invalidate();
            }
        }

        private void OnDisable()
        {
            if (sourceCollider != null) sourceCollider.SetRuntimeBakedSource(false);
            if (ActiveGrids.Remove(this)) PlanarNavigationWorld.Invalidate();
        }

        private void OnValidate()
        {
            cellSize = Mathf.Max(0.05f, cellSize);
            agentPadding = Mathf.Max(0f, agentPadding);
            width = Mathf.Max(0, width);
            height = Mathf.Max(0, height);
            // Clamped after width and height so CellCount already reflects the corrected size.
            blockedCellCount = Mathf.Clamp(blockedCellCount, 0, CellCount);
            maximumGizmoCells = Mathf.Max(256, maximumGizmoCells);
            gizmoHeightOffset = Mathf.Max(0f, gizmoHeightOffset);
            PlanarNavigationWorld.Invalidate();
        }

        /// <summary>
        /// Exact profile match within MatchTolerance: a grid baked at 0.4 matches a request of
        /// 0.4004 but not 0.401.
        /// </summary>
        public bool Matches(ExplorationMovementPlane plane, float requestedCellSize, float requestedAgentPadding)
        {
            return IsValid
                && movementPlane == plane
                && Mathf.Abs(CellSize - requestedCellSize) <= MatchTolerance
                && Mathf.Abs(AgentPadding - requestedAgentPadding) <= MatchTolerance;
        }

        /// <summary>
        /// Same as Matches without the cell size test; used only to pick a fallback grid.
        /// </summary>
        private bool MatchesAgentProfile(ExplorationMovementPlane plane, float requestedAgentPadding)
        {
            return IsValid
                && movementPlane == plane
                && Mathf.Abs(AgentPadding - requestedAgentPadding) <= MatchTolerance;
        }

        /// <summary>
        /// Returns the first enabled exact match, otherwise the enabled grid with the same plane
        /// and padding whose cell size is nearest the request, otherwise null.
        /// </summary>
        public static BakedPlanarNavigationGrid FindMatching(ExplorationMovementPlane plane, float requestedCellSize, float requestedAgentPadding)
        {
            BakedPlanarNavigationGrid closestCompatible = null;
            float closestCellSizeDifference = float.PositiveInfinity;
            // Walks backwards so RemoveAt on destroyed entries, which Unity reports as null, does
            // not skip the next element.
            for (int index = ActiveGrids.Count - 1; index >= 0; index--)
            {
                BakedPlanarNavigationGrid grid = ActiveGrids[index];
                if (grid == null) { ActiveGrids.RemoveAt(index); continue; }
                if (grid.isActiveAndEnabled && grid.Matches(plane, requestedCellSize, requestedAgentPadding)) return grid;
                // Grids that fail the exact match still compete as the fallback.
                ConsiderCompatibleGrid(grid, plane, requestedCellSize, requestedAgentPadding, ref closestCompatible, ref closestCellSizeDifference);
            }

            // Defensive recovery if an old scene did not retain OnEnable state yet.
            BakedPlanarNavigationGrid[] found = Object.FindObjectsOfType<BakedPlanarNavigationGrid>();
            // Grids already seen in the registry may be considered again; the strict comparison in
            // ConsiderCompatibleGrid keeps the earlier candidate.
            for (int index = 0; index < found.Length; index++)
            {
                if (found[index] != null && found[index].isActiveAndEnabled && found[index].Matches(plane, requestedCellSize, requestedAgentPadding)) return found[index];
                ConsiderCompatibleGrid(found[index], plane, requestedCellSize, requestedAgentPadding, ref closestCompatible, ref closestCellSizeDifference);
            }
            return closestCompatible;
        }

        private static void ConsiderCompatibleGrid(
            BakedPlanarNavigationGrid grid,
            ExplorationMovementPlane plane,
            float requestedCellSize,
            float requestedAgentPadding,
            ref BakedPlanarNavigationGrid closestCompatible,
            ref float closestCellSizeDifference)
        {
            if (grid == null || !grid.isActiveAndEnabled || !grid.MatchesAgentProfile(plane, requestedAgentPadding)) return;
            float cellSizeDifference = Mathf.Abs(grid.CellSize - requestedCellSize);
            // Ties keep the earlier grid: requesting 0.4 with grids baked at 0.5 and 0.3 keeps
            // whichever was considered first.
            if (cellSizeDifference >= closestCellSizeDifference) return;
            closestCompatible = grid;
            closestCellSizeDifference = cellSizeDifference;
        }

        /// <summary>
        /// Sizes the grid to the snapshot bounds plus the finite exact points, widened by
        /// borderCells on every side, rasterizes the snapshot per cell, then stamps the exact
        /// points. On no bounds or too many cells it calls Clear and returns false.
        /// </summary>
        public bool Bake(PlanarNavigationSnapshot sourceSnapshot, ProjectedPlanarCollider bakedSource,
            ExplorationMovementPlane plane, float requestedCellSize, float requestedAgentPadding, int borderCells = 1,
            IReadOnlyList<Vector2> exactBlockedPoints = null)
        {
            Vector2 min = new Vector2(float.PositiveInfinity, float.PositiveInfinity);
            Vector2 max = new Vector2(float.NegativeInfinity, float.NegativeInfinity);
            bool hasBounds = false;
            if (sourceSnapshot != null && sourceSnapshot.TryGetBounds(out min, out max)) hasBounds = true;
            if (exactBlockedPoints != null)
            {
                for (int index = 0; index < exactBlockedPoints.Count; index++)
                {
                    Vector2 point = exactBlockedPoints[index];
                    if (!IsFinite(point)) continue;
                    // When TryGetBounds reported nothing, the first finite point replaces whatever
                    // it wrote to min and max.
                    min = hasBounds ? Vector2.Min(min, point) : point;
                    max = hasBounds ? Vector2.Max(max, point) : point;
                    hasBounds = true;
                }
            }
            if (!hasBounds) { Clear(); return false; }

            float size = Mathf.Max(0.05f, requestedCellSize);
            int border = Mathf.Max(0, borderCells);
            // Example with size 0.4 and border 1: min.x -0.9 gives floor(-2.25) - 1 = -4, max.x
            // 1.0 gives ceil(2.5) + 1 = 4, so width is 9.
            int minX = Mathf.FloorToInt(min.x / size) - border;
            int minY = Mathf.FloorToInt(min.y / size) - border;
            int maxX = Mathf.CeilToInt(max.x / size) + border;
            int maxY = Mathf.CeilToInt(max.y / size) + border;
            // Done in long so extreme bounds cannot overflow int before the MaximumCellCount
            // check.
            long bakedWidth = (long)maxX - minX + 1L;
            long bakedHeight = (long)maxY - minY + 1L;
            long cells = bakedWidth * bakedHeight;
            if (bakedWidth <= 0L || bakedHeight <= 0L || cells <= 0L || cells > MaximumCellCount) { Clear(); return false; }

            // The profile and extents are assigned before filling because MarkBlocked and
            // MarkWorldPointBlocked read width, CellSize and MaximumCellX.
            movementPlane = plane;
            cellSize = size;
            agentPadding = Mathf.Max(0f, requestedAgentPadding);
            sourceCollider = bakedSource;
            minimumCellX = minX;
            minimumCellY = minY;
            width = (int)bakedWidth;
            height = (int)bakedHeight;
            blockedBits = new byte[(cells + 7L) / 8L];
            blockedCellCount = 0;
            bakeFormatVersion = CurrentBakeFormatVersion;
            runtimeWalkableCells.Clear();

            // A half extent of half a cell makes the snapshot test each cell's full square.
            float queryHalf = size * 0.5f;
            if (sourceSnapshot != null)
            {
                for (int row = 0; row < height; row++)
                {
                    for (int column = 0; column < width; column++)
                    {
                        Vector2 center = new Vector2((minimumCellX + column) * size, (minimumCellY + row) * size);
                        if (sourceSnapshot.BlocksCell(center, queryHalf)) MarkBlocked(row * width + column);
                    }
                }
            }
            if (exactBlockedPoints != null)
            {
                // 再把精确顶点与精确边缘作为权威标记，防止栅格接口截断静态物体边缘。
                for (int index = 0; index < exactBlockedPoints.Count; index++) MarkWorldPointBlocked(exactBlockedPoints[index]);
            }

            PlanarNavigationWorld.Invalidate();
            // Returns IsValid, which is true here because the width, height and bit array were
            // just sized consistently.
            return IsValid;
        }

        /// <summary>
        /// Leaves the profile fields as they are; only the extents, bits, version, source and
        /// runtime overrides are reset.
        /// </summary>
        public void Clear()
        {
            minimumCellX = 0; minimumCellY = 0; width = 0; height = 0;
            blockedBits = new byte[0]; blockedCellCount = 0; bakeFormatVersion = 0;
            sourceCollider = null;
            runtimeWalkableCells.Clear();
            PlanarNavigationWorld.Invalidate();
        }


        /// <summary>
        /// Reopens every baked-blocked cell that overlaps the bounds grown by AgentPadding,
        /// returning how many were newly reopened. The bits stay untouched, so a later Bake or
        /// Clear discards these changes.
        /// </summary>
        public int ClearRuntimeBlockedCells(Bounds worldBounds)
        {
            if (!IsValid) return 0;
            // The XZ plane uses world x and z; any other plane uses x and y.
            Vector2 worldMin = movementPlane == ExplorationMovementPlane.WorldXZ ? new Vector2(worldBounds.min.x, worldBounds.min.z) : new Vector2(worldBounds.min.x, worldBounds.min.y);
            Vector2 worldMax = movementPlane == ExplorationMovementPlane.WorldXZ ? new Vector2(worldBounds.max.x, worldBounds.max.z) : new Vector2(worldBounds.max.x, worldBounds.max.y);
            Vector2 padding = Vector2.one * AgentPadding;
            worldMin -= padding; worldMax += padding;
            float cellSize = CellSize;
            float cellHalf = cellSize * 0.5f;
            // Overlap test against cell squares: with size 0.4 and worldMin.x 0.5, (0.5 - 0.2 +
            // 0.0005) / 0.4 = 0.75125 rounds up to cell 1, which spans 0.2 to 0.6.
            int cleanedMinX = Mathf.CeilToInt((worldMin.x - cellHalf + MatchTolerance) / cellSize);
            int cleanedMinY = Mathf.CeilToInt((worldMin.y - cellHalf + MatchTolerance) / cellSize);
            int cleanedMaxX = Mathf.FloorToInt((worldMax.x + cellHalf - MatchTolerance) / cellSize);
            int cleanedMaxY = Mathf.FloorToInt((worldMax.y + cellHalf - MatchTolerance) / cellSize);
            // Clipped to the baked range so the index math below stays inside the bit array.
            cleanedMinX = Mathf.Max(cleanedMinX, minimumCellX);
            cleanedMinY = Mathf.Max(cleanedMinY, minimumCellY);
            cleanedMaxX = Mathf.Min(cleanedMaxX, MaximumCellX);
            cleanedMaxY = Mathf.Min(cleanedMaxY, MaximumCellY);
            int cleaned = 0;
            for (int cellY = cleanedMinY; cellY <= cleanedMaxY; cellY++)
            {
                for (int cellX = cleanedMinX; cellX <= cleanedMaxX; cellX++)
                {
                    int localX = cellX - minimumCellX;
                    int index = (cellY - minimumCellY) * width + localX;
                    byte mask = (byte)(1 << (index & 7));
                    // Cells that are not baked-blocked or were already reopened are not counted,
                    // so repeating a call returns 0.
                    if ((blockedBits[index >> 3] & mask) == 0 || !runtimeWalkableCells.Add(index)) continue;
                    cleaned++;
                }
            }
            // Obstacle listeners are notified only when something actually changed.
            if (cleaned > 0) CharacterObstacle.NotifyNavigationWorldChanged();
            return cleaned;
        }

        public bool IsCellBlocked(int cellX, int cellY)
        {
            // Cells outside the baked range count as walkable.
            if (!IsValid || cellX < minimumCellX || cellX > MaximumCellX || cellY < minimumCellY || cellY > MaximumCellY) return false;
            int localX = cellX - minimumCellX;
            int index = (cellY - minimumCellY) * width + localX;
            // Runtime reopening overrides the baked bit.
            if (runtimeWalkableCells.Contains(index)) return false;
            byte mask = (byte)(1 << (index & 7));
            return (blockedBits[index >> 3] & mask) != 0;
        }

        public bool BlocksPoint(Vector2 point)
        {
            // Example with size 0.4: point (0.25, -0.1) rounds 0.625 and -0.25 to cell (1, 0).
            Vector2Int cell = WorldToCell(point, CellSize);
            return IsCellBlocked(cell.x, cell.y);
        }

        /// <summary>
        /// True if any cell overlapping the square of the given half extent around center is
        /// blocked; a negative half extent is treated as 0.
        /// </summary>
        public bool BlocksCell(Vector2 center, float halfExtent)
        {
            if (!IsValid) return false;
            float safeHalf = Mathf.Max(0f, halfExtent);
            Vector2Int centerCell = WorldToCell(center, CellSize);
            Vector2 snappedCellCenter = new Vector2(centerCell.x * CellSize, centerCell.y * CellSize);
            // Fast path: a query that is exactly one cell placed on a cell center only needs that
            // single cell.
            if (Mathf.Abs(safeHalf - CellSize * 0.5f) <= MatchTolerance && (snappedCellCenter - center).sqrMagnitude <= 2.5000003e-07f)
                return IsCellBlocked(centerCell.x, centerCell.y);

            float cellHalf = CellSize * 0.5f;
            Vector2 queryMin = center - Vector2.one * safeHalf;
            Vector2 queryMax = center + Vector2.one * safeHalf;
            // Same inward-nudged overlap range as ClearRuntimeBlockedCells, but not clipped, since
            // IsCellBlocked already returns false outside the grid.
            int minX = Mathf.CeilToInt((queryMin.x - cellHalf + MatchTolerance) / CellSize);
            int minY = Mathf.CeilToInt((queryMin.y - cellHalf + MatchTolerance) / CellSize);
            int maxX = Mathf.FloorToInt((queryMax.x + cellHalf - MatchTolerance) / CellSize);
            int maxY = Mathf.FloorToInt((queryMax.y + cellHalf - MatchTolerance) / CellSize);
            for (int cellY = minY; cellY <= maxY; cellY++)
                for (int cellX = minX; cellX <= maxX; cellX++)
                    if (IsCellBlocked(cellX, cellY)) return true;
            return false;
        }

        /// <summary>
        /// Walks the cells the segment crosses and reports the first blocked one; distanceAlong is
        /// the 0 to 1 segment parameter of the boundary crossing where it was entered, and stays
        /// infinite when nothing blocks.
        /// </summary>
        public bool BlocksSegment(Vector2 start, Vector2 end, out float distanceAlong)
        {
            distanceAlong = float.PositiveInfinity;
            if (!IsValid) return false;
            Vector2 delta = end - start;
            // Near-zero segments and segments that stay in one cell report no hit; the start cell
            // is never tested.
            if (delta.sqrMagnitude <= 0.000001f) return false;
            Vector2Int cell = WorldToCell(start, CellSize);
            Vector2Int endCell = WorldToCell(end, CellSize);
            if (cell == endCell) return false;
            int stepX = delta.x > 0f ? 1 : delta.x < 0f ? -1 : 0;
            int stepY = delta.y > 0f ? 1 : delta.y < 0f ? -1 : 0;
            // Segment parameter needed to cross one full cell in each axis.
            float deltaX = stepX == 0 ? float.PositiveInfinity : CellSize / Mathf.Abs(delta.x);
            float deltaY = stepY == 0 ? float.PositiveInfinity : CellSize / Mathf.Abs(delta.y);
            // First cell edge ahead of the start: cell.x + 0.5 or cell.x - 0.5, times the cell
            // size.
            float boundaryX = (cell.x + (stepX > 0 ? 0.5f : -0.5f)) * CellSize;
            float boundaryY = (cell.y + (stepY > 0 ? 0.5f : -0.5f)) * CellSize;
            // Example: start x 0, end x 0.9, size 0.4 gives boundary 0.2 and nextX 0.222, then
            // cells 1 and 2 are entered at 0.222 and 0.667.
            float nextX = stepX == 0 ? float.PositiveInfinity : (boundaryX - start.x) / delta.x;
            float nextY = stepY == 0 ? float.PositiveInfinity : (boundaryY - start.y) / delta.y;
            // Manhattan cell distance plus a margin bounds the loop if rounding keeps the walk
            // from landing exactly on endCell.
            int maximumSteps = Mathf.Abs(endCell.x - cell.x) + Mathf.Abs(endCell.y - cell.y) + 4;
            for (int step = 0; step < maximumSteps && cell != endCell; step++)
            {
                if (nextX < nextY)
                {
                    cell.x += stepX; distanceAlong = Mathf.Clamp01(nextX); nextX += deltaX;
                }
                else if (nextY < nextX)
                {
                    cell.y += stepY; distanceAlong = Mathf.Clamp01(nextY); nextY += deltaY;
                }
                else
                {
                    // Passing exactly through a corner first tests the horizontal neighbour, so a
                    // diagonal move cannot slip between two blocked cells.
                    cell.x += stepX;
                    if (IsCellBlocked(cell.x, cell.y)) { distanceAlong = Mathf.Clamp01(nextX); return true; }
                    cell.y += stepY; distanceAlong = Mathf.Clamp01(nextX); nextX += deltaX; nextY += deltaY;
                }
                if (IsCellBlocked(cell.x, cell.y)) return true;
            }
            // Reset so a miss never leaves a partial crossing parameter in the out value.
            distanceAlong = float.PositiveInfinity;
            return false;
        }

        /// <summary>
        /// Setting an already-set bit is a no-op, so overlapping raster and exact hits are counted
        /// once.
        /// </summary>
        private void MarkBlocked(int index)
        {
            byte mask = (byte)(1 << (index & 7));
            if ((blockedBits[index >> 3] & mask) != 0) return;
            blockedCellCount++;
            blockedBits[index >> 3] |= mask;
        }

        private void MarkWorldPointBlocked(Vector2 point)
        {
            if (!IsFinite(point)) return;
            Vector2Int cell = WorldToCell(point, CellSize);
            // Points outside the baked extents are ignored instead of growing the grid.
            if (cell.x < minimumCellX || cell.x > MaximumCellX || cell.y < minimumCellY || cell.y > MaximumCellY) return;
            int localX = cell.x - minimumCellX;
            int localY = cell.y - minimumCellY;
            MarkBlocked(localY * width + localX);
        }

        private static bool IsFinite(Vector2 point)
        {
            return !float.IsNaN(point.x) && !float.IsInfinity(point.x) && !float.IsNaN(point.y) && !float.IsInfinity(point.y);
        }

        /// <summary>
        /// Rounding rather than flooring puts each cell's center at an integer multiple of size,
        /// with edges at half steps.
        /// </summary>
        private static Vector2Int WorldToCell(Vector2 point, float size)
        {
            return new Vector2Int(Mathf.RoundToInt(point.x / size), Mathf.RoundToInt(point.y / size));
        }

        private void OnDrawGizmosSelected()
        {
            if (!drawBakedGrid || !IsValid) return;
            // During play the runtime debug renderer draws the grid itself, so the gizmo steps
            // aside to avoid drawing it twice.
            if (Application.isPlaying && NavigationRuntimeDebugRenderer.IsVisible && NavigationRuntimeDebugRenderer.ShowsGrid) return;
            DrawBakedGridGizmos();
        }

        private void DrawBakedGridGizmos()
        {
            float size = CellSize;
            float planeCoordinate = PlaneCoordinate;
            // Lifts the drawing off the plane: up for XZ, toward negative z otherwise.
            Vector3 displayOffset = movementPlane == ExplorationMovementPlane.WorldXZ
                ? Vector3.up * gizmoHeightOffset
                : Vector3.back * gizmoHeightOffset;
            // Outer cell edges, half a cell beyond the first and last centers.
            float minBoundary = (MinimumCellX - 0.5f) * size;
            float maxBoundary = (MaximumCellX + 0.5f) * size;
            float minBoundaryY = (MinimumCellY - 0.5f) * size;
            float maxBoundaryY = (MaximumCellY + 0.5f) * size;

            Gizmos.color = walkableGizmoColor;
            // Width + 1 lines cover every cell edge; lines are not limited by maximumGizmoCells.
            for (int cellX = MinimumCellX; cellX <= MaximumCellX + 1; cellX++)
            {
                float x = (cellX - 0.5f) * size;
                Gizmos.DrawLine(ToGizmoWorld(new Vector2(x, minBoundaryY), planeCoordinate, displayOffset),
                                ToGizmoWorld(new Vector2(x, maxBoundaryY), planeCoordinate, displayOffset));
            }
            for (int cellY = MinimumCellY; cellY <= MaximumCellY + 1; cellY++)
            {
                float y = (cellY - 0.5f) * size;
                Gizmos.DrawLine(ToGizmoWorld(new Vector2(minBoundary, y), planeCoordinate, displayOffset),
                                ToGizmoWorld(new Vector2(maxBoundary, y), planeCoordinate, displayOffset));
            }

            Gizmos.color = blockedGizmoColor;
            int drawn = 0;
            // For a flat grid, the third cube dimension is only presentation depth.
            Vector3 cubeSize = movementPlane == ExplorationMovementPlane.WorldXZ
                ? new Vector3(size * 0.88f, 0.012f, size * 0.88f)
                : new Vector3(size * 0.88f, size * 0.88f, 0.012f);
            for (int cellY = MinimumCellY; cellY <= MaximumCellY; cellY++)
            {
                for (int cellX = MinimumCellX; cellX <= MaximumCellX; cellX++)
                {
                    // Stops once the inspection budget is used up, even if blocked cells remain
                    // undrawn.
                    if (drawn >= maximumGizmoCells) return;
                    drawn++;
                    if (IsCellBlocked(cellX, cellY))
                        Gizmos.DrawCube(ToGizmoWorld(new Vector2(cellX * size, cellY * size), planeCoordinate, displayOffset), cubeSize);
                }
            }
        }

        private Vector3 ToGizmoWorld(Vector2 planar, float planeCoordinate, Vector3 displayOffset)
        {
            return MovementPlaneUtility.PlanarToWorld(planar, planeCoordinate, movementPlane) + displayOffset;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetRegistry()
        {
            ActiveGrids.Clear();
        }
    }
}
