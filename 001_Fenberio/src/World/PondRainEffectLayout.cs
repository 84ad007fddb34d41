/*
 * Fits a set of non-overlapping circles inside a region given only as a point-inside test, seeded
 * by cell centres. CalculateTimeSliced samples the test on a grid around the padded centres, runs
 * a two-pass chamfer distance transform, and keeps distance ridges (local maxima) as candidates
 * alongside every cell centre. Candidates are tried largest-first: each is refined by ray-casting
 * its clearance, then accepted if it is big enough and does not overlap an accepted circle. The
 * coroutine yields null when a frame budget runs out, and yields nested IEnumerators that must run
 * to completion before it resumes. Calculate drives the same coroutine synchronously with an
 * unlimited budget.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace Fenberio.World
{
    public static class PondRainEffectLayout
    {
        /// <summary>
        /// Runs the time-sliced layout to completion in one call. The stack lets a yielded
        /// IEnumerator (the refine and clearance steps) run fully before its parent resumes, so the
        /// parent reads a filled RefineResult; without it those steps would never run. Yielded
        /// nulls are ignored, and with a float.MaxValue budget no frame yields are expected anyway.
        /// </summary>
        public static void Calculate(
            IReadOnlyList<Vector2> cellCenters,
            float halfExtent,
            Func<Vector2, bool> containsPoint,
            float sampleStep,
            float minimumRadius,
            int boundarySampleCount,
            int maximumCircleCount,
            List<PondRainEffectCircle> results)
        {
            IEnumerator calculation = CalculateTimeSliced(
                cellCenters,
                halfExtent,
                containsPoint,
                sampleStep,
                minimumRadius,
                boundarySampleCount,
                maximumCircleCount,
                results,
                float.MaxValue);
            Stack<IEnumerator> running = new Stack<IEnumerator>();
            running.Push(calculation);
            while (running.Count > 0)
            {
                IEnumerator current = running.Peek();
                if (!current.MoveNext())
                {
                    running.Pop();
                    continue;
                }

                if (current.Current is IEnumerator nested)
                {
                    running.Push(nested);
                }
            }
        }

        /// <summary>
        /// Clears and refills results with the chosen circles. Returns immediately, leaving results
        /// empty, when there are no centres, no inside test or a non-positive circle limit. Whoever
        /// drives it must run each yielded IEnumerator to completion before calling MoveNext on
        /// this one again.
        /// </summary>
        public static IEnumerator CalculateTimeSliced(
            IReadOnlyList<Vector2> cellCenters,
            float halfExtent,
            Func<Vector2, bool> containsPoint,
            float sampleStep,
            float minimumRadius,
            int boundarySampleCount,
            int maximumCircleCount,
            List<PondRainEffectCircle> results,
            float frameBudgetMilliseconds)
        {
            if (results == null)
            {
                yield break;
            }

            results.Clear();
            if (cellCenters == null || cellCenters.Count == 0 || containsPoint == null || maximumCircleCount <= 0)
            {
                yield break;
            }

            // Parameters are clamped before use: the grid step to 0.025–0.25 and the ray direction
            // count to 16–128. Even a single centre therefore gives a grid of at least 3×3.
            float extent = Mathf.Max(0.05f, halfExtent);
            float step = Mathf.Clamp(sampleStep, 0.025f, 0.25f);
            float minimum = Mathf.Max(0.01f, minimumRadius);
            int directionCount = Mathf.Clamp(boundarySampleCount, 16, 128);
            float budgetMilliseconds = Mathf.Max(0f, frameBudgetMilliseconds);
            // The grid spans the centres' bounding box padded by extent plus two steps. With one
            // centre, extent 0.5 and step 0.1, that gives 1.4 units per side and ceil(1.4/0.1)+1 =
            // 15 nodes.
            GetBounds(cellCenters, extent, step, out Vector2 minimumPoint, out Vector2 maximumPoint);
            int width = Mathf.Max(3, Mathf.CeilToInt((maximumPoint.x - minimumPoint.x) / step) + 1);
            int height = Mathf.Max(3, Mathf.CeilToInt((maximumPoint.y - minimumPoint.y) / step) + 1);
            bool[,] inside = new bool[height, width];
            float[,] distances = new float[height, width];
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();

            for (int row = 0; row < height; row++)
            {
                for (int column = 0; column < width; column++)
                {
                    Vector2 point = new Vector2(
                        minimumPoint.x + column * step,
                        minimumPoint.y + row * step);
                    bool isInside = containsPoint(point);
                    inside[row, column] = isInside;
                    // Inside nodes start at a large sentinel and outside nodes at 0, so the
                    // transform below yields each inside node's approximate distance to the
                    // nearest outside sample.
                    distances[row, column] = isInside ? 1000000f : 0f;
                }

                // The budget is checked once per row, so a single row can overrun it.
                if (stopwatch.Elapsed.TotalMilliseconds >= budgetMilliseconds)
                {
                    yield return null;
                    stopwatch.Restart();
                }
            }

            // Forward chamfer pass, top-left to bottom-right. It takes the minimum over
            // already-visited neighbours (left, up, up-left, up-right), adding step for straight
            // moves and step·√2 for diagonal ones. Reads past the grid edge return the sentinel,
            // so the grid border does not count as outside. For example, two columns right of an
            // outside node with step 0.1, a node gets 0.2.
            float diagonal = step * 1.41421356f;
            for (int row = 0; row < height; row++)
            {
                for (int column = 0; column < width; column++)
                {
                    if (!inside[row, column])
                    {
                        continue;
                    }

                    float value = distances[row, column];
                    value = Mathf.Min(value, ReadDistance(distances, row, column - 1, 1000000f) + step);
                    value = Mathf.Min(value, ReadDistance(distances, row - 1, column, 1000000f) + step);
                    value = Mathf.Min(value, ReadDistance(distances, row - 1, column - 1, 1000000f) + diagonal);
                    value = Mathf.Min(value, ReadDistance(distances, row - 1, column + 1, 1000000f) + diagonal);
                    distances[row, column] = value;
                }

                if (stopwatch.Elapsed.TotalMilliseconds >= budgetMilliseconds)
                {
                    yield return null;
                    stopwatch.Restart();
                }
            }

            // Backward pass mirrors the forward one using right, down and both lower diagonals.
            // Both passes are needed so distances propagate from every side.
            for (int row = height - 1; row >= 0; row--)
            {
                for (int column = width - 1; column >= 0; column--)
                {
                    if (!inside[row, column])
                    {
                        continue;
                    }

                    float value = distances[row, column];
                    value = Mathf.Min(value, ReadDistance(distances, row, column + 1, 1000000f) + step);
                    value = Mathf.Min(value, ReadDistance(distances, row + 1, column, 1000000f) + step);
                    value = Mathf.Min(value, ReadDistance(distances, row + 1, column + 1, 1000000f) + diagonal);
                    value = Mathf.Min(value, ReadDistance(distances, row + 1, column - 1, 1000000f) + diagonal);
                    distances[row, column] = value;
                }

                if (stopwatch.Elapsed.TotalMilliseconds >= budgetMilliseconds)
                {
                    yield return null;
                    stopwatch.Restart();
                }
            }

            List<Candidate> candidates = new List<Candidate>();
            // Edge rows and columns are skipped because IsLocalMaximum reads all eight neighbours
            // without bounds checks.
            for (int row = 1; row < height - 1; row++)
            {
                for (int column = 1; column < width - 1; column++)
                {
                    if (!inside[row, column])
                    {
                        continue;
                    }

                    // Half a step is subtracted because the real boundary lies somewhere between
                    // the last inside and first outside sample. With step 0.1 and raw 0.5 the
                    // estimate is 0.45, which passes the 0.8·minimum cut when minimum is 0.5
                    // (0.4). The local-maximum test uses the raw value again.
                    float distance = Mathf.Max(0f, distances[row, column] - step * 0.5f);
                    if (distance < minimum * 0.8f || !IsLocalMaximum(distances, row, column, distance + step * 0.5f))
                    {
                        continue;
                    }

                    candidates.Add(new Candidate(
                        new Vector2(
                            minimumPoint.x + column * step,
                            minimumPoint.y + row * step),
                        distance));
                }

                if (stopwatch.Elapsed.TotalMilliseconds >= budgetMilliseconds)
                {
                    yield return null;
                    stopwatch.Restart();
                }
            }

            // Every cell centre is also a candidate, with the padded extent as its guessed radius.
            for (int i = 0; i < cellCenters.Count; i++)
            {
                candidates.Add(new Candidate(cellCenters[i], extent));
            }

            // Sorting by guessed radius, descending, makes the greedy loop below place large
            // circles first. List.Sort is not stable, so the order of equal radii is not fixed.
            candidates.Sort((left, right) => right.ApproximateRadius.CompareTo(left.ApproximateRadius));
            // The bounding-box diagonal is the farthest any clearance ray may travel.
            float maximumSearchRadius = Vector2.Distance(minimumPoint, maximumPoint);
            RefineResult refineResult = new RefineResult();

            for (int candidateIndex = 0;
                 candidateIndex < candidates.Count && results.Count < maximumCircleCount;
                 candidateIndex++)
            {
                Candidate candidate = candidates[candidateIndex];
                // A cheap pre-check on the guessed radius skips candidates before the costly ray
                // casting.
                if (ClearlyOverlapsExisting(candidate.Center, candidate.ApproximateRadius, results))
                {
                    continue;
                }

                // RefineResult is written by the nested iterator and read only after it has fully
                // run.
                yield return RefineCandidateTimeSliced(
                    candidate.Center,
                    candidate.ApproximateRadius,
                    step,
                    maximumSearchRadius,
                    directionCount,
                    containsPoint,
                    budgetMilliseconds,
                    stopwatch,
                    refineResult);

                PondRainEffectCircle circle = new PondRainEffectCircle(refineResult.Center, refineResult.Radius);
                // A candidate whose centre tests outside comes back with radius 0, so it is
                // rejected here by the minimum-radius check.
                if (circle.Radius < minimum || OverlapsExisting(circle, results))
                {
                    continue;
                }

                results.Add(circle);
                if (stopwatch.Elapsed.TotalMilliseconds >= budgetMilliseconds)
                {
                    yield return null;
                    stopwatch.Restart();
                }
            }
        }

        /// <summary>
        /// The centre is kept unchanged; only the radius is measured. Rays search to at most the
        /// guess plus two steps. The measured clearance is shrunk by 1.5% to keep the circle just
        /// inside the boundary.
        /// </summary>
        private static IEnumerator RefineCandidateTimeSliced(
            Vector2 initialCenter,
            float approximateRadius,
            float sampleStep,
            float maximumSearchRadius,
            int directionCount,
            Func<Vector2, bool> containsPoint,
            float budgetMilliseconds,
            Stopwatch stopwatch,
            RefineResult result)
        {
            ClearanceResult clearance = new ClearanceResult();
            yield return CalculateClearanceTimeSliced(
                initialCenter,
                sampleStep,
                Mathf.Min(maximumSearchRadius, approximateRadius + sampleStep * 2f),
                directionCount,
                containsPoint,
                budgetMilliseconds,
                stopwatch,
                clearance);
            result.Center = initialCenter;
            result.Radius = clearance.Value * 0.985f;
        }

        /// <summary>
        /// Writes into a ClearanceResult because iterator methods cannot have out or ref
        /// parameters. Result.Value is zeroed first, so an outside centre reports 0.
        /// </summary>
        private static IEnumerator CalculateClearanceTimeSliced(
            Vector2 center,
            float sampleStep,
            float maximumSearchRadius,
            int directionCount,
            Func<Vector2, bool> containsPoint,
            float budgetMilliseconds,
            Stopwatch stopwatch,
            ClearanceResult result)
        {
            result.Value = 0f;
            if (!containsPoint(center))
            {
                yield break;
            }

            float rayStep = Mathf.Max(0.01f, sampleStep);
            // Starting clearance at the search cap, and stopping each ray once it passes the best
            // clearance found so far, means later rays do less work. The result is the shortest
            // ray.
            float clearance = maximumSearchRadius;
            for (int directionIndex = 0; directionIndex < directionCount; directionIndex++)
            {
                float angle = directionIndex * Mathf.PI * 2f / directionCount;
                Vector2 direction = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                float insideDistance = 0f;
                float outsideDistance = rayStep;
                int stepCounter = 0;

                // The ray marches outward in whole steps until a sample falls outside, or the
                // current best or the cap is reached. The last inside and first outside distances
                // then bracket the boundary.
                while (outsideDistance < clearance
                    && outsideDistance <= maximumSearchRadius
                    && containsPoint(center + direction * outsideDistance))
                {
                    insideDistance = outsideDistance;
                    outsideDistance += rayStep;

                    stepCounter++;
                    // Checking the stopwatch only every 64 samples keeps timer reads rare in long
                    // rays.
                    if ((stepCounter & 63) == 0
                        && stopwatch.Elapsed.TotalMilliseconds >= budgetMilliseconds)
                    {
                        yield return null;
                        stopwatch.Restart();
                    }
                }

                outsideDistance = Mathf.Min(
                    outsideDistance,
                    maximumSearchRadius);

                // Three bisection halvings narrow the bracket to one eighth of a step. With step
                // 0.1, inside at 0.3 and outside at 0.4, the bracket ends 0.0125 wide, and its
                // inside end is taken.
                for (int iteration = 0; iteration < 3; iteration++)
                {
                    float middle = (insideDistance + outsideDistance) * 0.5f;
                    if (containsPoint(center + direction * middle)) insideDistance = middle;
                    else outsideDistance = middle;
                }

                clearance = Mathf.Min(clearance, insideDistance);

                if (stopwatch.Elapsed.TotalMilliseconds >= budgetMilliseconds)
                {
                    yield return null;
                    stopwatch.Restart();
                }
            }

            result.Value = Mathf.Max(0f, clearance);
        }

        /// <summary>
        /// Looser test on guessed radii: the candidate is dropped when the centres are closer than
        /// 72% of the summed radii. Two radius-1 circles with centres 1.4 apart fall under the 1.44
        /// threshold and are dropped.
        /// </summary>
        private static bool ClearlyOverlapsExisting(
            Vector2 center,
            float approximateRadius,
            IReadOnlyList<PondRainEffectCircle> existing)
        {
            for (int i = 0; i < existing.Count; i++)
            {
                PondRainEffectCircle other = existing[i];
                float threshold = (other.Radius + approximateRadius) * 0.72f;
                if (Vector2.Distance(center, other.Center) < threshold)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Final test on measured radii uses 90% of the summed radii. Accepted circles may
        /// therefore overlap slightly: radius-1 circles 1.85 apart pass the 1.8 threshold.
        /// </summary>
        private static bool OverlapsExisting(
            PondRainEffectCircle candidate,
            IReadOnlyList<PondRainEffectCircle> existing)
        {
            for (int i = 0; i < existing.Count; i++)
            {
                PondRainEffectCircle other = existing[i];
                float threshold = (other.Radius + candidate.Radius) * 0.90f;
                if (Vector2.Distance(candidate.Center, other.Center) < threshold)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Plateaus count as maxima because neighbours may exceed the value by up to 0.0001.
        /// Callers must pass an interior node, since no bounds are checked.
        /// </summary>
        private static bool IsLocalMaximum(float[,] distances, int row, int column, float distance)
        {
            for (int dy = -1; dy <= 1; dy++)
            {
                for (int dx = -1; dx <= 1; dx++)
                {
                    if (dx == 0 && dy == 0)
                    {
                        continue;
                    }

                    if (distances[row + dy, column + dx] > distance + 0.0001f)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Out-of-grid reads return the fallback; the transform passes a large value so the grid
        /// edge never seeds a small distance.
        /// </summary>
        private static float ReadDistance(float[,] distances, int row, int column, float fallback)
        {
            if (row < 0 || row >= distances.GetLength(0) || column < 0 || column >= distances.GetLength(1))
            {
                return fallback;
            }

            return distances[row, column];
        }

        /// <summary>
        /// Requires at least one centre, because it reads centres[0]; CalculateTimeSliced returns
        /// early on an empty list.
        /// </summary>
        private static void GetBounds(
            IReadOnlyList<Vector2> centers,
            float halfExtent,
            float sampleStep,
            out Vector2 minimum,
            out Vector2 maximum)
        {
            minimum = centers[0];
            maximum = centers[0];
            for (int i = 1; i < centers.Count; i++)
            {
                minimum = Vector2.Min(minimum, centers[i]);
                maximum = Vector2.Max(maximum, centers[i]);
            }

            float padding = halfExtent + sampleStep * 2f;
            minimum -= Vector2.one * padding;
            maximum += Vector2.one * padding;
        }

        /// <summary>
        /// A grid ridge or cell centre paired with its guessed radius, used for sorting and the
        /// pre-overlap check.
        /// </summary>
        private readonly struct Candidate
        {
            public Candidate(Vector2 center, float approximateRadius)
            {
                Center = center;
                ApproximateRadius = approximateRadius;
            }

            public Vector2 Center { get; }
            public float ApproximateRadius { get; }
        }

        /// <summary>
        /// A reference holder so the nested refine iterator can hand its result back to its caller.
        /// </summary>
        private sealed class RefineResult
        {
            public Vector2 Center;
            public float Radius;
        }

        private sealed class ClearanceResult
        {
            public float Value;
        }
    }
}
