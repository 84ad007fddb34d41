/*
 * Lets the player trace a freehand outline over an image with press, drag and release, drawing it
 * live through a polyline graphic and, on release, reporting the outline as points normalized to
 * the image's visible sprite area. Each accepted pointer sample is stored twice, in the image's
 * local space for bounds checks and normalization and in the line graphic's local space for
 * drawing, and both lists grow together so an index means the same sample in each. The image and
 * line graphic are found lazily on this object and its children when not assigned. A tutorial gate
 * can block input, and a release while it is closed discards the cut.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Fenberio.UI
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Image))]
    [AddComponentMenu("Fenberio/UI/Plant Graft Cut Canvas")]
    public sealed class PlantGraftCutCanvas : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler
    {
        [SerializeField] private Image sourceImage;
        [SerializeField] private PlantGraftPolylineGraphic lineGraphic;
        /// <summary>
        /// Smallest image-local spacing between accepted samples; Append compares squared lengths,
        /// so 5 becomes 25.
        /// </summary>
        [SerializeField, Min(2f)] private float minimumPointDistance = 5f;

        /// <summary>
        /// Subscribers receive the internal normalizedPoints list itself, which ResetCut clears, so
        /// anything kept past the handler must be copied.
        /// </summary>
        public event System.Action<IReadOnlyList<Vector2>> CutCompleted;

        /// <summary>
        /// Filled only by Append, in step with lineLocalPoints, and only after both coordinate
        /// conversions succeed.
        /// </summary>
        private readonly List<Vector2> sourceLocalPoints = new List<Vector2>();
        private readonly List<Vector2> lineLocalPoints = new List<Vector2>();
        /// <summary>
        /// Rebuilt from sourceLocalPoints by BuildNormalizedPoints on each successful release.
        /// </summary>
        private readonly List<Vector2> normalizedPoints = new List<Vector2>();

        private void Awake()
        {
            PrepareLineGraphic();
        }

        /// <summary>
        /// Preparing again on enable restores the line graphic's settings after the object is
        /// re-activated.
        /// </summary>
        private void OnEnable()
        {
            PrepareLineGraphic();
        }

        /// <summary>
        /// For setups built in code; preparing right away makes the line drawable before the first
        /// press.
        /// </summary>
        public void ConfigureReferences(Image image, PlantGraftPolylineGraphic line)
        {
            sourceImage = image;
            lineGraphic = line;
            PrepareLineGraphic();
        }

        public void ResetCut()
        {
            sourceLocalPoints.Clear();
            lineLocalPoints.Clear();
            normalizedPoints.Clear();
            lineGraphic?.Clear();
        }

        /// <summary>
        /// Every press discards the previous outline and starts a new one at the press position, if
        /// that point is inside the draw area.
        /// </summary>
        public void OnPointerDown(PointerEventData eventData)
        {
            if (!Tutorials.TutorialSecondaryInteractionGate.AllowsSecondaryInteraction)
            {
                return;
            }

            PrepareLineGraphic();
            ResetCut();
            Append(eventData);
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (!Tutorials.TutorialSecondaryInteractionGate.AllowsSecondaryInteraction)
            {
                return;
            }

            Append(eventData);
        }

        /// <summary>
        /// An outline needs at least three stored samples; fewer clears it. The event also waits
        /// for three normalized points, which are absent when the draw area has zero width or
        /// height.
        /// </summary>
        public void OnPointerUp(PointerEventData eventData)
        {
            if (!Tutorials.TutorialSecondaryInteractionGate.AllowsSecondaryInteraction)
            {
                ResetCut();
                return;
            }

            Append(eventData);
            if (sourceLocalPoints.Count < 3)
            {
                ResetCut();
                return;
            }

            // True here matches what Append passes once three samples exist.
            lineGraphic?.SetPoints(lineLocalPoints, true);
            BuildNormalizedPoints();
            if (normalizedPoints.Count >= 3)
            {
                CutCompleted?.Invoke(normalizedPoints);
            }
        }

        /// <summary>
        /// Rejections happen before anything is added, so a sample outside the visible sprite, too
        /// near the last one, or unconvertible into line space leaves both lists unchanged.
        /// </summary>
        private void Append(PointerEventData eventData)
        {
            if (sourceImage == null)
            {
                sourceImage = GetComponent<Image>();
            }

            if (lineGraphic == null)
            {
                lineGraphic = GetComponentInChildren<PlantGraftPolylineGraphic>(true);
            }

            if (sourceImage == null || lineGraphic == null)
            {
                return;
            }

            PrepareLineGraphic();

            // A null camera is what RectTransformUtility expects for overlay canvases.
            Camera eventCamera = eventData.pressEventCamera ?? eventData.enterEventCamera;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                sourceImage.rectTransform,
                eventData.position,
                eventCamera,
                out Vector2 sourceLocal))
            {
                return;
            }

            // Letterbox bars left by preserveAspect count as outside.
            Rect drawRect = GetDrawRect(sourceImage);
            if (!drawRect.Contains(sourceLocal))
            {
                return;
            }

            // Example: last (0,0), new (3,4) gives 25, not below 25, so it is kept; (3,3) gives 18
            // and is dropped.
            if (sourceLocalPoints.Count > 0 &&
                (sourceLocalPoints[sourceLocalPoints.Count - 1] - sourceLocal).sqrMagnitude < minimumPointDistance * minimumPointDistance)
            {
                return;
            }

            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                lineGraphic.rectTransform,
                eventData.position,
                eventCamera,
                out Vector2 lineLocal))
            {
                return;
            }

            sourceLocalPoints.Add(sourceLocal);
            lineLocalPoints.Add(lineLocal);
            lineGraphic.SetPoints(lineLocalPoints, lineLocalPoints.Count >= 3);
        }

        /// <summary>
        /// Maps each sample to 0..1 across the draw area; with xMin -50 and xMax 50, x 25 becomes
        /// 0.75.
        /// </summary>
        private void BuildNormalizedPoints()
        {
            normalizedPoints.Clear();
            Rect drawRect = GetDrawRect(sourceImage);
            if (drawRect.width <= 0f || drawRect.height <= 0f)
            {
                return;
            }

            for (int i = 0; i < sourceLocalPoints.Count; i++)
            {
                Vector2 point = sourceLocalPoints[i];
                normalizedPoints.Add(new Vector2(
                    Mathf.InverseLerp(drawRect.xMin, drawRect.xMax, point.x),
                    Mathf.InverseLerp(drawRect.yMin, drawRect.yMax, point.y)));
            }
        }

        /// <summary>
        /// Turning raycastTarget off keeps the line from taking the pointer events this component's
        /// image receives; near-zero alpha is raised to 1 and last-sibling order draws it above its
        /// siblings.
        /// </summary>
        private void PrepareLineGraphic()
        {
            if (sourceImage == null)
            {
                sourceImage = GetComponent<Image>();
            }

            if (lineGraphic == null)
            {
                lineGraphic = GetComponentInChildren<PlantGraftPolylineGraphic>(true);
            }

            if (lineGraphic == null)
            {
                return;
            }

            lineGraphic.gameObject.SetActive(true);
            lineGraphic.enabled = true;
            lineGraphic.raycastTarget = false;
            lineGraphic.maskable = false;
            if (lineGraphic.color.a <= 0.001f)
            {
                Color color = lineGraphic.color;
                color.a = 1f;
                lineGraphic.color = color;
            }

            lineGraphic.transform.SetAsLastSibling();
        }

        /// <summary>
        /// Returns the area the sprite occupies inside the rect when aspect is preserved. Example:
        /// rect 200x100 (aspect 2), sprite 100x100 (aspect 1) gives width 100 centered horizontally
        /// at full height; a 400x100 sprite (aspect 4) gives height 50 centered vertically at full
        /// width.
        /// </summary>
        private static Rect GetDrawRect(Image image)
        {
            Rect rect = image.rectTransform.rect;
            Sprite sprite = image.sprite;
            if (!image.preserveAspect || sprite == null || sprite.rect.height <= 0f)
            {
                return rect;
            }

            float spriteAspect = sprite.rect.width / sprite.rect.height;
            // The floor avoids dividing by a zero-height rect.
            float rectAspect = rect.width / Mathf.Max(0.0001f, rect.height);
            if (spriteAspect > rectAspect)
            {
                float height = rect.width / spriteAspect;
                return new Rect(rect.xMin, rect.center.y - height * 0.5f, rect.width, height);
            }

            float width = rect.height * spriteAspect;
            return new Rect(rect.center.x - width * 0.5f, rect.yMin, width, rect.height);
        }
    }
}
