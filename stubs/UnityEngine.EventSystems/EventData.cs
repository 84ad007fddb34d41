// Stand-in for UnityEngine.EventSystems event data: BaseEventData, PointerEventData, RaycastResult.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public abstract class AbstractEventData
    {
        private protected bool m_Used;

        internal virtual bool used => m_Used;

        public virtual void Reset() => m_Used = false;

        public virtual void Use() => m_Used = true;
    }

    public class BaseEventData : AbstractEventData
    {
        /// <summary>
        /// The event system is dropped here; Unity's BaseEventData keeps it and reaches
        /// currentInputModule and selectedObject through it.
        /// </summary>
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem)
        {
            eligibleForClick = false;
            pointerId = -1;
            position = Vector2.zero;
            delta = Vector2.zero;
            pressPosition = Vector2.zero;
            clickTime = 0f;
            clickCount = 0;
            scrollDelta = Vector2.zero;
            useDragThreshold = true;
            dragging = false;
            button = InputButton.Left;
        }

        internal List<GameObject> hovered = new List<GameObject>();

        public GameObject pointerEnter { get; set; }

        private GameObject m_PointerPress;

        internal GameObject lastPress { get; private set; }

        internal GameObject rawPointerPress { get; set; }

        public GameObject pointerDrag { get; set; }

        internal GameObject pointerClick { get; set; }

        public RaycastResult pointerCurrentRaycast { get; set; }

        public RaycastResult pointerPressRaycast { get; set; }

        internal bool eligibleForClick { get; set; }

        public int pointerId { get; set; }

        public Vector2 position { get; set; }

        internal Vector2 delta { get; set; }

        internal Vector2 pressPosition { get; set; }

        internal float clickTime { get; set; }

        public int clickCount { get; set; }

        public Vector2 scrollDelta { get; set; }

        public bool useDragThreshold { get; set; }

        internal bool dragging { get; set; }

        public InputButton button { get; set; }

        public Camera enterEventCamera => pointerCurrentRaycast.module == null ? null : pointerCurrentRaycast.module.eventCamera;

        public Camera pressEventCamera => pointerPressRaycast.module == null ? null : pointerPressRaycast.module.eventCamera;

        public GameObject pointerPress
        {
            get => m_PointerPress;
            set
            {
                if (m_PointerPress == value)
                    return;
                lastPress = m_PointerPress;
                m_PointerPress = value;
            }
        }

        internal bool IsPointerMoving() => delta.sqrMagnitude > 0f;

        public override string ToString() => $"<b>Position</b>: {position}\n<b>delta</b>: {delta}\n<b>pointerEnter</b>: {pointerEnter}\n<b>pointerPress</b>: {pointerPress}\n<b>pointerDrag</b>: {pointerDrag}";
    }

    public struct RaycastResult
    {
        private GameObject m_GameObject;

        public GameObject gameObject
        {
            get => m_GameObject;
            set => m_GameObject = value;
        }

        public BaseRaycaster module;
        [SerializeField] internal float distance;
        [SerializeField] internal float index;
        [SerializeField] internal int depth;
        [SerializeField] internal int sortingLayer;
        [SerializeField] internal int sortingOrder;
        [SerializeField] internal Vector3 worldPosition;
        [SerializeField] internal Vector2 screenPosition;

        public override string ToString() => gameObject == null ? "" : $"Name: {gameObject.name}\nmodule: {module}\ndistance: {distance}\ndepth: {depth}";
    }
}
