/*
 * Static two-dimensional polygon geometry: point containment that counts points on the boundary as
 * inside, absolute and signed area, an area-weighted centroid, ear-clipping triangulation, and
 * random point sampling that is uniform over the area. TrySamplePoint triangulates through
 * TryTriangulate, keeps a running total of triangle areas, picks a triangle in proportion to its
 * size, and then draws a uniform point inside that triangle. TryTriangulate uses the signed area
 * to walk the vertices counterclockwise, so its convexity test through Cross and PointInTriangle
 * works for either input winding. No state is kept between calls; callers supply the random stream
 * and the result list.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Fenberio.World.ResourcePlacement
{
    /// <summary>
    /// Stateless XZ polygon geometry helpers. Inputs are local two-dimensional
    /// polygon points or local sampled values; world-height projection is handled
    /// by callers.
    /// </summary>
    public static class PolygonSamplingUtility
    {
        /// <summary>
        /// Tolerance for near-zero area, collinear corners, degenerate segments and the sign tests
        /// in PointInTriangle.
        /// </summary>
        private const float Epsilon = 0.00001f;

        /// <summary>
        /// Ray-casting containment and boundary inclusion test.
        /// </summary>
        public static bool ContainsPoint(
            IReadOnlyList<Vector2> polygon,
            Vector2 point)
        {
            // Fewer than three vertices enclose no area, so such input never contains a point,
            // even one lying on its edges.
            if (polygon == null || polygon.Count < 3)
            {
                return false;
            }

            bool inside = false;

            // previousIndex starts at the last vertex, so the first edge checked is the closing
            // edge from the last vertex back to the first.
            for (int index = 0, previousIndex = polygon.Count - 1;
                 index < polygon.Count;
                 previousIndex = index++)
            {
                Vector2 previous = polygon[previousIndex];
                Vector2 current = polygon[index];

                // A point within 1e-5 units of an edge (squared distance 1e-10) returns true at
                // once, so boundary points never depend on the parity result.
                if (DistanceToSegmentSquared(point, previous, current) <= 0.0000000001f)
                {
                    return true;
                }

                // An edge counts only if it straddles the horizontal line through the point, and
                // then the two y values differ, so the division is safe; the x term is where the
                // edge meets that line. Example: edge (2,0)->(2,4) with point (0,1) straddles y=1
                // and meets it at x=2 > 0, so it is a crossing.
                bool crossesRay = ((current.y > point.y) != (previous.y > point.y)) &&
                    point.x < ((current.x - previous.x) * (point.y - previous.y) /
                        (current.y - previous.y) + previous.x);

                if (crossesRay)
                {
                    // Each crossing to the right flips the parity, so an odd count means inside.
                    inside = !inside;
                }
            }

            return inside;
        }

        /// <summary>
        /// The absolute value makes the result independent of winding; fewer than three vertices
        /// give zero.
        /// </summary>
        public static float CalculateArea(IReadOnlyList<Vector2> polygon)
        {
            return Mathf.Abs(CalculateSignedArea(polygon));
        }

        /// <summary>
        /// Area-weighted centroid using the polygon's orientation-independent
        /// signed area formula. Degenerate shapes fall back to the vertex average.
        /// </summary>
        public static Vector2 CalculateCentroid(IReadOnlyList<Vector2> polygon)
        {
            if (polygon == null || polygon.Count == 0)
            {
                return Vector2.zero;
            }

            // signedArea holds twice the signed area here, because the 0.5 factor of the shoelace
            // formula is left out.
            float signedArea = 0f;
            Vector2 weighted = Vector2.zero;

            for (int index = 0; index < polygon.Count; index++)
            {
                Vector2 a = polygon[index];
                Vector2 b = polygon[(index + 1) % polygon.Count];
                float cross = a.x * b.y - b.x * a.y;
                signedArea += cross;
                weighted += (a + b) * cross;
            }

            // Near-zero area, for example collinear points or only one or two vertices, falls back
            // to the plain mean of the vertices.
            if (Mathf.Abs(signedArea) <= Epsilon)
            {
                Vector2 average = Vector2.zero;

                for (int index = 0; index < polygon.Count; index++)
                {
                    average += polygon[index];
                }

                return average / polygon.Count;
            }

            // Three times the doubled area equals the usual 6A divisor, and the sign cancels for
            // either winding. Example: square (0,0),(2,0),(2,2),(0,2) sums to 8 with weighted
            // (24,24), so the result is (1,1).
            return weighted / (3f * signedArea);
        }

        /// <summary>
        /// Samples uniformly by polygon area. The random stream must not be null.
        /// </summary>
        public static bool TrySamplePoint(
            IReadOnlyList<Vector2> polygon,
            System.Random random,
            out Vector2 point)
        {
            point = default;

            if (polygon == null || polygon.Count < 3 || random == null)
            {
                return false;
            }

            // Ear clipping yields n-2 triangles of three indices each.
            var triangles = new List<int>(Mathf.Max(3, (polygon.Count - 2) * 3));

            if (!TryTriangulate(polygon, triangles))
            {
                return false;
            }

            float totalArea = 0f;
            // Entry i holds the total area of triangles 0 through i, which makes an ascending
            // table for weighted selection.
            var cumulativeAreas = new List<float>(triangles.Count / 3);

            for (int index = 0; index < triangles.Count; index += 3)
            {
                float area = TriangleArea(
                    polygon[triangles[index]],
                    polygon[triangles[index + 1]],
                    polygon[triangles[index + 2]]);
                totalArea += area;
                cumulativeAreas.Add(totalArea);
            }

            // A triangulation whose total area is zero cannot be sampled.
            if (totalArea <= Epsilon)
            {
                return false;
            }

            // Picks the first triangle whose running total reaches the target. Example: areas 2
            // and 6 give totals 2 and 8, so a target of 5 selects triangle 1 with probability 6/8.
            // The Count-1 cap keeps float rounding from stepping past the last triangle.
            float target = (float)random.NextDouble() * totalArea;
            int selectedTriangle = 0;

            while (selectedTriangle < cumulativeAreas.Count - 1 &&
                   target > cumulativeAreas[selectedTriangle])
            {
                selectedTriangle++;
            }

            int baseIndex = selectedTriangle * 3;
            Vector2 a = polygon[triangles[baseIndex]];
            Vector2 b = polygon[triangles[baseIndex + 1]];
            Vector2 c = polygon[triangles[baseIndex + 2]];

            // The square root of r1 spreads points evenly over the triangle instead of bunching
            // them toward vertex a; r2 splits the remaining weight between b and c.
            float r1 = (float)random.NextDouble();
            float r2 = (float)random.NextDouble();
            float sqrt = Mathf.Sqrt(r1);

            point = (1f - sqrt) * a + sqrt * (1f - r2) * b + sqrt * r2 * c;
            return true;
        }

        /// <summary>
        /// Returns triangle vertex indices in the original polygon order.
        /// </summary>
        public static bool TryTriangulate(
            IReadOnlyList<Vector2> polygon,
            List<int> result)
        {
            // Cleared first, so contents from an earlier call never carry over; ears added before
            // a later failure stay in the list.
            result?.Clear();

            if (polygon == null || result == null || polygon.Count < 3)
            {
                return false;
            }

            var indices = new List<int>(polygon.Count);
            // Clockwise input is walked in reverse, so the index ring is always counterclockwise,
            // which the positive-cross ear test needs; stored indices still refer to the original
            // polygon.
            bool counterclockwise = CalculateSignedArea(polygon) > 0f;

            if (counterclockwise)
            {
                for (int index = 0; index < polygon.Count; index++) indices.Add(index);
            }
            else
            {
                for (int index = polygon.Count - 1; index >= 0; index--) indices.Add(index);
            }

            // Caps the outer loop at n² passes; each successful pass removes one vertex, so n-3
            // passes are enough.
            int safety = polygon.Count * polygon.Count;

            while (indices.Count > 3 && safety-- > 0)
            {
                bool clippedEar = false;

                for (int position = 0; position < indices.Count; position++)
                {
                    // Neighbours wrap around the ring of remaining indices.
                    int prev = indices[(position - 1 + indices.Count) % indices.Count];
                    int current = indices[position];
                    int next = indices[(position + 1) % indices.Count];

                    Vector2 a = polygon[prev];
                    Vector2 b = polygon[current];
                    Vector2 c = polygon[next];

                    // Work with a counterclockwise candidate. Reflex or collinear
                    // corners cannot be clipped as an independent ear.
                    if (Cross(b - a, c - b) <= Epsilon)
                    {
                        continue;
                    }

                    bool containsOtherVertex = false;

                    // Another remaining vertex inside or on the candidate triangle would make the
                    // cut leave the polygon, so the corner is not an ear.
                    for (int other = 0; other < indices.Count; other++)
                    {
                        int otherIndex = indices[other];

                        if (otherIndex == prev || otherIndex == current || otherIndex == next)
                        {
                            continue;
                        }

                        if (PointInTriangle(polygon[otherIndex], a, b, c))
                        {
                            containsOtherVertex = true;
                            break;
                        }
                    }

                    if (containsOtherVertex)
                    {
                        continue;
                    }

                    // Removing the middle vertex shrinks the ring by one; the break restarts the
                    // scan from position 0 with the new neighbours.
                    result.Add(prev);
                    result.Add(current);
                    result.Add(next);
                    indices.RemoveAt(position);
                    clippedEar = true;
                    break;
                }

                // A full pass with no ear, for example on self-intersecting or fully collinear
                // input, ends in failure.
                if (!clippedEar)
                {
                    return false;
                }
            }

            // Reached when the safety counter runs out before the ring is down to three.
            if (indices.Count != 3)
            {
                return false;
            }

            // The last three remaining indices form the final triangle.
            result.Add(indices[0]);
            result.Add(indices[1]);
            result.Add(indices[2]);
            return true;
        }

        /// <summary>
        /// Shoelace formula; a positive result means counterclockwise with x right and y up.
        /// Example: square (0,0),(2,0),(2,2),(0,2) gives 4.
        /// </summary>
        private static float CalculateSignedArea(IReadOnlyList<Vector2> polygon)
        {
            if (polygon == null || polygon.Count < 3)
            {
                return 0f;
            }

            float sum = 0f;

            for (int index = 0; index < polygon.Count; index++)
            {
                Vector2 a = polygon[index];
                Vector2 b = polygon[(index + 1) % polygon.Count];
                sum += a.x * b.y - b.x * a.y;
            }

            return sum * 0.5f;
        }

        private static float TriangleArea(Vector2 a, Vector2 b, Vector2 c)
        {
            return Mathf.Abs(Cross(b - a, c - a)) * 0.5f;
        }

        /// <summary>
        /// The z part of the 3D cross product; it is positive when b turns counterclockwise from a.
        /// </summary>
        private static float Cross(Vector2 a, Vector2 b)
        {
            return a.x * b.y - a.y * b.x;
        }

        /// <summary>
        /// Inside or on an edge when the three edge cross products never show both signs beyond
        /// Epsilon, which holds for either triangle winding.
        /// </summary>
        private static bool PointInTriangle(Vector2 point, Vector2 a, Vector2 b, Vector2 c)
        {
            float first = Cross(b - a, point - a);
            float second = Cross(c - b, point - b);
            float third = Cross(a - c, point - c);

            bool hasNegative = first < -Epsilon || second < -Epsilon || third < -Epsilon;
            bool hasPositive = first > Epsilon || second > Epsilon || third > Epsilon;
            return !(hasNegative && hasPositive);
        }

        /// <summary>
        /// Projects the point onto the segment and clamps t to 0..1, so the nearest point lies on
        /// the segment and not on its infinite line.
        /// </summary>
        private static float DistanceToSegmentSquared(Vector2 point, Vector2 a, Vector2 b)
        {
            Vector2 segment = b - a;
            float lengthSquared = segment.sqrMagnitude;

            // A zero-length segment is treated as a single point, which avoids dividing by zero.
            if (lengthSquared <= Epsilon)
            {
                return (point - a).sqrMagnitude;
            }

            float t = Mathf.Clamp01(Vector2.Dot(point - a, segment) / lengthSquared);
            return (point - (a + segment * t)).sqrMagnitude;
        }
    }
}
