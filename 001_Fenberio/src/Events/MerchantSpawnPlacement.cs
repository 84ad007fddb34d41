/*
 * Picks a random point in a ring around a home position on the XZ plane, snaps it to a grid of
 * navigation cells, and rejects cells that are blocked or that land on a farm plot. It retries up
 * to the attempt limit and reports how many attempts it used. The caller supplies the random
 * source and both predicates, and a null predicate rejects nothing.
 */
using System;
using UnityEngine;

namespace Fenberio.Events
{
    public static class MerchantSpawnPlacement
    {
        public static bool TryFindSpawnPosition(
            Vector3 homePosition,
            float minimumDistance,
            float maximumDistance,
            float navigationCellSize,
            int maximumAttempts,
            System.Random random,
            Predicate<Vector2> isNavigationCellBlocked,
            Predicate<Vector3> isFarmPlotPoint,
            out Vector3 worldPosition,
            out int attemptsUsed)
        {
            worldPosition = default;
            attemptsUsed = 0;
            if (random == null)
                return false;

            // Inputs are normalized: min is never negative and max is never below min. When max
            // comes out as zero there is no ring, so the search fails at once.
            float min = Mathf.Max(0f, minimumDistance);
            float max = Mathf.Max(min, maximumDistance);
            if (max <= 0f)
                return false;

            float cellSize = Mathf.Max(0.05f, navigationCellSize);
            int attempts = Mathf.Max(1, maximumAttempts);
            float minSqr = min * min;
            float maxSqr = max * max;
            Vector2 home = new(homePosition.x, homePosition.z);

            for (int i = 0; i < attempts; i++)
            {
                // On failure, attemptsUsed equals the full attempt count.
                attemptsUsed = i + 1;
                float angle = (float)random.NextDouble() * Mathf.PI * 2f;
                // Taking the square root of a value interpolated between the squared radii spreads
                // samples evenly by area across the ring, rather than crowding them toward the
                // inner edge.
                float radius = Mathf.Sqrt(Mathf.Lerp(minSqr, maxSqr, (float)random.NextDouble()));
                Vector2 rough = home + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
                Vector2 cell = new(Mathf.Round(rough.x / cellSize) * cellSize, Mathf.Round(rough.y / cellSize) * cellSize);
                // Snapping can move a point out of the ring, so the distance is checked again on
                // the snapped cell. For example, with cell size 1 and min 3, a rough radius of 2.6
                // rounds to 3 and is kept, while 2.4 rounds to 2 and is rejected.
                float actualDistanceSqr = (cell - home).sqrMagnitude;
                if (actualDistanceSqr < minSqr || actualDistanceSqr > maxSqr)
                    continue;
                if (isNavigationCellBlocked != null && isNavigationCellBlocked(cell))
                    continue;

                // The height is taken from the home position. Only x and z come from the sample.
                Vector3 position = new(cell.x, homePosition.y, cell.y);
                if (isFarmPlotPoint != null && isFarmPlotPoint(position))
                    continue;

                worldPosition = position;
                return true;
            }

            return false;
        }
    }
}
