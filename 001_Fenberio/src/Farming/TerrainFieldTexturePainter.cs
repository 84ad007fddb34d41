/*
 * Stamps a chosen terrain layer into the splat maps of every active terrain under a rectangular
 * field, with a noisy feathered border. Paint maps the field's world rectangle, widened by the
 * transition width, into alphamap texels on each overlapping terrain. It gets writable terrain
 * data, adds the layer if it is absent, and blends each texel with a weight from
 * CalculateInfluence. ApplyTargetInfluence only ever raises the layer's weight, so overlapping or
 * repeated paints keep the strongest coverage. FindLayerAt looks up a layer by name under a point,
 * and PaintExistingPlots asks every FarmPlot to prepare its own surface.
 */
using System;
using UnityEngine;

namespace Fenberio.Farming
{
    public static class TerrainFieldTexturePainter
    {
        /// <summary>
        /// Layer name that FindLayerAt matches, ignoring case, when the caller passes no name.
        /// </summary>
        public const string DefaultTilledLayerName = "layer_MudMud_Normal2e716cd1dfbd9e5a";
        /// <summary>
        /// Returns the number of plots whose PrepareTerrainSurface call reported success, not the
        /// number of distinct terrains changed.
        /// </summary>
        public static int PaintExistingPlots()
        {
            // Outside play mode nothing is painted and the count is zero.
            if (!Application.isPlaying)
            {
                return 0;
            }

            // Passing true includes plots on inactive objects.
            FarmPlot[] plots = UnityEngine.Object.FindObjectsOfType<FarmPlot>(true);
            int paintedTerrains = 0;
            for (int i = 0; i < plots.Length; i++)
            {
                FarmPlot plot = plots[i];
                // Short-circuit order matters: plots in unloaded scenes are skipped before
                // PrepareTerrainSurface is ever called on them.
                if (plot == null || !plot.gameObject.scene.isLoaded || !plot.PrepareTerrainSurface())
                {
                    continue;
                }

                paintedTerrains++;
            }

            return paintedTerrains;
        }

        /// <summary>
        /// Returns the first layer whose name matches, searching only terrains whose horizontal
        /// bounds contain the point. Returns null if the name is blank or no such layer exists.
        /// </summary>
        public static TerrainLayer FindLayerAt(Vector3 worldPosition, string layerName = DefaultTilledLayerName)
        {
            if (string.IsNullOrWhiteSpace(layerName))
            {
                return null;
            }

            Terrain[] terrains = Terrain.activeTerrains;
            for (int terrainIndex = 0; terrainIndex < terrains.Length; terrainIndex++)
            {
                Terrain terrain = terrains[terrainIndex];
                TerrainData data = terrain != null ? terrain.terrainData : null;
                if (data == null || !ContainsHorizontalPoint(terrain, data, worldPosition))
                {
                    continue;
                }

                TerrainLayer[] layers = data.terrainLayers;
                for (int layerIndex = 0; layerIndex < layers.Length; layerIndex++)
                {
                    TerrainLayer layer = layers[layerIndex];
                    if (layer != null && string.Equals(layer.name, layerName, StringComparison.OrdinalIgnoreCase))
                    {
                        return layer;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns how many terrains had their alphamaps written. Sizes are clamped to at least
        /// 0.01, a negative transition width counts as zero, and randomness is clamped to 0..1.
        /// </summary>
        public static int Paint(
            TerrainLayer terrainLayer,
            Vector3 worldCenter,
            Vector2 worldSize,
            float transitionWidth = 0.25f,
            float transitionNoiseScale = 6f,
            float transitionRandomness = 0.7f)
        {
            if (terrainLayer == null)
            {
                return 0;
            }

            float sizeX = Mathf.Max(0.01f, worldSize.x);
            float sizeZ = Mathf.Max(0.01f, worldSize.y);
            float boundedTransitionWidth = Mathf.Max(0f, transitionWidth);
            float boundedNoiseScale = Mathf.Max(0.01f, transitionNoiseScale);
            float boundedRandomness = Mathf.Clamp01(transitionRandomness);
            float halfSizeX = sizeX * 0.5f;
            float halfSizeZ = sizeZ * 0.5f;
            // The painted bounds include the transition band, so the feathered edge outside the
            // plot is covered too.
            float paintMinX = worldCenter.x - halfSizeX - boundedTransitionWidth;
            float paintMaxX = worldCenter.x + halfSizeX + boundedTransitionWidth;
            float paintMinZ = worldCenter.z - halfSizeZ - boundedTransitionWidth;
            float paintMaxZ = worldCenter.z + halfSizeZ + boundedTransitionWidth;

            int paintedRects = 0;
            Terrain[] terrains = Terrain.activeTerrains;
            for (int terrainIndex = 0; terrainIndex < terrains.Length; terrainIndex++)
            {
                Terrain terrain = terrains[terrainIndex];
                TerrainData data = terrain != null ? terrain.terrainData : null;
                if (data == null || data.alphamapWidth <= 0 || data.alphamapHeight <= 0)
                {
                    continue;
                }

                Vector3 terrainPosition = terrain.transform.position;
                Vector3 terrainSize = data.size;
                float overlapMinX = Mathf.Max(paintMinX, terrainPosition.x);
                float overlapMaxX = Mathf.Min(paintMaxX, terrainPosition.x + terrainSize.x);
                float overlapMinZ = Mathf.Max(paintMinZ, terrainPosition.z);
                float overlapMaxZ = Mathf.Min(paintMaxZ, terrainPosition.z + terrainSize.z);
                // Terrains that only touch the rectangle at an edge, or miss it entirely, are
                // skipped.
                if (overlapMaxX <= overlapMinX || overlapMaxZ <= overlapMinZ)
                {
                    continue;
                }

                // Layers and alphamaps are changed on this writable data, not on the data read
                // above.
                TerrainData paintableData = RuntimeTerrainDataInstance.EnsureWritable(terrain);
                if (paintableData == null)
                {
                    continue;
                }

                // The layer is resolved or appended before the alphamaps are read, so the array
                // read below already has a channel for it.
                int targetLayerIndex = EnsureTerrainLayer(terrain, paintableData, terrainLayer);
                if (targetLayerIndex < 0)
                {
                    continue;
                }

                int alphamapWidth = paintableData.alphamapWidth;
                int alphamapHeight = paintableData.alphamapHeight;
                // World offsets map to texel indices; floor here and ceiling for the far edge
                // cover partly touched texels. Example: a terrain at x 0 of size 100 with 512
                // texels and overlap starting at 10 gives 10/100*512 = 51.2, floored to 51.
                int x = Mathf.Clamp(
                    Mathf.FloorToInt((overlapMinX - terrainPosition.x) / terrainSize.x * alphamapWidth),
                    0,
                    alphamapWidth);
                int rightX = Mathf.Clamp(
                    Mathf.CeilToInt((overlapMaxX - terrainPosition.x) / terrainSize.x * alphamapWidth),
                    0,
                    alphamapWidth);
                int z = Mathf.Clamp(
                    Mathf.FloorToInt((overlapMinZ - terrainPosition.z) / terrainSize.z * alphamapHeight),
                    0,
                    alphamapHeight);
                int topZ = Mathf.Clamp(
                    Mathf.CeilToInt((overlapMaxZ - terrainPosition.z) / terrainSize.z * alphamapHeight),
                    0,
                    alphamapHeight);
                int width = rightX - x;
                int height = topZ - z;
                if (width <= 0 || height <= 0)
                {
                    continue;
                }

                float[,,] alphamaps = paintableData.GetAlphamaps(x, z, width, height);
                int layerCount = alphamaps.GetLength(2);
                for (int localZ = 0; localZ < height; localZ++)
                {
                    for (int localX = 0; localX < width; localX++)
                    {
                        // Influence is sampled at texel centres, hence the half-texel offset.
                        float worldX = terrainPosition.x + (x + localX + 0.5f) / alphamapWidth * terrainSize.x;
                        float worldZ = terrainPosition.z + (z + localZ + 0.5f) / alphamapHeight * terrainSize.z;
                        float influence = CalculateInfluence(
                            worldX,
                            worldZ,
                            worldCenter,
                            halfSizeX,
                            halfSizeZ,
                            boundedTransitionWidth,
                            boundedNoiseScale,
                            boundedRandomness);
                        if (influence <= 0f)
                        {
                            continue;
                        }

                        ApplyTargetInfluence(alphamaps, localZ, localX, layerCount, targetLayerIndex, influence);
                    }
                }

                // The changed block is written back at the same origin it was read from.
                paintableData.SetAlphamaps(x, z, alphamaps);
                terrain.Flush();
                paintedRects++;
            }

            return paintedRects;
        }

        /// <summary>
        /// Raises the target layer at one texel to the given influence and scales the other layers
        /// so the weights still sum as before when they summed to 1. Example: target 0.2, others
        /// 0.8, influence 0.6 gives scale 0.4/0.8 = 0.5, so the others drop to 0.4 in total.
        /// </summary>
        private static void ApplyTargetInfluence(
            float[,,] alphamaps,
            int z,
            int x,
            int layerCount,
            int targetLayerIndex,
            float influence)
        {
            const float epsilon = 0.0001f;
            // A texel that already has at least this much of the layer is left alone, so painting
            // never thins existing coverage.
            if (alphamaps[z, x, targetLayerIndex] >= influence - epsilon)
            {
                return;
            }

            float otherWeight = 0f;
            for (int layerIndex = 0; layerIndex < layerCount; layerIndex++)
            {
                if (layerIndex != targetLayerIndex)
                {
                    otherWeight += alphamaps[z, x, layerIndex];
                }
            }

            // With no other weight to rescale, the texel becomes fully the target layer instead of
            // a partial weight.
            if (otherWeight <= epsilon)
            {
                for (int layerIndex = 0; layerIndex < layerCount; layerIndex++)
                {
                    alphamaps[z, x, layerIndex] = layerIndex == targetLayerIndex ? 1f : 0f;
                }

                return;
            }

            float remainingWeight = 1f - influence;
            float scale = remainingWeight / otherWeight;
            for (int layerIndex = 0; layerIndex < layerCount; layerIndex++)
            {
                if (layerIndex != targetLayerIndex)
                {
                    alphamaps[z, x, layerIndex] *= scale;
                }
            }

            alphamaps[z, x, targetLayerIndex] = influence;
        }

        /// <summary>
        /// Returns 1 anywhere inside the plot's rectangle, so the plot itself is always fully
        /// covered. The noisy falloff lies outside that rectangle, within the transition width.
        /// </summary>
        private static float CalculateInfluence(
            float worldX,
            float worldZ,
            Vector3 worldCenter,
            float halfSizeX,
            float halfSizeZ,
            float transitionWidth,
            float noiseScale,
            float randomness)
        {
            float deltaX = worldX - worldCenter.x;
            float deltaZ = worldZ - worldCenter.z;
            float outsideX = Mathf.Max(0f, Mathf.Abs(deltaX) - halfSizeX);
            float outsideZ = Mathf.Max(0f, Mathf.Abs(deltaZ) - halfSizeZ);
            // Example: half sizes 2 and 1.5, so a texel 2.1 from the center along x (0 along z)
            // is 0.1 into the transition.
            float signedDistance = Mathf.Sqrt(outsideX * outsideX + outsideZ * outsideZ);
            // Zero distance means the texel lies inside the plot rectangle.
            if (signedDistance <= 0f)
            {
                return 1f;
            }

            // Fixed offsets move the sample away from the noise grid's origin.
            float noiseSample = Mathf.PerlinNoise(worldX * noiseScale + 37.17f, worldZ * noiseScale + 91.73f);
            // Noise moves the edge inward or outward by at most 0.45 of the transition width,
            // scaled by randomness.
            float noiseOffset = (noiseSample - 0.5f) * transitionWidth * randomness * 0.9f;
            float noisySignedDistance = Mathf.Max(0f, signedDistance - noiseOffset);
            if (transitionWidth <= 0f || noisySignedDistance >= transitionWidth)
            {
                return 0f;
            }

            // Example with width 0.25, randomness 0.7, distance 0.1 and a noise sample of 0.5: the
            // offset is 0, so this is 0.6. The core size is 0.191, the smoothstep of 0.506 is
            // about 0.508, and the strength of 0.8425 gives about 0.43.
            float normalizedInfluence = 1f - noisySignedDistance / transitionWidth;
            float coreSize = Mathf.Lerp(0.1f, Mathf.Lerp(0.04f, 0.42f, noiseSample), randomness);
            // Values below the noise-dependent core size are cut to zero, which leaves a ragged
            // outer edge rather than a thin fade.
            if (normalizedInfluence <= coreSize)
            {
                return 0f;
            }

            float smoothstep = Mathf.InverseLerp(coreSize, 1f, normalizedInfluence);
            float shapedInfluence = smoothstep * smoothstep * (3f - 2f * smoothstep);
            // Noise also dims the result by up to 45 percent when randomness is 1.
            float noiseStrength = Mathf.Lerp(1f, Mathf.Lerp(0.55f, 1f, noiseSample), randomness);
            return Mathf.Clamp01(shapedInfluence * noiseStrength);
        }

        /// <summary>
        /// Returns the index of the requested layer, or of its writable counterpart, in the data's
        /// layer array, and appends that layer when neither is present.
        /// </summary>
        private static int EnsureTerrainLayer(Terrain terrain, TerrainData data, TerrainLayer requestedLayer)
        {
            TerrainLayer[] layers = data.terrainLayers;
            for (int layerIndex = 0; layerIndex < layers.Length; layerIndex++)
            {
                if (layers[layerIndex] == requestedLayer)
                {
                    return layerIndex;
                }
            }

            // The writable data may hold a substitute for the requested layer, so that substitute
            // is looked up before anything is appended.
            TerrainLayer writableLayer = RuntimeTerrainDataInstance.ResolveExistingWritableLayer(terrain, requestedLayer);
            if (writableLayer != requestedLayer)
            {
                for (int layerIndex = 0; layerIndex < layers.Length; layerIndex++)
                {
                    if (layers[layerIndex] == writableLayer)
                    {
                        return layerIndex;
                    }
                }
            }

            // Appending adds a new splat channel, and the returned index points at it.
            TerrainLayer[] expandedLayers = new TerrainLayer[layers.Length + 1];
            Array.Copy(layers, expandedLayers, layers.Length);
            expandedLayers[layers.Length] = writableLayer;
            data.terrainLayers = expandedLayers;
            return expandedLayers.Length - 1;
        }

        /// <summary>
        /// The check is inclusive at both edges and ignores height.
        /// </summary>
        private static bool ContainsHorizontalPoint(Terrain terrain, TerrainData data, Vector3 worldPosition)
        {
            Vector3 terrainPosition = terrain.transform.position;
            Vector3 terrainSize = data.size;
            return worldPosition.x >= terrainPosition.x &&
                   worldPosition.x <= terrainPosition.x + terrainSize.x &&
                   worldPosition.z >= terrainPosition.z &&
                   worldPosition.z <= terrainPosition.z + terrainSize.z;
        }
    }
}
