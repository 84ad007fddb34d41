/*
 * Computes a cost field over an inclusive rectangle of grid cells, spreading from a base world
 * position with Dijkstra's algorithm. For each cell it stores the cumulative cost and the
 * neighbour index that leads one step back toward the start. BeginCompute resets the arrays and
 * seeds the start cell. ComputeStep must then be called repeatedly, each call settling up to
 * MaxNodesPerFrame cells, until the heap empties and IsReady becomes true. Cells the snapshot
 * blocks, barricades aside, stay unreachable, while barricade penalties raise the cost of entering
 * a cell. The open set is an array-backed binary min-heap that keeps stale entries and skips them
 * when popped.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Fenberio.Exploration
{
    public sealed class PhaseTwoCostMap
    {
        /// <summary>
        /// Indices 0–3 are orthogonal moves and 4–7 are diagonal ones; ComputeStepCost depends on
        /// that split.
        /// </summary>
        private static readonly Vector2Int[] NeighbourOffsets =
        {
            new Vector2Int(1, 0),   // East
            new Vector2Int(-1, 0),  // West
            new Vector2Int(0, 1),   // North
            new Vector2Int(0, -1),  // South
            new Vector2Int(1, 1),   // NE
            new Vector2Int(1, -1),  // SE
            new Vector2Int(-1, 1),  // NW
            new Vector2Int(-1, -1)  // SW
        };

        /// <summary>
        /// OppositeDir[i] is the index of the reverse offset: E↔W, N↔S, NE↔SW, SE↔NW.
        /// </summary>
        private static readonly sbyte[] OppositeDir = { 1, 0, 3, 2, 7, 6, 5, 4 };

        /// <summary>
        /// Bounds are inclusive; for example, MinCellX -2 and MaxCellX 3 give Width 6.
        /// </summary>
        public readonly int MinCellX;
        public readonly int MinCellY;
        public readonly int MaxCellX;
        public readonly int MaxCellY;
        public readonly int Width;
        public readonly int Height;
        public readonly float CellSize;

        /// <summary>
        /// Row-major per-cell arrays. costs holds int.MaxValue for unreached or blocked cells, and
        /// directions holds -1 for the start cell and for unreached cells.
        /// </summary>
        private int[] costs;
        private sbyte[] directions;
        /// <summary>
        /// Starts with one slot per cell and grows in PushHeap, since a cell is pushed again each
        /// time its cost improves.
        /// </summary>
        private HeapNode[] heap;
        private int heapSize;

        private struct HeapNode
        {
            public int cost;
            public int cellIndex;
        }

        public Vector2Int BaseCell { get; private set; }
        public bool IsReady { get; private set; }
        public bool IsComputing { get; private set; }
        public int VisitedCellCount { get; private set; }
        public int PendingNodeCount => heapSize;

        public PhaseTwoCostMap(int minCellX, int minCellY, int maxCellX, int maxCellY, float cellSize)
        {
            MinCellX = minCellX;
            MinCellY = minCellY;
            MaxCellX = maxCellX;
            MaxCellY = maxCellY;
            Width = maxCellX - minCellX + 1;
            Height = maxCellY - minCellY + 1;
            CellSize = cellSize;

            int count = Width * Height;
            costs = new int[count];
            directions = new sbyte[count];
            heap = new HeapNode[count];

            Reset();
        }

        public static PhaseTwoCostMap FromBakedGrid(BakedPlanarNavigationGrid bakedGrid)
        {
            if (bakedGrid == null || !bakedGrid.IsValid)
                return null;

            return new PhaseTwoCostMap(
                bakedGrid.MinimumCellX, bakedGrid.MinimumCellY,
                bakedGrid.MaximumCellX, bakedGrid.MaximumCellY,
                bakedGrid.CellSize);
        }

        private int CellToIndex(int cellX, int cellY)
        {
            if (cellX < MinCellX || cellX > MaxCellX || cellY < MinCellY || cellY > MaxCellY)
                return -1;

            // Row-major index. For example, with MinCellX -2, MinCellY -1 and Width 6, cell (0, 1)
            // gives 2 * 6 + 2 = 14. A cell outside the bounds gives -1.
            int relX = cellX - MinCellX;
            return (cellY - MinCellY) * Width + relX;
        }

        private void IndexToCell(int index, out int cellX, out int cellY)
        {
            // Inverse of CellToIndex: 14 with Width 6 gives row 2, column 2, which is cell (0, 1)
            // for the same minimums.
            int relY = index / Width;
            int relX = index % Width;
            cellX = MinCellX + relX;
            cellY = MinCellY + relY;
        }

        public Vector2 CellCenter(int cellX, int cellY)
        {
            // Cell coordinates are absolute, so the centre is the coordinate times CellSize and
            // ignores the minimums; cell 0 is centred on world 0.
            return new Vector2(cellX * CellSize, cellY * CellSize);
        }

        public sbyte GetDirection(int cellX, int cellY)
        {
            // The result is the offset index to follow toward the start. It is -1 for the start
            // cell, for unreached cells and for cells outside the bounds.
            int idx = CellToIndex(cellX, cellY);
            return idx >= 0 ? directions[idx] : (sbyte)-1;
        }

        public int GetCost(int cellX, int cellY)
        {
            int idx = CellToIndex(cellX, cellY);
            // int.MaxValue means out of bounds, blocked, or not reached yet.
            return idx >= 0 ? costs[idx] : int.MaxValue;
        }

        public bool IsCellReachable(int cellX, int cellY)
        {
            int idx = CellToIndex(cellX, cellY);
            return idx >= 0 && costs[idx] < int.MaxValue;
        }

        public Vector2Int WorldToCell(Vector2 worldPos)
        {
            // 使用 RoundToInt 对齐网格坐标
            return new Vector2Int(
                Mathf.RoundToInt(worldPos.x / CellSize),
                Mathf.RoundToInt(worldPos.y / CellSize));
        }

        private const int MinNodesPerFrame = 2000;
        /// <summary>
        /// Caps the non-stale pops handled by one ComputeStep call.
        /// </summary>
        private const int MaxNodesPerFrame = 5000;
        private int nodesProcessedThisFrame;
        private Fenberio.Exploration.PlanarNavigationSnapshot snapshot;
        private float barricadePathPenalty;
        /// <summary>
        /// Half of the size passed to BeginCompute, not of CellSize. It is the half-size of the
        /// square tested around each cell centre.
        /// </summary>
        private float halfExtent;

        public void BeginCompute(Vector2 baseWorldPos, Fenberio.Exploration.PlanarNavigationSnapshot navSnapshot, float penaltyMultiplier, float gridCellSz)
        {
            // Reset clears the previous snapshot and penalty, so the new ones are assigned after
            // it.
            Reset();
            snapshot = navSnapshot;
            barricadePathPenalty = penaltyMultiplier;
            halfExtent = gridCellSz * 0.5f;

            // BaseCell keeps the rounded base cell even when the search starts from a nearby
            // walkable cell.
            BaseCell = WorldToCell(baseWorldPos);
            int startIdx = CellToIndex(BaseCell.x, BaseCell.y);
            
            // A base outside the bounds finishes at once with every cell unreachable.
            if (startIdx < 0)
            {
                IsReady = true;
                IsComputing = false;
                return;
            }

            int actualStartIdx = startIdx;
            // A blocked base cell is replaced by the nearest walkable cell. If none is found
            // within the search range, the map is ready but empty.
            if (IsHardBlocked(BaseCell.x, BaseCell.y))
            {
                if (!TryFindNearestWalkableCell(BaseCell, out Vector2Int foundCell))
                {
                    IsReady = true;
                    IsComputing = false;
                    return;
                }
                actualStartIdx = CellToIndex(foundCell.x, foundCell.y);
            }

            // The start cell gets cost 0 and no direction, which ends every direction chain.
            costs[actualStartIdx] = 0;
            directions[actualStartIdx] = -1;
            PushHeap(0, actualStartIdx);

            IsComputing = true;
            IsReady = false;
            nodesProcessedThisFrame = 0;
        }

        public bool ComputeStep()
        {
            // Before BeginCompute, or after Invalidate or Abort, this returns false and does no
            // work.
            if (!IsComputing || IsReady)
                return IsReady;

            nodesProcessedThisFrame = 0;

            while (heapSize > 0 && nodesProcessedThisFrame < MaxNodesPerFrame)
            {
                HeapNode node = PopHeap();
                
                int currentIndex = node.cellIndex;
                // A cell can sit in the heap several times. Entries whose cost is above the best
                // recorded cost are stale and are skipped without counting toward the cap.
                if (node.cost > costs[currentIndex])
                    continue;

                IndexToCell(currentIndex, out int cx, out int cy);
                ExpandNeighbours(cx, cy, currentIndex, node.cost);

                nodesProcessedThisFrame++;
            }

            // Only an empty heap completes the map; otherwise the caller must call again later.
            if (heapSize == 0)
            {
                IsComputing = false;
                IsReady = true;
            }

            return IsReady;
        }

        /// <summary>
        /// 将 Phase 2 重置为「从未计算」状态，
        /// 使 <see cref="PhaseTwoCostMap.IsReady"/> 变为 false，以便重新触发计算。
        /// </summary>
        public void Invalidate()
        {
            Reset();
            IsComputing = false;
            IsReady = false;
        }

        /// <summary>
        /// 取消正在进行的计算并释放对快照的引用。
        /// </summary>
        public void Abort()
        {
            // Costs, directions and leftover heap entries stay as they are until the next
            // BeginCompute or Invalidate.
            snapshot = null;
            barricadePathPenalty = 0f;
            halfExtent = 0f;
            IsComputing = false;
            IsReady = false;
        }

        private void ExpandNeighbours(int cx, int cy, int currentIdx, int currentCost)
        {
            for (sbyte dir = 0; dir < 8; dir++)
            {
                int nx = cx + NeighbourOffsets[dir].x;
                int ny = cy + NeighbourOffsets[dir].y;

                int nIdx = CellToIndex(nx, ny);
                // Skips cells outside the bounds and cells already at or below the current cost,
                // since those cannot improve.
                if (nIdx < 0 || costs[nIdx] <= currentCost)
                    continue;

                // Blocked neighbours stay at int.MaxValue with no direction, so they are never
                // pushed or expanded.
                if (IsHardBlocked(nx, ny))
                {
                    costs[nIdx] = int.MaxValue;
                    directions[nIdx] = -1;
                    continue;
                }

                // Adds the cost of entering the neighbour, clamped at int.MaxValue. For example,
                // cost 3 plus a diagonal step of 2 into a cell without penalty gives 5. The cell's
                // direction becomes the reverse offset, pointing back to the current cell.
                int stepCost = ComputeStepCost(nx, ny, dir);
                int newCost = currentCost > int.MaxValue - stepCost
                    ? int.MaxValue
                    : currentCost + stepCost;

                if (newCost < costs[nIdx])
                {
                    costs[nIdx] = newCost;
                    directions[nIdx] = OppositeDir[dir];
                    // Counts improvements, so a cell whose cost drops more than once is counted
                    // each time.
                    VisitedCellCount++;
                    PushHeap(newCost, nIdx);
                }
            }
        }

        private bool IsHardBlocked(int cellX, int cellY)
        {
            // Without a snapshot no cell is blocked.
            if (snapshot == null) return false;
            Vector2 center = CellCenter(cellX, cellY);
            return snapshot.BlocksCellIgnoringBarricades(center, halfExtent);
        }

        /// <summary>
        /// Breadth-first search over the eight neighbours, so the first walkable cell dequeued is
        /// among the closest in Chebyshev distance. Cells at distance 24 are still tested but not
        /// expanded, which bounds the search to a 49 × 49 square clipped to the map bounds.
        /// </summary>
        private bool TryFindNearestWalkableCell(Vector2Int originCell, out Vector2Int result)
        {
            var queue = new Queue<Vector2Int>();
            var visited = new HashSet<Vector2Int>();

            queue.Enqueue(originCell);
            visited.Add(originCell);

            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                
                if (!IsHardBlocked(current.x, current.y))
                {
                    result = current;
                    return true;
                }

                int distFromOrigin = Mathf.Max(Mathf.Abs(current.x - originCell.x), Mathf.Abs(current.y - originCell.y));
                if (distFromOrigin < 24) // 限制在 ±24 格范围内查找，防止整图遍历
                {
                    for (sbyte dir = 0; dir < 8; dir++)
                    {
                        var next = current + NeighbourOffsets[dir];
                        if (next.x < MinCellX || next.x > MaxCellX || next.y < MinCellY || next.y > MaxCellY)
                            continue;
                        
                        if (visited.Add(next))
                        {
                            queue.Enqueue(next);
                        }
                    }
                }
            }

            result = originCell;
            return false;
        }

        /// <summary>
        /// Cost of entering the target cell: 1 for an orthogonal step or 2 for a diagonal one, plus
        /// the snapshot's barricade penalty scaled by the multiplier and rounded. For example,
        /// penalty 3 times 2.2 is 6.6, which rounds to 7, so a diagonal step costs 9. With no
        /// snapshot or a multiplier of zero or less, only the move cost remains.
        /// </summary>
        private int ComputeStepCost(int cellX, int cellY, sbyte dir)
        {
            int baseMove = dir < 4 ? 1 : 2;

            if (snapshot == null || barricadePathPenalty <= 0f)
                return baseMove;

            Vector2 center = CellCenter(cellX, cellY);
            int barricadeCost = snapshot.GetBarricadePenalty(center, halfExtent);
            
            if (barricadeCost <= 0)
                return baseMove;

            int penalty = Mathf.RoundToInt(barricadeCost * barricadePathPenalty);
            return penalty > int.MaxValue - baseMove ? int.MaxValue : baseMove + penalty;
        }

        private void Reset()
        {
            // Touches every cell, so each BeginCompute and Invalidate costs Width × Height work.
            // It also drops the snapshot and clears both status flags.
            int totalCount = Width * Height;
            for (int i = 0; i < totalCount; i++)
            {
                costs[i] = int.MaxValue;
                directions[i] = -1;
            }
            heapSize = 0;
            VisitedCellCount = 0;
            
            snapshot = null;
            barricadePathPenalty = 0f;
            halfExtent = 0f;
            IsComputing = false;
            IsReady = false;
        }

        #region 堆操作

        private void PushHeap(int cost, int cellIndex)
        {
            // When full, the array grows to twice its length plus one.
            if (heapSize == heap.Length)
                System.Array.Resize(ref heap, heap.Length * 2 + 1);

            int i = heapSize++;
            // Sift-up that moves costlier parents down and writes the new node once at the end; a
            // parent of equal cost stays in place.
            while (i > 0)
            {
                int parent = (i - 1) >> 1;
                if (heap[parent].cost <= cost)
                    break;

                heap[i] = heap[parent];
                i = parent;
            }

            heap[i] = new HeapNode { cost = cost, cellIndex = cellIndex };
        }

        private HeapNode PopHeap()
        {
            // Requires heapSize > 0, which ComputeStep checks. Removes the root, then sifts the
            // last element down from the top, moving the cheaper child up until neither child
            // costs less.
            HeapNode top = heap[0];
            HeapNode last = heap[--heapSize];
            int i = 0;

            while (true)
            {
                int left = (i << 1) + 1;
                int right = left + 1;
                int smallest = i;
                int smallestCost = last.cost;

                if (left < heapSize && heap[left].cost < smallestCost)
                {
                    smallest = left;
                    smallestCost = heap[left].cost;
                }
                if (right < heapSize && heap[right].cost < smallestCost)
                    smallest = right;

                if (smallest == i)
                    break;

                heap[i] = heap[smallest];
                i = smallest;
            }

            heap[i] = last;
            return top;
        }

        #endregion
    }
}
