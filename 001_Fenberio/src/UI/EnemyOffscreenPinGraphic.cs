/*
 * Builds a UI mesh for a map pin: a filled circle set above the rect center and a triangle tail
 * whose tip touches the bottom edge. Every vertex uses the Graphic's color and zero UVs. The shape
 * is rebuilt from the rect size and four clamped ratios each time Unity repopulates the mesh.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Fenberio.UI
{
    [AddComponentMenu("Fenberio/UI/Enemy Offscreen Pin Graphic")]
    public sealed class EnemyOffscreenPinGraphic : MaskableGraphic
    {
        [SerializeField, Range(12, 64)] private int circleSegments = 32;
        [SerializeField, Range(0.2f, 0.48f)] private float circleRadiusRatio = 0.34f;
        [SerializeField, Range(-0.2f, 0.3f)] private float circleCenterHeightRatio = 0.12f;
        [SerializeField, Range(0.35f, 0.95f)] private float tailBaseWidthRatio = 0.7f;

        public int CircleSegments => circleSegments;
        /// <summary>
        /// Uses the same offset from the rect center as the circle center in the mesh, so a caller
        /// can place content over the circle.
        /// </summary>
        public Vector2 CircleCenterLocalOffset =>
            new Vector2(0f, rectTransform.rect.height * circleCenterHeightRatio);

        protected override void OnPopulateMesh(VertexHelper vertexHelper)
        {
            vertexHelper.Clear();
            Rect rect = rectTransform.rect;
            // A zero or negative rect produces an empty mesh.
            if (rect.width <= 0f || rect.height <= 0f)
                return;

            int segments = Mathf.Clamp(circleSegments, 12, 64);
            // The radius is capped at half the width: a 100x150 rect with ratio 0.34 gives min(50,
            // 51) = 50, and the center sits 18 above the rect center.
            float circleRadius = Mathf.Min(rect.width * 0.5f, rect.height * circleRadiusRatio);
            Vector2 center = new Vector2(
                rect.center.x,
                rect.center.y + rect.height * circleCenterHeightRatio);
            float tailHalfWidth = circleRadius * Mathf.Clamp(tailBaseWidthRatio, 0.35f, 0.95f);
            // The tail's base lies inside the circle, 0.28 radius below its center, so the two
            // shapes overlap with no gap; with radius 50 and ratio 0.7, the base is 70 wide and 14
            // below the center.
            float tailBaseY = center.y - circleRadius * 0.28f;
            Vector2 tailTip = new Vector2(rect.center.x, rect.yMin);

            AddTriangle(
                vertexHelper,
                new Vector2(center.x - tailHalfWidth, tailBaseY),
                new Vector2(center.x + tailHalfWidth, tailBaseY),
                tailTip);

            int centerVertex = AddVertex(vertexHelper, center);
            int previousVertex = -1;
            // The loop runs to segments inclusive, so the last rim vertex repeats angle 0 and
            // closes the fan; this gives segments+1 rim vertices and segments triangles.
            for (int i = 0; i <= segments; i++)
            {
                float angle = Mathf.PI * 2f * i / segments;
                Vector2 position = center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * circleRadius;
                int currentVertex = AddVertex(vertexHelper, position);
                if (previousVertex >= 0)
                    vertexHelper.AddTriangle(centerVertex, previousVertex, currentVertex);
                previousVertex = currentVertex;
            }
        }

        private void AddTriangle(
            VertexHelper vertexHelper,
            Vector2 a,
            Vector2 b,
            Vector2 c)
        {
            int start = vertexHelper.currentVertCount;
            AddVertex(vertexHelper, a);
            AddVertex(vertexHelper, b);
            AddVertex(vertexHelper, c);
            vertexHelper.AddTriangle(start, start + 1, start + 2);
        }

        private int AddVertex(VertexHelper vertexHelper, Vector2 position)
        {
            UIVertex vertex = UIVertex.simpleVert;
            vertex.color = color;
            vertex.position = position;
            vertex.uv0 = Vector2.zero;
            vertexHelper.AddVert(vertex);
            // Returns the index of the vertex just added, which is then used in triangle indices.
            return vertexHelper.currentVertCount - 1;
        }
    }
}
