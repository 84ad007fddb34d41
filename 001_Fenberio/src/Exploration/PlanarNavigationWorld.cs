/*
 * Caches one planar navigation snapshot per combination of movement plane, agent padding and grid
 * cell size, and rebuilds an entry only when CharacterObstacle.NavigationRevision differs from the
 * revision that entry was built at. Both GetSnapshot overloads report the current revision through
 * the out parameter, whether the snapshot came from cache or was rebuilt. Each rebuild runs inside
 * a profiler marker and refreshes static counters that describe the most recently built snapshot.
 * The cache and counters are static and are cleared at subsystem registration, so each play
 * session starts empty.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Unity.Profiling;

namespace Fenberio.Exploration
{
    /// <summary>
    /// 平面寻路世界的只读快照缓存。
    /// 快照只有在 CharacterObstacle.NavigationRevision 或查询参数变化时重建，
    /// 避免单次导航求解反复捕获障碍。
    /// </summary>
    public static class PlanarNavigationWorld
    {
        private static readonly ProfilerMarker SnapshotCaptureMarker =
            new ProfilerMarker("Fenberio.Navigation.SnapshotCapture");

        /// <summary>
        /// Entries are only added, never removed one by one, so every distinct quantized padding
        /// and cell size keeps its snapshot until Invalidate or ResetCache clears the whole
        /// dictionary.
        /// </summary>
        private static readonly Dictionary<CacheKey, CacheEntry> Entries =
            new Dictionary<CacheKey, CacheEntry>();

        /// <summary>
        /// Counts rebuilds since the last reset; the Last* properties below describe the latest
        /// rebuilt snapshot, not a snapshot returned from cache.
        /// </summary>
        public static int SnapshotBuildCount { get; private set; }
        public static int LastSnapshotShapeCount { get; private set; }
        public static bool LastSnapshotUsedBakedGrid { get; private set; }
        public static int LastBakedGridCellCount { get; private set; }
        public static int LastBakedBlockedCellCount { get; private set; }

        public static PlanarNavigationSnapshot GetSnapshot(
            ExplorationMovementPlane plane,
            float agentPadding,
            out int revision)
        {
            // A cell size of 0 quantizes to 0 millimeters, so this overload shares entries with
            // explicit calls whose cell size is zero, negative or rounds below half a millimeter.
            return GetSnapshot(plane, agentPadding, 0f, out revision);
        }

        public static PlanarNavigationSnapshot GetSnapshot(
            ExplorationMovementPlane plane,
            float agentPadding,
            float gridCellSize,
            out int revision)
        {
            // Capture below receives the quantized values read back from the key, not the raw
            // arguments, so calls that share an entry always build the same snapshot; for example
            // padding 0.2504 becomes 250 mm and is captured as 0.25.
            var key = new CacheKey(plane, agentPadding, gridCellSize);
            revision = CharacterObstacle.NavigationRevision;

            if (!Entries.TryGetValue(key, out CacheEntry entry))
            {
                // A new entry has a null snapshot and revision -1, so the check below fails and
                // the first lookup always builds.
                entry = new CacheEntry();
                Entries.Add(key, entry);
            }

            // Reuse needs an exact revision match; a revision that differs in either direction
            // forces a rebuild.
            if (entry.Snapshot != null && entry.Revision == revision)
                return entry.Snapshot;

            using (SnapshotCaptureMarker.Auto())
            {
                entry.Snapshot = PlanarNavigationSnapshot.Capture(
                    key.Plane,
                    key.AgentPadding,
                    key.GridCellSize);
            }

            SnapshotBuildCount++;
            LastSnapshotShapeCount = entry.Snapshot.ShapeCount;
            LastSnapshotUsedBakedGrid = entry.Snapshot.UsesBakedGrid;
            LastBakedGridCellCount = entry.Snapshot.BakedGrid != null
                ? entry.Snapshot.BakedGrid.CellCount
                : 0;
            LastBakedBlockedCellCount = entry.Snapshot.BakedGrid != null
                ? entry.Snapshot.BakedGrid.BlockedCellCount
                : 0;
            // The revision is written only after Capture returns, so an exception from Capture
            // leaves the entry with its previous snapshot and revision.
            entry.Revision = revision;
            return entry.Snapshot;
        }

        /// <summary>
        /// Drops every cached snapshot but keeps the build statistics, unlike ResetCache.
        /// </summary>
        public static void Invalidate()
        {
            Entries.Clear();
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetCache()
        {
            Entries.Clear();
            SnapshotBuildCount = 0;
            LastSnapshotShapeCount = 0;
            LastSnapshotUsedBakedGrid = false;
            LastBakedGridCellCount = 0;
            LastBakedBlockedCellCount = 0;
        }

        private readonly struct CacheKey : IEquatable<CacheKey>
        {
            public CacheKey(ExplorationMovementPlane plane, float agentPadding, float gridCellSize)
            {
                Plane = plane;
                // Negative values are clamped to 0 before scaling, and rounding to whole
                // millimeters makes values within half a millimeter of each other hit the same
                // entry, e.g. 0.0004 and 0 both give 0.
                PaddingMillimeters = Mathf.RoundToInt(Mathf.Max(0f, agentPadding) * 1000f);
                CellSizeMillimeters = Mathf.RoundToInt(Mathf.Max(0f, gridCellSize) * 1000f);
            }

            public ExplorationMovementPlane Plane { get; }
            public int PaddingMillimeters { get; }
            public int CellSizeMillimeters { get; }
            public float AgentPadding => PaddingMillimeters * 0.001f;
            public float GridCellSize => CellSizeMillimeters * 0.001f;

            public bool Equals(CacheKey other)
            {
                return Plane == other.Plane
                    && PaddingMillimeters == other.PaddingMillimeters
                    && CellSizeMillimeters == other.CellSizeMillimeters;
            }

            public override bool Equals(object obj)
            {
                return obj is CacheKey other && Equals(other);
            }

            public override int GetHashCode()
            {
                // Overflow from the multiply-xor mixing wraps around instead of throwing.
                unchecked
                {
                    int hash = (int)Plane;
                    hash = hash * 397 ^ PaddingMillimeters;
                    hash = hash * 397 ^ CellSizeMillimeters;
                    return hash;
                }
            }
        }

        private sealed class CacheEntry
        {
            public PlanarNavigationSnapshot Snapshot;
            public int Revision = -1;
        }
    }
}
