using System;
using System.Collections.Generic;
using UnityEngine;
#if UNITY_EDITOR
using UnityEditor;
#endif

namespace Fenberio.Exploration
{
    [Serializable]
    public sealed class ProjectedPlanarPath
    {
        [SerializeField] private List<Vector2> points = new List<Vector2>();
        public int Count => points == null ? 0 : points.Count;
        public IReadOnlyList<Vector2> Points => points ?? (IReadOnlyList<Vector2>)Array.Empty<Vector2>();

        public Vector2[] ToArray()
        {
            return points == null ? Array.Empty<Vector2>() : points.ToArray();
        }

        public void SetPoints(IReadOnlyList<Vector2> source)
        {
            if (points == null)
                points = new List<Vector2>();
            points.Clear();
            if (source == null)
                return;
            for (int index = 0; index < source.Count; index++)
                points.Add(source[index]);
        }
    }
}
