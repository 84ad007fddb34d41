/*
 * Finds a short 2D route between two world points by running A* over a square lattice of cells
 * whose centers sit at whole multiples of the cell size, then optionally straightening the result.
 * The public overloads all lead into the grid-taking TryFindPath. It asks the caller's point and
 * segment predicates lazily and caches point answers per cell. Costs, parents and the open heap
 * live in a per-thread SearchWorkspace that is reset rather than reallocated between searches.
 * When the goal is reached, BuildRawPath turns parent links into world points and SmoothPath
 * removes corners the segment predicate lets it skip; failures report a PlanarAStarSearchResult
 * reason.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Fenberio.Exploration
{
    /// <summary>
    /// Builds small local movement corridors for node-to-node editor lines.
    /// It never paints colliders; callers must pass the same point and segment
    /// predicates that the controller uses when actually moving.
    /// </summary>
    public static class PlanarAStarPathfinder
    {
        /// <summary>
        /// Four straight and four diagonal steps; the search treats an offset with both components
        /// nonzero as diagonal and charges it 14 instead of 10.
        /// </summary>
        private static readonly Vector2Int[] NeighborOffsets =
        {
            new Vector2Int(1, 0),
            new Vector2Int(-1, 0),
            new Vector2Int(0, 1),
            new Vector2Int(0, -1),
            new Vector2Int(1, 1),
            new Vector2Int(1, -1),
            new Vector2Int(-1, 1),
            new Vector2Int(-1, -1)
        };

        /// <summary>
        /// Scratch storage for one search, indexed by the row-major cell index the search computes.
        /// Per-node arrays are initialized lazily through a stamp, so Reset does no per-cell work.
        /// Every accessor goes through EnsureNodeInitialized before it reads or writes.
        /// </summary>
        private sealed class SearchWorkspace
        {
            /// <summary>
            /// Binary min-heap kept in two parallel arrays: openCells[i] holds a cell index and
            /// openPriorities[i] its f-score, and the children of slot i are at 2i+1 and 2i+2.
            /// </summary>
            private int[] openCells = Array.Empty<int>();
            private int[] openPriorities = Array.Empty<int>();
            private int[] costs = Array.Empty<int>();
            private int[] parents = Array.Empty<int>();
            private byte[] closed = Array.Empty<byte>();
            /// <summary>
            /// Cached point-predicate answer per cell: 0 means not asked yet, 1 walkable, -1
            /// blocked.
            /// </summary>
            private sbyte[] walkability = Array.Empty<sbyte>();
            /// <summary>
            /// A node's entries count only while nodeStamps[index] equals searchStamp; any other
            /// value means the slot still holds data from an earlier search.
            /// </summary>
            private int[] nodeStamps = Array.Empty<int>();
            private int searchStamp;

            public int OpenCount { get; private set; }
            /// <summary>
            /// Reused buffer for the goal-to-start chain of cell indices that BuildRawPath
            /// collects.
            /// </summary>
            public List<int> ReversePath { get; } = new List<int>(64);

            /// <summary>
            /// Must run before each search. Incrementing the stamp invalidates every node at once.
            /// Because the stamp is at least 1 after the first call, freshly allocated zero-filled
            /// arrays also read as uninitialized. When the counter reaches int.MaxValue, the stamps
            /// are cleared and counting restarts at 1, so a leftover stamp never matches.
            /// </summary>
            public void Reset(int nodeCount)
            {
                EnsureNodeCapacity(nodeCount);
                searchStamp++;
                if (searchStamp == int.MaxValue)
                {
                    Array.Clear(nodeStamps, 0, nodeStamps.Length);
                    searchStamp = 1;
                }

                // Setting the count to zero empties the heap; old slot contents are overwritten by
                // later pushes.
                OpenCount = 0;
                ReversePath.Clear();
            }

            public int GetCost(int index)
            {
                EnsureNodeInitialized(index);
                return costs[index];
            }

            public void SetCost(int index, int value)
            {
                EnsureNodeInitialized(index);
                costs[index] = value;
            }

            public int GetParent(int index)
            {
                EnsureNodeInitialized(index);
                return parents[index];
            }

            public void SetParent(int index, int value)
            {
                EnsureNodeInitialized(index);
                parents[index] = value;
            }

            public bool IsClosed(int index)
            {
                EnsureNodeInitialized(index);
                return closed[index] != 0;
            }

            public void Close(int index)
            {
                EnsureNodeInitialized(index);
                closed[index] = 1;
            }

            public sbyte GetWalkability(int index)
            {
                EnsureNodeInitialized(index);
                return walkability[index];
            }

            public void SetWalkability(int index, sbyte value)
            {
                EnsureNodeInitialized(index);
                walkability[index] = value;
            }

            /// <summary>
            /// Appends at the end and sifts up while the parent's priority is larger. Pushing
            /// priority 5 under a parent of 9 swaps the two; under a parent of 5 it stays, because
            /// equal priorities stop the climb.
            /// </summary>
            public void Push(int cell, int priority)
            {
                EnsureOpenCapacity(OpenCount + 1);
                int index = OpenCount++;
                openCells[index] = cell;
                openPriorities[index] = priority;

                while (index > 0)
                {
                    int parent = (index - 1) / 2;
                    if (openPriorities[parent] <= openPriorities[index]) break;
                    Swap(parent, index);
                    index = parent;
                }
            }

            /// <summary>
            /// Removes and returns the lowest-priority cell, so callers must check OpenCount first.
            /// The last element moves to the root and sinks toward its smaller child until neither
            /// child is smaller.
            /// </summary>
            public int Pop()
            {
                int result = openCells[0];
                OpenCount--;
                // Only one element was left, so there is nothing to reorder.
                if (OpenCount <= 0) return result;

                openCells[0] = openCells[OpenCount];
                openPriorities[0] = openPriorities[OpenCount];

                int index = 0;
                while (true)
                {
                    int child = index * 2 + 1;
                    if (child >= OpenCount) break;

                    int right = child + 1;
                    if (right < OpenCount && openPriorities[right] < openPriorities[child])
                        child = right;

                    if (openPriorities[index] <= openPriorities[child]) break;

                    Swap(index, child);
                    index = child;
                }

                return result;
            }

            /// <summary>
            /// Grows to a power of two of at least 64; for example, 100 nodes gives 128. Old
            /// contents are dropped, not copied. Reset bumps the stamp right after this call, so
            /// every node reads as fresh either way.
            /// </summary>
            private void EnsureNodeCapacity(int required)
            {
                if (costs.Length >= required) return;

                int capacity = Mathf.NextPowerOfTwo(Mathf.Max(64, required));
                costs = new int[capacity];
                parents = new int[capacity];
                closed = new byte[capacity];
                walkability = new sbyte[capacity];
                nodeStamps = new int[capacity];
            }

            /// <summary>
            /// On the first touch of a node in the current search, sets the defaults A* needs:
            /// infinite cost, no parent, not closed, walkability unknown.
            /// </summary>
            private void EnsureNodeInitialized(int index)
            {
                if (nodeStamps[index] == searchStamp) return;

                nodeStamps[index] = searchStamp;
                costs[index] = int.MaxValue;
                parents[index] = -1;
                closed[index] = 0;
                walkability[index] = 0;
            }

            /// <summary>
            /// Unlike the node arrays, the heap keeps its contents when it grows, because Push can
            /// enlarge it in the middle of a search.
            /// </summary>
            private void EnsureOpenCapacity(int required)
            {
                if (openCells.Length >= required) return;

                int capacity = Mathf.NextPowerOfTwo(Mathf.Max(64, required));
                Array.Resize(ref openCells, capacity);
                Array.Resize(ref openPriorities, capacity);
            }

            private void Swap(int first, int second)
            {
                int cell = openCells[first];
                openCells[first] = openCells[second];
                openCells[second] = cell;

                int priority = openPriorities[first];
                openPriorities[first] = openPriorities[second];
                openPriorities[second] = priority;
            }
        }

        /// <summary>
        /// One workspace per thread, created on first use and reused by each later search on that
        /// thread, so searches on different threads never share buffers.
        /// </summary>
        [ThreadStatic]
        private static SearchWorkspace workspace;

        /// <summary>
        /// Builds integer cell bounds that cover both points plus padding. Cell size has a floor of
        /// 0.05 and padding a floor of one cell. Example: origin (0,0), target (2,1), cell 0.5 and
        /// padding 1 give X from floor(-1/0.5)=-2 to ceil(3/0.5)=6 and Y from -2 to ceil(2/0.5)=4,
        /// a 9 by 7 grid.
        /// </summary>
        public static PlanarAStarGrid CreateSearchGrid(
            Vector2 origin,
            Vector2 target,
            float cellSize,
            float searchPadding)
        {
            float safeCellSize = Mathf.Max(0.05f, cellSize);
            float safePadding = Mathf.Max(safeCellSize, searchPadding);

            int minimumX = Mathf.FloorToInt((Mathf.Min(origin.x, target.x) - safePadding) / safeCellSize);
            int maximumX = Mathf.CeilToInt((Mathf.Max(origin.x, target.x) + safePadding) / safeCellSize);
            int minimumY = Mathf.FloorToInt((Mathf.Min(origin.y, target.y) - safePadding) / safeCellSize);
            int maximumY = Mathf.CeilToInt((Mathf.Max(origin.y, target.y) + safePadding) / safeCellSize);

            return new PlanarAStarGrid(minimumX, maximumX, minimumY, maximumY, safeCellSize);
        }

        public static bool TryFindPath(
            Vector2 origin,
            Vector2 target,
            float cellSize,
            float searchPadding,
            int maxExpandedNodes,
            Func<Vector2, bool> isPointBlocked,
            Func<Vector2, Vector2, bool> isSegmentBlocked,
            List<Vector2> smoothedPath,
            List<Vector2> rawPath,
            out int expandedNodes,
            Func<Vector2, int> cellPenaltyMultiplier = null,
            bool smoothResult = true)
        {
            // Same search, with the grid and the detailed result discarded; the blocked-target
            // fallback stays off through its default range of -1.
            return TryFindPath(
                origin,
                target,
                cellSize,
                searchPadding,
                maxExpandedNodes,
                isPointBlocked,
                isSegmentBlocked,
                smoothedPath,
                rawPath,
                out expandedNodes,
                out _,
                cellPenaltyMultiplier,
                smoothResult);
        }

        public static bool TryFindPath(
            Vector2 origin,
            Vector2 target,
            float cellSize,
            float searchPadding,
            int maxExpandedNodes,
            Func<Vector2, bool> isPointBlocked,
            Func<Vector2, Vector2, bool> isSegmentBlocked,
            List<Vector2> smoothedPath,
            List<Vector2> rawPath,
            out int expandedNodes,
            out PlanarAStarGrid searchGrid,
            Func<Vector2, int> cellPenaltyMultiplier = null,
            bool smoothResult = true)
        {
            // Same search, keeping the grid but discarding the detailed result; the blocked-target
            // fallback is left off.
            return TryFindPath(
                origin,
                target,
                cellSize,
                searchPadding,
                maxExpandedNodes,
                isPointBlocked,
                isSegmentBlocked,
                smoothedPath,
                rawPath,
                out expandedNodes,
                out searchGrid,
                out _,
                cellPenaltyMultiplier,
                smoothResult);
        }

        public static bool TryFindPath(
            Vector2 origin,
            Vector2 target,
            float cellSize,
            float searchPadding,
            int maxExpandedNodes,
            Func<Vector2, bool> isPointBlocked,
            Func<Vector2, Vector2, bool> isSegmentBlocked,
            List<Vector2> smoothedPath,
            List<Vector2> rawPath,
            out int expandedNodes,
            out PlanarAStarGrid searchGrid,
            out PlanarAStarSearchResult result,
            Func<Vector2, int> cellPenaltyMultiplier = null,
            bool smoothResult = true,
            float nearestBlockedTargetFallbackRange = -1f)
        {
            // Derives the grid from the two endpoints and then runs the grid-based search on it.
            searchGrid = CreateSearchGrid(origin, target, cellSize, searchPadding);
            return TryFindPath(
                origin,
                target,
                searchGrid,
                maxExpandedNodes,
                isPointBlocked,
                isSegmentBlocked,
                smoothedPath,
                rawPath,
                out expandedNodes,
                out result,
                cellPenaltyMultiplier,
                smoothResult,
                nearestBlockedTargetFallbackRange);
        }

        /// <summary>
        /// Core search. Start and goal are nodes placed at their exact world points; every other
        /// node sits at its cell center. A non-negative nearestBlockedTargetFallbackRange lets the
        /// search end near a blocked target instead of failing. The output lists are cleared first,
        /// so they stay empty unless a path gets built.
        /// </summary>
        public static bool TryFindPath(
            Vector2 origin,
            Vector2 target,
            PlanarAStarGrid grid,
            int maxExpandedNodes,
            Func<Vector2, bool> isPointBlocked,
            Func<Vector2, Vector2, bool> isSegmentBlocked,
            List<Vector2> smoothedPath,
            List<Vector2> rawPath,
            out int expandedNodes,
            out PlanarAStarSearchResult result,
            Func<Vector2, int> cellPenaltyMultiplier = null,
            bool smoothResult = true,
            float nearestBlockedTargetFallbackRange = -1f)
        {
            if (smoothedPath == null) throw new ArgumentNullException(nameof(smoothedPath));
            if (rawPath == null) throw new ArgumentNullException(nameof(rawPath));

            smoothedPath.Clear();
            rawPath.Clear();
            expandedNodes = 0;
            result = PlanarAStarSearchResult.NotRun;

            if (!grid.IsValid)
            {
                result = PlanarAStarSearchResult.InvalidGrid;
                return false;
            }

            float safeCellSize = grid.CellSize;
            // A budget below 32 is raised to 32.
            int safeMaxNodes = Mathf.Max(32, maxExpandedNodes);
            // Points map to the nearest cell by rounding: x=1.3 with cell 0.5 gives 2.6, which
            // rounds to cell 3.
            Vector2Int startCell = WorldToCell(origin, safeCellSize);
            Vector2Int goalCell = WorldToCell(target, safeCellSize);

            if (!grid.Contains(startCell))
            {
                result = PlanarAStarSearchResult.StartOutsideGrid;
                return false;
            }

            if (!grid.Contains(goalCell))
            {
                result = PlanarAStarSearchResult.TargetOutsideGrid;
                return false;
            }

            // Both points round to the same cell, so no grid search is needed. The direct segment
            // is the whole route if the segment predicate allows it; the point predicate is not
            // consulted.
            if (startCell == goalCell)
            {
                if (isSegmentBlocked != null
                    && isSegmentBlocked(origin, target))
                {
                    result = PlanarAStarSearchResult.SameCellSegmentBlocked;
                    return false;
                }

                rawPath.Add(origin);
                rawPath.Add(target);
                smoothedPath.Add(origin);
                smoothedPath.Add(target);
                result = PlanarAStarSearchResult.Success;
                return true;
            }

            int minimumX = grid.MinimumX;
            int maximumX = grid.MaximumX;
            int minimumY = grid.MinimumY;
            int maximumY = grid.MaximumY;
            int width = maximumX - minimumX + 1;
            int height = maximumY - minimumY + 1;
            // Indices are row-major relative to the minimum corner: index = row * width + column.
            int nodeCount = width * height;

            if (nodeCount <= 0)
            {
                result = PlanarAStarSearchResult.InvalidGrid;
                return false;
            }

            // Reset comes before any use, so node data left by an earlier search on this thread is
            // invalidated through the stamp.
            SearchWorkspace search = workspace ?? (workspace = new SearchWorkspace());
            search.Reset(nodeCount);

            // The starting cell keeps its real world-space origin instead of
            // bouncing through that cell's center. This lets a route leave a
            // blocked anchor cell without creating a tiny reverse step.
            int start = ToIndex(startCell);
            int goal = ToIndex(goalCell);

            int ToIndex(Vector2Int cell)
            {
                return (cell.y - minimumY) * width + (cell.x - minimumX);
            }

            // Inverse of ToIndex. With width 9, index 20 gives row 2 and column 2, which is cell
            // (minimumX+2, minimumY+2).
            Vector2Int ToCell(int index)
            {
                int row = index / width;
                int column = index - row * width;
                return new Vector2Int(minimumX + column, minimumY + row);
            }

            Vector2 NodePosition(int index)
            {
                if (index == start) return origin;
                if (index == goal) return target;
                return CellToWorld(ToCell(index), safeCellSize);
            }

            // Start and goal always count as walkable, so a route can leave or enter an occupied
            // endpoint. For other cells, isPointBlocked is called at most once per search, at the
            // cell center, and the answer is cached. A null predicate makes every cell walkable.
            bool IsWalkable(int index)
            {
                if (index == start || index == goal) return true;

                sbyte known = search.GetWalkability(index);
                if (known != 0) return known > 0;

                bool walkable = isPointBlocked == null || !isPointBlocked(NodePosition(index));
                search.SetWalkability(index, walkable ? (sbyte)1 : (sbyte)-1);
                return walkable;
            }

            bool EdgeIsBlocked(int from, int to)
            {
                // Goal approach is enforced by the caller's direct segment test,
                // which is more precise than endpoint terrain padding.
                if (to == goal || from == goal) return false;

                return isSegmentBlocked != null
                    && isSegmentBlocked(NodePosition(from), NodePosition(to));
            }

            // Octile distance in the same tenths-of-a-cell units as the step costs. With 10 per
            // straight step and 14 per diagonal, 14*min + 10*(max-min) reduces to 10*max + 4*min.
            // For dx=3 and dy=1 this gives 34.
            int Heuristic(int index)
            {
                Vector2Int cell = ToCell(index);
                int dx = Mathf.Abs(goalCell.x - cell.x);
                int dy = Mathf.Abs(goalCell.y - cell.y);
                return 10 * Mathf.Max(dx, dy) + 4 * Mathf.Min(dx, dy);
            }

            search.SetCost(start, 0);
            search.Push(start, Heuristic(start));

            // Tracks the closed node with the smallest heuristic, meaning the fewest grid steps to
            // the goal, for the blocked-target fallback. On ties, the first node closed is kept
            // because the comparison is strict.
            int bestPartialCell = start;
            int bestPartialHeuristic = Heuristic(start);

            // The loop stops when the heap empties or the expansion budget is used up.
            while (search.OpenCount > 0 && expandedNodes < safeMaxNodes)
            {
                int current = search.Pop();
                // A cell can be pushed several times as its cost improves; later copies come out
                // after it is closed and are skipped.
                if (search.IsClosed(current)) continue;

                search.Close(current);
                expandedNodes++;

                int currentHeuristic = Heuristic(current);
                if (currentHeuristic < bestPartialHeuristic)
                {
                    bestPartialHeuristic = currentHeuristic;
                    bestPartialCell = current;
                }

                // The goal is accepted when it is popped, not when it is first pushed, so its cost
                // is final before the path is built.
                if (current == goal)
                {
                    BuildRawPath(
                        origin, target, start, goal,
                        minimumX, minimumY, width, safeCellSize,
                        search, rawPath);

                    if (smoothResult)
                        SmoothPath(rawPath, isSegmentBlocked, smoothedPath);

                    // Success needs at least two points. With smoothing off, the raw list is
                    // checked and the smoothed list stays empty.
                    bool ok = smoothResult ? smoothedPath.Count >= 2 : rawPath.Count >= 2;
                    result = ok
                        ? PlanarAStarSearchResult.Success
                        : PlanarAStarSearchResult.SmoothingFailed;
                    return ok;
                }

                Vector2Int currentCell = ToCell(current);
                foreach (Vector2Int offset in NeighborOffsets)
                {
                    Vector2Int neighborCell = currentCell + offset;
                    if (neighborCell.x < minimumX || neighborCell.x > maximumX
                        || neighborCell.y < minimumY || neighborCell.y > maximumY)
                        continue;

                    int neighbor = ToIndex(neighborCell);
                    if (search.IsClosed(neighbor) || !IsWalkable(neighbor)) continue;

                    bool diagonal = offset.x != 0 && offset.y != 0;
                    // A diagonal move also needs both orthogonal side cells to be walkable, so
                    // routes cannot slip between two blocked cells that touch only at a corner.
                    // Both side cells lie inside the bounds, because each shares one coordinate
                    // with current and one with neighbor.
                    if (diagonal)
                    {
                        int sideA = ToIndex(currentCell + new Vector2Int(offset.x, 0));
                        int sideB = ToIndex(currentCell + new Vector2Int(0, offset.y));
                        if (!IsWalkable(sideA) || !IsWalkable(sideB)) continue;
                    }

                    // The segment predicate is not cached; it runs for each edge that passes the
                    // walkability tests above.
                    if (EdgeIsBlocked(current, neighbor)) continue;

                    int stepCost;
                    // Any step that touches start or goal is measured as true distance, because
                    // those nodes sit at exact world points rather than on the lattice.
                    bool endpointStep =
                        current == start
                        || current == goal
                        || neighbor == start
                        || neighbor == goal;

                    // Example: with cell size 0.5, an origin 0.3 from the neighboring cell center
                    // gives 0.3/0.5*10 = 6 instead of the lattice cost of 10.
                    if (endpointStep)
                    {
                        // Preserve exact endpoint geometry after searching
                        // from one real point to a grid cell center.
                        stepCost = Mathf.RoundToInt(
                            Vector2.Distance(NodePosition(current), NodePosition(neighbor))
                            / safeCellSize * 10f);
                    }
                    else
                    {
                        stepCost = diagonal ? 14 : 10;
                    }

                    // The penalty is sampled at the entered node and multiplies the step cost. For
                    // example, penalty 2 on a straight step costs 10*(1+2)=30. A negative penalty
                    // counts as 0, and a null callback means no penalty.
                    int penalty = cellPenaltyMultiplier != null
                        ? cellPenaltyMultiplier(NodePosition(neighbor))
                        : 0;
                    int tentativeCost = search.GetCost(current) + stepCost * (1 + Mathf.Max(0, penalty));
                    // Unvisited nodes read int.MaxValue, so any finite cost improves them; an
                    // equal cost keeps the existing parent.
                    if (tentativeCost >= search.GetCost(neighbor)) continue;

                    search.SetCost(neighbor, tentativeCost);
                    search.SetParent(neighbor, current);
                    // The priority is cost so far plus heuristic. A cheaper route to a cell that
                    // is already queued pushes a new entry instead of updating the old one.
                    search.Push(neighbor, tentativeCost + Heuristic(neighbor));
                }
            }

            // The budget ran out with cells still queued, so the target might still be reachable;
            // this case is reported apart from an exhausted open set.
            if (expandedNodes >= safeMaxNodes && search.OpenCount > 0)
            {
                result = PlanarAStarSearchResult.NodeLimitReached;
                return false;
            }

            // If the exact clicked point is physically occupied, route to the
            // closest explored point near it instead of silently failing. The
            // direct segment test afterwards still rejects any farther route.
            if (isPointBlocked != null
                && nearestBlockedTargetFallbackRange >= 0f
                && bestPartialCell != start
                && isPointBlocked(target))
            {
                // The fallback ends at the center of the closest explored cell, not at the target.
                // bestPartialCell must differ from start, so at least one expanded cell was closer
                // than the start. A range of 1 accepts a center 0.8 from the target.
                Vector2 fallbackPosition = CellToWorld(ToCell(bestPartialCell), safeCellSize);
                float maximumDistanceSq =
                    nearestBlockedTargetFallbackRange * nearestBlockedTargetFallbackRange;

                if ((fallbackPosition - target).sqrMagnitude <= maximumDistanceSq)
                {
                    // The cell center is passed as the goal position, so BuildRawPath puts it in
                    // place of that node's point.
                    BuildRawPath(
                        origin, fallbackPosition, start, bestPartialCell,
                        minimumX, minimumY, width, safeCellSize,
                        search, rawPath);

                    if (smoothResult)
                        SmoothPath(rawPath, isSegmentBlocked, smoothedPath);

                    bool ok = smoothResult ? smoothedPath.Count >= 2 : rawPath.Count >= 2;
                    result = ok
                        ? PlanarAStarSearchResult.NearestToBlockedTarget
                        : PlanarAStarSearchResult.SmoothingFailed;
                    return ok;
                }
            }

            // Failure reasons are checked in order: a blocked origin first, then a blocked target.
            // Otherwise, every reachable cell was expanded without reaching the goal.
            if (isPointBlocked != null && isPointBlocked(origin))
                result = PlanarAStarSearchResult.StartBlocked;
            else if (isPointBlocked != null && isPointBlocked(target))
                result = PlanarAStarSearchResult.TargetBlocked;
            else
                result = PlanarAStarSearchResult.OpenSetExhausted;
            return false;
        }

        /// <summary>
        /// Rounds to the nearest lattice point, so cell (i,j) covers points within half a cell of
        /// (i*cellSize, j*cellSize).
        /// </summary>
        private static Vector2Int WorldToCell(Vector2 world, float cellSize)
        {
            return new Vector2Int(
                Mathf.RoundToInt(world.x / cellSize),
                Mathf.RoundToInt(world.y / cellSize));
        }

        private static Vector2 CellToWorld(Vector2Int cell, float cellSize)
        {
            return new Vector2(cell.x * cellSize, cell.y * cellSize);
        }

        /// <summary>
        /// Follows parent links from goalNode back to start, then writes points in start-to-goal
        /// order. The two endpoint indices become origin and goalPosition, and every other index
        /// becomes its cell center. The index arithmetic matches ToCell in the search, and the walk
        /// also stops at a node with no parent.
        /// </summary>
        private static void BuildRawPath(
            Vector2 origin,
            Vector2 goalPosition,
            int start,
            int goalNode,
            int minimumX,
            int minimumY,
            int width,
            float cellSize,
            SearchWorkspace search,
            List<Vector2> result)
        {
            List<int> reverseIds = search.ReversePath;
            reverseIds.Clear();

            int cursor = goalNode;
            reverseIds.Add(cursor);

            while (cursor != start)
            {
                int parent = search.GetParent(cursor);
                if (parent < 0) break;
                cursor = parent;
                reverseIds.Add(cursor);
            }

            result.Clear();

            for (int index = reverseIds.Count - 1; index >= 0; index--)
            {
                int id = reverseIds[index];
                if (id == start)
                {
                    result.Add(origin);
                    continue;
                }

                if (id == goalNode)
                {
                    result.Add(goalPosition);
                    continue;
                }

                int row = id / width;
                int column = id - row * width;
                result.Add(new Vector2(
                    (minimumX + column) * cellSize,
                    (minimumY + row) * cellSize));
            }
        }

        /// <summary>
        /// Greedy corner cutting: from each anchor, it tries the farthest remaining raw point and
        /// steps back until the segment predicate allows the hop. An adjacent point is accepted
        /// without a test, so each pass advances. With five raw points, if 0→4 is blocked but 0→3
        /// is clear, point 3 is kept and the next pass tests 3→4. A null predicate keeps only the
        /// first and last points.
        /// </summary>
        internal static void SmoothPath(
            List<Vector2> rawPath,
            Func<Vector2, Vector2, bool> isSegmentBlocked,
            List<Vector2> result)
        {
            result.Clear();
            // Empty input gives an empty result, and a single raw point gives a one-point result,
            // which fails the two-point check callers apply.
            if (rawPath.Count == 0) return;

            result.Add(rawPath[0]);
            for (int anchor = 0; anchor < rawPath.Count - 1;)
            {
                int next = rawPath.Count - 1;
                while (next > anchor + 1
                    && isSegmentBlocked != null
                    && isSegmentBlocked(rawPath[anchor], rawPath[next]))
                {
                    next--;
                }

                result.Add(rawPath[next]);
                anchor = next;
            }
        }
    }
}
