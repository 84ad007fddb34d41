// Stand-in for UnityEngine.UI.ScrollRect: a content rect moved inside a viewport by drag, scroll wheel or normalized position.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class ScrollRect : UIBehaviour, IInitializePotentialDragHandler, IBeginDragHandler, IEndDragHandler, IDragHandler, IScrollHandler, ICanvasElement
    {
        internal enum MovementType { Unrestricted, Elastic, Clamped }

        [Serializable]
        internal class ScrollRectEvent : UnityEvent<Vector2> { }

        [SerializeField] private RectTransform m_Content;
        [SerializeField] private bool m_Horizontal = true;
        [SerializeField] private bool m_Vertical = true;
        /// <summary>
        /// There is no LateUpdate here, so Elastic moves like Unrestricted, and m_Velocity is only
        /// ever cleared. Unity's ScrollRect springs the content back and applies inertia each
        /// frame.
        /// </summary>
        [SerializeField] private MovementType m_MovementType = MovementType.Elastic;
        [SerializeField] private float m_ScrollSensitivity = 1f;
        [SerializeField] private RectTransform m_Viewport;
        [SerializeField] private ScrollRectEvent m_OnValueChanged = new ScrollRectEvent();

        [NonSerialized] private Vector2 m_Velocity;
        [NonSerialized] private bool m_Dragging;
        private Vector2 m_PointerStartLocalCursor;
        private Vector2 m_ContentStartPosition;
        public RectTransform viewport { get => m_Viewport; set => m_Viewport = value; }

        private protected RectTransform viewRect => m_Viewport != null ? m_Viewport : transform as RectTransform;

        /// <summary>Content and view extents along one axis, in the view's local space.</summary>
        private bool GetExtents(int axis, out float contentMin, out float contentSize, out float viewMin, out float viewSize)
        {
            contentMin = contentSize = viewMin = viewSize = 0f;
            RectTransform view = viewRect;
            if (m_Content == null || view == null)
                return false;
            Rect viewBounds = view.rect;
            Vector3[] corners = new Vector3[4];
            m_Content.GetWorldCorners(corners);
            float min = float.MaxValue, max = float.MinValue;
            for (int i = 0; i < 4; i++)
            {
                Vector3 local = view.InverseTransformPoint(corners[i]);
                float v = axis == 0 ? local.x : local.y;
                min = Mathf.Min(min, v);
                max = Mathf.Max(max, v);
            }
            contentMin = min;
            contentSize = max - min;
            viewMin = axis == 0 ? viewBounds.xMin : viewBounds.yMin;
            viewSize = axis == 0 ? viewBounds.width : viewBounds.height;
            return true;
        }

        private float GetNormalized(int axis)
        {
            if (!GetExtents(axis, out float contentMin, out float contentSize, out float viewMin, out float viewSize))
                return 0f;
            if (contentSize <= viewSize)
                return viewMin > contentMin ? 1f : 0f;
            return (viewMin - contentMin) / (contentSize - viewSize);
        }

        private void SetNormalized(float value, int axis)
        {
            if (!GetExtents(axis, out float contentMin, out float contentSize, out float viewMin, out float viewSize))
                return;
            float hidden = contentSize - viewSize;
            float newContentMin = viewMin - value * hidden;
            float delta = newContentMin - contentMin;
            if (Mathf.Abs(delta) < 0.0001f)
                return;
            Vector3 localPosition = m_Content.localPosition;
            if (axis == 0)
                localPosition.x += delta;
            else
                localPosition.y += delta;
            m_Content.localPosition = localPosition;
            m_Velocity = axis == 0 ? new Vector2(0f, m_Velocity.y) : new Vector2(m_Velocity.x, 0f);
            m_OnValueChanged.Invoke(normalizedPosition);
        }

        internal Vector2 normalizedPosition
        {
            get => new Vector2(horizontalNormalizedPosition, verticalNormalizedPosition);
            set
            {
                SetNormalized(value.x, 0);
                SetNormalized(value.y, 1);
            }
        }

        internal float horizontalNormalizedPosition
        {
            get => GetNormalized(0);
            set => SetNormalized(value, 0);
        }

        public float verticalNormalizedPosition
        {
            get => GetNormalized(1);
            set => SetNormalized(value, 1);
        }

        private protected virtual void SetContentAnchoredPosition(Vector2 position)
        {
            if (m_Content == null)
                return;
            Vector2 current = m_Content.anchoredPosition;
            if (!m_Horizontal)
                position.x = current.x;
            if (!m_Vertical)
                position.y = current.y;
            if (position.x == current.x && position.y == current.y)
                return;
            m_Content.anchoredPosition = position;
            if (m_MovementType == MovementType.Clamped)
                ClampContent();
            // onValueChanged fires at once on each move. Unity fires it from LateUpdate, once per
            // frame in which the content or view changed.
            m_OnValueChanged.Invoke(normalizedPosition);
        }

        private void ClampContent()
        {
            for (int axis = 0; axis < 2; axis++)
            {
                float n = GetNormalized(axis);
                if (n < 0f || n > 1f)
                {
                    bool notify = false;
                    SetNormalizedSilently(Mathf.Clamp01(n), axis, ref notify);
                }
            }
        }

        private void SetNormalizedSilently(float value, int axis, ref bool changed)
        {
            if (!GetExtents(axis, out float contentMin, out float contentSize, out float viewMin, out float viewSize))
                return;
            float delta = viewMin - value * (contentSize - viewSize) - contentMin;
            if (contentSize <= viewSize)
                delta = viewMin - contentMin;
            Vector3 localPosition = m_Content.localPosition;
            if (axis == 0)
                localPosition.x += delta;
            else
                localPosition.y += delta;
            m_Content.localPosition = localPosition;
            changed = true;
        }

        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive() || m_Content == null)
                return;
            Vector2 delta = data.scrollDelta;
            delta.y *= -1;
            if (m_Vertical && !m_Horizontal)
            {
                if (Mathf.Abs(delta.x) > Mathf.Abs(delta.y))
                    delta.y = delta.x;
                delta.x = 0;
            }
            if (m_Horizontal && !m_Vertical)
            {
                if (Mathf.Abs(delta.y) > Mathf.Abs(delta.x))
                    delta.x = delta.y;
                delta.y = 0;
            }
            Vector2 position = m_Content.anchoredPosition;
            position += delta * m_ScrollSensitivity;
            SetContentAnchoredPosition(position);
        }

        public virtual void OnInitializePotentialDrag(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left)
                m_Velocity = Vector2.zero;
        }

        public virtual void OnBeginDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || m_Content == null)
                return;
            m_PointerStartLocalCursor = eventData.position;
            m_ContentStartPosition = m_Content.anchoredPosition;
            m_Dragging = true;
        }

        public virtual void OnEndDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left)
                return;
            m_Dragging = false;
        }

        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!m_Dragging || eventData.button != PointerEventData.InputButton.Left || !IsActive() || m_Content == null)
                return;
            // Unity converts the pointer into the viewport's local space with the event camera,
            // and it damps drags past the bounds when Elastic. This stub only divides the screen
            // delta by the canvas scale.
            Canvas c = GetComponentInParent<Canvas>();
            float scale = c != null && c.scaleFactor > 0f ? c.scaleFactor : 1f;
            Vector2 pointerDelta = (eventData.position - m_PointerStartLocalCursor) / scale;
            SetContentAnchoredPosition(m_ContentStartPosition + pointerDelta);
        }

        protected override void OnDisable()
        {
            m_Dragging = false;
            m_Velocity = Vector2.zero;
            base.OnDisable();
        }

        /// <summary>
        /// These are empty here. Unity's Rebuild updates the bounds and scrollbars after layout.
        /// </summary>
        public virtual void Rebuild(CanvasUpdate executing) { }

        public virtual void LayoutComplete() { }

        public virtual void GraphicUpdateComplete() { }

        Transform ICanvasElement.transform => transform;
    }
}
