/*
 * Resolves overlaps between circular planar bodies by copying them into a native snapshot, running
 * one Burst job over it and writing the moved positions back. ResolveAllCircleBurst fills BodyData
 * entries and a spatial hash of unit cells keyed by CellKey, schedules ResolveJob and waits for
 * it, then applies each body's change as a displacement. The job relaxes pairs over several
 * iterations, looks up neighbours in the 3x3 cells around each body, and splits each penetration
 * by mobility. When any body is a box, has a center offset or has a radius above 0.5, nothing is
 * solved and -1 tells the caller to use the managed path.
 */
using System.Collections.Generic;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;

namespace Fenberio.Exploration
{
    internal static class PlanarCollisionBurstSolver
    {
        #region Thread-safe body snapshot for Burst

        /// <summary>
        /// Squared distance below which two centres count as coincident, so the push direction
        /// falls back to +X instead of dividing by a near-zero length.
        /// </summary>
        private const float MinimumDirectionSqrMagnitude = 0.000001f;

        /// <summary>
        /// Lightweight thread-safe snapshot of a PlanarCollisionBody for Burst.
        /// </summary>
        public struct BodyData
        {
            /// <summary>
            /// Planar position, taken from the body's cached planar position and updated in place
            /// by the job as pairs are pushed apart.
            /// </summary>
            public float2 position;
            public float radius;
            public float separationSpeed;
            public int shape;
            public int mobility;
            public int plane;
            /// <summary>
            /// Zero marks an empty slot, as written for null list entries, and the job skips such
            /// slots. The id also breaks ties when two mobile bodies share a push.
            /// </summary>
            public int instanceId;
            /// <summary>
            /// Per-body iteration cap: the body stops taking part once the iteration index reaches
            /// this value.
            /// </summary>
            public int solverIterations;
            public bool activeEnabled;
        }

        #endregion

        #region ResolveJob (Burst-compiled)

        /// <summary>
        /// The grid is read only and keeps the cells from the start of the call, while positions in
        /// bodyData change as pairs are pushed apart.
        /// </summary>
        [BurstCompile]
        private struct ResolveJob : IJob
        {
            public NativeArray<BodyData> bodyData;

            [ReadOnly]
            public NativeMultiHashMap<int, int> grid;

            public int count;
            public float deltaTime;
            public int maxIterations;
            public bool resolveFully;
            /// <summary>
            /// Single slot that carries the pair count back to the caller.
            /// </summary>
            public NativeArray<int> resolvedPairsResult;

            public void Execute()
            {
                // Counts every push of every iteration, so one pair can be counted several times.
                int resolvedPairs = 0;

                for (int iteration = 0; iteration < maxIterations; iteration++)
                {
                    for (int i = 0; i < count; i++)
                    {
                        BodyData body = bodyData[i];
                        // Empty, inactive or finished bodies never start a pair. Bodies with
                        // mobility code 1 never start one either; they are met only as the other
                        // side.
                        if (body.instanceId == 0 || !body.activeEnabled || iteration >= body.solverIterations || body.mobility == 1)
                        {
                            continue;
                        }

                        // The cell comes from the current, possibly already moved, position, while
                        // the grid entries keep the starting cells.
                        int bx = (int)math.floor(body.position.x);
                        int by = (int)math.floor(body.position.y);

                        // A 3x3 block of unit cells covers every body within 1 unit, which is the
                        // most two radii of at most 0.5 can reach.
                        for (int ox = -1; ox <= 1; ox++)
                        {
                            for (int oy = -1; oy <= 1; oy++)
                            {
                                int key = CellKeyStatic(bx + ox, by + oy);

                                if (!grid.TryGetFirstValue(key, out int otherIdx, out NativeMultiHashMapIterator<int> gridIt))
                                {
                                    continue;
                                }

                                do
                                {
                                    // Each pair is handled once per iteration, from its lower
                                    // index. The exception is a lower-index body with mobility
                                    // code 1: that body never runs the outer loop, so the pair is
                                    // handled from the higher index.
                                    if (otherIdx == i || (otherIdx < i && bodyData[otherIdx].mobility != 1))
                                    {
                                        continue;
                                    }

                                    BodyData other = bodyData[otherIdx];
                                    // The 1-unit distance test also drops candidates that only
                                    // happen to share a hash key.
                                    if (other.instanceId == 0 || !other.activeEnabled || iteration >= other.solverIterations ||
                                        other.plane != body.plane || math.lengthsq(other.position - body.position) > 1f)
                                    {
                                        continue;
                                    }

                                    if (TryCircleCircleBurst(body.position, body.radius, other.position, other.radius, out float2 dir, out float penetration))
                                    {
                                        bool movA = body.mobility == 0;
                                        bool movB = other.mobility == 0;

                                        float aShare, bShare;
                                        // When both bodies are mobile, the one with the smaller
                                        // instance id moves a quarter of the penetration and the
                                        // other moves three quarters, so the split is fixed for
                                        // each pair. Otherwise a mobile body takes the whole
                                        // penetration and a non-mobile one takes none.
                                        if (movA && movB)
                                        {
                                            aShare = body.instanceId < other.instanceId ? 0.25f : 0.75f;
                                            bShare = 1f - aShare;
                                        }
                                        else
                                        {
                                            aShare = movA ? 1f : 0f;
                                            bShare = movB ? 1f : 0f;
                                        }

                                        float moveA = movA ? penetration * aShare : 0f;
                                        float moveB = movB ? penetration * bShare : 0f;

                                        if (!resolveFully)
                                        {
                                            // Without full resolution, each move is capped at
                                            // separation speed times the frame time split over the
                                            // iterations. For example, deltaTime 0.02 and 4
                                            // iterations give a step of 0.005, so a separation
                                            // speed of 2 allows at most 0.01 per push.
                                            float maxStep = math.max(0f, deltaTime) / math.max(1, maxIterations);
                                            moveA = math.min(moveA, body.separationSpeed * maxStep);
                                            moveB = math.min(moveB, other.separationSpeed * maxStep);
                                        }

                                        // Pairs where neither side may move are skipped and not
                                        // counted.
                                        if (moveA <= 0f && moveB <= 0f)
                                        {
                                            continue;
                                        }

                                        // dir points from body to other, so these moves push them
                                        // apart. Both are written back at once so that later
                                        // checks in this iteration see the new positions.
                                        body.position -= dir * moveA;
                                        other.position += dir * moveB;
                                        bodyData[i] = body;
                                        bodyData[otherIdx] = other;
                                        resolvedPairs++;
                                    }
                                } while (grid.TryGetNextValue(out otherIdx, ref gridIt));
                            }
                        }
                    }
                }

                resolvedPairsResult[0] = resolvedPairs;
            }

            /// <summary>
            /// Shifts x and y by 32768 so that cells from -32768 to 32767 map to 0..65535, then
            /// packs x into the high 16 bits and y into the low 16. For example, cell (1, -2) gives
            /// 32769 &lt;&lt; 16 | 32766. Cells outside that range can share keys.
            /// </summary>
            private static int CellKeyStatic(int x, int y)
            {
                return ((x + 32768) << 16) | ((y + 32768) & 0xffff);
            }

            private static bool TryCircleCircleBurst(
                float2 firstPos, float firstRadius,
                float2 secondPos, float secondRadius,
                out float2 direction, out float penetration)
            {
                // Overlap needs the squared distance to be below the squared radius sum. For
                // example, radii 0.3 and 0.2 with centres 0.4 apart give penetration 0.1 along the
                // unit vector from first to second.
                float2 delta = secondPos - firstPos;
                float radiusSum = firstRadius + secondRadius;
                float sqrDistance = math.lengthsq(delta);
                if (sqrDistance >= radiusSum * radiusSum)
                {
                    direction = new float2(0f, 0f);
                    penetration = 0f;
                    return false;
                }

                float distance = math.sqrt(sqrDistance);
                // Coincident centres get the fixed +X direction so the pair still separates.
                if (sqrDistance > MinimumDirectionSqrMagnitude)
                {
                    direction = delta / distance;
                }
                else
                {
                    direction = new float2(1f, 0f);
                }

                penetration = radiusSum - distance;
                return penetration > 0f;
            }
        }

        #endregion

        #region Main Entry Point

        /// <summary>
        /// Returns 0 for fewer than two bodies, -1 when the managed path must handle the set, and
        /// otherwise the number of pair pushes made. Results reach the bodies only through
        /// ApplyDisplacement.
        /// </summary>
        public static int ResolveAllCircleBurst(List<PlanarCollisionBody> bodies, float deltaTime, bool resolveFully)
        {
            int count = bodies.Count;
            if (count < 2)
            {
                return 0;
            }

            // TempJob buffers; every exit below disposes them.
            var bodyData = new NativeArray<BodyData>(count, Allocator.TempJob, NativeArrayOptions.UninitializedMemory);
            var cells = new NativeArray<int2>(count, Allocator.TempJob, NativeArrayOptions.UninitializedMemory);

            int maxIterations = 1;
            bool needsManagedPath = false;

            for (int i = 0; i < count; i++)
            {
                PlanarCollisionBody body = bodies[i];
                // Null entries get a default snapshot whose zero instance id makes the job ignore
                // them.
                if (body == null)
                {
                    bodyData[i] = default;
                    continue;
                }

                // The cached position is refreshed first because it is both the snapshot source
                // and the baseline for the displacement applied afterwards.
                body.CachePlanarPosition();
                bodyData[i] = new BodyData
                {
                    position = body._cachedPlanarPosition,
                    radius = body.Radius,
                    separationSpeed = body.SeparationSpeed,
                    shape = (int)body.Shape,
                    mobility = (int)body.Mobility,
                    plane = (int)body.MovementPlane,
                    instanceId = body.GetInstanceID(),
                    solverIterations = body.SolverIterations,
                    activeEnabled = body.isActiveAndEnabled
                };
                cells[i] = new int2(
                    (int)math.floor(body._cachedPlanarPosition.x),
                    (int)math.floor(body._cachedPlanarPosition.y));
                // The job runs as many iterations as the largest per-body count, and each body
                // drops out at its own count.
                maxIterations = Mathf.Max(maxIterations, body.SolverIterations);

                // Pairs more than 1 unit apart are never tested here, so bodies that can reach
                // farther go to the managed path too.
                if (body.Shape == PlanarCollisionShape.Box || body.CenterOffset != Vector2.zero || body.Radius > 0.5f)
                {
                    needsManagedPath = true;
                }
            }

            // Boxes, center offsets and radii above 0.5 are left to the managed path.
            if (needsManagedPath)
            {
                bodyData.Dispose();
                cells.Dispose();
                return -1;
            }

            // Build spatial hash grid using NativeMultiHashMap.
            var grid = new NativeMultiHashMap<int, int>(count, Allocator.TempJob);
            // One grid entry per list index, keyed by the starting cell, so indices in the grid
            // match bodyData.
            for (int i = 0; i < count; i++)
            {
                int2 cell = cells[i];
                grid.Add(CellKey(cell.x, cell.y), i);
            }

            var resultArray = new NativeArray<int>(1, Allocator.TempJob, NativeArrayOptions.UninitializedMemory);
            var job = new ResolveJob
            {
                bodyData = bodyData,
                grid = grid,
                count = count,
                deltaTime = deltaTime,
                maxIterations = maxIterations,
                resolveFully = resolveFully,
                resolvedPairsResult = resultArray
            };

            // Completing right away keeps the whole call synchronous, so the cached positions are
            // still the baseline when the results are read.
            JobHandle handle = job.Schedule();
            handle.Complete();

            int resolvedPairs = resultArray[0];
            resultArray.Dispose();

            // Apply position changes back to MonoBehaviours.
            for (int i = 0; i < count; i++)
            {
                PlanarCollisionBody body = bodies[i];
                if (body == null)
                {
                    continue;
                }

                Vector2 burstPos = bodyData[i].position;
                // Only the change is applied, and moves with a squared length of 1e-7 or less are
                // dropped.
                Vector2 displacement = burstPos - body._cachedPlanarPosition;
                if (displacement.sqrMagnitude > 0.0000001f)
                {
                    body.ApplyDisplacement(displacement);
                }
            }

            grid.Dispose();
            bodyData.Dispose();
            cells.Dispose();

            return resolvedPairs;
        }

        /// <summary>
        /// Same packing as CellKeyStatic; the two must match for lookups inside the job to find
        /// these entries.
        /// </summary>
        private static int CellKey(int x, int y)
        {
            return (x + 32768) << 16 | ((y + 32768) & 0xffff);
        }

        #endregion
    }
}
