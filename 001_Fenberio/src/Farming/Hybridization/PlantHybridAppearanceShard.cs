/*
 * Maps hybrid combination ids to sprites that are stored across many ScriptableObject shard assets
 * under Resources. TryGetSprite takes the first six characters of an id as the shard key and loads
 * the matching shard once. The result is kept in a static cache, and the shard then answers from
 * its own dictionary, which is built lazily from its serialized entries.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Fenberio.Farming.Hybridization
{
    [CreateAssetMenu(fileName = "PlantHybridAppearanceShard", menuName = "Fenberio/Plant Hybrid Appearance Shard")]
    public sealed class PlantHybridAppearanceShard : ScriptableObject
    {
        [Serializable]
        public struct Entry
        {
            public string CombinationId;
            public Sprite Sprite;
        }

        [SerializeField]
        private List<Entry> entries = new List<Entry>();

        private Dictionary<string, Sprite> lookup;
        private static readonly Dictionary<string, PlantHybridAppearanceShard> shardCache =
            new Dictionary<string, PlantHybridAppearanceShard>(2048);
        private const string ShardFolder = "PlantHybridShards/";
        private const string ShardNamePrefix = "entry_";

        /// <summary>
        /// Runs at subsystem registration, before the first scene loads, so each start of the
        /// runtime begins with an empty cache. This includes play sessions entered without a domain
        /// reload.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetShardCache() { shardCache.Clear(); }

        public static bool TryGetSprite(string combinationId, out Sprite sprite)
        {
            sprite = null;
            // An id shorter than six characters cannot name a shard, so it returns false without
            // touching Resources.
            if (string.IsNullOrEmpty(combinationId) || combinationId.Length < 6) return false;
            string shardId = combinationId.Substring(0, 6);
            if (!shardCache.TryGetValue(shardId, out var shard))
            {
                // For example, an id starting "abcdef" loads "PlantHybridShards/ab/entry_abcdef":
                // the first two characters pick a subfolder and all six name the asset.
                shard = Resources.Load<PlantHybridAppearanceShard>(
                    ShardFolder + shardId.Substring(0, 2) + "/" + ShardNamePrefix + shardId);
                // A failed load is cached as null too, so a missing shard is not requested again
                // until the cache is reset.
                shardCache[shardId] = shard;
            }
            return shard != null && shard.TryFind(combinationId, out sprite);
        }

        /// <summary>
        /// The source list is copied, and the lookup is dropped so the next TryFind rebuilds it
        /// from the new entries.
        /// </summary>
        public void Configure(List<Entry> source)
        {
            entries = new List<Entry>(source);
            lookup = null;
        }
        private bool TryFind(string combinationId, out Sprite sprite)
        {
            // The lookup is rebuilt when it is missing or its size differs from the entry list.
            // Entries with no sprite or an empty id are left out, and when ids repeat, the later
            // entry wins.
            if (lookup == null || lookup.Count != entries.Count)
            {
                lookup = new Dictionary<string, Sprite>(entries.Count);
                for (int i = 0; i < entries.Count; i++)
                {
                    if (entries[i].Sprite != null && !string.IsNullOrEmpty(entries[i].CombinationId))
                        lookup[entries[i].CombinationId] = entries[i].Sprite;
                }
            }
            return lookup.TryGetValue(combinationId, out sprite);
        }
    }
}
