/*
 * Keeps one composited sprite and its texture for each distinct set of head, body, root and
 * placement, so repeated requests reuse earlier output of PlantGridPixelComposer.Compose. The
 * string key holds each part's sprite instance ID, origin, scale, rotation and sorted cell
 * offsets, and a hit counts only while both cached objects still exist. Failed or stale entries
 * have their objects destroyed, and Clear empties the whole store. Returned objects stay owned by
 * the cache, and if a caller destroys them the next lookup rebuilds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace Fenberio.Farming.Hybridization
{
    /// <summary>
    /// 网格组装缓存只保存运行时合成结果。它永远不会改写头部、身体或根部模块
    /// 的 Sprite，也不会把预览用的占格偏移反向写入模块资源。
    /// </summary>
    public static class PlantGridCompositeSpriteCache
    {
        /// <summary>
        /// Pairs the sprite with its texture so both are destroyed together.
        /// </summary>
        private sealed class CacheEntry
        {
            public CacheEntry(Sprite sprite, Texture2D texture)
            {
                Sprite = sprite;
                Texture = texture;
            }

            public Sprite Sprite { get; }
            public Texture2D Texture { get; }

            /// <summary>
            /// Uses Unity's overloaded null test, so this turns false once either object has been
            /// destroyed elsewhere.
            /// </summary>
            public bool IsValid => Sprite != null && Texture != null;
        }

        private static readonly Dictionary<string, CacheEntry> Entries = new Dictionary<string, CacheEntry>();

        public static int Count => Entries.Count;

        /// <summary>
        /// resultName names only newly built objects. It is not part of the key, so a hit keeps
        /// whatever name the first call gave.
        /// </summary>
        public static Sprite GetOrCreate(
            PlantHybridPartAsset head,
            PlantHybridPartAsset body,
            PlantHybridPartAsset root,
            PlantGridAssemblyDefinition assembly,
            out Texture2D texture,
            string resultName = "PlantGridShared")
        {
            texture = null;
            // Head and body sprites are required; a root without a sprite is passed on, and the
            // composer then simply draws no root.
            if (head?.Sprite == null || body?.Sprite == null || root == null || assembly == null)
                return null;

            string key = BuildKey(head, body, root, assembly);
            if (Entries.TryGetValue(key, out CacheEntry existing) && existing.IsValid)
            {
                texture = existing.Texture;
                return existing.Sprite;
            }

            // A key whose objects were destroyed is cleaned out before the rebuild.
            if (existing != null)
                DestroyEntry(existing);

            Sprite sprite = PlantGridPixelComposer.Compose(
                head, body, root, assembly, out Texture2D composite,
                resultName);

            // On failure any half-built object is destroyed and the key removed, so the next call
            // tries again.
            if (sprite == null || composite == null)
            {
                DestroyObject(sprite);
                DestroyObject(composite);
                Entries.Remove(key);
                return null;
            }

            var entry = new CacheEntry(sprite, composite);
            Entries[key] = entry;
            texture = composite;
            return sprite;
        }

        public static void Clear()
        {
            foreach (CacheEntry entry in Entries.Values)
                DestroyEntry(entry);
            Entries.Clear();
        }

        /// <summary>
        /// SubsystemRegistration runs when play mode starts, so objects left from a previous
        /// session are freed even if the static dictionary survived.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetRuntimeCache()
        {
            Clear();
        }

        /// <summary>
        /// Node directions and display names are not in the key, so changing only those reuses the
        /// cached image.
        /// </summary>
        private static string BuildKey(
            PlantHybridPartAsset head,
            PlantHybridPartAsset body,
            PlantHybridPartAsset root,
            PlantGridAssemblyDefinition assembly)
        {
            var builder = new StringBuilder(256);
            AppendPart(builder, head, assembly.HeadOrigin);
            AppendPart(builder, body, assembly.BodyOrigin);
            AppendPart(builder, root, assembly.RootOrigin);
            return builder.ToString();
        }

        private static void AppendPart(StringBuilder builder, PlantHybridPartAsset part, Vector2Int origin)
        {
            // The sprite's instance ID stands for its pixels, and a missing sprite writes 0.
            builder.Append(part != null && part.Sprite != null ? part.Sprite.GetInstanceID() : 0)
                .Append('@').Append(origin.x).Append(',').Append(origin.y).Append('|');

            if (part == null)
                return;

            // Round-trip format under the invariant culture gives one exact text per float
            // whatever the locale.
            builder.Append(part.Scale.x.ToString("R", CultureInfo.InvariantCulture)).Append(',')
                .Append(part.Scale.y.ToString("R", CultureInfo.InvariantCulture)).Append(',')
                .Append(part.Rotation.ToString("R", CultureInfo.InvariantCulture)).Append('|');

            // 配置占格的先后顺序不应改变外观，因此缓存键也按坐标排序。
            IReadOnlyList<PlantGridCellDefinition> cells = part.GridCells;
            var offsets = new List<Vector2Int>(cells.Count);
            for (int i = 0; i < cells.Count; i++)
            {
                if (cells[i] != null)
                    offsets.Add(cells[i].Offset);
            }
            // Sorted by y then x, so (1,0),(0,1),(0,0) becomes "0,0;1,0;0,1;".
            offsets.Sort((left, right) =>
            {
                int yCompare = left.y.CompareTo(right.y);
                return yCompare == 0 ? left.x.CompareTo(right.x) : yCompare;
            });
            for (int i = 0; i < offsets.Count; i++)
                builder.Append(offsets[i].x).Append(',').Append(offsets[i].y).Append(';');
            builder.Append('#');
        }

        private static void DestroyEntry(CacheEntry entry)
        {
            if (entry == null)
                return;
            DestroyObject(entry.Sprite);
            DestroyObject(entry.Texture);
        }

        private static void DestroyObject(UnityEngine.Object value)
        {
            if (value == null)
                return;
            // Destroy is deferred and meant for play mode; in edit mode DestroyImmediate frees the
            // object at once.
            if (Application.isPlaying)
                UnityEngine.Object.Destroy(value);
            else
                UnityEngine.Object.DestroyImmediate(value);
        }
    }
}
