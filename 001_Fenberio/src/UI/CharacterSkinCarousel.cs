/*
 * Drives a skin picker by moving the anchored positions of a content RectTransform and an
 * indicator, measured against rest positions captured in Configure or Bind. EventSystem drag
 * callbacks end in AnimateTransition, and a committed swipe calls SelectRelativeSkin on the
 * selection view with +1 or -1. Clicks go through AnimateClickedSelection, whose two-phase
 * coroutine calls the caller's commit action at the end. Every new animation stops the previous
 * one, so only one coroutine is tracked in transitionRoutine. The transitioning flag blocks new
 * drags until that coroutine finishes or RefreshAfterRebuild or OnDisable resets everything.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Fenberio.UI
{
    // Horizontal skin carousel. A drag moves the content root; a large enough
    // drag commits a relative selection, a small one springs back. A click
    // moves the selection indicator to the item, then centres the item while
    // the indicator returns to its rest position.
    [AddComponentMenu("Fenberio/UI/Character Skin Carousel")]
    [DisallowMultipleComponent]
    public sealed class CharacterSkinCarousel :
        MonoBehaviour,
        IInitializePotentialDragHandler,
        IBeginDragHandler,
        IDragHandler,
        IEndDragHandler
    {
        /// <summary>
        /// Value stamped into layoutVersion by Configure; Bind leaves layoutVersion unchanged.
        /// </summary>
        public const int CurrentLayoutVersion = 2;

        [SerializeField]
        private CharacterAppearanceSelectionView selectionView;

        [SerializeField]
        private RectTransform contentRoot;

        [SerializeField]
        private RectTransform selectionIndicator;

        [SerializeField]
        [HideInInspector]
        private int layoutVersion;

        /// <summary>
        /// Minimum horizontal pointer travel, in the carousel's local units, for a released drag to
        /// change the skin; shorter drags spring back.
        /// </summary>
        [SerializeField, Min(1f)]
        private float swipeThreshold = 44f;

        /// <summary>
        /// Caps how far the content follows the pointer during a drag; it does not cap the travel
        /// that is compared with swipeThreshold on release.
        /// </summary>
        [SerializeField, Min(1f)]
        private float dragTravelLimit = 120f;

        /// <summary>
        /// Distance the content slides on a committed swipe, one item to the left or right.
        /// </summary>
        [SerializeField, Min(1f)]
        private float itemStride = 104f;

        [SerializeField, Min(0.01f)]
        private float transitionDuration = 0.14f;

        [SerializeField, Min(0.01f)]
        private float indicatorTravelDuration = 0.12f;

        [SerializeField, Min(0.01f)]
        private float clickCenterDuration = 0.18f;

        /// <summary>
        /// Pointer position at drag start in the carousel's own local space; all drag travel is
        /// measured from it.
        /// </summary>
        private Vector2 pressLocalPosition;
        private Vector2 contentRestPosition;
        private Vector2 indicatorRestPosition;
        private bool dragging;
        /// <summary>
        /// True while a transition or click coroutine runs; OnBeginDrag ignores new drags while it
        /// is set.
        /// </summary>
        private bool transitioning;
        private Coroutine transitionRoutine;

        public CharacterAppearanceSelectionView SelectionView => selectionView;

        public RectTransform ContentRoot => contentRoot;

        public RectTransform SelectionIndicator => selectionIndicator;

        public int LayoutVersion => layoutVersion;

        public void Configure(
            CharacterAppearanceSelectionView valueSelectionView,
            RectTransform valueContentRoot,
            RectTransform valueSelectionIndicator = null)
        {
            selectionView = valueSelectionView;
            contentRoot = valueContentRoot;
            if (valueSelectionIndicator != null)
            {
                // A null indicator argument keeps the previously assigned indicator.
                selectionIndicator = valueSelectionIndicator;
            }
            layoutVersion = CurrentLayoutVersion;
            CaptureRestPositions();
        }

        public void Bind(CharacterAppearanceSelectionView valueSelectionView)
        {
            if (valueSelectionView != null)
            {
                selectionView = valueSelectionView;
            }
            // Bind re-captures the rest positions but leaves the content and indicator references
            // as they are.
            CaptureRestPositions();
        }

        public bool AnimateClickedSelection(
            RectTransform clickedItem,
            System.Action commitSelection)
        {
            if (clickedItem == null ||
                contentRoot == null ||
                selectionIndicator == null ||
                commitSelection == null)
            {
                return false;
            }

            // A running drag or click animation is cut off where it is, without its commit.
            if (transitionRoutine != null)
            {
                StopCoroutine(transitionRoutine);
            }
            transitionRoutine = StartCoroutine(
                AnimateClickedSelectionRoutine(clickedItem, commitSelection));
            // True means the commit action runs only after both animation phases finish; if
            // OnDisable or RefreshAfterRebuild stops the routine first, it never runs.
            return true;
        }

        public void OnInitializePotentialDrag(PointerEventData eventData)
        {
            if (eventData != null)
            {
                // Keeps the EventSystem drag threshold in force, so a small pointer movement stays
                // a click instead of starting a drag.
                eventData.useDragThreshold = true;
            }
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            if (transitioning)
            {
                return;
            }
            // If the pointer can't be mapped into the carousel's rect, no drag starts and OnDrag
            // and OnEndDrag return early.
            if (!TryGetLocalPointer(eventData, out pressLocalPosition))
            {
                return;
            }
            dragging = true;
            // Snaps the content to rest so drag offsets always start from the rest position.
            RestoreContentPosition();
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (!dragging || contentRoot == null)
            {
                return;
            }
            if (!TryGetLocalPointer(eventData, out Vector2 current))
            {
                return;
            }

            // Example: with a limit of 120, a pointer 150 units right of the press point gives a
            // content offset of +120, and a 30-unit move gives +30.
            float travel = Mathf.Clamp(
                current.x - pressLocalPosition.x,
                -dragTravelLimit,
                dragTravelLimit);
            contentRoot.anchoredPosition =
                contentRestPosition + Vector2.right * travel;
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            if (!dragging)
            {
                return;
            }
            dragging = false;

            float travel = 0f;
            // If the release point can't be mapped, travel stays 0 and the content springs back.
            if (TryGetLocalPointer(eventData, out Vector2 current))
            {
                travel = current.x - pressLocalPosition.x;
            }

            // Release uses the raw, unclamped travel. With threshold 44 and stride 104, travel -60
            // gives direction +1 and offset -104, so the content slides left one item and the next
            // skin is selected; travel +20 springs back to 0.
            bool commit =
                Mathf.Abs(travel) >= swipeThreshold &&
                selectionView != null;
            // Dragging left selects +1 and dragging right -1; the content moves opposite to
            // direction so it follows the pointer.
            int direction = travel < 0f ? 1 : -1;
            StartTransition(
                commit ? -direction * itemStride : 0f,
                commit,
                direction);
        }

        /// <summary>
        /// Cancels any drag or animation without running its commit and snaps both rects to the
        /// rest positions already captured; it does not capture new ones.
        /// </summary>
        public void RefreshAfterRebuild()
        {
            dragging = false;
            transitioning = false;
            if (transitionRoutine != null)
            {
                StopCoroutine(transitionRoutine);
            }
            transitionRoutine = null;
            RestoreContentPosition();
            RestoreIndicatorPosition();
        }

        private void OnDisable()
        {
            dragging = false;
            // A coroutine stopped midway never reaches its own reset, so transitioning is cleared
            // here; left set, it would block every later drag.
            transitioning = false;
            if (transitionRoutine != null)
            {
                StopCoroutine(transitionRoutine);
                transitionRoutine = null;
            }
            RestoreContentPosition();
            RestoreIndicatorPosition();
        }

        private IEnumerator AnimateClickedSelectionRoutine(
            RectTransform clickedItem,
            System.Action commitSelection)
        {
            transitioning = true;
            dragging = false;
            // A click during a drag cancels it, and the content starts from its rest position.
            RestoreContentPosition();

            // Move the indicator onto the clicked item while the content root
            // stays at rest.
            Vector2 indicatorStart = selectionIndicator.anchoredPosition;
            Vector2 indicatorAtItem = indicatorStart;
            // Only x changes; the indicator keeps its y position.
            indicatorAtItem.x = GetIndicatorXForItem(clickedItem);
            // Yielding the nested enumerator runs phase one to completion before phase two starts.
            yield return AnimateAnchoredPosition(
                selectionIndicator,
                indicatorStart,
                indicatorAtItem,
                indicatorTravelDuration);

            // Centre the clicked item while the indicator returns to its rest
            // position.
            Vector2 contentStart = contentRoot.anchoredPosition;
            Vector2 contentTarget = contentStart;
            // Phase two starts from the content position restored above, so the centred target
            // does not depend on any earlier drag offset.
            contentTarget.x = GetContentXForCentredItem(clickedItem);
            Vector2 indicatorTarget = indicatorAtItem;
            indicatorTarget.x = indicatorRestPosition.x;

            float elapsed = 0f;
            // The 0.01 s floor keeps elapsed / duration finite.
            float duration = Mathf.Max(0.01f, clickCenterDuration);
            while (elapsed < duration)
            {
                elapsed += Time.unscaledDeltaTime;
                float progress = Mathf.SmoothStep(
                    0f,
                    1f,
                    Mathf.Clamp01(elapsed / duration));
                // The rects are checked every frame because they can be destroyed while the
                // coroutine waits between frames.
                if (contentRoot != null)
                {
                    contentRoot.anchoredPosition = Vector2.LerpUnclamped(
                        contentStart,
                        contentTarget,
                        progress);
                }
                if (selectionIndicator != null)
                {
                    selectionIndicator.anchoredPosition = Vector2.LerpUnclamped(
                        indicatorAtItem,
                        indicatorTarget,
                        progress);
                }
                yield return null;
            }

            if (contentRoot != null)
            {
                // The content is left at the centred position, not at rest; it returns to rest
                // only through another drag or click, RefreshAfterRebuild or OnDisable.
                contentRoot.anchoredPosition = contentTarget;
            }
            if (selectionIndicator != null)
            {
                selectionIndicator.anchoredPosition = indicatorTarget;
            }

            // State is cleared before commitSelection runs, so the callback can start a new
            // animation or call RefreshAfterRebuild without being blocked.
            transitionRoutine = null;
            transitioning = false;
            commitSelection();
        }

        private static IEnumerator AnimateAnchoredPosition(
            RectTransform target,
            Vector2 start,
            Vector2 end,
            float requestedDuration)
        {
            float elapsed = 0f;
            float duration = Mathf.Max(0.01f, requestedDuration);
            while (elapsed < duration)
            {
                elapsed += Time.unscaledDeltaTime;
                float progress = Mathf.SmoothStep(
                    0f,
                    1f,
                    Mathf.Clamp01(elapsed / duration));
                if (target != null)
                {
                    target.anchoredPosition = Vector2.LerpUnclamped(
                        start,
                        end,
                        progress);
                }
                yield return null;
            }
            if (target != null)
            {
                target.anchoredPosition = end;
            }
        }

        private float GetIndicatorXForItem(RectTransform item)
        {
            // The item's rect centre is taken to world space and then into the indicator's parent
            // space, and that x becomes the indicator's new anchored x.
            RectTransform indicatorSpace = selectionIndicator.parent as RectTransform;
            if (indicatorSpace == null)
            {
                // Without a RectTransform parent the indicator keeps its x, so phase one does not
                // move it.
                return selectionIndicator.anchoredPosition.x;
            }

            Vector3 itemWorld = item.TransformPoint(item.rect.center);
            return indicatorSpace.InverseTransformPoint(itemWorld).x;
        }

        private float GetContentXForCentredItem(RectTransform item)
        {
            RectTransform carouselViewport = transform as RectTransform;
            RectTransform contentSpace = contentRoot.parent as RectTransform;
            if (carouselViewport == null || contentSpace == null)
            {
                return contentRoot.anchoredPosition.x;
            }

            Vector3 viewportWorld = carouselViewport.TransformPoint(
                carouselViewport.rect.center);
            Vector3 itemWorld = item.TransformPoint(item.rect.center);
            float viewportX = contentSpace.InverseTransformPoint(viewportWorld).x;
            float itemX = contentSpace.InverseTransformPoint(itemWorld).x;
            // Both centres are compared in the content's parent space, and the content is shifted
            // by the gap between them. Example: content x 0, viewport centre x 0 and item centre x
            // 208 give a target of -208, which moves the item left into the centre.
            return contentRoot.anchoredPosition.x + viewportX - itemX;
        }

        /// <summary>
        /// Whatever offset a rect has at this moment becomes its rest position; a null rect keeps
        /// its previous rest value.
        /// </summary>
        private void CaptureRestPositions()
        {
            if (contentRoot != null)
            {
                contentRestPosition = contentRoot.anchoredPosition;
            }
            if (selectionIndicator != null)
            {
                indicatorRestPosition = selectionIndicator.anchoredPosition;
            }
        }

        private void StartTransition(
            float targetOffset,
            bool commitSelection,
            int direction)
        {
            if (transitionRoutine != null)
            {
                StopCoroutine(transitionRoutine);
            }
            transitionRoutine = StartCoroutine(
                AnimateTransition(targetOffset, commitSelection, direction));
        }

        private IEnumerator AnimateTransition(
            float targetOffset,
            bool commitSelection,
            int direction)
        {
            transitioning = true;
            // Starts from the current position, which after a drag includes the clamped drag
            // offset.
            Vector2 start = contentRoot != null
                ? contentRoot.anchoredPosition
                : contentRestPosition;
            Vector2 target = contentRestPosition + Vector2.right * targetOffset;

            // Unscaled time: selection still works while gameplay is paused.
            float elapsed = 0f;
            float duration = Mathf.Max(0.01f, transitionDuration);
            while (elapsed < duration)
            {
                elapsed += Time.unscaledDeltaTime;
                float progress = Mathf.SmoothStep(
                    0f,
                    1f,
                    Mathf.Clamp01(elapsed / duration));
                if (contentRoot != null)
                {
                    contentRoot.anchoredPosition = Vector2.LerpUnclamped(
                        start,
                        target,
                        progress);
                }
                yield return null;
            }

            if (contentRoot != null)
            {
                contentRoot.anchoredPosition = target;
            }
            transitionRoutine = null;
            transitioning = false;

            // On commit the content stays at its shifted target and the selection view is told to
            // move by direction; otherwise it is set back to rest, the same as a zero offset.
            if (commitSelection && selectionView != null)
            {
                selectionView.SelectRelativeSkin(direction);
            }
            else
            {
                RestoreContentPosition();
            }
        }

        private void RestoreContentPosition()
        {
            if (contentRoot != null)
            {
                contentRoot.anchoredPosition = contentRestPosition;
            }
        }

        private void RestoreIndicatorPosition()
        {
            if (selectionIndicator != null)
            {
                selectionIndicator.anchoredPosition = indicatorRestPosition;
            }
        }

        private bool TryGetLocalPointer(
            PointerEventData eventData,
            out Vector2 localPosition)
        {
            localPosition = Vector2.zero;
            // The pointer is mapped into the carousel's own rect with the press camera, so the
            // press position and the current position share one space.
            RectTransform viewport = transform as RectTransform;
            return
                viewport != null &&
                eventData != null &&
                RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    viewport,
                    eventData.position,
                    eventData.pressEventCamera,
                    out localPosition);
        }
    }
}
