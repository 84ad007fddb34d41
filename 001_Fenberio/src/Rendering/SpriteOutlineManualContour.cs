/*
 * Holds an editable closed outline as a serialized list of points, each clamped into the unit
 * square on every write, so consumers can map it onto any sprite's bounds. Index edits never
 * throw: SetPoint and RemovePoint ignore out-of-range indices, while InsertPoint clamps the index
 * into 0..Count.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Fenberio.Rendering
{
	[DisallowMultipleComponent]
	[AddComponentMenu("Fenberio/Rendering/Sprite Outline Manual Contour")]
	[RequireComponent(typeof(SpriteRenderer))]
	public sealed class SpriteOutlineManualContour : MonoBehaviour
	{
		[SerializeField, Min(3), Tooltip("Number of equally spaced control points created by Generate Draft From Sprite.")]
		private int draftPointCount = 64;

		[SerializeField]
		private List<Vector2> points = new List<Vector2>();

		public IReadOnlyList<Vector2> Points => points;
		/// <summary>
		/// Fewer than three points cannot enclose an area, so consumers treat such a contour as
		/// absent.
		/// </summary>
		public bool IsValid => points != null && points.Count >= 3;
		/// <summary>
		/// The serialized field is only bounded below by Min(3), so the getter also caps it at 512.
		/// </summary>
		public int DraftPointCount => Mathf.Clamp(draftPointCount, 3, 512);

		public void SetPoints(IEnumerable<Vector2> newPoints)
		{
			points.Clear();
			if (newPoints == null)
			{
				return;
			}

			foreach (Vector2 point in newPoints)
			{
				points.Add(ClampPoint(point));
			}
		}

		public void SetPoint(int index, Vector2 point)
		{
			if (index < 0 || index >= points.Count)
			{
				return;
			}

			points[index] = ClampPoint(point);
		}

		public void InsertPoint(int index, Vector2 point)
		{
			points.Insert(Mathf.Clamp(index, 0, points.Count), ClampPoint(point));
		}

		public void RemovePoint(int index)
		{
			if (index >= 0 && index < points.Count)
			{
				points.RemoveAt(index);
			}
		}

		public void Clear()
		{
			points.Clear();
		}

		public void Reverse()
		{
			points.Reverse();
		}

		private static Vector2 ClampPoint(Vector2 point)
		{
			return new Vector2(Mathf.Clamp01(point.x), Mathf.Clamp01(point.y));
		}
	}
}
