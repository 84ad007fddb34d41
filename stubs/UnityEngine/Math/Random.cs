// Stand-in for UnityEngine.Random: a seedable xorshift128 generator with Unity's Range rules (int max exclusive, float max inclusive).
using System;

namespace UnityEngine
{
    public static partial class Random
    {

        private static uint x, y, z, w;
        private static readonly object Gate = new object();

        static Random() { InitState(Environment.TickCount); }

        public static void InitState(int seed)
        {
            lock (Gate)
            {
                // Spread the seed over the four words (Knuth's multiplier), as a Mersenne-Twister-style init does.
                x = (uint)seed;
                y = 1812433253u * x + 1u;
                z = 1812433253u * y + 1u;
                w = 1812433253u * z + 1u;
                if ((x | y | z | w) == 0) w = 1u;
            }
        }

        private static uint NextUInt()
        {
            lock (Gate)
            {
                uint t = x ^ (x << 11);
                x = y; y = z; z = w;
                w = w ^ (w >> 19) ^ t ^ (t >> 8);
                return w;
            }
        }

        /// <summary>A float in [0, 1], both ends inclusive.</summary>
        public static float value => (NextUInt() & 0x7FFFFFu) / (float)0x7FFFFF;

        public static float Range(float minInclusive, float maxInclusive)
        {
            float t = value;
            return minInclusive + (maxInclusive - minInclusive) * t;
        }

        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive == maxExclusive) return minInclusive;
            if (minInclusive < maxExclusive)
            {
                long span = (long)maxExclusive - minInclusive;
                return (int)(minInclusive + (long)(NextUInt() % (ulong)span));
            }
            // Reversed bounds: a value in (maxExclusive, minInclusive], as Unity answers.
            long back = (long)minInclusive - maxExclusive;
            return (int)(minInclusive - (long)(NextUInt() % (ulong)back));
        }

        public static Vector2 insideUnitCircle
        {
            get
            {
                float angle = Range(0f, Mathf.PI * 2f);
                float radius = (float)Math.Sqrt(value);
                return new Vector2((float)Math.Cos(angle) * radius, (float)Math.Sin(angle) * radius);
            }
        }
    }
}
