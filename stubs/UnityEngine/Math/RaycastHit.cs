// Stand-in for UnityEngine.RaycastHit and RaycastHit2D: the data a physics query reports.
using System;

namespace UnityEngine
{
    public partial struct RaycastHit
    {
        private Vector3 m_Point;
        private Vector3 m_Normal;
        private float m_Distance;
        private Collider m_Collider;

        public Collider collider { get => m_Collider; set => m_Collider = value; }

        /// <summary>
        /// Public in Unity; internal here, so other assemblies cannot read point.
        /// </summary>
        internal Vector3 point { get => m_Point; set => m_Point = value; }
        public Vector3 normal { get => m_Normal; set => m_Normal = value; }
        public float distance { get => m_Distance; set => m_Distance = value; }
    }

    public partial struct RaycastHit2D
    {
        private Vector2 m_Point;
        private float m_Distance;
        private Collider2D m_Collider;

        public Collider2D collider { get => m_Collider; set => m_Collider = value; }
        public Vector2 point { get => m_Point; set => m_Point = value; }
        public float distance { get => m_Distance; set => m_Distance = value; }
    }
}
