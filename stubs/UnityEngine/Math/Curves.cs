// Stand-in for UnityEngine.AnimationCurve, Keyframe, WrapMode and Gradient (with its keys and modes): curves and colour ramps evaluated for real.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    internal enum WrapMode
    {
        Once = 1,
        Loop = 2,
        PingPong = 4,
        Default = 0,
        ClampForever = 8,
        Clamp = 1,
    }

    internal enum WeightedMode
    {
        None = 0,
        In = 1,
        Out = 2,
        Both = 3,
    }

    [Serializable]
    public struct Keyframe
    {
        [SerializeField] private float m_Time;
        [SerializeField] private float m_Value;
        [SerializeField] private float m_InTangent;
        [SerializeField] private float m_OutTangent;
        [SerializeField] private int m_WeightedMode;
        [SerializeField] private float m_InWeight;
        [SerializeField] private float m_OutWeight;

        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }

        /// <summary>
        /// Unity's four-argument constructor, and the two-argument one that calls it, set both
        /// weights to 0, while this stub sets them to 1/3. The weighted mode stays None, so
        /// Evaluate never reads these weights, but inWeight and outWeight return 1/3 instead of 0.
        /// </summary>
        public Keyframe(float time, float value, float inTangent, float outTangent)
            : this(time, value, inTangent, outTangent, 1f / 3f, 1f / 3f)
        {
            m_WeightedMode = (int)WeightedMode.None;
        }

        public Keyframe(float time, float value, float inTangent, float outTangent, float inWeight, float outWeight)
        {
            m_Time = time;
            m_Value = value;
            m_InTangent = inTangent;
            m_OutTangent = outTangent;
            m_WeightedMode = (int)WeightedMode.Both;
            m_InWeight = inWeight;
            m_OutWeight = outWeight;
        }

        public float time { get => m_Time; set => m_Time = value; }
        public float value { get => m_Value; set => m_Value = value; }
        internal float inTangent { get => m_InTangent; set => m_InTangent = value; }
        internal float outTangent { get => m_OutTangent; set => m_OutTangent = value; }
        internal float inWeight { get => m_InWeight; set => m_InWeight = value; }
        internal float outWeight { get => m_OutWeight; set => m_OutWeight = value; }
        internal WeightedMode weightedMode { get => (WeightedMode)m_WeightedMode; set => m_WeightedMode = (int)value; }
    }

    [Serializable]
    public class AnimationCurve : IEquatable<AnimationCurve>
    {
        [SerializeField] private List<Keyframe> m_Curve = new List<Keyframe>();
        [SerializeField] private WrapMode m_PreInfinity = WrapMode.ClampForever;
        [SerializeField] private WrapMode m_PostInfinity = WrapMode.ClampForever;

        public AnimationCurve() { }

        public AnimationCurve(params Keyframe[] keys)
        {
            this.keys = keys;
        }

        public Keyframe[] keys
        {
            get => m_Curve.ToArray();
            set
            {
                m_Curve = new List<Keyframe>(value ?? Array.Empty<Keyframe>());
                m_Curve.Sort((a, b) => a.time.CompareTo(b.time));
            }
        }
        public int length => m_Curve.Count;

        // Evens out the key's tangents to the mean slope of its neighbouring segments (the weight does not change that mean).
        public void SmoothTangents(int index, float weight)
        {
            if (index < 0 || index >= m_Curve.Count) return;
            Keyframe k = m_Curve[index];
            float slopeIn = 0f, slopeOut = 0f;
            bool hasIn = index > 0, hasOut = index < m_Curve.Count - 1;
            if (hasIn) { Keyframe p = m_Curve[index - 1]; float dt = k.time - p.time; slopeIn = dt != 0f ? (k.value - p.value) / dt : 0f; }
            if (hasOut) { Keyframe n = m_Curve[index + 1]; float dt = n.time - k.time; slopeOut = dt != 0f ? (n.value - k.value) / dt : 0f; }
            float tangent = hasIn && hasOut ? (slopeIn + slopeOut) * 0.5f : hasIn ? slopeIn : slopeOut;
            k.inTangent = tangent;
            k.outTangent = tangent;
            m_Curve[index] = k;
        }

        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, 0f), new Keyframe(timeEnd, valueEnd, 0f, 0f));
        }

        public float Evaluate(float time)
        {
            int count = m_Curve.Count;
            if (count == 0) return 0f;
            if (count == 1) return m_Curve[0].value;
            float start = m_Curve[0].time, end = m_Curve[count - 1].time;
            float span = end - start;
            if (time < start) time = Wrap(time, start, span, m_PreInfinity);
            else if (time > end) time = Wrap(time, start, span, m_PostInfinity);
            if (time <= start) return m_Curve[0].value;
            if (time >= end) return m_Curve[count - 1].value;
            int i = 0;
            while (i < count - 2 && time >= m_Curve[i + 1].time) i++;
            return EvaluateSegment(m_Curve[i], m_Curve[i + 1], time);
        }

        private static float Wrap(float time, float start, float span, WrapMode mode)
        {
            if (span <= 0f) return start;
            switch (mode)
            {
                case WrapMode.Loop: return start + Mathf.Repeat(time - start, span);
                case WrapMode.PingPong: return start + Mathf.PingPong(time - start, span);
                default: return time;
            }
        }

        private static float EvaluateSegment(Keyframe a, Keyframe b, float time)
        {
            float dt = b.time - a.time;
            if (dt <= 0f) return b.value;
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
            bool weighted = (a.weightedMode & WeightedMode.Out) != 0 || (b.weightedMode & WeightedMode.In) != 0;
            if (!weighted)
            {
                float s = (time - a.time) / dt;
                float s2 = s * s, s3 = s2 * s;
                float m0 = a.outTangent * dt, m1 = b.inTangent * dt;
                return (2f * s3 - 3f * s2 + 1f) * a.value + (s3 - 2f * s2 + s) * m0 + (-2f * s3 + 3f * s2) * b.value + (s3 - s2) * m1;
            }

            // Weighted tangents: a cubic Bezier whose control points sit at the tangents' weights along the time axis.
            float wOut = (a.weightedMode & WeightedMode.Out) != 0 ? a.outWeight : 1f / 3f;
            float wIn = (b.weightedMode & WeightedMode.In) != 0 ? b.inWeight : 1f / 3f;
            float x0 = a.time, x1 = a.time + wOut * dt, x2 = b.time - wIn * dt, x3 = b.time;
            float y0 = a.value, y1 = a.value + wOut * dt * a.outTangent, y2 = b.value - wIn * dt * b.inTangent, y3 = b.value;
            float lo = 0f, hi = 1f, u = (time - a.time) / dt;
            for (int iter = 0; iter < 40; iter++)
            {
                float x = Bezier(x0, x1, x2, x3, u);
                if (Math.Abs(x - time) < 1e-6f) break;
                if (x < time) lo = u; else hi = u;
                u = (lo + hi) * 0.5f;
            }
            return Bezier(y0, y1, y2, y3, u);
        }

        private static float Bezier(float p0, float p1, float p2, float p3, float u)
        {
            float v = 1f - u;
            return v * v * v * p0 + 3f * v * v * u * p1 + 3f * v * u * u * p2 + u * u * u * p3;
        }

        public bool Equals(AnimationCurve other)
        {
            if (other is null) return false;
            if (ReferenceEquals(this, other)) return true;
            if (m_PreInfinity != other.m_PreInfinity || m_PostInfinity != other.m_PostInfinity || m_Curve.Count != other.m_Curve.Count) return false;
            for (int i = 0; i < m_Curve.Count; i++) if (!m_Curve[i].Equals(other.m_Curve[i])) return false;
            return true;
        }

        public override bool Equals(object obj) => obj is AnimationCurve c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(m_Curve.Count, m_PreInfinity, m_PostInfinity);
    }

    internal enum GradientMode
    {
        Blend = 0,
        Fixed = 1,
        PerceptualBlend = 2,
    }

    [Serializable]
    public struct GradientColorKey
    {
        [SerializeField] internal Color color;
        [SerializeField] internal float time;

        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        [SerializeField] internal float alpha;
        [SerializeField] internal float time;

        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable]
    public class Gradient : IEquatable<Gradient>
    {
        [SerializeField] private GradientColorKey[] m_ColorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        [SerializeField] private GradientAlphaKey[] m_AlphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        [SerializeField] private GradientMode m_Mode = GradientMode.Blend;

        internal GradientColorKey[] colorKeys
        {
            get => (GradientColorKey[])m_ColorKeys.Clone();
            set
            {
                var keys = (GradientColorKey[])(value ?? Array.Empty<GradientColorKey>()).Clone();
                Array.Sort(keys, (a, b) => a.time.CompareTo(b.time));
                m_ColorKeys = keys;
            }
        }

        internal GradientAlphaKey[] alphaKeys
        {
            get => (GradientAlphaKey[])m_AlphaKeys.Clone();
            set
            {
                var keys = (GradientAlphaKey[])(value ?? Array.Empty<GradientAlphaKey>()).Clone();
                Array.Sort(keys, (a, b) => a.time.CompareTo(b.time));
                m_AlphaKeys = keys;
            }
        }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        public Color Evaluate(float time)
        {
            time = Mathf.Clamp01(time);
            Color c = EvaluateColor(time);
            c.a = EvaluateAlpha(time);
            return c;
        }

        /// <summary>
        /// In PerceptualBlend mode this stub does the same linear RGB lerp as Blend. Unity blends
        /// that mode's colour keys in a perceptual colour space, so colours between keys can differ
        /// from Unity's.
        /// </summary>
        private Color EvaluateColor(float t)
        {
            var keys = m_ColorKeys;
            if (keys.Length == 0) return Color.white;
            if (t <= keys[0].time) return keys[0].color;
            for (int i = 1; i < keys.Length; i++)
            {
                if (t > keys[i].time) continue;
                if (m_Mode == GradientMode.Fixed) return keys[i].color;
                float span = keys[i].time - keys[i - 1].time;
                float f = span > 0f ? (t - keys[i - 1].time) / span : 1f;
                return Color.LerpUnclamped(keys[i - 1].color, keys[i].color, f);
            }
            return keys[keys.Length - 1].color;
        }

        private float EvaluateAlpha(float t)
        {
            var keys = m_AlphaKeys;
            if (keys.Length == 0) return 1f;
            if (t <= keys[0].time) return keys[0].alpha;
            for (int i = 1; i < keys.Length; i++)
            {
                if (t > keys[i].time) continue;
                if (m_Mode == GradientMode.Fixed) return keys[i].alpha;
                float span = keys[i].time - keys[i - 1].time;
                float f = span > 0f ? (t - keys[i - 1].time) / span : 1f;
                return Mathf.LerpUnclamped(keys[i - 1].alpha, keys[i].alpha, f);
            }
            return keys[keys.Length - 1].alpha;
        }

        public bool Equals(Gradient other)
        {
            if (other is null) return false;
            if (ReferenceEquals(this, other)) return true;
            if (m_Mode != other.m_Mode || m_ColorKeys.Length != other.m_ColorKeys.Length || m_AlphaKeys.Length != other.m_AlphaKeys.Length) return false;
            for (int i = 0; i < m_ColorKeys.Length; i++) if (!m_ColorKeys[i].Equals(other.m_ColorKeys[i])) return false;
            for (int i = 0; i < m_AlphaKeys.Length; i++) if (!m_AlphaKeys[i].Equals(other.m_AlphaKeys[i])) return false;
            return true;
        }

        public override bool Equals(object obj) => obj is Gradient g && Equals(g);
        public override int GetHashCode() => HashCode.Combine(m_Mode, m_ColorKeys.Length, m_AlphaKeys.Length);
    }
}
