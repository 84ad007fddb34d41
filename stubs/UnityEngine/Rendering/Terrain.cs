// Stand-in for UnityEngine's Terrain, TerrainData, TerrainLayer and TerrainCollider: heightmap and alphamap arrays are kept and heights are sampled from them.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class TerrainLayer : Object
    {
        public float metallic { get; set; }
    }

    [Serializable]
    public sealed class DetailPrototype
    {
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
                // Clamps to 2..4097 without rounding; Unity rounds the value to a power of two
                // plus one and keeps it between 33 and 4097, so a value such as 100 gives a
                // different resolution here.
                heightRes = Math.Max(2, Math.Min(4097, value));
                heights = new float[heightRes * heightRes];
            }
        }

        public Vector3 size
        {
            get => terrainSize;
            set => terrainSize = value;
        }

        internal Bounds bounds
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

        /// <summary>
        /// Nothing in this class sets alphaRes, so the alphamap stays 16 by 16 here; Unity lets
        /// alphamapResolution change it.
        /// </summary>
        public int alphamapWidth => alphaRes;
        public int alphamapHeight => alphaRes;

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
        /// <summary>
        /// Nothing in this class sets detailRes, so the detail maps stay empty and SetDetailLayer
        /// accepts only empty blocks; Unity sizes them with SetDetailResolution.
        /// </summary>
        public int detailHeight => detailRes;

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

        /// <summary>
        /// Does nothing in this stub; Unity's Flush makes pending terrain changes take effect.
        /// </summary>
        public void Flush() { }
    }
}
