// Stand-in for UnityEngine.UI.VertexHelper and UnityEngine.UIVertex: the vertex and index lists a graphic fills.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Here normal, tangent and uv1 to uv3 are internal, while Unity's are public.
    /// </summary>
    [Serializable]
    public struct UIVertex
    {
        public Vector3 position;
        [SerializeField] internal Vector3 normal;
        [SerializeField] internal Vector4 tangent;
        public Color32 color;
        public Vector4 uv0;
        [SerializeField] internal Vector4 uv1;
        [SerializeField] internal Vector4 uv2;
        [SerializeField] internal Vector4 uv3;

        public static UIVertex simpleVert = new UIVertex
        {
            position = Vector3.zero,
            normal = Vector3.back,
            tangent = new Vector4(1f, 0f, 0f, -1f),
            color = new Color32(255, 255, 255, 255),
            uv0 = Vector4.zero,
            uv1 = Vector4.zero,
            uv2 = Vector4.zero,
            uv3 = Vector4.zero,
        };
    }
}

namespace UnityEngine.UI
{
    /// <summary>
    /// Unlike Unity's VertexHelper, this stub has no FillMesh and only keeps the lists.
    /// </summary>
    public class VertexHelper : IDisposable
    {
        private readonly List<UIVertex> m_Vertices = new List<UIVertex>();
        private readonly List<int> m_Indices = new List<int>();

        public VertexHelper() { }

        public int currentVertCount => m_Vertices.Count;

        internal int currentIndexCount => m_Indices.Count;

        /// <summary>The triangle indices added so far (read only).</summary>
        internal IReadOnlyList<int> indices => m_Indices;

        public void Clear()
        {
            m_Vertices.Clear();
            m_Indices.Clear();
        }

        public void Dispose() => Clear();

        internal void PopulateUIVertex(ref UIVertex vertex, int i) => vertex = m_Vertices[i];

        internal void AddVert(Vector3 position, Color32 color, Vector4 uv0, Vector4 uv1, Vector4 uv2, Vector4 uv3, Vector3 normal, Vector4 tangent)
        {
            m_Vertices.Add(new UIVertex
            {
                position = position, color = color, uv0 = uv0, uv1 = uv1, uv2 = uv2, uv3 = uv3, normal = normal, tangent = tangent,
            });
        }

        internal void AddVert(Vector3 position, Color32 color, Vector4 uv0, Vector4 uv1, Vector3 normal, Vector4 tangent) =>
            AddVert(position, color, uv0, uv1, Vector4.zero, Vector4.zero, normal, tangent);

        public void AddVert(Vector3 position, Color32 color, Vector4 uv0) =>
            AddVert(position, color, uv0, Vector4.zero, Vector3.back, new Vector4(1f, 0f, 0f, -1f));

        public void AddVert(UIVertex v) => m_Vertices.Add(v);

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            m_Indices.Add(idx0);
            m_Indices.Add(idx1);
            m_Indices.Add(idx2);
        }

        internal void AddUIVertexStream(List<UIVertex> verts, List<int> indices)
        {
            if (verts != null)
                m_Vertices.AddRange(verts);
            if (indices != null)
                m_Indices.AddRange(indices);
        }
    }
}
