/*
 * Caches one composed sprite and texture for each combination of the plant's own head, body and
 * root parts, the donor part grafted into each slot, and the clamped separation angle. GetOrCreate
 * builds a VisualKey from its inputs and returns the cached pair when both Unity objects still
 * exist. Otherwise it calls PlantGraftPixelComposer.Compose and stores the new pair under that
 * key. The dictionary is static and shared, so Reset destroys every cached object and empties it
 * at subsystem registration, before a play session starts.
 */
using System.Collections.Generic;
using UnityEngine;
using Fenberio.Farming.Hybridization;

namespace Fenberio.Farming.Grafting
{
    // 记录嫁接统一使用同一张合成图哪一些素材组合。
    // 头、身、根三个部件都会影响最终图片；任意组合或切割角度变化时重新创建合成图。
    public static class PlantGraftCompositeSpriteCache
    {
        // 保存一种素材组合对应的唯一图片资源。

        private sealed class Entry
        {
            public Entry(Sprite sprite, Texture2D texture)
            {
                Sprite = sprite; Texture = texture;
            }
            public Sprite Sprite { get; }
            public Texture2D Texture { get; }
            /// <summary>
            /// Unity's overloaded null check also reports destroyed objects as null, so an entry
            /// whose sprite or texture was destroyed elsewhere reads as invalid.
            /// </summary>
            public bool IsValid => Sprite != null && Texture != null;
        }
        // 记录图片对应的具体素材和嫁接角度。
        private readonly struct VisualKey : System.IEquatable<VisualKey>
        {
            /// <summary>
            /// Base parts are stored as object and compared by reference, so two distinct part
            /// objects with identical content still produce different keys.
            /// </summary>
            private readonly object head, body, root;
            private readonly PlantHybridPartAsset graftHead, graftBody, graftRoot;
            private readonly float angle;
            public VisualKey(PlantDefinition target, IReadOnlyList<ActivePlantPartGraft> grafts, float valueAngle)
            {
                head = target.HeadPart; body = target.BodyPart; root = target.RootPart;
                // The angle is clamped before it is stored, so for example 200 and 250 both key as
                // 180, and -10 keys as 0.
                graftHead = Find(grafts, PlantHybridPartKind.Head); graftBody = Find(grafts, PlantHybridPartKind.Body); graftRoot = Find(grafts, PlantHybridPartKind.Root); angle = Mathf.Clamp(valueAngle, 0f, 180f);
            }
            /// <summary>
            /// Donor parts are compared with ReferenceEquals. The angle uses float.Equals, so only
            /// an exact bit match counts as the same key.
            /// </summary>
            public bool Equals(VisualKey other) => head == other.head && body == other.body && root == other.root && ReferenceEquals(graftHead, other.graftHead) && ReferenceEquals(graftBody, other.graftBody)
                && ReferenceEquals(graftRoot, other.graftRoot) && angle.Equals(other.angle);
            public override bool Equals(object obj) => obj is VisualKey key && Equals(key);
            /// <summary>
            /// Folds all seven fields through Hash in a fixed order, so keys that are equal under
            /// Equals always give equal hashes.
            /// </summary>
            public override int GetHashCode() => Hash(Hash(Hash(Hash(Hash(Hash(IdentityHash(head), IdentityHash(body)), IdentityHash(root)), IdentityHash(graftHead)), IdentityHash(graftBody)), IdentityHash(graftRoot)), angle.GetHashCode());
            private static PlantHybridPartAsset Find(IReadOnlyList<ActivePlantPartGraft> grafts, PlantHybridPartKind kind)
            {
                // Returns the donor part of the first graft whose kind matches. A null list and
                // null entries are skipped, and a kind with no graft yields null.
                for (int i = 0; grafts != null && i < grafts.Count; i++) if (grafts[i] != null && grafts[i].PartKind == kind) return grafts[i].DonorPart;
                return null;
            }
            /// <summary>
            /// unchecked lets the multiplication wrap around instead of throwing on overflow.
            /// </summary>
            private static int Hash(int a, int b) => unchecked(a * 397) ^ b;
            /// <summary>
            /// RuntimeHelpers.GetHashCode ignores any overridden GetHashCode, which matches the
            /// reference comparison used in Equals.
            /// </summary>
            private static int IdentityHash(object value) => value == null ? 0 : System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(value);
        }

        // 所有已经创建过的合成图缓存条目。

        private static readonly Dictionary<VisualKey, Entry> Entries = new Dictionary<VisualKey, Entry>();
        // 已经创建的合成图数量。

        public static int Count => Entries.Count;
        // 读取植物当前所需图片；若组合不存在则根据原始部件素材合成。

        public static Sprite GetOrCreate(PlantDefinition target, IReadOnlyList<ActivePlantPartGraft> grafts, float separationAngle, out Texture2D texture, string resultName = "PlantPartGraftShared")
        {
            texture = null;
            if (target == null) return null;
            VisualKey key = new VisualKey(target, grafts, separationAngle);
            // A key can be present while its entry is invalid; that case falls through to
            // recomposition.
            if (Entries.TryGetValue(key, out Entry existing) && existing.IsValid)
            {
                texture = existing.Texture;
                return existing.Sprite;
            }
            // Destroys whichever half of a stale entry still exists before it is overwritten
            // below, so that half does not linger.
            if (existing != null) DestroyEntry(existing);
            Sprite sprite = PlantGraftPixelComposer.Compose(target, grafts, separationAngle, out Texture2D compositeTexture, resultName);
            // If either output is missing, destroys whichever one was created and removes the key,
            // so no broken entry stays cached.
            if (sprite == null || compositeTexture == null) { DestroyObject(sprite); DestroyObject(compositeTexture); Entries.Remove(key); return null; }
            Entry entry = new Entry(sprite, compositeTexture);
            Entries[key] = entry;
            texture = compositeTexture;
            return sprite;
        }

        // 清理播放模式中由此系统动态创建的合成资源。

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset()
        {
            foreach (Entry entry in Entries.Values) DestroyEntry(entry);
            Entries.Clear();
        }

        // 释放动态创建的图片或贴图。

        private static void DestroyEntry(Entry entry)
        {
            if (entry == null) return;
            DestroyObject(entry.Sprite);
            DestroyObject(entry.Texture);
        }

        // 根据运行环境使用正确方式销毁 Unity 对象。

        private static void DestroyObject(Object value)
        {
            if (value == null) return;
            // Outside play mode (in the editor), the deferred Destroy cannot be used, so
            // DestroyImmediate releases the object at once.
            if (Application.isPlaying) Object.Destroy(value);
            else Object.DestroyImmediate(value);
        }
    }
}
