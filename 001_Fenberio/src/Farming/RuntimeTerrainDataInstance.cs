/*
 * Gives a terrain its own copy of its TerrainData and terrain layers during play mode, so runtime
 * edits do not change the shared assets. The static methods add this component on demand and clone
 * lazily. EnsureWritable clones the data and points both the Terrain and its TerrainCollider at
 * the copy, and EnsureWritableLayers also swaps each layer for a clone. Outside play mode the
 * originals are returned unchanged. OnDestroy restores the originals and destroys every clone.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Fenberio.Farming
{
    [DisallowMultipleComponent]
    public sealed class RuntimeTerrainDataInstance : MonoBehaviour
    {
        private Terrain owner;
        private TerrainCollider terrainCollider;
        private TerrainData sourceData;
        private TerrainData runtimeData;
        /// <summary>
        /// Maps each original layer to its clone. runtimeLayers holds the clones themselves, so a
        /// clone passed back in is recognized and never cloned again.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<TerrainLayer, TerrainLayer> runtimeLayersBySource =
            new System.Collections.Generic.Dictionary<TerrainLayer, TerrainLayer>();
        private readonly HashSet<TerrainLayer> runtimeLayers = new HashSet<TerrainLayer>();

        /// <summary>
        /// Returns null when the terrain or its data is missing.
        /// </summary>
        public static TerrainData EnsureWritable(Terrain terrain)
        {
            if (terrain == null || terrain.terrainData == null) return null;
            if (!Application.isPlaying) return terrain.terrainData;
            var instance = terrain.GetComponent<RuntimeTerrainDataInstance>();
            if (instance == null) instance = terrain.gameObject.AddComponent<RuntimeTerrainDataInstance>();
            return instance.EnsureInstance(terrain);
        }

        public static IReadOnlyList<TerrainLayer> EnsureWritableLayers(Terrain terrain)
        {
            if (terrain == null || terrain.terrainData == null)
                return System.Array.Empty<TerrainLayer>();
            if (!Application.isPlaying) return terrain.terrainData.terrainLayers;
            var instance = terrain.GetComponent<RuntimeTerrainDataInstance>();
            if (instance == null) instance = terrain.gameObject.AddComponent<RuntimeTerrainDataInstance>();
            instance.EnsureInstance(terrain);
            return instance.EnsureLayerInstances();
        }

        /// <summary>
        /// Never creates anything: it returns the requested layer when there is no instance or no
        /// clone for it.
        /// </summary>
        public static TerrainLayer ResolveExistingWritableLayer(Terrain terrain, TerrainLayer requestedLayer)
        {
            if (terrain == null || requestedLayer == null || !Application.isPlaying)
                return requestedLayer;
            var instance = terrain.GetComponent<RuntimeTerrainDataInstance>();
            return instance != null ? instance.ResolveExistingLayer(requestedLayer) : requestedLayer;
        }

        /// <summary>
        /// Runs the copy once. Later calls return the first copy even if given a different terrain.
        /// </summary>
        private TerrainData EnsureInstance(Terrain terrain)
        {
            if (runtimeData != null) return runtimeData;
            owner = terrain; sourceData = terrain.terrainData;
            runtimeData = Instantiate(sourceData);
            runtimeData.name = sourceData.name + " (Runtime)";
            // The collider is switched too, so collisions follow edits made to the copy.
            owner.terrainData = runtimeData;
            terrainCollider = terrain.GetComponent<TerrainCollider>();
            if (terrainCollider != null) terrainCollider.terrainData = runtimeData;
            return runtimeData;
        }

        /// <summary>
        /// Replaces original layers with clones inside the copied data's layer array. The array is
        /// assigned back to terrainLayers only when at least one layer was swapped.
        /// </summary>
        private IReadOnlyList<TerrainLayer> EnsureLayerInstances()
        {
            if (runtimeData == null) return System.Array.Empty<TerrainLayer>();
            var layers = runtimeData.terrainLayers;
            bool changed = false;
            for (int index = 0; index < layers.Length; index++)
            {
                var source = layers[index];
                if (source == null || runtimeLayers.Contains(source)) continue;
                var copy = GetOrCreateRuntimeLayer(source);
                if (copy == null || copy == source) continue;
                layers[index] = copy;
                changed = true;
            }
            if (changed) runtimeData.terrainLayers = layers;
            return runtimeData.terrainLayers;
        }

        private TerrainLayer ResolveExistingLayer(TerrainLayer requestedLayer)
        {
            if (requestedLayer == null || runtimeLayers.Contains(requestedLayer))
                return requestedLayer;
            return runtimeLayersBySource.TryGetValue(requestedLayer, out var runtimeLayer)
                ? runtimeLayer
                : requestedLayer;
        }

        /// <summary>
        /// A mapped clone that has since been destroyed compares equal to null and is replaced by a
        /// new one. DontSave keeps clones out of saved scenes.
        /// </summary>
        private TerrainLayer GetOrCreateRuntimeLayer(TerrainLayer source)
        {
            if (source == null || runtimeLayers.Contains(source)) return source;
            if (runtimeLayersBySource.TryGetValue(source, out var existing) &&
                existing != null)
                return existing;

            var copy = Instantiate(source);
            copy.name = source.name;
            copy.hideFlags = HideFlags.DontSave;
            runtimeLayersBySource[source] = copy;
            runtimeLayers.Add(copy);
            return copy;
        }

        /// <summary>
        /// The Terrain and collider are restored only if they still point at the copy, so data
        /// assigned to them since then is left in place.
        /// </summary>
        private void OnDestroy()
        {
            if (runtimeData == null) return;
            if (owner != null && owner.terrainData == runtimeData) owner.terrainData = sourceData;
            if (terrainCollider != null && terrainCollider.terrainData == runtimeData) terrainCollider.terrainData = sourceData;
            foreach (var layer in runtimeLayers)
            {
                if (layer == null) continue;
                if (Application.isPlaying) Destroy(layer); else DestroyImmediate(layer);
            }
            runtimeLayers.Clear();
            runtimeLayersBySource.Clear();
            if (Application.isPlaying) Destroy(runtimeData); else DestroyImmediate(runtimeData);
            runtimeData = null;
        }
    }
}
