/*
 * Builds a flat procedural water-surface mesh for a pond made of grid cells, taken either from a
 * WaterPond's occupied cells or from a placement preview's cell offsets. CollectOwnedCells turns
 * the cells into rounded-square centers plus bridge polygons between neighbours, and
 * ContainsLocalPoint tests points against that data. BuildMesh samples the shape on a fine grid,
 * can trim or grow it to the Terrain waterline, jitters the outer outline with seeded noise and
 * emits one quad per filled sample. RefreshNow runs these steps in order, so the shape data is
 * current before the mesh reads it. Tint comes from baked vertex colors plus a property block
 * refreshed on every water change.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Serialization;

namespace Fenberio.World
{
    [ExecuteAlways]
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/World/Water Pond Shape Visual")]
    public sealed class WaterPondShapeVisual : MonoBehaviour
    {
        /// <summary>
        /// Shared by every enabled instance. OnEnable adds to it and OnDisable removes from it, and
        /// RefreshAllActive walks it to rebuild all visuals in one call.
        /// </summary>
        private static readonly List<WaterPondShapeVisual> ActiveVisuals = new();
        [Header("References")]
        [SerializeField] private WaterPond pond;
        /// <summary>
        /// Receives the mesh components directly, or parents a generated child object.
        /// ResolveReferences fills it from a child named Visual, or else from this transform.
        /// </summary>
        [SerializeField] private Transform visualRoot;
        /// <summary>
        /// Sprite renderer found on visualRoot. If one exists, EnsureGeneratedVisual builds a
        /// separate child object and copies this renderer's sorting settings to it. This renderer
        /// is kept disabled.
        /// </summary>
        [SerializeField] private SpriteRenderer legacyRenderer;
        /// <summary>
        /// Used as the mesh renderer's material. When unset, ResolveReferences and
        /// EnsureGeneratedVisual fall back to the sprite renderer's material.
        /// </summary>
        [SerializeField] private Material waterMaterial;
        [Header("Rounded Square Shape")]
        [FormerlySerializedAs("radius")]
        [Min(0.05f)]
        [Tooltip("单格水塘圆角正方形的半边长；0.46 表示整体约为 0.92×0.92。")]
        [SerializeField] private float halfExtent = 0.46f;
        /// <summary>
        /// Clamped to at most halfExtent. With the defaults, each straight edge runs 0.30 either
        /// side of the center before the 0.16 arc begins.
        /// </summary>
        [Min(0.01f)]
        [Tooltip("单格水塘的圆角半径。")]
        [SerializeField] private float cornerRadius = 0.16f;
        [Tooltip("斜向相邻格之间贝塞尔曲线控制柄长度。横向和纵向连接始终按完整边缘对齐。")]
        [FormerlySerializedAs("connectionHalfWidth")]
        [Min(0.01f)]
        [SerializeField] private float diagonalBezierHandleLength = 0.08f;
        /// <summary>
        /// Sets how many segments each of the two Bezier edges gets. Each diagonal bridge polygon
        /// therefore holds (segments + 1) × 2 points.
        /// </summary>
        [Range(4, 24)]
        [Tooltip("斜向连接每条贝塞尔边界的采样段数。")]
        [SerializeField] private int diagonalBezierSegments = 20;
        /// <summary>
        /// With the default 0.015, a single 0.92-wide cell is sampled as a 62 × 62 grid of
        /// candidate quads.
        /// </summary>
        [Range(0.005f, 0.1f)]
        [Tooltip("程序化水面网格的采样精度，越小面数越多、曲线与边缘越顺滑。")]
        [SerializeField] private float meshCellSize = 0.015f;
        [Range(0.02f, 0.2f)]
        [Tooltip("仅用于放置预览；使用较粗网格，避免目标格移动时反复重建正式密度的水塘 Mesh。")]
        [SerializeField] private float previewMeshCellSize = 0.1f;
        /// <summary>
        /// Scratch lists that every BuildMesh call clears and refills, so repeated rebuilds reuse
        /// their capacity instead of allocating new lists.
        /// </summary>
        private readonly List<Vector3> meshVertices = new(256);
        private readonly List<Vector3> meshNormals = new(256);
        private readonly List<Color> meshColors = new(256);
        private readonly List<Vector2> meshUvs = new(256);
        private readonly List<int> meshTriangles = new(384);
        [Range(0f, 0.03f)]
        [Tooltip("只沿水面外轮廓在 XZ 平面中的法线方向做确定性微扰；0 表示完全规则。")]
        [SerializeField] private float boundaryNormalJitter = 0.009f;
        [Min(0.1f)]
        [Tooltip("外轮廓法线微扰沿边缘方向的变化频率。")]
        [SerializeField] private float boundaryJitterFrequency = 3.25f;
        [Tooltip("外轮廓微扰种子；相同种子会稳定生成同一轮廓，不会逐帧抖动。")]
        [SerializeField] private int boundaryJitterSeed = 173;
        /// <summary>
        /// Converted into a count of sample cells in TryBuildTerrainConformedMask. At a step of
        /// about 0.0148, the default 0.20 becomes 14 cells.
        /// </summary>
        [Range(0f, 0.4f)]
        [Tooltip("Maximum local distance that the Terrain waterline may deviate from the authored pond outline.")]
        [SerializeField] private float terrainConformMargin = 0.20f;
        [Range(0f, 0.05f)]
        [Tooltip("Small height tolerance used when classifying Terrain below the full-water plane.")]
        [SerializeField] private float terrainConformHeightTolerance = 0.01f;
        /// <summary>
        /// When true, CollectOwnedCells and ResolveTint read the preview offsets and preview tint
        /// instead of the pond.
        /// </summary>
        private bool previewMode;
        /// <summary>
        /// Local 2D centers of the occupied cells, in the same order as the offsets they came from.
        /// </summary>
        private readonly List<Vector2> cellCenters = new(8);
        private readonly List<Connection> connections = new(12);
        private readonly List<Vector2Int> previewCellOffsets = new(8);
        /// <summary>
        /// Maps a grid offset to its index in cellCenters. ContainsLocalPoint uses it to test only
        /// the cells near a point instead of every cell.
        /// </summary>
        private readonly Dictionary<Vector2Int, int> cellCenterIndexByOffset = new(16);
        /// <summary>
        /// Cell spacing used to turn a local point back into a grid offset. It is 1 when there is
        /// neither a pond nor a preview.
        /// </summary>
        private float shapeCellSize = 1f;
        private float previewCellSize = 1f;
        private Color previewTint = Color.white;
        /// <summary>
        /// Grid buffers reused across BuildMesh calls through EnsureCleared. They may be larger
        /// than the current grid, and only the leading rows and columns are read.
        /// </summary>
        private bool[,] logicalShapeBuffer;
        /// <summary>
        /// Per-vertex sums of outline jitter along X and Z. The matching count buffers hold how
        /// many exposed edges added to each sum, so the sums can be averaged.
        /// </summary>
        private float[,] vertexOffsetXBuffer;
        private float[,] vertexOffsetZBuffer;
        private int[,] vertexOffsetXCountBuffer;
        private int[,] vertexOffsetZCountBuffer;
        private GameObject generatedObject;
        private MeshFilter generatedFilter;
        private MeshRenderer generatedRenderer;
        private Mesh generatedMesh;
        private MaterialPropertyBlock propertyBlock;
        /// <summary>
        /// True only when EnsureGeneratedVisual created generatedObject itself.
        /// ReleaseGeneratedVisual destroys that object only in this case.
        /// </summary>
        private bool ownsGeneratedObject;

        public float HalfExtent => Mathf.Max(0.05f, halfExtent);

        /// <summary>
        /// Kept between 0.01 and HalfExtent, so the two corner arcs on one edge can never overlap.
        /// </summary>
        public float CornerRadius => Mathf.Clamp(cornerRadius, 0.01f, HalfExtent);

        /// <summary>
        /// Returns the same value as HalfExtent.
        /// </summary>
        public float Radius => HalfExtent;

        public float DiagonalBezierHandleLength => Mathf.Clamp(diagonalBezierHandleLength, 0.01f, HalfExtent);

        /// <summary>
        /// Returns the same value as DiagonalBezierHandleLength.
        /// </summary>
        public float ConnectionHalfWidth => DiagonalBezierHandleLength;

        public int CellCount => cellCenters.Count;

        public int ConnectionCount => connections.Count;

        /// <summary>
        /// Set by CollectOwnedCells on each rebuild, together with DiagonalBezierConnectionCount.
        /// </summary>
        public int AxisAlignedConnectionCount { get; private set; }

        public int DiagonalBezierConnectionCount { get; private set; }

        public Mesh GeneratedMesh => generatedMesh;

        public bool IsPreviewMode => previewMode;

        public float MeshCellSize => Mathf.Clamp(meshCellSize, 0.005f, 0.1f);

        public float PreviewMeshCellSize => Mathf.Clamp(previewMeshCellSize, 0.02f, 0.2f);

        /// <summary>
        /// A preview uses the coarser of the two sizes. With the defaults, 0.015 and 0.1 give 0.1,
        /// or 10 × 10 samples for one cell instead of 62 × 62.
        /// </summary>
        public float ActiveMeshCellSize => previewMode ? Mathf.Max(MeshCellSize, PreviewMeshCellSize) : MeshCellSize;

        public float BoundaryNormalJitter => Mathf.Clamp(boundaryNormalJitter, 0f, 0.03f);

        /// <summary>
        /// Returns an all-zero buffer with at least rows × columns entries. Callers must store the
        /// returned array, because it may be a new one. A new buffer rounds each dimension up to a
        /// power of two, so 62 × 62 allocates 64 × 64, and later grids up to that size reuse it.
        /// </summary>
        private static T[,] EnsureCleared<T>(T[,] buffer, int rows, int columns) where T : struct
        {
            if (buffer == null || buffer.GetLength(0) < rows || buffer.GetLength(1) < columns)
            {
                var capacityRows = Mathf.NextPowerOfTwo(Mathf.Max(1, rows));
                var capacityColumns = Mathf.NextPowerOfTwo(Mathf.Max(1, columns));
                return new T[capacityRows, capacityColumns];
            }
            // Clears the whole array, including rows and columns beyond the requested size. A
            // freshly allocated array is already zero, so that branch skips this step.
            System.Array.Clear(buffer, 0, buffer.Length);
            return buffer;
        }

        [Header("Terrain Conform")]
        [Tooltip("Formal pond meshes follow the excavated Terrain waterline. Placement previews never sample Terrain.")]
        [SerializeField] private bool conformToTerrain = false;

        public bool ConformsToTerrain => conformToTerrain;

        /// <summary>
        /// References are resolved before subscribing, so a WaterPond found on this object also
        /// gets the WaterChanged handler. The mesh is then built at once, which also happens in
        /// edit mode because of ExecuteAlways.
        /// </summary>
        private void OnEnable()
        {
            ResolveReferences();
            if (!ActiveVisuals.Contains(this)) ActiveVisuals.Add(this);
            if (pond != null) pond.WaterChanged += HandleWaterChanged;
            SetLegacyVisible(false);
            RefreshNow();
        }

        /// <summary>
        /// Mirrors OnEnable. It destroys the mesh and any owned object, so a later OnEnable builds
        /// a fresh one.
        /// </summary>
        private void OnDisable()
        {
            if (pond != null) pond.WaterChanged -= HandleWaterChanged;
            ActiveVisuals.Remove(this);
            ReleaseGeneratedVisual();
            SetLegacyVisible(false);
        }

        /// <summary>
        /// Clamps the serialized values to the ranges their properties use, and fills in missing
        /// references. It does not rebuild the mesh.
        /// </summary>
        private void OnValidate()
        {
            halfExtent = Mathf.Max(0.05f, halfExtent);
            cornerRadius = Mathf.Clamp(cornerRadius, 0.01f, halfExtent);
            diagonalBezierHandleLength = Mathf.Clamp(diagonalBezierHandleLength, 0.01f, halfExtent);
            diagonalBezierSegments = Mathf.Clamp(diagonalBezierSegments, 4, 24);
            meshCellSize = Mathf.Clamp(meshCellSize, 0.005f, 0.1f);
            previewMeshCellSize = Mathf.Clamp(previewMeshCellSize, 0.02f, 0.2f);
            boundaryNormalJitter = Mathf.Clamp(boundaryNormalJitter, 0f, 0.03f);
            boundaryJitterFrequency = Mathf.Max(0.1f, boundaryJitterFrequency);
            terrainConformMargin = Mathf.Clamp(terrainConformMargin, 0f, 0.4f);
            terrainConformHeightTolerance = Mathf.Clamp(terrainConformHeightTolerance, 0f, 0.05f);
            ResolveReferences();
        }

        /// <summary>
        /// Leaves preview mode and stores the references, but rebuilds nothing. The mesh shows the
        /// new setup after the next RefreshNow, or after OnEnable.
        /// </summary>
        public void Configure(WaterPond owner, Transform levelVisualRoot, SpriteRenderer previousRenderer, Material material)
        {
            previewMode = false;
            pond = owner;
            visualRoot = levelVisualRoot;
            legacyRenderer = previousRenderer;
            waterMaterial = material;
        }

        /// <summary>
        /// Switches to preview mode. It rebuilds the mesh only when the cell layout or cell size
        /// changed, so moving a preview with the same footprint just updates the material and tint.
        /// </summary>
        public void ConfigurePreview(
            IReadOnlyList<Vector2Int> cellOffsets,
            float cellSize,
            Color tint,
            Material material = null)
        {
            // The cell size is raised to at least 0.1 before it is compared or stored.
            var normalizedCellSize = Mathf.Max(0.1f, cellSize);
            // A null or empty list counts as one cell at offset (0,0), which matches what is
            // stored below in that case.
            var expectedOffsetCount = cellOffsets != null && cellOffsets.Count > 0 ? cellOffsets.Count : 1;
            // The layout counts as changed on entering preview mode, when the cell size moves by
            // more than 0.0001, or when the number of cells differs. Equal counts then fall
            // through to an element-by-element comparison.
            var layoutChanged = !previewMode
                || Mathf.Abs(previewCellSize - normalizedCellSize) > 0.0001f
                || previewCellOffsets.Count != expectedOffsetCount;
            if (!layoutChanged && cellOffsets != null && cellOffsets.Count > 0)
            {
                for (var index = 0; index < cellOffsets.Count; index++)
                {
                    if (previewCellOffsets[index] != cellOffsets[index])
                    {
                        layoutChanged = true;
                        break;
                    }
                }
            }
            else if (!layoutChanged && previewCellOffsets[0] != Vector2Int.zero)
            {
                layoutChanged = true;
            }
            previewMode = true;
            previewCellSize = normalizedCellSize;
            previewTint = tint;
            // Preview mode is checked before pond in CollectOwnedCells and ResolveTint, so preview
            // data wins in both.
            pond = null;
            if (layoutChanged)
            {
                previewCellOffsets.Clear();
                if (cellOffsets != null && cellOffsets.Count > 0)
                {
                    for (var index = 0; index < cellOffsets.Count; index++)
                    {
                        previewCellOffsets.Add(cellOffsets[index]);
                    }
                }
                else
                {
                    previewCellOffsets.Add(Vector2Int.zero);
                }
            }
            if (material != null)
            {
                waterMaterial = material;
            }
            if (layoutChanged)
            {
                RefreshNow();
            }
            else
            {
                // For an unchanged layout, the mesh is kept and only the renderer's material and
                // tint are refreshed.
                if (generatedRenderer != null && waterMaterial != null)
                {
                    generatedRenderer.sharedMaterial = waterMaterial;
                }
                ApplyTint();
            }
            SetLegacyVisible(false);
        }

        /// <summary>
        /// The order matters: BuildMesh samples ContainsLocalPoint, which reads the cells and
        /// connections that CollectOwnedCells has just rebuilt.
        /// </summary>
        public void RefreshNow()
        {
            ResolveReferences();
            CollectOwnedCells();
            BuildMesh();
            ApplyTint();
        }

        /// <summary>
        /// Rebuilds the cell and connection shape data without rebuilding the mesh.
        /// </summary>
        public void RefreshShapeDataOnly()
        {
            ResolveReferences();
            CollectOwnedCells();
        }

        /// <summary>
        /// Tests a point in the shape's local 2D plane, with y standing for local Z. It is inside
        /// if it lies within any cell's rounded square or within any bridge polygon, and points on
        /// a polygon's edge count as inside.
        /// </summary>
        public bool ContainsLocalPoint(Vector2 localPoint)
        {
            if (cellCenters.Count > 0)
            {
                var occupiedCellSize = Mathf.Max(0.01f, shapeCellSize);
                // Rounds the point to the nearest grid offset, then checks that offset and its
                // eight neighbours. For example, with a cell size of 1, (0.6, -0.2) rounds to (1,
                // 0), so offsets x 0..2 and y -1..1 are tried.
                var centerColumn = Mathf.RoundToInt(localPoint.x / occupiedCellSize);
                var centerRow = Mathf.RoundToInt(localPoint.y / occupiedCellSize);
                for (var rowOffset = -1; rowOffset <= 1; rowOffset++)
                {
                    for (var columnOffset = -1; columnOffset <= 1; columnOffset++)
                    {
                        if (!cellCenterIndexByOffset.TryGetValue(
                                new Vector2Int(centerColumn + columnOffset, centerRow + rowOffset),
                                out var centerIndex))
                            continue;
                        if (IsInsideRoundedSquare(localPoint, cellCenters[centerIndex])) return true;
                    }
                }
            }
            // Each connection's cached bounding box rejects most points before the costlier
            // polygon test.
            for (var index = 0; index < connections.Count; index++)
            {
                var connection = connections[index];
                if (localPoint.x < connection.MinX || localPoint.x > connection.MaxX ||
                    localPoint.y < connection.MinY || localPoint.y > connection.MaxY) continue;
                if (IsPointInsidePolygon(localPoint, connection.Polygon)) return true;
            }
            return false;
        }

        /// <summary>
        /// Iterates backwards so removing destroyed entries does not skip the next one. Unity's ==
        /// null is also true for destroyed components.
        /// </summary>
        public static void RefreshAllActive()
        {
            for (var index = ActiveVisuals.Count - 1; index >= 0; index--)
            {
                var visual = ActiveVisuals[index];
                if (visual == null)
                {
                    ActiveVisuals.RemoveAt(index);
                }
                else if (visual.isActiveAndEnabled)
                {
                    visual.RefreshNow();
                }
            }
        }

        /// <summary>
        /// Rebuilds the cell centers, the offset lookup and every bridge polygon from scratch, and
        /// recounts the two connection kinds.
        /// </summary>
        private void CollectOwnedCells()
        {
            cellCenters.Clear();
            connections.Clear();
            cellCenterIndexByOffset.Clear();
            AxisAlignedConnectionCount = 0;
            DiagonalBezierConnectionCount = 0;
            IReadOnlyList<Vector2Int> offsets;
            if (previewMode)
            {
                // Keeps preview mode with at least one cell, even if the list was emptied
                // elsewhere.
                if (previewCellOffsets.Count == 0) previewCellOffsets.Add(Vector2Int.zero);
                offsets = previewCellOffsets;
                shapeCellSize = previewCellSize;
                for (var index = 0; index < previewCellOffsets.Count; index++)
                {
                    var offset = previewCellOffsets[index];
                    cellCenters.Add(new Vector2(offset.x * previewCellSize, offset.y * previewCellSize));
                    cellCenterIndexByOffset[offset] = index;
                }
            }
            else if (pond != null)
            {
                var count = pond.CellCount;
                shapeCellSize = pond.OccupiedCellSize;
                for (var index = 0; index < count; index++)
                {
                    cellCenters.Add(pond.GetShapeCellCenter(index));
                    // Assumes OccupiedCellOffsets lists the offsets in the same order as
                    // GetShapeCellCenter, because both share the same index.
                    cellCenterIndexByOffset[pond.OccupiedCellOffsets[index]] = index;
                }
                offsets = pond.OccupiedCellOffsets;
            }
            else
            {
                // With no preview and no pond, the result is a single unit cell at the origin with
                // no connections.
                cellCenters.Add(Vector2.zero);
                shapeCellSize = 1f;
                cellCenterIndexByOffset[Vector2Int.zero] = 0;
                return;
            }
            var occupiedCount = cellCenters.Count;
            // Checks every pair of cells, which costs O(n²). Take cells (0,0), (1,0) and (1,1):
            // this gives two axis-aligned bridges and one diagonal bridge, between (0,0) and
            // (1,1).
            for (var first = 0; first < occupiedCount; first++)
            {
                for (var second = first + 1; second < occupiedCount; second++)
                {
                    var delta = offsets[second] - offsets[first];
                    // Only cells that touch, including at a corner, get a bridge. The rule is a
                    // chessboard distance of 1.
                    if (Mathf.Abs(delta.x) > 1 || Mathf.Abs(delta.y) > 1) continue;
                    if (delta.x == 0 || delta.y == 0)
                    {
                        connections.Add(new Connection(
                            ConnectionKind.AxisAligned,
                            BuildAxisAlignedBridge(cellCenters[first], cellCenters[second])));
                        AxisAlignedConnectionCount++;
                    }
                    else
                    {
                        connections.Add(new Connection(
                            ConnectionKind.DiagonalBezier,
                            BuildDiagonalBezierBridge(cellCenters[first], cellCenters[second])));
                        DiagonalBezierConnectionCount++;
                    }
                }
            }
        }

        /// <summary>
        /// Samples ContainsLocalPoint at the center of each cell of a grid covering every rounded
        /// square. Each filled sample becomes a quad, with its outer-edge vertices nudged by seeded
        /// noise. All vertices lie at local y = 0.
        /// </summary>
        private void BuildMesh()
        {
            EnsureGeneratedVisual();
            if (generatedMesh == null) return;
            // The bounds start at the origin cell's square. If a pond has zero cells, the grid
            // still covers 0.92 × 0.92, but every sample is empty and the mesh ends up with no
            // triangles.
            var minimumX = -HalfExtent;
            var maximumX = HalfExtent;
            var minimumZ = -HalfExtent;
            var maximumZ = HalfExtent;
            for (var index = 0; index < cellCenters.Count; index++)
            {
                var center = cellCenters[index];
                minimumX = Mathf.Min(minimumX, center.x - HalfExtent);
                maximumX = Mathf.Max(maximumX, center.x + HalfExtent);
                minimumZ = Mathf.Min(minimumZ, center.y - HalfExtent);
                maximumZ = Mathf.Max(maximumZ, center.y + HalfExtent);
            }
            var sampleSize = ActiveMeshCellSize;
            // For one default cell, the width 0.92 / 0.015 = 61.33 rounds up to 62 columns. The
            // Max(1, ...) guarantees at least one sample.
            var columns = Mathf.Max(1, Mathf.CeilToInt((maximumX - minimumX) / sampleSize));
            var rows = Mathf.Max(1, Mathf.CeilToInt((maximumZ - minimumZ) / sampleSize));
            // The step is recomputed so that the columns exactly span the bounds. Here 0.92 / 62 ≈
            // 0.01484 instead of 0.015.
            var step = new Vector2((maximumX - minimumX) / columns, (maximumZ - minimumZ) / rows);
            var shape = EnsureCleared(logicalShapeBuffer, rows, columns);
            logicalShapeBuffer = shape;
            for (var row = 0; row < rows; row++)
            {
                var rowMinimum = minimumZ + row * step.y;
                var rowMaximum = rowMinimum + step.y;
                for (var column = 0; column < columns; column++)
                {
                    var columnMinimum = minimumX + column * step.x;
                    var columnMaximum = columnMinimum + step.x;
                    shape[row, column] = ContainsLocalPoint(new Vector2(
                        (columnMinimum + columnMaximum) * 0.5f,
                        (rowMinimum + rowMaximum) * 0.5f));
                }
            }
            // Falls back to the logical shape when conforming is off, in preview mode, when no
            // Terrain fully covers the pond, or when no cell center is underwater.
            var drawShape = TryBuildTerrainConformedMask(
                shape,
                rows,
                columns,
                minimumX,
                minimumZ,
                step.x,
                step.y,
                out var conformedShape)
                ? conformedShape
                : shape;
            // Vertex grids are one larger than the sample grid in each direction, because
            // neighbouring samples share corner positions.
            var vertexRows = rows + 1;
            var vertexColumns = columns + 1;
            var offsetX = EnsureCleared(vertexOffsetXBuffer, vertexRows, vertexColumns);
            vertexOffsetXBuffer = offsetX;
            var offsetZ = EnsureCleared(vertexOffsetZBuffer, vertexRows, vertexColumns);
            vertexOffsetZBuffer = offsetZ;
            var countX = EnsureCleared(vertexOffsetXCountBuffer, vertexRows, vertexColumns);
            vertexOffsetXCountBuffer = countX;
            var countZ = EnsureCleared(vertexOffsetZCountBuffer, vertexRows, vertexColumns);
            vertexOffsetZCountBuffer = countZ;
            // Jitter is capped at 75% of the smaller step, so a moved vertex stays within one
            // sample spacing. With the defaults, min(0.009, 0.0148 × 0.75) = 0.009.
            var jitter = Mathf.Min(BoundaryNormalJitter, Mathf.Min(step.x, step.y) * 0.75f);
            if (jitter > 0.00001f)
            {
                for (var row = 0; row < rows; row++)
                {
                    var rowMinimum = minimumZ + row * step.y;
                    var rowMaximum = rowMinimum + step.y;
                    for (var column = 0; column < columns; column++)
                    {
                        if (!drawShape[row, column]) continue;
                        var columnMinimum = minimumX + column * step.x;
                        var columnMaximum = columnMinimum + step.x;
                        // A sample edge belongs to the outline when the neighbouring sample is
                        // empty or lies outside the grid.
                        var leftOutside = column == 0 || !drawShape[row, column - 1];
                        var rightOutside = column == columns - 1 || !drawShape[row, column + 1];
                        var bottomOutside = row == 0 || !drawShape[row - 1, column];
                        var topOutside = row == rows - 1 || !drawShape[row + 1, column];
                        // Left and right edges move vertices along X, and bottom and top edges
                        // move them along Z. The left and bottom offsets are negated, so positive
                        // noise always pushes outward. Vertices shared by two exposed edges get
                        // the average of both.
                        if (leftOutside)
                        {
                            AddBoundaryOffset(offsetX, countX, row, column,
                                -SampleBoundaryJitter(rowMinimum, columnMinimum, 0f, jitter));
                            AddBoundaryOffset(offsetX, countX, row + 1, column,
                                -SampleBoundaryJitter(rowMaximum, columnMinimum, 0f, jitter));
                        }
                        if (rightOutside)
                        {
                            AddBoundaryOffset(offsetX, countX, row, column + 1,
                                SampleBoundaryJitter(rowMinimum, columnMaximum, 0f, jitter));
                            AddBoundaryOffset(offsetX, countX, row + 1, column + 1,
                                SampleBoundaryJitter(rowMaximum, columnMaximum, 0f, jitter));
                        }
                        if (bottomOutside)
                        {
                            // Arguments are swapped for horizontal edges, because X runs along
                            // those edges. The 19.73 salt moves the Z samples away from where the
                            // X samples read the noise.
                            AddBoundaryOffset(offsetZ, countZ, row, column,
                                -SampleBoundaryJitter(columnMinimum, rowMinimum, 19.73f, jitter));
                            AddBoundaryOffset(offsetZ, countZ, row, column + 1,
                                -SampleBoundaryJitter(columnMaximum, rowMinimum, 19.73f, jitter));
                        }
                        if (topOutside)
                        {
                            AddBoundaryOffset(offsetZ, countZ, row + 1, column,
                                SampleBoundaryJitter(columnMinimum, rowMaximum, 19.73f, jitter));
                            AddBoundaryOffset(offsetZ, countZ, row + 1, column + 1,
                                SampleBoundaryJitter(columnMaximum, rowMaximum, 19.73f, jitter));
                        }
                    }
                }
            }
            meshVertices.Clear();
            meshNormals.Clear();
            meshColors.Clear();
            meshUvs.Clear();
            meshTriangles.Clear();
            var vertices = meshVertices;
            var normals = meshNormals;
            var colors = meshColors;
            var uvs = meshUvs;
            var triangles = meshTriangles;
            var color = ResolveTint();
            for (var row = 0; row < rows; row++)
            {
                var rowMinimum = minimumZ + row * step.y;
                var rowMaximum = rowMinimum + step.y;
                for (var column = 0; column < columns; column++)
                {
                    var columnMinimum = minimumX + column * step.x;
                    var columnMaximum = columnMinimum + step.x;
                    // Empty samples add nothing, so the mesh contains only the filled area.
                    if (!drawShape[row, column]) continue;
                    // Each corner is its grid position plus its averaged offset. An interior
                    // corner has a count of zero and so stays unmoved.
                    var leftBottomX = columnMinimum + ResolveBoundaryOffset(offsetX, countX, row, column);
                    var leftBottomZ = rowMinimum + ResolveBoundaryOffset(offsetZ, countZ, row, column);
                    var leftTopX = columnMinimum + ResolveBoundaryOffset(offsetX, countX, row + 1, column);
                    var leftTopZ = rowMaximum + ResolveBoundaryOffset(offsetZ, countZ, row + 1, column);
                    var rightTopX = columnMaximum + ResolveBoundaryOffset(offsetX, countX, row + 1, column + 1);
                    var rightTopZ = rowMaximum + ResolveBoundaryOffset(offsetZ, countZ, row + 1, column + 1);
                    var rightBottomX = columnMaximum + ResolveBoundaryOffset(offsetX, countX, row, column + 1);
                    var rightBottomZ = rowMinimum + ResolveBoundaryOffset(offsetZ, countZ, row, column + 1);
                    // Every quad gets its own four vertices. Neighbours that share a corner read
                    // the same per-vertex offset, so the copies land on the same spot and no
                    // cracks open.
                    var start = vertices.Count;
                    vertices.Add(new Vector3(leftBottomX, 0f, leftBottomZ));
                    vertices.Add(new Vector3(leftTopX, 0f, leftTopZ));
                    vertices.Add(new Vector3(rightTopX, 0f, rightTopZ));
                    vertices.Add(new Vector3(rightBottomX, 0f, rightBottomZ));
                    for (var vertex = 0; vertex < 4; vertex++)
                    {
                        normals.Add(Vector3.up);
                        colors.Add(color);
                    }
                    // UVs use the unjittered corners shifted by 0.5, so local (0,0) maps to UV
                    // (0.5, 0.5) and the noise does not move the texture.
                    uvs.Add(new Vector2(columnMinimum + 0.5f, rowMinimum + 0.5f));
                    uvs.Add(new Vector2(columnMinimum + 0.5f, rowMaximum + 0.5f));
                    uvs.Add(new Vector2(columnMaximum + 0.5f, rowMaximum + 0.5f));
                    uvs.Add(new Vector2(columnMaximum + 0.5f, rowMinimum + 0.5f));
                    // The two triangles share the diagonal from bottom-left to top-right.
                    triangles.Add(start);
                    triangles.Add(start + 1);
                    triangles.Add(start + 2);
                    triangles.Add(start);
                    triangles.Add(start + 2);
                    triangles.Add(start + 3);
                }
            }
            generatedMesh.Clear();
            // Switches to 32-bit indices above 65535 vertices. Since each quad adds four vertices,
            // that happens past 16383 filled samples.
            generatedMesh.indexFormat = vertices.Count > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16;
            generatedMesh.SetVertices(vertices);
            generatedMesh.SetNormals(normals);
            generatedMesh.SetColors(colors);
            generatedMesh.SetUVs(0, uvs);
            generatedMesh.SetTriangles(triangles, 0);
            generatedMesh.RecalculateBounds();
            generatedFilter.sharedMesh = generatedMesh;
        }

        /// <summary>
        /// Replaces the logical mask with the underwater region that can be reached from the cell
        /// centers, within terrainConformMargin of the logical shape. It can add nearby dug-out
        /// samples and drop logical samples where the Terrain rises above the water plane.
        /// </summary>
        private bool TryBuildTerrainConformedMask(
            bool[,] logicalShape,
            int rows,
            int columns,
            float minimumX,
            float minimumZ,
            float stepX,
            float stepZ,
            out bool[,] result)
        {
            result = null;
            if (!conformToTerrain || previewMode || generatedObject == null || logicalShape == null) return false;
            if (!TryResolveTerrainConformContext(
                    minimumX,
                    minimumZ,
                    columns * stepX,
                    rows * stepZ,
                    out var context)) return false;
            // Distances are counted in 8-neighbour steps from the nearest logical sample. A
            // breadth-first search seeded from every logical sample fills them in, so each sample
            // gets its shortest distance.
            var distance = new int[rows, columns];
            var queue = new Queue<Vector2Int>(rows * columns);
            for (var row = 0; row < rows; row++)
            {
                for (var column = 0; column < columns; column++)
                {
                    distance[row, column] = int.MaxValue;
                    if (!logicalShape[row, column]) continue;
                    distance[row, column] = 0;
                    queue.Enqueue(new Vector2Int(column, row));
                }
            }
            // Turns the margin into steps using the smaller step size. For example, 0.20 / 0.01484
            // = 13.5 rounds up to 14.
            var maximumDistance = Mathf.CeilToInt(
                Mathf.Max(0f, terrainConformMargin) /
                Mathf.Max(0.001f, Mathf.Min(stepX, stepZ)));
            while (queue.Count > 0)
            {
                var cell = queue.Dequeue();
                var nextDistance = distance[cell.y, cell.x] + 1;
                // Samples at the maximum distance are kept but not expanded, so the band stops
                // there.
                if (nextDistance > maximumDistance) continue;
                for (var rowOffset = -1; rowOffset <= 1; rowOffset++)
                {
                    for (var columnOffset = -1; columnOffset <= 1; columnOffset++)
                    {
                        if (rowOffset == 0 && columnOffset == 0) continue;
                        var neighbourColumn = cell.x + columnOffset;
                        var neighbourRow = cell.y + rowOffset;
                        if (neighbourColumn < 0 || neighbourColumn >= columns ||
                            neighbourRow < 0 || neighbourRow >= rows ||
                            distance[neighbourRow, neighbourColumn] <= nextDistance) continue;
                        distance[neighbourRow, neighbourColumn] = nextDistance;
                        queue.Enqueue(new Vector2Int(neighbourColumn, neighbourRow));
                    }
                }
            }
            var underwater = new bool[rows, columns];
            var tolerance = Mathf.Max(0f, terrainConformHeightTolerance);
            for (var row = 0; row < rows; row++)
            {
                var z = minimumZ + (row + 0.5f) * stepZ;
                for (var column = 0; column < columns; column++)
                {
                    // Samples outside the band are never sampled and stay dry, so the flood fill
                    // below cannot leave the band.
                    if (distance[row, column] > maximumDistance) continue;
                    var x = minimumX + (column + 0.5f) * stepX;
                    var worldPoint = generatedObject.transform.TransformPoint(new Vector3(x, 0f, z));
                    var terrainY = SampleTerrainWorldY(context, worldPoint.x, worldPoint.z);
                    // The tolerance lets Terrain up to 0.01 above the water plane still count as
                    // underwater.
                    underwater[row, column] = terrainY <= context.WaterPlaneWorldY + tolerance;
                }
            }
            result = new bool[rows, columns];
            var visited = new Queue<Vector2Int>(rows * columns);
            // Seeds the flood from the sample under each cell center, but only if that sample is
            // underwater. A center already seeded is skipped.
            for (var index = 0; index < cellCenters.Count; index++)
            {
                var center = cellCenters[index];
                var column = Mathf.Clamp(Mathf.FloorToInt((center.x - minimumX) / stepX), 0, columns - 1);
                var row = Mathf.Clamp(Mathf.FloorToInt((center.y - minimumZ) / stepZ), 0, rows - 1);
                if (!underwater[row, column] || result[row, column]) continue;
                result[row, column] = true;
                visited.Enqueue(new Vector2Int(column, row));
            }
            // If no center is underwater, the caller keeps the logical shape instead of drawing
            // nothing.
            if (visited.Count == 0)
            {
                result = null;
                return false;
            }
            // An 8-connected flood fill. Separate low spots within the margin that do not connect
            // to any center stay dry.
            while (visited.Count > 0)
            {
                var cell = visited.Dequeue();
                for (var rowOffset = -1; rowOffset <= 1; rowOffset++)
                {
                    for (var columnOffset = -1; columnOffset <= 1; columnOffset++)
                    {
                        if (rowOffset == 0 && columnOffset == 0) continue;
                        var column = cell.x + columnOffset;
                        var row = cell.y + rowOffset;
                        if (column < 0 || column >= columns || row < 0 || row >= rows ||
                            result[row, column] || !underwater[row, column]) continue;
                        result[row, column] = true;
                        visited.Enqueue(new Vector2Int(column, row));
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Finds the first active Terrain whose XZ footprint fully contains the sampled area, and
        /// records the full-water plane height for it.
        /// </summary>
        private bool TryResolveTerrainConformContext(
            float minimumX,
            float minimumZ,
            float width,
            float depth,
            out TerrainConformContext context)
        {
            context = default;
            // All four corners are transformed, so a rotated or scaled generated object still gets
            // a correct world-space box.
            var a = generatedObject.transform.TransformPoint(new Vector3(minimumX, 0f, minimumZ));
            var b = generatedObject.transform.TransformPoint(new Vector3(minimumX + width, 0f, minimumZ));
            var c = generatedObject.transform.TransformPoint(new Vector3(minimumX, 0f, minimumZ + depth));
            var d = generatedObject.transform.TransformPoint(new Vector3(minimumX + width, 0f, minimumZ + depth));
            var minimumWorldX = Mathf.Min(Mathf.Min(a.x, b.x), Mathf.Min(c.x, d.x));
            var maximumWorldX = Mathf.Max(Mathf.Max(a.x, b.x), Mathf.Max(c.x, d.x));
            var minimumWorldZ = Mathf.Min(Mathf.Min(a.z, b.z), Mathf.Min(c.z, d.z));
            var maximumWorldZ = Mathf.Max(Mathf.Max(a.z, b.z), Mathf.Max(c.z, d.z));
            foreach (var terrain in Terrain.activeTerrains)
            {
                var data = terrain != null ? terrain.terrainData : null;
                if (terrain == null || data == null || !terrain.isActiveAndEnabled) continue;
                var origin = terrain.transform.position;
                var size = data.size;
                // A Terrain must contain the whole box. A pond that crosses from one Terrain into
                // another matches neither, and conforming is skipped.
                if (minimumWorldX < origin.x || maximumWorldX > origin.x + size.x ||
                    minimumWorldZ < origin.z || maximumWorldZ > origin.z + size.z) continue;
                context = new TerrainConformContext(data, origin, ResolveFullWaterPlaneWorldY());
                return true;
            }
            return false;
        }

        /// <summary>
        /// Finds the water height at full level: visualRoot's local position with y set to
        /// FullLocalY, moved into world space through its parent. Without the level visual, it uses
        /// the mesh origin's world height.
        /// </summary>
        private float ResolveFullWaterPlaneWorldY()
        {
            var levelVisual = GetComponent<WaterPondLevelVisual>();
            if (levelVisual == null || visualRoot == null)
                return generatedObject.transform.TransformPoint(Vector3.zero).y;
            var localPosition = visualRoot.localPosition;
            localPosition.y = levelVisual.FullLocalY;
            var parent = visualRoot.parent;
            return parent != null ? parent.TransformPoint(localPosition).y : localPosition.y;
        }

        /// <summary>
        /// Samples the Terrain height at a world XZ position.
        /// </summary>
        private static float SampleTerrainWorldY(
            TerrainConformContext context,
            float worldX,
            float worldZ)
        {
            var size = context.Data.size;
            // Clamping keeps samples on the Terrain's edge, and the 0.01 floor avoids dividing by
            // zero for a flat TerrainData.
            var normalizedX = Mathf.Clamp01((worldX - context.Origin.x) / Mathf.Max(0.01f, size.x));
            var normalizedZ = Mathf.Clamp01((worldZ - context.Origin.z) / Mathf.Max(0.01f, size.z));
            // GetInterpolatedHeight returns a height relative to the Terrain's position, so the
            // origin's y is added to get a world height.
            return context.Origin.y + context.Data.GetInterpolatedHeight(normalizedX, normalizedZ);
        }

        /// <summary>
        /// Holds the Terrain chosen for one BuildMesh call, together with the water plane height it
        /// is compared against.
        /// </summary>
        private readonly struct TerrainConformContext
        {
            public TerrainConformContext(TerrainData data, Vector3 origin, float waterPlaneWorldY)
            {
                Data = data;
                Origin = origin;
                WaterPlaneWorldY = waterPlaneWorldY;
            }

            public TerrainData Data { get; }
            public Vector3 Origin { get; }
            public float WaterPlaneWorldY { get; }
        }

        /// <summary>
        /// Adds one exposed edge's offset to a vertex. ResolveBoundaryOffset later divides by the
        /// count to average it.
        /// </summary>
        private static void AddBoundaryOffset(
            float[,] offsets,
            int[,] counts,
            int row,
            int column,
            float value)
        {
            offsets[row, column] += value;
            counts[row, column]++;
        }

        /// <summary>
        /// Returns the mean of every offset added to this vertex, or 0 when no exposed edge touched
        /// it.
        /// </summary>
        private static float ResolveBoundaryOffset(
            float[,] offsets,
            int[,] counts,
            int row,
            int column)
        {
            var count = counts[row, column];
            return count > 0 ? offsets[row, column] / count : 0f;
        }

        /// <summary>
        /// Returns a value within about ±amplitude, read from Perlin noise at a position scaled by
        /// the frequency. No time input is used, so the same seed and coordinates always give the
        /// same outline on every rebuild.
        /// </summary>
        private float SampleBoundaryJitter(
            float tangentCoordinate,
            float normalCoordinate,
            float axisSalt,
            float amplitude)
        {
            var frequency = Mathf.Max(0.1f, boundaryJitterFrequency);
            // With the default seed, 173 × 0.01731 = 2.99463. This moves both noise axes, so a
            // different seed reads a different part of the noise.
            var seedOffset = boundaryJitterSeed * 0.01731f;
            var noisePosition = new Vector2(
                tangentCoordinate * frequency + seedOffset + axisSalt,
                normalCoordinate * frequency * 0.37f + seedOffset * 1.913f + axisSalt * 0.113f);
            // Perlin output of roughly 0..1 is remapped to -1..1 and then scaled. A zero amplitude
            // gives 0.
            return ((Mathf.PerlinNoise(noisePosition.x, noisePosition.y) * 2f) - 1f) *
                   Mathf.Max(0f, amplitude);
        }

        /// <summary>
        /// Creates the mesh, filter and renderer only if any of them is missing. Otherwise it
        /// returns at once, so repeated rebuilds reuse the same mesh.
        /// </summary>
        private void EnsureGeneratedVisual()
        {
            if (generatedObject != null && generatedFilter != null && generatedRenderer != null && generatedMesh != null) return;
            ResolveReferences();
            // Without a sprite renderer, the components go straight onto visualRoot's object. This
            // component does not own that object, so releasing later destroys only the mesh.
            if (visualRoot != null && legacyRenderer == null)
            {
                generatedObject = visualRoot.gameObject;
                generatedFilter = generatedObject.GetComponent<MeshFilter>();
                if (generatedFilter == null) generatedFilter = generatedObject.AddComponent<MeshFilter>();
                generatedRenderer = generatedObject.GetComponent<MeshRenderer>();
                if (generatedRenderer == null) generatedRenderer = generatedObject.AddComponent<MeshRenderer>();
                ownsGeneratedObject = false;
            }
            else
            {
                // Otherwise a child object marked DontSave is created, so it is not saved with the
                // scene. It takes this object's layer and is owned, so it is destroyed on release.
                generatedObject = new GameObject("Expanded Water Shape") { hideFlags = HideFlags.DontSave, layer = gameObject.layer };
                generatedObject.transform.SetParent(visualRoot != null ? visualRoot : transform, false);
                generatedObject.transform.localPosition = Vector3.zero;
                generatedObject.transform.localScale = Vector3.one;
                // Copies this object's world rotation, while position and scale stay at the
                // parent's local identity.
                generatedObject.transform.rotation = transform.rotation;
                generatedFilter = generatedObject.AddComponent<MeshFilter>();
                generatedRenderer = generatedObject.AddComponent<MeshRenderer>();
                ownsGeneratedObject = true;
            }
            // The renderer always casts no shadows and receives none. It copies sorting settings
            // only when a sprite renderer exists.
            generatedRenderer.sharedMaterial = waterMaterial != null
                ? waterMaterial
                : legacyRenderer != null ? legacyRenderer.sharedMaterial : null;
            generatedRenderer.shadowCastingMode = ShadowCastingMode.Off;
            generatedRenderer.receiveShadows = false;
            if (legacyRenderer != null)
            {
                generatedRenderer.sortingLayerID = legacyRenderer.sortingLayerID;
                generatedRenderer.sortingOrder = legacyRenderer.sortingOrder;
            }
            // Marked DontSave, so a mesh built in edit mode is not written into the scene.
            generatedMesh = new Mesh
            {
                name = name + " Expanded Pond Surface",
                hideFlags = HideFlags.DontSave
            };
            generatedFilter.sharedMesh = generatedMesh;
        }

        /// <summary>
        /// Reads the renderer's current property block first, so other properties already set on it
        /// survive. Then it overwrites the color.
        /// </summary>
        private void ApplyTint()
        {
            if (generatedRenderer == null) return;
            if (propertyBlock == null) propertyBlock = new MaterialPropertyBlock();
            generatedRenderer.GetPropertyBlock(propertyBlock);
            var color = ResolveTint();
            // Both property names are set, so shaders that read either one pick up the tint.
            propertyBlock.SetColor("_Color", color);
            propertyBlock.SetColor("_BaseColor", color);
            generatedRenderer.SetPropertyBlock(propertyBlock);
        }

        /// <summary>
        /// The water amounts are ignored. Only the color is refreshed, without rebuilding the mesh.
        /// </summary>
        private void HandleWaterChanged(int current, int maximum) => ApplyTint();

        /// <summary>
        /// The preview tint takes priority. With no pond the tint is white, otherwise it is the
        /// pond's current visual color.
        /// </summary>
        private Color ResolveTint()
        {
            if (previewMode) return previewTint;
            return pond != null ? pond.CurrentVisualColor : Color.white;
        }

        /// <summary>
        /// Fills only null references, so values set through Configure or the Inspector are kept.
        /// After it runs, visualRoot is this transform at worst.
        /// </summary>
        private void ResolveReferences()
        {
            if (pond == null) pond = GetComponent<WaterPond>();
            if (visualRoot == null)
            {
                // Looks only for a direct child named Visual.
                var visual = transform.Find("Visual");
                visualRoot = visual != null ? visual : transform;
            }
            if (legacyRenderer == null && visualRoot != null) legacyRenderer = visualRoot.GetComponent<SpriteRenderer>();
            if (waterMaterial == null && legacyRenderer != null) waterMaterial = legacyRenderer.sharedMaterial;
        }

        private void SetLegacyVisible(bool visible)
        {
            if (legacyRenderer != null) legacyRenderer.enabled = visible;
        }

        /// <summary>
        /// Detaches the mesh from the filter before destroying it. DestroyImmediate is used outside
        /// play mode, where Destroy is not allowed. The fields are cleared so EnsureGeneratedVisual
        /// builds fresh objects next time.
        /// </summary>
        private void ReleaseGeneratedVisual()
        {
            if (generatedFilter != null) generatedFilter.sharedMesh = null;
            if (generatedMesh != null)
            {
                if (Application.isPlaying) Destroy(generatedMesh);
                else DestroyImmediate(generatedMesh);
            }
            // Objects that are not owned, such as visualRoot itself, are left alone.
            if (ownsGeneratedObject && generatedObject != null)
            {
                if (Application.isPlaying) Destroy(generatedObject);
                else DestroyImmediate(generatedObject);
            }
            generatedMesh = null;
            generatedObject = null;
            generatedFilter = null;
            generatedRenderer = null;
            ownsGeneratedObject = false;
        }

        /// <summary>
        /// Builds a rectangle from one center to the other, 2 × HalfExtent wide. It fills the gap
        /// and the facing rounded corners, so side-by-side cells join along a full straight edge.
        /// </summary>
        private Vector2[] BuildAxisAlignedBridge(Vector2 start, Vector2 end)
        {
            // Whichever axis has the larger difference decides the direction. For centers (0,0)
            // and (1,0) with the defaults, the result spans x 0..1 and y -0.46..0.46.
            if (Mathf.Abs(end.x - start.x) > Mathf.Abs(end.y - start.y))
            {
                var left = Mathf.Min(start.x, end.x);
                var right = Mathf.Max(start.x, end.x);
                var centerY = (start.y + end.y) * 0.5f;
                return new[]
                {
                    new Vector2(left, centerY - HalfExtent),
                    new Vector2(right, centerY - HalfExtent),
                    new Vector2(right, centerY + HalfExtent),
                    new Vector2(left, centerY + HalfExtent)
                };
            }
            var bottom = Mathf.Min(start.y, end.y);
            var top = Mathf.Max(start.y, end.y);
            var centerX = (start.x + end.x) * 0.5f;
            return new[]
            {
                new Vector2(centerX - HalfExtent, bottom),
                new Vector2(centerX + HalfExtent, bottom),
                new Vector2(centerX + HalfExtent, top),
                new Vector2(centerX - HalfExtent, top)
            };
        }

        /// <summary>
        /// Builds a closed polygon between two diagonal neighbours, bounded by two cubic Bezier
        /// curves. One curve runs from the start square's side to the end square's near edge, and
        /// the other mirrors it, so the joint looks like a smooth waist.
        /// </summary>
        private Vector2[] BuildDiagonalBezierBridge(Vector2 start, Vector2 end)
        {
            var startOutX = Mathf.Sign(end.x - start.x);
            var startOutY = Mathf.Sign(end.y - start.y);
            // This offset is where each rounded corner's straight edge ends. With the defaults it
            // is 0.46 - 0.16 = 0.30.
            var perpendicularOffset = Mathf.Max(0f, HalfExtent - CornerRadius);
            var handle = DiagonalBezierHandleLength;
            // Worked case for start (0,0), end (1,1) and defaults: the curve starts at (0.46,
            // 0.30) with a handle at (0.46, 0.38), and ends at (0.70, 0.54) with a handle at
            // (0.62, 0.54).
            var startRight = start + new Vector2(startOutX * HalfExtent, startOutY * perpendicularOffset);
            var startRightHandle = startRight + new Vector2(0f, startOutY * handle);
            var endLeft = end + new Vector2(-startOutX * perpendicularOffset, -startOutY * HalfExtent);
            var endLeftHandle = endLeft + new Vector2(-startOutX * handle, 0f);
            // The mirrored curve runs from (0.30, 0.46), with a handle at (0.38, 0.46), to (0.54,
            // 0.70), with a handle at (0.54, 0.62).
            var startLeft = start + new Vector2(startOutX * perpendicularOffset, startOutY * HalfExtent);
            var startLeftHandle = startLeft + new Vector2(startOutX * handle, 0f);
            var endRight = end + new Vector2(-startOutX * HalfExtent, -startOutY * perpendicularOffset);
            var endRightHandle = endRight + new Vector2(0f, -startOutY * handle);
            var segments = Mathf.Clamp(diagonalBezierSegments, 4, 24);
            // Holds both curves. With the default 20 segments, that is 42 points.
            var points = new Vector2[(segments + 1) * 2];
            for (var segment = 0; segment <= segments; segment++)
            {
                var progress = segment / (float)segments;
                points[segment] = EvaluateCubicBezier(startRight, startRightHandle, endLeftHandle, endLeft, progress);
                // The second curve is written back to front, so the array walks once around the
                // outline in order and closes from its last point to its first.
                points[points.Length - 1 - segment] =
                    EvaluateCubicBezier(startLeft, startLeftHandle, endRightHandle, endRight, progress);
            }
            return points;
        }

        /// <summary>
        /// Cubic Bezier in Bernstein form. At t = 0 it gives start and at t = 1 end. At t = 0.5 the
        /// weights are 0.125, 0.375, 0.375 and 0.125.
        /// </summary>
        private static Vector2 EvaluateCubicBezier(
            Vector2 start, Vector2 controlA, Vector2 controlB, Vector2 end, float t)
        {
            var remaining = 1f - t;
            return remaining * remaining * remaining * start +
                   3f * remaining * remaining * t * controlA +
                   3f * remaining * t * t * controlB +
                   t * t * t * end;
        }

        /// <summary>
        /// Holds a bridge polygon with its bounding box, computed once at construction so
        /// ContainsLocalPoint can reject distant points cheaply.
        /// </summary>
        private readonly struct Connection
        {
            public Connection(ConnectionKind kind, Vector2[] polygon)
            {
                Kind = kind;
                Polygon = polygon;
                var minimumX = float.MaxValue;
                var minimumY = float.MaxValue;
                var maximumX = float.MinValue;
                var maximumY = float.MinValue;
                for (var index = 0; index < polygon.Length; index++)
                {
                    var point = polygon[index];
                    if (point.x < minimumX) minimumX = point.x;
                    if (point.x > maximumX) maximumX = point.x;
                    if (point.y < minimumY) minimumY = point.y;
                    if (point.y > maximumY) maximumY = point.y;
                }
                MinX = minimumX;
                MinY = minimumY;
                MaxX = maximumX;
                MaxY = maximumY;
            }

            public ConnectionKind Kind { get; }
            public Vector2[] Polygon { get; }
            public float MinX { get; }
            public float MinY { get; }
            public float MaxX { get; }
            public float MaxY { get; }
        }

        private enum ConnectionKind
        {
            AxisAligned,
            DiagonalBezier
        }

        /// <summary>
        /// Even-odd ray test: a ray cast toward +x flips the result at each edge it crosses. Fewer
        /// than three points, or null, always gives false.
        /// </summary>
        private static bool IsPointInsidePolygon(Vector2 point, IReadOnlyList<Vector2> polygon)
        {
            if (polygon == null || polygon.Count < 3) return false;
            var inside = false;
            var previous = polygon.Count - 1;
            for (var current = 0; current < polygon.Count; current++)
            {
                var a = polygon[previous];
                var b = polygon[current];
                // A point on any edge counts as inside, so shared edges between bridges and
                // squares leave no gaps.
                if (IsPointOnSegment(point, a, b)) return true;
                var aboveA = a.y > point.y;
                var aboveB = b.y > point.y;
                // The division only runs when the two endpoints lie on opposite sides of the
                // point's y, so b.y - a.y is never zero there.
                if (aboveA != aboveB && point.x < (b.x - a.x) * (point.y - a.y) / (b.y - a.y) + a.x)
                    inside = !inside;
                previous = current;
            }
            return inside;
        }

        /// <summary>
        /// The cross product tests collinearity and the dot product tests whether the point falls
        /// within the segment. The 1e-5 tolerance is absolute and is not scaled by segment length.
        /// </summary>
        private static bool IsPointOnSegment(Vector2 point, Vector2 start, Vector2 end)
        {
            var segment = end - start;
            var relative = point - start;
            const float epsilon = 1e-5f;
            if (Mathf.Abs(segment.x * relative.y - segment.y * relative.x) > epsilon) return false;
            var dot = Vector2.Dot(relative, segment);
            return dot >= -epsilon && dot <= segment.sqrMagnitude + epsilon;
        }

        /// <summary>
        /// Folds the point into the first quadrant, then measures how far it sticks out past the
        /// corner arc's center. For defaults, relative (0.40, 0.40) gives offset (0.1, 0.1), and
        /// 0.02 ≤ 0.0256 is inside. Relative (0.42, 0.42) gives 0.0288, which is outside.
        /// </summary>
        private bool IsInsideRoundedSquare(Vector2 point, Vector2 center)
        {
            var relative = new Vector2(Mathf.Abs(point.x - center.x), Mathf.Abs(point.y - center.y));
            if (relative.x > HalfExtent || relative.y > HalfExtent) return false;
            var radius = CornerRadius;
            var corner = Mathf.Max(0f, HalfExtent - radius);
            var offset = new Vector2(Mathf.Max(0f, relative.x - corner), Mathf.Max(0f, relative.y - corner));
            return offset.sqrMagnitude <= radius * radius + 0.000001f;
        }
    }
}
