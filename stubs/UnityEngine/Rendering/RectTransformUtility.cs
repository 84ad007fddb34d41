// Stand-in for UnityEngine.RectTransformUtility: screen / rectangle conversions computed from the RectTransform's world corners and the camera (screen == world XY for overlay canvases).
using System;

namespace UnityEngine
{
    public static class RectTransformUtility
    {
        /// <summary>The ray a screen point casts: from the camera, or straight into the screen (along +Z) when there is none.</summary>
        private static Ray ScreenRay(Camera cam, Vector2 screenPos)
        {
            if (cam != null) return cam.ScreenPointToRay(new Vector3(screenPos.x, screenPos.y, 0f));
            return new Ray(new Vector3(screenPos.x, screenPos.y, -100f), new Vector3(0f, 0f, 1f));
        }

        /// <summary>Where the screen point's ray meets the plane of the rectangle.</summary>
        internal static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = Vector3.zero;
            if (rect == null) return false;
            var ray = ScreenRay(cam, screenPoint);
            var normal = rect.rotation * new Vector3(0f, 0f, -1f);
            var origin = rect.position;
            float denom = Vector3.Dot(normal, ray.direction);
            if (Math.Abs(denom) < 1e-6f) return false;
            float distance = Vector3.Dot(normal, origin - ray.origin) / denom;
            if (distance < 0f) return false;
            worldPoint = ray.origin + ray.direction * distance;
            return true;
        }

        /// <summary>The screen point in the rectangle's local space (on its plane).</summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out var world)) return false;
            var local = rect.InverseTransformPoint(world);
            localPoint = new Vector2(local.x, local.y);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            if (rect == null || !ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out var local)) return false;
            var r = rect.rect;
            return local.x >= r.xMin && local.x <= r.xMax && local.y >= r.yMin && local.y <= r.yMax;
        }

        /// <summary>The world point on the screen: through the camera, or its XY when there is none.</summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            if (cam == null) return new Vector2(worldPoint.x, worldPoint.y);
            var p = cam.WorldToScreenPoint(worldPoint);
            return new Vector2(p.x, p.y);
        }

        /// <summary>The box, in root's local space, around the corners of every RectTransform under child (child included).</summary>
        public static Bounds CalculateRelativeRectTransformBounds(Transform root, Transform child)
        {
            if (root == null || child == null) return new Bounds(Vector3.zero, Vector3.zero);
            var rects = child.GetComponentsInChildren<RectTransform>(false);
            if (rects.Length == 0) return new Bounds(Vector3.zero, Vector3.zero);
            var corners = new Vector3[4];
            var min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            var max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            foreach (var rt in rects)
            {
                rt.GetWorldCorners(corners);
                for (int i = 0; i < 4; i++)
                {
                    var p = root.InverseTransformPoint(corners[i]);
                    min = Vector3.Min(min, p);
                    max = Vector3.Max(max, p);
                }
            }
            var b = new Bounds(min, Vector3.zero);
            b.Encapsulate(max);
            return b;
        }
    }
}
