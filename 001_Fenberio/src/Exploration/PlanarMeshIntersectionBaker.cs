/*
 * Slices a triangle mesh with a plane and turns the cut into closed 2D outlines in another
 * transform's local space. TryBakeClosedPaths reads vertices and triangle indices and moves each
 * triangle into world space. It intersects each triangle with the plane to get one segment,
 * projects the segment ends to 2D and drops tiny segments. BuildClosedPaths welds nearby endpoints
 * into shared nodes through a grid hash and merges duplicate undirected edges. It then walks the
 * edge graph, taking the straightest unused continuation, and simplifies, area-filters and
 * centroid-sorts each loop that closes. OffsetClosedPath is independent of that pipeline, and all
 * working state is local to each call.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Fenberio.Exploration
{
    /// <summary>
    /// Bakes closed 2D boundary paths by intersecting a horizontal plane through any triangle mesh.
    /// </summary>
    public static class PlanarMeshIntersectionBaker
    {
        /// <summary>
        /// Lower bound for caller tolerances, and also the zero test for lengths, squared lengths,
        /// areas and denominators throughout the class.
        /// </summary>
        private const float MinimumEpsilon = 0.000001f;

        /// <summary>
        /// Produces closed outer boundaries in the destination transform's local planar space.
        /// Returns false when the mesh has no cuttable triangles or the cut does not form a usable loop.
        /// </summary>
        public static bool TryBakeClosedPaths(
            Mesh mesh,
            Transform meshTransform,
            Transform destinationTransform,
            Plane groundPlane,
            ExplorationMovementPlane movementPlane,
            float weldDistance,
            float simplificationTolerance,
            float minimumArea,
            out List<Vector2[]> paths)
        {
            // Assigned before any check so every false return still hands back an empty list
            // rather than null.
            paths = new List<Vector2[]>();

            if (mesh == null || meshTransform == null || destinationTransform == null)
                return false;

            // Anything short of one full triangle's worth of indices, or an unreadable mesh, ends
            // the bake here.
            if (!TryReadMeshData(mesh, out Vector3[] sourceVertices, out int[] triangles) ||
                sourceVertices.Length == 0 ||
                triangles.Length < 3)
            {
                return false;
            }

            // Clamping keeps the later 1 / weldDistance grid cell scale finite.
            float safeWeldDistance = Mathf.Max(MinimumEpsilon, weldDistance);
            // The plane tolerance is a tenth of the weld distance; weld 0.05 gives 0.005, never
            // below the floor constant.
            float segmentEpsilon = Mathf.Max(MinimumEpsilon, safeWeldDistance * 0.1f);
            // 0.04 is 0.2 squared, so segments shorter than a fifth of the weld distance are
            // dropped; weld 0.05 gives length 0.01, squared 0.0001.
            float minimumSegmentLengthSquared = safeWeldDistance * safeWeldDistance * 0.04f;
            List<Segment> segments = new List<Segment>();

            // The index + 2 bound ignores a trailing partial triangle when the index count is not
            // a multiple of three.
            for (int index = 0; index + 2 < triangles.Length; index += 3)
            {
                int firstIndex = triangles[index];
                int secondIndex = triangles[index + 1];
                int thirdIndex = triangles[index + 2];

                // Casting to uint turns a negative index into a huge value, so one comparison
                // rejects both negative and too-large indices; such triangles are skipped instead
                // of throwing.
                if ((uint)firstIndex >= sourceVertices.Length ||
                    (uint)secondIndex >= sourceVertices.Length ||
                    (uint)thirdIndex >= sourceVertices.Length)
                {
                    continue;
                }

                // Vertices go to world space because groundPlane distances are measured against
                // world positions.
                Vector3 first = meshTransform.TransformPoint(sourceVertices[firstIndex]);
                Vector3 second = meshTransform.TransformPoint(sourceVertices[secondIndex]);
                Vector3 third = meshTransform.TransformPoint(sourceVertices[thirdIndex]);

                if (!TryIntersectTriangle(
                    groundPlane,
                    first,
                    second,
                    third,
                    segmentEpsilon,
                    out Vector3 segmentStart,
                    out Vector3 segmentEnd))
                {
                    continue;
                }

                // Both ends are projected separately into the destination's local frame; the
                // movement plane picks which two local axes form the 2D point.
                Vector2 localStart = WorldToLocalPlanar(destinationTransform, segmentStart, movementPlane);
                Vector2 localEnd = WorldToLocalPlanar(destinationTransform, segmentEnd, movementPlane);

                if ((localEnd - localStart).sqrMagnitude <= minimumSegmentLengthSquared)
                    continue;

                segments.Add(new Segment(localStart, localEnd));
            }

            // Fewer than three segments cannot enclose a loop of three distinct nodes.
            if (segments.Count < 3)
                return false;

            // Negative tolerance and area are clamped to zero, which disables simplification and
            // keeps every closed loop of three or more points.
            paths = BuildClosedPaths(
                segments,
                safeWeldDistance,
                Mathf.Max(0f, simplificationTolerance),
                Mathf.Max(0f, minimumArea));

            return paths.Count > 0;
        }

        /// <summary>
        /// Expands a convex planar polygon by miter-joining offset edge strips.
        /// Concave polygons can self-intersect when grown, so callers should use this only
        /// for simple footprint profiles or small conservative outlines.
        /// </summary>
        public static Vector2[] OffsetClosedPath(IReadOnlyList<Vector2> source, float outwardDistance)
        {
            // Null or fewer than three points yields an empty array, not null.
            if (source == null || source.Count < 3)
                return System.Array.Empty<Vector2>();

            // A zero or negative distance returns a copy, so a negative value never shrinks the
            // polygon and the caller can change the result without touching the source.
            if (outwardDistance <= MinimumEpsilon)
            {
                Vector2[] copy = new Vector2[source.Count];
                for (int index = 0; index < source.Count; index++)
                    copy[index] = source[index];
                return copy;
            }

            // Shoelace sum giving twice the signed area; only its sign and near-zero size are used
            // here.
            float signedArea = 0f;
            for (int index = 0; index < source.Count; index++)
            {
                Vector2 current = source[index];
                Vector2 next = source[(index + 1) % source.Count];
                signedArea += current.x * next.y - next.x * current.y;
            }

            // A collinear or collapsed outline has no defined outward side, so it is copied
            // unchanged.
            if (Mathf.Abs(signedArea) <= MinimumEpsilon)
            {
                Vector2[] copy = new Vector2[source.Count];
                for (int index = 0; index < source.Count; index++)
                    copy[index] = source[index];
                return copy;
            }

            // A positive area means counter-clockwise order with x right and y up, which decides
            // which perpendicular points outward.
            bool counterClockwise = signedArea > 0f;
            // Caps the miter at four times the offset so very sharp corners do not shoot far out.
            float maximumMiterDistance = outwardDistance * 4f;
            Vector2[] result = new Vector2[source.Count];

            for (int index = 0; index < source.Count; index++)
            {
                // Adding Count before the modulo keeps index 0 from producing a negative index.
                Vector2 previous = source[(index - 1 + source.Count) % source.Count];
                Vector2 current = source[index];
                Vector2 next = source[(index + 1) % source.Count];

                Vector2 incoming = current - previous;
                Vector2 outgoing = next - current;
                // Next to a repeated point the edge direction is undefined, so that vertex stays
                // where it is.
                if (incoming.sqrMagnitude <= MinimumEpsilon || outgoing.sqrMagnitude <= MinimumEpsilon)
                {
                    result[index] = current;
                    continue;
                }

                incoming.Normalize();
                outgoing.Normalize();

                // For counter-clockwise order (y, -x) is the right-hand perpendicular, away from
                // the interior; a square's bottom edge direction (1, 0) gives (0, -1), downward.
                Vector2 incomingNormal = counterClockwise
                    ? new Vector2(incoming.y, -incoming.x)
                    : new Vector2(-incoming.y, incoming.x);
                Vector2 outgoingNormal = counterClockwise
                    ? new Vector2(outgoing.y, -outgoing.x)
                    : new Vector2(-outgoing.y, outgoing.x);
                // The sum of the two unit normals bisects the corner, so the new vertex lies along
                // it.
                Vector2 miterDirection = incomingNormal + outgoingNormal;
                // The normals cancel when the path doubles back on itself, so the vertex is pushed
                // along the outgoing normal only.
                if (miterDirection.sqrMagnitude <= MinimumEpsilon)
                {
                    result[index] = current + outgoingNormal * outwardDistance;
                    continue;
                }

                miterDirection.Normalize();
                // Dividing by the cosine between bisector and edge normal keeps both offset edges
                // at the full distance; a 90-degree corner gives cosine 0.707 and miter length
                // 1.414 times the distance.
                float cosine = Vector2.Dot(miterDirection, outgoingNormal);
                // Guards the division below against a near-zero cosine.
                if (Mathf.Abs(cosine) <= MinimumEpsilon)
                {
                    result[index] = current + outgoingNormal * outwardDistance;
                    continue;
                }

                float miterLength = Mathf.Clamp(
                    outwardDistance / cosine,
                    -maximumMiterDistance,
                    maximumMiterDistance);
                result[index] = current + miterDirection * miterLength;
            }

            return result;
        }

        /// <summary>
        /// Copies positions and concatenates the indices of every triangle-topology submesh into
        /// one array that indexes the shared vertex array.
        /// </summary>
        private static bool TryReadMeshData(
            Mesh mesh,
            out Vector3[] vertices,
            out int[] triangles)
        {
            vertices = System.Array.Empty<Vector3>();
            triangles = System.Array.Empty<int>();
            if (mesh == null)
                return false;

            // Any exception during acquisition or copying becomes a false result with empty
            // arrays.
            try
            {
                using Mesh.MeshDataArray meshDataArray = Mesh.AcquireReadOnlyMeshData(mesh);
                if (meshDataArray.Length == 0)
                    return false;

                // One mesh was acquired, so only entry zero exists.
                Mesh.MeshData meshData = meshDataArray[0];
                // The temporary native buffer is copied into a managed array before it is disposed
                // at the end of this block.
                using (Unity.Collections.NativeArray<Vector3> vertexArray = new Unity.Collections.NativeArray<Vector3>(
                    meshData.vertexCount,
                    Unity.Collections.Allocator.Temp))
                {
                    meshData.GetVertices(vertexArray);
                    vertices = vertexArray.ToArray();
                }

                List<int> triangleIndices = new List<int>();
                for (int subMeshIndex = 0; subMeshIndex < meshData.subMeshCount; subMeshIndex++)
                {
                    UnityEngine.Rendering.SubMeshDescriptor submesh = meshData.GetSubMesh(subMeshIndex);
                    // Lines, points, quads and submeshes lacking a full triangle contribute no
                    // indices.
                    if (submesh.topology != MeshTopology.Triangles || submesh.indexCount < 3)
                        continue;

                    using Unity.Collections.NativeArray<int> indices = new Unity.Collections.NativeArray<int>(
                        submesh.indexCount,
                        Unity.Collections.Allocator.Temp);
                    meshData.GetIndices(indices, subMeshIndex);
                    for (int index = 0; index < indices.Length; index++)
                        triangleIndices.Add(indices[index]);
                }

                triangles = triangleIndices.ToArray();
                return vertices.Length > 0 && triangles.Length >= 3;
            }
            catch (System.Exception)
            {
                vertices = System.Array.Empty<Vector3>();
                triangles = System.Array.Empty<int>();
                return false;
            }
        }

        /// <summary>
        /// Classifies each vertex as on, above or below the plane within epsilon and yields at most
        /// one segment per triangle.
        /// </summary>
        private static bool TryIntersectTriangle(
            Plane plane,
            Vector3 first,
            Vector3 second,
            Vector3 third,
            float epsilon,
            out Vector3 segmentStart,
            out Vector3 segmentEnd)
        {
            segmentStart = Vector3.zero;
            segmentEnd = Vector3.zero;

            // Signed distances; their signs tell which side each vertex is on, and their sizes
            // drive the edge interpolation.
            float firstDistance = plane.GetDistanceToPoint(first);
            float secondDistance = plane.GetDistanceToPoint(second);
            float thirdDistance = plane.GetDistanceToPoint(third);

            bool firstOnPlane = Mathf.Abs(firstDistance) <= epsilon;
            bool secondOnPlane = Mathf.Abs(secondDistance) <= epsilon;
            bool thirdOnPlane = Mathf.Abs(thirdDistance) <= epsilon;
            int verticesOnPlane = (firstOnPlane ? 1 : 0) + (secondOnPlane ? 1 : 0) + (thirdOnPlane ? 1 : 0);

            // A triangle lying in the plane produces no segment.
            if (verticesOnPlane == 3)
                return false;

            // With two vertices on the plane the edge between them is the segment, whatever side
            // the third vertex is on; neighbours sharing that edge emit the same one, which later
            // merges into a single EdgeKey.
            if (verticesOnPlane == 2)
            {
                if (!firstOnPlane)
                {
                    segmentStart = second;
                    segmentEnd = third;
                }
                else if (!secondOnPlane)
                {
                    segmentStart = first;
                    segmentEnd = third;
                }
                else
                {
                    segmentStart = first;
                    segmentEnd = second;
                }

                return true;
            }

            // With one vertex on the plane the cut runs from it to the opposite edge, but only
            // when the other two straddle the plane; otherwise the triangle just touches at a
            // point.
            if (verticesOnPlane == 1)
            {
                if (firstOnPlane)
                {
                    if (!HaveOppositeSigns(secondDistance, thirdDistance, epsilon))
                        return false;

                    segmentStart = first;
                    segmentEnd = IntersectEdge(second, third, secondDistance, thirdDistance);
                }
                else if (secondOnPlane)
                {
                    if (!HaveOppositeSigns(firstDistance, thirdDistance, epsilon))
                        return false;

                    segmentStart = second;
                    segmentEnd = IntersectEdge(first, third, firstDistance, thirdDistance);
                }
                else
                {
                    if (!HaveOppositeSigns(firstDistance, secondDistance, epsilon))
                        return false;

                    segmentStart = third;
                    segmentEnd = IntersectEdge(first, second, firstDistance, secondDistance);
                }

                return true;
            }

            // No vertex lies on the plane, so the segment joins the crossing points of the edges
            // whose ends straddle it.
            Vector3 firstIntersection = Vector3.zero;
            Vector3 secondIntersection = Vector3.zero;
            int intersectionCount = 0;

            AppendEdgeIntersection(
                first,
                second,
                firstDistance,
                secondDistance,
                epsilon,
                ref firstIntersection,
                ref secondIntersection,
                ref intersectionCount);
            AppendEdgeIntersection(
                second,
                third,
                secondDistance,
                thirdDistance,
                epsilon,
                ref firstIntersection,
                ref secondIntersection,
                ref intersectionCount);
            AppendEdgeIntersection(
                third,
                first,
                thirdDistance,
                firstDistance,
                epsilon,
                ref firstIntersection,
                ref secondIntersection,
                ref intersectionCount);

            // Fewer than two distinct crossings means the triangle sits entirely on one side.
            if (intersectionCount < 2)
                return false;

            segmentStart = firstIntersection;
            segmentEnd = secondIntersection;
            return true;
        }

        /// <summary>
        /// Records a crossing for one edge into the shared pair of slots, filling the first slot,
        /// then the second.
        /// </summary>
        private static void AppendEdgeIntersection(
            Vector3 start,
            Vector3 end,
            float startDistance,
            float endDistance,
            float epsilon,
            ref Vector3 firstIntersection,
            ref Vector3 secondIntersection,
            ref int intersectionCount)
        {
            if (!HaveOppositeSigns(startDistance, endDistance, epsilon))
                return;

            Vector3 intersection = IntersectEdge(start, end, startDistance, endDistance);
            if (intersectionCount == 0)
            {
                firstIntersection = intersection;
                intersectionCount = 1;
                return;
            }

            // A crossing within epsilon of the first one would give a zero-length segment, so it
            // is not counted.
            if ((intersection - firstIntersection).sqrMagnitude <= epsilon * epsilon)
                return;

            secondIntersection = intersection;
            intersectionCount = 2;
        }

        /// <summary>
        /// Both values must lie outside the epsilon band on opposite sides; a value inside the band
        /// counts as neither.
        /// </summary>
        private static bool HaveOppositeSigns(float first, float second, float epsilon)
        {
            return (first > epsilon && second < -epsilon) || (first < -epsilon && second > epsilon);
        }

        /// <summary>
        /// The crossing parameter is startDistance / (startDistance - endDistance); distances 2 and
        /// -1 give 2 / 3, two thirds of the way along the edge.
        /// </summary>
        private static Vector3 IntersectEdge(Vector3 start, Vector3 end, float startDistance, float endDistance)
        {
            float denominator = startDistance - endDistance;
            // Equal distances mean the edge does not cross, so the midpoint is returned instead of
            // dividing by zero.
            if (Mathf.Abs(denominator) <= MinimumEpsilon)
                return (start + end) * 0.5f;

            // Clamping keeps the result on the edge even when rounding pushes the ratio slightly
            // outside zero to one.
            float interpolation = Mathf.Clamp01(startDistance / denominator);
            return Vector3.LerpUnclamped(start, end, interpolation);
        }

        private static Vector2 WorldToLocalPlanar(
            Transform destination,
            Vector3 worldPosition,
            ExplorationMovementPlane movementPlane)
        {
            Vector3 local = destination.InverseTransformPoint(worldPosition);
            // WorldXZ takes local x and z; any other movement plane value takes local x and y.
            return movementPlane == ExplorationMovementPlane.WorldXZ
                ? new Vector2(local.x, local.z)
                : new Vector2(local.x, local.y);
        }

        /// <summary>
        /// Turns loose segments into closed outlines: weld ends into nodes, build a deduplicated
        /// edge graph, then walk loops until every edge has been used.
        /// </summary>
        private static List<Vector2[]> BuildClosedPaths(
            List<Segment> segments,
            float weldDistance,
            float simplificationTolerance,
            float minimumArea)
        {
            List<Vector2> nodes = new List<Vector2>();
            Dictionary<GridKey, List<int>> nodeBuckets = new Dictionary<GridKey, List<int>>();
            HashSet<EdgeKey> edges = new HashSet<EdgeKey>();
            // The cell size equals the weld distance, so any node within weld range lies in the 3
            // by 3 block of cells around a point.
            float inverseCellSize = 1f / weldDistance;
            float weldDistanceSquared = weldDistance * weldDistance;

            for (int segmentIndex = 0; segmentIndex < segments.Count; segmentIndex++)
            {
                int startNode = GetOrCreateNode(
                    segments[segmentIndex].Start,
                    nodes,
                    nodeBuckets,
                    inverseCellSize,
                    weldDistanceSquared);
                int endNode = GetOrCreateNode(
                    segments[segmentIndex].End,
                    nodes,
                    nodeBuckets,
                    inverseCellSize,
                    weldDistanceSquared);
                // Both ends welded to the same node, so the segment adds no edge.
                if (startNode == endNode)
                    continue;

                // EdgeKey ignores direction, so a segment emitted by two neighbouring triangles is
                // stored only once.
                edges.Add(new EdgeKey(startNode, endNode));
            }

            List<List<int>> adjacency = new List<List<int>>(nodes.Count);
            for (int index = 0; index < nodes.Count; index++)
                adjacency.Add(new List<int>(2));

            foreach (EdgeKey edge in edges)
            {
                adjacency[edge.A].Add(edge.B);
                adjacency[edge.B].Add(edge.A);
            }

            HashSet<EdgeKey> unusedEdges = new HashSet<EdgeKey>(edges);
            List<Vector2[]> loops = new List<Vector2[]>();
            // Each step removes one edge, so edges.Count + 2 steps are enough for a walk that uses
            // every edge, with a floor of 8.
            int maximumWalkSteps = Mathf.Max(8, edges.Count + 2);

            while (unusedEdges.Count > 0)
            {
                // Takes whatever edge the set yields first, so a loop's start point follows hash
                // set order.
                EdgeKey startingEdge = default;
                foreach (EdgeKey edge in unusedEdges)
                {
                    startingEdge = edge;
                    break;
                }

                List<int> path = new List<int> { startingEdge.A };
                int startNode = startingEdge.A;
                int previousNode = startingEdge.A;
                int currentNode = startingEdge.B;
                // Removing the starting edge first stops the walk from immediately turning back
                // along it.
                unusedEdges.Remove(startingEdge);
                bool exactClosure = false;

                for (int step = 0; step < maximumWalkSteps; step++)
                {
                    // A loop counts only when the walk returns to its starting node; the start is
                    // not repeated at the end of the path.
                    if (currentNode == startNode)
                    {
                        exactClosure = path.Count >= 3;
                        break;
                    }

                    path.Add(currentNode);

                    // A dead end stops the walk; edges already taken stay removed and are not
                    // reused by later walks.
                    if (!TryChooseNextNode(
                        nodes,
                        adjacency,
                        unusedEdges,
                        previousNode,
                        currentNode,
                        out int nextNode))
                    {
                        break;
                    }

                    unusedEdges.Remove(new EdgeKey(currentNode, nextNode));
                    previousNode = currentNode;
                    currentNode = nextNode;
                }

                // Open chains are discarded without output.
                if (!exactClosure)
                    continue;

                List<Vector2> loop = new List<Vector2>(path.Count);
                for (int index = 0; index < path.Count; index++)
                    loop.Add(nodes[path[index]]);

                SimplifyClosedPath(loop, simplificationTolerance);
                // Loops of either winding are kept; only simplification leaving fewer than three
                // points or an absolute area below minimumArea removes one.
                if (loop.Count < 3 || Mathf.Abs(CalculateSignedArea(loop)) < minimumArea)
                    continue;

                loops.Add(loop.ToArray());
            }

            // Sorting by average vertex, x first then y, gives an output order that does not
            // depend on hash set iteration.
            loops.Sort((left, right) =>
            {
                Vector2 leftCenter = CalculateCenter(left);
                Vector2 rightCenter = CalculateCenter(right);
                int comparison = leftCenter.x.CompareTo(rightCenter.x);
                return comparison != 0 ? comparison : leftCenter.y.CompareTo(rightCenter.y);
            });
            return loops;
        }

        /// <summary>
        /// Returns the closest existing node within weld distance across the 3 by 3 neighbouring
        /// cells, or appends the point as a new node; a node keeps the position of the first point
        /// that created it.
        /// </summary>
        private static int GetOrCreateNode(
            Vector2 point,
            List<Vector2> nodes,
            Dictionary<GridKey, List<int>> buckets,
            float inverseCellSize,
            float weldDistanceSquared)
        {
            GridKey center = ToGridKey(point, inverseCellSize);
            int matchedNode = -1;
            // Starting the best distance at the weld limit means only nodes within weld distance,
            // inclusive, can match.
            float bestDistanceSquared = weldDistanceSquared;

            for (int xOffset = -1; xOffset <= 1; xOffset++)
            {
                for (int yOffset = -1; yOffset <= 1; yOffset++)
                {
                    GridKey neighbor = new GridKey(center.X + xOffset, center.Y + yOffset);
                    if (!buckets.TryGetValue(neighbor, out List<int> bucket))
                        continue;

                    for (int index = 0; index < bucket.Count; index++)
                    {
                        int candidateIndex = bucket[index];
                        float distanceSquared = (nodes[candidateIndex] - point).sqrMagnitude;
                        // Equal distances do not skip, so among equally near nodes the last one
                        // examined wins.
                        if (distanceSquared > bestDistanceSquared)
                            continue;

                        bestDistanceSquared = distanceSquared;
                        matchedNode = candidateIndex;
                    }
                }
            }

            if (matchedNode >= 0)
                return matchedNode;

            int newIndex = nodes.Count;
            nodes.Add(point);
            if (!buckets.TryGetValue(center, out List<int> currentBucket))
            {
                currentBucket = new List<int>();
                buckets.Add(center, currentBucket);
            }

            currentBucket.Add(newIndex);
            return newIndex;
        }

        /// <summary>
        /// Flooring keeps negative coordinates consistent; x = -0.01 with cell size 0.05 gives
        /// -0.2, which floors to cell -1.
        /// </summary>
        private static GridKey ToGridKey(Vector2 point, float inverseCellSize)
        {
            return new GridKey(
                Mathf.FloorToInt(point.x * inverseCellSize),
                Mathf.FloorToInt(point.y * inverseCellSize));
        }

        /// <summary>
        /// Scores each unused edge leaving the current node by the dot product of incoming and
        /// outgoing directions, so the straightest continuation wins: 1 for straight on, -1 for a
        /// full reversal.
        /// </summary>
        private static bool TryChooseNextNode(
            List<Vector2> nodes,
            List<List<int>> adjacency,
            HashSet<EdgeKey> unusedEdges,
            int previousNode,
            int currentNode,
            out int nextNode)
        {
            nextNode = -1;
            Vector2 incoming = nodes[currentNode] - nodes[previousNode];
            // A zero-length incoming vector stays unnormalized, giving every candidate a score of
            // zero so the first one found wins.
            if (incoming.sqrMagnitude > MinimumEpsilon)
                incoming.Normalize();

            float bestScore = float.NegativeInfinity;
            List<int> candidates = adjacency[currentNode];
            for (int index = 0; index < candidates.Count; index++)
            {
                int candidateNode = candidates[index];
                EdgeKey candidateEdge = new EdgeKey(currentNode, candidateNode);
                if (!unusedEdges.Contains(candidateEdge))
                    continue;

                Vector2 outgoing = nodes[candidateNode] - nodes[currentNode];
                if (outgoing.sqrMagnitude <= MinimumEpsilon)
                    continue;

                outgoing.Normalize();
                float score = Vector2.Dot(incoming, outgoing);
                // Going back to the previous node loses 2 points, ranking it below every other
                // candidate.
                if (candidateNode == previousNode)
                    score -= 2f;

                // On equal scores the candidate earlier in adjacency order is kept.
                if (score <= bestScore)
                    continue;

                bestScore = score;
                nextNode = candidateNode;
            }

            return nextNode >= 0;
        }

        /// <summary>
        /// Repeatedly removes vertices lying within tolerance of the segment joining their
        /// neighbours until a full pass removes nothing; it does nothing below four points or with
        /// near-zero tolerance.
        /// </summary>
        private static void SimplifyClosedPath(List<Vector2> points, float tolerance)
        {
            if (points.Count < 4 || tolerance <= MinimumEpsilon)
                return;

            float toleranceSquared = tolerance * tolerance;
            bool removedPoint;
            do
            {
                removedPoint = false;
                // Walking backward means RemoveAt only shifts indices that were already visited in
                // this pass.
                for (int index = points.Count - 1; index >= 0; index--)
                {
                    Vector2 previous = points[(index - 1 + points.Count) % points.Count];
                    Vector2 current = points[index];
                    Vector2 next = points[(index + 1) % points.Count];

                    // With tolerance 0.01, point (1, 0.005) between (0, 0) and (2, 0) is 0.005
                    // away, squared 0.000025, which is within 0.0001, so it goes.
                    if (DistanceToSegmentSquared(current, previous, next) > toleranceSquared)
                        continue;

                    points.RemoveAt(index);
                    removedPoint = true;
                    // Stops once three points remain, so a simplified loop never drops below a
                    // triangle.
                    if (points.Count < 4)
                        return;
                }
            }
            while (removedPoint);
        }

        /// <summary>
        /// Projects the point onto the segment with the parameter clamped to zero through one, so
        /// ends are measured to the nearest endpoint; a collapsed segment measures to its start.
        /// </summary>
        private static float DistanceToSegmentSquared(Vector2 point, Vector2 start, Vector2 end)
        {
            Vector2 segment = end - start;
            float lengthSquared = segment.sqrMagnitude;
            if (lengthSquared <= MinimumEpsilon)
                return (point - start).sqrMagnitude;

            float interpolation = Mathf.Clamp01(Vector2.Dot(point - start, segment) / lengthSquared);
            Vector2 nearest = start + segment * interpolation;
            return (point - nearest).sqrMagnitude;
        }

        /// <summary>
        /// Shoelace formula halved; positive for counter-clockwise order.
        /// </summary>
        private static float CalculateSignedArea(List<Vector2> points)
        {
            float doubledArea = 0f;
            for (int index = 0; index < points.Count; index++)
            {
                Vector2 current = points[index];
                Vector2 next = points[(index + 1) % points.Count];
                doubledArea += current.x * next.y - next.x * current.y;
            }

            return doubledArea * 0.5f;
        }

        /// <summary>
        /// A plain average of the vertices, not the area centroid, used only as a sort key.
        /// </summary>
        private static Vector2 CalculateCenter(Vector2[] points)
        {
            Vector2 center = Vector2.zero;
            if (points == null || points.Length == 0)
                return center;

            for (int index = 0; index < points.Length; index++)
                center += points[index];

            return center / points.Length;
        }

        /// <summary>
        /// One plane cut piece, already in destination-local 2D coordinates.
        /// </summary>
        private readonly struct Segment
        {
            public Segment(Vector2 start, Vector2 end)
            {
                Start = start;
                End = end;
            }

            public Vector2 Start { get; }
            public Vector2 End { get; }
        }

        /// <summary>
        /// Integer cell coordinates for the weld buckets.
        /// </summary>
        private readonly struct GridKey : System.IEquatable<GridKey>
        {
            public GridKey(int x, int y)
            {
                X = x;
                Y = y;
            }

            public int X { get; }
            public int Y { get; }
            public bool Equals(GridKey other) => X == other.X && Y == other.Y;
            public override bool Equals(object obj) => obj is GridKey key && Equals(key);
            /// <summary>
            /// Hash mixing only; cells that collide are still told apart by Equals.
            /// </summary>
            public override int GetHashCode() => X * 397 ^ Y;
        }

        /// <summary>
        /// Undirected edge between two node indices.
        /// </summary>
        private readonly struct EdgeKey : System.IEquatable<EdgeKey>
        {
            public EdgeKey(int first, int second)
            {
                // Storing the smaller index in A makes (a, b) and (b, a) equal, which the
                // deduplication and every unusedEdges lookup rely on.
                if (first <= second)
                {
                    A = first;
                    B = second;
                    return;
                }

                A = second;
                B = first;
            }

            public int A { get; }
            public int B { get; }
            public bool Equals(EdgeKey other) => A == other.A && B == other.B;
            public override bool Equals(object obj) => obj is EdgeKey key && Equals(key);
            public override int GetHashCode() => A * 397 ^ B;
        }
    }
}
