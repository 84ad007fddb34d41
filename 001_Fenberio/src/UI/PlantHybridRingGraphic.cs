/*
 * Custom UI graphic that draws a ring-shaped arc. The arc starts at the top and sweeps
 * counterclockwise through fillAmount of a full circle. The mesh is a strip of quads between an
 * outer radius, set by the shorter side of the rect, and an inner radius set by thicknessRatio.
 * The number of segments scales with the fill, so partial arcs keep about the same smoothness as a
 * full ring.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Fenberio.UI
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Plant Hybrid Ring Graphic")]
    public sealed class PlantHybridRingGraphic : MaskableGraphic
    {
        [SerializeField]
        [Range(0f, 1f)]
        private float fillAmount = 1f;

        [SerializeField]
        [Range(3, 128)]
        private int segmentCount = 64;

        [SerializeField]
        [Range(0.05f, 0.9f)]
        private float thicknessRatio = 0.28f;

        /// <summary>
        /// The setter clamps to 0..1 and marks the vertices dirty only when the value actually
        /// changes, so repeated equal sets do not rebuild the mesh.
        /// </summary>
        public float FillAmount
        {
            get => fillAmount;
            set
            {
                float clamped = Mathf.Clamp01(value);
                if (Mathf.Approximately(fillAmount, clamped))
                {
                    return;
                }

                fillAmount = clamped;
                SetVerticesDirty();
            }
        }

        protected override void OnPopulateMesh(VertexHelper vertexHelper)
        {
            vertexHelper.Clear();
            // A zero fill leaves the mesh empty.
            if (fillAmount <= 0f)
            {
                return;
            }

            Rect rect = GetPixelAdjustedRect();
            // For a 42 by 42 rect with thickness 0.28, the outer radius is 21 and the inner radius
            // is 15.12.
            float outer = Mathf.Min(rect.width, rect.height) * 0.5f;
            float inner = outer * (1f - thicknessRatio);
            if (outer <= 0f || inner < 0f)
            {
                return;
            }

            Vector2 center = rect.center;
            // For example, 64 × 0.3 = 19.2 rounds up to 20 segments; at least one is kept. The
            // sweep starts at π/2, the top, and grows counterclockwise.
            int segments = Mathf.Max(1, Mathf.CeilToInt(segmentCount * fillAmount));
            float sweep = Mathf.PI * 2f * fillAmount;
            Color32 color32 = color;

            // Adds segments + 1 vertex pairs, so even indices are outer points and odd indices are
            // inner points.
            for (int index = 0; index <= segments; index++)
            {
                float ratio = index / (float)segments;
                float angle = Mathf.PI * 0.5f + sweep * ratio;
                Vector2 direction = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));

                vertexHelper.AddVert(center + direction * outer, color32, Vector2.zero);
                vertexHelper.AddVert(center + direction * inner, color32, Vector2.zero);
            }

            // Two triangles join each outer/inner pair to the next pair, making one quad per
            // segment.
            for (int index = 0; index < segments; index++)
            {
                int outerA = index * 2;
                int innerA = outerA + 1;
                int outerB = outerA + 2;
                int innerB = outerA + 3;
                vertexHelper.AddTriangle(outerA, outerB, innerA);
                vertexHelper.AddTriangle(outerB, innerB, innerA);
            }
        }
    }
}
