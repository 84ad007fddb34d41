// Stand-in for the Unity.Mathematics package: the float2 / int2 vectors and the math functions the game calls.
using System;

namespace Unity.Mathematics
{
    [Serializable]
    public struct float2 : IEquatable<float2>
    {
        public float x, y;
        public float2(float x, float y) { this.x = x; this.y = y; }
        public float2(float v) { x = v; y = v; }

        public static float2 operator +(float2 a, float2 b) => new float2(a.x + b.x, a.y + b.y);
        public static float2 operator -(float2 a, float2 b) => new float2(a.x - b.x, a.y - b.y);
        public static float2 operator -(float2 a) => new float2(-a.x, -a.y);
        public static float2 operator *(float2 a, float2 b) => new float2(a.x * b.x, a.y * b.y);
        public static float2 operator *(float2 a, float s) => new float2(a.x * s, a.y * s);
        public static float2 operator *(float s, float2 a) => new float2(a.x * s, a.y * s);
        public static float2 operator /(float2 a, float s) => new float2(a.x / s, a.y / s);
        public static float2 operator /(float2 a, float2 b) => new float2(a.x / b.x, a.y / b.y);

        public static implicit operator float2(UnityEngine.Vector2 v) => new float2(v.x, v.y);
        public static implicit operator UnityEngine.Vector2(float2 v) => new UnityEngine.Vector2(v.x, v.y);

        public bool Equals(float2 other) => x == other.x && y == other.y;
        public override bool Equals(object obj) => obj is float2 o && Equals(o);
        public override int GetHashCode() => HashCode.Combine(x, y);
        public override string ToString() => $"float2({x}f, {y}f)";
    }

    [Serializable]
    public struct float3 : IEquatable<float3>
    {
        public float x, y, z;
        public float3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public float3(float v) { x = v; y = v; z = v; }

        public static float3 operator +(float3 a, float3 b) => new float3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static float3 operator -(float3 a, float3 b) => new float3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static float3 operator -(float3 a) => new float3(-a.x, -a.y, -a.z);
        public static float3 operator *(float3 a, float s) => new float3(a.x * s, a.y * s, a.z * s);
        public static float3 operator *(float s, float3 a) => new float3(a.x * s, a.y * s, a.z * s);
        public static float3 operator /(float3 a, float s) => new float3(a.x / s, a.y / s, a.z / s);

        public static implicit operator float3(UnityEngine.Vector3 v) => new float3(v.x, v.y, v.z);
        public static implicit operator UnityEngine.Vector3(float3 v) => new UnityEngine.Vector3(v.x, v.y, v.z);

        public bool Equals(float3 other) => x == other.x && y == other.y && z == other.z;
        public override bool Equals(object obj) => obj is float3 o && Equals(o);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
    }

    [Serializable]
    public struct int2 : IEquatable<int2>
    {
        public int x, y;
        public int2(int x, int y) { this.x = x; this.y = y; }

        public static int2 operator +(int2 a, int2 b) => new int2(a.x + b.x, a.y + b.y);
        public static int2 operator -(int2 a, int2 b) => new int2(a.x - b.x, a.y - b.y);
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
        public const float PI = MathF.PI;
        public const float EPSILON = 1.1920929e-7f;

        public static float floor(float v) => MathF.Floor(v);
        public static float ceil(float v) => MathF.Ceiling(v);
        public static float sqrt(float v) => MathF.Sqrt(v);
        public static float abs(float v) => MathF.Abs(v);
        public static int abs(int v) => Math.Abs(v);
        public static float min(float a, float b) => MathF.Min(a, b);
        public static float max(float a, float b) => MathF.Max(a, b);
        public static int min(int a, int b) => Math.Min(a, b);
        public static int max(int a, int b) => Math.Max(a, b);
        public static float clamp(float v, float lo, float hi) => MathF.Max(lo, MathF.Min(hi, v));
        public static int clamp(int v, int lo, int hi) => Math.Max(lo, Math.Min(hi, v));
        public static float saturate(float v) => clamp(v, 0f, 1f);
        public static float lerp(float a, float b, float t) => a + (b - a) * t;
        public static float dot(float2 a, float2 b) => a.x * b.x + a.y * b.y;
        public static float dot(float3 a, float3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static float lengthsq(float2 v) => v.x * v.x + v.y * v.y;
        public static float lengthsq(float3 v) => v.x * v.x + v.y * v.y + v.z * v.z;
        public static float length(float2 v) => MathF.Sqrt(lengthsq(v));
        public static float length(float3 v) => MathF.Sqrt(lengthsq(v));
        public static float distance(float2 a, float2 b) => length(a - b);
        public static float distancesq(float2 a, float2 b) => lengthsq(a - b);
        public static float2 normalize(float2 v) => v / length(v);
        public static float2 normalizesafe(float2 v) { float l = length(v); return l > 1e-6f ? v / l : new float2(0f, 0f); }
        public static float2 min(float2 a, float2 b) => new float2(min(a.x, b.x), min(a.y, b.y));
        public static float2 max(float2 a, float2 b) => new float2(max(a.x, b.x), max(a.y, b.y));
        public static int2 floor(float2 v) => new int2((int)MathF.Floor(v.x), (int)MathF.Floor(v.y));
    }
#pragma warning restore CS8981
}
