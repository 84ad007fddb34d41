// Stand-in for UnityEngine.UI.GraphicRaycaster: finds the raycast-target graphics of a canvas under a screen point.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster
    {

        private Canvas ownCanvas => GetComponent<Canvas>();

        internal override Camera eventCamera => CameraFor(ownCanvas);

        private static Camera CameraFor(Canvas canvas)
        {
            if (canvas == null)
                return null;
            Canvas root = canvas.rootCanvas != null ? canvas.rootCanvas : canvas;
            if (root.renderMode == RenderMode.ScreenSpaceOverlay)
                return null;
            if (root.renderMode == RenderMode.ScreenSpaceCamera && root.worldCamera == null)
                return null;
            return root.worldCamera != null ? root.worldCamera : Camera.main;
        }

        internal override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            Canvas canvas = ownCanvas;
            if (canvas == null)
                return;
            Collect(eventData, resultAppendList, graphic => OwnerOf(graphic) == this, this);
        }

        /// <summary>The enabled GraphicRaycaster on the nearest canvas at or above the graphic that has one.</summary>
        internal static GraphicRaycaster OwnerOf(Graphic graphic)
        {
            for (Transform t = graphic.transform; t != null; t = t.parent)
            {
                if (t.GetComponent<Canvas>() == null)
                    continue;
                GraphicRaycaster raycaster = t.GetComponent<GraphicRaycaster>();
                if (raycaster != null)
                    return raycaster.isActiveAndEnabled ? raycaster : null;
            }
            return null;
        }

        /// <summary>Graphics on canvases without any GraphicRaycaster still take pointer events, so scenes built
        /// in code need not add one to every canvas.</summary>
        internal static void RaycastUnownedGraphics(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            // Unity has no such path: a canvas without a GraphicRaycaster gets no UI pointer hits.
            Collect(eventData, resultAppendList, graphic => !HasRaycasterAbove(graphic), null);
        }

        private static bool HasRaycasterAbove(Graphic graphic)
        {
            for (Transform t = graphic.transform; t != null; t = t.parent)
            {
                if (t.GetComponent<Canvas>() != null && t.GetComponent<GraphicRaycaster>() != null)
                    return true;
            }
            return false;
        }

        private static void Collect(PointerEventData eventData, List<RaycastResult> results, System.Func<Graphic, bool> filter, GraphicRaycaster module)
        {
            Vector2 position = eventData.position;
            var orders = new Dictionary<Transform, Dictionary<Transform, int>>();
            // Hits are appended in registry order and are not sorted. Unity's GraphicRaycaster
            // sorts its hits by depth, deepest first, before appending them.
            foreach (Graphic graphic in GraphicRegistry.Live().ToArray())
            {
                if (graphic == null || !graphic.raycastTarget || !graphic.isActiveAndEnabled || !filter(graphic))
                    continue;
                Canvas canvas = graphic.canvas;
                if (canvas == null || !canvas.isActiveAndEnabled)
                    continue;
                Camera camera = CameraFor(canvas);
                if (!ScreenPointInRect(graphic.rectTransform, position, camera, graphic.raycastPadding))
                    continue;
                if (!PassesFilters(graphic, position, camera))
                    continue;
                if (!graphic.Raycast(position, camera))
                    continue;

                Canvas root = canvas.rootCanvas != null ? canvas.rootCanvas : canvas;
                Transform rootTransform = root.transform;
                if (!orders.TryGetValue(rootTransform, out Dictionary<Transform, int> order))
                {
                    order = new Dictionary<Transform, int>();
                    int counter = 0;
                    // Depth here is the graphic's place in a preorder walk from the root canvas
                    // (root 0, first child 1, that child's child 2, next sibling 3). Unity uses
                    // the CanvasRenderer draw depth instead.
                    Number(rootTransform, order, ref counter);
                    orders.Add(rootTransform, order);
                }
                order.TryGetValue(graphic.transform, out int depth);
                bool overlay = root.renderMode == RenderMode.ScreenSpaceOverlay;
                // distance is always 0 here. Unity's raycaster measures it from the camera for
                // non-overlay canvases.
                results.Add(new RaycastResult
                {
                    gameObject = graphic.gameObject,
                    module = module,
                    distance = 0f,
                    index = results.Count,
                    depth = depth,
                    // Overlay canvases draw above every camera canvas, so they sort as one higher layer.
                    sortingLayer = overlay ? int.MaxValue / 2 : (canvas.overrideSorting || canvas == root ? canvas.sortingLayerID : root.sortingLayerID),
                    sortingOrder = canvas.overrideSorting || canvas == root ? canvas.sortingOrder : root.sortingOrder,
                    screenPosition = position,
                    worldPosition = graphic.transform.position,
                });
            }
        }

        private static void Number(Transform t, Dictionary<Transform, int> order, ref int counter)
        {
            order[t] = counter++;
            for (int i = 0; i < t.childCount; i++)
                Number(t.GetChild(i), order, ref counter);
        }

        /// <summary>Raycast filters (Image, masks) on the graphic and its parents must all accept the point.</summary>
        private static bool PassesFilters(Graphic graphic, Vector2 position, Camera camera)
        {
            for (Transform t = graphic.transform; t != null; t = t.parent)
            {
                foreach (Component component in t.GetComponents<Component>())
                {
                    if (!(component is ICanvasRaycastFilter filter))
                        continue;
                    if (component is Behaviour behaviour && !behaviour.isActiveAndEnabled)
                        continue;
                    // Above the graphic, only Mask and RectMask2D filters count. Unity's
                    // Graphic.Raycast asks every ICanvasRaycastFilter up the parent chain.
                    if (t != graphic.transform && !(component is Mask) && !(component is RectMask2D))
                        continue;
                    if (!filter.IsRaycastLocationValid(position, camera))
                        return false;
                }
            }
            return true;
        }

        internal static bool ScreenPointInRect(RectTransform rect, Vector2 screenPoint, Camera camera) =>
            ScreenPointInRect(rect, screenPoint, camera, Vector4.zero);

        /// <summary>Screen position of a world point on a canvas: through the canvas camera, or world XY itself on a
        /// screen-space overlay canvas (whose root rect spans the screen, as RectTransformUtility also assumes).</summary>
        internal static Vector2 WorldToScreen(Vector3 world, Canvas canvas, Camera camera)
        {
            if (camera != null)
            {
                Vector3 sp = camera.WorldToScreenPoint(world);
                return new Vector2(sp.x, sp.y);
            }
            return new Vector2(world.x, world.y);
        }

        /// <summary>The rect's four corners in screen space (bottom-left, top-left, top-right, bottom-right).</summary>
        internal static Vector2[] ScreenCorners(RectTransform rect, Camera camera)
        {
            Vector3[] corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            Canvas canvas = rect.GetComponentInParent<Canvas>();
            if (camera == null && canvas != null && canvas.rootCanvas != null && canvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay)
                camera = CameraFor(canvas);
            Vector2[] screen = new Vector2[4];
            for (int i = 0; i < 4; i++)
                screen[i] = WorldToScreen(corners[i], canvas, camera);
            return screen;
        }

        /// <summary>Whether the screen point lies in the rect's screen quad.</summary>
        internal static bool ScreenPointInRect(RectTransform rect, Vector2 screenPoint, Camera camera, Vector4 padding)
        {
            if (rect == null)
                return false;
            Vector2[] screen = ScreenCorners(rect, camera);
            if (padding.x != 0f || padding.y != 0f || padding.z != 0f || padding.w != 0f)
            {
                float minX = Mathf.Min(screen[0].x, screen[2].x) + padding.x;
                float maxX = Mathf.Max(screen[0].x, screen[2].x) - padding.z;
                float minY = Mathf.Min(screen[0].y, screen[2].y) + padding.y;
                float maxY = Mathf.Max(screen[0].y, screen[2].y) - padding.w;
                return screenPoint.x >= minX && screenPoint.x <= maxX && screenPoint.y >= minY && screenPoint.y <= maxY;
            }
            return InConvexQuad(screen, screenPoint);
        }

        private static bool InConvexQuad(Vector2[] quad, Vector2 p)
        {
            float area = 0f;
            for (int i = 0; i < 4; i++)
                area += quad[i].x * quad[(i + 1) % 4].y - quad[(i + 1) % 4].x * quad[i].y;
            if (Mathf.Abs(area) < 0.000001f)
                return false;
            bool anyPositive = false, anyNegative = false;
            for (int i = 0; i < 4; i++)
            {
                Vector2 a = quad[i];
                Vector2 b = quad[(i + 1) % 4];
                float cross = (b.x - a.x) * (p.y - a.y) - (b.y - a.y) * (p.x - a.x);
                if (cross > 0.0001f)
                    anyPositive = true;
                else if (cross < -0.0001f)
                    anyNegative = true;
            }
            return !(anyPositive && anyNegative);
        }
    }
}
