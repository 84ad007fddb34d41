/*
 * Picks one of eight configurable 2D offsets from a direction vector by snapping its angle to the
 * nearest 45° sector. The diagonal defaults are the cardinal 0.15 times about 0.707, so every
 * offset sits the same distance from the origin.
 */
using UnityEngine;

namespace Fenberio.Exploration
{
    [System.Serializable]
    public sealed class CharacterEightDirectionOffsetPoints
    {
        public Vector2 right = new(0.15f, 0f);
        public Vector2 upperRight = new(0.106f, 0.106f);
        public Vector2 up = new(0f, 0.15f);
        public Vector2 upperLeft = new(-0.106f, 0.106f);
        public Vector2 left = new(-0.15f, 0f);
        public Vector2 lowerLeft = new(-0.106f, -0.106f);
        public Vector2 down = new(0f, -0.15f);
        public Vector2 lowerRight = new(0.106f, -0.106f);

        public Vector2 Resolve(Vector2 directionXZ)
        {
            // A near-zero direction has no usable angle, so no offset is applied.
            if (directionXZ.sqrMagnitude < 0.0001f) return Vector2.zero;
            // Example: (-1, -0.1) gives about -174.3°, which divided by 45 rounds to -4.
            int octant = Mathf.RoundToInt(Mathf.Atan2(directionXZ.y, directionXZ.x) * Mathf.Rad2Deg / 45f);
            // Wraps negative sectors into 0–7, so the -4 above becomes 4 and resolves to left.
            switch ((octant % 8 + 8) % 8)
            {
                case 0: return right;
                case 1: return upperRight;
                case 2: return up;
                case 3: return upperLeft;
                case 4: return left;
                case 5: return lowerLeft;
                case 6: return down;
                default: return lowerRight;
            }
        }
    }
}
