/*
 * Steers one character across a planar movement plane: each ResolveDirection call returns a unit
 * direction. That direction points straight at the target when the cached navigation snapshot
 * finds the segment clear, and at the next node of a searched path otherwise. RebuildPath searches
 * in stages: A* over a baked or padded grid, then, with phase two enabled, a trace down a shared
 * cost map that flows toward the base objective, then an A* pass that crosses barricades at a
 * weighted cost. Static state is shared by every active instance: the registry, a per-frame search
 * budget, the cost map (advanced one compute step per frame) and diagnostic counters. Barricade
 * change events clear every instance's route and stagger their next checks. The gizmo methods draw
 * whatever route and grid the last update left in the fields.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Fenberio.Combat;
using Fenberio.Core;
using Unity.Profiling;
using UnityEngine;

namespace Fenberio.Exploration
{
    /// <summary>
    /// A* path search, waypoint following, obstacle-aware detour, and debug drawing.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Character/Character A Star Pathfinder")]
    public sealed class CharacterSimplePathfinder : MonoBehaviour
    {
        /// <summary>
        /// Clearance passed to PlanarNavigationWorld.GetSnapshot together with the cell size, so it
        /// shapes which cells and segments the snapshot reports as blocked.
        /// </summary>
        [Header("A* Pathfinding")]
        [SerializeField, Min(0f), InspectorName("Agent Padding"),
                Tooltip("Extra clearance maintained between the route and obstacles.")]
        private float agentPadding = 0.12f;

        [SerializeField, InspectorName("Ignore Barricades"),
                Tooltip("开启后寻路完全忽略栅栏：LoS 与 A* 都把栅栏当不存在，只绕山体等硬障碍。供 Boss 等破墙直进单位使用。")]
        private bool ignoreBarricades;

        /// <summary>
        /// Used as the A* cell size, and half of it is the probe radius for every cell-blocking and
        /// barricade-penalty query in this class.
        /// </summary>
        [SerializeField, Min(0.05f), InspectorName("Grid Cell Size"),
                Tooltip("World size of each A* grid cell. Smaller values are more precise but cost more CPU time.")]
        private float gridCellSize = 0.4f;

        /// <summary>
        /// Starting size of the padded search area when no baked grid is available; a failed search
        /// doubles it up to Maximum Search Padding.
        /// </summary>
        [SerializeField, Min(0.1f), InspectorName("Initial Search Padding"),
                Tooltip("Fallback search padding used only when no matching baked navigation grid exists.")]
        private float initialSearchPadding = 3f;

        [SerializeField, Min(0.1f), InspectorName("Maximum Search Padding"),
                Tooltip("Fallback maximum padding used only when no matching baked navigation grid exists.")]
        private float maximumSearchPadding = 12f;

        [SerializeField, Min(32), InspectorName("Maximum Expanded Nodes"),
                Tooltip("Maximum A* nodes expanded in one search attempt.")]
        private int maximumExpandedNodes = 6000;

        [SerializeField, Min(0.05f), InspectorName("Waypoint Tolerance"),
                Tooltip("Distance at which the current path node is considered reached.")]
        private float waypointTolerance = 0.12f;

        /// <summary>
        /// Applied only in the last-resort A* pass that walks through barricades, and, taken from
        /// the first registered instance, as the penalty for the shared cost map.
        /// </summary>
        [SerializeField, Min(0f), InspectorName("Barricade Path Penalty"),
                Tooltip("Multiplier applied to A* step cost for cells containing barricades. Higher values make A* prefer going around barricades.")]
        private float barricadePathPenalty = 10f;

        [SerializeField, InspectorName("Enable Phase Two"),
                Tooltip("阶段1无路时是否回退到阶段2：全图代价地图（方向恒指向基地）+ 穿栅栏 A*。怪物/Boss 启用；玩家等以任意目标移动的单位必须关闭，否则目标不可达时会错误地朝基地走。")]
        private bool enablePhaseTwo = true;

        /// <summary>
        /// Passed to the phase-one A* calls only; the barricade-crossing fallback always passes -1.
        /// </summary>
        [SerializeField, Min(-1f), InspectorName("Nearest Blocked Target Fallback Range"),
                Tooltip("目标点被障碍投影覆盖（家、宝箱）时，A* 失败后回退\"走到距目标最近的可走格\"的最大允许距离。-1 表示禁用回退（保持失败）。")]
        private float nearestBlockedTargetFallbackRange = -1f;

        [SerializeField, Min(0.05f), InspectorName("Repath Interval"),
                Tooltip("Minimum delay between two full A* searches.")]
        private float repathInterval = 0.2f;

        [SerializeField, Min(0.05f), InspectorName("Line Of Sight Check Interval"),
                Tooltip("Delay between obstacle line checks. These checks are staggered across enemies.")]
        private float lineOfSightCheckInterval = 0.2f;

        [SerializeField, Min(0.1f), InspectorName("Failed Repath Interval"),
                Tooltip("Delay before retrying after A* cannot find a route.")]
        private float failedRepathInterval = 2f;

        /// <summary>
        /// Each caller compares the shared static counter against its own value, so instances with
        /// different settings see different limits within the same frame.
        /// </summary>
        [SerializeField, Range(1, 16), InspectorName("Maximum Searches Per Frame"),
                Tooltip("Global A* budget shared by all characters to prevent spawn-frame spikes.")]
        private int maximumSearchesPerFrame = 1;

        /// <summary>
        /// Compared against the target's movement since the last call; ResolveDirection raises it
        /// to at least half a grid cell before use.
        /// </summary>
        [SerializeField, Min(0f), InspectorName("Target Repath Distance"),
                Tooltip("Rebuild the path after the target moves at least this distance.")]
        private float targetRepathDistance = 0.3f;

        [Header("Debug")]
        [SerializeField]
        private FeatureDebugSettings debug = new FeatureDebugSettings();

        [SerializeField, Min(0f), Tooltip("Route height above the movement plane.")]
        private float debugHeightOffset = 0.06f;

        [SerializeField, Min(0.01f), Tooltip("Size of path node and target markers.")]
        private float debugPointRadius = 0.08f;

        [SerializeField, Tooltip("Draw the unsmoothed A* cell route in addition to the final route.")]
        private bool drawRawGridPath;

        [SerializeField, Tooltip("Draw the current A* search area when this character is selected, including direct routes that have not started A* yet.")]
        private bool drawSearchGrid = true;

        [SerializeField, Min(64),
                Tooltip("Safety limit for editor grid gizmos. Increase this when inspecting a very large search area.")]
        private int maximumDebugGridCells = 12000;

        [SerializeField] private Color directRouteColor = new Color(0.2f, 1f, 0.35f, 0.95f);
        [SerializeField] private Color pathRouteColor = new Color(0.15f, 0.9f, 1f, 0.95f);
        [SerializeField] private Color rawGridRouteColor = new Color(0.75f, 0.75f, 0.75f, 0.45f);
        [SerializeField] private Color blockedRouteColor = new Color(1f, 0.35f, 0.15f, 0.45f);
        [SerializeField] private Color walkableGridColor = new Color(0.15f, 0.85f, 1f, 0.22f);
        [SerializeField] private Color blockedGridColor = new Color(1f, 0.12f, 0.08f, 0.48f);

        /// <summary>
        /// Profiler scopes that wrap the line-of-sight test and the whole staged search, so each
        /// can be timed on its own.
        /// </summary>
        private static readonly ProfilerMarker LineOfSightMarker = new ProfilerMarker("Fenberio.Navigation.LineOfSight");
        private static readonly ProfilerMarker PathSearchMarker = new ProfilerMarker("Fenberio.Navigation.AStarSearch");
        /// <summary>
        /// Registry of enabled instances, filled in OnEnable and emptied in OnDisable; the
        /// barricade event handler walks it and EnsureCostMap reads cost-map settings from its
        /// first entry.
        /// </summary>
        private static readonly List<CharacterSimplePathfinder> ActiveInstances = new List<CharacterSimplePathfinder>();
        /// <summary>
        /// Frame stamp and counter for the shared search budget; the counter restarts when
        /// TryAcquireSearchBudget sees a new frame number.
        /// </summary>
        private static int searchBudgetFrame = -1;
        private static int searchesThisFrame;

        /// <summary>
        /// Step table indexed by the direction byte the cost map stores per cell: entries 0 to 3
        /// are axis steps and entries 4 to 7 are diagonals.
        /// </summary>
        private static readonly Vector2Int[] CostMapNeighbourOffsets =
        {
            new Vector2Int(1, 0),
            new Vector2Int(-1, 0),
            new Vector2Int(0, 1),
            new Vector2Int(0, -1),
            new Vector2Int(1, 1),
            new Vector2Int(1, -1),
            new Vector2Int(-1, 1),
            new Vector2Int(-1, -1),
        };

        /// <summary>
        /// Smoothed path that the character follows; index 0 is never used as a waypoint, because
        /// SetFirstWaypoint starts at index 1.
        /// </summary>
        private readonly List<Vector2> pathPoints = new List<Vector2>();
        /// <summary>
        /// Unsmoothed cell route from the last search; barricade queries on the phase-two path and
        /// the raw-route gizmo read it.
        /// </summary>
        private readonly List<Vector2> rawPathPoints = new List<Vector2>();
        /// <summary>
        /// Reused scratch list for TryGetFirstBarricadeOnCurrentRoute, so the query allocates no
        /// list per call.
        /// </summary>
        private readonly List<Vector2> routeQueryPoints = new List<Vector2>();

        /// <summary>
        /// Current steering point, copied from pathPoints[waypointIndex]; hasWaypoint is false and
        /// the index is -1 whenever no path node remains.
        /// </summary>
        private Vector2 waypoint;
        private bool hasWaypoint;
        private int waypointIndex = -1;

        /// <summary>
        /// Countdown timers in seconds, decremented by Time.deltaTime in ResolveDirection and
        /// clamped at zero.
        /// </summary>
        private float repathCooldown;
        private float lineOfSightCooldown;

        /// <summary>
        /// Target and plane the current path was built for; ResolveDirection compares them with new
        /// requests to decide whether the path is stale.
        /// </summary>
        private Vector2 pathTarget;
        private ExplorationMovementPlane pathPlane;
        private bool hasPathTarget;
        /// <summary>
        /// False until the first line-of-sight check, and reset after any settings change or
        /// barricade event, which forces an immediate recheck on the next update.
        /// </summary>
        private bool hasRoutingState;
        /// <summary>
        /// Result of the latest straight-line test from origin to target; while false,
        /// ResolveDirection returns the direct direction and no path is kept.
        /// </summary>
        private bool routeBlocked;
        /// <summary>
        /// Obstacle revision the cached snapshot was taken at; -1 forces a fresh snapshot and
        /// counts as a geometry change on the next update.
        /// </summary>
        private int observedNavigationRevision = -1;
        private ExplorationMovementPlane navigationPlane;
        private PlanarNavigationSnapshot navigationSnapshot;

        /// <summary>
        /// Inputs of the last ResolveDirection call, kept for gizmos and debug queries; debugTarget
        /// also serves as the previous target when deciding targetChanged.
        /// </summary>
        private Vector2 debugOrigin;
        private Vector2 debugTarget;
        private ExplorationMovementPlane debugPlane;
        private CharacterObstacle debugBlockingObstacle;
        private bool hasDebugRoute;
        private bool lastSearchSucceeded;

        // ---- Phase 2 state ----
        private bool phaseOneFailed;         // 阶段1本次未找到路（每次新A*求解重置）
        private bool phaseTwoForced;         // 阶段1失败且启用阶段2时置位，直达或需要重建时清除
        /// <summary>
        /// Frame in which the shared cost map last ran a compute step; -1 lets the next
        /// StepCostMapCompute run at once.
        /// </summary>
        private static int s_costMapComputeFrame = -1;
        private static PhaseTwoCostMap s_costMap;
        internal static PhaseTwoCostMap CostMap => s_costMap;
        /// <summary>
        /// One counter per search-result slot for slots 0 to 10; results whose integer value falls
        /// outside that range are neither counted nor reported.
        /// </summary>
        private static readonly int[] SearchResultCounts = new int[11];
        /// <summary>
        /// Running node total for the current search series; it resets only when a series restarts,
        /// so repeated attempts at widening padding add up.
        /// </summary>
        private int lastExpandedNodes;
        private PlanarAStarGrid lastSearchGrid;
        /// <summary>
        /// Padding the next fallback-grid search will use; ClearPath sets it to zero, which is
        /// below the starting padding, so the next RebuildPath restarts the series.
        /// </summary>
        private float pendingSearchPadding;
        private CharacterPathSearchState searchState;
        private PlanarAStarSearchResult lastSearchResult;
        private bool lastSearchUsedBakedGrid;
        private static int totalLineOfSightChecks;
        private static int totalSearchAttempts;
        private static int totalFailedSearchAttempts;
        private static long totalExpandedNodes;

        public bool HasWaypoint => hasWaypoint;

        public static IReadOnlyList<CharacterSimplePathfinder> AllActive => ActiveInstances;
        public Vector2 Waypoint => waypoint;
        // ---- Diagnostics ----
        public IReadOnlyList<Vector2> PathPoints => pathPoints;
        public IReadOnlyList<Vector2> RawPathPoints => rawPathPoints;
        public int CurrentWaypointIndex => waypointIndex;
        public bool LastSearchSucceeded => lastSearchSucceeded;
        public bool PhaseOneFailed => phaseOneFailed;
        public bool PhaseTwoForced => phaseTwoForced;
        public int LastExpandedNodes => lastExpandedNodes;
        public CharacterPathSearchState SearchState => searchState;
        public PlanarAStarSearchResult LastSearchResult => lastSearchResult;
        public bool LastSearchUsedBakedGrid => lastSearchUsedBakedGrid;
        public PlanarAStarGrid LastSearchGrid => lastSearchGrid;
        public string SearchStatusDescription => GetSearchStatusDescription(searchState, lastSearchResult);

        public static int GetSearchResultCount(PlanarAStarSearchResult result)
        {
            // Reads the counter RebuildPath increments; an out-of-range result value yields 0
            // instead of throwing.
            int index = (int)result;
            return index >= 0 && index < SearchResultCounts.Length ? SearchResultCounts[index] : 0;
        }

        public static string GetSearchStatusDescription(
            CharacterPathSearchState state,
            PlanarAStarSearchResult result)
        {
            // The failed state defers to the result text, so the reason A* gave up is shown
            // instead of a generic failure label.
            switch (state)
            {
                case CharacterPathSearchState.Direct:
                    return "直达";
                case CharacterPathSearchState.FollowingPath:
                    return "沿 A* 路径移动";
                case CharacterPathSearchState.WaitingForRetryCooldown:
                    return "等待重试冷却";
                case CharacterPathSearchState.WaitingForSearchBudget:
                    return "等待每帧搜索预算";
                case CharacterPathSearchState.Failed:
                    return GetSearchResultDescription(result);
                default:
                    return state.ToString();
            }
        }

        public static string GetSearchResultDescription(PlanarAStarSearchResult result)
        {
            switch (result)
            {
                case PlanarAStarSearchResult.NotRun:
                    return "尚未执行 A*";
                case PlanarAStarSearchResult.Success:
                    return "A* 成功";
                case PlanarAStarSearchResult.InvalidGrid:
                    return "搜索网格无效";
                case PlanarAStarSearchResult.StartOutsideGrid:
                    return "起点超出烘焙网格";
                case PlanarAStarSearchResult.TargetOutsideGrid:
                    return "目标超出烘焙网格";
                case PlanarAStarSearchResult.StartBlocked:
                    return "起点位于障碍格";
                case PlanarAStarSearchResult.TargetBlocked:
                    return "目标位于障碍格";
                case PlanarAStarSearchResult.SameCellSegmentBlocked:
                    return "同一格内的终段受阻";
                case PlanarAStarSearchResult.NodeLimitReached:
                    return "达到节点展开上限";
                case PlanarAStarSearchResult.OpenSetExhausted:
                    return "开放集耗尽，没有可达路径";
                case PlanarAStarSearchResult.NearestToBlockedTarget:
                    return "目标被障碍覆盖，已回退最近可达路径";
                default:
                    return result.ToString();
            }
        }
        /// <summary>
        /// These getters apply the same lower bounds as SanitizeSettings, so callers get clamped
        /// values even before Awake or OnValidate has run.
        /// </summary>
        public float AgentPadding => Mathf.Max(0f, agentPadding);
        public bool IgnoreBarricades => ignoreBarricades;
        public float GridCellSize => Mathf.Max(0.05f, gridCellSize);
        /// <summary>
        /// Padding is never smaller than one grid cell, and the maximum is never smaller than the
        /// initial value.
        /// </summary>
        public float InitialSearchPadding => Mathf.Max(GridCellSize, initialSearchPadding);
        public float MaximumSearchPadding => Mathf.Max(InitialSearchPadding, maximumSearchPadding);
        public int MaximumExpandedNodes => Mathf.Max(32, maximumExpandedNodes);
        public bool HasDebugRoute => hasDebugRoute;
        public bool RouteBlocked => routeBlocked;
        public Vector2 DebugRouteOrigin => debugOrigin;
        public Vector2 DebugRouteTarget => debugTarget;
        public CharacterObstacle DebugBlockingObstacle => debugBlockingObstacle;
        public ExplorationMovementPlane DebugPlane => debugPlane;
        public static int TotalLineOfSightChecks => totalLineOfSightChecks;
        public static int TotalSearchAttempts => totalSearchAttempts;
        public static int TotalFailedSearchAttempts => totalFailedSearchAttempts;
        public static long TotalExpandedNodes => totalExpandedNodes;

        private void OnEnable()
        {
            // The Contains check keeps the registry free of duplicates if OnEnable runs twice
            // without OnDisable in between.
            if (!ActiveInstances.Contains(this))
            {
                ActiveInstances.Add(this);
            }

            // Removing before adding leaves exactly one subscription of the static handler,
            // however many instances are enabled.
            CharacterObstacle.BarricadeChanged -= HandleBarricadeChanged;
            CharacterObstacle.BarricadeChanged += HandleBarricadeChanged;
        }

        private void Awake()
        {
            // Settings are cleaned before they feed the cooldown phase below.
            SanitizeSettings();

            // 同样交错其初始 cooldown：寻路器并不全都同时出现，但同属一帧内
            // 也能摊开几次初始 A* 搜索与首次视线检查。
            float phase = Mathf.Abs(GetInstanceID() % 997) / 997f;
            // Example: an instance ID of -12345 gives -381 from the modulo, so phase is about
            // 0.382 and the first check waits about 38% of the resolved interval.
            lineOfSightCooldown = PerformanceModePreferences.ResolveNavigationInterval(lineOfSightCheckInterval) * phase;
            repathCooldown = PerformanceModePreferences.ResolveNavigationInterval(repathInterval) * phase;
        }

        private void OnValidate()
        {
            SanitizeSettings();
            navigationSnapshot = null;
            observedNavigationRevision = -1;
            // Invalidate the cached snapshot so Inspector edits are picked up on the next update.
            // hasPathTarget is intentionally kept so the current route keeps being followed.
        }

        /// <summary>
        /// Runs in two passes: non-positive values first fall back to their defaults, then every
        /// value is clamped to its minimum. For example, gridCellSize 0 becomes 0.4, and
        /// initialSearchPadding 0 becomes 3 and then at least gridCellSize. Fields the first pass
        /// doesn't cover, such as waypointTolerance or repathInterval, go straight to their minimum
        /// of 0.05 when set to zero.
        /// </summary>
        private void SanitizeSettings()
        {
            if (gridCellSize <= 0f)
            {
                gridCellSize = 0.4f;
            }

            if (initialSearchPadding <= 0f)
            {
                initialSearchPadding = 3f;
            }

            if (maximumSearchPadding <= 0f)
            {
                maximumSearchPadding = 12f;
            }

            if (maximumExpandedNodes <= 0)
            {
                maximumExpandedNodes = 6000;
            }

            if (targetRepathDistance <= 0f)
            {
                targetRepathDistance = 0.3f;
            }

            if (lineOfSightCheckInterval <= 0f)
            {
                lineOfSightCheckInterval = 0.2f;
            }

            if (failedRepathInterval <= 0f)
            {
                failedRepathInterval = 2f;
            }

            if (maximumSearchesPerFrame <= 0)
            {
                maximumSearchesPerFrame = 1;
            }

            agentPadding = Mathf.Max(0f, agentPadding);
            gridCellSize = Mathf.Max(0.05f, gridCellSize);
            initialSearchPadding = Mathf.Max(gridCellSize, initialSearchPadding);
            maximumSearchPadding = Mathf.Max(initialSearchPadding, maximumSearchPadding);
            maximumExpandedNodes = Mathf.Max(32, maximumExpandedNodes);
            waypointTolerance = Mathf.Max(0.05f, waypointTolerance);
            repathInterval = Mathf.Max(0.05f, repathInterval);
            lineOfSightCheckInterval = Mathf.Max(0.05f, lineOfSightCheckInterval);
            failedRepathInterval = Mathf.Max(0.1f, failedRepathInterval);
            maximumSearchesPerFrame = Mathf.Clamp(maximumSearchesPerFrame, 1, 16);
            targetRepathDistance = Mathf.Max(0.01f, targetRepathDistance);
            debugPointRadius = Mathf.Max(0.01f, debugPointRadius);
            maximumDebugGridCells = Mathf.Max(64, maximumDebugGridCells);
        }

        /// <summary>
        /// Called once per movement update by the owner. Returns a unit vector toward the target, a
        /// unit vector toward the current waypoint, or zero when the line is blocked and no
        /// waypoint exists yet. The order matters: cooldowns tick and passed waypoints are consumed
        /// before the snapshot is refreshed and line of sight is tested.
        /// </summary>
        public Vector2 ResolveDirection(
            Vector2 origin,
            Vector2 target,
            ExplorationMovementPlane plane)
        {
            // Advances the shared cost map before any query, so computation continues even on
            // frames where this character needs no search.
            StepCostMapCompute();
            bool movementPlaneChanged = hasRoutingState && debugPlane != plane;
            // This is a distance that is squared below. Example: targetRepathDistance 0.3 and
            // gridCellSize 0.4 give max(0.3, 0.2) = 0.3, so the target must move 0.3 units, a
            // squared distance of 0.09, to count as changed.
            float targetRepathSqr = Mathf.Max(targetRepathDistance, gridCellSize * 0.5f);
            bool targetChanged = !hasRoutingState ||
                                 movementPlaneChanged ||
                                 (debugTarget - target).sqrMagnitude >= targetRepathSqr * targetRepathSqr;

            // Stored after targetChanged is computed, because debugTarget holds the previous
            // target until this point.
            debugOrigin = origin;
            debugTarget = target;
            debugPlane = plane;
            hasDebugRoute = true;

            repathCooldown = Mathf.Max(0f, repathCooldown - Time.deltaTime);
            lineOfSightCooldown = Mathf.Max(0f, lineOfSightCooldown - Time.deltaTime);
            // Waypoints the character has already reached are skipped before any check, so blocked
            // tests and steering use the next node still ahead.
            AdvanceWaypoint(origin);

            int globalRevision = CharacterObstacle.NavigationRevision;
            // The snapshot is replaced when missing, when the plane changes or when the obstacle
            // revision moves; GetSnapshot also reports the revision it was built from.
            if (navigationSnapshot == null || navigationPlane != plane || observedNavigationRevision != globalRevision)
            {
                navigationSnapshot = PlanarNavigationWorld.GetSnapshot(
                    plane,
                    agentPadding,
                    gridCellSize,
                    out globalRevision);
                navigationPlane = plane;
            }

            // When observedNavigationRevision is -1, after OnValidate, OnDisable or a barricade
            // event, this is always true and forces a fresh line-of-sight check.
            bool geometryChanged = observedNavigationRevision != globalRevision;
            if (geometryChanged)
            {
                observedNavigationRevision = globalRevision;
                lineOfSightCooldown = 0f;
            }

            // While phase two is forced, the periodic timer alone never re-tests the line; only a
            // geometry change, a target change or a routing reset does.
            bool recheckLineOfSight = !hasRoutingState ||
                                      geometryChanged ||
                                      targetChanged ||
                                      (lineOfSightCooldown <= 0f && !phaseTwoForced);

            if (recheckLineOfSight)
            {
                lineOfSightCooldown = PerformanceModePreferences.ResolveNavigationInterval(lineOfSightCheckInterval);
                totalLineOfSightChecks++;
                using (LineOfSightMarker.Auto())
                {
                    // Barricade-ignoring units test only hard obstacles, and no blocking obstacle
                    // is reported for them.
                    if (ignoreBarricades)
                    {
                        routeBlocked = navigationSnapshot.BlocksSegmentIgnoringBarricades(origin, target);
                        debugBlockingObstacle = null;
                    }
                    else
                    {
                        routeBlocked = navigationSnapshot.TryBlocksSegment(
                            origin,
                            target,
                            out debugBlockingObstacle,
                            out float blockedT);
                    }
                }
                // Set only after a real check, so routeBlocked is never read before it has been
                // computed at least once.
                hasRoutingState = true;
            }

            if (!routeBlocked)
            {
                // An unobstructed line drops any stored path, so a later block starts from a new
                // search instead of resuming old nodes.
                if (hasWaypoint || hasPathTarget || pathPoints.Count > 0)
                {
                    ClearPath();
                }

                phaseOneFailed = false;
                phaseTwoForced = false;
                searchState = CharacterPathSearchState.Direct;
                lastSearchResult = PlanarAStarSearchResult.NotRun;
                lastSearchUsedBakedGrid = false;
                return NormalizedDirection(origin, target);
            }

            // Measured against the target the path was built for, not the previous frame's target,
            // so slow drift builds up until it crosses the threshold.
            bool pathTargetChanged = !hasPathTarget ||
                                     pathPlane != plane ||
                                     (pathTarget - target).sqrMagnitude >= targetRepathSqr * targetRepathSqr;

            // 只有"当前 waypoint 段穿过障碍"才值得重搜，
            // 且重搜前先直接走向 waypoint，绝不"先折返再找路"。
            bool waypointNowBlocked = hasWaypoint &&
                recheckLineOfSight &&
                navigationSnapshot.BlocksSegmentIgnoringBarricades(origin, waypoint);
            // A geometry change resets the two-phase flags and the padding series, but on its own
            // it doesn't trigger a search while the current waypoint is still reachable.
            bool mustRebuild = pathTargetChanged || waypointNowBlocked || geometryChanged;

            if (mustRebuild)
            {
                phaseTwoForced = false;  // 目标/栅栏变化后重启两阶段流程
                phaseOneFailed = false;  // 阶段1失败是对"目标+栅栏状态"的判定，任一变化都要重试
            }

            // A search runs only when no waypoint exists, the path target moved or the waypoint
            // segment became blocked, and only when both the repath cooldown and the frame budget
            // allow it.
            if (!hasWaypoint || pathTargetChanged || waypointNowBlocked)
            {
                if (repathCooldown > 0f)
                {
                    // During the cooldown a character that still has a waypoint keeps walking the
                    // old path, while one without a waypoint waits and gets a zero direction.
                    searchState = hasWaypoint
                        ? CharacterPathSearchState.FollowingPath
                        : CharacterPathSearchState.WaitingForRetryCooldown;
                }
                else if (!TryAcquireSearchBudget(maximumSearchesPerFrame))
                {
                    searchState = CharacterPathSearchState.WaitingForSearchBudget;
                }
                else
                {
                    // mustRebuild is passed as the series reset flag, so a new target or new
                    // geometry restarts at the small padding instead of the widened one.
                    RebuildPath(origin, target, plane, navigationSnapshot, mustRebuild);
                }
            }
            else if (hasWaypoint)
            {
                searchState = CharacterPathSearchState.FollowingPath;
            }

            if (!hasWaypoint)
            {
                // 直线已被判定受阻（routeBlocked），
                // 此时不再回落到穿障碍的直线方向，避免来回弹动。
                return Vector2.zero;
            }

            return NormalizedDirection(origin, waypoint);
        }

        /// <summary>Boss 等破墙单位的开关：变化时丢弃当前路径并重算。</summary>
        public void SetIgnoreBarricades(bool value)
        {
            // Setting the current value again keeps the route, so calling this every frame costs
            // nothing.
            if (ignoreBarricades == value)
            {
                return;
            }

            ignoreBarricades = value;
            // Clearing hasRoutingState makes the next ResolveDirection re-test the line with the
            // new barricade mode instead of reusing the old blocked flag.
            ClearPath();
            hasRoutingState = false;
        }

        /// <summary>一次性设置导航配置；任一项变化时丢弃当前路径并重算。</summary>
        public void SetNavigationProfile(
            bool ignoreBarricadesValue,
            bool enablePhaseTwoValue,
            float nearestBlockedTargetFallbackRangeValue)
        {
            // Values below -1 become -1, which keeps the disabled meaning; Mathf.Approximately
            // stops tiny float differences from counting as a change.
            nearestBlockedTargetFallbackRangeValue = Mathf.Max(-1f, nearestBlockedTargetFallbackRangeValue);
            bool changed = ignoreBarricades != ignoreBarricadesValue ||
                           enablePhaseTwo != enablePhaseTwoValue ||
                           !Mathf.Approximately(nearestBlockedTargetFallbackRange, nearestBlockedTargetFallbackRangeValue);
            ignoreBarricades = ignoreBarricadesValue;
            enablePhaseTwo = enablePhaseTwoValue;
            nearestBlockedTargetFallbackRange = nearestBlockedTargetFallbackRangeValue;
            if (changed)
            {
                ClearPath();
                hasRoutingState = false;
            }
        }

        /// <summary>
        /// Returns whether the straight line was blocked at the last check; the direction may be
        /// zero when it was blocked and no path node exists yet.
        /// </summary>
        public bool TryResolveDetour(
            Vector2 origin,
            Vector2 target,
            ExplorationMovementPlane plane,
            out Vector2 direction)
        {
            direction = ResolveDirection(origin, target, plane);
            return routeBlocked;
        }

        /// <summary>
        /// Resets all routing caches and search state. Call this after a teleport
        /// (e.g. building refresh, map re-initialization) so the next update recomputes a fresh path.
        /// </summary>
        public void ForceResetRoute()
        {
            // Returns early when nothing is cached, so repeated calls in the same state do no
            // work.
            if (!phaseTwoForced && !phaseOneFailed && !hasRoutingState && !hasPathTarget)
            {
                return;
            }

            phaseTwoForced = false;
            phaseOneFailed = false;
            ClearPath();
            hasRoutingState = false;
            routeBlocked = false;
            // A zero cooldown, together with hasRoutingState false, makes the next update re-test
            // the line at once; the cached snapshot stays.
            lineOfSightCooldown = 0f;
        }

        /// <summary>
        /// Refreshes the cached snapshot under the same rules as ResolveDirection but leaves
        /// observedNavigationRevision unchanged, so the next ResolveDirection still fetches a
        /// snapshot and treats it as a geometry change. A null snapshot reports the segment as
        /// clear.
        /// </summary>
        public bool IsSegmentBlocked(
            Vector2 origin,
            Vector2 target,
            ExplorationMovementPlane plane,
            out CharacterObstacle blockingObstacle)
        {
            blockingObstacle = null;
            int globalRevision = CharacterObstacle.NavigationRevision;
            if (navigationSnapshot == null ||
                navigationPlane != plane ||
                observedNavigationRevision != globalRevision)
            {
                navigationSnapshot = PlanarNavigationWorld.GetSnapshot(
                    plane,
                    agentPadding,
                    gridCellSize,
                    out globalRevision);
                navigationPlane = plane;
            }

            if (navigationSnapshot == null)
            {
                return false;
            }

            return navigationSnapshot.TryBlocksSegment(origin, target, out blockingObstacle, out _);
        }

        /// <summary>
        /// Returns the first barricade on the latest successful path. Point-to-point
        /// samples are intentionally not used, so a barricade hidden behind mountains/walls
        /// cannot be chosen by a straight-line test.
        /// </summary>
        public bool TryGetFirstBarricadeOnPhase2Path(out CharacterHealth barricade)
        {
            barricade = null;
            // Reads the raw route from the last successful search, whichever stage produced it,
            // and needs at least two points to form a segment.
            if (navigationSnapshot == null || !lastSearchSucceeded || rawPathPoints.Count < 2)
            {
                return false;
            }

            return navigationSnapshot.TryGetFirstBarricadeOnPath(rawPathPoints, out barricade);
        }

        /// <summary>
        /// Returns the first barricade on the route that is currently being followed from
        /// origin to destination. While a real waypoint route exists, this intentionally uses
        /// that route instead of a straight remaining-segment LOS query so obstacles hidden
        /// behind walls or mountains cannot be selected by a shortest direct path.
        /// </summary>
        public bool TryGetFirstBarricadeOnCurrentRoute(
            Vector2 origin,
            Vector2 destination,
            out CharacterHealth barricade)
        {
            // Builds a polyline from the character's position through the path nodes still ahead,
            // so the barricade reported is the first one along the way actually walked.
            barricade = null;
            if (navigationSnapshot == null)
            {
                return false;
            }

            routeQueryPoints.Clear();
            routeQueryPoints.Add(origin);
            if (hasWaypoint && pathPoints.Count >= 2)
            {
                // Starts at the current waypoint, and never below index 1, so nodes already passed
                // aren't tested again.
                for (int index = Mathf.Max(1, waypointIndex); index < pathPoints.Count; index++)
                {
                    routeQueryPoints.Add(pathPoints[index]);
                }
            }
            else
            {
                // Route preview can ask before the first A* result exists. Use the
                // destination as a provisional route; the next update replaces it with A*.
                routeQueryPoints.Add(destination);
            }

            // The count check guards the snapshot call; with the fallback branch the list always
            // holds two points.
            return routeQueryPoints.Count >= 2 &&
                   navigationSnapshot.TryGetFirstBarricadeOnPath(routeQueryPoints, out barricade);
        }

        /// <summary>
        /// Clears the debug route and the remembered search grid so no Gizmos are drawn for it.
        /// </summary>
        public void ClearDebugRoute()
        {
            // lastSearchGrid is reset too, so the debug grid falls back to a freshly created
            // search grid the next time a route is set.
            hasDebugRoute = false;
            debugBlockingObstacle = null;
            lastSearchGrid = default;
        }

        public bool TryGetRuntimeDebugGrid(
            out PlanarAStarGrid grid,
            out PlanarNavigationSnapshot snapshot)
        {
            // Without a stored search grid, a grid spanning the debug origin and target at the
            // initial padding is built, so a direct route can still be inspected.
            grid = default;
            snapshot = navigationSnapshot;
            if (!hasDebugRoute || snapshot == null)
            {
                return false;
            }

            grid = lastSearchGrid.IsValid
                ? lastSearchGrid
                : PlanarAStarPathfinder.CreateSearchGrid(
                    debugOrigin,
                    debugTarget,
                    gridCellSize,
                    initialSearchPadding);
            return grid.IsValid;
        }

        /// <summary>
        /// Runs one staged search, fills pathPoints and rawPathPoints, and updates the state and
        /// cooldowns that ResolveDirection reads. Stages: phase-one A* (skipped while phase two is
        /// forced), then the cost-map trace, then barricade-crossing A*, the last two only with
        /// phase two enabled. Success picks the first waypoint; failure widens the fallback padding
        /// or starts the longer retry cooldown.
        /// </summary>
        private void RebuildPath(
            Vector2 origin,
            Vector2 target,
            ExplorationMovementPlane plane,
            PlanarNavigationSnapshot navigation,
            bool resetSearchSeries)
        {
            // Recorded before the search, so even a failed attempt marks this target as tried and
            // the next update doesn't treat it as new.
            pathTarget = target;
            pathPlane = plane;
            hasPathTarget = true;
            lastSearchSucceeded = false;

            // A path-series attempt normally starts with the small padding.
            // Repeated attempts for the same target resume at the padding where the previous
            // series stopped, instead of searching the inner small grids again.
            bool usedBakedGrid = navigation.TryGetBakedSearchGrid(out PlanarAStarGrid baked);
            lastSearchUsedBakedGrid = usedBakedGrid;

            // Cells are probed with half the cell size, so an obstacle anywhere inside the cell's
            // inner square blocks it.
            Func<Vector2, bool> blocksCell = ignoreBarricades
                ? (point => navigation.BlocksCellIgnoringBarricades(point, gridCellSize * 0.5f))
                : (point => navigation.BlocksCell(point, gridCellSize * 0.5f));
            // 格子本身可行走不代表格间连线可行走，
            // 这里再做一次连续线段测试，确保角点擦边等情况也不会生成会撞墙的路径。
            Func<Vector2, Vector2, bool> blocksSegment = ignoreBarricades
                ? navigation.BlocksSegmentIgnoringBarricades
                : navigation.BlocksSegment;
            float startingPadding = Mathf.Max(gridCellSize, initialSearchPadding);
            float maximumPadding = Mathf.Max(startingPadding, maximumSearchPadding);
            // The series also restarts when the stored padding falls outside the current range, as
            // after ClearPath zeroes it or after an Inspector edit narrows the limits.
            if (resetSearchSeries ||
                pendingSearchPadding < startingPadding ||
                pendingSearchPadding > maximumPadding)
            {
                pendingSearchPadding = startingPadding;
                lastExpandedNodes = 0;
            }

            float padding = pendingSearchPadding;

            totalSearchAttempts++;
            bool solved;
            int expandedNodes;
            PlanarAStarGrid grid;
            PlanarAStarSearchResult result;

            using (PathSearchMarker.Auto())
            {
                // Defaults for when phase one is skipped and no later stage runs: the result stays
                // NotRun and the grid stays empty.
                solved = false;
                expandedNodes = 0;
                grid = new PlanarAStarGrid();
                result = PlanarAStarSearchResult.NotRun;

                // ---- Phase 1 -----------------------------------------
                // Skipped while phase two is forced after an earlier phase-one failure.
                if (!phaseTwoForced)
                {
                    if (usedBakedGrid)
                    {
                        grid = baked;
                        solved = PlanarAStarPathfinder.TryFindPath(
                            origin, target, grid, maximumExpandedNodes,
                            blocksCell, blocksSegment,
                            pathPoints, rawPathPoints, out expandedNodes, out result,
                            nearestBlockedTargetFallbackRange: nearestBlockedTargetFallbackRange);
                    }
                    else
                    {
                        solved = PlanarAStarPathfinder.TryFindPath(
                            origin,
                            target,
                            gridCellSize,
                            padding,
                            maximumExpandedNodes,
                            blocksCell,
                            blocksSegment,
                            pathPoints,
                            rawPathPoints,
                            out expandedNodes,
                            out grid,
                            out result,
                            nearestBlockedTargetFallbackRange: nearestBlockedTargetFallbackRange);
                    }

                    // Phase one failing switches later searches straight to phase two until a
                    // rebuild, a direct line or a reset clears the flag.
                    if (!solved && enablePhaseTwo)
                    {
                        phaseTwoForced = true;
                    }
                    phaseOneFailed = !solved;
                }

                // ---- Phase 2: 全图代价地图 ---------
                // 方向场恒指向基地，目标移动不影响场。阶段1无路且启用阶段2时，
                // 从起点沿方向场回溯到基地。
                bool needsPhaseTwo = enablePhaseTwo && !solved;
                if (needsPhaseTwo)
                {
                    // May only start a multi-frame compute; the trace below then runs only on a
                    // finished map, or on a partial one that already reaches the origin cell.
                    EnsureCostMap(navigation, plane);
                    if (s_costMap != null &&
                        (s_costMap.IsReady || IsCoveredByCostMap(origin)))
                    {
                        solved = TracePathOnCostMap(origin, target, navigation, pathPoints, rawPathPoints);
                    }
                }

                // ---- 最后兜底：代价地图也不通时，穿栅栏 A*（栅栏格按代价加权） -------------
                if (enablePhaseTwo && !solved)
                {
                    // The last resort searches through barricades, with each cell's barricade
                    // penalty times barricadePathPenalty rounded into an extra step cost. For
                    // example, a penalty of 1 with the default multiplier adds 10. It always uses
                    // the padded grid, never the baked one, and reports no nearest-cell fallback.
                    solved = PlanarAStarPathfinder.TryFindPath(
                        origin,
                        target,
                        gridCellSize,
                        padding,
                        maximumExpandedNodes,
                        point => navigation.BlocksCellIgnoringBarricades(point, gridCellSize * 0.5f),
                        navigation.BlocksSegmentIgnoringBarricades,
                        pathPoints,
                        rawPathPoints,
                        out int fallbackExpandedNodes,
                        out grid,
                        out result,
                        cellPenaltyMultiplier: point => Mathf.RoundToInt(navigation.GetBarricadePenalty(point, gridCellSize * 0.5f) * barricadePathPenalty),
                        nearestBlockedTargetFallbackRange: -1f);
                    // Node counts from phase one and this pass are added, so the diagnostics show
                    // the full cost of the attempt.
                    expandedNodes += fallbackExpandedNodes;

                    if (solved)
                    {
                        // The barricade-crossing route is smoothed with the same rules as the
                        // cost-map trace, which keep shortcuts off barricade cells.
                        SmoothPhase2Path(rawPathPoints, navigation, gridCellSize, pathPoints);
                    }
                }
            }

            // The grid and result come from the last stage that assigned them, so after a
            // successful cost-map trace they still describe the failed phase-one search.
            lastSearchGrid = grid;
            lastSearchResult = result;

            int resultIndex = (int)result;
            if (resultIndex >= 0 && resultIndex < SearchResultCounts.Length)
            {
                SearchResultCounts[resultIndex]++;
            }
            lastExpandedNodes += expandedNodes;
            totalExpandedNodes += expandedNodes;

            if (solved)
            {
                // Success restarts the padding series and applies the normal repath cooldown, so
                // the same target isn't searched again at once.
                pendingSearchPadding = startingPadding;
                repathCooldown = PerformanceModePreferences.ResolveNavigationInterval(repathInterval);
                lastSearchSucceeded = true;
                searchState = CharacterPathSearchState.FollowingPath;
                // SetFirstWaypoint may still clear hasWaypoint when every node lies within
                // tolerance of the origin.
                SetFirstWaypoint(origin);

                if (debug.LogEvents)
                {
                    debug.Log(
                        this,
                        nameof(CharacterSimplePathfinder),
                        $"A* path found with {pathPoints.Count} smoothed points " +
                        $"({rawPathPoints.Count} raw, {lastExpandedNodes} expanded).");
                }

                return;
            }

            totalFailedSearchAttempts++;
            searchState = CharacterPathSearchState.Failed;
            hasWaypoint = false;
            waypointIndex = -1;

            // 没有烘焙网格时，下一次尝试扩大搜索区域；
            // 烘焙网格或已达最大范围时，直接进入失败重试冷却。
            if (!usedBakedGrid && padding < maximumPadding - 0.001f)
            {
                pendingSearchPadding = Mathf.Min(maximumPadding, padding * 2f);
                repathCooldown = PerformanceModePreferences.ResolveNavigationInterval(repathInterval);
                return;
            }

            pendingSearchPadding = startingPadding;
            repathCooldown = PerformanceModePreferences.ResolveFailedNavigationInterval(failedRepathInterval);

            if (debug.LogEvents)
            {
                debug.Log(
                    this,
                    nameof(CharacterSimplePathfinder),
                    $"A* failed: {GetSearchResultDescription(result)} " +
                    $"after expanding {lastExpandedNodes} nodes " +
                    $"(grid {(usedBakedGrid ? "baked" : "fallback")}, " +
                    $"{grid.Width}x{grid.Height}).");
            }
        }

        /// <summary>
        /// Index 0 holds the path start, so following begins at index 1. Example: with points p0,
        /// p1, p2 and the character within waypointTolerance of p1, the loop moves on to index 2
        /// and steers at p2.
        /// </summary>
        private void SetFirstWaypoint(Vector2 origin)
        {
            waypointIndex = 1;

            // Skip path nodes that the character has already reached, so it does not
            // walk back toward a node it is standing on.
            while (waypointIndex < pathPoints.Count &&
                   Vector2.Distance(origin, pathPoints[waypointIndex]) <= waypointTolerance)
            {
                waypointIndex++;
            }

            if (waypointIndex >= pathPoints.Count)
            {
                hasWaypoint = false;
                waypointIndex = -1;
                return;
            }

            waypoint = pathPoints[waypointIndex];
            hasWaypoint = true;
        }

        /// <summary>
        /// Uses a loop, so several nodes clustered within tolerance are all consumed in one update,
        /// and reaching the last node clears the waypoint.
        /// </summary>
        private void AdvanceWaypoint(Vector2 origin)
        {
            while (hasWaypoint && Vector2.Distance(origin, waypoint) <= waypointTolerance)
            {
                waypointIndex++;
                if (waypointIndex >= pathPoints.Count)
                {
                    hasWaypoint = false;
                    waypointIndex = -1;
                    return;
                }

                waypoint = pathPoints[waypointIndex];
            }
        }

        private static Vector2 NormalizedDirection(Vector2 origin, Vector2 target)
        {
            Vector2 result = target - origin;
            // Differences shorter than 0.001 units, a squared length of 1e-6, return zero instead
            // of normalizing a near-zero vector.
            return result.sqrMagnitude <= 0.000001f ? Vector2.zero : result.normalized;
        }

        /// <summary>
        /// Shared by every instance through static fields. Example: with a limit of 1, the first
        /// caller in frame 100 gets true and each later caller that frame gets false, then frame
        /// 101 starts again at zero. Outside play mode the budget is ignored.
        /// </summary>
        private static bool TryAcquireSearchBudget(int maximumPerFrame)
        {
            if (!Application.isPlaying)
            {
                return true;
            }

            int frame = Time.frameCount;
            if (searchBudgetFrame != frame)
            {
                searchBudgetFrame = frame;
                searchesThisFrame = 0;
            }

            if (searchesThisFrame >= Mathf.Max(1, maximumPerFrame))
            {
                return false;
            }

            searchesThisFrame++;
            return true;
        }

        /// <summary>
        /// Resets path and search diagnostics but leaves the line-of-sight state, the snapshot and
        /// the phase flags untouched; callers reset those where needed.
        /// </summary>
        private void ClearPath()
        {
            hasWaypoint = false;
            waypointIndex = -1;
            hasPathTarget = false;
            pathPoints.Clear();
            rawPathPoints.Clear();
            pendingSearchPadding = 0f;
            lastSearchSucceeded = false;
            lastExpandedNodes = 0;
            lastSearchGrid = default;
            searchState = CharacterPathSearchState.Direct;
            lastSearchResult = PlanarAStarSearchResult.NotRun;
            lastSearchUsedBakedGrid = false;
        }

        private void OnDisable()
        {
            ActiveInstances.Remove(this);
            ClearPath();
            ClearDebugRoute();
            hasRoutingState = false;
            routeBlocked = false;
            observedNavigationRevision = -1;
            navigationSnapshot = null;
            lastSearchGrid = default;
            // The static handler is unsubscribed only when the last instance leaves, since one
            // subscription serves every registered instance.
            if (ActiveInstances.Count <= 0)
            {
                CharacterObstacle.BarricadeChanged -= HandleBarricadeChanged;
            }
        }

        /// <summary>
        /// Static handler for barricade changes: it marks the cost map stale and resets every
        /// registered instance so each re-checks its line and searches again.
        /// </summary>
        private static void HandleBarricadeChanged()
        {
            // 栅栏变化时立刻使代价地图失效，下次需要时重建。
            if (s_costMap != null) s_costMap.Invalidate();

            int phase = 0;
            foreach (CharacterSimplePathfinder pathfinder in ActiveInstances)
            {
                pathfinder.ClearPath();
                pathfinder.phaseTwoForced = false;
                pathfinder.phaseOneFailed = false;
                pathfinder.hasRoutingState = false;
                // -1 makes the next ResolveDirection fetch a fresh snapshot and treat the geometry
                // as changed.
                pathfinder.observedNavigationRevision = -1;

                // This is an event-only scan, not a per-frame scan. Stagger the line-of-sight
                // checks over each enemy's check interval so dozens of enemies
                // cannot all re-check on the same frame.
                pathfinder.lineOfSightCooldown =
                    PerformanceModePreferences.ResolveNavigationInterval(pathfinder.lineOfSightCheckInterval) *
                    ((phase * 0.6180339f) % 1f);
                phase++;
            }
        }

        /// <summary>Spread one cost-map compute generation across frames regardless of path-query frequency.</summary>
        private static void StepCostMapCompute()
        {
            // The static frame stamp limits the map to one compute step per frame, however many
            // instances call this.
            if (s_costMap == null || !s_costMap.IsComputing) return;

            int frame = Time.frameCount;
            if (s_costMapComputeFrame == frame) return;
            s_costMapComputeFrame = frame;
            s_costMap.ComputeStep();
        }

        /// <summary>
        /// 确保代价地图已就绪或正在计算：需要烘焙网格与可用的基地位置；
        /// 网格尺寸变化时重建代价地图，然后开始一次分帧计算。
        /// </summary>
        private static void EnsureCostMap(PlanarNavigationSnapshot navigation, ExplorationMovementPlane plane)
        {
            // Skips work while a map is ready or computing; the map is built only from a valid
            // baked grid and an available objective position.
            if (s_costMap != null && (s_costMap.IsReady || s_costMap.IsComputing)) return;
            if (!navigation.UsesBakedGrid) return;
            BakedPlanarNavigationGrid grid = navigation.BakedGrid;
            if (grid == null || !grid.IsValid) return;

            if (!TryResolveBasePlanarPosition(plane, out Vector2 baseWorldPos)) return;

            // The map is recreated only when the baked grid's size or cell size differs, and
            // otherwise reused with a new compute.
            if (s_costMap == null
                || s_costMap.Width != grid.Width
                || s_costMap.Height != grid.Height
                || Mathf.Abs(s_costMap.CellSize - grid.CellSize) > 0.0005f)
            {
                s_costMap = PhaseTwoCostMap.FromBakedGrid(grid);
                if (s_costMap == null) return;
            }

            // Penalty and cell size come from the first registered instance, falling back to 10
            // and the baked cell size when none is registered.
            float penalty = 10f;
            if (ActiveInstances.Count > 0)
            {
                penalty = ActiveInstances[0].barricadePathPenalty;
            }

            s_costMap.BeginCompute(
                baseWorldPos,
                navigation,
                penalty,
                ActiveInstances.Count > 0 ? ActiveInstances[0].gridCellSize : grid.CellSize);
            // Clearing the frame stamp lets the first compute step run on this same frame.
            s_costMapComputeFrame = -1;
        }

        /// <summary>基地为首选目标；若没有可用基地则退到第一个可用的敌人目标。</summary>
        private static bool TryResolveBasePlanarPosition(ExplorationMovementPlane plane, out Vector2 baseWorldPos)
        {
            baseWorldPos = default;
            // Returns the first available objective of kind Home; if none is Home, the first
            // available objective of any kind is used instead.
            var objectives = Combat.EnemyObjective.AllActive;
            if (objectives == null || objectives.Count == 0) return false;

            Combat.EnemyObjective fallback = null;
            for (int i = 0; i < objectives.Count; i++)
            {
                Combat.EnemyObjective objective = objectives[i];
                if (objective == null || !objective.IsAvailable) continue;
                if (fallback == null) fallback = objective;
                if (objective.Kind != Combat.EnemyObjectiveKind.Home) continue;
                baseWorldPos = MovementPlaneUtility.WorldToPlanar(objective.Health.TargetTransform.position, plane);
                return true;
            }

            if (fallback != null)
            {
                baseWorldPos = MovementPlaneUtility.WorldToPlanar(fallback.Health.TargetTransform.position, plane);
                return true;
            }
            return false;
        }

        /// <summary>
        /// 平滑 phase2 路径：从后往前尝试删除中间点 b，使其前后点 a、c 直连。
        /// 删除条件：
        ///   - 折线 a→b→c 比直线 a→c 多出的长度不超过 a→c 的 45%；
        ///   - a→c 不被硬障碍挡住；
        ///   - a→c 上取样的点都不在栅栏上。
        /// 一轮中有删除就再来一轮，直到没有变化。起点和终点不动。
        /// </summary>
        private static void SmoothPhase2Path(
            List<Vector2> raw,
            PlanarNavigationSnapshot navigation,
            float cellSize,
            List<Vector2> result)
        {
            // Works on a copy in result, so raw stays intact for the raw-route gizmo and barricade
            // queries.
            result.Clear();
            if (raw.Count < 2)
            {
                result.AddRange(raw);
                return;
            }

            result.AddRange(raw);

            // 反向循环：每轮如果发生合并，就再跑一轮。
            bool changed;
            do
            {
                changed = false;
                // Walking backward means RemoveAt(i) shifts only entries already visited, so a, b
                // and c stay correct on the next step.
                for (int i = result.Count - 2; i >= 1; i--)
                {
                    Vector2 a = result[i - 1];
                    Vector2 b = result[i];
                    Vector2 c = result[i + 1];

                    // 折线长度不能比直线距离长太多，避免把"绕过障碍"反向拉成"绕一大圈"。
                    float detour = (a - b).magnitude + (b - c).magnitude - (a - c).magnitude;
                    if (detour > (a - c).magnitude * 0.45f) continue;

                    // 硬障碍挡住直连就保留 b。
                    if (navigation.BlocksSegmentIgnoringBarricades(a, c)) continue;

                    // 直连穿过栅栏格时保留原始 waypoint，宁可绕弯也不穿栅栏。
                    if (SegmentTouchesBarricade(a, c, navigation, cellSize)) continue;

                    // 合并（删除中间点 b）。
                    result.RemoveAt(i);
                    changed = true;
                }
            } while (changed);
        }

        /// <summary>
        /// 沿线段以小于一个栅格的步长取样，任一取样点的栅栏代价大于 0 即返回 true。
        /// </summary>
        private static bool SegmentTouchesBarricade(
            Vector2 a,
            Vector2 b,
            PlanarNavigationSnapshot navigation,
            float cellSize)
        {
            // Segments shorter than 0.001 units are treated as touching no barricade.
            float length = (a - b).magnitude;
            if (length < 0.001f) return false;

            float step = cellSize * 0.7f;
            // Example: cellSize 0.4 gives a step of 0.28, and a 1.0-unit segment gives ceil(3.57)
            // = 4 intervals, so 5 points at t = 0, 0.25, 0.5, 0.75 and 1 are probed. At least 2
            // intervals are always used.
            int samples = Mathf.Max(2, Mathf.CeilToInt(length / step));
            float probeR = cellSize * 0.5f;
            for (int s = 0; s <= samples; s++)
            {
                Vector2 p = Vector2.Lerp(a, b, s / (float)samples);
                if (navigation.GetBarricadePenalty(p, probeR) > 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Lets a partly computed map serve phase two once the origin cell already has a direction.
        /// </summary>
        private static bool IsCoveredByCostMap(Vector2 worldPos)
        {
            if (s_costMap == null) return false;
            Vector2Int c = s_costMap.WorldToCell(worldPos);
            return s_costMap.IsCellReachable(c.x, c.y);
        }

        /// <summary>
        /// 从起点沿代价地图方向场 trace 到基地，得到格路点（末点换成真实目标），
        /// 再平滑输出。返回 true 表示 trace 成功且平滑后至少有两个点。
        /// </summary>
        private static bool TracePathOnCostMap(
            Vector2 origin,
            Vector2 target,
            PlanarNavigationSnapshot navigation,
            List<Vector2> outSmoothed,
            List<Vector2> outRaw)
        {
            outRaw.Clear();
            outSmoothed.Clear();
            if (s_costMap == null) return false;
            float cellSize = s_costMap.CellSize;

            Vector2Int start = s_costMap.WorldToCell(origin);
            Vector2Int dest = s_costMap.BaseCell;
            // Fails when the character already stands in the base cell or its cell has no
            // direction yet, leaving both lists empty.
            if (start == dest || !s_costMap.IsCellReachable(start.x, start.y)) return false;

            outRaw.Add(CellCenter(start, cellSize));

            int x = start.x;
            int y = start.y;
            // 步数上限 4096，防止死循环。
            for (int step = 0; step < 4096; step++)
            {
                // Each reachable cell stores an index into CostMapNeighbourOffsets; a negative
                // value ends the trace early, leaving whatever cells were collected.
                sbyte dir = s_costMap.GetDirection(x, y);
                if (dir < 0) break; // 不可达 / 已超出边界

                x += CostMapNeighbourOffsets[dir].x;
                y += CostMapNeighbourOffsets[dir].y;
                outRaw.Add(CellCenter(x, y, cellSize));

                if (x == dest.x && y == dest.y) break;
            }

            // 终点 cell 与 target 距离超过半格 → 在末尾追加 target；
            // 否则用 target 覆盖最后一个 cell 中心。
            if (outRaw.Count > 0)
            {
                // Example with cellSize 0.4: a target within 0.2 of the last cell point replaces
                // it, and a farther target is appended as an extra point.
                Vector2 lastRaw = outRaw[outRaw.Count - 1];
                if (Vector2.Distance(lastRaw, target) > cellSize * 0.5f)
                {
                    outRaw.Add(target);
                }
                else
                {
                    outRaw[outRaw.Count - 1] = target;
                }
            }
            else
            {
                outRaw.Add(origin);
                outRaw.Add(target);
            }

            // A trace that stopped at the start cell still yields two points, because the target
            // is then appended or replaces the only point.
            if (outRaw.Count < 2) return false;

            SmoothPhase2Path(outRaw, navigation, cellSize, outSmoothed);
            return outSmoothed.Count >= 2;
        }

        /// <summary>
        /// Multiplies the indices by the cell size with no offset, so cell (3, 2) at 0.4 maps to
        /// (1.2, 0.8).
        /// </summary>
        private static Vector2 CellCenter(Vector2Int cell, float cellSize)
        {
            return new Vector2(cell.x * cellSize, cell.y * cellSize);
        }

        private static Vector2 CellCenter(int cellX, int cellY, float cellSize)
        {
            return new Vector2(cellX * cellSize, cellY * cellSize);
        }

        /// <summary>
        /// 进入播放模式时清除上一局的静态注册表与统计，
        /// 否则关闭 Domain Reload 时旧对象会一直留在静态引用中。
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetActiveInstances()
        {
            // Resets both the registry and the shared budget, cost map and counters, so a new play
            // session starts with no computed map.
            ActiveInstances.Clear();
            searchBudgetFrame = -1;
            searchesThisFrame = 0;
            totalLineOfSightChecks = 0;
            totalSearchAttempts = 0;
            totalFailedSearchAttempts = 0;
            totalExpandedNodes = 0;
            s_costMap = null;
            s_costMapComputeFrame = -1;
            Array.Clear(SearchResultCounts, 0, SearchResultCounts.Length);
        }

        private void OnDrawGizmos()
        {
            // With DrawOnlyWhenSelected set, the route is drawn only from OnDrawGizmosSelected,
            // which keeps it from being drawn twice.
            if (debug == null || debug.DrawOnlyWhenSelected || !debug.ShouldDraw(false))
            {
                return;
            }

            DrawDebugRoute();
        }

        private void OnDrawGizmosSelected()
        {
            if (debug == null || !debug.ShouldDraw(true))
            {
                return;
            }

            if (debug.DrawOnlyWhenSelected)
            {
                DrawDebugRoute();
            }

            // The grid is drawn only for the selected character, since it can span thousands of
            // cells.
            DrawDebugGrid();
        }

        private void DrawDebugGrid()
        {
            if (!drawSearchGrid || !hasDebugRoute || navigationSnapshot == null)
            {
                return;
            }

            // In play mode the grid is skipped while the runtime navigation renderer already shows
            // one.
            if (Application.isPlaying &&
                NavigationRuntimeDebugRenderer.IsVisible &&
                NavigationRuntimeDebugRenderer.ShowsGrid)
            {
                return;
            }

            PlanarAStarGrid grid = lastSearchGrid.IsValid
                ? lastSearchGrid
                : PlanarAStarPathfinder.CreateSearchGrid(
                    debugOrigin,
                    debugTarget,
                    gridCellSize,
                    initialSearchPadding);
            // Grids larger than maximumDebugGridCells are skipped instead of partly drawn.
            if (!grid.IsValid || grid.CellCount > maximumDebugGridCells)
            {
                return;
            }

            float planeCoordinate = MovementPlaneUtility.GetPlaneCoordinate(transform.position, debugPlane);
            // Lifts the gizmos off the plane along Y on the XZ plane and along negative Z
            // otherwise, so they aren't hidden inside the ground.
            Vector3 displayOffset = debugPlane == ExplorationMovementPlane.WorldXZ
                ? Vector3.up * debugHeightOffset
                : Vector3.back * debugHeightOffset;
            float cellSize = grid.CellSize;
            float halfCell = cellSize * 0.5f;
            Vector3 cellSize3 = debugPlane == ExplorationMovementPlane.WorldXZ
                ? new Vector3(cellSize, 0.01f, cellSize)
                : new Vector3(cellSize, cellSize, 0.01f);
            Vector3 blockedCellSize = debugPlane == ExplorationMovementPlane.WorldXZ
                ? new Vector3(cellSize * 0.9f, 0.012f, cellSize * 0.9f)
                : new Vector3(cellSize * 0.9f, cellSize * 0.9f, 0.012f);

            for (int gridY = grid.MinimumY; gridY <= grid.MaximumY; gridY++)
            {
                for (int gridX = grid.MinimumX; gridX <= grid.MaximumX; gridX++)
                {
                    Vector2 localCenter = grid.CellCenter(gridX, gridY);
                    Vector3 worldCenter = MovementPlaneUtility.PlanarToWorld(
                        localCenter,
                        planeCoordinate,
                        debugPlane) + displayOffset;
                    // Shows the snapshot's current blocking at the same half-cell radius as phase
                    // one, not the barricade-ignoring test.
                    bool blocked = navigationSnapshot.BlocksCell(localCenter, halfCell);

                    if (blocked)
                    {
                        Gizmos.color = blockedGridColor;
                        Gizmos.DrawCube(worldCenter, blockedCellSize);
                    }

                    // Every cell gets a wire outline; blocked cells also get a slightly smaller
                    // solid cube so walls stand out.
                    Gizmos.color = blocked ? blockedGridColor : walkableGridColor;
                    Gizmos.DrawWireCube(worldCenter, cellSize3);
                }
            }
        }

        private void DrawDebugRoute()
        {
            if (!hasDebugRoute)
            {
                return;
            }

            float planeCoordinate = MovementPlaneUtility.GetPlaneCoordinate(transform.position, debugPlane);
            Vector3 displayOffset = debugPlane == ExplorationMovementPlane.WorldXZ
                ? Vector3.up * debugHeightOffset
                : Vector3.back * debugHeightOffset;
            Vector3 originWorld = PlanarToDebugWorld(debugOrigin, planeCoordinate, displayOffset);
            Vector3 targetWorld = PlanarToDebugWorld(debugTarget, planeCoordinate, displayOffset);

            // The blocked line stays visible under any path, showing the straight route that
            // failed.
            if (routeBlocked)
            {
                Gizmos.color = blockedRouteColor;
                Gizmos.DrawLine(originWorld, targetWorld);
            }

            if (drawRawGridPath && rawPathPoints.Count >= 2)
            {
                DrawPathLines(rawPathPoints, 1, originWorld, planeCoordinate, displayOffset, rawGridRouteColor, false);
            }

            if (hasWaypoint && pathPoints.Count > 1)
            {
                // Drawing begins at the current waypoint, so nodes already passed are hidden and
                // the first segment runs from the character.
                DrawPathLines(pathPoints, Mathf.Max(1, waypointIndex), originWorld, planeCoordinate, displayOffset, pathRouteColor, true);
            }
            else if (!routeBlocked)
            {
                Gizmos.color = directRouteColor;
                Gizmos.DrawLine(originWorld, targetWorld);
            }

            Gizmos.color = directRouteColor;
            Gizmos.DrawWireSphere(targetWorld, debugPointRadius);
        }

        private void DrawPathLines(
            IReadOnlyList<Vector2> points,
            int startIndex,
            Vector3 originWorld,
            float planeCoordinate,
            Vector3 displayOffset,
            Color color,
            bool drawNodes)
        {
            Gizmos.color = color;
            // Lines begin at the character's position, not at points[0], so the drawn route always
            // connects to the character.
            Vector3 previous = originWorld;

            for (int index = Mathf.Clamp(startIndex, 0, points.Count); index < points.Count; index++)
            {
                Vector3 current = PlanarToDebugWorld(points[index], planeCoordinate, displayOffset);
                Gizmos.DrawLine(previous, current);
                if (drawNodes)
                {
                    // The current waypoint's sphere is drawn at full radius and the others at 55%
                    // of it.
                    Gizmos.DrawSphere(current, index == waypointIndex ? debugPointRadius : debugPointRadius * 0.55f);
                }

                previous = current;
            }
        }

        private Vector3 PlanarToDebugWorld(Vector2 point, float planeCoordinate, Vector3 displayOffset)
        {
            return MovementPlaneUtility.PlanarToWorld(point, planeCoordinate, debugPlane) + displayOffset;
        }
    }
}
