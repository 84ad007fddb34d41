/*
 * Carves pond shapes into a Unity terrain heightmap and computes patches that raise them back.
 * Each preparing entry point finds one active terrain whose area holds the whole footprint and
 * gets its data through RuntimeTerrainDataInstance.EnsureWritable. It then reads a heightmap
 * window padded by one sample and builds a ConnectedShapeContext of cell centers, complete-block
 * junctions and neighbor links. Every sample in the window gets a 16-point coverage value from
 * that context. When carving, that value blends the height toward a flat floor; when restoring, it
 * blends toward a bilinear estimate of the surrounding surface. The result is an ExcavationPatch
 * holding the captured and the new heights, and nothing reaches the terrain until its Apply is
 * called.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Fenberio.Farming
{
    /// <summary>
    /// Applies terrain depth offsets under an authored pond overlay. The visible
    /// water overlay remains a prefab child and is never used as a runtime mesh.
    /// </summary>
    public static class TerrainPondExcavator
    {
        /// <summary>
        /// Corner radius of each cell as a fraction of its smaller half side, so a 2 by 2 cell
        /// (half sides 1) gets 0.35 rounding. Diagonal bridges also use it as the base for their
        /// radius before the minimum corner radius is applied.
        /// </summary>
        private const float CornerRadiusRatio = 0.35f;
        /// <summary>
        /// Length of the Bezier handles in diagonal bridges, as a fraction of the smaller half
        /// side; half sides of 1 give handles 0.18 long, never under 0.005.
        /// </summary>
        private const float DiagonalBezierHandleRatio = 0.18f;
        /// <summary>
        /// Each bridge edge is sampled at 25 points (0 to 24 inclusive), so a bridge polygon has 50
        /// vertices.
        /// </summary>
        private const int DiagonalBezierSegments = 24;
        /// <summary>
        /// Coverage tests a 4 by 4 grid of points per heightmap sample, so coverage moves in steps
        /// of 1/16.
        /// </summary>
        private const int BoundarySupersampleAxis = 4;
        /// <summary>
        /// Half width of the coverage filter in heightmap samples. The filter spans twice this, and
        /// the heightmap window is padded by this many samples on each side so samples just outside
        /// a cell can still get partial coverage.
        /// </summary>
        private const float BoundaryFilterRadiusInHeightSamples = 1f;

        /// <summary>
        /// Holds one rectangular heightmap window with the heights read when it was prepared and
        /// the heights to write, and switches the terrain between them. The applied flag makes
        /// Apply and Restore alternate: repeated calls of either do nothing, and Restore before any
        /// Apply leaves the terrain alone.
        /// </summary>
        public sealed class ExcavationPatch
        {
            private readonly Terrain terrain;
            /// <summary>
            /// Sample indices of the window's low-x, low-z corner, as passed to SetHeights.
            /// </summary>
            private readonly int xBase;
            private readonly int zBase;
            /// <summary>
            /// Both arrays are indexed [z, x] as TerrainData.GetHeights returns them, and are
            /// stored as given; the preparing methods pass fresh arrays from GetHeights and Clone.
            /// </summary>
            private readonly float[,] originalHeights;
            private readonly float[,] excavatedHeights;
            private bool applied;

            public ExcavationPatch(
                Terrain terrain,
                int xBase,
                int zBase,
                float[,] originalHeights,
                float[,] excavatedHeights)
            {
                this.terrain = terrain;
                this.xBase = xBase;
                this.zBase = zBase;
                this.originalHeights = originalHeights;
                this.excavatedHeights = excavatedHeights;
            }

            /// <summary>
            /// Writes the excavated shape to the raw terrain heightmap. The owner is
            /// expected to invoke this only while the pond overlay is shown.
            /// </summary>
            public void Apply()
            {
                // Unity's overloaded null check also catches a terrain destroyed after
                // preparation, so a stale patch does nothing.
                if (applied || terrain == null || terrain.terrainData == null)
                {
                    return;
                }

                // Writes the whole window, so every sample inside it, covered or not, is set to
                // the prepared values; height edits made in the window after preparation are
                // replaced.
                terrain.terrainData.SetHeights(xBase, zBase, excavatedHeights);
                // Flush makes the changed heights take effect on the terrain.
                terrain.Flush();
                applied = true;
            }

            /// <summary>
            /// Restores the pre-pond heights captured before the first Apply call.
            /// </summary>
            public void Restore()
            {
                if (!applied || terrain == null || terrain.terrainData == null)
                {
                    return;
                }

                // Writes the heights read at preparation time, so edits made in the window between
                // preparation and this call are lost, including those from another patch that
                // overlaps it.
                terrain.terrainData.SetHeights(xBase, zBase, originalHeights);
                terrain.Flush();
                applied = false;
            }
        }

        /// <summary>
        /// Precomputed connection between two neighboring cells, stored as indices into AllCenters
        /// with First always below Second. Orthogonal links carry no polygon and zero bounds;
        /// diagonal links carry the bridge polygon and its bounding box, which lets the shape test
        /// skip the polygon for points outside it.
        /// </summary>
        private readonly struct NeighborLink
        {
            public NeighborLink(int first, int second, bool diagonal, Vector2[] bridge,
                float bridgeMinX, float bridgeMinZ, float bridgeMaxX, float bridgeMaxZ)
            {
                First = first;
                Second = second;
                Diagonal = diagonal;
                Bridge = bridge;
                BridgeMinX = bridgeMinX;
                BridgeMinZ = bridgeMinZ;
                BridgeMaxX = bridgeMaxX;
                BridgeMaxZ = bridgeMaxZ;
            }

            public int First { get; }
            public int Second { get; }
            public bool Diagonal { get; }
            public Vector2[] Bridge { get; }
            public float BridgeMinX { get; }
            public float BridgeMinZ { get; }
            public float BridgeMaxX { get; }
            public float BridgeMaxZ { get; }
        }

        /// <summary>
        /// Per-call description of the pond shape in the XZ plane, where each Vector2's y holds
        /// world Z. BuildConnectedShapeContext fills it once, and it is then only read for every
        /// supersample point.
        /// </summary>
        private sealed class ConnectedShapeContext
        {
            public Vector2 MainCenter;
            public Vector2[] ConnectedCenters = System.Array.Empty<Vector2>();
            /// <summary>
            /// Main center at index 0, then the connected centers in input order; NeighborLink and
            /// CellIndexByOffset indices refer to this array.
            /// </summary>
            public Vector2[] AllCenters = System.Array.Empty<Vector2>();
            public NeighborLink[] NeighborLinks = System.Array.Empty<NeighborLink>();
            /// <summary>
            /// Left null unless ConnectAllNeighborCells is set; IsInsideCompleteGridJunction treats
            /// null as no junctions.
            /// </summary>
            public List<Vector2> CompleteJunctionCenters;
            public bool ConnectAllNeighborCells;
            /// <summary>
            /// Bounding box of every center grown by the larger half side plus the cell size, used
            /// as the first rejection test.
            /// </summary>
            public float MinX;
            public float MinZ;
            public float MaxX;
            public float MaxZ;
            /// <summary>
            /// Maps each center's offset from MainCenter, rounded to whole cell sizes, to its
            /// index; when two centers round to the same key the later one wins.
            /// </summary>
            public Dictionary<Vector2Int, int> CellIndexByOffset;
        }

        /// <summary>
        /// Applies only the depth rule of TryPrepareInternal: the main center's surface minus the
        /// depth (at least 0.01) must not fall below the terrain's base height. Example: surface at
        /// 5, terrain at y 0 and depth 6 give -1, so false. Also false when no single active
        /// terrain fully contains the footprint. The terrain data is read but not made writable.
        /// </summary>
        public static bool CanExcavate(Vector3 center, Vector2 size, float depth)
        {
            if (!TryFindTerrain(center, size, out Terrain terrain))
            {
                return false;
            }

            TerrainData data = terrain.terrainData;
            float surfaceY = SampleSurfaceWorldY(terrain, data, center);
            return surfaceY - Mathf.Max(0.01f, depth) >= terrain.transform.position.y;
        }

        /// <summary>
        /// Single-pond carve: with no connected centers and no cell size, the shape is one rounded
        /// rectangle around the center.
        /// </summary>
        public static bool TryPrepare(Vector3 center, Vector2 size, float depth,
            out ExcavationPatch patch)
        {
            return TryPrepareInternal(center, size, depth, null, 0f, false, out patch);
        }

        /// <summary>
        /// Every listed center widens the window and is joined to the main center by the strip or
        /// diagonal bridge of IsInsideConnection, whatever its distance; cells are not tested for
        /// adjacency.
        /// </summary>
        public static bool TryPrepareConnected(Vector3 center, Vector2 size, float depth,
            IReadOnlyList<Vector3> connectedPondCenters,
            out ExcavationPatch patch)
        {
            return TryPrepareInternal(center, size, depth, connectedPondCenters, 0f, false, out patch);
        }

        /// <summary>
        /// Prepares the terrain mutation for an already-created pond overlay. The
        /// patch includes the entire received shape, so it preserves prior ponds
        /// and covers the newly generated prefab cell.
        /// </summary>
        public static bool TryPrepareExpandedPond(Vector3 center, Vector2 size, float depth,
            IReadOnlyList<Vector3> occupiedPondCenters,
            float cellSize,
            out ExcavationPatch patch)
        {
            // Uses the neighbor-cell mode. Only centers within one cell of the main center,
            // diagonals included, widen the heightmap window, while all listed centers shape the
            // coverage, so farther cells are carved only where they fall inside that window.
            return TryPrepareInternal(center, size, depth, occupiedPondCenters, Mathf.Max(0.01f, cellSize), true, out patch);
        }

        /// <summary>
        /// Computes a restore patch that raises the whole received pond shape
        /// back toward the surrounding terrain surface.
        /// </summary>
        public static bool TryPreparePondRemoval(IReadOnlyList<Vector3> pondCenters, Vector2 size,
            float cellSize, out ExcavationPatch patch)
        {
            // Passing no remaining centers makes the restored coverage equal to the whole original
            // shape.
            return TryPreparePondCellRemoval(pondCenters, null, size, cellSize, out patch);
        }

        /// <summary>
        /// Computes a restore patch for cells removed from an authored pond shape.
        /// The coverage of the remaining shape is subtracted from the original
        /// shape, and the uncovered samples are raised toward the surrounding
        /// terrain surface.
        /// </summary>
        public static bool TryPreparePondCellRemoval(IReadOnlyList<Vector3> originalPondCenters,
            IReadOnlyList<Vector3> remainingPondCenters,
            Vector2 size, float cellSize,
            out ExcavationPatch patch)
        {
            patch = null;
            // A missing or empty original list gives no patch; a null or empty remaining list
            // means the whole original shape is raised.
            if (originalPondCenters == null || originalPondCenters.Count == 0)
            {
                return false;
            }

            size.x = Mathf.Max(0.01f, size.x);
            size.y = Mathf.Max(0.01f, size.y);
            float halfX = size.x * 0.5f;
            float halfZ = size.y * 0.5f;
            float minimumWorldX = float.PositiveInfinity;
            float maximumWorldX = float.NegativeInfinity;
            float minimumWorldZ = float.PositiveInfinity;
            float maximumWorldZ = float.NegativeInfinity;
            // The window covers every original cell rectangle with no adjacency filter, so the
            // whole list must lie inside one terrain.
            for (int i = 0; i < originalPondCenters.Count; i++)
            {
                Vector3 removedCenter = originalPondCenters[i];
                minimumWorldX = Mathf.Min(minimumWorldX, removedCenter.x - halfX);
                maximumWorldX = Mathf.Max(maximumWorldX, removedCenter.x + halfX);
                minimumWorldZ = Mathf.Min(minimumWorldZ, removedCenter.z - halfZ);
                maximumWorldZ = Mathf.Max(maximumWorldZ, removedCenter.z + halfZ);
            }
            if (!TryFindTerrain(minimumWorldX, maximumWorldX, minimumWorldZ, maximumWorldZ,
                    out Terrain terrain))
            {
                return false;
            }

            TerrainData data = RuntimeTerrainDataInstance.EnsureWritable(terrain);
            // A heightmap under 2 samples per side would make samplesPerMeter zero and the later
            // divisions fail, and a zero vertical size would break the normalized-height division.
            if (data == null || data.heightmapResolution < 2 || data.size.y <= 0f)
            {
                return false;
            }

            Vector3 terrainPosition = terrain.transform.position;
            int resolution = data.heightmapResolution;
            // Heightmap samples per world unit; a 513-sample heightmap over 500 units gives 1.024
            // per unit, about 0.98 units between samples.
            float samplesPerMeterX = (resolution - 1f) / Mathf.Max(0.01f, data.size.x);
            float samplesPerMeterZ = (resolution - 1f) / Mathf.Max(0.01f, data.size.z);
            // Three quarters of one sample cell's diagonal; with 1-unit spacing on both axes this
            // is about 1.06. It is passed on as the minimum corner radius of diagonal bridges and
            // junction areas, tying their rounding to the heightmap spacing.
            float coverageRadius = Mathf.Sqrt(
                (1f / (samplesPerMeterX * samplesPerMeterX))
                + (1f / (samplesPerMeterZ * samplesPerMeterZ))) * 0.75f;
            float sampleSpacingX = 1f / samplesPerMeterX;
            float sampleSpacingZ = 1f / samplesPerMeterZ;
            float margin = BoundaryFilterRadiusInHeightSamples;
            float minimumXMargin = sampleSpacingX * margin;
            float minimumZMargin = sampleSpacingZ * margin;
            // Sample index range of the bounds padded by one sample, floored on the low side and
            // ceiled on the high side so partly covered samples are included, then clamped to the
            // heightmap, which cuts the window at the terrain edge.
            int minimumX = Mathf.Clamp(
                Mathf.FloorToInt((minimumWorldX - minimumXMargin - terrainPosition.x)
                    * samplesPerMeterX), 0, resolution - 1);
            int maximumX = Mathf.Clamp(
                Mathf.CeilToInt((maximumWorldX + minimumXMargin - terrainPosition.x)
                    * samplesPerMeterX), 0, resolution - 1);
            int minimumZ = Mathf.Clamp(
                Mathf.FloorToInt((minimumWorldZ - minimumZMargin - terrainPosition.z)
                    * samplesPerMeterZ), 0, resolution - 1);
            int maximumZ = Mathf.Clamp(
                Mathf.CeilToInt((maximumWorldZ + minimumZMargin - terrainPosition.z)
                    * samplesPerMeterZ), 0, resolution - 1);
            // At least one sample wide and deep even if clamping collapses the range.
            int patchWidth = Mathf.Max(1, maximumX - minimumX + 1);
            int patchHeight = Mathf.Max(1, maximumZ - minimumZ + 1);
            // The clone is the one edited; the array read here stays untouched and becomes the
            // patch's Restore data.
            float[,] originalHeights = data.GetHeights(minimumX, minimumZ, patchWidth, patchHeight);
            float[,] restoredHeights = (float[,])originalHeights.Clone();

            // Probes sit outside the bounding rectangle by at least two samples or a quarter of
            // the smaller cell side, whichever is larger; with 2 by 2 cells and 1-unit spacing
            // that is 2 units. This keeps them beyond the one-sample coverage filter, so they read
            // ground beside the ponds.
            float probeDistance = Mathf.Max(
                new float[] { 2f / samplesPerMeterX, 2f / samplesPerMeterZ,
                    Mathf.Min(size.x, size.y) * 0.25f });
            // The four diagonal corner probes read the current terrain; probe positions past the
            // terrain edge are clamped onto it by SampleSurfaceWorldY.
            float minimumXMinimumZY = SampleSurfaceWorldY(terrain, data,
                new Vector3(minimumWorldX - probeDistance, terrainPosition.y, minimumWorldZ - probeDistance));
            float maximumXMinimumZY = SampleSurfaceWorldY(terrain, data,
                new Vector3(maximumWorldX + probeDistance, terrainPosition.y, minimumWorldZ - probeDistance));
            float minimumXMaximumZY = SampleSurfaceWorldY(terrain, data,
                new Vector3(minimumWorldX - probeDistance, terrainPosition.y, maximumWorldZ + probeDistance));
            float maximumXMaximumZY = SampleSurfaceWorldY(terrain, data,
                new Vector3(maximumWorldX + probeDistance, terrainPosition.y, maximumWorldZ + probeDistance));
            // The first original center becomes the main center and the rest its connected
            // centers.
            List<Vector3> remainingCentersWithoutMain = new List<Vector3>(Mathf.Max(0,
                originalPondCenters.Count - 1));
            for (int i = 1; i < originalPondCenters.Count; i++)
            {
                remainingCentersWithoutMain.Add(originalPondCenters[i]);
            }
            // Both shapes use neighbor-cell mode with the same half sides, cell size and corner
            // radius, so their coverages can be subtracted sample by sample.
            ConnectedShapeContext removedShape = BuildConnectedShapeContext(
                originalPondCenters[0], remainingCentersWithoutMain, halfX, halfZ,
                Mathf.Max(0.01f, cellSize), true, coverageRadius);
            bool hasRemainingPonds = remainingPondCenters != null && remainingPondCenters.Count > 0;
            List<Vector3> additionalRemainingCenters = new List<Vector3>(hasRemainingPonds
                ? Mathf.Max(0, remainingPondCenters.Count - 1) : 0);
            if (hasRemainingPonds)
            {
                for (int i = 1; i < remainingPondCenters.Count; i++)
                {
                    additionalRemainingCenters.Add(remainingPondCenters[i]);
                }
            }
            Vector3 remainingMain = hasRemainingPonds ? remainingPondCenters[0] : Vector3.zero;
            // When no ponds remain, remainingShape is null and the remaining coverage below is
            // fixed at 0.
            ConnectedShapeContext remainingShape = hasRemainingPonds
                ? BuildConnectedShapeContext(remainingMain, additionalRemainingCenters,
                    halfX, halfZ, Mathf.Max(0.01f, cellSize), true, coverageRadius)
                : null;
            for (int localZ = 0; localZ < patchHeight; localZ++)
            {
                for (int localX = 0; localX < patchWidth; localX++)
                {
                    // Sample indices map linearly from the terrain origin to world position.
                    float worldX = terrainPosition.x + (minimumX + localX) / samplesPerMeterX;
                    float worldZ = terrainPosition.z + (minimumZ + localZ) / samplesPerMeterZ;
                    Vector2 worldPoint = new Vector2(worldX, worldZ);
                    float removedCoverage = CalculateShapeCoverage(worldPoint,
                        sampleSpacingX, sampleSpacingZ, removedShape, halfX, halfZ,
                        Mathf.Max(0.01f, cellSize), coverageRadius);
                    // Samples untouched by the original shape keep their height.
                    if (removedCoverage <= 0f)
                    {
                        continue;
                    }

                    float remainingCoverage = hasRemainingPonds
                        ? CalculateShapeCoverage(worldPoint, sampleSpacingX, sampleSpacingZ,
                            remainingShape, halfX, halfZ, Mathf.Max(0.01f, cellSize), coverageRadius)
                        : 0f;
                    float restoredCoverage = Mathf.Clamp01(removedCoverage - remainingCoverage);
                    // Samples still covered by the remaining shape at least as much as by the
                    // original stay carved.
                    if (restoredCoverage <= 0f)
                    {
                        continue;
                    }

                    // Bilinear estimate of the surface across the rectangle from the four corner
                    // probes; a sample at the rectangle's middle gets their average. The result
                    // becomes a normalized height relative to the terrain's base and vertical
                    // size.
                    float normalizedX = Mathf.InverseLerp(minimumWorldX, maximumWorldX, worldX);
                    float normalizedZ = Mathf.InverseLerp(minimumWorldZ, maximumWorldZ, worldZ);
                    float minimumZY = Mathf.Lerp(minimumXMinimumZY, maximumXMinimumZY, normalizedX);
                    float maximumZY = Mathf.Lerp(minimumXMaximumZY, maximumXMaximumZY, normalizedX);
                    float localSurfaceNormalized = Mathf.Clamp01((Mathf.Lerp(minimumZY, maximumZY,
                        normalizedZ) - terrainPosition.y) / data.size.y);
                    // Supersampling blends the uncarved terrain against the shape
                    // edge. This prevents a second minimum-Y clamp from hardening
                    // a 16-sample antialiased mask into an aligned cutout.
                    float localCoverageLevel = Mathf.Clamp01(
                        remainingCoverage / Mathf.Max(0.0001f, removedCoverage));
                    // Partly kept samples move only part of the way. Removed coverage 1 with
                    // remaining 0.25 gives a level of 0.25, so the target is 75% surrounding
                    // surface and 25% current height; with no remaining coverage the target is the
                    // surface itself.
                    float localSurfaceTarget = Mathf.Lerp(
                        localSurfaceNormalized, originalHeights[localZ, localX],
                        localCoverageLevel);
                    // Max means restoring only raises: a sample already above the estimated
                    // surface keeps its height.
                    restoredHeights[localZ, localX] = Mathf.Max(
                        restoredHeights[localZ, localX], localSurfaceTarget);
                }
            }

            // The patch holds the heights read before restoration, so its Restore puts the carved
            // ground back.
            patch = new ExcavationPatch(terrain, minimumX, minimumZ,
                originalHeights, restoredHeights);
            return true;
        }

        /// <summary>
        /// Gathers the centers, bounds, grid lookup and, in neighbor-cell mode, junctions and links
        /// that IsInsideRoundedSquareConnectedShape needs, so that per-point test does no setup
        /// work. A null connected list gives a context with only the main center.
        /// </summary>
        private static ConnectedShapeContext BuildConnectedShapeContext(Vector3 center,
            IReadOnlyList<Vector3> connectedPondCenters, float halfX, float halfZ,
            float connectionCellSize, bool connectAllNeighborCells,
            float minimumDiagonalCornerRadius)
        {
            ConnectedShapeContext context = new ConnectedShapeContext
            {
                MainCenter = new Vector2(center.x, center.z),
                ConnectAllNeighborCells = connectAllNeighborCells,
            };
            int connectedCount = connectedPondCenters?.Count ?? 0;
            context.ConnectedCenters = new Vector2[connectedCount];
            context.AllCenters = new Vector2[connectedCount + 1];
            context.AllCenters[0] = context.MainCenter;
            for (int connectedIndex = 0; connectedIndex < connectedCount; connectedIndex++)
            {
                Vector3 connectedCenter = connectedPondCenters[connectedIndex];
                Vector2 centerXZ = new Vector2(connectedCenter.x, connectedCenter.z);
                context.ConnectedCenters[connectedIndex] = centerXZ;
                context.AllCenters[connectedIndex + 1] = centerXZ;
            }

            // Margin of the larger half side plus the cell size; with half sides 1 and a 0.01 cell
            // size each center contributes a box reaching 1.01 to each side.
            float coverageMargin = Mathf.Max(halfX, halfZ)
                + Mathf.Max(0.01f, connectionCellSize);
            float boundsMinX = context.MainCenter.x - coverageMargin;
            float boundsMaxX = context.MainCenter.x + coverageMargin;
            float boundsMinZ = context.MainCenter.y - coverageMargin;
            float boundsMaxZ = context.MainCenter.y + coverageMargin;
            for (int connectedIndex = 0; connectedIndex < context.ConnectedCenters.Length;
                connectedIndex++)
            {
                Vector2 connectedCenter = context.ConnectedCenters[connectedIndex];
                boundsMinX = Mathf.Min(boundsMinX, connectedCenter.x - coverageMargin);
                boundsMaxX = Mathf.Max(boundsMaxX, connectedCenter.x + coverageMargin);
                boundsMinZ = Mathf.Min(boundsMinZ, connectedCenter.y - coverageMargin);
                boundsMaxZ = Mathf.Max(boundsMaxZ, connectedCenter.y + coverageMargin);
            }
            context.MinX = boundsMinX;
            context.MaxX = boundsMaxX;
            context.MinZ = boundsMinZ;
            context.MaxZ = boundsMaxZ;

            // Keys are rounded offsets in cell units: with cell size 2, a center at (+2, -2) from
            // the main gets key (1, -1). In the modes without a cell size, cells are 0.01 wide, so
            // keys count hundredths.
            float cellSize = Mathf.Max(0.01f, connectionCellSize);
            context.CellIndexByOffset = new Dictionary<Vector2Int, int>(context.AllCenters.Length);
            for (int cellIndex = 0; cellIndex < context.AllCenters.Length; cellIndex++)
            {
                Vector2 cell = context.AllCenters[cellIndex];
                Vector2Int offset = new Vector2Int(
                    Mathf.RoundToInt((cell.x - context.MainCenter.x) / cellSize),
                    Mathf.RoundToInt((cell.y - context.MainCenter.y) / cellSize));
                context.CellIndexByOffset[offset] = cellIndex;
            }
            // Junctions and links are built only in neighbor-cell mode; otherwise the shape test
            // joins each connected center to the main one instead.
            if (connectAllNeighborCells)
            {
                List<Vector3> cellCenters = new List<Vector3>(context.AllCenters.Length);
                for (int centerIndex = 0; centerIndex < context.AllCenters.Length; centerIndex++)
                {
                    cellCenters.Add(new Vector3(
                        context.AllCenters[centerIndex].x, 0f,
                        context.AllCenters[centerIndex].y));
                }
                // Junction collection takes Vector3 centers with Z in z, hence the copy with y set
                // to 0.
                context.CompleteJunctionCenters = CollectCompleteGridJunctionCenters(
                    cellCenters, connectionCellSize);

                // Every pair is checked, so this costs time quadratic in the number of cells, once
                // per prepared context.
                List<NeighborLink> links = new List<NeighborLink>(context.AllCenters.Length * 4);
                for (int first = 0; first < context.AllCenters.Length; first++)
                {
                    for (int second = first + 1; second < context.AllCenters.Length; second++)
                    {
                        Vector2 firstCenter = context.AllCenters[first];
                        Vector2 secondCenter = context.AllCenters[second];
                        if (!AreNeighborCells(firstCenter, secondCenter, connectionCellSize))
                        {
                            continue;
                        }

                        Vector2 delta = secondCenter - firstCenter;
                        // A pair that shares x or z within 0.0001 gets a plain strip link; any
                        // other neighbor pair, including diagonal neighbors, gets a Bezier bridge.
                        if (Mathf.Abs(delta.y) <= 0.0001f || Mathf.Abs(delta.x) <= 0.0001f)
                        {
                            links.Add(new NeighborLink(first, second, false, null,
                                0f, 0f, 0f, 0f));
                            continue;
                        }

                        Vector2[] bridge = BuildDiagonalBezierBridge(firstCenter,
                            secondCenter, halfX, halfZ, minimumDiagonalCornerRadius);
                        // Bounding box of the bridge vertices, kept with the link so the polygon
                        // test runs only for points inside it.
                        float bridgeMinX = float.MaxValue;
                        float bridgeMinZ = float.MaxValue;
                        float bridgeMaxX = float.MinValue;
                        float bridgeMaxZ = float.MinValue;
                        for (int pointIndex = 0; pointIndex < bridge.Length; pointIndex++)
                        {
                            Vector2 point = bridge[pointIndex];
                            bridgeMinX = Mathf.Min(bridgeMinX, point.x);
                            bridgeMaxX = Mathf.Max(bridgeMaxX, point.x);
                            bridgeMinZ = Mathf.Min(bridgeMinZ, point.y);
                            bridgeMaxZ = Mathf.Max(bridgeMaxZ, point.y);
                        }

                        links.Add(new NeighborLink(first, second, true, bridge,
                            bridgeMinX, bridgeMinZ, bridgeMaxX, bridgeMaxZ));
                    }
                }
                context.NeighborLinks = links.ToArray();
            }

            return context;
        }

        /// <summary>
        /// Applies one consistent topological terrain-coverage function to the
        /// requested patch. Separate generation and removal passes use the same
        /// coordinated shape context, preventing the restoration pass from
        /// choosing different extensions as cross-cells are deleted and reinserted.
        /// </summary>
        private static bool TryPrepareInternal(Vector3 center, Vector2 size, float depth,
            IReadOnlyList<Vector3> connectedPondCenters,
            float connectionCellSize,
            bool connectAllNeighborCells,
            out ExcavationPatch patch)
        {
            patch = null;
            size.x = Mathf.Max(0.01f, size.x);
            size.y = Mathf.Max(0.01f, size.y);
            depth = Mathf.Max(0.01f, depth);
            float halfX = size.x * 0.5f;
            float halfZ = size.y * 0.5f;
            float minimumWorldX = center.x - halfX;
            float maximumWorldX = center.x + halfX;
            float minimumWorldZ = center.z - halfZ;
            float maximumWorldZ = center.z + halfZ;

            // In neighbor-cell mode only centers adjacent to the main one widen the window; in the
            // other modes every connected center does.
            if (connectedPondCenters != null)
            {
                for (int i = 0; i < connectedPondCenters.Count; i++)
                {
                    Vector3 connectedCenter = connectedPondCenters[i];
                    if (connectAllNeighborCells && !AreNeighborCells(
                        new Vector2(center.x, center.z),
                        new Vector2(connectedCenter.x, connectedCenter.z),
                        connectionCellSize))
                    {
                        continue;
                    }

                    minimumWorldX = Mathf.Min(minimumWorldX, connectedCenter.x - halfX);
                    maximumWorldX = Mathf.Max(maximumWorldX, connectedCenter.x + halfX);
                    minimumWorldZ = Mathf.Min(minimumWorldZ, connectedCenter.z - halfZ);
                    maximumWorldZ = Mathf.Max(maximumWorldZ, connectedCenter.z + halfZ);
                }
            }

            if (!TryFindTerrain(minimumWorldX, maximumWorldX, minimumWorldZ, maximumWorldZ,
                    out Terrain terrain))
            {
                return false;
            }

            TerrainData data = RuntimeTerrainDataInstance.EnsureWritable(terrain);
            if (data == null || data.heightmapResolution < 2 || data.size.y <= 0f)
            {
                return false;
            }

            Vector3 terrainPosition = terrain.transform.position;
            int resolution = data.heightmapResolution;
            float samplesPerMeterX = (resolution - 1f) / Mathf.Max(0.01f, data.size.x);
            float samplesPerMeterZ = (resolution - 1f) / Mathf.Max(0.01f, data.size.z);
            float coverageRadius = Mathf.Sqrt(
                (1f / (samplesPerMeterX * samplesPerMeterX))
                + (1f / (samplesPerMeterZ * samplesPerMeterZ))) * 0.75f;
            float sampleSpacingX = 1f / samplesPerMeterX;
            float sampleSpacingZ = 1f / samplesPerMeterZ;
            float margin = BoundaryFilterRadiusInHeightSamples;
            float minimumXMargin = sampleSpacingX * margin;
            float minimumZMargin = sampleSpacingZ * margin;
            // The context receives the unfiltered list, so non-adjacent cells still count in
            // coverage where they overlap the window.
            ConnectedShapeContext shapeContext = BuildConnectedShapeContext(center,
                connectedPondCenters, halfX, halfZ, connectionCellSize,
                connectAllNeighborCells, coverageRadius);

            int minimumX = Mathf.Clamp(
                Mathf.FloorToInt((minimumWorldX - minimumXMargin - terrainPosition.x)
                    * samplesPerMeterX), 0, resolution - 1);
            int maximumX = Mathf.Clamp(
                Mathf.CeilToInt((maximumWorldX + minimumXMargin - terrainPosition.x)
                    * samplesPerMeterX), 0, resolution - 1);
            int minimumZ = Mathf.Clamp(
                Mathf.FloorToInt((minimumWorldZ - minimumZMargin - terrainPosition.z)
                    * samplesPerMeterZ), 0, resolution - 1);
            int maximumZ = Mathf.Clamp(
                Mathf.CeilToInt((maximumWorldZ + minimumZMargin - terrainPosition.z)
                    * samplesPerMeterZ), 0, resolution - 1);
            int patchWidth = Mathf.Max(1, maximumX - minimumX + 1);
            int patchHeight = Mathf.Max(1, maximumZ - minimumZ + 1);
            float[,] originalHeights = data.GetHeights(
                minimumX, minimumZ, patchWidth, patchHeight);
            float[,] excavatedHeights = (float[,])originalHeights.Clone();
            // The floor depth is measured only from the surface under the main center, so the
            // whole pond floor is one flat level that does not follow the slope.
            float centerSurfaceY = SampleSurfaceWorldY(terrain, data, center);
            // Fails before any change, leaving patch null, when the floor would sit below the
            // terrain base, which a normalized height cannot express.
            if (centerSurfaceY - depth < terrainPosition.y)
            {
                return false;
            }

            // Example: surface at 10, depth 1.5, terrain base 0 and vertical size 100 give a
            // target of 0.085.
            float targetNormalizedHeight = Mathf.Clamp01(
                (centerSurfaceY - depth - terrainPosition.y) / data.size.y);
            for (int localZ = 0; localZ < patchHeight; localZ++)
            {
                for (int localX = 0; localX < patchWidth; localX++)
                {
                    float worldX = terrainPosition.x + (minimumX + localX)
                        / samplesPerMeterX;
                    float worldZ = terrainPosition.z + (minimumZ + localZ)
                        / samplesPerMeterZ;
                    float coverage = CalculateShapeCoverage(new Vector2(worldX, worldZ),
                        sampleSpacingX, sampleSpacingZ, shapeContext, halfX, halfZ,
                        connectionCellSize, coverageRadius);
                    // Samples outside the shape and its filter keep their original height.
                    if (coverage <= 0f)
                    {
                        continue;
                    }

                    // Partial coverage blends toward the floor: original 0.1, target 0.085 and
                    // coverage 0.5 give 0.0925.
                    float blendedTarget = Mathf.Lerp(
                        originalHeights[localZ, localX], targetNormalizedHeight, coverage);
                    // Min means carving only lowers: ground already below the floor, such as a
                    // deeper earlier hole, stays as it is.
                    excavatedHeights[localZ, localX] = Mathf.Min(
                        excavatedHeights[localZ, localX], blendedTarget);
                }
            }

            patch = new ExcavationPatch(terrain, minimumX, minimumZ,
                originalHeights, excavatedHeights);
            return true;
        }

        /// <summary>
        /// Supersamples the native heightmap footprint around each affected
        /// sample. Because the terrain mesh interpolates between samples, this
        /// produces a continuous coverage mask and removes the faceted edge that
        /// a binary membership test would leave on curved framed ponds.
        /// </summary>
        private static float CalculateShapeCoverage(Vector2 worldPoint, float sampleSpacingX,
            float sampleSpacingZ, ConnectedShapeContext context, float halfX, float halfZ,
            float connectionCellSize, float minimumDiagonalCornerRadius)
        {
            int insideSampleCount = 0;
            // The filter spans two sample spacings per axis, one to each side, so the filters of
            // neighboring samples overlap.
            float filterWidth = Mathf.Max(0.0001f, sampleSpacingX)
                * BoundaryFilterRadiusInHeightSamples * 2f;
            float filterDepth = Mathf.Max(0.0001f, sampleSpacingZ)
                * BoundaryFilterRadiusInHeightSamples * 2f;
            for (int axisZ = 0; axisZ < BoundarySupersampleAxis; axisZ++)
            {
                // Offsets sit at the centers of four equal slices: -0.375, -0.125, 0.125 and 0.375
                // of the filter span, which with 1-unit spacing is -0.75, -0.25, 0.25 and 0.75
                // units.
                float offsetZ = ((axisZ + 0.5f) / BoundarySupersampleAxis - 0.5f) * filterDepth;
                for (int axisX = 0; axisX < BoundarySupersampleAxis; axisX++)
                {
                    float offsetX = ((axisX + 0.5f) / BoundarySupersampleAxis - 0.5f) * filterWidth;
                    if (IsInsideRoundedSquareConnectedShape(
                        worldPoint + new Vector2(offsetX, offsetZ), context,
                        halfX, halfZ, connectionCellSize, minimumDiagonalCornerRadius))
                    {
                        insideSampleCount++;
                    }
                }
            }
            // Fraction of the 16 points inside, from 0 to 1; a sample cut through its middle by a
            // straight edge gets 8/16 = 0.5.
            return insideSampleCount / (float)(BoundarySupersampleAxis * BoundarySupersampleAxis);
        }

        /// <summary>
        /// Checks in this order: the bounds rejection, the nearby cell rectangles, then either
        /// junctions and links, or every center's rectangle and the main-center connections,
        /// depending on the mode.
        /// </summary>
        private static bool IsInsideRoundedSquareConnectedShape(Vector2 worldPoint,
            ConnectedShapeContext context, float halfX, float halfZ, float connectionCellSize,
            float minimumDiagonalCornerRadius)
        {
            // Points outside the precomputed bounds cannot be in any cell, junction or link.
            if (worldPoint.x < context.MinX || worldPoint.x > context.MaxX
                || worldPoint.y < context.MinZ || worldPoint.y > context.MaxZ)
            {
                return false;
            }

            float cellSize = Mathf.Max(0.01f, connectionCellSize);
            // Only the 3-by-3 block of grid keys around the point is looked up here.
            int cellX = Mathf.RoundToInt((worldPoint.x - context.MainCenter.x) / cellSize);
            int cellZ = Mathf.RoundToInt((worldPoint.y - context.MainCenter.y) / cellSize);

            for (int offsetZ = -1; offsetZ <= 1; offsetZ++)
            {
                for (int offsetX = -1; offsetX <= 1; offsetX++)
                {
                    // Single ponds and the anchor of an expanding connected
                    // pond are always rendered. Adjacent optional cells are
                    // included here only when they are present in the received
                    // center list, either from generation or from the current
                    // authored pond inventory during cell removal.
                    if (context.CellIndexByOffset.TryGetValue(
                        new Vector2Int(cellX + offsetX, cellZ + offsetZ), out int centerIndex))
                    {
                        Vector2 center = context.AllCenters[centerIndex];
                        // A rectangle hit returns at once, before the costlier junction and link
                        // tests.
                        if (IsInsideRoundedRectangle(worldPoint, center, halfX, halfZ))
                        {
                            return true;
                        }
                    }
                }
            }

            // In neighbor-cell mode, a point outside every nearby cell, junction and link is
            // outside the shape.
            if (context.ConnectAllNeighborCells)
            {
                if (IsInsideCompleteGridJunction(worldPoint, context.CompleteJunctionCenters,
                    halfX, halfZ, connectionCellSize, minimumDiagonalCornerRadius))
                {
                    return true;
                }

                // A pond stays visible even when all four cardinal neighbors are
                // absent. Every present neighboring cell has a matching link.
                NeighborLink[] links = context.NeighborLinks;
                for (int linkIndex = 0; linkIndex < links.Length; linkIndex++)
                {
                    NeighborLink link = links[linkIndex];
                    // Orthogonal links fill the straight gap between two cells; diagonal links
                    // test the bridge box first and the polygon only inside it.
                    if (!link.Diagonal)
                    {
                        if (IsInsideOrthogonalConnection(worldPoint,
                            context.AllCenters[link.First], context.AllCenters[link.Second],
                            halfX, halfZ))
                        {
                            return true;
                        }
                    }
                    else if (worldPoint.x >= link.BridgeMinX && worldPoint.x <= link.BridgeMaxX
                        && worldPoint.y >= link.BridgeMinZ && worldPoint.y <= link.BridgeMaxZ
                        && IsPointInsidePolygon(worldPoint, link.Bridge))
                    {
                        return true;
                    }
                }
                return false;
            }

            // Without connectAllNeighborCells the cell size is 0 (raised to 0.01), so the key
            // lookup above finds only cells within about 1.5 cm; every center's rectangle is tested.
            for (int centerIndex = 0; centerIndex < context.AllCenters.Length; centerIndex++)
            {
                if (IsInsideRoundedRectangle(worldPoint, context.AllCenters[centerIndex],
                    halfX, halfZ))
                {
                    return true;
                }
            }

            // These joins run only from the main center to each connected center, so two connected
            // centers are never joined to each other directly.
            for (int connectedIndex = 0; connectedIndex < context.ConnectedCenters.Length;
                connectedIndex++)
            {
                if (IsInsideConnection(worldPoint, context.MainCenter,
                    context.ConnectedCenters[connectedIndex], halfX, halfZ,
                    minimumDiagonalCornerRadius))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Tests the unrounded strip between two centers that share z (2·halfZ wide) or share x
        /// (2·halfX wide). Its square edges fill the rounded corners where two adjacent cells meet.
        /// Pairs differing on both axes give false.
        /// </summary>
        private static bool IsInsideOrthogonalConnection(Vector2 point, Vector2 start, Vector2 end,
            float halfX, float halfZ)
        {
            Vector2 delta = end - start;
            if (Mathf.Abs(delta.y) <= 0.0001f)
            {
                return point.x >= Mathf.Min(start.x, end.x)
                    && point.x <= Mathf.Max(start.x, end.x)
                    && Mathf.Abs(point.y - start.y) <= halfZ;
            }
            return Mathf.Abs(delta.x) <= 0.0001f && point.y >= Mathf.Min(start.y, end.y)
                && point.y <= Mathf.Max(start.y, end.y)
                && Mathf.Abs(point.x - start.x) <= halfX;
        }

        /// <summary>
        /// Adjacent cells are generated as independent framed ponds, so diagonal
        /// neighbors naturally leave a missing square in the grid. Only a complete
        /// two-by-two block of cells yields a junction center, so no terrain is
        /// added between merely diagonal cells.
        /// </summary>
        private static List<Vector2> CollectCompleteGridJunctionCenters(
            IReadOnlyList<Vector3> centers, float cellSize)
        {
            List<Vector2> junctionCenters = new List<Vector2>();
            if (centers == null || centers.Count < 4)
            {
                return junctionCenters;
            }

            float resolvedCellSize = Mathf.Max(0.01f, cellSize);
            // Positions match within 5% of the cell size, at least 0.001.
            float coordinateTolerance = Mathf.Max(0.001f, resolvedCellSize * 0.05f);
            // Each cell is tried as the low-x, low-z corner of a 2 by 2 block; with cell size 2, a
            // cell at (0, 0) needs (2, 0), (0, 2) and (2, 2), then yields a junction at (1, 1).
            // Each check scans the whole list, so this is quadratic in cell count.
            for (int cellIndex = 0; cellIndex < centers.Count; cellIndex++)
            {
                Vector3 cell = centers[cellIndex];
                if (!ContainsGridCenter(centers, cell.x + resolvedCellSize, cell.z, coordinateTolerance)
                    || !ContainsGridCenter(centers, cell.x, cell.z + resolvedCellSize, coordinateTolerance)
                    || !ContainsGridCenter(centers, cell.x + resolvedCellSize,
                        cell.z + resolvedCellSize, coordinateTolerance))
                {
                    continue;
                }

                Vector2 junctionCenter = new Vector2(
                    cell.x + resolvedCellSize * 0.5f,
                    cell.z + resolvedCellSize * 0.5f);
                // Repeated input centers would yield the same junction again, so near-equal
                // junctions are kept once.
                bool duplicate = false;
                for (int existing = 0; existing < junctionCenters.Count; existing++)
                {
                    if ((junctionCenters[existing] - junctionCenter).sqrMagnitude
                        <= coordinateTolerance * coordinateTolerance)
                    {
                        duplicate = true;
                        break;
                    }
                }
                if (!duplicate)
                {
                    junctionCenters.Add(junctionCenter);
                }
            }
            return junctionCenters;
        }

        /// <summary>
        /// Linear search matching x and z each within the tolerance; the Vector3 y is ignored.
        /// </summary>
        private static bool ContainsGridCenter(IReadOnlyList<Vector3> centers,
            float worldX, float worldZ, float tolerance)
        {
            for (int i = 0; i < centers.Count; i++)
            {
                Vector3 candidate = centers[i];
                if (Mathf.Abs(candidate.x - worldX) <= tolerance
                    && Mathf.Abs(candidate.z - worldZ) <= tolerance)
                {
                    return true;
                }
            }
            return false;
        }

        private static bool IsInsideCompleteGridJunction(Vector2 point,
            IReadOnlyList<Vector2> junctionCenters, float halfX, float halfZ,
            float cellSize, float minimumDiagonalCornerRadius)
        {
            if (junctionCenters == null || junctionCenters.Count == 0)
            {
                return false;
            }

            // Example: cell size 2, half sides 0.9 and a minimum radius of 1.06 give a corner
            // radius of 0.53 and an extent of 0.1 + 0.53 = 0.63 around the junction, covering the
            // gap between the four cells and reaching into their rounded corners.
            float junctionHalfSize = Mathf.Max(0.01f, cellSize) * 0.5f;
            float junctionCornerRadius = Mathf.Max(0.001f,
                minimumDiagonalCornerRadius * 0.5f);
            float horizontalExtent = Mathf.Max(0f, junctionHalfSize - halfX)
                + junctionCornerRadius;
            float verticalExtent = Mathf.Max(0f, junctionHalfSize - halfZ)
                + junctionCornerRadius;
            for (int i = 0; i < junctionCenters.Count; i++)
            {
                Vector2 junctionCenter = junctionCenters[i];
                // The junction area is an axis-aligned rectangle with square corners.
                if (Mathf.Abs(point.x - junctionCenter.x) <= horizontalExtent
                    && Mathf.Abs(point.y - junctionCenter.y) <= verticalExtent)
                {
                    return true;
                }
            }
            return false;
        }

        private static bool AreNeighborCells(Vector2 first, Vector2 second,
            float cellSize)
        {
            float resolvedCellSize = Mathf.Max(0.01f, cellSize);
            // Tolerance is 5% of the cell size, at least 0.01.
            float tolerance = Mathf.Max(0.01f, resolvedCellSize * 0.05f);
            Vector2 delta = new Vector2(Mathf.Abs(second.x - first.x),
                Mathf.Abs(second.y - first.y));
            // Two positions within tolerance on both axes are treated as the same cell, not as
            // neighbors.
            if (delta.x <= tolerance && delta.y <= tolerance)
            {
                return false;
            }

            // Both axes must be within one cell, so diagonal cells count: with cell size 2
            // (tolerance 0.1), offsets (2, 0) and (2, 2) are neighbors and (4, 0) is not.
            return delta.x <= resolvedCellSize + tolerance
                && delta.y <= resolvedCellSize + tolerance;
        }

        /// <summary>
        /// Aligned pairs get the same strips as IsInsideOrthogonalConnection over the full distance
        /// between them; other pairs get a bridge polygon built anew on every call, since this path
        /// has no precomputed links.
        /// </summary>
        private static bool IsInsideConnection(Vector2 point, Vector2 start, Vector2 end,
            float halfX, float halfZ, float minimumDiagonalCornerRadius)
        {
            Vector2 delta = end - start;
            if (Mathf.Abs(delta.y) <= 0.0001f)
            {
                return point.x >= Mathf.Min(start.x, end.x)
                    && point.x <= Mathf.Max(start.x, end.x)
                    && Mathf.Abs(point.y - start.y) <= halfZ;
            }

            if (Mathf.Abs(delta.x) <= 0.0001f)
            {
                return point.y >= Mathf.Min(start.y, end.y)
                    && point.y <= Mathf.Max(start.y, end.y)
                    && Mathf.Abs(point.x - start.x) <= halfX;
            }

            Vector2[] bridgePolygon = BuildDiagonalBezierBridge(start, end,
                halfX, halfZ, minimumDiagonalCornerRadius);
            return IsPointInsidePolygon(point, bridgePolygon);
        }

        private static Vector2[] BuildDiagonalBezierBridge(Vector2 start, Vector2 end,
            float halfX, float halfZ, float minimumCornerRadius)
        {
            // The signs give the quadrant of end relative to start; both callers reach this only
            // when the two axis differences are nonzero.
            float directionX = Mathf.Sign(end.x - start.x);
            float directionZ = Mathf.Sign(end.y - start.y);
            // The radius is the cell rounding or the minimum radius, whichever is larger, clamped
            // between 0.005 and the smaller half side. Example: half sides 1 and a minimum of 1.06
            // give 1, so centerHalfX and centerHalfZ become 0.
            float capsuleRadius = Mathf.Clamp(
                Mathf.Max(Mathf.Min(halfX, halfZ) * CornerRadiusRatio,
                    minimumCornerRadius),
                0.005f, Mathf.Min(halfX, halfZ));
            float centerHalfX = Mathf.Max(0f, halfX - capsuleRadius);
            float centerHalfZ = Mathf.Max(0f, halfZ - capsuleRadius);
            float handleMagnitude = Mathf.Max(
                0.005f, Mathf.Min(halfX, halfZ) * DiagonalBezierHandleRatio);

            // The outer curve leaves the side of start that faces end along x, at z offset
            // centerHalfZ, with its handle pointing along z toward end. It arrives at the side of
            // end that faces start along z, with its handle pointing back along x.
            Vector2 outerLowerAnchor = start + new Vector2(
                directionX * halfX, directionZ * centerHalfZ);
            Vector2 outerLowerHandle = outerLowerAnchor + new Vector2(0f,
                directionZ * handleMagnitude);
            Vector2 outerUpperAnchor = end + new Vector2(
                -directionX * centerHalfX, -directionZ * halfZ);
            Vector2 outerUpperHandle = outerUpperAnchor + new Vector2(
                -directionX * handleMagnitude, 0f);
            // The inner curve mirrors it: it leaves the side of start that faces end along z and
            // arrives at the side of end that faces start along x.
            Vector2 innerLowerAnchor = start + new Vector2(
                directionX * centerHalfX, directionZ * halfZ);
            Vector2 innerLowerHandle = innerLowerAnchor + new Vector2(directionX * handleMagnitude, 0f);
            Vector2 innerUpperAnchor = end + new Vector2(
                -directionX * halfX, -directionZ * centerHalfZ);
            Vector2 innerUpperHandle = innerUpperAnchor + new Vector2(0f, -directionZ * handleMagnitude);

            // Outer points fill the array forward and inner points fill it backward. Walking the
            // array therefore traces the outer curve from start to end and the inner curve back,
            // closing the loop.
            Vector2[] polygon = new Vector2[(DiagonalBezierSegments + 1) * 2];
            for (int sample = 0; sample <= DiagonalBezierSegments; sample++)
            {
                float t = sample / (float)DiagonalBezierSegments;
                polygon[sample] = EvaluateCubicBezier(
                    outerLowerAnchor, outerLowerHandle,
                    outerUpperHandle, outerUpperAnchor, t);
                polygon[polygon.Length - 1 - sample] = EvaluateCubicBezier(
                    innerLowerAnchor, innerLowerHandle,
                    innerUpperHandle, innerUpperAnchor, t);
            }
            return polygon;
        }

        /// <summary>
        /// Bernstein form of a cubic Bezier: t 0 gives start, t 1 gives end, and t 0.5 weights the
        /// four points 1/8, 3/8, 3/8 and 1/8.
        /// </summary>
        private static Vector2 EvaluateCubicBezier(Vector2 start, Vector2 controlA,
            Vector2 controlB, Vector2 end, float t)
        {
            float inverseT = 1f - t;
            float inverseTSquared = inverseT * inverseT;
            float tSquared = t * t;
            return inverseTSquared * inverseT * start
                + 3f * inverseTSquared * t * controlA
                + 3f * inverseT * tSquared * controlB
                + tSquared * t * end;
        }

        /// <summary>
        /// Even-odd test with a ray toward +x; points on any edge count as inside, and fewer than
        /// three vertices give false.
        /// </summary>
        private static bool IsPointInsidePolygon(Vector2 point, IReadOnlyList<Vector2> polygon)
        {
            if (polygon == null || polygon.Count < 3)
            {
                return false;
            }

            bool inside = false;
            // Pairs each vertex with the previous one, starting with the last and the first, so
            // the closing edge is included.
            for (int i = 0, previous = polygon.Count - 1; i < polygon.Count; previous = i++)
            {
                Vector2 from = polygon[previous];
                Vector2 to = polygon[i];
                if (IsPointOnSegment(point, from, to))
                {
                    return true;
                }

                // The half-open comparison counts a vertex on the ray once and skips horizontal
                // edges, so the division below never has a zero denominator.
                bool crossesRay = (from.y > point.y) != (to.y > point.y);
                if (crossesRay)
                {
                    float xAtCrossing = (to.x - from.x) * (point.y - from.y)
                        / (to.y - from.y) + from.x;
                    if (point.x < xAtCrossing)
                    {
                        inside = !inside;
                    }
                }
            }
            return inside;
        }

        private static bool IsPointOnSegment(Vector2 point, Vector2 start, Vector2 end)
        {
            Vector2 segment = end - start;
            Vector2 relative = point - start;
            // The cross product must be near zero; the tolerance is absolute, not scaled by the
            // segment length.
            if (Mathf.Abs(segment.x * relative.y - segment.y * relative.x) > 0.00001f)
            {
                return false;
            }

            // A projection between 0 and the squared length puts the point between the two ends.
            float projection = Vector2.Dot(relative, segment);
            return projection >= -0.00001f
                && projection <= segment.sqrMagnitude + 0.00001f;
        }

        /// <summary>
        /// Axis-aligned rectangle whose corners are rounded by 0.35 of the smaller half side.
        /// Example with half sides 1 (radius 0.35): offset (0.9, 0.5) gives a corner extent of
        /// (0.25, 0), inside; offset (0.9, 0.9) gives (0.25, 0.25), squared length 0.125 above
        /// 0.1225, outside.
        /// </summary>
        private static bool IsInsideRoundedRectangle(Vector2 point, Vector2 center,
            float halfX, float halfZ)
        {
            // Half sides under 0.005 are raised so the corner radius stays positive.
            halfX = Mathf.Max(0.005f, halfX);
            halfZ = Mathf.Max(0.005f, halfZ);
            Vector2 offset = new Vector2(
                Mathf.Abs(point.x - center.x), Mathf.Abs(point.y - center.y));
            if (offset.x > halfX || offset.y > halfZ)
            {
                return false;
            }

            float cornerRadius = Mathf.Min(halfX, halfZ) * CornerRadiusRatio;
            Vector2 cornerExtent = new Vector2(
                Mathf.Max(0f, offset.x - (halfX - cornerRadius)),
                Mathf.Max(0f, offset.y - (halfZ - cornerRadius)));
            return cornerExtent.sqrMagnitude <= cornerRadius * cornerRadius + 0.000001f;
        }

        private static float SampleSurfaceWorldY(Terrain terrain, TerrainData data,
            Vector3 worldPosition)
        {
            // The position is converted to 0..1 across the terrain and clamped, so points beyond
            // the edge read the edge height. The interpolated height is relative to the terrain
            // origin, so origin.y is added.
            Vector3 origin = terrain.transform.position;
            float normalizedX = Mathf.Clamp01((worldPosition.x - origin.x)
                / Mathf.Max(0.01f, data.size.x));
            float normalizedZ = Mathf.Clamp01((worldPosition.z - origin.z)
                / Mathf.Max(0.01f, data.size.z));
            return origin.y + data.GetInterpolatedHeight(normalizedX, normalizedZ);
        }

        private static bool TryFindTerrain(Vector3 center, Vector2 size, out Terrain result)
        {
            // Builds the footprint rectangle from the center and the size, each side at least
            // 0.01.
            float halfX = Mathf.Max(0.01f, size.x) * 0.5f;
            float halfZ = Mathf.Max(0.01f, size.y) * 0.5f;
            return TryFindTerrain(center.x - halfX, center.x + halfX,
                center.z - halfZ, center.z + halfZ, out result);
        }

        /// <summary>
        /// Returns the first active, enabled terrain with data whose XZ area fully contains the
        /// rectangle, in Terrain.activeTerrains order. A footprint that crosses from one terrain
        /// tile into another fits neither, so the result is false.
        /// </summary>
        private static bool TryFindTerrain(
            float minimumWorldX, float maximumWorldX,
            float minimumWorldZ, float maximumWorldZ, out Terrain result)
        {
            result = null;
            foreach (Terrain terrain in Terrain.activeTerrains)
            {
                TerrainData data = terrain != null ? terrain.terrainData : null;
                if (terrain == null || data == null || !terrain.isActiveAndEnabled)
                {
                    continue;
                }

                Vector3 position = terrain.transform.position;
                Vector3 terrainSize = data.size;
                if (minimumWorldX >= position.x
                    && maximumWorldX <= position.x + terrainSize.x
                    && minimumWorldZ >= position.z
                    && maximumWorldZ <= position.z + terrainSize.z)
                {
                    result = terrain;
                    return true;
                }
            }

            return false;
        }
    }
}
