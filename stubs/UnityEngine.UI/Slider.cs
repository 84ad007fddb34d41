// Stand-in for UnityEngine.UI.Slider: a clamped value with its change event, set by pointer or code.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Slider : Selectable, IDragHandler, IInitializePotentialDragHandler, ICanvasElement
    {
        internal enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }

        [Serializable]
        public class SliderEvent : UnityEvent<float> { }

        [SerializeField] private Direction m_Direction = Direction.LeftToRight;
        [SerializeField] private float m_MinValue;
        [SerializeField] private float m_MaxValue = 1f;
        [SerializeField] private bool m_WholeNumbers;
        [SerializeField] private protected float m_Value;
        [SerializeField] private SliderEvent m_OnValueChanged = new SliderEvent();

        public float minValue
        {
            get => m_MinValue;
            set
            {
                m_MinValue = value;
                Set(m_Value);
            }
        }

        public float maxValue
        {
            get => m_MaxValue;
            set
            {
                m_MaxValue = value;
                Set(m_Value);
            }
        }

        public bool wholeNumbers
        {
            get => m_WholeNumbers;
            set
            {
                m_WholeNumbers = value;
                Set(m_Value);
            }
        }

        public virtual float value
        {
            get => wholeNumbers ? Mathf.Round(m_Value) : m_Value;
            set => Set(value);
        }

        internal float normalizedValue
        {
            get => Mathf.Approximately(minValue, maxValue) ? 0f : Mathf.InverseLerp(minValue, maxValue, value);
            set => this.value = Mathf.Lerp(minValue, maxValue, value);
        }

        public SliderEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }

        public virtual void SetValueWithoutNotify(float input) => Set(input, false);

        /// <summary>
        /// Unlike Unity, which calls Mathf.Clamp(input, minValue, maxValue) directly, this sorts
        /// the bounds first. With minValue 1, maxValue 0 and input 0.5, Unity gives 1 and this stub
        /// keeps 0.5.
        /// </summary>
        private float ClampValue(float input)
        {
            float low = Mathf.Min(minValue, maxValue);
            float high = Mathf.Max(minValue, maxValue);
            float clamped = Mathf.Clamp(input, low, high);
            if (wholeNumbers)
                clamped = Mathf.Round(clamped);
            return clamped;
        }

        /// <summary>
        /// Unity also updates the fill and handle rectangles here, which this stub lacks.
        /// </summary>
        private protected virtual void Set(float input, bool sendCallback = true)
        {
            float newValue = ClampValue(input);
            if (m_Value == newValue)
                return;
            m_Value = newValue;
            if (sendCallback)
                m_OnValueChanged.Invoke(newValue);
        }

        private protected override void OnEnable()
        {
            base.OnEnable();
            Set(m_Value, false);
        }

        private bool reverseValue => m_Direction == Direction.RightToLeft || m_Direction == Direction.TopToBottom;

        private int axis => m_Direction == Direction.LeftToRight || m_Direction == Direction.RightToLeft ? 0 : 1;

        /// <summary>
        /// This stub maps the pointer across the slider's own rectangle, unlike Unity, which uses
        /// the handle or fill container and keeps the offset from where the handle was grabbed.
        /// </summary>
        private void UpdateDrag(PointerEventData eventData)
        {
            RectTransform clickRect = transform as RectTransform;
            if (clickRect == null)
                return;
            Vector2[] corners = GraphicRaycaster.ScreenCorners(clickRect, eventData.pressEventCamera);
            float from = axis == 0 ? corners[0].x : corners[0].y;
            float to = axis == 0 ? corners[2].x : corners[2].y;
            float position = axis == 0 ? eventData.position.x : eventData.position.y;
            if (Mathf.Approximately(from, to))
                return;
            float normalized = Mathf.Clamp01((position - from) / (to - from));
            normalizedValue = reverseValue ? 1f - normalized : normalized;
        }

        private bool MayDrag(PointerEventData eventData) =>
            IsActive() && IsInteractable() && (eventData == null || eventData.button == PointerEventData.InputButton.Left);

        public override void OnPointerDown(PointerEventData eventData)
        {
            if (!MayDrag(eventData))
                return;
            base.OnPointerDown(eventData);
            if (eventData != null)
                UpdateDrag(eventData);
        }

        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!MayDrag(eventData))
                return;
            UpdateDrag(eventData);
        }

        public virtual void OnInitializePotentialDrag(PointerEventData eventData) => eventData.useDragThreshold = false;

        public virtual void Rebuild(CanvasUpdate executing) { }

        public virtual void LayoutComplete() { }

        public virtual void GraphicUpdateComplete() { }

        Transform ICanvasElement.transform => transform;
    }
}
