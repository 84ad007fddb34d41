/*
 * Keeps one renderer alive across scene loads. While it is visible, it rebuilds two dynamic meshes
 * at a throttled interval and draws them in world space every LateUpdate: one mesh of line
 * segments and one of triangle fills. Each rebuild clears the shared buffers, then adds data in a
 * fixed order: the baked grid lattices and their blocked cells, the cost-map heat cells, and then
 * each active pathfinder's search grid and route. visitedCells is shared by all stages, both to
 * draw each cell once and to enforce the global cell cap, so the stages that run first use up the
 * budget. The static setters find or create the instance and zero nextRefreshTime, which forces a
 * rebuild on the next frame.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Fenberio.Exploration
{
    /// <summary>
    /// 运行时导航可视化：预烘焙网格、A* 网格和路径全部只读采样。
    /// </summary>
    [AddComponentMenu("Fenberio/Debug/Navigation Runtime Debug Renderer")]
    [DisallowMultipleComponent]
    public sealed class NavigationRuntimeDebugRenderer : MonoBehaviour
    {
        /// <summary>
        /// Tried first through Resources.Load; CreateRenderResources falls back to Shader.Find with
        /// a separate shader name when this load returns null.
        /// </summary>
        private const string ResourceShaderPath = "FenberioGenerated/NavigationRuntimeDebug";

        /// <summary>
        /// Holds the single live renderer. OnDestroy and ResetStaticState null it, so the static
        /// properties return false or 0 when no renderer exists.
        /// </summary>
        private static NavigationRuntimeDebugRenderer instance;

        [Header("显示")]
        [SerializeField]
        [Tooltip("GM 总开关。默认关闭，运行时通过 GM 命令 navdebug 或面板 Toggle 开启。")]
        private bool visible;

        [SerializeField]
        [Tooltip("显示预先烘焙的导航网格，以及寻路单位当前使用的 A* 搜索网格。")]
        private bool showGrid = true;

        [SerializeField]
        [Tooltip("显示当前所有寻路单位的直达、受阻和 A* 路径。")]
        private bool showPaths = true;

        [SerializeField]
        [Tooltip("显示 Phase 2 代价地图（Dijkstra 扩散热力图）。值越大越红。")]
        private bool showCostMap = true;

        [Header("刷新")]
        [SerializeField]
        [Min(0.02f)]
        [Tooltip("运行时调试网格的刷新间隔，使用未缩放时间。")]
        private float refreshInterval = 0.12f;

        [SerializeField]
        [Min(256)]
        [Tooltip("全局最多绘制的去重网格数量，避免调试显示拖慢游戏。")]
        private int maximumGridCells = 30000;

        [SerializeField]
        [Min(0f)]
        [Tooltip("调试图形高于移动平面的距离。")]
        private float heightOffset = 0.08f;

        [Header("颜色")]
        [SerializeField]
        private Color walkableGridColor = new Color(0.10f, 0.85f, 1.00f, 0.38f);

        [SerializeField]
        private Color blockedGridColor = new Color(1.00f, 0.08f, 0.05f, 0.62f);

        [SerializeField]
        private Color directPathColor = new Color(0.20f, 1.00f, 0.35f, 0.95f);

        [SerializeField]
        private Color blockedPathColor = new Color(1.00f, 0.25f, 0.10f, 0.95f);

        [SerializeField]
        private Color failedPathColor = new Color(1.00f, 0.08f, 0.08f, 0.98f);

        [SerializeField]
        private Color nodeLimitPathColor = new Color(1.00f, 0.10f, 0.85f, 0.98f);

        [SerializeField]
        private Color outsideGridPathColor = new Color(0.65f, 0.20f, 1.00f, 0.98f);

        [SerializeField]
        private Color waitingPathColor = new Color(1.00f, 0.85f, 0.10f, 0.98f);

        [SerializeField]
        private Color aStarPathColor = new Color(0.10f, 0.90f, 1.00f, 0.98f);

        /// <summary>
        /// Cleared at the start of every rebuild. A cell with the same plane, indices, size and
        /// plane coordinate is drawn once even when several grids contain it.
        /// </summary>
        private readonly HashSet<CellKey> visitedCells = new HashSet<CellKey>();
        /// <summary>
        /// Lets pathfinders that share an equal snapshot draw its grid only once per rebuild.
        /// </summary>
        private readonly HashSet<PlanarNavigationSnapshot> visitedSnapshots = new HashSet<PlanarNavigationSnapshot>();
        /// <summary>
        /// The six build lists are reused between rebuilds to avoid allocation. Each line adds two
        /// vertices and two indices; each fill adds four vertices and six indices.
        /// </summary>
        private readonly List<Vector3> lineVertices = new List<Vector3>();
        private readonly List<Color> lineColors = new List<Color>();
        private readonly List<int> lineIndices = new List<int>();
        private readonly List<Vector3> fillVertices = new List<Vector3>();
        private readonly List<Color> fillColors = new List<Color>();
        private readonly List<int> fillIndices = new List<int>();

        private Mesh lineMesh;
        private Mesh fillMesh;
        private Material material;
        /// <summary>
        /// Next unscaled time at which LateUpdate may rebuild. Setting it to 0 makes the next
        /// visible frame rebuild immediately.
        /// </summary>
        private float nextRefreshTime;
        /// <summary>
        /// Copied from visitedCells.Count only at the end of a rebuild, so it describes the last
        /// finished rebuild.
        /// </summary>
        private int renderedCellCount;
        private int renderedPathCount;

        public static bool IsVisible => instance != null && instance.visible;

        public static bool ShowsGrid => instance != null && instance.showGrid;

        public static bool ShowsPaths => instance != null && instance.showPaths;

        public static bool ShowsCostMap => instance != null && instance.showCostMap;

        public static int ActivePathfinderCount => CharacterSimplePathfinder.AllActive.Count;

        public static int ActiveBakedGridCount => BakedPlanarNavigationGrid.AllActive.Count;

        public static int RenderedCellCount => instance != null ? instance.renderedCellCount : 0;

        public static int RenderedPathCount => instance != null ? instance.renderedPathCount : 0;

        /// <summary>
        /// Looks in order at the cached instance, then any existing component including inactive
        /// ones, and otherwise creates a hidden-from-scene host. AddComponent runs Awake at once,
        /// which also assigns instance and creates the render resources.
        /// </summary>
        public static NavigationRuntimeDebugRenderer EnsureInstance()
        {
            if (instance != null)
            {
                return instance;
            }

            instance = FindObjectOfType<NavigationRuntimeDebugRenderer>(true);
            if (instance != null)
            {
                return instance;
            }

            var host = new GameObject("[Navigation Runtime Debug]");
            // Called before AddComponent so the host survives scene loads even if a later step
            // returns early.
            DontDestroyOnLoad(host);
            instance = host.AddComponent<NavigationRuntimeDebugRenderer>();
            return instance;
        }

        /// <summary>
        /// Hiding clears both meshes and the counters. Showing zeroes the timer, so fresh geometry
        /// is built on the next LateUpdate rather than after a full interval.
        /// </summary>
        public static void SetVisible(bool value)
        {
            var renderer = EnsureInstance();
            renderer.visible = value;
            renderer.nextRefreshTime = 0f;
            if (!value)
            {
                renderer.ClearMeshes();
            }
        }

        public static void ToggleVisible()
        {
            // IsVisible is false when no instance exists, so the first toggle creates the renderer
            // and turns it on.
            SetVisible(!IsVisible);
        }

        public static void SetGridVisible(bool value)
        {
            var renderer = EnsureInstance();
            renderer.showGrid = value;
            renderer.nextRefreshTime = 0f;
        }

        public static void SetPathsVisible(bool value)
        {
            var renderer = EnsureInstance();
            renderer.showPaths = value;
            renderer.nextRefreshTime = 0f;
        }

        public static void SetCostMapVisible(bool value)
        {
            var renderer = EnsureInstance();
            renderer.showCostMap = value;
            renderer.nextRefreshTime = 0f;
        }

        public static void ToggleCostMapVisible()
        {
            var renderer = EnsureInstance();
            renderer.showCostMap = !renderer.showCostMap;
            renderer.nextRefreshTime = 0f;
        }

        /// <summary>
        /// A duplicate destroys its whole GameObject, not just the component, so an extra host does
        /// not linger.
        /// </summary>
        private void Awake()
        {
            if (instance != null && instance != this)
            {
                Destroy(gameObject);
                return;
            }

            instance = this;
            DontDestroyOnLoad(gameObject);
            CreateRenderResources();
        }

        /// <summary>
        /// Applies the same lower bounds as the Min attributes to values that arrive without
        /// inspector clamping. It also forces a rebuild so edits appear on the next frame.
        /// </summary>
        private void OnValidate()
        {
            refreshInterval = Mathf.Max(0.02f, refreshInterval);
            maximumGridCells = Mathf.Max(256, maximumGridCells);
            heightOffset = Mathf.Max(0f, heightOffset);
            nextRefreshTime = 0f;
        }

        private void LateUpdate()
        {
            if (!visible)
            {
                return;
            }

            // Rebuilt lazily. While the shader cannot be found, material stays null and this runs
            // again on each visible frame.
            if (material == null || lineMesh == null || fillMesh == null)
            {
                CreateRenderResources();
            }

            float now = Time.unscaledTime;
            // Only the mesh rebuild is throttled. Drawing must happen every frame because
            // Graphics.DrawMesh submits the mesh for the current frame only.
            if (now >= nextRefreshTime)
            {
                nextRefreshTime = now + refreshInterval;
                RebuildMeshes();
            }

            // Without a material the meshes are still rebuilt and the counters stay current, but
            // nothing is drawn.
            if (material == null)
            {
                return;
            }

            if (fillMesh != null && fillMesh.vertexCount > 0)
            {
                // Vertices are already in world space, hence the identity matrix. Fills are
                // submitted before lines and use the host object's layer.
                Graphics.DrawMesh(fillMesh, Matrix4x4.identity, material, gameObject.layer);
            }

            if (lineMesh != null && lineMesh.vertexCount > 0)
            {
                Graphics.DrawMesh(lineMesh, Matrix4x4.identity, material, gameObject.layer);
            }
        }

        private void OnDestroy()
        {
            if (instance == this)
            {
                instance = null;
            }

            DestroyRuntimeObject(lineMesh);
            DestroyRuntimeObject(fillMesh);
            DestroyRuntimeObject(material);
        }

        /// <summary>
        /// Creates only what is missing, so repeated calls are harmless. Indices are 32-bit because
        /// the caps can exceed 16-bit limits: 30000 fills × 4 vertices = 120000 vertices.
        /// MarkDynamic suits meshes rewritten several times a second.
        /// </summary>
        private void CreateRenderResources()
        {
            if (lineMesh == null)
            {
                lineMesh = new Mesh { name = "Navigation Debug Lines", indexFormat = IndexFormat.UInt32 };
                lineMesh.MarkDynamic();
            }

            if (fillMesh == null)
            {
                fillMesh = new Mesh { name = "Navigation Debug Fills", indexFormat = IndexFormat.UInt32 };
                fillMesh.MarkDynamic();
            }

            if (material != null)
            {
                return;
            }

            Shader sourceShader = Resources.Load<Shader>(ResourceShaderPath);
            if (sourceShader == null)
            {
                sourceShader = Shader.Find("Fenberio/Debug/Navigation Runtime");
            }

            if (sourceShader == null)
            {
                Debug.LogError("[NavigationRuntimeDebugRenderer] Navigation debug shader was not found.", this);
                return;
            }

            material = new Material(sourceShader)
            {
                name = "Navigation Runtime Debug (Instance)",
                hideFlags = HideFlags.HideAndDontSave
            };
        }

        private void RebuildMeshes()
        {
            ClearBuildBuffers();

            // True when at least one valid baked grid exists. In that case pathfinders without a
            // baked-backed snapshot do not draw their own full runtime lattice.
            bool renderedBaked = showGrid && AppendBakedGrids();

            // Phase 2：代价地图热力图层（叠加在预烘焙网格之上）
            if (showCostMap)
            {
                AppendCostMap();
            }
            IReadOnlyList<CharacterSimplePathfinder> actors = CharacterSimplePathfinder.AllActive;
            // Pathfinders are visited from last to first, so later entries get the cell budget
            // first. Path lines are added even after the cell cap is reached.
            for (int actorIndex = actors.Count - 1; actorIndex >= 0; actorIndex--)
            {
                CharacterSimplePathfinder pathfinder = actors[actorIndex];
                if (pathfinder == null || !pathfinder.isActiveAndEnabled || !pathfinder.HasDebugRoute)
                {
                    continue;
                }

                if (showGrid && visitedCells.Count < maximumGridCells)
                {
                    AppendGrid(pathfinder, !renderedBaked);
                }

                if (showPaths)
                {
                    AppendPath(pathfinder);
                }
            }

            ApplyMesh(lineMesh, lineVertices, lineColors, lineIndices, MeshTopology.Lines);
            ApplyMesh(fillMesh, fillVertices, fillColors, fillIndices, MeshTopology.Triangles);
            renderedCellCount = visitedCells.Count;
        }

        /// <summary>
        /// Returns true as soon as any valid grid is found, even if the cell cap then stops its
        /// blocked cells partway through. The cap is checked before each grid.
        /// </summary>
        private bool AppendBakedGrids()
        {
            bool rendered = false;
            IReadOnlyList<BakedPlanarNavigationGrid> grids = BakedPlanarNavigationGrid.AllActive;
            for (int index = grids.Count - 1; index >= 0; index--)
            {
                if (visitedCells.Count >= maximumGridCells)
                {
                    break;
                }

                BakedPlanarNavigationGrid grid = grids[index];
                if (grid == null || !grid.isActiveAndEnabled || !grid.IsValid)
                {
                    continue;
                }

                rendered = true;
                AppendBakedGrid(grid);
            }

            return rendered;
        }

        /// <summary>
        /// Cell (x, y) is centred at planar (x·size, y·size). The lattice is drawn in full
        /// regardless of the cap, while blocked fills stop once the cap is reached. Blocked fills
        /// are 90% of a cell and sit 0.002 below the lines so the outline stays visible.
        /// </summary>
        private void AppendBakedGrid(BakedPlanarNavigationGrid grid)
        {
            ExplorationMovementPlane plane = grid.MovementPlane;
            float coordinate = grid.PlaneCoordinate;
            float size = grid.CellSize;
            Vector3 displayOffset = GetDisplayOffset(plane, heightOffset);

            // Draw the full baked lattice.  The pathfinder can use only its
            // local A* window, but visual validation also needs the whole scene.
            AppendBakedGridLattice(grid, coordinate, displayOffset);

            for (int y = grid.MinimumCellY; y <= grid.MaximumCellY; y++)
            {
                for (int x = grid.MinimumCellX; x <= grid.MaximumCellX; x++)
                {
                    if (!grid.IsCellBlocked(x, y))
                    {
                        continue;
                    }

                    if (visitedCells.Count >= maximumGridCells)
                    {
                        return;
                    }

                    var key = new CellKey(plane, x, y, size, coordinate);
                    if (!visitedCells.Add(key))
                    {
                        continue;
                    }

                    Vector3 center = MovementPlaneUtility.PlanarToWorld(
                        new Vector2(x * size, y * size),
                        coordinate,
                        plane)
                        + displayOffset;
                    AppendCellFill(center - GetDisplayOffset(plane, 0.002f), size * 0.9f, plane, blockedGridColor);
                }
            }
        }

        /// <summary>
        /// Lines are placed on half-cell boundaries. For MinimumCellX 0, MaximumCellX 2 and size 1,
        /// vertical lines fall at −0.5, 0.5, 1.5 and 2.5: four lines bounding three columns. Each
        /// spans the full depth range (MinimumCellY − 0.5)·size to (MaximumCellY + 0.5)·size.
        /// </summary>
        private void AppendBakedGridLattice(
            BakedPlanarNavigationGrid grid,
            float planeCoordinate,
            Vector3 displayOffset)
        {
            float size = grid.CellSize;
            float minimumAxis = (grid.MinimumCellX - 0.5f) * size;
            float maximumAxis = (grid.MaximumCellX + 0.5f) * size;
            float minimumDepth = (grid.MinimumCellY - 0.5f) * size;
            float maximumDepth = (grid.MaximumCellY + 0.5f) * size;
            ExplorationMovementPlane plane = grid.MovementPlane;

            for (int x = grid.MinimumCellX; x <= grid.MaximumCellX + 1; x++)
            {
                float axis = (x - 0.5f) * size;
                Vector3 start = MovementPlaneUtility.PlanarToWorld(
                    new Vector2(axis, minimumDepth),
                    planeCoordinate,
                    plane) + displayOffset;
                Vector3 end = MovementPlaneUtility.PlanarToWorld(
                    new Vector2(axis, maximumDepth),
                    planeCoordinate,
                    plane) + displayOffset;
                AddLine(start, end, walkableGridColor);
            }

            for (int y = grid.MinimumCellY; y <= grid.MaximumCellY + 1; y++)
            {
                float depth = (y - 0.5f) * size;
                Vector3 start = MovementPlaneUtility.PlanarToWorld(
                    new Vector2(minimumAxis, depth),
                    planeCoordinate,
                    plane) + displayOffset;
                Vector3 end = MovementPlaneUtility.PlanarToWorld(
                    new Vector2(maximumAxis, depth),
                    planeCoordinate,
                    plane) + displayOffset;
                AddLine(start, end, walkableGridColor);
            }
        }

        /// <summary>
        /// 绘制 Phase 2 代价地图热力图：从绿（低成本）到红（高成本）。
        /// </summary>
        private void AppendCostMap()
        {
            PhaseTwoCostMap costMap = CharacterSimplePathfinder.CostMap;
            if (costMap == null)
            {
                return;
            }

            int width = costMap.Width;
            int height = costMap.Height;
            int minCellX = costMap.MinCellX;
            int minCellY = costMap.MinCellY;
            float cellSize = costMap.CellSize;

            // 找出代价地图中的最大有限成本用于归一化
            int maxCost = 0;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int cost = costMap.GetCost(x + minCellX, y + minCellY);
                    if (cost != int.MaxValue && cost > maxCost)
                    {
                        maxCost = cost;
                    }
                }
            }

            if (maxCost == 0)
            {
                return;
            }

            // 找一个活跃的 BakedPlanarNavigationGrid 获取平面参数
            BakedPlanarNavigationGrid sourceGrid = null;
            foreach (var g in BakedPlanarNavigationGrid.AllActive)
            {
                if (g != null && g.isActiveAndEnabled && g.IsValid)
                {
                    sourceGrid = g;
                    break;
                }
            }

            if (sourceGrid == null)
            {
                return;
            }

            ExplorationMovementPlane plane = sourceGrid.MovementPlane;
            float planeCoordinate = sourceGrid.PlaneCoordinate;
            Vector3 displayOffset = GetDisplayOffset(plane, heightOffset + 0.005f);

            // 逐格绘制代价热力图
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // This stops the loop only when earlier stages have already filled
                    // visitedCells; the heat cells do not add to it.
                    if (visitedCells.Count >= maximumGridCells)
                    {
                        return;
                    }

                    int cellX = x + minCellX;
                    int cellY = y + minCellY;
                    int cost = costMap.GetCost(cellX, cellY);

                    if (cost == int.MaxValue || cost < 0)
                    {
                        continue; // 不可达格不画热力色
                    }

                    // 归一化 0~1
                    float normalised = maxCost > 0 ? (float)cost / maxCost : 0f;

                    // 绿(0) → 红(1)
                    Color costColor = Color.Lerp(
                        new Color(0.10f, 0.85f, 0.30f, 0.55f),   // 绿
                        new Color(1.00f, 0.05f, 0.05f, 0.75f),   // 红
                        normalised);

                    Vector3 center = MovementPlaneUtility.PlanarToWorld(
                        new Vector2(cellX * cellSize, cellY * cellSize),
                        planeCoordinate,
                        plane) + displayOffset;

                    AppendCellFill(center, cellSize * 0.85f, plane, costColor);
                }
            }
        }

        /// <summary>
        /// Has two modes. If the snapshot is backed by a live baked grid, only cells that the
        /// snapshot blocks but the baked grid does not are filled, because baked blocked cells were
        /// already drawn. Otherwise every cell gets an outline, and blocked cells also get a fill;
        /// this mode is skipped when baked grids were drawn.
        /// </summary>
        private void AppendGrid(CharacterSimplePathfinder source, bool allowRuntimeLattice)
        {
            if (!source.TryGetRuntimeDebugGrid(out PlanarAStarGrid grid, out PlanarNavigationSnapshot snapshot))
            {
                return;
            }

            // The snapshot is marked as visited before the mode checks. A snapshot skipped here is
            // therefore not retried by a later pathfinder that shares it within the same rebuild.
            if (!visitedSnapshots.Add(snapshot))
            {
                return;
            }

            ExplorationMovementPlane plane = source.DebugPlane;
            BakedPlanarNavigationGrid bakedGrid = snapshot.BakedGrid;
            bool usedBakedGrid = snapshot.UsesBakedGrid &&
                bakedGrid != null &&
                bakedGrid.isActiveAndEnabled &&
                bakedGrid.IsValid;

            if (!usedBakedGrid && !allowRuntimeLattice)
            {
                return;
            }

            // When available, the snapshot's baked search grid replaces the runtime grid, so the
            // loop walks cells indexed like the baked grid.
            if (usedBakedGrid && snapshot.TryGetBakedSearchGrid(out PlanarAStarGrid searchGrid))
            {
                grid = searchGrid;
            }

            // The baked grid's plane coordinate is used when one backs the snapshot. Otherwise the
            // pathfinder's own position gives the depth of the plane.
            float planeCoordinate = usedBakedGrid
                ? bakedGrid.PlaneCoordinate
                : MovementPlaneUtility.GetPlaneCoordinate(source.transform.position, plane);
            float cellSize = grid.CellSize;
            float half = cellSize * 0.5f;
            Vector3 displayOffset = GetDisplayOffset(plane, heightOffset);

            for (int y = grid.MinimumY; y <= grid.MaximumY; y++)
            {
                for (int x = grid.MinimumX; x <= grid.MaximumX; x++)
                {
                    if (visitedCells.Count >= maximumGridCells)
                    {
                        return;
                    }

                    Vector2 planarCenter = grid.CellCenter(x, y);
                    bool blocked = snapshot.BlocksCell(planarCenter, half);

                    if (usedBakedGrid)
                    {
                        if (!blocked || bakedGrid.IsCellBlocked(x, y))
                        {
                            continue;
                        }

                        // Built with the same key fields as AppendBakedGrid, so a cell shared by
                        // several snapshots of the same grid is filled once.
                        var bakedKey = new CellKey(plane, x, y, cellSize, planeCoordinate);
                        if (!visitedCells.Add(bakedKey))
                        {
                            continue;
                        }

                        Vector3 center = MovementPlaneUtility.PlanarToWorld(
                            planarCenter,
                            planeCoordinate,
                            plane) + displayOffset;
                        AppendCellFill(center - GetDisplayOffset(plane, 0.002f), cellSize * 0.9f, plane, blockedGridColor);
                        continue;
                    }

                    var key = new CellKey(plane, x, y, cellSize, planeCoordinate);
                    if (!visitedCells.Add(key))
                    {
                        continue;
                    }

                    Vector3 lazyCenter = MovementPlaneUtility.PlanarToWorld(planarCenter, planeCoordinate, plane) + displayOffset;
                    Color color = blocked ? blockedGridColor : walkableGridColor;
                    AppendCellOutline(lazyCenter, cellSize, plane, color);
                    if (blocked)
                    {
                        AppendCellFill(lazyCenter - GetDisplayOffset(plane, 0.002f), cellSize * 0.9f, plane, blockedGridColor);
                    }
                }
            }
        }

        /// <summary>
        /// With waypoints, it draws from DebugRouteOrigin through the remaining path points,
        /// starting at the current waypoint. The start index is clamped to [1, Count−1]. Example:
        /// with 5 points and index 3, the segments are origin→p3 and p3→p4; index 0 starts at p1
        /// and index 9 at p4. Without waypoints it draws one segment to DebugRouteTarget, coloured
        /// by route state.
        /// </summary>
        private void AppendPath(CharacterSimplePathfinder source)
        {
            ExplorationMovementPlane plane = source.DebugPlane;
            float planeCoordinate = MovementPlaneUtility.GetPlaneCoordinate(source.transform.position, plane);
            Vector3 displayOffset = GetDisplayOffset(plane, heightOffset + 0.012f);
            Vector3 previous = MovementPlaneUtility.PlanarToWorld(source.DebugRouteOrigin, planeCoordinate, plane) + displayOffset;

            if (source.HasWaypoint && source.PathPoints.Count > 1)
            {
                int start = Mathf.Clamp(source.CurrentWaypointIndex, 1, source.PathPoints.Count - 1);
                for (int i = start; i < source.PathPoints.Count; i++)
                {
                    Vector3 current = MovementPlaneUtility.PlanarToWorld(source.PathPoints[i], planeCoordinate, plane) + displayOffset;
                    AddLine(previous, current, aStarPathColor);
                    previous = current;
                }

                renderedPathCount++;
                return;
            }

            Vector3 target = MovementPlaneUtility.PlanarToWorld(source.DebugRouteTarget, planeCoordinate, plane) + displayOffset;
            AddLine(previous, target, source.RouteBlocked ? ResolveBlockedPathColor(source) : directPathColor);
            renderedPathCount++;
        }

        /// <summary>
        /// The search result takes priority. Waiting states are checked only for results not
        /// listed, such as success or no search, and anything else blocked gets the generic blocked
        /// colour.
        /// </summary>
        private Color ResolveBlockedPathColor(CharacterSimplePathfinder source)
        {
            switch (source.LastSearchResult)
            {
                case PlanarAStarSearchResult.NodeLimitReached:
                    return nodeLimitPathColor;
                case PlanarAStarSearchResult.InvalidGrid:
                case PlanarAStarSearchResult.StartOutsideGrid:
                case PlanarAStarSearchResult.TargetOutsideGrid:
                    return outsideGridPathColor;
                case PlanarAStarSearchResult.OpenSetExhausted:
                    return failedPathColor;
                default:
                    if (source.SearchState == CharacterPathSearchState.WaitingForRetryCooldown ||
                        source.SearchState == CharacterPathSearchState.WaitingForSearchBudget)
                    {
                        return waitingPathColor;
                    }

                    return blockedPathColor;
            }
        }

        /// <summary>
        /// Connects a→b→c→d→a, so each outline adds four segments, or eight line vertices.
        /// </summary>
        private void AppendCellOutline(Vector3 center, float size, ExplorationMovementPlane plane, Color color)
        {
            float half = size * 0.5f;
            GetCellCorners(center, half, plane, out Vector3 a, out Vector3 b, out Vector3 c, out Vector3 d);
            AddLine(a, b, color);
            AddLine(b, c, color);
            AddLine(c, d, color);
            AddLine(d, a, color);
        }

        /// <summary>
        /// Splits the quad into triangles (a, b, c) and (a, c, d) that share the a–c diagonal.
        /// Indices are offset by the current vertex count so quads from earlier calls are not
        /// referenced.
        /// </summary>
        private void AppendCellFill(Vector3 center, float size, ExplorationMovementPlane plane, Color color)
        {
            float half = size * 0.5f;
            GetCellCorners(center, half, plane, out Vector3 a, out Vector3 b, out Vector3 c, out Vector3 d);
            int baseIndex = fillVertices.Count;

            fillVertices.Add(a);
            fillVertices.Add(b);
            fillVertices.Add(c);
            fillVertices.Add(d);
            fillColors.Add(color);
            fillColors.Add(color);
            fillColors.Add(color);
            fillColors.Add(color);
            fillIndices.Add(baseIndex);
            fillIndices.Add(baseIndex + 1);
            fillIndices.Add(baseIndex + 2);
            fillIndices.Add(baseIndex);
            fillIndices.Add(baseIndex + 2);
            fillIndices.Add(baseIndex + 3);
        }

        private void AddLine(Vector3 start, Vector3 end, Color color)
        {
            int baseIndex = lineVertices.Count;
            lineVertices.Add(start);
            lineVertices.Add(end);
            lineColors.Add(color);
            lineColors.Add(color);
            lineIndices.Add(baseIndex);
            lineIndices.Add(baseIndex + 1);
        }

        /// <summary>
        /// WorldXZ offsets along X and Z; every other plane value is treated as the XY plane.
        /// </summary>
        private static void GetCellCorners(
            Vector3 center,
            float half,
            ExplorationMovementPlane plane,
            out Vector3 a,
            out Vector3 b,
            out Vector3 c,
            out Vector3 d)
        {
            if (plane == ExplorationMovementPlane.WorldXZ)
            {
                a = center + new Vector3(-half, 0f, -half);
                b = center + new Vector3(-half, 0f, half);
                c = center + new Vector3(half, 0f, half);
                d = center + new Vector3(half, 0f, -half);
                return;
            }

            a = center + new Vector3(-half, -half, 0f);
            b = center + new Vector3(-half, half, 0f);
            c = center + new Vector3(half, half, 0f);
            d = center + new Vector3(half, -half, 0f);
        }

        /// <summary>
        /// Gives "above the plane": up for WorldXZ, and toward negative Z for the other planes.
        /// </summary>
        private static Vector3 GetDisplayOffset(ExplorationMovementPlane plane, float distance)
        {
            return plane == ExplorationMovementPlane.WorldXZ
                ? Vector3.up * distance
                : Vector3.back * distance;
        }

        /// <summary>
        /// Does not reset renderedCellCount, so the last value stays readable until the rebuild
        /// finishes and overwrites it.
        /// </summary>
        private void ClearBuildBuffers()
        {
            visitedCells.Clear();
            visitedSnapshots.Clear();
            lineVertices.Clear();
            lineColors.Clear();
            lineIndices.Clear();
            fillVertices.Clear();
            fillColors.Clear();
            fillIndices.Clear();
            renderedPathCount = 0;
        }

        /// <summary>
        /// Only the GPU meshes and counters are cleared. The build lists keep their old contents
        /// until the next rebuild clears them.
        /// </summary>
        private void ClearMeshes()
        {
            lineMesh?.Clear();
            fillMesh?.Clear();
            renderedCellCount = 0;
            renderedPathCount = 0;
        }

        /// <summary>
        /// Clearing first removes the old index buffer before new vertices arrive. Empty vertex
        /// lists leave the mesh empty, which LateUpdate's vertexCount check skips. Bounds are
        /// computed once at the end instead of during SetIndices.
        /// </summary>
        private static void ApplyMesh(
            Mesh mesh,
            List<Vector3> vertices,
            List<Color> colors,
            List<int> indices,
            MeshTopology topology)
        {
            if (mesh == null)
            {
                return;
            }

            mesh.Clear();
            if (vertices.Count == 0)
            {
                return;
            }

            mesh.SetVertices(vertices);
            mesh.SetColors(colors);
            mesh.SetIndices(indices, topology, 0, false);
            mesh.RecalculateBounds();
        }

        /// <summary>
        /// Destroy is used in play mode and DestroyImmediate outside it, because deferred
        /// destruction is not available in edit mode.
        /// </summary>
        private static void DestroyRuntimeObject(Object target)
        {
            if (target == null)
            {
                return;
            }

            if (Application.isPlaying)
            {
                Destroy(target);
            }
            else
            {
                DestroyImmediate(target);
            }
        }

        /// <summary>
        /// Float fields are rounded to thousandths so that nearly equal values match. Cell size 0.5
        /// becomes 500, and plane coordinates 1.0004 and 1.0 both become 1000 and so compare equal.
        /// </summary>
        private readonly struct CellKey : System.IEquatable<CellKey>
        {
            public CellKey(ExplorationMovementPlane plane, int x, int y, float cellSize, float planeCoordinate)
            {
                Plane = plane;
                X = x;
                Y = y;
                CellSizeMillimeters = Mathf.RoundToInt(cellSize * 1000f);
                PlaneMillimeters = Mathf.RoundToInt(planeCoordinate * 1000f);
            }

            private ExplorationMovementPlane Plane { get; }

            private int X { get; }

            private int Y { get; }

            private int CellSizeMillimeters { get; }

            private int PlaneMillimeters { get; }

            public bool Equals(CellKey other)
            {
                return Plane == other.Plane &&
                    X == other.X &&
                    Y == other.Y &&
                    CellSizeMillimeters == other.CellSizeMillimeters &&
                    PlaneMillimeters == other.PlaneMillimeters;
            }

            public override bool Equals(object obj)
            {
                return obj is CellKey other && Equals(other);
            }

            public override int GetHashCode()
            {
                // Combines the fields with multiply-by-397 and XOR. unchecked lets the
                // multiplication wrap instead of throwing on overflow.
                unchecked
                {
                    int hash = (int)Plane;
                    hash = hash * 397 ^ X;
                    hash = hash * 397 ^ Y;
                    hash = hash * 397 ^ CellSizeMillimeters;
                    hash = hash * 397 ^ PlaneMillimeters;
                    return hash;
                }
            }
        }

        /// <summary>
        /// Runs before the first scene loads, so a reference left from a previous play session is
        /// not reused when domain reload is skipped.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStaticState()
        {
            instance = null;
        }
    }
}
