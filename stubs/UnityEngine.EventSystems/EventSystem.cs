// Stand-in for UnityEngine.EventSystems.EventSystem and BaseRaycaster: selection, raycasts over the UI and the input module's update.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public abstract class BaseRaycaster : UIBehaviour
    {
        private static readonly List<BaseRaycaster> s_Raycasters = new List<BaseRaycaster>();

        internal static List<BaseRaycaster> All => s_Raycasters;

        internal abstract void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList);

        internal abstract Camera eventCamera { get; }

        private protected override void OnEnable()
        {
            base.OnEnable();
            if (!s_Raycasters.Contains(this))
                s_Raycasters.Add(this);
        }

        protected override void OnDisable()
        {
            s_Raycasters.Remove(this);
            base.OnDisable();
        }
    }

    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> s_Systems = new List<EventSystem>();

        [System.NonSerialized] private GameObject m_CurrentSelected;
        [System.NonSerialized] private bool m_SelectionGuard;
        [System.NonSerialized] private BaseInputModule m_CurrentInputModule;
        [System.NonSerialized] private BaseEventData m_DummyData;

        [SerializeField] private bool m_sendNavigationEvents = true;
        [SerializeField] private int m_DragThreshold = 10;

        public static EventSystem current
        {
            get
            {
                s_Systems.RemoveAll(s => s == null);
                return s_Systems.Count > 0 ? s_Systems[0] : null;
            }
            set
            {
                // A value not in the list is ignored silently here; Unity logs an error for an
                // unknown event system instead.
                int index = s_Systems.IndexOf(value);
                if (index > 0)
                {
                    s_Systems.RemoveAt(index);
                    s_Systems.Insert(0, value);
                }
            }
        }

        internal bool sendNavigationEvents
        {
            get => m_sendNavigationEvents;
            set => m_sendNavigationEvents = value;
        }

        internal int pixelDragThreshold
        {
            get => m_DragThreshold;
            set => m_DragThreshold = value;
        }

        public GameObject currentSelectedGameObject => m_CurrentSelected;

        internal bool alreadySelecting => m_SelectionGuard;

        private BaseEventData baseEventDataCache => m_DummyData ??= new BaseEventData(this);

        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, baseEventDataCache);

        internal void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (m_SelectionGuard)
            {
                Debug.LogError("Attempting to select " + selected + "while already selecting an object.");
                return;
            }

            m_SelectionGuard = true;
            try
            {
                if (selected == m_CurrentSelected)
                    return;
                ExecuteEvents.Execute(m_CurrentSelected, pointer, ExecuteEvents.deselectHandler);
                m_CurrentSelected = selected;
                ExecuteEvents.Execute(m_CurrentSelected, pointer, ExecuteEvents.selectHandler);
            }
            finally
            {
                m_SelectionGuard = false;
            }
        }

        public bool IsPointerOverGameObject() => IsPointerOverGameObject(-1);

        public bool IsPointerOverGameObject(int pointerId)
        {
            // Unity answers false while no input module is current; this stub first tries to pick
            // one through UpdateModules.
            if (m_CurrentInputModule == null)
                UpdateModules();
            return m_CurrentInputModule != null && m_CurrentInputModule.IsPointerOverGameObject(pointerId);
        }

        /// <summary>Host side: the object `press` and `drag` name, taken as under the pointer over whatever covers it; null raycasts the graphics under the pointer.</summary>
        public static GameObject pointerTarget { get; set; }

        /// <summary>Every raycast target under the pointer, the top-most first.</summary>
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            // Unity has no such override: with a target set, no raycaster runs, and the one result
            // leaves distance, depth, sortingLayer and sortingOrder at zero.
            if (pointerTarget != null)
            {
                raycastResults.Add(new RaycastResult { gameObject = pointerTarget, module = pointerTarget.GetComponentInParent<BaseRaycaster>(), screenPosition = eventData.position });
                return;
            }
            BaseRaycaster.All.RemoveAll(r => r == null);
            foreach (BaseRaycaster module in BaseRaycaster.All.ToArray())
            {
                if (module == null || !module.IsActive())
                    continue;
                module.Raycast(eventData, raycastResults);
            }
            UnityEngine.UI.GraphicRaycaster.RaycastUnownedGraphics(eventData, raycastResults);
            raycastResults.Sort(RaycastComparer);
        }

        /// <summary>
        /// This comparer is simpler than Unity's, which first weighs raycaster priorities and
        /// camera depth and compares sorting layers by layer value rather than by raw id.
        /// </summary>
        private static int RaycastComparer(RaycastResult lhs, RaycastResult rhs)
        {
            if (lhs.sortingLayer != rhs.sortingLayer)
                return rhs.sortingLayer.CompareTo(lhs.sortingLayer);
            if (lhs.sortingOrder != rhs.sortingOrder)
                return rhs.sortingOrder.CompareTo(lhs.sortingOrder);
            if (lhs.depth != rhs.depth)
                return rhs.depth.CompareTo(lhs.depth);
            if (!Mathf.Approximately(lhs.distance, rhs.distance))
                return lhs.distance.CompareTo(rhs.distance);
            return lhs.index.CompareTo(rhs.index);
        }

        internal void UpdateModules()
        {
            if (m_CurrentInputModule != null && m_CurrentInputModule.IsActive())
                return;
            m_CurrentInputModule = null;
            foreach (BaseInputModule module in GetComponents<BaseInputModule>())
            {
                if (module != null && module.IsActive() && module.IsModuleSupported())
                {
                    m_CurrentInputModule = module;
                    m_CurrentInputModule.ActivateModule();
                    break;
                }
            }
        }

        private protected override void OnEnable()
        {
            base.OnEnable();
            if (!s_Systems.Contains(this))
                s_Systems.Add(this);
        }

        protected override void OnDisable()
        {
            if (m_CurrentInputModule != null)
            {
                m_CurrentInputModule.DeactivateModule();
                m_CurrentInputModule = null;
            }
            s_Systems.Remove(this);
            base.OnDisable();
        }

        private protected virtual void Update()
        {
            if (current != this)
                return;
            UpdateModules();
            if (m_CurrentInputModule != null)
            {
                m_CurrentInputModule.UpdateModule();
                m_CurrentInputModule.Process();
            }
        }

        public override string ToString() => "<b>Selected:</b>" + currentSelectedGameObject;
    }
}
