/*
 * Lets the player place and rotate a fragment inside a workspace: dragging moves its center to the
 * pointer, scrolling turns it in fixed steps. The state is a position normalized to the workspace
 * rect plus a rotation in degrees, and every change goes through SetState, which wraps the
 * rotation, clamps the position so the rotated fragment's bounding box stays inside the workspace,
 * updates the RectTransform and may raise Changed. Drag and scroll are ignored while the tutorial
 * gate is closed.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Fenberio.UI
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Plant Graft Fragment Manipulator")]
    public sealed class PlantGraftFragmentManipulator : MonoBehaviour, IDragHandler, IScrollHandler
    {
        [SerializeField] private RectTransform fragment;
        [SerializeField] private RectTransform workspace;
        /// <summary>
        /// Degrees per scroll event; only the scroll direction matters, not its size.
        /// </summary>
        [SerializeField, Min(1f)] private float scrollRotationStep = 10f;

        /// <summary>
        /// Starts at the workspace center.
        /// </summary>
        public Vector2 NormalizedPosition { get; private set; } = Vector2.one * 0.5f;
        public float Rotation { get; private set; }
        /// <summary>
        /// Receives the clamped position and the wrapped rotation.
        /// </summary>
        public event Action<Vector2, float> Changed;

        /// <summary>
        /// Nothing moves until the next SetState call.
        /// </summary>
        public void ConfigureReferences(RectTransform fragmentRect, RectTransform workspaceRect)
        {
            fragment = fragmentRect;
            workspace = workspaceRect;
        }

        /// <summary>
        /// Centered and unrotated, with listeners notified.
        /// </summary>
        public void ResetTransform()
        {
            SetState(Vector2.one * 0.5f, 0f, true);
        }

        public void SetRotation(float value)
        {
            SetState(NormalizedPosition, value, true);
        }

        /// <summary>
        /// Rotation is wrapped first because the clamp margins depend on it.
        /// </summary>
        public void SetState(Vector2 normalizedPosition, float rotation, bool notify)
        {
            // Wraps into [-180, 180): 190 becomes -170 and 180 becomes -180.
            Rotation = Mathf.Repeat(rotation + 180f, 360f) - 180f;
            Vector2 halfExtents = GetNormalizedHalfExtents(Rotation);
            // Example: a half extent of 0.1 keeps x within 0.1..0.9; a fragment wider than the
            // workspace is capped at 0.5, pinning it to the center.
            NormalizedPosition = new Vector2(
                Mathf.Clamp(normalizedPosition.x, halfExtents.x, 1f - halfExtents.x),
                Mathf.Clamp(normalizedPosition.y, halfExtents.y, 1f - halfExtents.y));
            ApplyVisual();
            if (notify)
            {
                Changed?.Invoke(NormalizedPosition, Rotation);
            }
        }

        /// <summary>
        /// The fragment's center jumps to the pointer, not to an offset from where it was grabbed;
        /// rotation is kept.
        /// </summary>
        public void OnDrag(PointerEventData eventData)
        {
            if (!Tutorials.TutorialSecondaryInteractionGate.AllowsSecondaryInteraction)
            {
                return;
            }

            if (workspace == null || fragment == null)
            {
                return;
            }

            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                workspace,
                eventData.position,
                eventData.pressEventCamera,
                out Vector2 localPoint))
            {
                return;
            }

            Rect rect = workspace.rect;
            Vector2 normalized = new Vector2(
                Mathf.InverseLerp(rect.xMin, rect.xMax, localPoint.x),
                Mathf.InverseLerp(rect.yMin, rect.yMax, localPoint.y));
            SetState(normalized, Rotation, true);
        }

        public void OnScroll(PointerEventData eventData)
        {
            if (!Tutorials.TutorialSecondaryInteractionGate.AllowsSecondaryInteraction)
            {
                return;
            }

            // Horizontal-only scrolling is ignored.
            if (eventData.scrollDelta.y == 0f)
            {
                return;
            }

            SetState(
                NormalizedPosition,
                Rotation + Mathf.Sign(eventData.scrollDelta.y) * scrollRotationStep,
                true);
        }

        /// <summary>
        /// Center anchors and pivot make anchoredPosition place the fragment's center; with a
        /// workspace rect from -200 to 200, x 0.25 gives -100.
        /// </summary>
        private void ApplyVisual()
        {
            if (fragment == null || workspace == null)
            {
                return;
            }

            Rect rect = workspace.rect;
            fragment.anchorMin = fragment.anchorMax = Vector2.one * 0.5f;
            fragment.pivot = Vector2.one * 0.5f;
            fragment.anchoredPosition = new Vector2(
                Mathf.Lerp(rect.xMin, rect.xMax, NormalizedPosition.x),
                Mathf.Lerp(rect.yMin, rect.yMax, NormalizedPosition.y));
            fragment.localRotation = Quaternion.Euler(0f, 0f, Rotation);
        }

        /// <summary>
        /// Measures the axis-aligned box around the rotated fragment as half fractions of the
        /// workspace. Example: a 100x50 fragment at 90 degrees covers about 50x100; in a 400x200
        /// workspace that is (0.0625, 0.25). Missing references or an empty workspace give zero, so
        /// only the 0..1 range applies.
        /// </summary>
        private Vector2 GetNormalizedHalfExtents(float rotation)
        {
            if (fragment == null || workspace == null)
            {
                return Vector2.zero;
            }

            Rect fragmentRect = fragment.rect;
            Rect workspaceRect = workspace.rect;
            if (workspaceRect.width <= 0f || workspaceRect.height <= 0f)
            {
                return Vector2.zero;
            }

            float radians = rotation * Mathf.Deg2Rad;
            float sin = Mathf.Abs(Mathf.Sin(radians));
            float cos = Mathf.Abs(Mathf.Cos(radians));
            float rotatedWidth = cos * fragmentRect.width + sin * fragmentRect.height;
            float rotatedHeight = sin * fragmentRect.width + cos * fragmentRect.height;
            return new Vector2(
                Mathf.Min(0.5f, rotatedWidth / workspaceRect.width * 0.5f),
                Mathf.Min(0.5f, rotatedHeight / workspaceRect.height * 0.5f));
        }
    }
}
