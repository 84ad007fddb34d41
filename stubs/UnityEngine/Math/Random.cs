// Stand-in for UnityEngine.Random: a seedable xorshift128 generator with Unity's Range rules (int max exclusive, float max inclusive).
using System;

namespace UnityEngine
{
    public static partial class Random
    {
        [Serializable]
        public struct State
        {
            [SerializeField] private int s0;
            [SerializeField] private int s1;
            [SerializeField] private int s2;
            [SerializeField] private int s3;

            internal State(uint a, uint b, uint c, uint d) { s0 = (int)a; s1 = (int)b; s2 = (int)c; s3 = (int)d; }
            internal uint A => (uint)s0;
            internal uint B => (uint)s1;
            internal uint C => (uint)s2;
            internal uint D => (uint)s3;
        }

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

        public static State state
        {
            get { lock (Gate) return new State(x, y, z, w); }
            set { lock (Gate) { x = value.A; y = value.B; z = value.C; w = value.D; if ((x | y | z | w) == 0) w = 1u; } }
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

        public static Vector3 onUnitSphere
        {
            get
            {
                float zz = Range(-1f, 1f);
                float angle = Range(0f, Mathf.PI * 2f);
                float r = (float)Math.Sqrt(Math.Max(0f, 1f - zz * zz));
                return new Vector3(r * (float)Math.Cos(angle), r * (float)Math.Sin(angle), zz);
            }
        }

        public static Vector3 insideUnitSphere => onUnitSphere * (float)Math.Pow(value, 1.0 / 3.0);

        public static Quaternion rotation
        {
            get
            {
                Vector4 v;
                float sq;
                do
                {
                    v = new Vector4(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                    sq = v.sqrMagnitude;
                } while (sq > 1f || sq < 1e-6f);
                v /= (float)Math.Sqrt(sq);
                return new Quaternion(v.x, v.y, v.z, v.w);
            }
        }

        public static Quaternion rotationUniform => rotation;

        public static Color ColorHSV() => ColorHSV(0f, 1f, 0f, 1f, 0f, 1f, 1f, 1f);
        public static Color ColorHSV(float hueMin, float hueMax) => ColorHSV(hueMin, hueMax, 0f, 1f, 0f, 1f, 1f, 1f);
        public static Color ColorHSV(float hueMin, float hueMax, float saturationMin, float saturationMax) => ColorHSV(hueMin, hueMax, saturationMin, saturationMax, 0f, 1f, 1f, 1f);
        public static Color ColorHSV(float hueMin, float hueMax, float saturationMin, float saturationMax, float valueMin, float valueMax) => ColorHSV(hueMin, hueMax, saturationMin, saturationMax, valueMin, valueMax, 1f, 1f);

        public static Color ColorHSV(float hueMin, float hueMax, float saturationMin, float saturationMax, float valueMin, float valueMax, float alphaMin, float alphaMax)
        {
            float h = Mathf.Lerp(hueMin, hueMax, value);
            float s = Mathf.Lerp(saturationMin, saturationMax, value);
            float v = Mathf.Lerp(valueMin, valueMax, value);
            Color c = Color.HSVToRGB(h, s, v, true);
            c.a = Mathf.Lerp(alphaMin, alphaMax, value);
            return c;
        }
    }
}
