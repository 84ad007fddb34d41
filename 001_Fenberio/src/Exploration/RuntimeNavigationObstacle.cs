/*
 * Builds and draws a camera-following dashed grid on the movement plane, and adds projected planar
 * obstacles under objects that have only 3D colliders. RuntimeNavigationObstacle adds one
 * ProjectedPlanarCollider to a root and a ProjectedPlanarShape on each enabled child collider,
 * then notifies navigation if any shape baked. WorldDashedGridOverlay is a persistent singleton;
 * while visible, LateUpdate rebuilds the mesh on a timer or when the projection changes. Each
 * rebuild picks a cell size and plane from baked grids, pathfinders or fallbacks, bounds the view
 * on that plane, and emits pixel-adapted dash quads into reused lists. The mesh is then drawn with
 * Graphics.DrawMesh, and its state is posted to GMPanel while that panel is open.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Fenberio.Exploration
{
    /// <summary>
    /// Adds projected navigation obstacles below prefabs that originally provided
    /// only three-dimensional colliders. The prefab itself remains unchanged.
    /// </summary>
    public static class RuntimeNavigationObstacle
    {
        /// <summary>
        /// Returns true when the root already has a ProjectedPlanarCollider or at least one shape
        /// baked. Returns false for a null root, no colliders, or no successful bake. The early
        /// check means a second call on the same root adds nothing.
        /// </summary>
        public static bool EnsureFromColliders(GameObject root)
        {
            if (root == null)
            {
                return false;
            }

            if (root.GetComponent<ProjectedPlanarCollider>() != null)
            {
                return true;
            }

            // Passing false skips colliders on inactive child objects; colliders whose component
            // is disabled are still returned, which is why the loop checks enabled.
            Collider[] colliders = root.GetComponentsInChildren<Collider>(false);
            if (colliders == null || colliders.Length == 0)
            {
                return false;
            }

            // Added before baking so shapes can exist under it; it is removed again if nothing
            // bakes.
            ProjectedPlanarCollider collisionCollider = root.AddComponent<ProjectedPlanarCollider>();
            bool bakedAny = false;
            for (int i = 0; i < colliders.Length; i++)
            {
                Collider collider = colliders[i];
                if (collider == null || !collider.enabled)
                {
                    continue;
                }

                // Each enabled collider gets its own shape on its own GameObject, configured for
                // the WorldXZ plane and that collider's transform.
                ProjectedPlanarShape shape = collider.gameObject.AddComponent<ProjectedPlanarShape>();
                shape.Configure(ExplorationMovementPlane.WorldXZ, collider.transform, false);
                if (shape.BakeFromCollider3D())
                {
                    bakedAny = true;
                }
            }

            if (!bakedAny)
            {
                // Object.Destroy is deferred to the end of the frame, so the component still
                // exists until then even though false is returned.
                Object.Destroy(collisionCollider);
                return false;
            }

            // Called once, after every shape has been attempted, so navigation sees the complete
            // set rather than one shape at a time.
            collisionCollider.NotifyNavigationChanged();
            return true;
        }
    }

    /// <summary>
    /// Draws a sparse grid which follows the camera view and scales with distance.
    /// The mesh is generated only from plane/camera intersections so it does not
    /// depend on walkability, collision loading, or pathfinding cell counts.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/World/World Dashed Grid Overlay")]
    public sealed class WorldDashedGridOverlay : MonoBehaviour
    {
        /// <summary>
        /// Tried first through Resources; CreateRenderResources then falls back to two Shader.Find
        /// names.
        /// </summary>
        private const string ResourceShaderPath = "FenberioGenerated/WorldDashedGrid";
        private const string DebugSection = "World Dashed Grid";

        /// <summary>
        /// Set by Awake or EnsureInstance and cleared by OnDestroy and ResetStaticState; later
        /// copies destroy themselves in Awake.
        /// </summary>
        private static WorldDashedGridOverlay instance;
        /// <summary>
        /// Raised only by SetVisible, and only when the visible flag actually changes.
        /// </summary>
        public static event System.Action<bool> VisibilityChanged;

        [Header("Display")]
        [SerializeField] private bool visible = false;
        [SerializeField] private Color lineColor = new Color(0.82f, 0.93f, 1f, 0.58f);
        [SerializeField, Min(0.002f)] private float lineWidth = 0.018f;
        [SerializeField, Min(0.01f)] private float dashLength = 0.12f;
        [SerializeField, Min(0.005f)] private float dashGap = 0.08f;
        [SerializeField, Min(0.001f), Tooltip("沿移动平面法线抬升网格；WorldXZ 模式下就是向世界 Y 轴上方偏移。")]
        private float surfaceOffset = 0.01f;
        [SerializeField, Range(0.75f, 4f), Tooltip("远处网格线保持的最小屏幕像素宽度，避免大 FOV 下缩成亚像素后闪烁。")]
        private float minimumScreenLineWidth = 1.5f;
        [SerializeField, Range(2f, 12f), Tooltip("远处单段虚线保持的最小屏幕像素长度。")]
        private float minimumScreenDashLength = 4f;
        [SerializeField, Range(1f, 8f), Tooltip("远处虚线间隔保持的最小屏幕像素长度。")]
        private float minimumScreenDashGap = 2f;
        [SerializeField, Range(0f, 0.002f), Tooltip("裁剪空间深度偏移；用于抵消大 FOV 下精度降低引起的 Z-fighting。")]
        private float clipSpaceDepthBias = 0.0002f;
        /// <summary>
        /// Plane coordinate used when neither a baked grid nor a pathfinder supplies one.
        /// </summary>
        [SerializeField] private float fallbackPlaneCoordinate = 0f;

        [Header("Coverage")]
        [SerializeField, Min(0.05f)] private float fallbackCellSize = 0.4f;
        /// <summary>
        /// Cells added on every side of the visible bounds before lines are laid out.
        /// </summary>
        [SerializeField, Range(0, 8)] private int viewportPaddingCells = 2;
        /// <summary>
        /// Seconds of unscaled time between timed rebuilds.
        /// </summary>
        [SerializeField, Min(0.02f)] private float refreshInterval = 0.1f;
        /// <summary>
        /// Caps dashes across both line loops; each dash is 4 vertices and 6 indices, so 50000
        /// dashes means 200000 vertices, which needs the UInt32 index format set on the mesh.
        /// </summary>
        [SerializeField, Min(128)] private int maximumDashCount = 50000;

        /// <summary>
        /// These three lists are kept between rebuilds and cleared at the start of each; vertices
        /// and colors always grow together, one color per vertex.
        /// </summary>
        private readonly List<Vector3> vertices = new List<Vector3>();
        private readonly List<Color> colors = new List<Color>();
        private readonly List<int> indices = new List<int>();

        private Mesh mesh;
        private Material material;
        private float nextRefreshTime;
        private string activeProfileSource = "Fallback";
        private float activeCellSize;
        private ExplorationMovementPlane activePlane;
        /// <summary>
        /// NaN and -1 mean no projection has been captured yet, so HasProjectionChanged reports a
        /// change until the first non-empty rebuild.
        /// </summary>
        private float lastFieldOfView = float.NaN;
        private float lastOrthographicSize = float.NaN;
        private int lastPixelHeight = -1;
        private int renderedDashCount;
        private bool debugSectionActive;

        /// <summary>
        /// False when no overlay exists, so reading it never creates one.
        /// </summary>
        public static bool IsVisible => instance != null && instance.visible;
        public float ActiveCellSize => activeCellSize;
        public ExplorationMovementPlane ActivePlane => activePlane;
        public int RenderedDashCount => renderedDashCount;

        /// <summary>
        /// Looks up in order: the cached instance, any existing overlay including inactive ones,
        /// and finally a new persistent host object.
        /// </summary>
        public static WorldDashedGridOverlay EnsureInstance()
        {
            if (instance != null)
            {
                return instance;
            }

            instance = FindObjectOfType<WorldDashedGridOverlay>(true);
            if (instance != null)
            {
                return instance;
            }

            GameObject host = new GameObject("[World Dashed Grid]");
            DontDestroyOnLoad(host);
            instance = host.AddComponent<WorldDashedGridOverlay>();
            return instance;
        }

        /// <summary>
        /// Setting the same value again only forces a refresh when showing. A real change forces a
        /// refresh, clears the mesh and debug section when hiding, and then raises
        /// VisibilityChanged.
        /// </summary>
        public static void SetVisible(bool value)
        {
            WorldDashedGridOverlay overlay = EnsureInstance();
            if (overlay.visible == value)
            {
                if (value)
                {
                    overlay.nextRefreshTime = 0f;
                }

                return;
            }

            overlay.visible = value;
            overlay.nextRefreshTime = 0f;
            if (!value)
            {
                overlay.ClearMesh();
                overlay.ClearDebugSection();
            }

            VisibilityChanged?.Invoke(value);
        }

        public static void ToggleVisible()
        {
            SetVisible(!IsVisible);
        }

        /// <summary>
        /// Boundaries sit half a cell off the multiples of cellSize, so cells are centred on those
        /// multiples; with cell 0.4, index 0 gives -0.2 and index 1 gives 0.2. Cell size is floored
        /// at 0.05.
        /// </summary>
        public static float GetBoundaryCoordinate(int boundaryIndex, float cellSize)
        {
            return (boundaryIndex - 0.5f) * Mathf.Max(0.05f, cellSize);
        }

        /// <summary>
        /// Counts dashes of period dash plus gap starting at 0. For length 1, dash 0.12 and gap
        /// 0.08: unit 0.2, (1 - 0.000001) / 0.2 = 4.999995, floor 4, plus 1 gives 5. The epsilon
        /// stops an exact multiple from adding a dash that starts at the very end. Zero or negative
        /// length gives 0.
        /// </summary>
        public static int CalculateDashSegmentCount(
            float length,
            float requestedDashLength,
            float requestedGap)
        {
            float safeLength = Mathf.Max(0f, length);
            float unit = Mathf.Max(0.01f, requestedDashLength) + Mathf.Max(0.005f, requestedGap);
            return safeLength <= 0f
                ? 0
                : Mathf.FloorToInt((safeLength - 0.000001f) / unit) + 1;
        }

        /// <summary>
        /// Raises the configured size to the world size of minimumPixels, then caps it, but the cap
        /// is never below the configured size. Example: configured 0.12, 0.05 units per pixel, 4 px
        /// gives 0.2; a cap of 0.18 (cell 0.4 × 0.45) yields 0.18. Zero units per pixel returns the
        /// configured size.
        /// </summary>
        public static float ResolveAdaptiveWorldSize(
            float configuredWorldSize,
            float worldUnitsPerPixel,
            float minimumPixels,
            float maximumWorldSize)
        {
            float safeConfigured = Mathf.Max(0f, configuredWorldSize);
            float minimumVisible = Mathf.Max(0f, worldUnitsPerPixel) * Mathf.Max(0f, minimumPixels);
            return Mathf.Min(
                Mathf.Max(safeConfigured, minimumVisible),
                Mathf.Max(safeConfigured, maximumWorldSize));
        }

        /// <summary>
        /// A second overlay destroys its whole GameObject, not just the component.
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
        /// Re-applies the same floors and ranges as the field attributes, then forces the next
        /// LateUpdate to rebuild.
        /// </summary>
        private void OnValidate()
        {
            lineWidth = Mathf.Max(0.002f, lineWidth);
            dashLength = Mathf.Max(0.01f, dashLength);
            dashGap = Mathf.Max(0.005f, dashGap);
            surfaceOffset = Mathf.Max(0.001f, surfaceOffset);
            minimumScreenLineWidth = Mathf.Clamp(minimumScreenLineWidth, 0.75f, 4f);
            minimumScreenDashLength = Mathf.Clamp(minimumScreenDashLength, 2f, 12f);
            minimumScreenDashGap = Mathf.Clamp(minimumScreenDashGap, 1f, 8f);
            clipSpaceDepthBias = Mathf.Clamp(clipSpaceDepthBias, 0f, 0.002f);
            fallbackCellSize = Mathf.Max(0.05f, fallbackCellSize);
            refreshInterval = Mathf.Max(0.02f, refreshInterval);
            maximumDashCount = Mathf.Max(128, maximumDashCount);
            nextRefreshTime = 0f;
        }

        /// <summary>
        /// A rebuild happens when the timer expires or the projection changes. Camera movement
        /// alone is not detected, so panning refreshes at most once per refreshInterval.
        /// </summary>
        private void LateUpdate()
        {
            if (!visible)
            {
                return;
            }

            if (mesh == null || material == null)
            {
                CreateRenderResources();
            }

            float now = Time.unscaledTime;
            Camera camera = ResolveCamera();
            if (now >= nextRefreshTime || HasProjectionChanged(camera))
            {
                nextRefreshTime = now + refreshInterval;
                RebuildMesh();
            }

            if (mesh != null && mesh.vertexCount > 0 && material != null)
            {
                // DrawMesh submits for the current frame only, so it must run every LateUpdate.
                // The identity matrix is used because vertices are already in world space.
                Graphics.DrawMesh(
                    mesh,
                    Matrix4x4.identity,
                    material,
                    gameObject.layer,
                    camera);
            }

            // Runs even on frames without a rebuild, so the panel text tracks the latest values.
            RefreshDebugSection(camera);
        }

        private void OnDestroy()
        {
            if (instance == this)
            {
                instance = null;
            }

            ClearDebugSection();
            DestroyRuntimeObject(mesh);
            DestroyRuntimeObject(material);
        }

        /// <summary>
        /// Creates the mesh and material separately, so a missing shader leaves the mesh usable.
        /// Both are HideAndDontSave and are destroyed explicitly in OnDestroy.
        /// </summary>
        private void CreateRenderResources()
        {
            if (mesh == null)
            {
                mesh = new Mesh
                {
                    name = DebugSection,
                    indexFormat = UnityEngine.Rendering.IndexFormat.UInt32,
                    hideFlags = HideFlags.HideAndDontSave
                };
                mesh.MarkDynamic();
            }

            if (material != null)
            {
                return;
            }

            Shader shader = Resources.Load<Shader>(ResourceShaderPath);
            if (shader == null)
            {
                shader = Shader.Find("Fenberio/World/Dashed Grid");
            }

            if (shader == null)
            {
                shader = Shader.Find("Fenberio/Debug/Navigation Runtime");
            }

            if (shader == null)
            {
                Debug.LogError("[WorldDashedGridOverlay] Grid shader was not found.", this);
                return;
            }

            material = new Material(shader)
            {
                name = "World Dashed Grid (Instance)",
                hideFlags = HideFlags.HideAndDontSave
            };
            // The depth bias is copied only when the material is created.
            material.SetFloat("_ClipDepthBias", clipSpaceDepthBias);
        }

        /// <summary>
        /// In the shown code, both Try methods below return true, so the mesh is cleared early only
        /// when no camera resolves.
        /// </summary>
        private void RebuildMesh()
        {
            vertices.Clear();
            colors.Clear();
            indices.Clear();
            renderedDashCount = 0;

            Camera camera = ResolveCamera();
            if (camera == null ||
                !TryResolveGridProfile(
                    out activePlane,
                    out activeCellSize,
                    out float planeCoordinate,
                    out activeProfileSource) ||
                !TryGetVisiblePlanarBounds(
                    camera,
                    activePlane,
                    planeCoordinate,
                    out Vector2 minimum,
                    out Vector2 maximum))
            {
                ClearMesh();
                return;
            }

            // Padding widens the area so lines extend past the screen edges.
            float padding = activeCellSize * viewportPaddingCells;
            minimum -= Vector2.one * padding;
            maximum += Vector2.one * padding;

            // Inverts GetBoundaryCoordinate: index = x / cell + 0.5, with floor for the minimum
            // and ceiling for the maximum. With min.x -1.0, max.x 1.0 and cell 0.4, this gives -2
            // to 3, that is boundaries from -1.0 to 1.0.
            int minU = Mathf.FloorToInt(minimum.x / activeCellSize + 0.5f);
            int maxU = Mathf.CeilToInt(maximum.x / activeCellSize + 0.5f);
            int minV = Mathf.FloorToInt(minimum.y / activeCellSize + 0.5f);
            int maxV = Mathf.CeilToInt(maximum.y / activeCellSize + 0.5f);

            // Lifts the grid along the plane normal: up in Y for WorldXZ, otherwise toward
            // negative Z.
            Vector3 displayOffset = activePlane == ExplorationMovementPlane.WorldXZ
                ? Vector3.up * surfaceOffset
                : Vector3.back * surfaceOffset;

            // Constant-x lines are emitted first; if the dash cap is hit here, the constant-y loop
            // adds nothing.
            for (int u = minU; u <= maxU && renderedDashCount < maximumDashCount; u++)
            {
                float x = GetBoundaryCoordinate(u, activeCellSize);
                AppendDashedLine(
                    new Vector2(x, minimum.y),
                    new Vector2(x, maximum.y),
                    planeCoordinate,
                    displayOffset,
                    camera);
            }

            for (int v = minV; v <= maxV && renderedDashCount < maximumDashCount; v++)
            {
                float y = GetBoundaryCoordinate(v, activeCellSize);
                AppendDashedLine(
                    new Vector2(minimum.x, y),
                    new Vector2(maximum.x, y),
                    planeCoordinate,
                    displayOffset,
                    camera);
            }

            // An empty result leaves a cleared mesh, which LateUpdate skips. The projection is not
            // captured in that case.
            mesh.Clear();
            if (vertices.Count == 0)
            {
                return;
            }

            mesh.SetVertices(vertices);
            mesh.SetColors(colors);
            // Bounds are not computed by SetIndices here; RecalculateBounds does it once after all
            // data is set.
            mesh.SetIndices(indices, MeshTopology.Triangles, 0, false);
            mesh.RecalculateBounds();
            CaptureProjection(camera);
        }

        /// <summary>
        /// Uses the largest units-per-pixel of start, middle and end, so the most distant part of
        /// the line still meets the pixel minimums. Dash length is capped at 45% of a cell and the
        /// gap at 25%.
        /// </summary>
        private void AppendDashedLine(
            Vector2 start,
            Vector2 end,
            float planeCoordinate,
            Vector3 displayOffset,
            Camera camera)
        {
            Vector2 delta = end - start;
            float length = delta.magnitude;
            if (length <= 0.0001f)
            {
                return;
            }

            Vector2 direction = delta / length;
            float unitsPerPixel = Mathf.Max(
                CalculateWorldUnitsPerPixel(camera, start, direction, planeCoordinate, displayOffset),
                Mathf.Max(
                    CalculateWorldUnitsPerPixel(camera, (start + end) * 0.5f, direction, planeCoordinate, displayOffset),
                    CalculateWorldUnitsPerPixel(camera, end, direction, planeCoordinate, displayOffset)));
            float adaptiveDashLength = ResolveAdaptiveWorldSize(
                dashLength,
                unitsPerPixel,
                minimumScreenDashLength,
                activeCellSize * 0.45f);
            float adaptiveDashGap = ResolveAdaptiveWorldSize(
                dashGap,
                unitsPerPixel,
                minimumScreenDashGap,
                activeCellSize * 0.25f);
            float unit = adaptiveDashLength + adaptiveDashGap;
            bool horizontalLine = Mathf.Abs(direction.x) > Mathf.Abs(direction.y);
            float startCoordinate = horizontalLine ? start.x : start.y;
            // Phases the pattern to world multiples of unit, so dashes do not slide as the bounds
            // move. Example: start -1.03, unit 0.2, Repeat(1.03, 0.2) = 0.03, so the first dash
            // starts at world -1.0. This alignment holds only while the adaptive unit stays the
            // same.
            float offset = Mathf.Repeat(-startCoordinate, unit);

            for (float cursor = offset; cursor < length && renderedDashCount < maximumDashCount; cursor += unit)
            {
                // The last dash is clipped to the line end, and a remnant of 0.0001 or less is
                // dropped.
                float segmentEnd = Mathf.Min(length, cursor + adaptiveDashLength);
                if (segmentEnd <= cursor + 0.0001f)
                {
                    continue;
                }

                AppendDashQuad(
                    start + direction * cursor,
                    start + direction * segmentEnd,
                    direction,
                    planeCoordinate,
                    displayOffset,
                    camera);
                renderedDashCount++;
            }
        }

        /// <summary>
        /// Each dash gets its own width, measured across the line at its midpoint, so near dashes
        /// stay thin and far ones are widened up to 8% of a cell. The four corners form two
        /// triangles: (0,1,2) and (0,2,3).
        /// </summary>
        private void AppendDashQuad(
            Vector2 start,
            Vector2 end,
            Vector2 direction,
            float planeCoordinate,
            Vector3 displayOffset,
            Camera camera)
        {
            Vector2 lateral = new Vector2(-direction.y, direction.x);
            float midpointUnitsPerPixel = CalculateWorldUnitsPerPixel(
                camera,
                (start + end) * 0.5f,
                lateral,
                planeCoordinate,
                displayOffset);
            float adaptiveLineWidth = ResolveAdaptiveWorldSize(
                lineWidth,
                midpointUnitsPerPixel,
                minimumScreenLineWidth,
                activeCellSize * 0.08f);
            Vector2 offset = lateral * (adaptiveLineWidth * 0.5f);

            int baseIndex = vertices.Count;
            AddVertex(start - offset, planeCoordinate, displayOffset);
            AddVertex(start + offset, planeCoordinate, displayOffset);
            AddVertex(end + offset, planeCoordinate, displayOffset);
            AddVertex(end - offset, planeCoordinate, displayOffset);

            indices.Add(baseIndex);
            indices.Add(baseIndex + 1);
            indices.Add(baseIndex + 2);
            indices.Add(baseIndex);
            indices.Add(baseIndex + 2);
            indices.Add(baseIndex + 3);
        }

        /// <summary>
        /// Projects a point and a point one world unit away along the direction, then inverts their
        /// pixel distance; 50 px per unit gives 0.02. Returns 0 for no camera, a zero direction,
        /// either point behind the camera, or no pixel change, so callers fall back to the
        /// configured sizes.
        /// </summary>
        private float CalculateWorldUnitsPerPixel(
            Camera camera,
            Vector2 planar,
            Vector2 planarDirection,
            float planeCoordinate,
            Vector3 displayOffset)
        {
            if (camera == null || planarDirection.sqrMagnitude <= 0.000001f)
            {
                return 0f;
            }

            Vector3 world = MovementPlaneUtility.PlanarToWorld(planar, planeCoordinate, activePlane) + displayOffset;
            Vector2 normalizedDirection = planarDirection.normalized;
            Vector3 offsetWorld = MovementPlaneUtility.PlanarToWorld(
                planar + normalizedDirection,
                planeCoordinate,
                activePlane) + displayOffset;
            Vector3 screenA = camera.WorldToScreenPoint(world);
            Vector3 screenB = camera.WorldToScreenPoint(offsetWorld);
            if (screenA.z <= 0f || screenB.z <= 0f)
            {
                return 0f;
            }

            // The Vector3 screen points convert to Vector2 here, so depth is ignored and only
            // pixel distance counts.
            float pixels = Vector2.Distance(screenA, screenB);
            if (pixels <= 0.0001f)
            {
                return 0f;
            }

            return 1f / pixels;
        }

        /// <summary>
        /// Checks only pixel height and field of view (0.01 tolerance) or orthographic size; width
        /// and camera pose are not compared.
        /// </summary>
        private bool HasProjectionChanged(Camera camera)
        {
            if (camera == null)
            {
                return false;
            }

            if (lastPixelHeight != camera.pixelHeight)
            {
                return true;
            }

            if (!camera.orthographic)
            {
                return float.IsNaN(lastFieldOfView) ||
                    Mathf.Abs(lastFieldOfView - camera.fieldOfView) > 0.01f;
            }

            return !Mathf.Approximately(lastOrthographicSize, camera.orthographicSize);
        }

        private void CaptureProjection(Camera camera)
        {
            if (camera == null)
            {
                return;
            }

            // Both values are stored whatever the current mode, so switching between perspective
            // and orthographic compares against the last capture.
            lastFieldOfView = camera.fieldOfView;
            lastOrthographicSize = camera.orthographicSize;
            lastPixelHeight = camera.pixelHeight;
        }

        private void AddVertex(Vector2 planar, float planeCoordinate, Vector3 displayOffset)
        {
            vertices.Add(MovementPlaneUtility.PlanarToWorld(planar, planeCoordinate, activePlane) + displayOffset);
            colors.Add(lineColor);
        }

        /// <summary>
        /// Priority: the highest-index active, valid baked grid on the active plane; then the
        /// highest-index active pathfinder on that plane, using its position for the plane
        /// coordinate; then the fallback fields. It returns true in every case.
        /// </summary>
        private bool TryResolveGridProfile(
            out ExplorationMovementPlane plane,
            out float cellSize,
            out float planeCoordinate,
            out string source)
        {
            plane = MovementPlaneUtility.ActivePlane;
            cellSize = Mathf.Max(0.05f, fallbackCellSize);
            planeCoordinate = fallbackPlaneCoordinate;
            source = "Fallback";

            IReadOnlyList<BakedPlanarNavigationGrid> grids = BakedPlanarNavigationGrid.AllActive;
            for (int i = grids.Count - 1; i >= 0; i--)
            {
                BakedPlanarNavigationGrid grid = grids[i];
                if (grid == null || !grid.isActiveAndEnabled || !grid.IsValid || grid.MovementPlane != plane)
                {
                    continue;
                }

                cellSize = grid.CellSize;
                planeCoordinate = grid.PlaneCoordinate;
                source = grid.name;
                return true;
            }

            IReadOnlyList<CharacterSimplePathfinder> pathfinders =
                CharacterSimplePathfinder.AllActive;
            for (int i = pathfinders.Count - 1; i >= 0; i--)
            {
                CharacterSimplePathfinder pathfinder = pathfinders[i];
                if (pathfinder == null ||
                    !pathfinder.isActiveAndEnabled ||
                    MovementPlaneUtility.Resolve(pathfinder) != plane)
                {
                    continue;
                }

                cellSize = pathfinder.GridCellSize;
                planeCoordinate = MovementPlaneUtility.GetPlaneCoordinate(
                    pathfinder.transform.position,
                    plane);
                source = pathfinder.name;
                return true;
            }

            return true;
        }

        /// <summary>
        /// Casts rays through the four viewport corners onto a plane at planeCoordinate (height in
        /// Y for WorldXZ, otherwise depth in Z) and takes the planar box of the hits.
        /// </summary>
        private static bool TryGetVisiblePlanarBounds(
            Camera camera,
            ExplorationMovementPlane plane,
            float planeCoordinate,
            out Vector2 minimum,
            out Vector2 maximum)
        {
            minimum = new Vector2(float.PositiveInfinity, float.PositiveInfinity);
            maximum = new Vector2(float.NegativeInfinity, float.NegativeInfinity);

            Plane displayPlane = plane == ExplorationMovementPlane.WorldXZ
                ? new Plane(Vector3.up, new Vector3(0f, planeCoordinate, 0f))
                : new Plane(Vector3.forward, new Vector3(0f, 0f, planeCoordinate));

            int hits = 0;
            for (int yStep = 0; yStep <= 1; yStep++)
            {
                for (int xStep = 0; xStep <= 1; xStep++)
                {
                    Ray ray = camera.ViewportPointToRay(new Vector3(xStep, yStep, 0f));
                    if (!displayPlane.Raycast(ray, out float distance) || distance < 0f)
                    {
                        continue;
                    }

                    Vector2 planar = MovementPlaneUtility.WorldToPlanar(ray.GetPoint(distance), plane);
                    minimum = Vector2.Min(minimum, planar);
                    maximum = Vector2.Max(maximum, planar);
                    hits++;
                }
            }

            // All four corner hits are needed for a box; when the upper corners of a tilted
            // perspective view look above the horizon, the lower hits alone form only a thin strip.
            if (hits == 4)
            {
                return true;
            }

            // Without all four hits, a square is used around where the view's centre meets the
            // plane (the camera's planar position when it misses), joined with any corner hits:
            // the orthographic half width (at least 2), or 12 units in perspective.
            Ray centreRay = camera.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
            Vector2 centre = displayPlane.Raycast(centreRay, out float centreDistance) && centreDistance >= 0f
                ? MovementPlaneUtility.WorldToPlanar(centreRay.GetPoint(centreDistance), plane)
                : MovementPlaneUtility.WorldToPlanar(camera.transform.position, plane);
            // In orthographic mode the half size is half the view width, for example size 3 ×
            // aspect 1.6 = 4.8.
            float fallbackHalfSize = camera.orthographic
                ? Mathf.Max(2f, camera.orthographicSize * camera.aspect)
                : 12f;
            minimum = Vector2.Min(minimum, centre - Vector2.one * fallbackHalfSize);
            maximum = Vector2.Max(maximum, centre + Vector2.one * fallbackHalfSize);
            return true;
        }

        private static Camera ResolveCamera()
        {
            // Camera.main can also be null; callers handle a null camera.
            return CameraFollow3D.ActiveCamera != null ? CameraFollow3D.ActiveCamera : Camera.main;
        }

        /// <summary>
        /// Rewrites the whole section every frame while GMPanel is open. The flag lets
        /// ClearDebugSection call ClearSection once instead of every frame.
        /// </summary>
        private void RefreshDebugSection(Camera camera)
        {
            if (!GMPanel.IsOpen)
            {
                ClearDebugSection();
                return;
            }

            GMPanel.SetSection(
                "Rendering",
                DebugSection,
                $"Visible: {visible}\n" +
                $"Camera: {(camera != null ? camera.name : "missing")}\n" +
                $"Plane: {activePlane}\n" +
                $"Cell size: {activeCellSize:0.###}\n" +
                $"Surface offset: {surfaceOffset:0.###}\n" +
                $"Minimum line width: {minimumScreenLineWidth:0.##} px\n" +
                $"Clip depth bias: {clipSpaceDepthBias:0.#####}\n" +
                $"Profile source: {activeProfileSource}\n" +
                $"Rendered dashes: {renderedDashCount}\n" +
                "Walkability data: not queried");
            debugSectionActive = true;
        }

        private void ClearDebugSection()
        {
            if (!debugSectionActive)
            {
                return;
            }

            GMPanel.ClearSection(DebugSection);
            debugSectionActive = false;
        }

        /// <summary>
        /// Keeps the Mesh object for reuse and drops only its data and the dash count.
        /// </summary>
        private void ClearMesh()
        {
            mesh?.Clear();
            renderedDashCount = 0;
        }

        /// <summary>
        /// Destroy is deferred and only allowed in play mode, so edit-mode teardown uses
        /// DestroyImmediate.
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
        /// Runs at play start even when domain reload is disabled, dropping a stale instance and
        /// the previous session's subscribers.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStaticState()
        {
            instance = null;
            VisibilityChanged = null;
        }
    }
}
