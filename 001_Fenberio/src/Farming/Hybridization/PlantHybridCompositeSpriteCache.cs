/*
 * Caches composite hybrid sprites so that identical head, body and optional root combinations
 * share one composed sprite and texture instead of running the pixel composer again. GetOrCreate
 * builds a VisualKey from the parts' sprites and placement values. On a live hit it returns the
 * cached pair; otherwise it discards any stale entry, calls PlantHybridPixelComposer.Compose and
 * stores the result. The static dictionary owns every stored sprite and texture, and Clear
 * destroys them. ResetRuntimeCache runs Clear when Unity registers subsystems at the start of
 * play, so objects from an earlier session are destroyed and dropped.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Fenberio.Farming;
using UnityEngine;

namespace Fenberio.Farming.Hybridization
{
    public static class PlantHybridCompositeSpriteCache
    {
        /// <summary>
        /// Keyed by visual inputs rather than by definition identity, so different part definitions
        /// that place the same sprites in the same way share one entry.
        /// </summary>
        private static readonly Dictionary<VisualKey, CacheEntry> Entries = new Dictionary<VisualKey, CacheEntry>();

        /// <summary>
        /// Includes stale entries whose assets were destroyed elsewhere, because those stay in the
        /// dictionary until they are looked up again or cleared.
        /// </summary>
        public static int Count => Entries.Count;

        /// <summary>
        /// Two-part overload. It passes a null root, which the key records as no root sprite, unit
        /// scale and zero rotation.
        /// </summary>
        public static Sprite GetOrCreate(IPlantHybridPartDefinition head, IPlantHybridPartDefinition body, out Texture2D texture, string resultName = "PlantHybridShared")
        {
            return GetOrCreate(head, body, null, out texture, resultName);
        }

        public static Sprite GetOrCreate(
            IPlantHybridPartDefinition head,
            IPlantHybridPartDefinition body,
            IPlantHybridPartDefinition root,
            out Texture2D texture,
            string resultName = "PlantHybridShared")
        {
            // Cleared first so that every early return leaves the out value null.
            texture = null;
            // Head and body both need a sprite, while a missing root or root sprite is allowed.
            if (head?.Sprite == null || body?.Sprite == null)
            {
                return null;
            }

            VisualKey key = new VisualKey(head, body, root);
            // IsValid relies on Unity's overloaded null check, so an entry whose sprite or texture
            // was destroyed elsewhere counts as a miss and is rebuilt.
            if (Entries.TryGetValue(key, out CacheEntry cached) && cached.IsValid)
            {
                texture = cached.Texture;
                return cached.Sprite;
            }

            // Whichever half of a stale pair still exists is destroyed so it does not leak; the
            // dictionary slot is then overwritten or removed below.
            if (cached != null)
            {
                DestroyEntry(cached);
            }

            // resultName is passed only to the composer and is not part of the key, so a later
            // call with another name still gets the assets built under the first name.
            Sprite composed = PlantHybridPixelComposer.Compose(head, body, root, out Texture2D composedTexture, resultName);
            // If either output is missing, whatever was created is destroyed and the key is
            // removed so no stale entry lingers.
            if (composed == null || composedTexture == null)
            {
                DestroyObject(composed);
                DestroyObject(composedTexture);
                Entries.Remove(key);
                return null;
            }

            // From here the cache owns both objects. Destroying them elsewhere only makes the
            // entry stale and forces a rebuild on the next lookup.
            Entries[key] = new CacheEntry(composed, composedTexture);
            texture = composedTexture;
            return composed;
        }

        public static void Clear()
        {
            // Destroys every entry, valid or not; DestroyObject skips objects that are already
            // gone.
            foreach (CacheEntry entry in Entries.Values)
            {
                DestroyEntry(entry);
            }

            Entries.Clear();
        }

        /// <summary>
        /// SubsystemRegistration runs before the first scene loads in play mode, including when
        /// domain reload is disabled and this static dictionary would otherwise survive.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetRuntimeCache()
        {
            Clear();
        }

        private static void DestroyEntry(CacheEntry entry)
        {
            if (entry == null)
            {
                return;
            }

            DestroyObject(entry.Sprite);
            DestroyObject(entry.Texture);
        }

        /// <summary>
        /// Play mode uses the deferred Destroy. Edit mode needs DestroyImmediate because Destroy
        /// cannot be used outside play mode.
        /// </summary>
        private static void DestroyObject(UnityEngine.Object value)
        {
            if (value == null)
            {
                return;
            }

            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(value);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(value);
            }
        }

        private sealed class CacheEntry
        {
            public CacheEntry(Sprite sprite, Texture2D texture)
            {
                Sprite = sprite;
                Texture = texture;
            }

            public Sprite Sprite { get; }

            public Texture2D Texture { get; }

            public bool IsValid => Sprite != null && Texture != null;
        }

        /// <summary>
        /// Captures the sprites and placement values of the three parts. Sprites compare by
        /// reference and every other field by value.
        /// </summary>
        private readonly struct VisualKey : IEquatable<VisualKey>
        {
            private readonly Sprite headSprite;
            private readonly Vector2 headConnection;
            private readonly Vector2 headScale;
            private readonly float headRotation;
            private readonly Sprite bodySprite;
            private readonly Vector2 bodyPivot;
            private readonly Vector2 bodyRectSize;
            private readonly float bodyPixelsPerUnit;
            private readonly Vector2 bodyConnection;
            private readonly Vector2 bodyScale;
            private readonly float bodyRotation;
            private readonly Vector2 bodyLowerConnection;
            private readonly Sprite rootSprite;
            private readonly Vector2 rootPivot;
            private readonly Vector2 rootConnection;
            private readonly Vector2 rootScale;
            private readonly float rootRotation;

            /// <summary>
            /// Head and body must be non-null; root may be null. Root fields fall back to zero
            /// anchors, unit scale and zero rotation when there is no root sprite, so every
            /// rootless call yields the same root portion of the key. bodyLowerConnection is
            /// likewise zero unless a root sprite exists and body is a three-part definition.
            /// </summary>
            public VisualKey(IPlantHybridPartDefinition head, IPlantHybridPartDefinition body, IPlantHybridPartDefinition root)
            {
                headSprite = head.Sprite;
                headConnection = head.ConnectionAnchor;
                headScale = head.Scale;
                headRotation = head.Rotation;

                bodySprite = body.Sprite;
                bodyPivot = body.Sprite != null ? body.Sprite.pivot : Vector2.zero;
                bodyRectSize = body.Sprite != null ? body.Sprite.rect.size : Vector2.zero;
                bodyPixelsPerUnit = body.Sprite != null ? body.Sprite.pixelsPerUnit : 0f;
                bodyConnection = body.ConnectionAnchor;
                bodyScale = body.Scale;
                bodyRotation = body.Rotation;
                bodyLowerConnection = root?.Sprite != null && body is IPlantThreePartVisualDefinition threePartBody
                    ? threePartBody.LowerConnectionAnchor
                    : Vector2.zero;

                rootSprite = root?.Sprite;
                rootPivot = rootSprite != null ? rootSprite.pivot : Vector2.zero;
                rootConnection = rootSprite != null ? root.ConnectionAnchor : Vector2.zero;
                rootScale = rootSprite != null ? root.Scale : Vector2.one;
                rootRotation = rootSprite != null ? root.Rotation : 0f;
            }

            /// <summary>
            /// Sprites use ReferenceEquals, which matches the identity hash in GetHashCode. Vector2
            /// and float Equals compare exact values, so even a tiny difference in an anchor or
            /// scale creates a separate entry.
            /// </summary>
            public bool Equals(VisualKey other)
            {
                return ReferenceEquals(headSprite, other.headSprite) &&
                    headConnection.Equals(other.headConnection) &&
                    headScale.Equals(other.headScale) &&
                    headRotation.Equals(other.headRotation) &&
                    ReferenceEquals(bodySprite, other.bodySprite) &&
                    bodyPivot.Equals(other.bodyPivot) &&
                    bodyRectSize.Equals(other.bodyRectSize) &&
                    bodyPixelsPerUnit.Equals(other.bodyPixelsPerUnit) &&
                    bodyConnection.Equals(other.bodyConnection) &&
                    bodyScale.Equals(other.bodyScale) &&
                    bodyRotation.Equals(other.bodyRotation) &&
                    bodyLowerConnection.Equals(other.bodyLowerConnection) &&
                    ReferenceEquals(rootSprite, other.rootSprite) &&
                    rootPivot.Equals(other.rootPivot) &&
                    rootConnection.Equals(other.rootConnection) &&
                    rootScale.Equals(other.rootScale) &&
                    rootRotation.Equals(other.rootRotation);
            }

            public override bool Equals(object obj)
            {
                return obj is VisualKey other && Equals(other);
            }

            public override int GetHashCode()
            {
                unchecked
                {
                    // Identity hashes agree with ReferenceEquals, and a null sprite contributes 0.
                    // Each field is folded in by multiplying by 397 and XORing, and unchecked lets
                    // overflow wrap instead of throwing.
                    int hash = headSprite != null ? RuntimeHelpers.GetHashCode(headSprite) : 0;
                    hash = (hash * 397) ^ headConnection.GetHashCode();
                    hash = (hash * 397) ^ headScale.GetHashCode();
                    hash = (hash * 397) ^ headRotation.GetHashCode();
                    hash = (hash * 397) ^ (bodySprite != null ? RuntimeHelpers.GetHashCode(bodySprite) : 0);
                    hash = (hash * 397) ^ bodyPivot.GetHashCode();
                    hash = (hash * 397) ^ bodyRectSize.GetHashCode();
                    hash = (hash * 397) ^ bodyPixelsPerUnit.GetHashCode();
                    hash = (hash * 397) ^ bodyConnection.GetHashCode();
                    hash = (hash * 397) ^ bodyScale.GetHashCode();
                    hash = (hash * 397) ^ bodyRotation.GetHashCode();
                    hash = (hash * 397) ^ bodyLowerConnection.GetHashCode();
                    hash = (hash * 397) ^ (rootSprite != null ? RuntimeHelpers.GetHashCode(rootSprite) : 0);
                    hash = (hash * 397) ^ rootPivot.GetHashCode();
                    hash = (hash * 397) ^ rootConnection.GetHashCode();
                    hash = (hash * 397) ^ rootScale.GetHashCode();
                    hash = (hash * 397) ^ rootRotation.GetHashCode();
                    return hash;
                }
            }
        }
    }
}
