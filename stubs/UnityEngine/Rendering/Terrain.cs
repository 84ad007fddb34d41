// Stand-in for UnityEngine's Terrain, TerrainData, TerrainLayer and TerrainCollider: heightmap and alphamap arrays are kept and heights are sampled from them.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class TerrainLayer : Object
    {
        public Texture2D diffuseTexture { get; set; }
        public Texture2D normalMapTexture { get; set; }
        public Texture2D maskMapTexture { get; set; }
        public Vector2 tileSize { get; set; } = new Vector2(15f, 15f);
        public Vector2 tileOffset { get; set; }
        public Color specular { get; set; }
        public float metallic { get; set; }
        public float smoothness { get; set; }
        public float normalScale { get; set; } = 1f;
        public Vector4 diffuseRemapMin { get; set; }
        public Vector4 diffuseRemapMax { get; set; } = new Vector4(1f, 1f, 1f, 1f);
    }

    public enum DetailRenderMode { GrassBillboard = 0, VertexLit = 1, Grass = 2 }

    [Serializable]
    public sealed class DetailPrototype
    {
        public GameObject prototype { get; set; }
        public Texture2D prototypeTexture { get; set; }
        public bool usePrototypeMesh { get; set; }
        public float minWidth { get; set; } = 1f;
        public float maxWidth { get; set; } = 2f;
        public float minHeight { get; set; } = 1f;
        public float maxHeight { get; set; } = 2f;
        public Color healthyColor { get; set; } = new Color(1f, 1f, 1f, 1f);
        public Color dryColor { get; set; } = new Color(1f, 1f, 1f, 1f);
        public DetailRenderMode renderMode { get; set; } = DetailRenderMode.Grass;
    }

    /// <summary>A heightmap (normalized 0..1 heights, scaled by size.y) and per-layer alphamaps.</summary>
    public sealed class TerrainData : Object
    {
        [SerializeField] private int heightRes = 33;
        [SerializeField] private float[] heights = new float[33 * 33];
        [SerializeField] private Vector3 terrainSize = new Vector3(1000f, 600f, 1000f);
        [SerializeField] private int alphaRes = 16;
        [SerializeField] private float[] alphas = new float[0];
        [SerializeField] private TerrainLayer[] layers = new TerrainLayer[0];
        [SerializeField] private int detailRes = 0;
        [SerializeField] private int detailResPerPatch = 8;
        [SerializeField] private DetailPrototype[] details = new DetailPrototype[0];
        private List<int[]> detailLayers = new List<int[]>();

        public TerrainData() { }

        /// <summary>Instantiate gives the copy its own heightmap, alphamap and detail arrays.</summary>
        internal override Object ShallowCloneForInstantiate()
        {
            var copy = (TerrainData)base.ShallowCloneForInstantiate();
            copy.heights = (float[])heights.Clone();
            copy.alphas = (float[])alphas.Clone();
            copy.layers = (TerrainLayer[])layers.Clone();
            copy.details = (DetailPrototype[])details.Clone();
            copy.detailLayers = new List<int[]>();
            foreach (var layer in detailLayers) copy.detailLayers.Add((int[])layer?.Clone());
            return copy;
        }

        /// <summary>Samples per side of the heightmap; setting it clears the heights.</summary>
        public int heightmapResolution
        {
            get => heightRes;
            set
            {
                heightRes = Math.Max(2, Math.Min(4097, value));
                heights = new float[heightRes * heightRes];
            }
        }

        public int heightmapWidth => heightRes;
        public int heightmapHeight => heightRes;

        public Vector3 size
        {
            get => terrainSize;
            set => terrainSize = value;
        }

        public Vector3 heightmapScale => new Vector3(terrainSize.x / (heightRes - 1), terrainSize.y, terrainSize.z / (heightRes - 1));

        public Bounds bounds
        {
            get
            {
                float min = float.MaxValue, max = float.MinValue;
                foreach (var h in heights) { if (h < min) min = h; if (h > max) max = h; }
                if (heights.Length == 0) { min = 0f; max = 0f; }
                var b = new Bounds();
                b.SetMinMax(new Vector3(0f, min * terrainSize.y, 0f), new Vector3(terrainSize.x, max * terrainSize.y, terrainSize.z));
                return b;
            }
        }

        /// <summary>Heights [y, x] of a block of the heightmap, normalized to 0..1.</summary>
        public float[,] GetHeights(int xBase, int yBase, int width, int height)
        {
            CheckBlock(xBase, yBase, width, height, heightRes);
            var result = new float[height, width];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    result[y, x] = heights[(yBase + y) * heightRes + xBase + x];
            return result;
        }

        public void SetHeights(int xBase, int yBase, float[,] block)
        {
            if (block == null) throw new ArgumentNullException(nameof(block));
            int h = block.GetLength(0), w = block.GetLength(1);
            CheckBlock(xBase, yBase, w, h, heightRes);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    heights[(yBase + y) * heightRes + xBase + x] = Math.Max(0f, Math.Min(1f, block[y, x]));
        }

        public void SetHeightsDelayLOD(int xBase, int yBase, float[,] block) => SetHeights(xBase, yBase, block);
        public void SyncHeightmap() { }

        /// <summary>The height of one sample, in world units above the terrain's base.</summary>
        public float GetHeight(int x, int y)
        {
            x = Math.Max(0, Math.Min(heightRes - 1, x));
            y = Math.Max(0, Math.Min(heightRes - 1, y));
            return heights[y * heightRes + x] * terrainSize.y;
        }

        /// <summary>The bilinearly interpolated height at normalized coordinates (0..1 across the terrain), in world units.</summary>
        public float GetInterpolatedHeight(float x, float y)
        {
            float fx = Math.Max(0f, Math.Min(1f, x)) * (heightRes - 1);
            float fy = Math.Max(0f, Math.Min(1f, y)) * (heightRes - 1);
            int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy);
            int x1 = Math.Min(x0 + 1, heightRes - 1), y1 = Math.Min(y0 + 1, heightRes - 1);
            float tx = fx - x0, ty = fy - y0;
            float h00 = heights[y0 * heightRes + x0], h10 = heights[y0 * heightRes + x1];
            float h01 = heights[y1 * heightRes + x0], h11 = heights[y1 * heightRes + x1];
            float a = h00 + (h10 - h00) * tx, b = h01 + (h11 - h01) * tx;
            return (a + (b - a) * ty) * terrainSize.y;
        }

        public Vector3 GetInterpolatedNormal(float x, float y)
        {
            float d = 1f / Math.Max(1, heightRes - 1);
            float hl = GetInterpolatedHeight(x - d, y), hr = GetInterpolatedHeight(x + d, y);
            float hd = GetInterpolatedHeight(x, y - d), hu = GetInterpolatedHeight(x, y + d);
            var n = new Vector3((hl - hr) / (2f * d * terrainSize.x), 1f, (hd - hu) / (2f * d * terrainSize.z));
            return n.normalized;
        }

        public float GetSteepness(float x, float y)
        {
            var n = GetInterpolatedNormal(x, y);
            return (float)(Math.Acos(Math.Max(-1f, Math.Min(1f, n.y))) * 180.0 / Math.PI);
        }

        // ---- alphamaps ----

        public int alphamapResolution
        {
            get => alphaRes;
            set
            {
                alphaRes = Math.Max(16, Math.Min(2048, value));
                ResetAlphamaps();
            }
        }

        public int alphamapWidth => alphaRes;
        public int alphamapHeight => alphaRes;
        public int alphamapLayers => layers.Length;

        /// <summary>The layers painted on the terrain; adding a layer keeps the existing weights (the first layer starts fully painted).</summary>
        public TerrainLayer[] terrainLayers
        {
            get => (TerrainLayer[])layers.Clone();
            set
            {
                var next = value != null ? (TerrainLayer[])value.Clone() : new TerrainLayer[0];
                int oldCount = layers.Length, newCount = next.Length;
                var old = alphas;
                layers = next;
                alphas = new float[alphaRes * alphaRes * newCount];
                for (int i = 0; i < alphaRes * alphaRes; i++)
                    for (int l = 0; l < newCount; l++)
                        alphas[i * newCount + l] = l < oldCount && old.Length == alphaRes * alphaRes * oldCount ? old[i * oldCount + l] : (oldCount == 0 && l == 0 ? 1f : 0f);
            }
        }

        private void ResetAlphamaps()
        {
            int n = layers.Length;
            alphas = new float[alphaRes * alphaRes * n];
            if (n > 0) for (int i = 0; i < alphaRes * alphaRes; i++) alphas[i * n] = 1f;
        }

        /// <summary>Layer weights [y, x, layer] of a block of the alphamap.</summary>
        public float[,,] GetAlphamaps(int x, int y, int width, int height)
        {
            CheckBlock(x, y, width, height, alphaRes);
            int n = layers.Length;
            var result = new float[height, width, n];
            for (int j = 0; j < height; j++)
                for (int i = 0; i < width; i++)
                    for (int l = 0; l < n; l++)
                        result[j, i, l] = alphas[((y + j) * alphaRes + x + i) * n + l];
            return result;
        }

        public void SetAlphamaps(int x, int y, float[,,] map)
        {
            if (map == null) throw new ArgumentNullException(nameof(map));
            int h = map.GetLength(0), w = map.GetLength(1), n = layers.Length;
            if (map.GetLength(2) != n) throw new ArgumentException($"Alphamap has {map.GetLength(2)} layers; the terrain has {n}.");
            CheckBlock(x, y, w, h, alphaRes);
            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++)
                    for (int l = 0; l < n; l++)
                        alphas[((y + j) * alphaRes + x + i) * n + l] = map[j, i, l];
        }

        // ---- detail (grass) layers ----

        public int detailWidth => detailRes;
        public int detailHeight => detailRes;
        public int detailResolution => detailRes;
        public int detailResolutionPerPatch => detailResPerPatch;

        /// <summary>Sets the detail map's size; the density of every layer is cleared.</summary>
        public void SetDetailResolution(int detailResolution, int resolutionPerPatch)
        {
            detailRes = Math.Max(0, Math.Min(4048, detailResolution));
            detailResPerPatch = Math.Max(8, resolutionPerPatch);
            detailLayers.Clear();
        }

        public DetailPrototype[] detailPrototypes
        {
            get => (DetailPrototype[])details.Clone();
            set
            {
                details = value != null ? (DetailPrototype[])value.Clone() : new DetailPrototype[0];
                while (detailLayers.Count > details.Length) detailLayers.RemoveAt(detailLayers.Count - 1);
            }
        }

        private int[] DetailLayer(int layer)
        {
            if (layer < 0 || layer >= details.Length) throw new ArgumentOutOfRangeException(nameof(layer), $"Detail layer {layer} of {details.Length}.");
            while (detailLayers.Count <= layer) detailLayers.Add(null);
            return detailLayers[layer] ??= new int[detailRes * detailRes];
        }

        /// <summary>Densities [y, x] of a block of one detail layer.</summary>
        public int[,] GetDetailLayer(int xBase, int yBase, int width, int height, int layer)
        {
            CheckBlock(xBase, yBase, width, height, detailRes);
            var map = DetailLayer(layer);
            var result = new int[height, width];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    result[y, x] = map[(yBase + y) * detailRes + xBase + x];
            return result;
        }

        public void SetDetailLayer(int xBase, int yBase, int layer, int[,] block)
        {
            if (block == null) throw new ArgumentNullException(nameof(block));
            int h = block.GetLength(0), w = block.GetLength(1);
            CheckBlock(xBase, yBase, w, h, detailRes);
            var map = DetailLayer(layer);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    map[(yBase + y) * detailRes + xBase + x] = block[y, x];
        }

        private static void CheckBlock(int x, int y, int w, int h, int res)
        {
            if (x < 0 || y < 0 || w < 0 || h < 0 || x + w > res || y + h > res)
                throw new ArgumentException($"Block ({x}, {y}, {w}x{h}) is outside the {res}x{res} map.");
        }
    }

    public sealed class Terrain : Behaviour
    {
        public TerrainData terrainData { get; set; }
        public Material materialTemplate { get; set; }
        public bool drawHeightmap { get; set; } = true;
        public bool drawTreesAndFoliage { get; set; } = true;
        public bool drawInstanced { get; set; }
        public float basemapDistance { get; set; } = 1000f;
        public float treeDistance { get; set; } = 5000f;
        public float detailObjectDistance { get; set; } = 80f;
        public float heightmapPixelError { get; set; } = 5f;
        public bool allowAutoConnect { get; set; }
        public int groupingID { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;

        /// <summary>The enabled terrains on active objects.</summary>
        public static Terrain[] activeTerrains
        {
            get
            {
                var list = new List<Terrain>();
                foreach (var t in FindObjectsOfType<Terrain>())
                    if (t != null && t.isActiveAndEnabled) list.Add(t);
                return list.ToArray();
            }
        }

        public static Terrain activeTerrain
        {
            get
            {
                var all = activeTerrains;
                return all.Length > 0 ? all[0] : null;
            }
        }

        public Vector3 GetPosition() => transform.position;

        /// <summary>The terrain's height under the world position, relative to the terrain's own height.</summary>
        public float SampleHeight(Vector3 worldPosition)
        {
            if (terrainData == null) return 0f;
            var origin = GetPosition();
            var size = terrainData.size;
            float u = size.x > 0f ? (worldPosition.x - origin.x) / size.x : 0f;
            float v = size.z > 0f ? (worldPosition.z - origin.z) / size.z : 0f;
            return terrainData.GetInterpolatedHeight(u, v);
        }

        public void Flush() { }
        public void SetNeighbors(Terrain left, Terrain top, Terrain right, Terrain bottom) { }
    }
}
