/*
 * Finds a random spawn point for a chest on the y = 0 plane. Active Global polygons are collected
 * with their areas, and active Blank polygons are collected as exclusions. Each attempt picks a
 * Global polygon weighted by area, samples a point inside it and snaps that point to the
 * navigation grid. The snapped cell is rejected if it falls outside the chosen polygon, lies
 * inside any blank, or is reported blocked. Attempts repeat until one succeeds or the attempt
 * limit runs out.
 */
using System;
using System.Collections.Generic;
using Fenberio.World.ResourcePlacement;
using UnityEngine;

namespace Fenberio.Events
{
    /// <summary>
    /// Pure placement sampler for treasure chests: only global polygons can produce candidates,
    /// while blank polygons anywhere remove candidates.
    /// </summary>
    public static class TreasureChestSpawnPlacement
    {
        /// <summary>
        /// Random yaw in degrees, in the range [0, 360).
        /// </summary>
        public static float SampleYawDegrees(System.Random random) =>
            random == null ? 0f : (float)random.NextDouble() * 360f;

        /// <summary>
        /// Returns false with a default position when polygons or random is null, when there is no
        /// active Global polygon, or when every attempt fails. attemptsUsed counts the attempts
        /// made, including the successful one.
        /// </summary>
        public static bool TryFindSpawnPosition(
            IReadOnlyList<ResourcePlacementPolygon> polygons,
            float navigationCellSize,
            int maximumAttempts,
            System.Random random,
            Predicate<Vector2> isNavigationCellBlocked,
            out Vector3 worldPosition,
            out int attemptsUsed)
        {
            worldPosition = default;
            attemptsUsed = 0;
            if (polygons == null || random == null) return false;

            var globals = new List<ResourcePlacementPolygon>();
            var blanks = new List<ResourcePlacementPolygon>();
            float totalGlobalArea = 0.0f;
            for (int index = 0; index < polygons.Count; index++)
            {
                ResourcePlacementPolygon polygon = polygons[index];
                // Disabled or inactive polygons are skipped, and polygon types other than Global
                // and Blank are ignored.
                if (polygon == null || !polygon.isActiveAndEnabled) continue;
                switch (polygon.PolygonType)
                {
                    case ResourcePlacementPolygonType.Global:
                        globals.Add(polygon);
                        // Each area is floored at 0.0001, so a zero-area polygon keeps a tiny
                        // chance and the total stays positive. SelectGlobalPolygon applies the
                        // same floor, so its running total ends at this sum.
                        totalGlobalArea += Mathf.Max(0.0001f, polygon.Area);
                        break;
                    case ResourcePlacementPolygonType.Blank:
                        blanks.Add(polygon);
                        break;
                }
            }

            if (globals.Count == 0) return false;
            // The cell size floor prevents division by zero in the snapping step below, and at
            // least one attempt is always made.
            float cellSize = Mathf.Max(0.05f, navigationCellSize);
            int attempts = Mathf.Max(1, maximumAttempts);
            for (int attempt = 0; attempt < attempts; attempt++)
            {
                attemptsUsed = attempt + 1;
                ResourcePlacementPolygon selectedGlobal =
                    SelectGlobalPolygon(globals, totalGlobalArea, random);
                if (selectedGlobal == null || !selectedGlobal.TrySampleWorldPoint(random, out Vector3 sampled))
                {
                    continue;
                }

                // Snaps x and z to the nearest multiple of the cell size; the Vector2 holds (x,
                // z). Example: cell 0.5 and x = 1.3 give round(2.6) = 3, so x becomes 1.5.
                var cell = new Vector2(
                    Mathf.Round(sampled.x / cellSize) * cellSize,
                    Mathf.Round(sampled.z / cellSize) * cellSize);
                // Snapping can move the point out of the polygon it was sampled from, so
                // containment is checked again on the snapped cell. A blank polygon rejects the
                // cell regardless of which global it lies in.
                if (!selectedGlobal.ContainsWorldPoint(cell) || ContainsAny(blanks, cell)) continue;
                // A null predicate skips the navigation check.
                if (isNavigationCellBlocked != null && isNavigationCellBlocked(cell)) continue;
                worldPosition = new Vector3(cell.x, 0.0f, cell.y);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Roulette selection weighted by area. Example: areas 2 and 6 make a total of 8; a ticket
        /// of 1.5 is at most 2 and picks the first polygon, while a ticket of 5 reaches the cursor
        /// of 8 and picks the second.
        /// </summary>
        private static ResourcePlacementPolygon SelectGlobalPolygon(
            IReadOnlyList<ResourcePlacementPolygon> globals,
            float totalArea,
            System.Random random)
        {
            if (globals == null || globals.Count == 0) return null;
            if (globals.Count == 1) return globals[0];
            float ticket = (float)random.NextDouble() * Mathf.Max(0.0001f, totalArea);
            float cursor = 0.0f;
            for (int index = 0; index < globals.Count; index++)
            {
                ResourcePlacementPolygon polygon = globals[index];
                cursor += Mathf.Max(0.0001f, polygon.Area);
                if (ticket <= cursor) return polygon;
            }

            // Reached only when float rounding leaves the ticket just above the final cursor.
            return globals[globals.Count - 1];
        }

        /// <summary>
        /// Null entries are skipped, and an empty list returns false.
        /// </summary>
        private static bool ContainsAny(
            IReadOnlyList<ResourcePlacementPolygon> polygons,
            Vector2 point)
        {
            for (int index = 0; index < polygons.Count; index++)
            {
                if (polygons[index] != null && polygons[index].ContainsWorldPoint(point))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
