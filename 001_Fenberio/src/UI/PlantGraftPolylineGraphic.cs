/*
 * Draws a polyline preview on a UI canvas in two layers. Each edge is a pooled child Image that is
 * stretched and rotated between two points. The graphic's own mesh holds only a square for a lone
 * point, or a translucent fill for a closed shape of three or more points. SetPoints and Clear
 * copy the points, rebuild the child segments and mark the graphic dirty so OnPopulateMesh runs
 * again. The fill comes from ear clipping over point indices that have been reordered
 * counter-clockwise.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Fenberio.UI
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(CanvasRenderer))]
    [AddComponentMenu("Fenberio/UI/Plant Graft Polyline Graphic")]
    public sealed class PlantGraftPolylineGraphic : MaskableGraphic
    {
        /// <summary>
        /// Height of each child segment and the base size of the dot; values below 1 are raised to
        /// 1 where they are used.
        /// </summary>
        [SerializeField, Min(1f)] private float thickness = 3f;
        /// <summary>
        /// Vertex color of the closed-shape fill only; segments and the single-point square use the
        /// graphic's color.
        /// </summary>
        [SerializeField] private Color fillColor = new Color(1f, 0.45f, 0.12f, 0.24f);
        /// <summary>
        /// Filled by copying in SetPoints, so later changes to the caller's list show only after
        /// SetPoints is called again.
        /// </summary>
        private readonly List<Vector2> points = new();
        /// <summary>
        /// Triangulation output: consecutive triples of indices into points.
        /// </summary>
        private readonly List<int> triangleIndices = new();
        /// <summary>
        /// Vertices still unclipped during triangulation, held as indices into points.
        /// </summary>
        private readonly List<int> polygonIndices = new();
        /// <summary>
        /// Pool of child Images, where entry i draws the edge from points[i] to the next point.
        /// Entries are hidden when unused, never removed.
        /// </summary>
        private readonly List<Image> lineSegments = new();
        private bool closed;

        protected override void Awake()
        {
            // Makes sure a CanvasRenderer exists before the base Graphic setup runs.
            EnsureCanvasRenderer();
            base.Awake();
        }

        /// <summary>
        /// A null list clears the points but still forces the object visible. With four points and
        /// closeLine true, four segments are drawn, the last joining points[3] back to points[0],
        /// plus a fill.
        /// </summary>
        public void SetPoints(IReadOnlyList<Vector2> value, bool closeLine)
        {
            points.Clear();
            if (value != null)
            {
                for (int i = 0; i < value.Count; i++)
                    points.Add(value[i]);
            }

            // Set before RefreshLineSegments, because the segment count depends on whether the
            // line is closed.
            closed = closeLine;
            EnsureVisible();
            RefreshLineSegments();
            SetAllDirty();
        }

        public void Clear()
        {
            points.Clear();
            // Hides every segment but leaves the object active and enabled.
            closed = false;
            RefreshLineSegments();
            SetAllDirty();
        }

        protected override void OnDisable()
        {
            // The segments are separate child objects, so disabling this component does not hide
            // them on its own.
            SetSegmentsActive(0);
            base.OnDisable();
        }

        /// <summary>
        /// Lines are not part of this mesh. Two points, or any open line, leave the mesh empty, and
        /// only the child segments show.
        /// </summary>
        protected override void OnPopulateMesh(VertexHelper helper)
        {
            helper.Clear();
            if (points.Count == 0)
                return;
            if (points.Count == 1)
            {
                AddPoint(helper, points[0]);
                return;
            }
            // A closed shape needs at least three points to have an area; with two it gets only
            // its segments.
            if (closed && points.Count >= 3)
                AddFill(helper);
        }

        private void EnsureVisible()
        {
            CanvasRenderer renderer = EnsureCanvasRenderer();
            gameObject.SetActive(true);
            enabled = true;
            // A polyline is decorative UI, not a click target.
            raycastTarget = false;
            maskable = false;
            // Moved last so it draws over its siblings.
            transform.SetAsLastSibling();
            Color visible = color;
            // Only a near-zero alpha is raised to 1; a partial alpha such as 0.5 is kept.
            if (visible.a <= 0.001f)
            {
                visible.a = 1f;
                color = visible;
            }
            renderer.SetAlpha(1f);
        }

        private CanvasRenderer EnsureCanvasRenderer()
        {
            if (TryGetComponent(out CanvasRenderer renderer))
                return renderer;
            return gameObject.AddComponent<CanvasRenderer>();
        }

        private void RefreshLineSegments()
        {
            // Worked counts: 0 points give 0 segments, 1 point gives 1 (a dot), 5 open points give
            // 4, and 5 closed points give 5.
            int requiredSegments = points.Count == 0 ? 0 : points.Count == 1 ? 1 : closed ? points.Count : points.Count - 1;
            EnsureSegmentCount(requiredSegments);
            if (points.Count == 1)
            {
                // With a == b the distance would be zero, so the dot flag sizes a square of at
                // least 3 units instead.
                ConfigureSegment(lineSegments[0], points[0], points[0], true);
                SetSegmentsActive(1);
                return;
            }
            for (int i = 0; i < requiredSegments; i++)
                ConfigureSegment(lineSegments[i], points[i], points[(i + 1) % points.Count], false);
            SetSegmentsActive(requiredSegments);
        }

        private void EnsureSegmentCount(int count)
        {
            // Only grows the pool. Surplus entries stay and are hidden by SetSegmentsActive.
            while (lineSegments.Count < count)
            {
                // Parented without keeping world position, so the child works in this rect's local
                // space.
                GameObject child = new GameObject("Preview Segment", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
                child.transform.SetParent(rectTransform, false);
                Image segment = child.GetComponent<Image>();
                segment.raycastTarget = false;
                segment.maskable = false;
                // With no sprite the Image draws a plain colored rectangle.
                segment.sprite = null;
                segment.type = Image.Type.Simple;
                lineSegments.Add(segment);
            }
        }

        /// <summary>
        /// Centers the rect on the edge midpoint, sets its width to the edge length and rotates it
        /// by the edge angle. For a=(0,0) and b=(10,10), it sits at (5,5) with a width of about
        /// 14.14 and a rotation of 45 degrees.
        /// </summary>
        private void ConfigureSegment(Image segment, Vector2 a, Vector2 b, bool dot)
        {
            // Skips entries whose child object has been destroyed.
            if (segment == null)
                return;
            RectTransform rect = segment.rectTransform;
            rect.anchorMin = Vector2.one * 0.5f;
            rect.anchorMax = Vector2.one * 0.5f;
            rect.pivot = Vector2.one * 0.5f;
            rect.anchoredPosition = dot ? a : (a + b) * 0.5f;
            float length = dot ? Mathf.Max(thickness, 3f) : Vector2.Distance(a, b);
            rect.sizeDelta = new Vector2(length, Mathf.Max(thickness, 1f));
            rect.localRotation = dot ? Quaternion.identity : Quaternion.Euler(0f, 0f, Mathf.Atan2(b.y - a.y, b.x - a.x) * Mathf.Rad2Deg);
            segment.color = color;
            segment.canvasRenderer.SetAlpha(1f);
            segment.transform.SetAsLastSibling();
        }

        /// <summary>
        /// Activates the first activeCount pooled segments and hides all the others.
        /// </summary>
        private void SetSegmentsActive(int activeCount)
        {
            for (int i = 0; i < lineSegments.Count; i++)
            {
                Image segment = lineSegments[i];
                if (segment != null)
                    segment.gameObject.SetActive(i < activeCount);
            }
        }

        /// <summary>
        /// Adds a square quad with sides of 2 * radius. A thickness of 3 gives radius 2.25, so the
        /// square is 4.5 units wide; the radius never drops below 1.
        /// </summary>
        private void AddPoint(VertexHelper helper, Vector2 point)
        {
            float radius = Mathf.Max(1f, thickness * 0.75f);
            int start = helper.currentVertCount;
            UIVertex vertex = UIVertex.simpleVert;
            vertex.color = color;
            vertex.position = point + new Vector2(-radius, -radius);
            helper.AddVert(vertex);
            vertex.position = point + new Vector2(-radius, radius);
            helper.AddVert(vertex);
            vertex.position = point + new Vector2(radius, radius);
            helper.AddVert(vertex);
            vertex.position = point + new Vector2(radius, -radius);
            helper.AddVert(vertex);
            helper.AddTriangle(start, start + 1, start + 2);
            helper.AddTriangle(start, start + 2, start + 3);
        }

        /// <summary>
        /// Vertices are added in point order, so the triangle indices, which refer to points, only
        /// need the start offset.
        /// </summary>
        private void AddFill(VertexHelper helper)
        {
            // No fill is drawn if clipping yields no triangle, as with all-collinear points.
            if (!Triangulate())
                return;
            int start = helper.currentVertCount;
            UIVertex vertex = UIVertex.simpleVert;
            vertex.color = fillColor;
            for (int i = 0; i < points.Count; i++)
            {
                vertex.position = points[i];
                helper.AddVert(vertex);
            }
            for (int i = 0; i + 2 < triangleIndices.Count; i += 3)
                helper.AddTriangle(start + triangleIndices[i], start + triangleIndices[i + 1], start + triangleIndices[i + 2]);
        }

        private bool Triangulate()
        {
            triangleIndices.Clear();
            polygonIndices.Clear();
            // A negative shoelace area means clockwise order, so the indices are reversed to make
            // IsEar's positive-cross test hold. The square (0,0),(1,0),(1,1),(0,1) has area +1 and
            // keeps its order.
            bool clockwise = SignedArea() < 0f;
            for (int i = 0; i < points.Count; i++)
                polygonIndices.Add(clockwise ? points.Count - 1 - i : i);

            // At most n*n passes; each pass clips one ear or stops.
            int guard = points.Count * points.Count;
            // The guard prevents infinite loops on degenerate polygons.
            while (polygonIndices.Count > 2 && guard-- > 0)
            {
                bool cut = false;
                // Clips the first ear found, then rescans from the start of the shrunken list.
                for (int i = 0; i < polygonIndices.Count; i++)
                {
                    int previous = polygonIndices[(i - 1 + polygonIndices.Count) % polygonIndices.Count];
                    int current = polygonIndices[i];
                    int next = polygonIndices[(i + 1) % polygonIndices.Count];
                    if (!IsEar(previous, current, next))
                        continue;
                    triangleIndices.Add(previous);
                    triangleIndices.Add(current);
                    triangleIndices.Add(next);
                    polygonIndices.RemoveAt(i);
                    cut = true;
                    break;
                }
                // No ear left, as with self-intersecting input, so the fill keeps only the
                // triangles cut so far.
                if (!cut)
                    break;
            }
            return triangleIndices.Count >= 3;
        }

        /// <summary>
        /// A corner is an ear when it turns counter-clockwise by more than the tolerance and no
        /// other remaining vertex lies inside or on its triangle. A duplicate point under another
        /// index therefore blocks the ear.
        /// </summary>
        private bool IsEar(int previous, int current, int next)
        {
            Vector2 a = points[previous], b = points[current], c = points[next];
            // Reflex and near-collinear corners are rejected.
            if (Cross(b - a, c - b) <= 0.0001f)
                return false;
            for (int i = 0; i < polygonIndices.Count; i++)
            {
                int index = polygonIndices[i];
                if (index != previous && index != current && index != next && PointInTriangle(points[index], a, b, c))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Shoelace formula over the closed loop: positive for counter-clockwise order and negative
        /// for clockwise.
        /// </summary>
        private float SignedArea()
        {
            float area = 0f;
            for (int i = 0; i < points.Count; i++)
            {
                Vector2 a = points[i], b = points[(i + 1) % points.Count];
                area += a.x * b.y - b.x * a.y;
            }
            return area * 0.5f;
        }

        private static float Cross(Vector2 a, Vector2 b) { return a.x * b.y - a.y * b.x; }
        /// <summary>
        /// Expects a, b, c in counter-clockwise order. The point counts as inside when all three
        /// edge crosses are non-negative within the tolerance, so points on the boundary count as
        /// inside.
        /// </summary>
        private static bool PointInTriangle(Vector2 point, Vector2 a, Vector2 b, Vector2 c)
        {
            float d1 = Cross(b - a, point - a);
            float d2 = Cross(c - b, point - b);
            float d3 = Cross(a - c, point - c);
            return d1 >= -0.0001f && d2 >= -0.0001f && d3 >= -0.0001f;
        }
    }
}
