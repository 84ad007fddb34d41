/*
 * Gathers ProjectedPlanarShape contours from this object or its children, caches the
 * runtime-active paths that have at least three points, and answers planar geometry queries
 * against them: segment blocking, point containment with padding, detour points, center and
 * radius. Shapes are either collected from children automatically or set through Configure, which
 * turns collection off; RefreshCache rebuilds the path list from scratch and almost every query
 * calls it first, so results follow the shapes' current active state. Enabled instances sit in a
 * static registry and call CharacterObstacle.NotifyNavigationWorldChanged when they register or
 * unregister, when LateUpdate sees the transform change, and after edits or bakes. Queries project
 * paths onto the plane passed in, while bounds pushed to PlanarCollisionBody use projectionPlane
 * in this transform's local space.
 */
using System.Collections.Generic;
using Fenberio.Core;
using UnityEngine;

namespace Fenberio.Exploration
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/World/Projected Planar Collider")]
    public sealed class ProjectedPlanarCollider : MonoBehaviour
    {
        /// <summary>
        /// Registry of enabled instances, filled by OnEnable, emptied by OnDisable and cleared at
        /// subsystem registration; AllActive exposes this same list rather than a copy.
        /// </summary>
        private static readonly List<ProjectedPlanarCollider> ActiveColliders =
            new List<ProjectedPlanarCollider>();

        public static IReadOnlyList<ProjectedPlanarCollider> AllActive => ActiveColliders;

        [Header("轮廓来源")]
        [SerializeField]
        [Tooltip("根节点用于同步平面碰撞包围盒的移动平面。" +
                 "2.5D 障碍物使用 XZ。")]
        private ExplorationMovementPlane projectionPlane = ExplorationMovementPlane.WorldXZ;

        [SerializeField]
        [Tooltip("自动收集子物体上的 ProjectedPlanarShape。" +
                 "建议开启，让每套 Visual 持有自己的轮廓。")]
        private bool autoCollectShapes = true;

        [SerializeField]
        [Tooltip("可参与寻路的 Visual 轮廓。运行时只读取当前激活 Visual 上的轮廓。")]
        private List<ProjectedPlanarShape> shapes = new List<ProjectedPlanarShape>();

        [SerializeField]
        [Tooltip("轮廓修改或 Visual 切换后，将当前轮廓包围盒同步给 PlanarCollisionBody。")]
        private bool syncCollisionBodyBounds = true;

        [Header("寻路")]
        [SerializeField]
        [Tooltip("即使物体没有 CharacterObstacle，也将当前投影轮廓作为 A* 障碍。")]
        private bool blocksNavigation = true;

        [SerializeField]
        [Tooltip("仅用于独立投影轮廓的额外寻路安全距离。")]
        [Min(0f)]
        private float navigationPadding;

        [Header("调试")]
        [SerializeField] private FeatureDebugSettings debug = new FeatureDebugSettings();

        /// <summary>
        /// Last localToWorld matrix seen, compared each LateUpdate to detect movement;
        /// hasTrackedTransform is false until the first tracking and again after OnDisable.
        /// </summary>
        private Matrix4x4 trackedLocalToWorld;
        private bool hasTrackedTransform;
        /// <summary>
        /// Reference count driven by SetRuntimeBakedSource; while it is above zero LateUpdate does
        /// not check for transform changes.
        /// </summary>
        private int runtimeBakedSourceReferences;
        /// <summary>
        /// Rebuilt by RefreshCache; each entry pairs a shape with one of its active paths of three
        /// or more points.
        /// </summary>
        private readonly List<CachedPath> cachedPaths = new List<CachedPath>();

        public ExplorationMovementPlane ProjectionPlane => projectionPlane;
        public IReadOnlyList<ProjectedPlanarShape> Shapes => shapes;
        public bool BlocksNavigation => blocksNavigation;
        public float NavigationPadding => Mathf.Max(0f, navigationPadding);

        public int ActivePathCount
        {
            get
            {
                // Every read rebuilds the path cache, so this walks all shapes on each call.
                RefreshCache();
                return cachedPaths.Count;
            }
        }

        public bool HasValidShape
        {
            get
            {
                // Unlike the path cache, this checks every collected shape whether or not it is
                // runtime-active.
                ResolveReferences();
                for (int index = 0; index < shapes.Count; index++)
                {
                    if (shapes[index] != null && shapes[index].HasValidShape)
                        return true;
                }
                return false;
            }
        }

        private void Awake()
        {
            ResolveReferences();
            RefreshCache();
        }

        private void OnEnable()
        {
            ResolveReferences();
            RefreshCache();
            TrackTransform();
            // The guard keeps the registry free of duplicates, and the world is notified only when
            // this instance is actually added.
            if (!ActiveColliders.Contains(this))
            {
                ActiveColliders.Add(this);
                CharacterObstacle.NotifyNavigationWorldChanged();
            }
        }

        private void OnDisable()
        {
            // OnEnable tracks the current matrix again, so a move made while disabled is not
            // reported later by LateUpdate; the registration notification already covers it.
            hasTrackedTransform = false;
            if (ActiveColliders.Remove(this))
                CharacterObstacle.NotifyNavigationWorldChanged();
        }

        private void LateUpdate()
        {
            if (runtimeBakedSourceReferences > 0)
                return;

            Matrix4x4 current = transform.localToWorldMatrix;
            // Exact matrix equality, so any change at all, however small, notifies the world on
            // each frame the transform differs.
            if (hasTrackedTransform && current == trackedLocalToWorld)
                return;
            trackedLocalToWorld = current;
            hasTrackedTransform = true;
            CharacterObstacle.NotifyNavigationWorldChanged();
        }

        private void OnValidate()
        {
            navigationPadding = Mathf.Max(0f, navigationPadding);
            ResolveReferences();
            RefreshCache();
            CharacterObstacle.NotifyNavigationWorldChanged();
        }

        public void Configure(
            ProjectedPlanarShape shape,
            ExplorationMovementPlane plane = ExplorationMovementPlane.WorldXZ)
        {
            projectionPlane = plane;
            // With collection off, ResolveReferences keeps this list only while it is non-empty;
            // passing a null shape leaves it empty, so the next resolve falls back to collecting
            // child shapes.
            autoCollectShapes = false;
            shapes.Clear();
            if (shape != null)
                shapes.Add(shape);
            RefreshCache();
            CharacterObstacle.NotifyNavigationWorldChanged();
        }

        public void Configure(
            IReadOnlyList<ProjectedPlanarShape> contourShapes,
            ExplorationMovementPlane plane = ExplorationMovementPlane.WorldXZ)
        {
            projectionPlane = plane;
            autoCollectShapes = false;
            shapes.Clear();
            if (contourShapes != null)
            {
                for (int index = 0; index < contourShapes.Count; index++)
                {
                    var shape = contourShapes[index];
                    // Nulls and repeated shapes are skipped, so each shape contributes its paths
                    // once.
                    if (shape != null && !shapes.Contains(shape))
                        shapes.Add(shape);
                }
            }

            RefreshCache();
            CharacterObstacle.NotifyNavigationWorldChanged();
        }

        [ContextMenu("烘焙所有 Visual 轮廓")]
        public bool BakeFromCollider3D()
        {
            ResolveReferences();
            bool changed = false;
            for (int index = 0; index < shapes.Count; index++)
            {
                var shape = shapes[index];
                if (shape == null)
                    continue;
                // The compound |= always evaluates the call, so every shape is baked even after an
                // earlier one reported a change.
                changed |= shape.BakeFromCollider3D();
            }

            // When no shape changed, the cache, collision bounds and navigation world are left
            // untouched.
            if (!changed)
                return false;

            RefreshCache();
            SyncPlanarCollisionBodyBounds();
            CharacterObstacle.NotifyNavigationWorldChanged();
            return true;
        }

        [ContextMenu("按 Ground 相交烘焙所有 Visual 轮廓")]
        public bool BakeFromGroundIntersection()
        {
            ResolveReferences();
            bool changed = false;
            for (int index = 0; index < shapes.Count; index++)
            {
                var shape = shapes[index];
                if (shape == null)
                    continue;
                changed |= shape.BakeFromGroundIntersection();
            }

            if (!changed)
                return false;

            RefreshCache();
            SyncPlanarCollisionBodyBounds();
            CharacterObstacle.NotifyNavigationWorldChanged();
            return true;
        }

        public void NotifyNavigationChanged()
        {
            // Entry point for callers that changed shape data themselves: rebuilds the cache,
            // resyncs collision bounds and notifies the navigation world, in that order.
            RefreshCache();
            SyncPlanarCollisionBodyBounds();
            CharacterObstacle.NotifyNavigationWorldChanged();
        }

        public void RefreshCache()
        {
            ResolveReferences();
            cachedPaths.Clear();
            for (int shapeIndex = 0; shapeIndex < shapes.Count; shapeIndex++)
            {
                var shape = shapes[shapeIndex];
                // Inactive shapes and inactive paths are skipped, and paths under three points are
                // dropped because they cannot form a polygon.
                if (shape == null || !shape.IsRuntimeActive)
                    continue;

                for (int pathIndex = 0; pathIndex < shape.PathCount; pathIndex++)
                {
                    if (!shape.IsPathRuntimeActive(pathIndex))
                        continue;

                    var points = shape.GetPathPoints(pathIndex);
                    if (points.Count >= 3)
                        cachedPaths.Add(new CachedPath(shape, points));
                }
            }
        }

        internal void SetRuntimeBakedSource(bool active)
        {
            if (active)
            {
                runtimeBakedSourceReferences++;
                return;
            }

            // The decrement is clamped at zero; when the count reaches zero the current matrix is
            // tracked so movement during the baked phase is not reported on the next LateUpdate.
            runtimeBakedSourceReferences = Mathf.Max(0, runtimeBakedSourceReferences - 1);
            if (runtimeBakedSourceReferences == 0)
                TrackTransform();
        }

        public void SyncPlanarCollisionBodyBounds()
        {
            // Nothing is pushed when syncing is off or the local bounds are degenerate on either
            // axis; a missing PlanarCollisionBody is also ignored.
            if (!syncCollisionBodyBounds ||
                !TryGetLocalBounds(out Vector2 center, out Vector2 size))
            {
                return;
            }

            var body = GetComponent<PlanarCollisionBody>();
            body?.SetBoxGeometry(center, size);
        }

        /// <summary>
        /// Reports the smallest fraction from 0 to 1 along start to end at which the route meets
        /// any cached polygon, by edge crossing or by passing within padding of an edge.
        /// </summary>
        public bool TryBlocksSegment(
            Vector2 start,
            Vector2 end,
            ExplorationMovementPlane plane,
            float padding,
            out float distanceAlong)
        {
            distanceAlong = float.PositiveInfinity;
            RefreshCache();
            if (cachedPaths.Count == 0)
                return false;

            float best = float.PositiveInfinity;
            float safePadding = Mathf.Max(0f, padding);

            for (int pathIndex = 0; pathIndex < cachedPaths.Count; pathIndex++)
            {
                Vector2[] polygon = BuildPlanarWorldPath(cachedPaths[pathIndex], plane);
                // A start inside a polygon records 0.011, just above the 0.01 cutoff below, so the
                // route counts as blocked near its start unless an edge hit gives a smaller value.
                if (PointInPolygon(start, polygon))
                    best = Mathf.Min(best, 0.011f);

                for (int edge = 0; edge < polygon.Length; edge++)
                {
                    Vector2 edgeStart = polygon[edge];
                    Vector2 edgeEnd = polygon[(edge + 1) % polygon.Length];

                    // A proper crossing wins over the padding test for that edge; parallel edges
                    // fall through to the distance check.
                    if (TrySegmentIntersection(start, end, edgeStart, edgeEnd, out float intersectionT))
                    {
                        best = Mathf.Min(best, intersectionT);
                        continue;
                    }

                    float distance = SegmentDistance(
                        start,
                        end,
                        edgeStart,
                        edgeEnd,
                        out float segmentT);

                    // For near misses the recorded fraction comes from SegmentDistance, so it is
                    // either a projection on the route or exactly 0 or 1.
                    if (distance <= safePadding + Epsilon)
                        best = Mathf.Min(best, segmentT);
                }
            }

            // Hits in the first or last 1% of the route are ignored, so a route that only touches
            // an edge at its endpoint is not blocked; a crossing at t = 0.5 returns true with
            // distanceAlong 0.5.
            if (float.IsInfinity(best) || best <= 0.01f || best >= 0.99f)
                return false;

            distanceAlong = best;
            return true;
        }

        /// <summary>
        /// True when the point lies inside any cached polygon or, when padding is above Epsilon,
        /// within padding of any polygon edge.
        /// </summary>
        public bool ContainsPoint(
            Vector2 point,
            ExplorationMovementPlane plane,
            float padding)
        {
            RefreshCache();
            if (cachedPaths.Count == 0)
                return false;

            float safePadding = Mathf.Max(0f, padding);
            for (int pathIndex = 0; pathIndex < cachedPaths.Count; pathIndex++)
            {
                Vector2[] polygon = BuildPlanarWorldPath(cachedPaths[pathIndex], plane);
                if (PointInPolygon(point, polygon))
                    return true;

                if (safePadding <= Epsilon)
                    continue;

                for (int edge = 0; edge < polygon.Length; edge++)
                {
                    Vector2 segmentStart = polygon[edge];
                    Vector2 segmentEnd = polygon[(edge + 1) % polygon.Length];
                    if (PointSegmentDistance(point, segmentStart, segmentEnd) <= safePadding + Epsilon)
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Adds each cached path as its own polygon using the padding passed in; NavigationPadding
        /// is not applied here.
        /// </summary>
        internal void AppendNavigationShapes(
            PlanarNavigationSnapshot snapshot,
            CharacterObstacle source,
            ExplorationMovementPlane plane,
            float padding,
            bool isBarricade = false)
        {
            if (snapshot == null)
                return;

            RefreshCache();
            for (int pathIndex = 0; pathIndex < cachedPaths.Count; pathIndex++)
            {
                snapshot.AddPolygon(
                    source,
                    BuildPlanarWorldPath(cachedPaths[pathIndex], plane),
                    padding,
                    isBarricade);
            }
        }

        /// <summary>
        /// Produces two points on either side of the line from origin to target, beside the
        /// projected contour, for routing around it.
        /// </summary>
        public bool TryGetDetourPoints(
            Vector2 origin,
            Vector2 target,
            ExplorationMovementPlane plane,
            float padding,
            out Vector2 left,
            out Vector2 right)
        {
            left = Vector2.zero;
            right = Vector2.zero;
            if (!TryGetPlanarPoints(plane, out List<Vector2> points))
                return false;

            Vector2 direction = target - origin;
            // A zero-length direction cannot define a side normal, so no detour is produced.
            if (direction.sqrMagnitude <= Epsilon)
                return false;

            direction.Normalize();
            Vector2 normal = new Vector2(-direction.y, direction.x);
            Vector2 center = CalculateBoundsCenter(points);
            float leftExtent = 0f;
            float rightExtent = 0f;

            for (int index = 0; index < points.Count; index++)
            {
                // Projects each point on the left normal from the bounds center; both extents
                // start at 0, so they are never negative.
                float side = Vector2.Dot(points[index] - center, normal);
                leftExtent = Mathf.Max(leftExtent, side);
                rightExtent = Mathf.Max(rightExtent, -side);
            }

            // Worked case: direction (1,0) gives normal (0,1); with points spanning ±2 around the
            // center and padding 0.5, left is center + (0, 2.53) and right is center − (0, 2.53).
            float offset = Mathf.Max(0f, padding) + 0.03f;
            left = center + normal * (leftExtent + offset);
            right = center - normal * (rightExtent + offset);
            return true;
        }

        public Vector2 GetPlanarCenter(ExplorationMovementPlane plane)
        {
            // Without at least three projected points the transform position is used as the
            // center.
            return TryGetPlanarPoints(plane, out List<Vector2> points)
                ? CalculateBoundsCenter(points)
                : MovementPlaneUtility.WorldToPlanar(transform.position, plane);
        }

        /// <summary>
        /// Distance from the bounds center to the farthest contour point; 0 when there are fewer
        /// than three points.
        /// </summary>
        public float GetPlanarRadius(ExplorationMovementPlane plane)
        {
            if (!TryGetPlanarPoints(plane, out List<Vector2> points))
                return 0f;

            Vector2 center = CalculateBoundsCenter(points);
            float radius = 0f;
            for (int index = 0; index < points.Count; index++)
                radius = Mathf.Max(radius, Vector2.Distance(center, points[index]));
            return radius;
        }

        private void ResolveReferences()
        {
            if (shapes == null)
                shapes = new List<ProjectedPlanarShape>();

            // An explicit, non-empty list is kept as is; otherwise child shapes, including
            // inactive ones, replace the list.
            if (!autoCollectShapes && shapes.Count > 0)
                return;

            var found = GetComponentsInChildren<ProjectedPlanarShape>(true);
            // The list is rebuilt only when the found shapes differ in count or order, so an
            // unchanged hierarchy leaves it untouched.
            bool identical = found.Length == shapes.Count;
            if (identical)
            {
                for (int index = 0; index < found.Length; index++)
                {
                    if (shapes[index] != found[index])
                    {
                        identical = false;
                        break;
                    }
                }
            }

            if (identical)
                return;

            shapes.Clear();
            for (int index = 0; index < found.Length; index++)
            {
                if (found[index] != null)
                    shapes.Add(found[index]);
            }
        }

        private void TrackTransform()
        {
            trackedLocalToWorld = transform.localToWorldMatrix;
            hasTrackedTransform = true;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetRegistry()
        {
            ActiveColliders.Clear();
        }

        private bool TryGetPlanarPoints(
            ExplorationMovementPlane plane,
            out List<Vector2> points)
        {
            // Flattens all cached paths into one new point list on every call; three points are
            // needed for center, radius and detour results.
            RefreshCache();
            points = new List<Vector2>();
            for (int pathIndex = 0; pathIndex < cachedPaths.Count; pathIndex++)
            {
                var cached = cachedPaths[pathIndex];
                for (int pointIndex = 0; pointIndex < cached.Points.Count; pointIndex++)
                {
                    Vector3 world = cached.Shape.LocalPointToWorld(cached.Points[pointIndex]);
                    points.Add(MovementPlaneUtility.WorldToPlanar(world, plane));
                }
            }

            return points.Count >= 3;
        }

        private static Vector2[] BuildPlanarWorldPath(
            CachedPath cached,
            ExplorationMovementPlane plane)
        {
            Vector2[] polygon = new Vector2[cached.Points.Count];
            for (int index = 0; index < cached.Points.Count; index++)
            {
                Vector3 world = cached.Shape.LocalPointToWorld(cached.Points[index]);
                polygon[index] = MovementPlaneUtility.WorldToPlanar(world, plane);
            }
            return polygon;
        }

        private bool TryGetLocalBounds(out Vector2 center, out Vector2 size)
        {
            center = Vector2.zero;
            size = Vector2.zero;
            RefreshCache();
            if (cachedPaths.Count == 0)
                return false;

            Vector2 min = new Vector2(float.PositiveInfinity, float.PositiveInfinity);
            Vector2 max = new Vector2(float.NegativeInfinity, float.NegativeInfinity);
            for (int pathIndex = 0; pathIndex < cachedPaths.Count; pathIndex++)
            {
                var cached = cachedPaths[pathIndex];
                for (int pointIndex = 0; pointIndex < cached.Points.Count; pointIndex++)
                {
                    Vector3 world = cached.Shape.LocalPointToWorld(cached.Points[pointIndex]);
                    // Contour points are taken back into this transform's local space; WorldXZ
                    // uses local x and z, and any other plane uses local x and y.
                    Vector3 local = transform.InverseTransformPoint(world);
                    Vector2 planar = projectionPlane == ExplorationMovementPlane.WorldXZ
                        ? new Vector2(local.x, local.z)
                        : new Vector2(local.x, local.y);
                    min = Vector2.Min(min, planar);
                    max = Vector2.Max(max, planar);
                }
            }

            center = (min + max) * 0.5f;
            size = max - min;
            return size.x > Epsilon && size.y > Epsilon;
        }

        private static Vector2 CalculateBoundsCenter(List<Vector2> points)
        {
            Vector2 min = new Vector2(float.PositiveInfinity, float.PositiveInfinity);
            Vector2 max = new Vector2(float.NegativeInfinity, float.NegativeInfinity);
            for (int index = 0; index < points.Count; index++)
            {
                min = Vector2.Min(min, points[index]);
                max = Vector2.Max(max, points[index]);
            }
            return (min + max) * 0.5f;
        }

        /// <summary>
        /// Even-odd ray cast toward +x: each edge that straddles the point's y and lies to its
        /// right flips the result.
        /// </summary>
        private static bool PointInPolygon(Vector2 point, Vector2[] polygon)
        {
            bool inside = false;
            int previous = polygon.Length - 1;
            for (int current = 0; current < polygon.Length; current++)
            {
                Vector2 a = polygon[current];
                Vector2 b = polygon[previous];
                bool crossesScanline = (a.y > point.y) != (b.y > point.y);
                float edgeX = (b.x - a.x) * (point.y - a.y)
                    / (b.y - a.y + Epsilon) + a.x;
                if (crossesScanline && point.x < edgeX)
                    inside = !inside;
                previous = current;
            }
            return inside;
        }

        /// <summary>
        /// Solves aStart + t·r = bStart + u·s; t is the fraction along the first segment and u
        /// along the second, and both must lie in [0, 1] for a hit.
        /// </summary>
        private static bool TrySegmentIntersection(
            Vector2 aStart,
            Vector2 aEnd,
            Vector2 bStart,
            Vector2 bEnd,
            out float aT)
        {
            Vector2 r = aEnd - aStart;
            Vector2 s = bEnd - bStart;
            float denominator = r.x * s.y - r.y * s.x;
            // Parallel or collinear segments report no crossing, leaving aT at 0.
            if (Mathf.Abs(denominator) <= Epsilon)
            {
                aT = 0f;
                return false;
            }

            Vector2 delta = bStart - aStart;
            float t = (delta.x * s.y - delta.y * s.x) / denominator;
            float u = (delta.x * r.y - delta.y * r.x) / denominator;
            aT = t;
            return t >= 0f && t <= 1f && u >= 0f && u <= 1f;
        }

        private static float PointSegmentDistance(
            Vector2 point,
            Vector2 segmentStart,
            Vector2 segmentEnd)
        {
            Vector2 segment = segmentEnd - segmentStart;
            float sqrLength = segment.sqrMagnitude;
            // A degenerate segment is treated as its start point.
            if (sqrLength <= Epsilon)
                return Vector2.Distance(point, segmentStart);

            float t = Mathf.Clamp01(Vector2.Dot(point - segmentStart, segment) / sqrLength);
            return Vector2.Distance(point, segmentStart + segment * t);
        }

        /// <summary>
        /// Takes the minimum of four endpoint-to-segment distances, which equals the true distance
        /// between segments that do not cross; aT is a projection on the first segment, or 0 or 1
        /// when one of its own endpoints is closest.
        /// </summary>
        private static float SegmentDistance(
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

            float ignoredBT = 0f;
            ConsiderPointToSegment(aStart, bStart, bEnd, ref best, ref ignoredBT, 0f, ref aT);
            ConsiderPointToSegment(aEnd, bStart, bEnd, ref best, ref ignoredBT, 1f, ref aT);

            return best;
        }

        private static void ConsiderPointToSegment(
            Vector2 point,
            Vector2 segmentStart,
            Vector2 segmentEnd,
            ref float bestDistance,
            ref float segmentT)
        {
            Vector2 segment = segmentEnd - segmentStart;
            float sqrLength = segment.sqrMagnitude;
            // Zero-length segments use t = 0, so the distance is measured to the start point.
            float t = sqrLength > Epsilon
                ? Mathf.Clamp01(Vector2.Dot(point - segmentStart, segment) / sqrLength)
                : 0f;
            float distance = Vector2.Distance(point, segmentStart + segment * t);
            // Ties keep the earlier candidate, so the order of the four calls decides aT when
            // distances are equal.
            if (distance >= bestDistance)
                return;

            bestDistance = distance;
            segmentT = t;
        }

        /// <summary>
        /// Same distance test, but on improvement it records the fixed routeT given by the caller;
        /// the projection written to ignoredSegmentT is discarded by SegmentDistance.
        /// </summary>
        private static void ConsiderPointToSegment(
            Vector2 point,
            Vector2 segmentStart,
            Vector2 segmentEnd,
            ref float bestDistance,
            ref float ignoredSegmentT,
            float routeT,
            ref float bestRouteT)
        {
            Vector2 segment = segmentEnd - segmentStart;
            float sqrLength = segment.sqrMagnitude;
            float t = sqrLength > Epsilon
                ? Mathf.Clamp01(Vector2.Dot(point - segmentStart, segment) / sqrLength)
                : 0f;
            float distance = Vector2.Distance(point, segmentStart + segment * t);
            if (distance >= bestDistance)
                return;

            bestDistance = distance;
            ignoredSegmentT = t;
            bestRouteT = routeT;
        }

        private readonly struct CachedPath
        {
            public CachedPath(
                ProjectedPlanarShape shape,
                IReadOnlyList<Vector2> points)
            {
                Shape = shape;
                Points = points;
            }

            public ProjectedPlanarShape Shape { get; }
            public IReadOnlyList<Vector2> Points { get; }
        }

        /// <summary>
        /// Used both as a length tolerance and as a squared-length tolerance.
        /// </summary>
        private const float Epsilon = 0.000001f;

        private void OnDrawGizmos()
        {
            // When nothing is selected, drawing requires debug settings that allow it.
            if (debug != null && debug.ShouldDraw(false))
                DrawGizmo();
        }

        private void OnDrawGizmosSelected()
        {
            // When selected, drawing also happens if no debug settings exist.
            if (debug == null || debug.ShouldDraw(true))
                DrawGizmo();
        }

        private void DrawGizmo()
        {
            // Draws each cached path as a closed loop; the modulo joins the last point back to the
            // first.
            RefreshCache();
            Gizmos.color = new Color(1f, 0.3f, 0.85f, 0.95f);

            for (int pathIndex = 0; pathIndex < cachedPaths.Count; pathIndex++)
            {
                var cached = cachedPaths[pathIndex];
                for (int pointIndex = 0; pointIndex < cached.Points.Count; pointIndex++)
                {
                    Vector3 a = cached.Shape.LocalPointToWorld(cached.Points[pointIndex]);
                    Vector3 b = cached.Shape.LocalPointToWorld(
                        cached.Points[(pointIndex + 1) % cached.Points.Count]);
                    Gizmos.DrawLine(a, b);
                }
            }
        }
    }
}
