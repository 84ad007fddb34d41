/*
 * Holds one grid cell's components in one list per SpatialEntityType, indexed by the enum's
 * integer value. Clear empties the lists but keeps them, so a pooled cell can be reused.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Fenberio.Managers
{
    public sealed class SpatialCell
    {
        private readonly List<Component>[] buckets;

        public SpatialCell()
        {
            // Count sets the list count, so GetBucket with Count or any higher value throws.
            int length = (int) SpatialEntityType.Count;
            buckets = new List<Component>[length];
            for (int i = 0; i < length; i++)
            {
                buckets[i] = new List<Component>();
            }
        }

        public void Clear()
        {
            for (int i = 0; i < buckets.Length; i++)
            {
                buckets[i].Clear();
            }
        }

        public List<Component> GetBucket(SpatialEntityType type)
        {
            return buckets[(int) type];
        }
    }
}
