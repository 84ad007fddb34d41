/*
 * A static spatial hash that is rebuilt every frame. The first Register in a frame returns all
 * cells to a pool and empties the grid, so entries live only for the frame they were registered
 * in. Lookups by position or key read this frame's registrations so far, or the previous frame's
 * entries until the first Register of a new frame.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Fenberio.Managers
{
    public static class SpatialGridManager
    {
        private static readonly Dictionary<int, SpatialCell> grid = new Dictionary<int, SpatialCell>();
        private static readonly List<SpatialCell> cellPool = new List<SpatialCell>();
        private static int lastClearedFrame = -1;
        /// <summary>
        /// Shifts cell coordinates so the range -32768..32767 fits in 16 unsigned bits; keys are
        /// unique only inside that range.
        /// </summary>
        private const int Offset = 32768;

        private static void ClearIfNeeded()
        {
            if (lastClearedFrame == Time.frameCount) return;
            lastClearedFrame = Time.frameCount;

            foreach (KeyValuePair<int, SpatialCell> pair in grid)
            {
                pair.Value.Clear();
                cellPool.Add(pair.Value);
            }

            grid.Clear();
        }

        public static void Register<T>(T entity, SpatialEntityType type, Vector2 pos) where T : Component
        {
            if (entity == null) return;
            ClearIfNeeded();

            int key = ToCellKey(pos);
            if (!grid.TryGetValue(key, out SpatialCell cell))
            {
                cell = AcquireCell();
                grid[key] = cell;
            }

            cell.GetBucket(type).Add(entity);
        }

        public static bool TryGetCell(Vector2 pos, out SpatialCell cell)
        {
            return grid.TryGetValue(ToCellKey(pos), out cell);
        }

        public static bool TryGetCellByKey(int key, out SpatialCell cell)
        {
            return grid.TryGetValue(key, out cell);
        }

        public static int ToCellKey(Vector2 pos)
        {
            // Flooring makes each cell one world unit square, so x -0.5 falls in cell -1.
            int x = Mathf.FloorToInt(pos.x);
            int y = Mathf.FloorToInt(pos.y);
            return ToCellKey(x, y);
        }

        public static int ToCellKey(int x, int y)
        {
            // x goes to the high 16 bits and y is masked to the low 16 bits; cell (-1, 2) gives
            // 0x7FFF0000 | 0x8002 = 0x7FFF8002.
            return ((x + Offset) << 16) | ((y + Offset) & 0xFFFF);
        }

        /// <summary>
        /// Takes the last pooled cell, which ClearIfNeeded has already emptied, and allocates a new
        /// one only when the pool is empty.
        /// </summary>
        private static SpatialCell AcquireCell()
        {
            int lastIndex = cellPool.Count - 1;
            if (lastIndex >= 0)
            {
                SpatialCell cell = cellPool[lastIndex];
                cellPool.RemoveAt(lastIndex);
                return cell;
            }

            return new SpatialCell();
        }
    }
}
