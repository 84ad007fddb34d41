/*
 * Finds the farm plots, and the living planted crops on them, that sit around a source plot on the
 * shared LandGrid. Each query converts the source's world position to a grid coordinate, visits a
 * fixed pattern of neighbouring cells or a circular block of them, and maps each occupied cell to
 * its FarmPlot. Every public method clears the caller's list first, fills it without duplicates,
 * and returns its count. Nothing happens unless LandGrid.Instance exists, and wild plants or
 * plants without a plot yield nothing.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Fenberio.Farming
{
    public static class PlantGridTargetResolver
    {
        /// <summary>
        /// The four edge-adjacent neighbours; the centre offset is absent, so the source cell
        /// itself is never visited.
        /// </summary>
        private static readonly Vector2Int[] CrossOffsets =
        {
            Vector2Int.up,
            Vector2Int.right,
            Vector2Int.down,
            Vector2Int.left
        };

        /// <summary>
        /// All eight surrounding cells, corners included, again without the centre offset.
        /// </summary>
        private static readonly Vector2Int[] NineGridOffsets =
        {
            new Vector2Int(-1, 1),
            Vector2Int.up,
            new Vector2Int(1, 1),
            Vector2Int.left,
            Vector2Int.right,
            new Vector2Int(-1, -1),
            Vector2Int.down,
            new Vector2Int(1, -1)
        };

        /// <summary>
        /// The caller's list is cleared before the validity checks, so a rejected source still
        /// leaves it empty rather than holding stale entries.
        /// </summary>
        public static int CollectPlots(PlantInstance source, PlantGridRangeShape shape, List<FarmPlot> results)
        {
            if (results == null)
            {
                return 0;
            }

            results.Clear();
            if (source == null || source.IsWild || source.FarmPlot == null || LandGrid.Instance == null)
            {
                return 0;
            }

            return CollectPlots(source.FarmPlot, shape, results);
        }

        /// <summary>
        /// Any shape other than NineGrid falls back to the cross pattern.
        /// </summary>
        public static int CollectPlots(FarmPlot source, PlantGridRangeShape shape, List<FarmPlot> results)
        {
            if (results == null)
            {
                return 0;
            }

            results.Clear();
            if (source == null || LandGrid.Instance == null)
            {
                return 0;
            }

            LandGrid grid = LandGrid.Instance;
            Vector2Int sourceCoordinate = grid.WorldToGrid(source.transform.position);
            Vector2Int[] offsets = shape == PlantGridRangeShape.NineGrid ? NineGridOffsets : CrossOffsets;
            for (int i = 0; i < offsets.Length; i++)
            {
                if (!grid.TryGetCell(sourceCoordinate + offsets[i], out LandGridCell cell) || cell == null)
                {
                    continue;
                }

                FarmPlot plot = ResolvePlot(cell);
                // The source plot and duplicates are filtered because several cells can resolve to
                // the same plot through the parent or child lookup in ResolvePlot.
                if (plot != null && plot != source && !results.Contains(plot))
                {
                    results.Add(plot);
                }
            }

            return results.Count;
        }

        /// <summary>
        /// Works on a square of cells around the plot and keeps those whose centre offset lies
        /// within the radius, measured in world units. With radius 1.5 and cell size 1, cellRadius
        /// is 2, giving a 5x5 square; offset (1,1) has squared distance 2, under 2.25, and is kept,
        /// while (2,0) has 4 and is dropped.
        /// </summary>
        public static int CollectPlots(
            PlantInstance source,
            float radius,
            bool includeSource,
            List<FarmPlot> results)
        {
            if (results == null)
            {
                return 0;
            }

            results.Clear();
            if (source == null || source.IsWild || source.FarmPlot == null || LandGrid.Instance == null)
            {
                return 0;
            }

            LandGrid grid = LandGrid.Instance;
            // The floor of 0.05 keeps the radius positive, so at least the source cell's offset is
            // always in range.
            float safeRadius = Mathf.Max(0.05f, radius);
            float cellSize = grid.CellSize;
            int cellRadius = Mathf.CeilToInt(safeRadius / cellSize);
            // The small epsilon keeps cells lying exactly on the circle: radius 1 with cell size 1
            // still includes (1,0), whose squared distance is exactly 1.
            float radiusSqr = safeRadius * safeRadius + 0.0001f;
            Vector2Int sourceCoordinate = grid.WorldToGrid(source.FarmPlot.transform.position);

            for (int y = -cellRadius; y <= cellRadius; y++)
            {
                for (int x = -cellRadius; x <= cellRadius; x++)
                {
                    if (!includeSource && x == 0 && y == 0)
                    {
                        continue;
                    }

                    float offsetX = x * cellSize;
                    float offsetY = y * cellSize;
                    if (offsetX * offsetX + offsetY * offsetY > radiusSqr)
                    {
                        continue;
                    }

                    if (!grid.TryGetCell(sourceCoordinate + new Vector2Int(x, y), out LandGridCell cell) ||
                        cell == null)
                    {
                        continue;
                    }

                    FarmPlot plot = ResolvePlot(cell);
                    // The source plot is also skipped when it is reached from a cell other than
                    // the centre.
                    if (plot == null || (!includeSource && plot == source.FarmPlot))
                    {
                        continue;
                    }

                    if (!results.Contains(plot))
                    {
                        results.Add(plot);
                    }
                }
            }

            return results.Count;
        }

        /// <summary>
        /// Uses the shape-based plot search, so the source's own plot is never scanned; a fresh
        /// temporary list is allocated on every call.
        /// </summary>
        public static int CollectPlants(PlantInstance source, PlantGridRangeShape shape, List<PlantInstance> results)
        {
            if (results == null)
            {
                return 0;
            }

            results.Clear();
            List<FarmPlot> plots = new List<FarmPlot>();
            CollectPlots(source, shape, plots);
            for (int p = 0; p < plots.Count; p++)
            {
                IReadOnlyList<PlantInstance> plants = plots[p].Plants;
                for (int i = 0; i < plants.Count; i++)
                {
                    PlantInstance plant = plants[i];
                    if (plant == null || plant.IsWild || !plant.IsAlive || plant == source || results.Contains(plant))
                    {
                        continue;
                    }

                    results.Add(plant);
                }
            }

            return results.Count;
        }

        /// <summary>
        /// Lookup order is the cell itself, then its parents, then its children including inactive
        /// ones; null when none carries a FarmPlot.
        /// </summary>
        private static FarmPlot ResolvePlot(LandGridCell cell)
        {
            FarmPlot plot = cell.GetComponent<FarmPlot>();
            if (plot != null)
            {
                return plot;
            }

            plot = cell.GetComponentInParent<FarmPlot>();
            return plot != null ? plot : cell.GetComponentInChildren<FarmPlot>(true);
        }
    }
}
