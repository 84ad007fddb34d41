/*
 * Positions a UI marker over or toward a bound world target, and turns pointer input on that
 * marker into plant-drag and details-opening actions. Bind stores the target and enables the view.
 * Enabling registers the view in a shared static set. Each LateUpdate, RefreshIndicator measures
 * the target's visible renderer bounds and either places the marker above the target's head or
 * pins it to the canvas edge pointing toward it. Pointer handlers and a once-per-frame Input poll
 * compete through static state (activeDragOwner, lastSecondaryOpenFrame), so only one view drags
 * at a time and details open at most once per frame.
 */
using System.Collections.Generic;
using Fenberio.Events;
using Fenberio.Exploration;
using Fenberio.Tutorials;
using Fenberio.World;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Fenberio.UI
{
    /// <summary>Scene-owned edge indicator driven by authored tutorial targets.</summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Tutorial Plant Target Indicator View")]
    public sealed class TutorialPlantTargetIndicatorView
        : MonoBehaviour,
            IPointerClickHandler,
            IPointerDownHandler,
            IPointerUpHandler,
            IInitializePotentialDragHandler,
            IBeginDragHandler,
            IDragHandler,
            IEndDragHandler
    {
        /// <summary>
        /// Every enabled view, added in OnEnable and removed in OnDisable; the static input poll
        /// and right-click lookup hit-test across this set.
        /// </summary>
        private static readonly HashSet<TutorialPlantTargetIndicatorView> ActiveViews = new HashSet<TutorialPlantTargetIndicatorView>();
        /// <summary>
        /// Per-sprite local bounds of the visible pixels or shape, computed once by
        /// TryResolveSpriteVisibleLocalBounds; this class adds entries and never removes them.
        /// </summary>
        private static readonly Dictionary<Sprite, Bounds> SpriteVisibleLocalBoundsCache = new Dictionary<Sprite, Bounds>();
        /// <summary>
        /// Frame stamp that lets PollPhysicalPointerFallback run once per frame, even though every
        /// active view's Update calls it.
        /// </summary>
        private static int lastPhysicalPointerPollFrame = -1;
        /// <summary>
        /// Frame in which details were last opened, shared by the click handler and the Input poll
        /// so one right-click cannot open details twice.
        /// </summary>
        private static int lastSecondaryOpenFrame = -1;

        [SerializeField] private RectTransform rootRect;
        [SerializeField] private RectTransform directionBackground;
        [SerializeField] private Image plantIcon;

        private WildPlantGatherable target;
        private GameObject targetObject;
        private Canvas rootCanvas;
        private CanvasGroup visibilityGroup;
        private CharacterAutoGatherController autoGather;
        /// <summary>
        /// The single view currently running a wild-plant drag across all instances;
        /// BeginWildPlantDrag refuses to start while it is set.
        /// </summary>
        private static TutorialPlantTargetIndicatorView activeDragOwner;
        private float edgePadding;
        private float headPadding;
        private bool isOnScreen;
        private bool isVisible;
        private bool draggingWildPlant;

        public WildPlantGatherable Target
        {
            get { return target; }
        }

        public GameObject TargetObject
        {
            get { return targetObject; }
        }

        public RectTransform RootRect
        {
            get { return rootRect; }
        }

        public RectTransform DirectionBackground
        {
            get { return directionBackground; }
        }

        public Image PlantIcon
        {
            get { return plantIcon; }
        }

        public bool IsOnScreen
        {
            get { return isOnScreen; }
        }

        public bool IsVisible
        {
            get { return isVisible; }
        }

        internal bool HasValidTarget
        {
            get { return targetObject != null; }
        }

        internal int TargetSortingLayerValue
        {
            // Each access rescans the target's renderers; it yields (0, 0) when there is no target
            // or no enabled renderer.
            get { return ResolveTargetRenderDepth().SortingLayerValue; }
        }

        internal int TargetSortingOrder
        {
            get { return ResolveTargetRenderDepth().SortingOrder; }
        }

        internal float TargetWorldY
        {
            // Centre height of the combined visible bounds, or of the small fallback box when
            // nothing renders; each access recomputes it.
            get { return ResolveTargetBounds().center.y; }
        }

        private void Awake()
        {
            ResolveReferences();
        }

        private void OnEnable()
        {
            // Registration here makes the view reachable by the static pointer poll; BindTarget
            // activating the object is what normally triggers it.
            ActiveViews.Add(this);
        }


        private void Update()
        {
            // Runs the shared poll before the drag check, so a view that is not dragging can still
            // start a drag or open details for another view.
            PollPhysicalPointerFallback();
            if (!draggingWildPlant || activeDragOwner != this)
                return;

            // Raw Input fallback: while this view owns the drag, follow the held left button every
            // frame even if no OnDrag event arrives.
            Vector2 screenPosition = Input.mousePosition;
            if (Input.GetMouseButton(0))
            {
                if (autoGather != null && target != null)
                    autoGather.UpdateWildPlantDrag(target, screenPosition);
            }
            else
            {
                // Releasing the button anywhere ends the drag at the cursor position; the null
                // event data means nothing is marked as used.
                EndWildPlantDrag(screenPosition, null);
            }
        }

        private static void PollPhysicalPointerFallback()
        {
            if (lastPhysicalPointerPollFrame == Time.frameCount)
                return;
            lastPhysicalPointerPollFrame = Time.frameCount;

            // A right-button release opens details under the cursor unless a click handler already
            // opened some this frame; OnPointerClick may run before or after this.
            if (lastSecondaryOpenFrame != Time.frameCount
                && Input.GetMouseButtonUp(1)
                && TutorialSecondaryInteractionGate.AllowsSecondaryInteraction)
            {
                TryOpenSecondaryTargetAt(Input.mousePosition);
            }

            // Left-press drag start is skipped while any view owns a drag, so this poll and
            // OnPointerDown cannot start two drags.
            if (activeDragOwner != null || !Input.GetMouseButtonDown(0) || !TutorialSecondaryInteractionGate.AllowsSecondaryInteraction)
                return;

            Vector2 point = Input.mousePosition;
            TutorialPlantTargetIndicatorView best = null;
            int bestOrder = int.MinValue;
            foreach (TutorialPlantTargetIndicatorView view in ActiveViews)
            {
                // Only visible markers bound to mature plants, whose own rectangles contain the
                // press, are candidates.
                if (view == null || !view.isActiveAndEnabled || !view.isVisible || view.target == null || !view.target.IsMature || !view.ContainsScreenPoint(point))
                    continue;
                int order = view.rootRect != null ? view.rootRect.GetSiblingIndex() : 0;
                // The view with the highest sibling index wins, matching the one drawn on top; on
                // equal indices the later one in set iteration replaces the earlier.
                if (best != null && order < bestOrder)
                    continue;
                best = view;
                bestOrder = order;
            }

            best?.BeginWildPlantDrag(point);
        }

        /// <summary>
        /// Hit-tests every visible view by its UI rectangles or by the target's on-screen renderer
        /// rectangles, then opens details for the top-most match.
        /// </summary>
        private static void TryOpenSecondaryTargetAt(Vector2 screenPosition)
        {
            Camera worldCamera = CameraFollow3D.ActiveCamera;
            if (worldCamera == null)
                worldCamera = Camera.main;

            TutorialPlantTargetIndicatorView best = null;
            int bestOrder = int.MinValue;
            foreach (TutorialPlantTargetIndicatorView view in ActiveViews)
            {
                if (view == null || !view.isActiveAndEnabled || !view.isVisible || view.targetObject == null)
                    continue;
                bool uiHit = view.ContainsScreenPoint(screenPosition);
                // World hits count only when the head point is on screen, so an edge-pinned marker
                // is not triggered by clicks near its off-screen target.
                bool worldHit = view.isOnScreen && view.ContainsWorldTargetScreenPoint(worldCamera, screenPosition);
                if (!uiHit && !worldHit)
                    continue;
                int order = view.rootRect != null ? view.rootRect.GetSiblingIndex() : 0;
                if (best != null && order < bestOrder)
                    continue;
                best = view;
                bestOrder = order;
            }

            best?.TryOpenDetails();
        }

        /// <summary>
        /// Overlay canvases need a null camera for RectangleContainsScreenPoint; other render modes
        /// use the canvas camera.
        /// </summary>
        private bool ContainsScreenPoint(Vector2 screenPosition)
        {
            Camera eventCamera = null;
            if (rootCanvas != null && rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay)
                eventCamera = rootCanvas.worldCamera;

            // Tests the icon, then the background, then the root; any one containing the point
            // counts as a hit, and inactive rects never do.
            return Contains(plantIcon != null ? plantIcon.rectTransform : null, screenPosition, eventCamera)
                || Contains(directionBackground, screenPosition, eventCamera)
                || Contains(rootRect, screenPosition, eventCamera);
        }

        private static bool Contains(RectTransform rect, Vector2 screenPosition, Camera eventCamera)
        {
            return rect != null && rect.gameObject.activeInHierarchy && RectTransformUtility.RectangleContainsScreenPoint(rect, screenPosition, eventCamera);
        }

        private void LateUpdate()
        {
            // Prefers the follow camera and falls back to Camera.main; RefreshIndicator hides the
            // marker if both are null.
            Camera worldCamera = CameraFollow3D.ActiveCamera;
            if (worldCamera == null)
            {
                worldCamera = Camera.main;
            }

            // The top-level canvas rect is the coordinate space that anchoredPosition values are
            // computed in below.
            RectTransform canvasRect = rootCanvas != null
                ? rootCanvas.rootCanvas.transform as RectTransform
                : null;
            RefreshIndicator(worldCamera, canvasRect, edgePadding, headPadding);
        }

        public void Configure(RectTransform background, Image icon)
        {
            // Uses this object's own RectTransform as root; it stays null when the object has no
            // RectTransform.
            rootRect = transform as RectTransform;
            directionBackground = background;
            plantIcon = icon;
        }

        public void Bind(WildPlantGatherable plant, Sprite icon, Canvas canvas, float screenEdgePadding, float screenHeadPadding)
        {
            target = plant;
            BindTarget(plant != null ? plant.gameObject : null, icon, canvas, screenEdgePadding, screenHeadPadding);
        }

        public void Bind(GameObject worldTarget, Sprite icon, Canvas canvas, float screenEdgePadding, float screenHeadPadding)
        {
            // Non-plant targets get a null target here, which disables dragging but still allows
            // details and positioning through targetObject.
            target = worldTarget != null ? worldTarget.GetComponentInParent<WildPlantGatherable>() : null;
            BindTarget(worldTarget, icon, canvas, screenEdgePadding, screenHeadPadding);
        }

        private void BindTarget(GameObject worldTarget, Sprite icon, Canvas canvas, float screenEdgePadding, float screenHeadPadding)
        {
            targetObject = worldTarget;
            // Stores the top-level canvas so ContainsScreenPoint and LateUpdate work in root
            // canvas space regardless of which nested canvas was passed.
            rootCanvas = canvas != null ? canvas.rootCanvas : null;
            // Negative paddings are clamped to zero, so an inward offset can't push the marker off
            // the canvas.
            edgePadding = Mathf.Max(0f, screenEdgePadding);
            headPadding = Mathf.Max(0f, screenHeadPadding);
            SetIcon(icon);
            // Activating the object triggers OnEnable when the view was inactive, registering it
            // in ActiveViews.
            gameObject.SetActive(true);
        }

        public void SetIcon(Sprite icon)
        {
            if (plantIcon == null)
            {
                return;
            }

            plantIcon.sprite = icon;
            // A null sprite disables the Image instead of drawing a blank quad, while the sprite
            // reference is still cleared.
            plantIcon.enabled = icon != null;
            plantIcon.preserveAspect = true;
            // Kept as a raycast target so the icon receives pointer events and counts as a hit
            // area for the Input poll.
            plantIcon.raycastTarget = true;
        }

        /// <summary>
        /// Updates the marker position. Returns false when the target cannot be used.
        /// Uses viewport bounds because screen-space pixel math breaks with Pixel Perfect Camera.
        /// </summary>
        public bool RefreshIndicator(
            Camera worldCamera,
            RectTransform canvasRect,
            float screenEdgePadding,
            float screenHeadPadding)
        {
            // Re-run every refresh so references missing after scene loading or prefab edits are
            // found by child name before the null checks below.
            ResolveReferences();

            if (targetObject == null
                || !targetObject.activeInHierarchy
                || worldCamera == null
                || canvasRect == null
                || rootRect == null
                || directionBackground == null)
            {
                SetVisible(false);
                return false;
            }

            // An opened treasure chest no longer needs a pointer, so the marker hides and reports
            // failure.
            TreasureChest treasureChest = targetObject.GetComponent<TreasureChest>();
            if (treasureChest != null && treasureChest.IsOpened)
            {
                SetVisible(false);
                return false;
            }

            Bounds worldBounds = ResolveTargetBounds();
            Vector3 viewport = worldCamera.WorldToViewportPoint(worldBounds.center);
            // The head point is the top centre of the bounds; on-screen tests and head placement
            // use it, while the off-screen direction uses the bounds centre.
            Vector3 headWorld = new Vector3(worldBounds.center.x, worldBounds.max.y, worldBounds.center.z);
            Vector3 viewportHead = worldCamera.WorldToViewportPoint(headWorld);
            isOnScreen = IsViewportPointVisible(viewportHead);

            // Hide the setup indicator when the target's own speech bubble is already on-screen.
            NpcProximitySpeechBubble myBubble = targetObject.GetComponent<NpcProximitySpeechBubble>();
            // Only an on-screen target with a visible bubble hides the marker; off-screen targets
            // keep their edge pin even if the bubble reports visible.
            if (isOnScreen && myBubble != null && myBubble.IsBubbleVisible)
            {
                SetVisible(false);
                return false;
            }

            Vector2 indicatorSize = ResolveIndicatorSize();
            if (isOnScreen)
            {
                // Head-positioned indicator, same as tree/metal: bottom edge at +headPadding above target head.
                float halfHeight = Mathf.Max(0f, screenHeadPadding) + indicatorSize.y * 0.5f;
                // Viewport-to-canvas mapping avoids pixel math, so it still holds when the render
                // resolution differs from the screen.
                Vector2 canvasPoint = ViewportToCanvasPosition(viewportHead, canvasRect);
                Vector2 onScreen = canvasPoint + Vector2.up * halfHeight;
                // The marker stays fully inside the padded canvas even when the head is right at
                // the screen edge.
                rootRect.anchoredPosition = ClampInsideCanvas(
                    onScreen,
                    canvasRect.rect,
                    Mathf.Max(0f, screenEdgePadding),
                    indicatorSize);
                directionBackground.localRotation = Quaternion.identity;
            }
            else
            {
                // Direction runs from the screen centre to the target; e.g. viewport (1.4, 0.5)
                // gives (0.9, 0), pointing to the right edge.
                Vector2 dir = new Vector2(viewport.x - 0.5f, viewport.y - 0.5f);
                if (viewport.z < 0f)
                {
                    // Points behind the camera project mirrored, so the direction is flipped to
                    // point the correct way.
                    dir = -dir;
                }

                if (dir.sqrMagnitude <= 1e-6f)
                {
                    // A target exactly at the centre but off screen (e.g. straight behind) has no
                    // usable direction, so it defaults to downward.
                    dir = Vector2.down;
                }

                // Edge placement and pin rotation come from EnemyOffscreenIndicatorView's helpers,
                // so this marker matches the enemy markers.
                rootRect.anchoredPosition = EnemyOffscreenIndicatorView.CalculateEdgePosition(
                    dir,
                    canvasRect.rect,
                    Mathf.Max(0f, screenEdgePadding),
                    indicatorSize);
                directionBackground.localRotation = Quaternion.Euler(
                    0f,
                    0f,
                    EnemyOffscreenIndicatorView.CalculateBackgroundRotation(dir));
            }

            if (plantIcon != null)
            {
                // The icon stays upright while its offset is rotated with the background, so it
                // follows the pin's circle around the edge.
                plantIcon.rectTransform.localRotation = Quaternion.identity;
                Vector2 circleOffset = ResolveCircleCenterOffset();
                plantIcon.rectTransform.anchoredPosition = (Vector2)(directionBackground.localRotation * new Vector3(circleOffset.x, circleOffset.y, 0f));
            }

            SetVisible(true);
            return true;
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // Only right clicks open details, and only while the tutorial gate allows secondary
            // interaction; left buttons go to the drag handlers.
            if (targetObject == null || eventData == null || !TutorialSecondaryInteractionGate.AllowsSecondaryInteraction || eventData.button != PointerEventData.InputButton.Right)
                return;
            TryOpenDetails();
        }

        private bool TryOpenDetails()
        {
            // The frame stamp is set only after a successful show, so a failed attempt leaves
            // other views free to try in the same frame.
            if (lastSecondaryOpenFrame == Time.frameCount || targetObject == null)
                return false;
            if (!WorldHoverDetailsView.TryShowWorldTargetFromUi(targetObject))
                return false;
            lastSecondaryOpenFrame = Time.frameCount;
            return true;
        }

        public void OnInitializePotentialDrag(PointerEventData eventData)
        {
            if (eventData == null || target == null || !target.IsMature)
            {
                return;
            }

            // Mature plants skip the EventSystem drag threshold so OnBeginDrag fires on the first
            // movement; otherwise the threshold is left as it is.
            eventData.useDragThreshold = false;
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            if (eventData == null || eventData.button != PointerEventData.InputButton.Left) return;
            // Left press starts the drag at once; the later OnBeginDrag call then returns early
            // because draggingWildPlant is already true.
            BeginWildPlantDrag(eventData);
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            if (eventData == null || eventData.button != PointerEventData.InputButton.Left) return;
            EndWildPlantDrag(eventData.position, eventData);
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            BeginWildPlantDrag(eventData);
        }

        public void OnDrag(PointerEventData eventData)
        {
            // Drag updates need an active drag, a cached controller and a plant target; any
            // missing piece ignores the event.
            if (!draggingWildPlant || autoGather == null || target == null || eventData == null)
            {
                return;
            }

            // If the tutorial gate closes mid-drag, the preview is cleared without delivering a
            // drop.
            if (!TutorialSecondaryInteractionGate.AllowsSecondaryInteraction)
            {
                CancelWildPlantDrag();
                return;
            }

            autoGather.UpdateWildPlantDrag(target, eventData.position);
            // Marks the event used so other handlers do not also react to this drag movement.
            eventData.Use();
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            // Null event data leaves the drag running; Update ends it once the left button is no
            // longer held.
            if (eventData != null)
            {
                EndWildPlantDrag(eventData.position, eventData);
            }
        }

        private void BeginWildPlantDrag(PointerEventData eventData)
        {
            // Shared gate for event-driven starts: left button and an open tutorial gate; the
            // Input poll checks the gate itself.
            if (eventData == null || !TutorialSecondaryInteractionGate.AllowsSecondaryInteraction || eventData.button != PointerEventData.InputButton.Left) return;
            BeginWildPlantDrag(eventData.position);
        }

        private void BeginWildPlantDrag(Vector2 screenPosition)
        {
            // Rejects starting a second drag, starting while another view owns one, or dragging a
            // non-plant or immature plant.
            if (draggingWildPlant || activeDragOwner != null || target == null || !target.IsMature)
            {
                return;
            }

            // The controller is looked up anew on each drag start and dropped on end or cancel, so
            // it is never held between drags.
            autoGather = FindObjectOfType<CharacterAutoGatherController>();
            if (autoGather == null)
            {
                return;
            }

            draggingWildPlant = true;
            activeDragOwner = this;
            // The first update happens at the press point so the controller shows its preview
            // before any movement.
            autoGather.UpdateWildPlantDrag(target, screenPosition);
        }

        private void EndWildPlantDrag(Vector2 screenPosition, PointerEventData eventData)
        {
            // Guard makes repeated ends safe: OnPointerUp, OnEndDrag and Update can all try to end
            // the same drag.
            if (!draggingWildPlant)
            {
                return;
            }

            if (autoGather != null && target != null)
            {
                // The drop goes to the controller before the preview is cleared; a missing target
                // skips the drop but still clears the preview.
                autoGather.EndWildPlantDrag(target, screenPosition);
            }

            autoGather?.ClearWildPlantDragPreview();
            draggingWildPlant = false;
            autoGather = null;
            // Ownership is released only by its holder, so a stale view can't clear another view's
            // drag.
            if (activeDragOwner == this)
                activeDragOwner = null;

            if (eventData != null)
            {
                eventData.Use();
            }
        }

        /// <summary>
        /// Unlike EndWildPlantDrag, this never reports a drop; it only clears the preview and
        /// resets state, and does nothing harmful when no drag is active.
        /// </summary>
        private void CancelWildPlantDrag()
        {
            if (draggingWildPlant)
            {
                autoGather?.ClearWildPlantDragPreview();
            }

            draggingWildPlant = false;
            autoGather = null;
            if (activeDragOwner == this)
                activeDragOwner = null;
        }

        private void OnDisable()
        {
            ActiveViews.Remove(this);
            // Disabling mid-drag cancels it so activeDragOwner doesn't keep pointing at a view
            // that no longer updates.
            CancelWildPlantDrag();
        }

        public static bool IsViewportPointVisible(Vector3 viewport)
        {
            // z > 0 means in front of the camera; x and y must lie within the 0..1 viewport, edges
            // included.
            return viewport.z > 0f
                   && viewport.x >= 0f && viewport.x <= 1f
                   && viewport.y >= 0f && viewport.y <= 1f;
        }

        public static Vector2 ViewportToCanvasPosition(Vector3 viewport, RectTransform canvasRect)
        {
            if (canvasRect == null)
            {
                return Vector2.zero;
            }

            // Example: viewport (0.25, 0.5) on a canvas rect from (-960, -540) to (960, 540) maps
            // to (-480, 0).
            Rect rect = canvasRect.rect;
            return new Vector2(
                rect.xMin + viewport.x * rect.width,
                rect.yMin + viewport.y * rect.height);
        }

        public static Vector2 ClampInsideCanvas(
            Vector2 position,
            Rect canvasRect,
            float padding,
            Vector2 indicatorSize)
        {
            float halfWidth = Mathf.Max(0f, indicatorSize.x * 0.5f);
            float halfHeight = Mathf.Max(0f, indicatorSize.y * 0.5f);

            // Limits keep the marker's whole box inside the padded area; e.g. xMin -960, padding
            // 20 and width 80 give minX -900 and maxX 900.
            float minX = canvasRect.xMin + padding + halfWidth;
            float maxX = canvasRect.xMax - padding - halfWidth;
            float minY = canvasRect.yMin + padding + halfHeight;
            float maxY = canvasRect.yMax - padding - halfHeight;

            // When the canvas is too small to fit the marker plus padding, that axis snaps to the
            // canvas centre instead of clamping to inverted limits.
            float x = minX <= maxX ? Mathf.Clamp(position.x, minX, maxX) : canvasRect.center.x;
            float y = minY <= maxY ? Mathf.Clamp(position.y, minY, maxY) : canvasRect.center.y;
            return new Vector2(x, y);
        }

        private Bounds ResolveTargetBounds()
        {
            GameObject go = targetObject;
            if (go == null)
            {
                return default;
            }

            // Inactive children are included in the query but dropped by the activeInHierarchy
            // check below, matching the per-renderer filter in ResolveTargetRenderDepth.
            Renderer[] renderers = go.GetComponentsInChildren<Renderer>(true);
            bool hasBounds = false;
            Bounds combined = default;

            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer candidate = renderers[i];
                if (candidate == null || !candidate.enabled || !candidate.gameObject.activeInHierarchy)
                    continue;
                Bounds candidateBounds;
                if (!TryResolveVisibleRendererBounds(candidate, out candidateBounds))
                    continue;
                if (!hasBounds)
                {
                    combined = candidateBounds;
                    hasBounds = true;
                }
                else
                {
                    // Bounds are merged from visible renderers only, so the marker tracks what is
                    // drawn rather than the object's pivot.
                    combined.Encapsulate(candidateBounds);
                }
            }

            if (hasBounds)
            {
                return combined;
            }

            // With no usable renderer, a 0.05-unit box at the plant's interaction point, or else
            // the object's own position, keeps the marker working.
            Transform fallback = target != null && target.InteractionTransform != null
                ? target.InteractionTransform
                : go.transform;
            return fallback != null
                ? new Bounds(fallback.position, Vector3.one * 0.05f)
                : default;
        }

        internal bool ContainsWorldTargetScreenPoint(Camera worldCamera, Vector2 screenPosition)
        {
            if (worldCamera == null || targetObject == null)
                return false;

            // Only active renderers are returned here, unlike ResolveTargetBounds, which filters
            // inactive ones after fetching them.
            Renderer[] renderers = targetObject.GetComponentsInChildren<Renderer>(false);
            for (int index = 0; index < renderers.Length; ++index)
            {
                Renderer renderer = renderers[index];
                Bounds bounds;
                Rect screenRect;
                if (renderer == null || !renderer.enabled || !TryResolveVisibleRendererBounds(renderer, out bounds) || !TryGetScreenRect(worldCamera, bounds, out screenRect))
                    continue;
                // Each renderer's own screen rectangle is tested separately, so gaps inside the
                // combined bounds don't count as hits.
                if (screenRect.Contains(screenPosition))
                    return true;
            }
            return false;
        }

        private static bool TryResolveVisibleRendererBounds(Renderer renderer, out Bounds bounds)
        {
            bounds = default;
            // Line, trail and particle renderers are skipped because their bounds follow effects,
            // not the target's body.
            if (renderer == null || renderer is LineRenderer || renderer is TrailRenderer || renderer is ParticleSystemRenderer)
                return false;

            SpriteRenderer spriteRenderer = renderer as SpriteRenderer;
            // Only simple-draw-mode sprites get trimmed bounds; sliced or tiled sprites and failed
            // lookups fall back to renderer.bounds.
            if (spriteRenderer != null && spriteRenderer.drawMode == SpriteDrawMode.Simple
                && TryResolveSpriteVisibleLocalBounds(spriteRenderer.sprite, out Bounds localBounds))
            {
                bounds = TransformSpriteBounds(spriteRenderer, localBounds);
                return true;
            }

            // Non-sprite renderers may include an oversized root but usually represent the actual interactive mesh.
            bounds = renderer.bounds;
            return true;
        }

        private static bool TryResolveSpriteVisibleLocalBounds(Sprite sprite, out Bounds bounds)
        {
            bounds = default;
            if (sprite == null)
                return false;
            if (SpriteVisibleLocalBoundsCache.TryGetValue(sprite, out bounds))
                return true;

            // Tried in order: opaque pixels of a readable unpacked texture, then the physics
            // shape, then the sprite mesh; the first success is cached.
            if (!TryResolveReadableAlphaBounds(sprite, out bounds)
                && !TryResolvePhysicsShapeBounds(sprite, out bounds)
                && !TryResolveSpriteMeshBounds(sprite, out bounds))
            {
                return false;
            }

            SpriteVisibleLocalBoundsCache[sprite] = bounds;
            return true;
        }

        private static bool TryResolveReadableAlphaBounds(Sprite sprite, out Bounds bounds)
        {
            bounds = default;
            Texture2D texture = sprite != null ? sprite.texture : null;
            // Packed sprites are skipped because their rect can't be trusted to map onto texture
            // pixels, and unreadable textures can't be sampled.
            if (texture == null || !texture.isReadable || sprite.packed)
                return false;

            Rect rect = sprite.rect;
            // The sprite rect is clamped to the texture so the pixel scan can't read outside the
            // array.
            int xMin = Mathf.Clamp(Mathf.FloorToInt(rect.xMin), 0, texture.width);
            int yMin = Mathf.Clamp(Mathf.FloorToInt(rect.yMin), 0, texture.height);
            int xMax = Mathf.Clamp(Mathf.CeilToInt(rect.xMax), 0, texture.width);
            int yMax = Mathf.Clamp(Mathf.CeilToInt(rect.yMax), 0, texture.height);
            if (xMin >= xMax || yMin >= yMax)
                return false;

            Color32[] pixels;
            try
            {
                pixels = texture.GetPixels32();
            }
            catch (UnityException)
            {
                return false;
            }

            // Starting values are inverted (minimum at the far edge, maximum before the start) so
            // any opaque pixel replaces them and an empty scan stays inverted.
            int hitXMin = xMax;
            int hitYMin = yMax;
            int hitXMax = xMin - 1;
            int hitYMax = yMin - 1;
            for (int y = yMin; y < yMax; ++y)
            {
                int rowOffset = y * texture.width;
                for (int x = xMin; x < xMax; ++x)
                {
                    // Any non-zero alpha counts as visible, so faint pixels still widen the
                    // bounds.
                    if (pixels[rowOffset + x].a == 0)
                        continue;
                    hitXMin = Mathf.Min(hitXMin, x);
                    hitYMin = Mathf.Min(hitYMin, y);
                    hitXMax = Mathf.Max(hitXMax, x);
                    hitYMax = Mathf.Max(hitYMax, y);
                }
            }

            if (hitXMax < hitXMin || hitYMax < hitYMin)
                return false;

            // The small floor keeps a zero pixels-per-unit value from dividing by zero.
            float pixelsPerUnit = Mathf.Max(0.0001f, sprite.pixelsPerUnit);
            Vector2 pivot = sprite.pivot;
            Vector3 min = new Vector3((hitXMin - rect.xMin - pivot.x) / pixelsPerUnit, (hitYMin - rect.yMin - pivot.y) / pixelsPerUnit, 0f);
            // The +1 covers the full width of the last opaque pixel; e.g. rect x 0, pivot 16, 16
            // PPU, opaque columns 4..27 give x from -0.75 to 0.75.
            Vector3 max = new Vector3((hitXMax + 1f - rect.xMin - pivot.x) / pixelsPerUnit, (hitYMax + 1f - rect.yMin - pivot.y) / pixelsPerUnit, 0f);
            bounds = new Bounds((min + max) * 0.5f, max - min);
            return true;
        }

        private static bool TryResolvePhysicsShapeBounds(Sprite sprite, out Bounds bounds)
        {
            bounds = default;
            int count = sprite.GetPhysicsShapeCount();
            if (count <= 0)
                return false;

            bool hasPoint = false;
            Vector3 min = default;
            Vector3 max = default;
            List<Vector2> shape = new List<Vector2>();
            for (int shapeIndex = 0; shapeIndex < count; ++shapeIndex)
            {
                shape.Clear();
                // GetPhysicsShape fills the reused list, so it is cleared first to stop points
                // leaking between shapes.
                sprite.GetPhysicsShape(shapeIndex, shape);
                for (int pointIndex = 0; pointIndex < shape.Count; ++pointIndex)
                {
                    Vector3 point = shape[pointIndex];
                    if (!hasPoint)
                    {
                        min = max = point;
                        hasPoint = true;
                        continue;
                    }
                    min = Vector3.Min(min, point);
                    max = Vector3.Max(max, point);
                }
            }

            if (!hasPoint)
                return false;
            // The box encloses every point of every physics shape, in the sprite's local units.
            bounds = new Bounds((min + max) * 0.5f, max - min);
            return true;
        }

        private static bool TryResolveSpriteMeshBounds(Sprite sprite, out Bounds bounds)
        {
            bounds = default;
            Vector2[] vertices = sprite.vertices;
            if (vertices == null || vertices.Length == 0)
                return false;

            // Starting from the first vertex avoids sentinel values; the loop then widens the box
            // over the rest.
            Vector3 min = vertices[0];
            Vector3 max = vertices[0];
            for (int index = 1; index < vertices.Length; ++index)
            {
                min = Vector3.Min(min, vertices[index]);
                max = Vector3.Max(max, vertices[index]);
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
            return true;
        }

        private static Bounds TransformSpriteBounds(SpriteRenderer spriteRenderer, Bounds localBounds)
        {
            Vector3 min = localBounds.min;
            Vector3 max = localBounds.max;
            // Flipping mirrors the box around the pivot; e.g. x from -0.5 to 0.75 becomes -0.75 to
            // 0.5, so min and max swap sides.
            if (spriteRenderer.flipX)
            {
                float temporary = -max.x;
                max.x = -min.x;
                min.x = temporary;
            }
            if (spriteRenderer.flipY)
            {
                float temporary = -max.y;
                max.y = -min.y;
                min.y = temporary;
            }

            Transform transform = spriteRenderer.transform;
            // All four corners go through the transform, so rotation and scale yield an
            // axis-aligned world box that still encloses the sprite.
            Vector3 center = transform.TransformPoint(new Vector3(min.x, min.y, 0f));
            Bounds worldBounds = new Bounds(center, Vector3.zero);
            worldBounds.Encapsulate(transform.TransformPoint(new Vector3(min.x, max.y, 0f)));
            worldBounds.Encapsulate(transform.TransformPoint(new Vector3(max.x, min.y, 0f)));
            worldBounds.Encapsulate(transform.TransformPoint(new Vector3(max.x, max.y, 0f)));
            return worldBounds;
        }

        private static bool TryGetScreenRect(Camera worldCamera, Bounds bounds, out Rect screenRect)
        {
            screenRect = default;
            Vector3 center = bounds.center;
            Vector3 extents = bounds.extents;
            bool hasPoint = false;
            float minX = float.MaxValue, minY = float.MaxValue;
            float maxX = float.MinValue, maxY = float.MinValue;
            // Projects all eight corners of the box and keeps a screen rectangle around those in
            // front of the camera.
            for (int sx = -1; sx <= 1; sx += 2)
                for (int sy = -1; sy <= 1; sy += 2)
                    for (int sz = -1; sz <= 1; sz += 2)
                    {
                        Vector3 corner = center + Vector3.Scale(extents, new Vector3(sx, sy, sz));
                        Vector3 screen = worldCamera.WorldToScreenPoint(corner);
                        // Corners behind the camera project unreliably and are skipped; if all are
                        // behind, there is no rectangle.
                        if (screen.z <= 0f)
                            continue;
                        hasPoint = true;
                        minX = Mathf.Min(minX, screen.x);
                        minY = Mathf.Min(minY, screen.y);
                        maxX = Mathf.Max(maxX, screen.x);
                        maxY = Mathf.Max(maxY, screen.y);
                    }
            if (!hasPoint)
                return false;
            screenRect = Rect.MinMaxRect(minX, minY, maxX, maxY);
            // Rectangles at or under 0.01 pixels on either axis report failure, so degenerate
            // projections never count as hits.
            return screenRect.width > 0.01f && screenRect.height > 0.01f;
        }

        private (int SortingLayerValue, int SortingOrder) ResolveTargetRenderDepth()
        {
            GameObject go = targetObject;
            if (go == null)
                return (0, 0);

            Renderer[] renderers = go.GetComponentsInChildren<Renderer>(true);
            bool hasRenderer = false;
            int layer = 0;
            int order = 0;
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer candidate = renderers[i];
                if (candidate == null || !candidate.enabled || !candidate.gameObject.activeInHierarchy)
                    continue;

                int candidateLayer = SortingLayer.GetLayerValueFromID(candidate.sortingLayerID);
                // Keeps the highest sorting-layer value, then the highest order within that layer,
                // i.e. the renderer drawn on top.
                if (!hasRenderer || candidateLayer > layer || (candidateLayer == layer && candidate.sortingOrder > order))
                {
                    hasRenderer = true;
                    layer = candidateLayer;
                    order = candidate.sortingOrder;
                }
            }

            return (layer, order);
        }

        private Vector2 ResolveCircleCenterOffset()
        {
            if (directionBackground == null)
            {
                return Vector2.zero;
            }

            EnemyOffscreenPinGraphic pinGraphic = directionBackground.GetComponent<EnemyOffscreenPinGraphic>();
            // Without the pin graphic component the icon sits at the background's origin.
            return pinGraphic != null ? pinGraphic.CircleCenterLocalOffset : Vector2.zero;
        }

        private Vector2 ResolveIndicatorSize()
        {
            Vector2 size = rootRect != null ? rootRect.rect.size : Vector2.zero;
            // Before layout has run, rect size can be zero, so sizeDelta is used instead; a
            // missing root still yields zero.
            if (size.sqrMagnitude <= 1e-6f && rootRect != null)
            {
                size = rootRect.sizeDelta;
            }

            return size;
        }

        private void ResolveReferences()
        {
            if (rootRect == null)
            {
                rootRect = transform as RectTransform;
            }

            if (visibilityGroup == null)
            {
                visibilityGroup = GetComponent<CanvasGroup>();
            }

            if (directionBackground == null)
            {
                // Missing serialized references are recovered from children with these exact
                // names; renaming them breaks the lookup.
                Transform background = transform.Find("DirectionBackground");
                if (background != null)
                {
                    directionBackground = background as RectTransform;
                }
            }

            if (plantIcon == null)
            {
                Transform icon = transform.Find("PlantIcon");
                if (icon != null)
                {
                    plantIcon = icon.GetComponent<Image>();
                }
            }
        }

        private void SetVisible(bool visible)
        {
            // isVisible is recorded first so the input hit tests, which ignore hidden views, match
            // what the player sees.
            isVisible = visible;
            if (visibilityGroup != null)
            {
                // With a CanvasGroup, hiding only fades and blocks input, so children stay active
                // and their rects remain measurable.
                visibilityGroup.alpha = visible ? 1f : 0f;
                visibilityGroup.interactable = visible;
                visibilityGroup.blocksRaycasts = visible;
                return;
            }

            if (directionBackground != null)
            {
                directionBackground.gameObject.SetActive(visible);
            }

            if (plantIcon != null)
            {
                // Without a CanvasGroup, children are toggled instead; the icon shows only when a
                // sprite is assigned.
                plantIcon.gameObject.SetActive(visible && plantIcon.sprite != null);
            }
        }

        private void OnValidate()
        {
            // Runs in the editor so serialized references are filled in and the icon stays
            // clickable without entering play mode.
            ResolveReferences();
            if (plantIcon != null)
            {
                plantIcon.raycastTarget = true;
            }
        }
    }
}
