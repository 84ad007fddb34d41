/*
 * Turns scene geometry under a source root into closed 2D outlines in this component's projection
 * plane, and stores them as serialized paths for navigation. There are two explicit bakes. The
 * collider bake projects each enabled Collider's points and keeps their convex hull. The ground
 * bake hands each MeshFilter's mesh to PlanarMeshIntersectionBaker to cut closed loops at a plane.
 * Both bakes can pad outlines in world units, and they replace paths, the parallel source lists
 * and bakeSource together only when at least one path results. Manual SetPath/SetPaths edits write
 * the same store, every change notifies the nearest ProjectedPlanarCollider up the hierarchy, and
 * helper methods convert between world points and the stored 2D coordinates.
 */
using System;
using System.Collections.Generic;
using Fenberio.Core;
using UnityEngine;

namespace Fenberio.Exploration
{
    /// <summary>
    /// 将场景 Collider3D 烘焙为一个二维投影平面的外轮廓。
    /// 烘焙只在显式操作时执行。
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/World/Projected Planar Shape")]
    public sealed class ProjectedPlanarShape : MonoBehaviour
    {
        /// <summary>
        /// Serves two roles: the padding threshold below which no offset is applied, and the
        /// squared-distance threshold for merging sorted hull points, which means points closer
        /// than 0.001 units count as duplicates.
        /// </summary>
        private const float Epsilon = 0.000001f;

        /// <summary>
        /// Falls back to this component's own transform in ResolveReferences when left empty, so
        /// every bake and the diagnostic can dereference it.
        /// </summary>
        [Header("烘焙源")]
        [SerializeField]
        [Tooltip("从该节点及其子物体收集 Mesh 或 Collider3D。留空时使用当前 Visual 节点。")]
        private Transform sourceRoot;

        /// <summary>
        /// Passed straight to GetComponentsInChildren; a disabled Collider component is still
        /// skipped by the collider bake regardless of this flag.
        /// </summary>
        [SerializeField]
        [Tooltip("烘焙时是否收集未激活子物体上的 Mesh 或 Collider3D。")]
        private bool includeInactiveSources = true;

        /// <summary>
        /// Also chooses between GetComponentsInChildren and GetComponents for MeshFilters in the
        /// ground bake and in the diagnostic, not only for colliders.
        /// </summary>
        [SerializeField]
        [Tooltip("是否同时收集子物体上的 Collider3D。场景 Mesh 批量烘焙会关闭此项，让每个 Mesh 只烘焙自己节点上的多个 Collider3D。")]
        private bool includeChildColliderSources = true;

        /// <summary>
        /// Chooses which two local axes make up a stored point: XZ keeps local x and z, any other
        /// value keeps local x and y.
        /// </summary>
        [SerializeField]
        [Tooltip("轮廓点所在的局部平面。2.5D 障碍物使用 XZ。")]
        private ExplorationMovementPlane projectionPlane = ExplorationMovementPlane.WorldXZ;

        /// <summary>
        /// Used only for SphereCollider sampling; OnValidate re-clamps it to 8..64 because the
        /// Range attribute only limits the inspector slider.
        /// </summary>
        [SerializeField]
        [Range(8, 64)]
        [Tooltip("球体等曲面 Collider 的投影采样数。")]
        private int curvedColliderSamples = 24;

        /// <summary>
        /// Read by ApplyContourPadding at bake time; manual SetPath and SetPaths store points as
        /// given, so padding is never applied twice to edited outlines.
        /// </summary>
        [Header("轮廓")]
        [SerializeField]
        [Min(0f)]
        [Tooltip("重新烘焙时沿闭合轮廓向外扩张的世界单位距离。0 表示不外扩；手动编辑轮廓不会重复叠加该值。")]
        private float contourPadding;

        [Header("Ground 截面")]
        [SerializeField]
        [Tooltip("截面平面的来源。默认使用固定世界坐标，不受 Mesh 或 Ground 节点偏移影响。")]
        private ProjectedPlanarGroundPlaneMode groundPlaneMode =
            ProjectedPlanarGroundPlaneMode.FixedWorldCoordinate;

        /// <summary>
        /// Only read in FixedWorldCoordinate mode; the same world axis is also where padded points
        /// are placed before being converted back to local.
        /// </summary>
        [SerializeField]
        [Tooltip("固定世界截面坐标。XZ 移动平面下表示世界 Y；默认 0。XY 移动平面下表示世界 Z。")]
        private float groundPlaneWorldCoordinate;

        [SerializeField]
        [Tooltip("仅在“跟随 Ground Transform”模式下使用。")]
        private Transform groundSurface;

        [SerializeField]
        [Tooltip("仅在“跟随 Ground Transform”模式下使用；Ground 为空时按名称查找。")]
        private string groundObjectName = "Ground";

        [SerializeField]
        [Tooltip("仅在“跟随 Ground Transform”模式下使用，表示相对 Ground 的截面偏移。")]
        private float groundIntersectionOffset;

        [SerializeField]
        [Min(0.0001f)]
        [Tooltip("截面线段端点的合并距离。模型接缝越大可适当提高。")]
        private float intersectionWeldDistance = 0.005f;

        [SerializeField]
        [Min(0f)]
        [Tooltip("Ground 截面轮廓的简化容差。值越大节点越少、寻路越快，但会损失小于该尺寸的轮廓细节。")]
        private float intersectionSimplificationTolerance = 0.02f;

        [SerializeField]
        [Min(0f)]
        [Tooltip("忽略面积小于该值的闭合碎片。")]
        private float minimumIntersectionArea = 0.0001f;

        [Header("调试")]
        [SerializeField]
        private FeatureDebugSettings debug = new FeatureDebugSettings();

        /// <summary>
        /// Index-parallel store: paths[i] pairs with pathSources[i] after a collider bake and with
        /// pathSourceObjects[i] after either bake; IsPathRuntimeActive and ResolveBakeSource rely
        /// on counts matching PathCount.
        /// </summary>
        [SerializeField]
        [HideInInspector]
        private List<ProjectedPlanarPath> paths = new List<ProjectedPlanarPath>();

        [SerializeField]
        [HideInInspector]
        private List<Collider> pathSources = new List<Collider>();

        [SerializeField]
        [HideInInspector]
        private List<GameObject> pathSourceObjects = new List<GameObject>();

        /// <summary>
        /// Recorded by each bake and by SetPaths; when it is still Unknown, ResolveBakeSource
        /// infers a value from the source lists.
        /// </summary>
        [SerializeField]
        [HideInInspector]
        private ProjectedPlanarBakeSource bakeSource = ProjectedPlanarBakeSource.Unknown;

        public ExplorationMovementPlane ProjectionPlane => projectionPlane;
        public ProjectedPlanarBakeSource BakeSource => ResolveBakeSource();
        public ProjectedPlanarGroundPlaneMode GroundPlaneMode => groundPlaneMode;
        public float GroundPlaneWorldCoordinate => ResolveGroundPlaneWorldCoordinate();
        public float ContourPadding => contourPadding;

        /// <summary>已烘焙闭合路径数量；自适应图导航把每一条路径视为独立的障碍物岛。</summary>
        public int PathCount => paths == null ? 0 : paths.Count;

        /// <summary>所有闭合路径顶点总数，仅用于视图和调试摘要。</summary>
        public int PointCount
        {
            // Null path entries contribute zero, so the total can be smaller than the list
            // suggests.
            get
            {
                var total = 0;
                for (var i = 0; i < PathCount; i++)
                {
                    total += paths[i] != null ? paths[i].Count : 0;
                }

                return total;
            }
        }

        /// <summary>至少有一段可计算导航的闭合轮廓。</summary>
        public bool HasValidShape => PathCount > 0 && PointCount >= 3;

        /// <summary>实体、节点和组件当前都处于激活状态。</summary>
        public bool IsRuntimeActive => enabled && gameObject.activeInHierarchy;

        private void Awake()
        {
            ResolveReferences();
        }

        private void OnEnable()
        {
            NotifyOwnerChanged();
        }

        private void OnDisable()
        {
            NotifyOwnerChanged();
        }

        /// <summary>
        /// Re-applies the same lower bounds the setters use, because values written through
        /// serialization bypass Min and Range; it also restores the null-reference defaults.
        /// </summary>
        private void OnValidate()
        {
            curvedColliderSamples = Mathf.Clamp(curvedColliderSamples, 8, 64);
            contourPadding = Mathf.Max(0f, contourPadding);
            intersectionWeldDistance = Mathf.Max(0.0001f, intersectionWeldDistance);
            intersectionSimplificationTolerance = Mathf.Max(
                0f,
                intersectionSimplificationTolerance);
            minimumIntersectionArea = Mathf.Max(0f, minimumIntersectionArea);
            ResolveReferences();
        }

        /// <summary>以编辑器脚本配置烘焙源与投影平面。</summary>
        public void Configure(
            ExplorationMovementPlane plane = ExplorationMovementPlane.WorldXZ,
            Transform colliderSourceRoot = null,
            bool includeChildColliders = true)
        {
            projectionPlane = plane;
            // A null root falls back to this transform so later bakes always have a root to
            // search.
            sourceRoot = colliderSourceRoot != null ? colliderSourceRoot : transform;
            includeChildColliderSources = includeChildColliders;
        }

        /// <summary>配置 Ground 截面烘焙；不会自动执行烘焙。</summary>
        public void ConfigureGroundIntersection(
            Transform ground,
            float heightOffset,
            float weldDistance,
            float simplificationTolerance,
            float minimumArea)
        {
            // Switches to following a Transform; if the ground Transform is null,
            // ResolveGroundSurface later searches the scene by groundObjectName.
            groundPlaneMode = ProjectedPlanarGroundPlaneMode.GroundTransform;
            groundSurface = ground;
            groundIntersectionOffset = heightOffset;
            // The 0.0001 floor matches the field's Min attribute, so code paths and inspector
            // edits agree on the smallest weld distance.
            intersectionWeldDistance = Mathf.Max(0.0001f, weldDistance);
            intersectionSimplificationTolerance = Mathf.Max(0f, simplificationTolerance);
            minimumIntersectionArea = Mathf.Max(0f, minimumArea);
        }

        /// <summary>配置固定世界坐标 Ground 截面烘焙；不会自动执行烘焙。</summary>
        public void ConfigureGroundIntersectionWorld(
            float worldCoordinate,
            float weldDistance,
            float simplificationTolerance,
            float minimumArea)
        {
            groundPlaneMode = ProjectedPlanarGroundPlaneMode.FixedWorldCoordinate;
            groundPlaneWorldCoordinate = worldCoordinate;
            intersectionWeldDistance = Mathf.Max(0.0001f, weldDistance);
            intersectionSimplificationTolerance = Mathf.Max(0f, simplificationTolerance);
            minimumIntersectionArea = Mathf.Max(0f, minimumArea);
        }

        /// <summary>只更新保存值，实际外扩量会在下一次烘焙时解析。</summary>
        public void ConfigureContourPadding(float padding)
        {
            contourPadding = Mathf.Max(0f, padding);
        }

        /// <summary>将支持的 Mesh 与 Collider3D 投影到指定平面，并以最外轮廓建立导航障碍。</summary>
        [ContextMenu("从 Collider3D 烘焙轮廓")]
        public bool BakeFromCollider3D()
        {
            // Must run first so sourceRoot is never null before the component query below.
            ResolveReferences();
            var colliders = includeChildColliderSources
                ? sourceRoot.GetComponentsInChildren<Collider>(includeInactiveSources)
                : sourceRoot.GetComponents<Collider>();

            if (colliders == null || colliders.Length == 0)
            {
                return false;
            }

            var generated = new List<ProjectedPlanarPath>();
            var generatedSources = new List<Collider>();
            // Each enabled collider yields at most one path, its padded convex hull, so concave
            // shapes become their hull outline and overlapping colliders become overlapping
            // islands.
            for (var i = 0; i < colliders.Length; i++)
            {
                var source = colliders[i];
                if (source == null || !source.enabled)
                {
                    continue;
                }

                var projectedPoints = new List<Vector2>();
                AppendProjectedPoints(source, projectedPoints);
                var hull = BuildConvexHull(projectedPoints);
                // Flat or degenerate projections, such as a collider seen edge-on that collapses
                // to a line, leave fewer than three hull points and are dropped.
                if (hull.Count < 3)
                {
                    continue;
                }

                // Padding can change the vertex count, so the result is checked again before
                // storing.
                var baked = ApplyContourPadding(hull);
                if (baked.Length < 3)
                {
                    continue;
                }

                var path = new ProjectedPlanarPath();
                path.SetPoints(baked);
                generated.Add(path);
                generatedSources.Add(source);
            }

            // Returning false here leaves the previous paths and source lists untouched, so a
            // failed rebake does not wipe earlier data.
            if (generated.Count == 0)
            {
                return false;
            }

            paths = generated;
            pathSources = generatedSources;
            // Refilled to match generatedSources index for index, so after a collider bake both
            // source lists have PathCount entries.
            pathSourceObjects.Clear();
            for (var i = 0; i < generatedSources.Count; i++)
            {
                var source = generatedSources[i];
                pathSourceObjects.Add(source != null ? source.gameObject : null);
            }

            bakeSource = ProjectedPlanarBakeSource.ColliderProjection;
            NotifyOwnerChanged();
            return true;
        }

        /// <summary>使用当前配置的 Ground 截面平面烘焙导航轮廓。</summary>
        [ContextMenu("按 Ground 相交烘焙轮廓")]
        public bool BakeFromGroundIntersection()
        {
            // Resolves the plane from the current mode, with a normal of up for XZ or forward
            // otherwise, then delegates to the explicit-plane overload.
            ResolveReferences();
            var plane = ResolveGroundPlane();
            return BakeFromGroundIntersection(plane);
        }

        /// <summary>按显式 Ground 截面平面烘焙，不会偷偷重复外扩轮廓。</summary>
        public bool BakeFromGroundIntersection(Plane groundPlane)
        {
            // Unlike the collider bake, this one reads MeshFilter.sharedMesh and ignores Collider
            // components entirely.
            ResolveReferences();
            var meshFilters = includeChildColliderSources
                ? sourceRoot.GetComponentsInChildren<MeshFilter>(includeInactiveSources)
                : sourceRoot.GetComponents<MeshFilter>();

            if (meshFilters == null || meshFilters.Length == 0)
            {
                return false;
            }

            var generated = new List<ProjectedPlanarPath>();
            var generatedSources = new List<GameObject>();
            for (var i = 0; i < meshFilters.Length; i++)
            {
                var source = meshFilters[i];
                if (source == null || source.sharedMesh == null)
                {
                    continue;
                }

                // Every mesh is cut with the same plane, weld, simplification and area settings;
                // the baker receives both the mesh transform and this transform, and a mesh that
                // yields nothing is skipped silently.
                if (!PlanarMeshIntersectionBaker.TryBakeClosedPaths(
                    source.sharedMesh,
                    source.transform,
                    transform,
                    groundPlane,
                    projectionPlane,
                    intersectionWeldDistance,
                    intersectionSimplificationTolerance,
                    minimumIntersectionArea,
                    out var bakedPaths))
                {
                    continue;
                }

                // One mesh can produce several loops; each loop is padded and stored separately,
                // with the same GameObject repeated so the lists stay parallel.
                for (var pathIndex = 0; pathIndex < bakedPaths.Count; pathIndex++)
                {
                    var padded = bakedPaths[pathIndex];
                    if (padded == null || padded.Length < 3)
                    {
                        continue;
                    }

                    padded = ApplyContourPadding(padded);
                    if (padded.Length < 3)
                    {
                        continue;
                    }

                    var path = new ProjectedPlanarPath();
                    path.SetPoints(padded);
                    generated.Add(path);
                    // 按轮廓而不是 Mesh 保存来源，寻路层才能正确扩张横跨 Mesh 边界的路径。
                    generatedSources.Add(source.gameObject);
                }
            }

            if (generated.Count == 0)
            {
                return false;
            }

            paths = generated;
            // Clearing the collider list forces IsPathRuntimeActive and ResolveBakeSource onto the
            // GameObject list for ground-baked paths.
            pathSources.Clear();
            pathSourceObjects = generatedSources;
            bakeSource = ProjectedPlanarBakeSource.GroundIntersection;
            NotifyOwnerChanged();
            return true;
        }

        /// <summary>解释 Ground 截面烘焙没有产出闭合路径的具体后端原因。</summary>
        public string GetGroundIntersectionDiagnostic()
        {
            // Works through the same steps as BakeFromGroundIntersection, but only tests mesh
            // bounds against the plane, then returns a message for the first failing stage: no
            // filters, no readable meshes, no bounds crossing the plane, or crossings without
            // closed loops.
            ResolveReferences();
            var plane = ResolveGroundPlane();
            var meshFilters = includeChildColliderSources
                ? sourceRoot.GetComponentsInChildren<MeshFilter>(includeInactiveSources)
                : sourceRoot.GetComponents<MeshFilter>();
            // Names the world axis the section plane is perpendicular to, for the messages; it is
            // Y for XZ and Z otherwise.
            var axis = projectionPlane == ExplorationMovementPlane.WorldXZ ? "Y" : "Z";
            var coordinate = ResolveGroundPlaneWorldCoordinate();
            if (meshFilters == null || meshFilters.Length == 0)
            {
                return "当前 Visual 下没有 MeshFilter。实际截面为" +
                    $"世界 {axis}={coordinate:0.###}。";
            }

            var readableMeshCount = 0;
            var crossingCount = 0;
            var minimum = float.PositiveInfinity;
            var maximum = float.NegativeInfinity;
            for (var i = 0; i < meshFilters.Length; i++)
            {
                var filter = meshFilters[i];
                if (filter == null || filter.sharedMesh == null)
                {
                    continue;
                }

                readableMeshCount++;
                GetSignedBoundsRange(filter, plane, out var localMinimum, out var localMaximum);
                minimum = Mathf.Min(minimum, localMinimum);
                maximum = Mathf.Max(maximum, localMaximum);
                // A mesh counts as crossing when its bounds have corners on both sides of the
                // plane or touching it; for example, signed distances spanning [-0.5, 2] cross,
                // while [0.3, 2] do not.
                if (localMinimum <= 0f && localMaximum >= 0f)
                {
                    crossingCount++;
                }
            }

            if (readableMeshCount == 0)
            {
                return $"找到 {meshFilters.Length} 个 MeshFilter，但都没有可读的 Mesh。" +
                    $"实际截面为世界 {axis}={coordinate:0.###}。";
            }

            if (crossingCount == 0)
            {
                return $"找到 {readableMeshCount} 个 Mesh，但包围盒均未穿过世界 " +
                    $"{axis}={coordinate:0.###}。相对截面范围为 " +
                    $"[{minimum:0.###}, {maximum:0.###}]。";
            }

            return $"{crossingCount}/{readableMeshCount} 个 Mesh 的包围盒已穿过世界 " +
                $"{axis}={coordinate:0.###}，但三角面交线没有组成有效闭环。" +
                "这通常是截面存在断口、仅点/边接触，或焊接距离过小；并不表示 Mesh 没有穿过地面。";
        }

        /// <summary>
        /// Transforms the eight corners of the mesh's local bounds into world space and records the
        /// smallest and largest signed distances to the plane. For a plane built as
        /// ResolveGroundPlane does it, the distance is the corner's world y (or z) minus the
        /// section coordinate.
        /// </summary>
        private static void GetSignedBoundsRange(
            MeshFilter source,
            Plane plane,
            out float minimum,
            out float maximum)
        {
            var bounds = source.sharedMesh.bounds;
            var center = bounds.center;
            var extents = bounds.extents;
            minimum = float.PositiveInfinity;
            maximum = float.NegativeInfinity;
            for (var x = -1; x <= 1; x += 2)
            {
                for (var y = -1; y <= 1; y += 2)
                {
                    for (var z = -1; z <= 1; z += 2)
                    {
                        var localCorner = center + Vector3.Scale(
                            extents,
                            new Vector3(x, y, z));
                        var distance = plane.GetDistanceToPoint(
                            source.transform.TransformPoint(localCorner));
                        minimum = Mathf.Min(minimum, distance);
                        maximum = Mathf.Max(maximum, distance);
                    }
                }
            }
        }

        /// <summary>返回指定闭合路径的投影平面局部坐标副本。</summary>
        public Vector2[] GetPath(int pathIndex)
        {
            // Invalid indices and null slots return an empty array rather than throwing, which
            // keeps callers that loop up to PathCount simple.
            if (pathIndex < 0 || pathIndex >= PathCount || paths[pathIndex] == null)
            {
                return Array.Empty<Vector2>();
            }

            return paths[pathIndex].ToArray();
        }

        /// <summary>读取指定闭合路径的顶点视图，供编辑与导入判定避免重复复制。</summary>
        public IReadOnlyList<Vector2> GetPathPoints(int pathIndex)
        {
            // Returns the path's own Points list instead of calling ToArray, so callers must not
            // hold it across a rebake or a SetPath call.
            if (pathIndex < 0 || pathIndex >= PathCount || paths[pathIndex] == null)
            {
                return Array.Empty<Vector2>();
            }

            return paths[pathIndex].Points;
        }

        /// <summary>替换指定闭合路径的投影平面局部坐标，用于编辑器导入或运行期数据生成。</summary>
        public void SetPath(int pathIndex, IReadOnlyList<Vector2> points)
        {
            // Only replaces existing slots and never appends; an out-of-range index is ignored
            // without notification, and bakeSource and the source lists are left as they were.
            if (pathIndex < 0 || pathIndex >= PathCount)
            {
                return;
            }

            if (paths[pathIndex] == null)
            {
                paths[pathIndex] = new ProjectedPlanarPath();
            }

            paths[pathIndex].SetPoints(points);
            NotifyOwnerChanged();
        }

        /// <summary>替换全部闭合路径，并清除来源节点映射；适合手动导入多孤岛数据。</summary>
        public void SetPaths(IReadOnlyList<Vector2[]> newPaths)
        {
            // Input entries that are null or have fewer than three points are skipped, so the
            // stored count and indices can differ from newPaths.
            if (paths == null)
            {
                paths = new List<ProjectedPlanarPath>();
            }

            paths.Clear();
            if (newPaths != null)
            {
                for (var i = 0; i < newPaths.Count; i++)
                {
                    var points = newPaths[i];
                    if (points == null || points.Length < 3)
                    {
                        continue;
                    }

                    var path = new ProjectedPlanarPath();
                    path.SetPoints(points);
                    paths.Add(path);
                }
            }

            // Both source lists are emptied because manual islands have no source object;
            // IsPathRuntimeActive then reports true for every path while the component is active.
            pathSources.Clear();
            pathSourceObjects.Clear();
            bakeSource = ProjectedPlanarBakeSource.Manual;
            NotifyOwnerChanged();
        }

        /// <summary>岛屿来源激活时，寻路和 Patch 烘焙只使用该条活动路径。</summary>
        public bool IsPathRuntimeActive(int pathIndex)
        {
            // Order of checks: the component must be active, then the GameObject list decides when
            // its count matches, and only after that the Collider list. After a collider bake both
            // lists are full, so the GameObject branch answers.
            if (!IsRuntimeActive || pathIndex < 0 || pathIndex >= PathCount)
            {
                return false;
            }

            if (pathSourceObjects != null && pathSourceObjects.Count == PathCount)
            {
                var objectSource = pathSourceObjects[pathIndex];
                // A null entry, including a destroyed object under Unity's null comparison, counts
                // as active so the path is not dropped.
                return objectSource == null || objectSource.activeInHierarchy;
            }

            // When neither list is parallel to paths, there is no per-path source to consult, so
            // the path counts as active.
            if (pathSources == null || pathSources.Count != PathCount)
            {
                return true;
            }

            var source = pathSources[pathIndex];
            return source == null || (source.enabled && source.gameObject.activeInHierarchy);
        }
        /// <summary>将投影局部坐标还原为世界空间点。</summary>
        public Vector3 LocalPointToWorld(Vector2 point)
        {
            // The dropped axis is restored as local 0 before transforming, which reverses
            // WorldPointToLocal for points that lay on the local plane.
            var local = projectionPlane == ExplorationMovementPlane.WorldXZ
                ? new Vector3(point.x, 0f, point.y)
                : new Vector3(point.x, point.y, 0f);
            var world = transform.TransformPoint(local);
            // For ground bakes, the perpendicular world coordinate is replaced with the section
            // coordinate. For example, a transform at world y=3 with the section at y=0 draws and
            // places points at y=0 rather than y=3.
            if (ResolveBakeSource() != ProjectedPlanarBakeSource.GroundIntersection)
            {
                return world;
            }

            var coordinate = ResolveGroundPlaneWorldCoordinate();
            if (projectionPlane == ExplorationMovementPlane.WorldXZ)
            {
                world.y = coordinate;
            }
            else
            {
                world.z = coordinate;
            }

            return world;
        }

        /// <summary>将世界点投影到当前规划平面；垂直于该平面的分量被丢弃。</summary>
        public Vector2 WorldPointToLocal(Vector3 worldPosition)
        {
            // The dropped component is the local y (or z) after InverseTransformPoint, not the
            // world axis, so a rotated transform projects onto its own local plane.
            var local = transform.InverseTransformPoint(worldPosition);
            return projectionPlane == ExplorationMovementPlane.WorldXZ
                ? new Vector2(local.x, local.z)
                : new Vector2(local.x, local.y);
        }

        /// <summary>
        /// Called from Awake, OnValidate and the public entry points so that sourceRoot and the
        /// three lists are never null when read.
        /// </summary>
        private void ResolveReferences()
        {
            if (sourceRoot == null)
            {
                sourceRoot = transform;
            }

            if (paths == null)
            {
                paths = new List<ProjectedPlanarPath>();
            }

            if (pathSources == null)
            {
                pathSources = new List<Collider>();
            }

            if (pathSourceObjects == null)
            {
                pathSourceObjects = new List<GameObject>();
            }
        }

        /// <summary>
        /// A stored value other than Unknown always wins. Otherwise the collider list is checked
        /// first, then the GameObject list, and finally Manual if any valid shape exists.
        /// </summary>
        private ProjectedPlanarBakeSource ResolveBakeSource()
        {
            if (bakeSource != ProjectedPlanarBakeSource.Unknown)
            {
                return bakeSource;
            }

            if (HasNonNullSource(pathSources, PathCount))
            {
                return ProjectedPlanarBakeSource.ColliderProjection;
            }

            if (HasNonNullSource(pathSourceObjects, PathCount))
            {
                return ProjectedPlanarBakeSource.GroundIntersection;
            }

            return HasValidShape
                ? ProjectedPlanarBakeSource.Manual
                : ProjectedPlanarBakeSource.Unknown;
        }

        /// <summary>
        /// Requires the list to be exactly expectedCount long and non-empty, with at least one
        /// non-null entry. Comparison uses Unity's overloaded operator through the constraint, so
        /// destroyed objects count as null.
        /// </summary>
        private static bool HasNonNullSource<T>(
            IReadOnlyList<T> sources,
            int expectedCount) where T : UnityEngine.Object
        {
            if (sources == null || sources.Count != expectedCount || expectedCount == 0)
            {
                return false;
            }

            for (var i = 0; i < sources.Count; i++)
            {
                if (sources[i] != null)
                {
                    return true;
                }
            }

            return false;
        }

        private Plane ResolveGroundPlane()
        {
            var normal = projectionPlane == ExplorationMovementPlane.WorldXZ
                ? Vector3.up
                : Vector3.forward;
            // Plane(normal, point) with a point at normal times the coordinate gives a plane such
            // as y=c for XZ or z=c otherwise.
            return new Plane(normal, normal * ResolveGroundPlaneWorldCoordinate());
        }

        /// <summary>
        /// In follow mode the result is the surface's world y (or z) plus the offset; for example,
        /// ground at y=1.5 with offset 0.1 gives 1.6. With no surface found, it is just the offset.
        /// </summary>
        private float ResolveGroundPlaneWorldCoordinate()
        {
            if (groundPlaneMode == ProjectedPlanarGroundPlaneMode.FixedWorldCoordinate)
            {
                return groundPlaneWorldCoordinate;
            }

            var referenceSurface = ResolveGroundSurface();
            var baseCoordinate = 0f;
            if (referenceSurface != null)
            {
                baseCoordinate = projectionPlane == ExplorationMovementPlane.WorldXZ
                    ? referenceSurface.position.y
                    : referenceSurface.position.z;
            }

            return baseCoordinate + groundIntersectionOffset;
        }

        private Transform ResolveGroundSurface()
        {
            // An assigned ground always wins; a blank name means there is nothing to search for,
            // so null is returned and the coordinate falls back to the offset alone.
            var explicitGround = groundSurface;
            if (explicitGround != null || string.IsNullOrWhiteSpace(groundObjectName))
            {
                return explicitGround;
            }

            // 未指定 Ground 时，把当前场景中同名节点作为兜底。
            var scene = gameObject.scene;
            var roots = scene.IsValid()
                ? scene.GetRootGameObjects()
                : Array.Empty<GameObject>();
            // Scans root objects in order and stops at the first match; the search runs again on
            // every call because nothing is cached.
            for (var i = 0; i < roots.Length && explicitGround == null; i++)
            {
                explicitGround = FindNamedTransform(roots[i].transform, groundObjectName);
            }

            return explicitGround;
        }

        private Vector2[] ApplyContourPadding(IReadOnlyList<Vector2> source)
        {
            // Always returns a new array so callers never share storage with the input; inputs
            // with fewer than three points become empty, which callers treat as rejected.
            if (source == null || source.Count < 3)
            {
                return Array.Empty<Vector2>();
            }

            var points = new Vector2[source.Count];
            for (var i = 0; i < source.Count; i++)
            {
                points[i] = source[i];
            }

            // Zero padding returns the unmodified copy, skipping the round trip through world
            // space.
            if (contourPadding <= Epsilon)
            {
                return points;
            }

            // 在世界投影平面中扩张后再转回局部坐标，确保物体缩放/平面方向下的外扩尺寸一致。
            var worldPoints = new Vector2[source.Count];
            for (var i = 0; i < source.Count; i++)
            {
                var localPoint = projectionPlane == ExplorationMovementPlane.WorldXZ
                    ? new Vector3(source[i].x, 0f, source[i].y)
                    : new Vector3(source[i].x, source[i].y, 0f);
                var worldPoint = transform.TransformPoint(localPoint);
                worldPoints[i] = projectionPlane == ExplorationMovementPlane.WorldXZ
                    ? new Vector2(worldPoint.x, worldPoint.z)
                    : new Vector2(worldPoint.x, worldPoint.y);
            }

            // The offset is done in world 2D coordinates with contourPadding as the distance, so a
            // scaled transform still receives the padding in world units.
            var paddedWorld = PlanarMeshIntersectionBaker.OffsetClosedPath(
                worldPoints,
                contourPadding);
            var paddedLocal = new Vector2[paddedWorld.Length];
            // Offset points are placed on the working section plane before conversion, which gives
            // them a defined perpendicular coordinate for InverseTransformPoint.
            var workingPlaneCoordinate = ResolveGroundPlaneWorldCoordinate();
            for (var i = 0; i < paddedWorld.Length; i++)
            {
                var paddedWorldPoint = projectionPlane == ExplorationMovementPlane.WorldXZ
                    ? new Vector3(paddedWorld[i].x, workingPlaneCoordinate, paddedWorld[i].y)
                    : new Vector3(paddedWorld[i].x, paddedWorld[i].y, workingPlaneCoordinate);
                paddedLocal[i] = WorldPointToLocal(paddedWorldPoint);
            }

            return paddedLocal;
        }

        /// <summary>
        /// Depth-first, pre-order, with a case-insensitive name match: a node is checked before its
        /// children, and the first hit in child order is returned.
        /// </summary>
        private static Transform FindNamedTransform(Transform root, string objectName)
        {
            if (root == null)
            {
                return null;
            }

            if (string.Equals(root.name, objectName, StringComparison.OrdinalIgnoreCase))
            {
                return root;
            }

            for (var i = 0; i < root.childCount; i++)
            {
                var match = FindNamedTransform(root.GetChild(i), objectName);
                if (match != null)
                {
                    return match;
                }
            }

            return null;
        }

        private void NotifyOwnerChanged()
        {
            // Searches this object and its parents, including inactive ones, for the owning
            // collider; without one, changes are only stored and nobody is told.
            var collider = GetComponentInParent<ProjectedPlanarCollider>(true);
            if (collider == null)
            {
                return;
            }

            collider.NotifyNavigationChanged();
        }

        /// <summary>
        /// Every point ends up in this component's projection coordinates: the source's own
        /// transform takes it to world space, then WorldPointToLocal takes it to the stored plane.
        /// </summary>
        private void AppendProjectedPoints(Collider source, List<Vector2> result)
        {
            // 未实现的基础形状退化为投影包围盒，保证新增 Collider 类型不会被静默忽略。
            if (source is MeshCollider meshCollider && meshCollider.sharedMesh != null)
            {
                // Uses all mesh vertices, not just the triangle outline, which is enough because
                // only their convex hull is kept.
                var vertices = meshCollider.sharedMesh.vertices;
                for (var i = 0; i < vertices.Length; i++)
                {
                    result.Add(WorldPointToLocal(meshCollider.transform.TransformPoint(vertices[i])));
                }

                return;
            }

            if (source is BoxCollider boxCollider)
            {
                // The eight corners come from center plus or minus half the size in collider
                // space, so rotation and scale from the transform are carried into the projection.
                var half = boxCollider.size * 0.5f;
                for (var x = -1; x <= 1; x += 2)
                {
                    for (var y = -1; y <= 1; y += 2)
                    {
                        for (var z = -1; z <= 1; z += 2)
                        {
                            var point = boxCollider.center + Vector3.Scale(half, new Vector3(x, y, z));
                            result.Add(WorldPointToLocal(boxCollider.transform.TransformPoint(point)));
                        }
                    }
                }

                return;
            }

            if (source is SphereCollider sphereCollider)
            {
                // With the default 24 samples there are max(4, 24/4) = 6 rings. Rings 0..6 give
                // seven latitudes from -90 to 90 degrees, for 7 × 24 = 168 points; the repeated
                // pole points are merged in the hull step.
                var segments = curvedColliderSamples;
                var rings = Mathf.Max(4, curvedColliderSamples / 4);
                for (var ring = 0; ring <= rings; ring++)
                {
                    var latitude = Mathf.PI * (ring / (float)rings - 0.5f);
                    var radius = Mathf.Cos(latitude);
                    var y = Mathf.Sin(latitude);
                    for (var segment = 0; segment < segments; segment++)
                    {
                        var longitude = Mathf.PI * 2f * segment / segments;
                        var point = sphereCollider.center + sphereCollider.radius *
                            new Vector3(Mathf.Cos(longitude) * radius, y, Mathf.Sin(longitude) * radius);
                        result.Add(WorldPointToLocal(sphereCollider.transform.TransformPoint(point)));
                    }
                }

                return;
            }

            // Collider.bounds is a world-space axis-aligned box, so its corners go straight to
            // WorldPointToLocal without a further transform.
            AppendBoundsCorners(source.bounds, result);
        }

        private void AppendBoundsCorners(Bounds bounds, List<Vector2> result)
        {
            var center = bounds.center;
            var extents = bounds.extents;
            for (var x = -1; x <= 1; x += 2)
            {
                for (var y = -1; y <= 1; y += 2)
                {
                    for (var z = -1; z <= 1; z += 2)
                    {
                        result.Add(WorldPointToLocal(center + Vector3.Scale(
                            extents,
                            new Vector3(x, y, z))));
                    }
                }
            }
        }

        /// <summary>
        /// Monotone chain hull that sorts the caller's list in place. Points are sorted by x then
        /// y, near-duplicate neighbours are removed, and the method builds a lower chain, then an
        /// upper chain. Only strict left turns survive, so collinear points are dropped and the
        /// result is counterclockwise. Example: square corners plus (0.5, 0.5) produce (0,0),
        /// (1,0), (1,1), (0,1).
        /// </summary>
        private static List<Vector2> BuildConvexHull(List<Vector2> points)
        {
            points.Sort(static (left, right) =>
            {
                var x = left.x.CompareTo(right.x);
                return x == 0 ? left.y.CompareTo(right.y) : x;
            });

            var unique = new List<Vector2>();
            for (var i = 0; i < points.Count; i++)
            {
                if (unique.Count == 0 ||
                    (points[i] - unique[unique.Count - 1]).sqrMagnitude > Epsilon)
                {
                    unique.Add(points[i]);
                }
            }

            // Fewer than three distinct points cannot form a hull; the short list is returned and
            // the caller discards it.
            if (unique.Count < 3)
            {
                return unique;
            }

            var hullCount = 0;
            var hull = new List<Vector2>(unique.Count * 2);

            for (var i = 0; i < unique.Count; i++)
            {
                while (hull.Count >= 2 &&
                    Cross(hull[hull.Count - 2], hull[hull.Count - 1], unique[i]) <= 0f)
                {
                    hull.RemoveAt(hull.Count - 1);
                }

                hull.Add(unique[i]);
            }

            hullCount = hull.Count;
            // Starts at the second-to-last point because the last one already closes the lower
            // chain; the count guard stops the upper chain from removing any lower-chain point.
            for (var i = unique.Count - 2; i >= 0; i--)
            {
                while (hull.Count > hullCount &&
                    Cross(hull[hull.Count - 2], hull[hull.Count - 1], unique[i]) <= 0f)
                {
                    hull.RemoveAt(hull.Count - 1);
                }

                hull.Add(unique[i]);
            }

            // The upper chain ends back at the first point, so the duplicate is removed to leave
            // an open vertex list for a closed loop.
            hull.RemoveAt(hull.Count - 1);
            return hull;
        }

        /// <summary>
        /// This is the z component of (a - origin) × (b - origin). It is positive when b lies to
        /// the left of the line from origin to a; for example, origin (0,0), a (1,0) and b (1,1)
        /// give 1.
        /// </summary>
        private static float Cross(Vector2 origin, Vector2 a, Vector2 b)
        {
            var left = a - origin;
            var right = b - origin;
            return left.x * right.y - left.y * right.x;
        }

        private void OnDrawGizmos()
        {
            // Unselected drawing happens only when a debug settings object exists and allows it.
            if (debug != null && debug.ShouldDraw(false))
            {
                DrawGizmo();
            }
        }

        private void OnDrawGizmosSelected()
        {
            // Selected drawing also happens when no debug settings object exists, so a missing
            // settings object still shows the outline while selected.
            if (debug == null || debug.ShouldDraw(true))
            {
                DrawGizmo();
            }
        }

        /// <summary>绘制投影平面内的外轮廓。</summary>
        public void DrawGizmo()
        {
            Gizmos.color = new Color(1f, 0.3f, 0.85f, 0.95f);
            for (var pathIndex = 0; pathIndex < PathCount; pathIndex++)
            {
                var points = GetPathPoints(pathIndex);
                if (points.Count < 2)
                {
                    continue;
                }

                // The modulo wraps the last vertex back to the first, so each path is drawn as a
                // closed loop, with a small sphere marking every vertex.
                for (var i = 0; i < points.Count; i++)
                {
                    var start = LocalPointToWorld(points[i]);
                    var end = LocalPointToWorld(points[(i + 1) % points.Count]);
                    Gizmos.DrawLine(start, end);
                    Gizmos.DrawSphere(start, 0.025f);
                }
            }
        }
    }
}
