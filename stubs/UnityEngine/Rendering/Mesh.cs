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
            public int[] Indices = new int[0];
            public MeshTopology Topology = MeshTopology.Triangles;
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
        public bool isReadable => true;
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

        public Color[] colors
        {
            get => (Color[])cols.Clone();
            set => cols = value != null ? (Color[])value.Clone() : new Color[0];
        }

        public Color32[] colors32
        {
            get { var r = new Color32[cols.Length]; for (int i = 0; i < r.Length; i++) r[i] = cols[i]; return r; }
            set { cols = new Color[value?.Length ?? 0]; for (int i = 0; i < cols.Length; i++) cols[i] = value[i]; }
        }

        public Vector2[] uv { get => GetUVChannel(0); set => uvChannels[0] = Copy(value); }
        public Vector2[] uv2 { get => GetUVChannel(1); set => uvChannels[1] = Copy(value); }
        public Vector2[] uv3 { get => GetUVChannel(2); set => uvChannels[2] = Copy(value); }
        public Vector2[] uv4 { get => GetUVChannel(3); set => uvChannels[3] = Copy(value); }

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

        public void Clear(bool keepVertexLayout)
        {
            verts = new Vector3[0]; norms = new Vector3[0]; tans = new Vector4[0]; cols = new Color[0];
            Array.Clear(uvChannels, 0, uvChannels.Length);
            subMeshes.Clear();
            subMeshes.Add(new SubMesh());
            meshBounds = new Bounds(Vector3.zero, Vector3.zero);
        }

        public void MarkDynamic() { }
        public void UploadMeshData(bool markNoLongerReadable) { }
        public void Optimize() { }
        public void RecalculateTangents() { }

        public void RecalculateBounds() => meshBounds = BoundsUtility.FromPoints(verts, verts.Length);

        /// <summary>Area-weighted face normals summed per vertex.</summary>
        public void RecalculateNormals()
        {
            var result = new Vector3[verts.Length];
            foreach (var s in subMeshes)
            {
                if (s.Topology != MeshTopology.Triangles) continue;
                for (int i = 0; i + 2 < s.Indices.Length; i += 3)
                {
                    int a = s.Indices[i], b = s.Indices[i + 1], c = s.Indices[i + 2];
                    if (a >= verts.Length || b >= verts.Length || c >= verts.Length) continue;
                    var n = Vector3.Cross(verts[b] - verts[a], verts[c] - verts[a]);
                    result[a] += n; result[b] += n; result[c] += n;
                }
            }
            for (int i = 0; i < result.Length; i++) result[i] = result[i].normalized;
            norms = result;
        }

        public void SetVertices(Vector3[] inVertices) => vertices = inVertices;
        public void SetVertices(List<Vector3> inVertices) => verts = inVertices != null ? inVertices.ToArray() : new Vector3[0];
        public void SetVertices(List<Vector3> inVertices, int start, int length) => verts = inVertices.GetRange(start, length).ToArray();
        public void GetVertices(List<Vector3> output) { output.Clear(); output.AddRange(verts); }
        public void SetNormals(Vector3[] inNormals) => normals = inNormals;
        public void SetNormals(List<Vector3> inNormals) => norms = inNormals != null ? inNormals.ToArray() : new Vector3[0];
        public void GetNormals(List<Vector3> output) { output.Clear(); output.AddRange(norms); }
        public void SetTangents(List<Vector4> inTangents) => tans = inTangents != null ? inTangents.ToArray() : new Vector4[0];
        public void SetColors(Color[] inColors) => colors = inColors;
        public void SetColors(List<Color> inColors) => cols = inColors != null ? inColors.ToArray() : new Color[0];
        public void SetColors(List<Color32> inColors) => colors32 = inColors?.ToArray();
        public void GetColors(List<Color> output) { output.Clear(); output.AddRange(cols); }
        public void SetUVs(int channel, Vector2[] uvs) => uvChannels[channel] = Copy(uvs);
        public void SetUVs(int channel, List<Vector2> uvs) => uvChannels[channel] = uvs?.ToArray();
        public void GetUVs(int channel, List<Vector2> output) { output.Clear(); if (uvChannels[channel] != null) output.AddRange(uvChannels[channel]); }

        private SubMesh At(int submesh)
        {
            if (submesh < 0 || submesh >= subMeshes.Count) throw new IndexOutOfRangeException($"Mesh sub-mesh {submesh} out of range (subMeshCount {subMeshes.Count}).");
            return subMeshes[submesh];
        }

        public void SetTriangles(int[] indices, int submesh) => SetIndices(indices, MeshTopology.Triangles, submesh);
        public void SetTriangles(int[] indices, int submesh, bool calculateBounds) => SetIndices(indices, MeshTopology.Triangles, submesh, calculateBounds);
        public void SetTriangles(List<int> indices, int submesh) => SetIndices(indices?.ToArray(), MeshTopology.Triangles, submesh);
        public void SetTriangles(List<int> indices, int submesh, bool calculateBounds) => SetIndices(indices?.ToArray(), MeshTopology.Triangles, submesh, calculateBounds);
        public int[] GetTriangles(int submesh) => (int[])At(submesh).Indices.Clone();

        public void SetIndices(int[] indices, MeshTopology topology, int submesh) => SetIndices(indices, topology, submesh, true);

        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds, int baseVertex = 0)
        {
            var s = At(submesh);
            s.Indices = indices != null ? (int[])indices.Clone() : new int[0];
            if (baseVertex != 0) for (int i = 0; i < s.Indices.Length; i++) s.Indices[i] += baseVertex;
            s.Topology = topology;
            if (calculateBounds) RecalculateBounds();
        }

        public void SetIndices(List<int> indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0)
            => SetIndices(indices?.ToArray(), topology, submesh, calculateBounds, baseVertex);

        public int[] GetIndices(int submesh) => (int[])At(submesh).Indices.Clone();
        public void GetIndices(List<int> output, int submesh) { output.Clear(); output.AddRange(At(submesh).Indices); }
        public uint GetIndexCount(int submesh) => (uint)At(submesh).Indices.Length;
        public MeshTopology GetTopology(int submesh) => At(submesh).Topology;

        public SubMeshDescriptor GetSubMesh(int index) => new SubMeshDescriptor(0, At(index).Indices.Length, At(index).Topology);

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
        public static MeshDataArray AcquireReadOnlyMeshData(Mesh[] meshes) => new MeshDataArray(meshes);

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
            public void GetNormals(Unity.Collections.NativeArray<Vector3> outNormals) { for (int i = 0; i < outNormals.Length && i < mesh.norms.Length; i++) outNormals[i] = mesh.norms[i]; }
            public void GetIndices(Unity.Collections.NativeArray<int> outIndices, int submesh, bool applyBaseVertex = true)
            {
                var src = mesh.At(submesh).Indices;
                for (int i = 0; i < outIndices.Length && i < src.Length; i++) outIndices[i] = src[i];
            }
        }
    }
}
