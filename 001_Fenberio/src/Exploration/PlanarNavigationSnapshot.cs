/*
 * Captures obstacle footprints projected onto a movement plane as circles and padded polygons,
 * optionally alongside a baked grid, and answers whether points, square cells and straight
 * segments are blocked. Capture fills the shape list through AddCircle and AddPolygon, and
 * AddShape indexes each shape into 2-unit spatial buckets. Every query first calls
 * CollectCandidates, which fills the shared queryCandidates list using a stamp so no index
 * repeats, then runs exact geometry on those candidates. Because queries share that list and
 * stamp, one query must finish before another starts. Cell results are memoized and nothing clears
 * those caches, so a cached answer reflects the shapes present when it was first computed;
 * barricade shapes are tracked by index so callers can ignore them, count them or find the first
 * one on a path.
 */
using System.Collections.Generic;
using Fenberio.Combat;
using UnityEngine;

namespace Fenberio.Exploration
{
    public sealed class PlanarNavigationSnapshot
    {
        /// <summary>
        /// Tolerance for near-zero segment lengths and denominators, and slack added to padding
        /// distance comparisons.
        /// </summary>
        const float Epsilon = 0.000001f;
        /// <summary>
        /// World units per bucket side; for example, a point at (3.5, -0.5) falls into bucket (1,
        /// -1).
        /// </summary>
        const float SpatialBucketSize = 2f;
        /// <summary>
        /// A shape whose bounds span more than this many buckets, such as 17 by 16 = 272, goes to
        /// broadShapeIndices and is not bucketed.
        /// </summary>
        const int MaximumShapeBucketCoverage = 256;
        /// <summary>
        /// A query box spanning more than this many buckets skips the buckets and takes every shape
        /// as a candidate.
        /// </summary>
        const int MaximumQueryBucketCoverage = 4096;

        readonly List<Shape> shapes = new List<Shape>();
        /// <summary>
        /// BlocksCell results keyed by center x, center y and half extent, each multiplied by 1000
        /// and rounded.
        /// </summary>
        readonly Dictionary<Vector3Int, bool> cellBlockCache = new Dictionary<Vector3Int, bool>();
        /// <summary>
        /// BlocksCellIgnoringBarricades results, using the same key scheme as cellBlockCache.
        /// </summary>
        readonly Dictionary<Vector3Int, bool> cellBlockIgnoringBarricadesCache =
            new Dictionary<Vector3Int, bool>();
        /// <summary>
        /// GetBarricadePenalty results, using the same key scheme as cellBlockCache.
        /// </summary>
        readonly Dictionary<Vector3Int, int> barricadePenaltyCache =
            new Dictionary<Vector3Int, int>();

        /// <summary>
        /// Maps each bucket coordinate to the indices of the shapes whose bounds touch it.
        /// </summary>
        readonly Dictionary<Vector2Int, List<int>> shapeBuckets =
            new Dictionary<Vector2Int, List<int>>();

        /// <summary>
        /// Indices of shapes too large to bucket; CollectCandidates adds them to every bucketed
        /// query.
        /// </summary>
        readonly List<int> broadShapeIndices = new List<int>();
        /// <summary>
        /// Output of CollectCandidates, holding shape indices; each query overwrites it, so callers
        /// read it before issuing another query.
        /// </summary>
        readonly List<int> queryCandidates = new List<int>();
        /// <summary>
        /// Holds, for each shape index, the stamp of the last query that added it; EnsureQueryMarks
        /// grows it to match the shape count.
        /// </summary>
        int[] queryCandidateMarks = new int[0];
        /// <summary>
        /// Current query stamp; a shape counts as already collected when its mark equals this
        /// value.
        /// </summary>
        int queryStamp;

        /// <summary>
        /// Indices into shapes that were added with isBarricade set.
        /// </summary>
        readonly HashSet<int> barricadeShapeIndices = new HashSet<int>();
        /// <summary>
        /// May be null, and may be non-null but invalid; every use goes through UsesBakedGrid.
        /// </summary>
        readonly BakedPlanarNavigationGrid bakedGrid;

        /// <summary>
        /// Private, so instances come only from Capture or CaptureProjectedSource; the default
        /// leaves the snapshot without a baked grid.
        /// </summary>
        PlanarNavigationSnapshot(BakedPlanarNavigationGrid bakedGrid = null)
        {
            this.bakedGrid = bakedGrid;
        }

        public int ShapeCount => shapes.Count;
        public BakedPlanarNavigationGrid BakedGrid => bakedGrid;
        public bool UsesBakedGrid => bakedGrid != null && bakedGrid.IsValid;

        /// <summary>
        /// Builds an A* grid spanning the baked grid's cell index range and cell size, and reports
        /// false when no usable baked grid exists.
        /// </summary>
        public bool TryGetBakedSearchGrid(out PlanarAStarGrid grid)
        {
            grid = default;
            if (!UsesBakedGrid)
                return false;
            grid = new PlanarAStarGrid(
                bakedGrid.MinimumCellX,
                bakedGrid.MaximumCellX,
                bakedGrid.MinimumCellY,
                bakedGrid.MaximumCellY,
                bakedGrid.CellSize);
            // The constructed grid can still be invalid, so its own validity is the result.
            return grid.IsValid;
        }

        /// <summary>
        /// A cell size of 0 skips the baked-grid lookup entirely.
        /// </summary>
        public static PlanarNavigationSnapshot Capture(ExplorationMovementPlane plane, float agentPadding)
        {
            return Capture(plane, agentPadding, 0f);
        }

        /// <summary>
        /// Builds a snapshot from every active obstacle and every navigation-blocking projected
        /// collider, attaching a baked grid only when gridCellSize is positive and a matching one
        /// is found.
        /// </summary>
        public static PlanarNavigationSnapshot Capture(
            ExplorationMovementPlane plane,
            float agentPadding,
            float gridCellSize)
        {
            var bakedGrid = gridCellSize > 0f
                ? BakedPlanarNavigationGrid.FindMatching(plane, gridCellSize, agentPadding)
                : null;
            var snapshot = new PlanarNavigationSnapshot(bakedGrid);
            // Uses the registry of active obstacles and falls back to a full scene search only
            // when the registry is empty.
            var obstacles = CharacterObstacle.AllActive;
            if (obstacles.Count == 0)
                obstacles = Object.FindObjectsOfType<CharacterObstacle>();

            // Each obstacle appends its own footprint shapes; null entries are skipped by the
            // conditional call.
            for (int i = obstacles.Count - 1; i >= 0; i--)
                obstacles[i]?.AppendNavigationShapes(snapshot, plane, agentPadding);

            // Path-blocking level geometry is also captured.
            var terrain = ProjectedPlanarCollider.AllActive;
            if (terrain.Count == 0)
                terrain = Object.FindObjectsOfType<ProjectedPlanarCollider>();
            for (int i = terrain.Count - 1; i >= 0; i--)
            {
                var collider = terrain[i];
                // Skips colliders that are destroyed, do not block navigation, are disabled or sit
                // in an inactive hierarchy.
                if (collider == null || !collider.BlocksNavigation || !collider.enabled ||
                    !collider.gameObject.activeInHierarchy)
                    continue;
                var combatCollider = collider.GetComponent<CharacterObstacle>();
                // The baked grid's own source collider is already represented by
                // the grid, and colliders carrying an obstacle were added above
                // through its footprint shapes.
                if (bakedGrid != null && collider == bakedGrid.SourceCollider)
                    continue;
                if (combatCollider != null)
                    continue;
                // Passes a null source, so shapes added here report no obstacle from
                // TryBlocksSegment; a negative agent padding is raised to 0 before the collider's
                // own padding is added.
                collider.AppendNavigationShapes(
                    snapshot,
                    null,
                    plane,
                    Mathf.Max(0f, agentPadding) + collider.NavigationPadding,
                    false);
            }

            return snapshot;
        }

        /// <summary>
        /// Builds a snapshot holding only one collider's shapes, with no baked grid; it returns an
        /// empty snapshot when the source is null or has no valid shape.
        /// </summary>
        public static PlanarNavigationSnapshot CaptureProjectedSource(
            ProjectedPlanarCollider source,
            ExplorationMovementPlane plane,
            float agentPadding)
        {
            var snapshot = new PlanarNavigationSnapshot();
            if (source == null || !source.HasValidShape)
                return snapshot;

            // This deliberately bypasses the baked path grid.
            source.AppendNavigationShapes(
                snapshot,
                null,
                plane,
                Mathf.Max(0f, agentPadding) + source.NavigationPadding,
                false);
            return snapshot;
        }

        /// <summary>
        /// A point is blocked by the baked grid, by lying within a circle's radius, by lying inside
        /// a polygon, or by lying within a polygon's padding of any of its edges.
        /// </summary>
        public bool BlocksPoint(Vector2 point)
        {
            if (UsesBakedGrid && bakedGrid.BlocksPoint(point))
                return true;
            // Passing the point as both corners makes the query cover a single bucket.
            CollectCandidates(point, point);
            for (int i = 0; i < queryCandidates.Count; i++)
            {
                Shape shape = shapes[queryCandidates[i]];
                if (!shape.ContainsBounds(point))
                    continue;
                if (shape.IsCircle)
                {
                    if (Vector2.SqrMagnitude(point - shape.Center) <= shape.Radius * shape.Radius)
                        return true;
                    continue;
                }

                if (PointInPolygon(point, shape.Points))
                    return true;
                // With no padding the inside test is the whole answer, so the per-edge distance
                // pass is skipped; for example, with padding 0.5, a point 0.3 outside a square's
                // edge is blocked by that pass.
                if (shape.Padding <= Epsilon)
                    continue;
                for (int edge = 0; edge < shape.Points.Length; edge++)
                {
                    Vector2 a = shape.Points[edge];
                    Vector2 b = shape.Points[(edge + 1) % shape.Points.Length];
                    if (PointSegmentDistance(point, a, b) <= shape.Padding + Epsilon)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Memoizes CalculateBlocksCell; for example, center (1.2344, 0.5) with half extent 0.25
        /// gives key (1234, 500, 250), so centers closer than about 0.0005 share one answer, and a
        /// negative half extent is treated as 0.
        /// </summary>
        public bool BlocksCell(Vector2 center, float halfExtent)
        {
            float normalizedHalfExtent = Mathf.Max(0f, halfExtent);
            var key = new Vector3Int(
                Mathf.RoundToInt(center.x * 1000f),
                Mathf.RoundToInt(center.y * 1000f),
                Mathf.RoundToInt(normalizedHalfExtent * 1000f));
            if (cellBlockCache.TryGetValue(key, out bool cached))
                return cached;

            bool blocked = CalculateBlocksCell(center, normalizedHalfExtent);
            cellBlockCache[key] = blocked;
            return blocked;
        }

        /// <summary>
        /// Tests the axis-aligned square center ± halfExtent, checking the baked grid first and
        /// then each candidate shape.
        /// </summary>
        bool CalculateBlocksCell(Vector2 center, float halfExtent)
        {
            if (UsesBakedGrid && bakedGrid.BlocksCell(center, halfExtent))
                return true;
            Vector2 extents = Vector2.one * halfExtent;
            Vector2 minimum = center - extents;
            Vector2 maximum = center + extents;
            CollectCandidates(minimum, maximum);
            for (int i = 0; i < queryCandidates.Count; i++)
            {
                Shape shape = shapes[queryCandidates[i]];
                if (!shape.OverlapsBounds(minimum, maximum))
                    continue;
                if (shape.IsCircle)
                {
                    // The square's closest point to the circle center; it equals the center itself
                    // when the center lies inside the square, so the distance is then 0.
                    Vector2 closest = new Vector2(
                        Mathf.Clamp(shape.Center.x, minimum.x, maximum.x),
                        Mathf.Clamp(shape.Center.y, minimum.y, maximum.y));
                    if (Vector2.SqrMagnitude(shape.Center - closest) <= shape.Radius * shape.Radius)
                        return true;
                    continue;
                }

                // Padding is applied by growing the rectangle on every side rather than offsetting
                // the polygon, so near polygon corners the padded area is square rather than
                // rounded.
                Vector2 expansion = Vector2.one * shape.Padding;
                if (PolygonIntersectsRectangle(
                        shape.Points,
                        minimum - expansion,
                        maximum + expansion))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Discards the blocking obstacle and distance that TryBlocksSegment reports.
        /// </summary>
        public bool BlocksSegment(Vector2 start, Vector2 end)
        {
            return TryBlocksSegment(start, end, out _, out _);
        }

        /// <summary>
        /// Returns how many barricade shapes overlap the square cell; it is cached with the same
        /// key scheme as BlocksCell, and the baked grid is not consulted.
        /// </summary>
        public int GetBarricadePenalty(Vector2 center, float halfExtent)
        {
            float normalizedHalfExtent = Mathf.Max(0f, halfExtent);
            var key = new Vector3Int(
                Mathf.RoundToInt(center.x * 1000f),
                Mathf.RoundToInt(center.y * 1000f),
                Mathf.RoundToInt(normalizedHalfExtent * 1000f));
            if (barricadePenaltyCache.TryGetValue(key, out int cached))
                return cached;

            int penalty = CalculateBarricadePenalty(center, normalizedHalfExtent);
            barricadePenaltyCache[key] = penalty;
            return penalty;
        }

        /// <summary>
        /// Uses the same overlap tests as CalculateBlocksCell, restricted to barricade indices, and
        /// counts every hit; a cell touched by two barricades yields 2.
        /// </summary>
        int CalculateBarricadePenalty(Vector2 center, float halfExtent)
        {
            Vector2 minimum = center - Vector2.one * halfExtent;
            Vector2 maximum = center + Vector2.one * halfExtent;
            CollectCandidates(minimum, maximum);
            int result = 0;
            for (int i = 0; i < queryCandidates.Count; i++)
            {
                int shapeIndex = queryCandidates[i];
                if (!barricadeShapeIndices.Contains(shapeIndex))
                    continue;
                Shape shape = shapes[shapeIndex];
                if (!shape.OverlapsBounds(minimum, maximum))
                    continue;
                if (shape.IsCircle)
                {
                    Vector2 closest = new Vector2(
                        Mathf.Clamp(shape.Center.x, minimum.x, maximum.x),
                        Mathf.Clamp(shape.Center.y, minimum.y, maximum.y));
                    if (Vector2.SqrMagnitude(shape.Center - closest) > shape.Radius * shape.Radius)
                        continue;
                }
                else
                {
                    var expansion = Vector2.one * shape.Padding;
                    if (!PolygonIntersectsRectangle(
                            shape.Points,
                            minimum - expansion,
                            maximum + expansion))
                        continue;
                }
                result++;
            }
            return result;
        }

        /// <summary>
        /// Memoizes CalculateBlocksCellIgnoringBarricades with the same rounded key as BlocksCell.
        /// </summary>
        public bool BlocksCellIgnoringBarricades(Vector2 center, float halfExtent)
        {
            float normalizedHalfExtent = Mathf.Max(0f, halfExtent);
            var key = new Vector3Int(
                Mathf.RoundToInt(center.x * 1000f),
                Mathf.RoundToInt(center.y * 1000f),
                Mathf.RoundToInt(normalizedHalfExtent * 1000f));
            if (cellBlockIgnoringBarricadesCache.TryGetValue(key, out bool cached))
                return cached;

            bool blocked = CalculateBlocksCellIgnoringBarricades(center, normalizedHalfExtent);
            cellBlockIgnoringBarricadesCache[key] = blocked;
            return blocked;
        }

        /// <summary>
        /// Runs two passes over one candidate set. The first decides whether any barricade touches
        /// the cell, and if one does, the baked grid's answer is not used for this cell. The second
        /// pass tests only non-barricade shapes with the normal cell tests.
        /// </summary>
        bool CalculateBlocksCellIgnoringBarricades(Vector2 center, float halfExtent)
        {
            Vector2 extents = Vector2.one * halfExtent;
            Vector2 minimum = center - extents;
            Vector2 maximum = center + extents;
            CollectCandidates(minimum, maximum);
            bool barricadeBlocks = false;
            for (int i = 0; i < queryCandidates.Count; i++)
            {
                int shapeIndex = queryCandidates[i];
                if (!barricadeShapeIndices.Contains(shapeIndex))
                    continue;
                Shape shape = shapes[shapeIndex];
                if (!shape.OverlapsBounds(minimum, maximum))
                    continue;
                if (shape.IsCircle)
                {
                    Vector2 closest = new Vector2(
                        Mathf.Clamp(shape.Center.x, minimum.x, maximum.x),
                        Mathf.Clamp(shape.Center.y, minimum.y, maximum.y));
                    if (Vector2.SqrMagnitude(shape.Center - closest) <= shape.Radius * shape.Radius)
                        barricadeBlocks = true;
                }
                else
                {
                    // A polygon barricade counts as soon as its padded bounds overlap the cell,
                    // without the exact polygon test.
                    barricadeBlocks = true;
                }
                if (barricadeBlocks)
                    break;
            }

            if (!barricadeBlocks && UsesBakedGrid && bakedGrid.BlocksCell(center, halfExtent))
                return true;

            for (int i = 0; i < queryCandidates.Count; i++)
            {
                int shapeIndex = queryCandidates[i];
                if (barricadeShapeIndices.Contains(shapeIndex))
                    continue;
                Shape shape = shapes[shapeIndex];
                if (!shape.OverlapsBounds(minimum, maximum))
                    continue;
                if (shape.IsCircle)
                {
                    Vector2 closest = new Vector2(
                        Mathf.Clamp(shape.Center.x, minimum.x, maximum.x),
                        Mathf.Clamp(shape.Center.y, minimum.y, maximum.y));
                    if (Vector2.SqrMagnitude(shape.Center - closest) <= shape.Radius * shape.Radius)
                        return true;
                    continue;
                }

                Vector2 expansion = Vector2.one * shape.Padding;
                if (PolygonIntersectsRectangle(
                        shape.Points,
                        minimum - expansion,
                        maximum + expansion))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Any non-barricade shape crossing the segment blocks at once. A barricade crossing it
        /// only stops the baked grid from being consulted, so a baked block along a barricaded
        /// segment is not reported.
        /// </summary>
        public bool BlocksSegmentIgnoringBarricades(Vector2 start, Vector2 end)
        {
            CollectCandidates(Vector2.Min(start, end), Vector2.Max(start, end));
            bool barricadeBlocks = false;
            for (int i = 0; i < queryCandidates.Count; i++)
            {
                int shapeIndex = queryCandidates[i];
                Shape shape = shapes[shapeIndex];
                if (barricadeShapeIndices.Contains(shapeIndex))
                {
                    if (!barricadeBlocks && TryShapeBlocksSegment(shape, start, end, out _))
                        barricadeBlocks = true;
                    continue;
                }
                if (TryShapeBlocksSegment(shape, start, end, out _))
                    return true;
            }

            if (!barricadeBlocks && UsesBakedGrid &&
                bakedGrid.BlocksSegment(start, end, out _))
                return true;

            return false;
        }

        /// <summary>
        /// Walks the path's segments in order, and on each segment picks the barricade shape with
        /// the smallest fraction along that segment. If that shape has no source obstacle or no
        /// CharacterHealth, the search moves to the next segment rather than to the next-nearest
        /// barricade. It returns false at once when there are no barricades or the path has fewer
        /// than 2 points.
        /// </summary>
        public bool TryGetFirstBarricadeOnPath(
            IReadOnlyList<Vector2> path,
            out CharacterHealth barricadeHealth)
        {
            barricadeHealth = null;
            if (barricadeShapeIndices.Count == 0 || path == null || path.Count < 2)
                return false;

            for (int segmentIndex = 0; segmentIndex < path.Count - 1; segmentIndex++)
            {
                Vector2 start = path[segmentIndex];
                Vector2 end = path[segmentIndex + 1];
                CollectCandidates(Vector2.Min(start, end), Vector2.Max(start, end));
                // Fractions run from 0 at start to 1 at end, as reported by TryShapeBlocksSegment.
                float closestDistance = float.PositiveInfinity;
                int closestBarricadeIndex = -1;
                for (int i = 0; i < queryCandidates.Count; i++)
                {
                    int shapeIndex = queryCandidates[i];
                    if (!barricadeShapeIndices.Contains(shapeIndex))
                        continue;
                    if (TryShapeBlocksSegment(
                            shapes[shapeIndex],
                            start,
                            end,
                            out float distance) &&
                        distance < closestDistance)
                    {
                        closestDistance = distance;
                        closestBarricadeIndex = shapeIndex;
                    }
                }

                if (closestBarricadeIndex < 0)
                    continue;
                CharacterObstacle obstacle = shapes[closestBarricadeIndex].Source;
                if (obstacle == null)
                    continue;
                barricadeHealth = obstacle.GetComponent<CharacterHealth>();
                if (barricadeHealth != null)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Finds the nearest blocker along the segment. A distance from the baked grid seeds the
        /// minimum, and shapes replace it only when strictly nearer, so blockingObstacle stays null
        /// when the baked grid or a shape with no source is the nearest blocker.
        /// </summary>
        public bool TryBlocksSegment(
            Vector2 start,
            Vector2 end,
            out CharacterObstacle blockingObstacle,
            out float distanceAlong)
        {
            blockingObstacle = null;
            distanceAlong = float.PositiveInfinity;
            bool blocked = false;

            if (UsesBakedGrid &&
                bakedGrid.BlocksSegment(start, end, out float bakedDistanceAlong))
            {
                distanceAlong = bakedDistanceAlong;
                blocked = true;
            }

            CollectCandidates(Vector2.Min(start, end), Vector2.Max(start, end));
            for (int i = 0; i < queryCandidates.Count; i++)
            {
                Shape shape = shapes[queryCandidates[i]];
                if (!TryShapeBlocksSegment(shape, start, end, out float candidateDistanceAlong))
                    continue;
                if (candidateDistanceAlong >= distanceAlong)
                    continue;
                blockingObstacle = shape.Source;
                distanceAlong = candidateDistanceAlong;
                blocked = true;
            }
            return blocked;
        }

        /// <summary>
        /// Unions the baked grid's extent with every shape's padded bounds. Baked cell centers sit
        /// at index × cell size, so half a cell is added; for example, cells 0 to 9 of size 1 give
        /// -0.5 to 9.5. Both corners are zero and the result is false when there is nothing.
        /// </summary>
        public bool TryGetBounds(out Vector2 minimum, out Vector2 maximum)
        {
            minimum = new Vector2(float.PositiveInfinity, float.PositiveInfinity);
            maximum = new Vector2(float.NegativeInfinity, float.NegativeInfinity);
            bool found = false;
            if (UsesBakedGrid)
            {
                float halfCell = bakedGrid.CellSize * 0.5f;
                minimum = new Vector2(
                    bakedGrid.MinimumCellX * bakedGrid.CellSize - halfCell,
                    bakedGrid.MinimumCellY * bakedGrid.CellSize - halfCell);
                maximum = new Vector2(
                    bakedGrid.MaximumCellX * bakedGrid.CellSize + halfCell,
                    bakedGrid.MaximumCellY * bakedGrid.CellSize + halfCell);
                found = true;
            }
            for (int i = 0; i < shapes.Count; i++)
            {
                Shape shape = shapes[i];
                minimum = found ? Vector2.Min(minimum, shape.Minimum) : shape.Minimum;
                maximum = found ? Vector2.Max(maximum, shape.Maximum) : shape.Maximum;
                found = true;
            }
            if (!found)
            {
                minimum = Vector2.zero;
                maximum = Vector2.zero;
            }
            return found;
        }

        /// <summary>
        /// The radius is raised to at least 0.01. The index is taken before AddShape, which appends
        /// at exactly that position for a non-null shape, so the barricade index matches the stored
        /// shape.
        /// </summary>
        internal void AddCircle(
            CharacterObstacle source,
            Vector2 center,
            float radius,
            bool isBarricade = false)
        {
            int index = shapes.Count;
            AddShape(Shape.Circle(source, center, Mathf.Max(0.01f, radius)));
            if (isBarricade)
                barricadeShapeIndices.Add(index);
        }

        /// <summary>
        /// Polygons with fewer than 3 points are dropped silently; padding is clamped to at least
        /// 0, and the array is stored as given rather than copied.
        /// </summary>
        internal void AddPolygon(
            CharacterObstacle source,
            Vector2[] points,
            float padding,
            bool isBarricade = false)
        {
            if (points == null || points.Length < 3)
                return;
            int index = shapes.Count;
            AddShape(Shape.Polygon(source, points, Mathf.Max(0f, padding)));
            if (isBarricade)
                barricadeShapeIndices.Add(index);
        }

        /// <summary>
        /// Appends the shape, then registers its index in every bucket its bounds touch; for
        /// example, bounds (0, 0) to (5, 3) cover buckets x 0 to 2 and y 0 to 1, which is 6
        /// entries.
        /// </summary>
        void AddShape(Shape shape)
        {
            if (shape == null)
                return;

            int index = shapes.Count;
            shapes.Add(shape);
            Vector2Int minimumBucket = ToBucket(shape.Minimum);
            Vector2Int maximumBucket = ToBucket(shape.Maximum);
            // Long arithmetic keeps huge bounds from overflowing. A count of 0 or less, or a
            // coverage above the limit, sends the shape to the broad list instead.
            long xCount = (long)maximumBucket.x - minimumBucket.x + 1L;
            long yCount = (long)maximumBucket.y - minimumBucket.y + 1L;
            if (xCount <= 0 || yCount <= 0 || xCount * yCount > MaximumShapeBucketCoverage)
            {
                broadShapeIndices.Add(index);
                return;
            }

            for (int bx = minimumBucket.x; bx <= maximumBucket.x; bx++)
            {
                for (int by = minimumBucket.y; by <= maximumBucket.y; by++)
                {
                    var key = new Vector2Int(bx, by);
                    if (!shapeBuckets.TryGetValue(key, out List<int> indices))
                    {
                        indices = new List<int>(4);
                        shapeBuckets.Add(key, indices);
                    }
                    indices.Add(index);
                }
            }
        }

        /// <summary>
        /// Resets the candidate list and advances the stamp, then adds the broad shapes and every
        /// shape in the buckets overlapping the box, each at most once. Candidates only share a
        /// bucket with the box, so callers still run exact tests, and an oversized box simply takes
        /// all shapes.
        /// </summary>
        void CollectCandidates(Vector2 minimum, Vector2 maximum)
        {
            queryCandidates.Clear();
            EnsureQueryMarks();
            BeginQueryStamp();
            Vector2Int minimumBucket = ToBucket(minimum);
            Vector2Int maximumBucket = ToBucket(maximum);
            long xCount = (long)maximumBucket.x - minimumBucket.x + 1L;
            long yCount = (long)maximumBucket.y - minimumBucket.y + 1L;
            if (xCount <= 0 || yCount <= 0 || xCount * yCount > MaximumQueryBucketCoverage)
            {
                for (int i = 0; i < shapes.Count; i++)
                    AddQueryCandidate(i);
                return;
            }

            // Shapes too large for the buckets are kept in a separate list and
            // are always considered.
            for (int i = 0; i < broadShapeIndices.Count; i++)
                AddQueryCandidate(broadShapeIndices[i]);
            for (int bx = minimumBucket.x; bx <= maximumBucket.x; bx++)
            {
                for (int by = minimumBucket.y; by <= maximumBucket.y; by++)
                {
                    if (!shapeBuckets.TryGetValue(new Vector2Int(bx, by), out List<int> indices))
                        continue;
                    for (int i = 0; i < indices.Count; i++)
                        AddQueryCandidate(indices[i]);
                }
            }
        }

        /// <summary>
        /// Grows the mark array to the current shape count, copying existing stamps; it never
        /// shrinks, so shapes added since the last query get slots marked 0.
        /// </summary>
        void EnsureQueryMarks()
        {
            if (queryCandidateMarks.Length >= shapes.Count)
                return;
            var grown = new int[shapes.Count];
            for (int i = 0; i < queryCandidateMarks.Length; i++)
                grown[i] = queryCandidateMarks[i];
            queryCandidateMarks = grown;
        }

        /// <summary>
        /// Normally just increments the stamp. At int.MaxValue it zeroes every mark and restarts at
        /// 1, so no stale mark can equal the new stamp.
        /// </summary>
        void BeginQueryStamp()
        {
            if (queryStamp < int.MaxValue)
            {
                queryStamp++;
                return;
            }
            for (int i = 0; i < queryCandidateMarks.Length; i++)
                queryCandidateMarks[i] = 0;
            queryStamp = 1;
        }

        void AddQueryCandidate(int shapeIndex)
        {
            // The unsigned cast rejects negative and out-of-range indices in one comparison.
            if ((uint)shapeIndex >= shapes.Count || queryCandidateMarks[shapeIndex] == queryStamp)
                return;
            queryCandidateMarks[shapeIndex] = queryStamp;
            queryCandidates.Add(shapeIndex);
        }

        /// <summary>
        /// Flooring rounds negative coordinates downward, so -0.5 maps to bucket -1 rather than 0.
        /// </summary>
        static Vector2Int ToBucket(Vector2 point)
        {
            return new Vector2Int(
                Mathf.FloorToInt(point.x / SpatialBucketSize),
                Mathf.FloorToInt(point.y / SpatialBucketSize));
        }

        /// <summary>
        /// Reports a hit only when the crossing lies strictly between fractions 0.01 and 0.99 of
        /// the segment, and never when the segment starts inside the shape. Circles use the
        /// segment's closest point to the center. Polygons use the earliest edge crossing, or a
        /// near miss within the padding.
        /// </summary>
        static bool TryShapeBlocksSegment(
            Shape shape,
            Vector2 start,
            Vector2 end,
            out float distanceAlong)
        {
            distanceAlong = float.PositiveInfinity;
            if (!shape.IntersectsBounds(start, end))
                return false;
            Vector2 direction = end - start;
            float lengthSquared = direction.sqrMagnitude;
            // A zero-length segment never counts as blocked.
            if (lengthSquared <= Epsilon)
                return false;

            if (shape.IsCircle)
            {
                // A segment starting inside the circle is not blocked, so an agent that starts
                // overlapping can still move out.
                if (Vector2.SqrMagnitude(start - shape.Center) <= shape.Radius * shape.Radius + Epsilon)
                    return false;
                // For example, start (0, 0), end (10, 0), center (5, 0.5) and radius 1 give
                // projected 0.5 at distance 0.5, which is a hit at 0.5.
                float projected = Mathf.Clamp01(
                    Vector2.Dot(shape.Center - start, direction) / lengthSquared);
                Vector2 closest = start + direction * projected;
                if (Vector2.SqrMagnitude(shape.Center - closest) > shape.Radius * shape.Radius)
                    return false;
                // Contacts at the very start or end of the segment are ignored.
                if (projected <= 0.010f || projected >= 0.990f)
                    return false;
                distanceAlong = projected;
                return true;
            }

            float closestEdge = float.PositiveInfinity;
            // Only the polygon itself is checked here, so a start that lies within the padding but
            // outside the polygon still goes on to the edge tests.
            if (PointInPolygon(start, shape.Points))
                return false;
            for (int i = 0; i < shape.Points.Length; i++)
            {
                Vector2 edgeStart = shape.Points[i];
                Vector2 edgeEnd = shape.Points[(i + 1) % shape.Points.Length];
                if (TrySegmentIntersection(start, end, edgeStart, edgeEnd, out float t))
                {
                    closestEdge = Mathf.Min(closestEdge, t);
                    continue;
                }

                // The out value is the route parameter of the nearest point pair, not a distance.
                // When the nearest point is a route endpoint it is exactly 0 or 1, and the band
                // check below then rejects it.
                if (SegmentDistance(start, end, edgeStart, edgeEnd, out float distance) <=
                    shape.Padding + Epsilon)
                {
                    closestEdge = Mathf.Min(closestEdge, distance);
                }
            }

            // Infinity means no edge was crossed or passed within the padding.
            if (float.IsInfinity(closestEdge) || closestEdge <= 0.010f || closestEdge >= 0.990f)
                return false;
            distanceAlong = closestEdge;
            return true;
        }

        /// <summary>
        /// Even-odd ray cast toward +x: each edge straddling the point's y and lying to its right
        /// flips the result, so winding order does not matter. Horizontal edges fail the straddle
        /// test before any division happens.
        /// </summary>
        static bool PointInPolygon(Vector2 point, Vector2[] polygon)
        {
            bool inside = false;
            for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++)
            {
                Vector2 a = polygon[i];
                Vector2 b = polygon[j];
                bool crosses = (a.y > point.y) != (b.y > point.y) &&
                    point.x < (b.x - a.x) * (point.y - a.y) / (b.y - a.y + Epsilon) + a.x;
                if (crosses)
                    inside = !inside;
            }
            return inside;
        }

        /// <summary>
        /// Intersects when a polygon vertex lies in the rectangle, when a rectangle corner lies
        /// inside the polygon (rectangle enclosed), or when any edge passes through the rectangle.
        /// </summary>
        static bool PolygonIntersectsRectangle(Vector2[] polygon, Vector2 minimum, Vector2 maximum)
        {
            if (polygon == null || polygon.Length < 3)
                return false;
            for (int i = 0; i < polygon.Length; i++)
            {
                Vector2 vertex = polygon[i];
                if (vertex.x < minimum.x || vertex.x > maximum.x ||
                    vertex.y < minimum.y || vertex.y > maximum.y)
                    continue;
                return true;
            }

            var corners = new[]
            {
                new Vector2(minimum.x, minimum.y),
                new Vector2(maximum.x, minimum.y),
                new Vector2(maximum.x, maximum.y),
                new Vector2(minimum.x, maximum.y)
            };
            if (PointInPolygon(corners[0], polygon) ||
                PointInPolygon(corners[1], polygon) ||
                PointInPolygon(corners[2], polygon) ||
                PointInPolygon(corners[3], polygon))
                return true;

            for (int point = 0; point < polygon.Length; point++)
            {
                Vector2 edgeStart = polygon[point];
                Vector2 edgeEnd = polygon[(point + 1) % polygon.Length];
                if (SegmentIntersectsRectangle(edgeStart, edgeEnd, minimum, maximum))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Liang–Barsky clipping: the parameter range [0, 1] is narrowed against the four rectangle
        /// sides, and the segment touches the rectangle when the range stays non-empty.
        /// </summary>
        static bool SegmentIntersectsRectangle(
            Vector2 start,
            Vector2 end,
            Vector2 minimum,
            Vector2 maximum)
        {
            Vector2 delta = end - start;
            float enter = 0f;
            float exit = 1f;
            return
                ClipSegment(-delta.x, start.x - minimum.x, ref enter, ref exit) &&
                ClipSegment(delta.x, maximum.x - start.x, ref enter, ref exit) &&
                ClipSegment(-delta.y, start.y - minimum.y, ref enter, ref exit) &&
                ClipSegment(delta.y, maximum.y - start.y, ref enter, ref exit);
        }

        /// <summary>
        /// A near-zero direction means the segment runs parallel to this side, so it survives only
        /// if it starts on the inner side. For example, start x = 2, delta x = 4 and max x = 3 give
        /// 1 / 4, which trims the exit to 0.25.
        /// </summary>
        static bool ClipSegment(float direction, float distance, ref float minimumT, ref float maximumT)
        {
            if (Mathf.Abs(direction) <= Epsilon)
                return distance >= 0f;
            float intersection = distance / direction;
            if (direction < 0f)
            {
                if (intersection > maximumT)
                    return false;
                if (intersection > minimumT)
                    minimumT = intersection;
            }
            else
            {
                if (intersection < minimumT)
                    return false;
                if (intersection < maximumT)
                    maximumT = intersection;
            }
            return true;
        }

        /// <summary>
        /// Solves both segment parameters with 2D cross products and returns false, with aT = 0,
        /// for parallel or collinear segments. For example, a from (0, 0) to (10, 0) and b from (4,
        /// -1) to (4, 1) give denominator 20, aT 0.4 and bT 0.5.
        /// </summary>
        static bool TrySegmentIntersection(
            Vector2 aStart,
            Vector2 aEnd,
            Vector2 bStart,
            Vector2 bEnd,
            out float aT)
        {
            Vector2 ad = aEnd - aStart;
            Vector2 bd = bEnd - bStart;
            float denominator = ad.x * bd.y - ad.y * bd.x;
            if (Mathf.Abs(denominator) <= Epsilon)
            {
                aT = 0f;
                return false;
            }

            Vector2 start = bStart - aStart;
            aT = (start.x * bd.y - start.y * bd.x) / denominator;
            float bT = (start.x * ad.y - start.y * ad.x) / denominator;
            return aT >= 0f && aT <= 1f && bT >= 0f && bT <= 1f;
        }

        /// <summary>
        /// A degenerate segment falls back to the distance from its start point.
        /// </summary>
        static float PointSegmentDistance(Vector2 point, Vector2 segmentStart, Vector2 segmentEnd)
        {
            Vector2 direction = segmentEnd - segmentStart;
            float lengthSquared = direction.sqrMagnitude;
            if (lengthSquared <= Epsilon)
                return Vector2.Distance(point, segmentStart);
            float t = Mathf.Clamp01(Vector2.Dot(point - segmentStart, direction) / lengthSquared);
            return Vector2.Distance(point, segmentStart + direction * t);
        }

        /// <summary>
        /// Takes the minimum of the four endpoint-to-segment distances, which is exact for
        /// non-crossing segments; crossings are found by TrySegmentIntersection first. aT is the
        /// route parameter: a projection for the edge endpoints, and 0 or 1 for the route's own
        /// endpoints.
        /// </summary>
        static float SegmentDistance(
            Vector2 aStart,
            Vector2 aEnd,
            Vector2 bStart,
            Vector2 bEnd,
            out float aT)
        {
            float best = float.PositiveInfinity;
            aT = 0f;
            ConsiderPointToSegment(bStart, aStart, aEnd, ref best, ref aT);
            ConsiderPointToSegment(bEnd, aStart, aEnd, ref best, ref aT);
            // Receives the edge-side parameter, which callers do not use.
            float ignoredT = 0f;
            ConsiderPointToSegment(aStart, bStart, bEnd, ref best, ref ignoredT, 0f, ref aT);
            ConsiderPointToSegment(aEnd, bStart, bEnd, ref best, ref ignoredT, 1f, ref aT);
            return best;
        }

        /// <summary>
        /// Replaces the best distance and its parameter along the segment only when strictly
        /// closer, so ties keep the earlier candidate.
        /// </summary>
        static void ConsiderPointToSegment(
            Vector2 point,
            Vector2 segmentStart,
            Vector2 segmentEnd,
            ref float bestDistance,
            ref float segmentT)
        {
            Vector2 direction = segmentEnd - segmentStart;
            float lengthSquared = direction.sqrMagnitude;
            float t = lengthSquared <= Epsilon ? 0f :
                Mathf.Clamp01(Vector2.Dot(point - segmentStart, direction) / lengthSquared);
            float distance = Vector2.Distance(point, segmentStart + direction * t);
            if (distance >= bestDistance)
                return;
            bestDistance = distance;
            segmentT = t;
        }

        /// <summary>
        /// Like the other overload, but it records the point's fixed route parameter (0 or 1) in
        /// bestRouteT, so SegmentDistance's aT always refers to the route.
        /// </summary>
        static void ConsiderPointToSegment(
            Vector2 point,
            Vector2 segmentStart,
            Vector2 segmentEnd,
            ref float bestDistance,
            ref float ignoredSegmentT,
            float routeT,
            ref float bestRouteT)
        {
            Vector2 direction = segmentEnd - segmentStart;
            float lengthSquared = direction.sqrMagnitude;
            float edgeT = lengthSquared <= Epsilon ? 0f :
                Mathf.Clamp01(Vector2.Dot(point - segmentStart, direction) / lengthSquared);
            float distance = Vector2.Distance(point, segmentStart + direction * edgeT);
            if (distance >= bestDistance)
                return;
            bestDistance = distance;
            ignoredSegmentT = edgeT;
            bestRouteT = routeT;
        }

        /// <summary>
        /// Immutable after creation through Circle or Polygon; Minimum and Maximum already include
        /// the polygon padding, so the bounds tests and bucketing cover the padded area.
        /// </summary>
        sealed class Shape
        {
            Shape()
            {
            }

            public CharacterObstacle Source { get; private set; }
            public bool IsCircle { get; private set; }
            public Vector2 Center { get; private set; }
            public float Radius { get; private set; }
            public Vector2[] Points { get; private set; }
            public float Padding { get; private set; }
            public Vector2 Minimum { get; private set; }
            public Vector2 Maximum { get; private set; }

            /// <summary>
            /// The bounds are inclusive, so points on the box edge count as inside.
            /// </summary>
            public bool ContainsBounds(Vector2 point)
            {
                return point.x >= Minimum.x && point.x <= Maximum.x &&
                    point.y >= Minimum.y && point.y <= Maximum.y;
            }

            /// <summary>
            /// Compares the segment's bounding box with the shape's bounds, which is a cheap
            /// rejection before the exact tests.
            /// </summary>
            public bool IntersectsBounds(Vector2 start, Vector2 end)
            {
                Vector2 minimum = Vector2.Min(start, end);
                Vector2 maximum = Vector2.Max(start, end);
                return maximum.x >= Minimum.x && minimum.x <= Maximum.x &&
                    maximum.y >= Minimum.y && minimum.y <= Maximum.y;
            }

            public bool OverlapsBounds(Vector2 minimum, Vector2 maximum)
            {
                return maximum.x >= Minimum.x && minimum.x <= Maximum.x &&
                    maximum.y >= Minimum.y && minimum.y <= Maximum.y;
            }

            /// <summary>
            /// Circles have zero padding and null Points, so every caller checks IsCircle before
            /// touching Points.
            /// </summary>
            public static Shape Circle(CharacterObstacle source, Vector2 center, float radius)
            {
                return new Shape
                {
                    Source = source,
                    IsCircle = true,
                    Center = center,
                    Radius = radius,
                    Points = null,
                    Padding = 0f,
                    Minimum = center - Vector2.one * radius,
                    Maximum = center + Vector2.one * radius
                };
            }

            /// <summary>
            /// The bounds are the point extremes grown by the padding; for example, (0, 0), (2, 0)
            /// and (0, 2) with padding 0.5 give (-0.5, -0.5) to (2.5, 2.5).
            /// </summary>
            public static Shape Polygon(CharacterObstacle source, Vector2[] points, float padding)
            {
                Vector2 minimum = new Vector2(float.PositiveInfinity, float.PositiveInfinity);
                Vector2 maximum = new Vector2(float.NegativeInfinity, float.NegativeInfinity);
                for (int i = 0; i < points.Length; i++)
                {
                    minimum = Vector2.Min(minimum, points[i]);
                    maximum = Vector2.Max(maximum, points[i]);
                }
                Vector2 expansion = Vector2.one * padding;
                return new Shape
                {
                    Source = source,
                    IsCircle = false,
                    Center = Vector2.zero,
                    Radius = 0f,
                    Points = points,
                    Padding = padding,
                    Minimum = minimum - expansion,
                    Maximum = maximum + expansion
                };
            }
        }
    }
}
