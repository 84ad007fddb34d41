/*
 * Immutable description of an inclusive cell rectangle and its cell size. A non-positive cell size
 * or inverted bounds make it invalid, and then Width, Height and CellCount are 0 and Contains is
 * false.
 */
using UnityEngine;

namespace Fenberio.Exploration
{
    public readonly struct PlanarAStarGrid
    {
        public PlanarAStarGrid(
            int minimumX,
            int maximumX,
            int minimumY,
            int maximumY,
            float cellSize)
        {
            MinimumX = minimumX;
            MaximumX = maximumX;
            MinimumY = minimumY;
            MaximumY = maximumY;
            CellSize = cellSize;
        }

        public int MinimumX { get; }
        public int MaximumX { get; }
        public int MinimumY { get; }
        public int MaximumY { get; }
        public float CellSize { get; }

        public int Width => IsValid ? MaximumX - MinimumX + 1 : 0;
        public int Height => IsValid ? MaximumY - MinimumY + 1 : 0;
        public int CellCount => Width * Height;

        public bool IsValid =>
            CellSize > 0f &&
            MaximumX >= MinimumX &&
            MaximumY >= MinimumY;

        public Vector2 CellCenter(int cellX, int cellY)
        {
            // Cell coordinates are absolute: the centre is the coordinate times CellSize,
            // independent of the bounds and of IsValid.
            return new Vector2(cellX * CellSize, cellY * CellSize);
        }

        public bool Contains(Vector2Int cell)
        {
            return IsValid &&
                   cell.x >= MinimumX && cell.x <= MaximumX &&
                   cell.y >= MinimumY && cell.y <= MaximumY;
        }
    }
}
