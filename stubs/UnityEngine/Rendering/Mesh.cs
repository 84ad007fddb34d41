// Stand-in for UnityEngine.Mesh: vertex, index and sub-mesh data kept as arrays; nothing is uploaded.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public sealed class Mesh : Object
    {
        private Vector3[] verts = new Vector3[0];
        private Vector3[] norms = new Vector3[0];
        private Vector4[] tans = new Vector4[0];
        private Color[] cols = new Color[0];
        private Vector2[][] uvChannels = new Vector2[8][];
        private List<SubMesh> subMeshes = new List<SubMesh> { new SubMesh() };
        private Bounds meshBounds;

        private sealed class SubMesh
        {
            internal int[] Indices = new int[0];
            internal MeshTopology Topology = MeshTopology.Triangles;
        }

        public Mesh() { }

        /// <summary>Instantiate gives the copy its own vertex and index data.</summary>
        internal override Object ShallowCloneForInstantiate()
        {
            var copy = (Mesh)base.ShallowCloneForInstantiate();
            copy.subMeshes = new List<SubMesh>();
            copy.uvChannels = new Vector2[8][];
            copy.CopyFrom(this);
            return copy;
        }

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public int vertexCount => verts.Length;

        public Bounds bounds
        {
            get => meshBounds;
            set => meshBounds = value;
        }

        public int subMeshCount
        {
            get => subMeshes.Count;
            set
            {
                if (value < 0) value = 0;
                while (subMeshes.Count > value) subMeshes.RemoveAt(subMeshes.Count - 1);
                while (subMeshes.Count < value) subMeshes.Add(new SubMesh());
            }
        }

        public Vector3[] vertices
        {
            get => (Vector3[])verts.Clone();
            set => verts = value != null ? (Vector3[])value.Clone() : new Vector3[0];
        }

        public Vector3[] normals
        {
            get => (Vector3[])norms.Clone();
            set => norms = value != null ? (Vector3[])value.Clone() : new Vector3[0];
        }

        public Vector4[] tangents
        {
            get => (Vector4[])tans.Clone();
            set => tans = value != null ? (Vector4[])value.Clone() : new Vector4[0];
        }

        public Vector2[] uv { get => GetUVChannel(0); set => uvChannels[0] = Copy(value); }
        public Vector2[] uv2 { get => GetUVChannel(1); set => uvChannels[1] = Copy(value); }

        private Vector2[] GetUVChannel(int channel) => uvChannels[channel] != null ? (Vector2[])uvChannels[channel].Clone() : new Vector2[0];
        private static Vector2[] Copy(Vector2[] v) => v != null ? (Vector2[])v.Clone() : null;

        /// <summary>The indices of every sub-mesh, one after another.</summary>
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (var s in subMeshes) if (s.Topology == MeshTopology.Triangles) all.AddRange(s.Indices);
                return all.ToArray();
            }
            set
            {
                subMeshCount = Math.Max(1, subMeshCount);
                SetTriangles(value, 0);
            }
        }

        public void Clear() => Clear(true);

        internal void Clear(bool keepVertexLayout)
        {
            verts = new Vector3[0]; norms = new Vector3[0]; tans = new Vector4[0]; cols = new Color[0];
            Array.Clear(uvChannels, 0, uvChannels.Length);
            subMeshes.Clear();
            subMeshes.Add(new SubMesh());
            meshBounds = new Bounds(Vector3.zero, Vector3.zero);
        }

        public void MarkDynamic() { }

        public void RecalculateBounds() => meshBounds = BoundsUtility.FromPoints(verts, verts.Length);
        public void SetVertices(List<Vector3> inVertices) => verts = inVertices != null ? inVertices.ToArray() : new Vector3[0];
        public void SetNormals(List<Vector3> inNormals) => norms = inNormals != null ? inNormals.ToArray() : new Vector3[0];
        public void SetColors(List<Color> inColors) => cols = inColors != null ? inColors.ToArray() : new Color[0];
        public void SetUVs(int channel, List<Vector2> uvs) => uvChannels[channel] = uvs?.ToArray();

        private SubMesh At(int submesh)
        {
            if (submesh < 0 || submesh >= subMeshes.Count) throw new IndexOutOfRangeException($"Mesh sub-mesh {submesh} out of range (subMeshCount {subMeshes.Count}).");
            return subMeshes[submesh];
        }

        internal void SetTriangles(int[] indices, int submesh) => SetIndices(indices, MeshTopology.Triangles, submesh);
        public void SetTriangles(List<int> indices, int submesh) => SetIndices(indices?.ToArray(), MeshTopology.Triangles, submesh);

        internal void SetIndices(int[] indices, MeshTopology topology, int submesh) => SetIndices(indices, topology, submesh, true);

        internal void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds, int baseVertex = 0)
        {
            var s = At(submesh);
            // Indices are stored without checking them against vertexCount or the 16-bit
            // indexFormat limit. Unity rejects indices that point past the vertex array with an
            // error.
            s.Indices = indices != null ? (int[])indices.Clone() : new int[0];
            if (baseVertex != 0) for (int i = 0; i < s.Indices.Length; i++) s.Indices[i] += baseVertex;
            s.Topology = topology;
            if (calculateBounds) RecalculateBounds();
        }

        public void SetIndices(List<int> indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0)
            => SetIndices(indices?.ToArray(), topology, submesh, calculateBounds, baseVertex);

        /// <summary>
        /// indexStart is 0 for every sub-mesh, and no base vertex or bounds are filled in. Unity
        /// gives each sub-mesh's offset into the mesh's shared index buffer.
        /// </summary>
        internal SubMeshDescriptor GetSubMesh(int index) => new SubMeshDescriptor(0, At(index).Indices.Length, At(index).Topology);

        internal void CopyFrom(Mesh source)
        {
            verts = (Vector3[])source.verts.Clone();
            norms = (Vector3[])source.norms.Clone();
            tans = (Vector4[])source.tans.Clone();
            cols = (Color[])source.cols.Clone();
            for (int i = 0; i < uvChannels.Length; i++) uvChannels[i] = Copy(source.uvChannels[i]);
            subMeshes.Clear();
            foreach (var s in source.subMeshes) subMeshes.Add(new SubMesh { Indices = (int[])s.Indices.Clone(), Topology = s.Topology });
            meshBounds = source.meshBounds;
            indexFormat = source.indexFormat;
        }

        public static MeshDataArray AcquireReadOnlyMeshData(Mesh mesh) => new MeshDataArray(new[] { mesh });

        /// <summary>Read access to the meshes' data, as Unity's job-friendly mesh API gives it.</summary>
        public struct MeshDataArray : IDisposable
        {
            private readonly Mesh[] meshes;
            internal MeshDataArray(Mesh[] meshes) { this.meshes = meshes; }
            public int Length => meshes?.Length ?? 0;
            public MeshData this[int index] => new MeshData(meshes[index]);
            public void Dispose() { }
        }

        public struct MeshData
        {
            private readonly Mesh mesh;
            internal MeshData(Mesh mesh) { this.mesh = mesh; }
            public int vertexCount => mesh.verts.Length;
            public int subMeshCount => mesh.subMeshes.Count;
            public SubMeshDescriptor GetSubMesh(int index) => mesh.GetSubMesh(index);
            public void GetVertices(Unity.Collections.NativeArray<Vector3> outVertices) { for (int i = 0; i < outVertices.Length && i < mesh.verts.Length; i++) outVertices[i] = mesh.verts[i]; }
            public void GetIndices(Unity.Collections.NativeArray<int> outIndices, int submesh, bool applyBaseVertex = true)
            {
                // applyBaseVertex is ignored. SetIndices has already added any base vertex into
                // the stored indices, so they always come back with it applied, even when Unity
                // would return the raw indices.
                var src = mesh.At(submesh).Indices;
                for (int i = 0; i < outIndices.Length && i < src.Length; i++) outIndices[i] = src[i];
            }
        }
    }
}
