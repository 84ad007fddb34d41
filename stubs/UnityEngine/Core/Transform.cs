// Stand-in for UnityEngine.Transform and RectTransform: a real hierarchy with local/world maths and UI rect layout.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Transform : Component, IEnumerable
    {
        internal Transform m_Parent;
        internal readonly List<Transform> m_Children = new List<Transform>();
        internal Vector3 m_LocalPosition;
        Quaternion m_LocalRotation = new Quaternion(0f, 0f, 0f, 1f);
        Vector3 m_LocalScale = new Vector3(1f, 1f, 1f);

        internal Transform() { }

        internal bool hasChanged { get; set; } = true;

        // ---------------------------------------------------------------- local values
        internal virtual Vector3 LocalPos { get => m_LocalPosition; set => m_LocalPosition = value; }

        public Vector3 localPosition { get => LocalPos; set { LocalPos = value; hasChanged = true; } }
        public Quaternion localRotation { get => m_LocalRotation; set { m_LocalRotation = TM.Sane(value); hasChanged = true; } }
        public Vector3 localScale { get => m_LocalScale; set { m_LocalScale = value; hasChanged = true; } }
        public Vector3 localEulerAngles { get => TM.ToEuler(m_LocalRotation); set => localRotation = TM.Euler(value); }

        internal virtual void CopyLocalFrom(Transform src)
        {
            m_LocalPosition = src.m_LocalPosition;
            m_LocalRotation = src.m_LocalRotation;
            m_LocalScale = src.m_LocalScale;
        }

        // ---------------------------------------------------------------- world values
        public Vector3 position
        {
            get => m_Parent == null ? LocalPos : m_Parent.TransformPoint(LocalPos);
            set { LocalPos = m_Parent == null ? value : m_Parent.InverseTransformPoint(value); hasChanged = true; }
        }

        public Quaternion rotation
        {
            get => m_Parent == null ? m_LocalRotation : TM.Mul(m_Parent.rotation, m_LocalRotation);
            set { localRotation = m_Parent == null ? value : TM.Mul(TM.Inverse(m_Parent.rotation), TM.Sane(value)); }
        }

        /// <summary>
        /// Multiplies the local scales component by component and ignores rotations. Unity derives
        /// lossyScale from the whole world matrix, so the two differ under a rotated, non-uniformly
        /// scaled parent.
        /// </summary>
        public Vector3 lossyScale
        {
            get
            {
                Vector3 s = m_LocalScale;
                for (Transform p = m_Parent; p != null; p = p.m_Parent) s = TM.Mul(s, p.m_LocalScale);
                return s;
            }
        }

        public Vector3 right { get => TM.Rotate(rotation, new Vector3(1f, 0f, 0f)); set => rotation = TM.FromTo(new Vector3(1f, 0f, 0f), value); }
        public Vector3 up { get => TM.Rotate(rotation, new Vector3(0f, 1f, 0f)); set => rotation = TM.FromTo(new Vector3(0f, 1f, 0f), value); }
        public Vector3 forward { get => TM.Rotate(rotation, new Vector3(0f, 0f, 1f)); set => rotation = TM.LookRotation(value, new Vector3(0f, 1f, 0f)); }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(LocalPos, m_LocalRotation, m_LocalScale);
                return m_Parent == null ? local : m_Parent.localToWorldMatrix * local;
            }
        }

        // ---------------------------------------------------------------- space conversion
        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 q = TM.Add(LocalPos, TM.Rotate(m_LocalRotation, TM.Mul(m_LocalScale, position)));
            return m_Parent == null ? q : m_Parent.TransformPoint(q);
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 q = m_Parent == null ? position : m_Parent.InverseTransformPoint(position);
            return TM.Div(TM.Rotate(TM.Inverse(m_LocalRotation), TM.Sub(q, LocalPos)), m_LocalScale);
        }

        public Vector3 TransformDirection(Vector3 direction) => TM.Rotate(rotation, direction);
        public Vector3 InverseTransformDirection(Vector3 direction) => TM.Rotate(TM.Inverse(rotation), direction);

        public Vector3 TransformVector(Vector3 vector)
        {
            Vector3 q = TM.Rotate(m_LocalRotation, TM.Mul(m_LocalScale, vector));
            return m_Parent == null ? q : m_Parent.TransformVector(q);
        }

        // ---------------------------------------------------------------- hierarchy
        public Transform parent { get => m_Parent; set => SetParent(value, true); }
        public Transform root { get { Transform t = this; while (t.m_Parent != null) t = t.m_Parent; return t; } }
        public int childCount => m_Children.Count;

        public Transform GetChild(int index)
        {
            if (index < 0 || index >= m_Children.Count) throw new UnityException("Transform child out of bounds");
            return m_Children[index];
        }
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (m_Destroyed || p == m_Parent && (p is null || !p.m_Destroyed)) return;
            if (p is not null && p.m_Destroyed) p = null;
            for (Transform t = p; t != null; t = t.m_Parent)
                if (t == this) { Debug.LogError("Cannot set the parent of '" + name + "' to itself or one of its children."); return; }
            Vector3 wp = default, ws = default;
            Quaternion wr = default;
            if (worldPositionStays) { wp = position; wr = rotation; ws = lossyScale; }
            GameObject go = m_GameObject;
            GameObject.ChangeHierarchy(go, () =>
            {
                m_Parent?.m_Children.Remove(this);
                m_Parent = p;
                if (p != null)
                {
                    p.m_Children.Add(this);
                    if (p.m_GameObject.m_SceneHandle != go.m_SceneHandle) go.SetSceneRecursive(p.m_GameObject.m_SceneHandle);
                }
            });
            if (worldPositionStays)
            {
                rotation = wr;
                position = wp;
                if (p != null)
                {
                    Vector3 ps = p.lossyScale;
                    localScale = new Vector3(ps.x != 0f ? ws.x / ps.x : ws.x, ps.y != 0f ? ws.y / ps.y : ws.y, ps.z != 0f ? ws.z / ps.z : ws.z);
                }
                else localScale = ws;
            }
            hasChanged = true;
        }

        public Transform Find(string n)
        {
            if (n == null) return null;
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (Transform c in t.m_Children) if (c.m_GameObject.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        public bool IsChildOf(Transform parent)
        {
            if (parent is null) return false;
            for (Transform t = this; t != null; t = t.m_Parent) if (ReferenceEquals(t, parent)) return true;
            return false;
        }

        public int GetSiblingIndex() => m_Parent == null ? RootIndex() : m_Parent.m_Children.IndexOf(this);

        int RootIndex()
        {
            int i = 0;
            foreach (GameObject g in GameObject.s_All)
            {
                if (g == m_GameObject) return i;
                if (!g.m_Destroyed && g.m_Transform.m_Parent == null && g.m_SceneHandle == m_GameObject.m_SceneHandle) i++;
            }
            return 0;
        }

        public void SetSiblingIndex(int index)
        {
            // A root transform is left where it is here, whereas Unity reorders root objects among
            // the roots of their scene.
            if (m_Parent == null) return;
            var list = m_Parent.m_Children;
            list.Remove(this);
            if (index < 0) index = 0;
            if (index > list.Count) index = list.Count;
            list.Insert(index, this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public IEnumerator GetEnumerator() => m_Children.ToArray().GetEnumerator();
    }

    public sealed partial class RectTransform : Transform
    {
        public enum Axis { Horizontal = 0, Vertical = 1 }

        Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        Vector2 m_AnchoredPosition;
        Vector2 m_SizeDelta = new Vector2(100f, 100f);
        Vector2 m_Pivot = new Vector2(0.5f, 0.5f);

        internal RectTransform() { }

        public Vector2 anchorMin { get => m_AnchorMin; set => m_AnchorMin = value; }
        public Vector2 anchorMax { get => m_AnchorMax; set => m_AnchorMax = value; }
        public Vector2 anchoredPosition { get => m_AnchoredPosition; set => m_AnchoredPosition = value; }
        public Vector2 sizeDelta { get => m_SizeDelta; set => m_SizeDelta = value; }
        public Vector2 pivot { get => m_Pivot; set => m_Pivot = value; }

        public Vector2 offsetMin
        {
            get => new Vector2(m_AnchoredPosition.x - m_SizeDelta.x * m_Pivot.x, m_AnchoredPosition.y - m_SizeDelta.y * m_Pivot.y);
            set
            {
                Vector2 cur = offsetMin;
                float dx = value.x - cur.x, dy = value.y - cur.y;
                m_SizeDelta = new Vector2(m_SizeDelta.x - dx, m_SizeDelta.y - dy);
                m_AnchoredPosition = new Vector2(m_AnchoredPosition.x + dx * (1f - m_Pivot.x), m_AnchoredPosition.y + dy * (1f - m_Pivot.y));
            }
        }

        public Vector2 offsetMax
        {
            get => new Vector2(m_AnchoredPosition.x + m_SizeDelta.x * (1f - m_Pivot.x), m_AnchoredPosition.y + m_SizeDelta.y * (1f - m_Pivot.y));
            set
            {
                Vector2 cur = offsetMax;
                float dx = value.x - cur.x, dy = value.y - cur.y;
                m_SizeDelta = new Vector2(m_SizeDelta.x + dx, m_SizeDelta.y + dy);
                m_AnchoredPosition = new Vector2(m_AnchoredPosition.x + dx * m_Pivot.x, m_AnchoredPosition.y + dy * m_Pivot.y);
            }
        }

        /// <summary>The parent's rect in its local space (zero when the parent is not a RectTransform).</summary>
        void ParentRect(out float x, out float y, out float w, out float h)
        {
            if (m_Parent is RectTransform p) p.LocalRect(out x, out y, out w, out h);
            else { x = 0f; y = 0f; w = 0f; h = 0f; }
        }

        internal void LocalRect(out float x, out float y, out float w, out float h)
        {
            ParentRect(out _, out _, out float pw, out float ph);
            w = pw * (m_AnchorMax.x - m_AnchorMin.x) + m_SizeDelta.x;
            h = ph * (m_AnchorMax.y - m_AnchorMin.y) + m_SizeDelta.y;
            x = -m_Pivot.x * w;
            y = -m_Pivot.y * h;
        }

        void ReferencePoint(out float rx, out float ry)
        {
            ParentRect(out float px, out float py, out float pw, out float ph);
            rx = px + pw * (m_AnchorMin.x + (m_AnchorMax.x - m_AnchorMin.x) * m_Pivot.x);
            ry = py + ph * (m_AnchorMin.y + (m_AnchorMax.y - m_AnchorMin.y) * m_Pivot.y);
        }

        internal override Vector3 LocalPos
        {
            get
            {
                ReferencePoint(out float rx, out float ry);
                return new Vector3(rx + m_AnchoredPosition.x, ry + m_AnchoredPosition.y, m_LocalPosition.z);
            }
            set
            {
                ReferencePoint(out float rx, out float ry);
                m_AnchoredPosition = new Vector2(value.x - rx, value.y - ry);
                m_LocalPosition = new Vector3(0f, 0f, value.z);
            }
        }

        internal override void CopyLocalFrom(Transform src)
        {
            base.CopyLocalFrom(src);
            if (src is RectTransform r)
            {
                m_AnchorMin = r.m_AnchorMin; m_AnchorMax = r.m_AnchorMax; m_AnchoredPosition = r.m_AnchoredPosition;
                m_SizeDelta = r.m_SizeDelta; m_Pivot = r.m_Pivot;
            }
            else
            {
                m_AnchoredPosition = new Vector2(src.m_LocalPosition.x, src.m_LocalPosition.y);
                m_LocalPosition = new Vector3(0f, 0f, src.m_LocalPosition.z);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            ParentRect(out _, out _, out float pw, out float ph);
            if (axis == Axis.Horizontal) m_SizeDelta = new Vector2(size - pw * (m_AnchorMax.x - m_AnchorMin.x), m_SizeDelta.y);
            else m_SizeDelta = new Vector2(m_SizeDelta.x, size - ph * (m_AnchorMax.y - m_AnchorMin.y));
        }

        internal void GetLocalCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4) { Debug.LogError("Calling GetLocalCorners with an array that is null or has less than 4 elements."); return; }
            LocalRect(out float x, out float y, out float w, out float h);
            fourCornersArray[0] = new Vector3(x, y, 0f);
            fourCornersArray[1] = new Vector3(x, y + h, 0f);
            fourCornersArray[2] = new Vector3(x + w, y + h, 0f);
            fourCornersArray[3] = new Vector3(x + w, y, 0f);
        }

        internal void GetWorldCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4) { Debug.LogError("Calling GetWorldCorners with an array that is null or has less than 4 elements."); return; }
            GetLocalCorners(fourCornersArray);
            for (int i = 0; i < 4; i++) fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
        }

        public Rect rect
        {
            get
            {
                LocalRect(out float x, out float y, out float w, out float h);
                return new Rect(x, y, w, h);
            }
        }
    }

    /// <summary>The Transform's own float maths (kept here so the hierarchy does not depend on the maths types' operators).</summary>
    internal static class TM
    {
        const float Deg2Rad = (float)(Math.PI / 180.0), Rad2Deg = (float)(180.0 / Math.PI);

        internal static Vector3 Add(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        internal static Vector3 Sub(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        internal static Vector3 Mul(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        internal static Vector3 Div(Vector3 a, Vector3 b) => new Vector3(b.x != 0f ? a.x / b.x : 0f, b.y != 0f ? a.y / b.y : 0f, b.z != 0f ? a.z / b.z : 0f);
        internal static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        internal static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        internal static Vector3 Normalize(Vector3 a)
        {
            float m = (float)Math.Sqrt(Dot(a, a));
            return m > 1e-5f ? new Vector3(a.x / m, a.y / m, a.z / m) : new Vector3(0f, 0f, 0f);
        }

        internal static Quaternion Sane(Quaternion q)
        {
            float n = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
            if (n < 1e-12f || float.IsNaN(n)) return new Quaternion(0f, 0f, 0f, 1f);
            if (Math.Abs(n - 1f) < 1e-5f) return q;
            float inv = 1f / (float)Math.Sqrt(n);
            return new Quaternion(q.x * inv, q.y * inv, q.z * inv, q.w * inv);
        }

        internal static Quaternion Mul(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        internal static Quaternion Inverse(Quaternion q)
        {
            float n = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
            if (n < 1e-12f) return new Quaternion(0f, 0f, 0f, 1f);
            return new Quaternion(-q.x / n, -q.y / n, -q.z / n, q.w / n);
        }

        internal static Vector3 Rotate(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            Vector3 t = Cross(u, v);
            t = new Vector3(2f * t.x, 2f * t.y, 2f * t.z);
            Vector3 c = Cross(u, t);
            return new Vector3(v.x + q.w * t.x + c.x, v.y + q.w * t.y + c.y, v.z + q.w * t.z + c.z);
        }

        internal static Quaternion AngleAxis(float degrees, Vector3 axis)
        {
            Vector3 n = Normalize(axis);
            if (Dot(n, n) < 0.5f) return new Quaternion(0f, 0f, 0f, 1f);
            float h = degrees * Deg2Rad * 0.5f, s = (float)Math.Sin(h);
            return new Quaternion(n.x * s, n.y * s, n.z * s, (float)Math.Cos(h));
        }

        /// <summary>Unity's convention: rotate about Z, then X, then Y (q = qY * qX * qZ).</summary>
        internal static Quaternion Euler(Vector3 e)
        {
            float hx = e.x * Deg2Rad * 0.5f, hy = e.y * Deg2Rad * 0.5f, hz = e.z * Deg2Rad * 0.5f;
            var qx = new Quaternion((float)Math.Sin(hx), 0f, 0f, (float)Math.Cos(hx));
            var qy = new Quaternion(0f, (float)Math.Sin(hy), 0f, (float)Math.Cos(hy));
            var qz = new Quaternion(0f, 0f, (float)Math.Sin(hz), (float)Math.Cos(hz));
            return Mul(Mul(qy, qx), qz);
        }

        internal static Vector3 ToEuler(Quaternion q)
        {
            q = Sane(q);
            float m12 = 2f * (q.y * q.z - q.w * q.x);
            float x, y, z;
            if (Math.Abs(m12) < 0.99999f)
            {
                x = (float)Math.Asin(-m12);
                float m02 = 2f * (q.x * q.z + q.w * q.y), m22 = 1f - 2f * (q.x * q.x + q.y * q.y);
                float m10 = 2f * (q.x * q.y + q.w * q.z), m11 = 1f - 2f * (q.x * q.x + q.z * q.z);
                y = (float)Math.Atan2(m02, m22);
                z = (float)Math.Atan2(m10, m11);
            }
            else
            {
                x = m12 < 0f ? (float)(Math.PI / 2) : (float)(-Math.PI / 2);
                float m00 = 1f - 2f * (q.y * q.y + q.z * q.z), m20 = 2f * (q.x * q.z - q.w * q.y);
                y = (float)Math.Atan2(-m20, m00);
                z = 0f;
            }
            return new Vector3(Wrap(x * Rad2Deg), Wrap(y * Rad2Deg), Wrap(z * Rad2Deg));
        }

        static float Wrap(float deg)
        {
            deg %= 360f;
            if (deg < 0f) deg += 360f;
            if (deg >= 359.9999f) deg = 0f;
            return deg;
        }

        internal static Quaternion LookRotation(Vector3 forward, Vector3 up)
        {
            Vector3 z = Normalize(forward);
            if (Dot(z, z) < 0.5f) return new Quaternion(0f, 0f, 0f, 1f);
            Vector3 x = Normalize(Cross(up, z));
            if (Dot(x, x) < 0.5f) x = Normalize(Cross(Math.Abs(z.y) < 0.9f ? new Vector3(0f, 1f, 0f) : new Vector3(1f, 0f, 0f), z));
            Vector3 y = Cross(z, x);
            return FromBasis(x, y, z);
        }

        static Quaternion FromBasis(Vector3 x, Vector3 y, Vector3 z)
        {
            float m00 = x.x, m10 = x.y, m20 = x.z, m01 = y.x, m11 = y.y, m21 = y.z, m02 = z.x, m12 = z.y, m22 = z.z;
            float tr = m00 + m11 + m22;
            float qw, qx, qy, qz;
            if (tr > 0f)
            {
                float s = (float)Math.Sqrt(tr + 1f) * 2f;
                qw = 0.25f * s; qx = (m21 - m12) / s; qy = (m02 - m20) / s; qz = (m10 - m01) / s;
            }
            else if (m00 > m11 && m00 > m22)
            {
                float s = (float)Math.Sqrt(1f + m00 - m11 - m22) * 2f;
                qw = (m21 - m12) / s; qx = 0.25f * s; qy = (m01 + m10) / s; qz = (m02 + m20) / s;
            }
            else if (m11 > m22)
            {
                float s = (float)Math.Sqrt(1f + m11 - m00 - m22) * 2f;
                qw = (m02 - m20) / s; qx = (m01 + m10) / s; qy = 0.25f * s; qz = (m12 + m21) / s;
            }
            else
            {
                float s = (float)Math.Sqrt(1f + m22 - m00 - m11) * 2f;
                qw = (m10 - m01) / s; qx = (m02 + m20) / s; qy = (m12 + m21) / s; qz = 0.25f * s;
            }
            return Sane(new Quaternion(qx, qy, qz, qw));
        }

        internal static Quaternion FromTo(Vector3 from, Vector3 to)
        {
            Vector3 a = Normalize(from), b = Normalize(to);
            float d = Dot(a, b);
            if (d > 0.999999f) return new Quaternion(0f, 0f, 0f, 1f);
            if (d < -0.999999f)
            {
                Vector3 axis = Cross(new Vector3(1f, 0f, 0f), a);
                if (Dot(axis, axis) < 1e-6f) axis = Cross(new Vector3(0f, 1f, 0f), a);
                return AngleAxis(180f, axis);
            }
            Vector3 c = Cross(a, b);
            return Sane(new Quaternion(c.x, c.y, c.z, 1f + d));
        }
    }
}
