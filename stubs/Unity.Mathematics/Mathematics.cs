// Stand-in for the Unity.Mathematics package: the float2 / int2 vectors and the math functions the game calls.
using System;

namespace Unity.Mathematics
{
    [Serializable]
    public struct float2 : IEquatable<float2>
    {
        public float x, y;
        public float2(float x, float y) { this.x = x; this.y = y; }

        public static float2 operator +(float2 a, float2 b) => new float2(a.x + b.x, a.y + b.y);
        public static float2 operator -(float2 a, float2 b) => new float2(a.x - b.x, a.y - b.y);
        public static float2 operator *(float2 a, float s) => new float2(a.x * s, a.y * s);
        public static float2 operator /(float2 a, float s) => new float2(a.x / s, a.y / s);

        public static implicit operator float2(UnityEngine.Vector2 v) => new float2(v.x, v.y);
        public static implicit operator UnityEngine.Vector2(float2 v) => new UnityEngine.Vector2(v.x, v.y);

        public bool Equals(float2 other) => x == other.x && y == other.y;
        public override bool Equals(object obj) => obj is float2 o && Equals(o);
        /// <summary>
        /// HashCode.Combine is seeded per process, so float2 and int2 hashes here change from run
        /// to run, while the package's hashes, built with math.hash, are the same every run.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(x, y);
        public override string ToString() => $"float2({x}f, {y}f)";
    }

    [Serializable]
    public struct int2 : IEquatable<int2>
    {
        public int x, y;
        public int2(int x, int y) { this.x = x; this.y = y; }
        public static bool operator ==(int2 a, int2 b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(int2 a, int2 b) => !(a == b);

        public bool Equals(int2 other) => this == other;
        public override bool Equals(object obj) => obj is int2 o && Equals(o);
        public override int GetHashCode() => HashCode.Combine(x, y);
    }

    // Lower-case, as the package names it.
#pragma warning disable CS8981
    public static class math
    {

        public static float floor(float v) => MathF.Floor(v);
        public static float sqrt(float v) => MathF.Sqrt(v);
        public static float min(float a, float b) => MathF.Min(a, b);
        public static float max(float a, float b) => MathF.Max(a, b);
        public static int max(int a, int b) => Math.Max(a, b);
        public static float lengthsq(float2 v) => v.x * v.x + v.y * v.y;
    }
#pragma warning restore CS8981
}
