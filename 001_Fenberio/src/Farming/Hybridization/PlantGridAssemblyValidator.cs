/*
 * Checks that a head, body and root part can be placed together on a grid 3 cells wide and 4 tall,
 * and collects errors, warnings and found links in a PlantGridValidationResult. Validate first
 * checks each part's own footprint. It then shifts every offset by the assembly's origin for that
 * kind and rejects cells off the grid, root cells above y=0, other cells on y=0 and cells claimed
 * by two parts. From the placed cells it finds adjacent cells of different parts whose node flags
 * face each other, and records them as connections and as edges of an undirected graph over the
 * three kinds. A breadth-first walk from the root reports any part not linked in, and a final pass
 * warns about every node that faces nothing usable.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Fenberio.Farming.Hybridization
{
    public static class PlantGridAssemblyValidator
    {
        /// <summary>
        /// Fixed visiting order. Overlap messages and ownership of a contested cell follow it, so
        /// Head claims a shared cell before Body, and Body before Root.
        /// </summary>
        private static readonly PlantHybridPartKind[] Kinds =
        {
            PlantHybridPartKind.Head,
            PlantHybridPartKind.Body,
            PlantHybridPartKind.Root
        };

        public static PlantGridValidationResult Validate(
            PlantHybridPartAsset head,
            PlantHybridPartAsset body,
            PlantHybridPartAsset root,
            PlantGridAssemblyDefinition assembly)
        {
            var result = new PlantGridValidationResult();
            // A missing assembly gives one error and nothing else, because there are no origins to
            // place cells with.
            if (assembly == null)
            {
                result.AddError("缺少 3×4 网格组装配置。");
                return result;
            }

            var parts = new Dictionary<PlantHybridPartKind, PlantHybridPartAsset>
            {
                [PlantHybridPartKind.Head] = head,
                [PlantHybridPartKind.Body] = body,
                [PlantHybridPartKind.Root] = root
            };

            // occupied keeps the first part to claim each absolute cell. absoluteCells keeps each
            // part's in-grid cells with their node flags, and it has no entry for a part that is
            // null or has no cells.
            var occupied = new Dictionary<Vector2Int, PlantHybridPartKind>();
            var absoluteCells = new Dictionary<PlantHybridPartKind,
                Dictionary<Vector2Int, PlantGridNodeDirection>>();

            foreach (PlantHybridPartKind kind in Kinds)
            {
                PlantHybridPartAsset part = parts[kind];
                if (part == null)
                {
                    result.AddError($"缺少{GetKindLabel(kind)}模块。");
                    continue;
                }

                IReadOnlyList<PlantGridCellDefinition> localCells = part.GridCells;
                if (localCells == null || localCells.Count == 0)
                {
                    result.AddError($"{part.DisplayName}没有配置占格。");
                    continue;
                }

                // Footprint problems are reported but do not stop placement, so a bad footprint
                // can still produce grid errors below.
                ValidateLocalFootprint(part, localCells, result);
                Vector2Int origin = assembly.GetOrigin(kind);
                var partCells = new Dictionary<Vector2Int, PlantGridNodeDirection>();
                absoluteCells[kind] = partCells;

                for (int i = 0; i < localCells.Count; i++)
                {
                    PlantGridCellDefinition definition = localCells[i];
                    if (definition == null)
                        continue;

                    // Example: a body origin of (0,1) with offset (1,1) lands on (1,2).
                    Vector2Int cell = origin + definition.Offset;
                    // Off-grid cells never enter partCells, so they take no part in the overlap,
                    // connection or warning checks.
                    if (!IsInside(cell))
                    {
                        result.AddError($"{part.DisplayName}占格 ({cell.x},{cell.y}) 超出 3×4 网格。");
                        continue;
                    }

                    // Row y=0 belongs to the root alone. These checks report the cell but still
                    // keep it, so it can still overlap or connect.
                    bool rootRow = cell.y == 0;
                    if (kind == PlantHybridPartKind.Root && !rootRow)
                        result.AddError($"根部占格 ({cell.x},{cell.y}) 必须位于底部 y=0。");
                    if (kind != PlantHybridPartKind.Root && rootRow)
                        result.AddError($"{GetKindLabel(kind)}占格 ({cell.x},{cell.y}) 不能进入根部行 y=0。");

                    // A repeated offset was already reported by ValidateLocalFootprint. Keeping
                    // only the first copy, with its node flags, stops a part from overlapping
                    // itself.
                    if (partCells.ContainsKey(cell))
                        continue;
                    partCells.Add(cell, definition.Nodes);

                    // On overlap the earlier kind keeps the cell in occupied, so later link checks
                    // see only that owner there.
                    if (occupied.TryGetValue(cell, out PlantHybridPartKind existingKind))
                        result.AddError($"{GetKindLabel(existingKind)}与{GetKindLabel(kind)}在 ({cell.x},{cell.y}) 重叠。");
                    else
                        occupied.Add(cell, kind);
                }
            }

            var graph = new Dictionary<PlantHybridPartKind, HashSet<PlantHybridPartKind>>();
            foreach (PlantHybridPartKind kind in Kinds)
                graph[kind] = new HashSet<PlantHybridPartKind>();

            foreach (KeyValuePair<PlantHybridPartKind,
                Dictionary<Vector2Int, PlantGridNodeDirection>> partEntry in absoluteCells)
            {
                foreach (KeyValuePair<Vector2Int, PlantGridNodeDirection> cellEntry in partEntry.Value)
                {
                    // Only Up and Right are tested. Every adjacent pair is seen from its lower or
                    // left cell, so also testing Down and Left would record each link twice.
                    CheckConnection(
                        partEntry.Key, cellEntry.Key, cellEntry.Value,
                        PlantGridNodeDirection.Up, Vector2Int.up, PlantGridNodeDirection.Down,
                        occupied, absoluteCells, graph, result);

                    CheckConnection(
                        partEntry.Key, cellEntry.Key, cellEntry.Value,
                        PlantGridNodeDirection.Right, Vector2Int.right, PlantGridNodeDirection.Left,
                        occupied, absoluteCells, graph, result);
                }
            }

            // Reachability is judged only when all three parts exist, because missing parts were
            // already reported.
            if (parts[PlantHybridPartKind.Head] != null &&
                parts[PlantHybridPartKind.Body] != null &&
                parts[PlantHybridPartKind.Root] != null)
            {
                var reachable = new HashSet<PlantHybridPartKind>();
                var queue = new Queue<PlantHybridPartKind>();
                // The walk starts at the root, so the root is always reachable. Example: if head
                // links to body but body does not link to root, both head and body are reported.
                queue.Enqueue(PlantHybridPartKind.Root);
                while (queue.Count > 0)
                {
                    PlantHybridPartKind current = queue.Dequeue();
                    if (!reachable.Add(current))
                        continue;
                    foreach (PlantHybridPartKind neighbor in graph[current])
                        queue.Enqueue(neighbor);
                }

                foreach (PlantHybridPartKind kind in Kinds)
                {
                    if (!reachable.Contains(kind))
                        result.AddError($"{GetKindLabel(kind)}没有通过相邻的双向组合节点连接到整株植物。");
                }
            }

            // Warnings are added after the errors and whatever they were.
            foreach (KeyValuePair<PlantHybridPartKind,
                Dictionary<Vector2Int, PlantGridNodeDirection>> partEntry in absoluteCells)
            {
                foreach (KeyValuePair<Vector2Int, PlantGridNodeDirection> cellEntry in partEntry.Value)
                    WarnDanglingNodes(partEntry.Key, cellEntry.Key, cellEntry.Value, occupied, absoluteCells, result);
            }

            return result;
        }

        public static bool IsInside(Vector2Int cell)
        {
            // Valid cells have x from 0 to 2 and y from 0 to 3.
            return cell.x >= 0 && cell.x < 3 &&
                   cell.y >= 0 && cell.y < 4;
        }

        /// <summary>
        /// The tests use equality, so only a single direction maps to its opposite; None or a
        /// combination of flags returns None.
        /// </summary>
        public static PlantGridNodeDirection Opposite(PlantGridNodeDirection direction)
        {
            if (direction == PlantGridNodeDirection.Up) return PlantGridNodeDirection.Down;
            if (direction == PlantGridNodeDirection.Right) return PlantGridNodeDirection.Left;
            if (direction == PlantGridNodeDirection.Down) return PlantGridNodeDirection.Up;
            if (direction == PlantGridNodeDirection.Left) return PlantGridNodeDirection.Right;
            return PlantGridNodeDirection.None;
        }

        /// <summary>
        /// Checks a part's offsets before any origin is applied: no null entries, no repeated
        /// offset, every offset inside the template, and all distinct offsets joined edge to edge.
        /// </summary>
        private static void ValidateLocalFootprint(
            PlantHybridPartAsset part,
            IReadOnlyList<PlantGridCellDefinition> cells,
            PlantGridValidationResult result)
        {
            var seen = new HashSet<Vector2Int>();
            // The template follows the asset's own Kind, not the slot it was passed in. A root
            // template is one row of three (y=0 only), and the others are three by three (y from 0
            // to 2).
            int maxLocalY = part.Kind == PlantHybridPartKind.Root ? 0 : 2;
            for (int i = 0; i < cells.Count; i++)
            {
                PlantGridCellDefinition cell = cells[i];
                if (cell == null)
                {
                    result.AddError($"{part.DisplayName}存在空占格数据。");
                    continue;
                }
                // seen holds distinct offsets, including those outside the template, and is reused
                // as the node set for the connectivity walk.
                if (!seen.Add(cell.Offset))
                    result.AddError($"{part.DisplayName}重复配置了相对占格 ({cell.Offset.x},{cell.Offset.y})。");

                bool insideTemplate = cell.Offset.x >= 0 &&
                                      cell.Offset.x < 3 &&
                                      cell.Offset.y >= 0 &&
                                      cell.Offset.y <= maxLocalY;
                if (!insideTemplate)
                    result.AddError(part.Kind == PlantHybridPartKind.Root
                        ? $"{part.DisplayName}的相对占格必须位于 3×1 模板范围 x=0~2、y=0。"
                        : $"{part.DisplayName}的相对占格必须位于 3×3 模板范围 x=0~2、y=0~2。");
            }

            // Zero or one distinct offset counts as connected.
            if (seen.Count <= 1)
                return;

            var reached = new HashSet<Vector2Int>();
            var queue = new Queue<Vector2Int>();
            // The walk may start from any offset, so it takes the first one and breaks.
            foreach (Vector2Int cell in seen)
            {
                queue.Enqueue(cell);
                break;
            }

            // Flood fill over the four edge neighbours. Touching at a corner does not join cells,
            // so {(0,0),(1,1)} reaches 1 of 2 and is reported.
            while (queue.Count > 0)
            {
                Vector2Int cell = queue.Dequeue();
                // A cell can be queued twice before it is first taken out, and this skip stops it
                // from being expanded twice.
                if (!reached.Add(cell))
                    continue;
                TryQueue(cell + Vector2Int.up, seen, reached, queue);
                TryQueue(cell + Vector2Int.right, seen, reached, queue);
                TryQueue(cell + Vector2Int.down, seen, reached, queue);
                TryQueue(cell + Vector2Int.left, seen, reached, queue);
            }

            if (reached.Count != seen.Count)
                result.AddError($"{part.DisplayName}的占格必须由上下左右相邻的格子连成一个整体。");
        }

        private static void TryQueue(
            Vector2Int value,
            HashSet<Vector2Int> local,
            HashSet<Vector2Int> visited,
            Queue<Vector2Int> queue)
        {
            if (local.Contains(value) && !visited.Contains(value))
                queue.Enqueue(value);
        }

        /// <summary>
        /// Adds a link when the cell has a node toward direction, the cell at cell plus delta
        /// belongs to another part, and that cell's flags include opposite. The link goes both ways
        /// into graph and once into result.
        /// </summary>
        private static void CheckConnection(
            PlantHybridPartKind kind,
            Vector2Int cell,
            PlantGridNodeDirection nodes,
            PlantGridNodeDirection direction,
            Vector2Int delta,
            PlantGridNodeDirection opposite,
            Dictionary<Vector2Int, PlantHybridPartKind> occupied,
            Dictionary<PlantHybridPartKind, Dictionary<Vector2Int, PlantGridNodeDirection>> absoluteCells,
            Dictionary<PlantHybridPartKind, HashSet<PlantHybridPartKind>> graph,
            PlantGridValidationResult result)
        {
            // Node flags are tested as bits, so one cell may face several ways.
            if ((nodes & direction) == 0)
                return;

            Vector2Int other = cell + delta;
            if (!occupied.TryGetValue(other, out PlantHybridPartKind otherKind) || otherKind == kind)
                return;
            // A cell enters occupied only after it was added to its owner's partCells, so the
            // opposite-node test is what decides here.
            if (!absoluteCells.TryGetValue(otherKind, out Dictionary<Vector2Int, PlantGridNodeDirection> otherCells) ||
                !otherCells.TryGetValue(other, out PlantGridNodeDirection otherNodes) ||
                (otherNodes & opposite) == 0)
            {
                return;
            }

            graph[kind].Add(otherKind);
            graph[otherKind].Add(kind);
            result.AddConnection(new PlantGridConnection(kind, cell, otherKind, other));
        }

        /// <summary>
        /// Warns once for each node of the cell that has no matching partner. An empty, off-grid or
        /// same-part neighbour counts as unconnected, and a foreign neighbour without the facing
        /// node counts as missing its opposite.
        /// </summary>
        private static void WarnDanglingNodes(
            PlantHybridPartKind kind,
            Vector2Int cell,
            PlantGridNodeDirection nodes,
            Dictionary<Vector2Int, PlantHybridPartKind> occupied,
            Dictionary<PlantHybridPartKind, Dictionary<Vector2Int, PlantGridNodeDirection>> absoluteCells,
            PlantGridValidationResult result)
        {
            var directions = new[]
            {
                PlantGridNodeDirection.Up,
                PlantGridNodeDirection.Right,
                PlantGridNodeDirection.Down,
                PlantGridNodeDirection.Left
            };
            var deltas = new[]
            {
                Vector2Int.up,
                Vector2Int.right,
                Vector2Int.down,
                Vector2Int.left
            };

            for (int i = 0; i < directions.Length; i++)
            {
                if ((nodes & directions[i]) == 0)
                    continue;

                Vector2Int other = cell + deltas[i];
                if (!occupied.TryGetValue(other, out PlantHybridPartKind otherKind) || otherKind == kind)
                {
                    result.AddWarning($"{GetKindLabel(kind)}节点 ({cell.x},{cell.y}) {GetDirectionLabel(directions[i])} 未连接。 ");
                    continue;
                }

                // Direct indexing is sound because every cell in occupied was first added to its
                // owner's entry in absoluteCells.
                PlantGridNodeDirection otherNodes = absoluteCells[otherKind][other];
                if ((otherNodes & Opposite(directions[i])) == 0)
                {
                    result.AddWarning($"{GetKindLabel(kind)}节点 ({cell.x},{cell.y}) {GetDirectionLabel(directions[i])} 缺少对向节点。 ");
                }
            }
        }

        private static string GetKindLabel(PlantHybridPartKind kind)
        {
            // Any kind other than Head or Body gets the root label.
            return kind == PlantHybridPartKind.Head ? "头部" :
                   kind == PlantHybridPartKind.Body ? "身体" : "根部";
        }

        private static string GetDirectionLabel(PlantGridNodeDirection direction)
        {
            // Values that are not a single direction get an empty label.
            if (direction == PlantGridNodeDirection.Up) return "上";
            if (direction == PlantGridNodeDirection.Right) return "右";
            if (direction == PlantGridNodeDirection.Down) return "下";
            if (direction == PlantGridNodeDirection.Left) return "左";
            return string.Empty;
        }
    }
}
