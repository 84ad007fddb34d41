// Stand-in for UnityEngine.EventSystems.BaseInputModule / PointerInputModule / StandaloneInputModule: turns Input's mouse and keys into UI events.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    [RequireComponent(typeof(EventSystem))]
    public abstract class BaseInputModule : UIBehaviour
    {
        [System.NonSerialized] private protected List<RaycastResult> m_RaycastResultCache = new List<RaycastResult>();
        [System.NonSerialized] private BaseEventData m_BaseEventData;
        [System.NonSerialized] private EventSystem m_EventSystem;

        private protected EventSystem eventSystem => m_EventSystem != null ? m_EventSystem : (m_EventSystem = GetComponent<EventSystem>());

        internal abstract void Process();

        internal virtual void UpdateModule() { }

        internal virtual void ActivateModule() { }

        internal virtual void DeactivateModule() { }

        internal virtual bool IsModuleSupported() => true;

        internal virtual bool IsPointerOverGameObject(int pointerId) => false;

        private protected static RaycastResult FindFirstRaycast(List<RaycastResult> candidates)
        {
            foreach (RaycastResult candidate in candidates)
            {
                if (candidate.gameObject != null)
                    return candidate;
            }
            return new RaycastResult();
        }

        private protected virtual BaseEventData GetBaseEventData()
        {
            m_BaseEventData ??= new BaseEventData(eventSystem);
            m_BaseEventData.Reset();
            return m_BaseEventData;
        }

        private protected static GameObject FindCommonRoot(GameObject g1, GameObject g2)
        {
            if (g1 == null || g2 == null)
                return null;
            for (Transform t1 = g1.transform; t1 != null; t1 = t1.parent)
            {
                for (Transform t2 = g2.transform; t2 != null; t2 = t2.parent)
                {
                    if (t1 == t2)
                        return t1.gameObject;
                }
            }
            return null;
        }

        /// <summary>Sends exit to the objects the pointer left and enter to those it entered (each hovered parent once).</summary>
        private protected void HandlePointerExitAndEnter(PointerEventData currentPointerData, GameObject newEnterTarget)
        {
            if (newEnterTarget == null || currentPointerData.pointerEnter == null)
            {
                foreach (GameObject hovered in currentPointerData.hovered.ToArray())
                    ExecuteEvents.Execute(hovered, currentPointerData, ExecuteEvents.pointerExitHandler);
                currentPointerData.hovered.Clear();
                if (newEnterTarget == null)
                {
                    currentPointerData.pointerEnter = null;
                    return;
                }
            }

            if (currentPointerData.pointerEnter == newEnterTarget && newEnterTarget != null)
                return;

            GameObject commonRoot = FindCommonRoot(currentPointerData.pointerEnter, newEnterTarget);
            if (currentPointerData.pointerEnter != null)
            {
                for (Transform t = currentPointerData.pointerEnter.transform; t != null; t = t.parent)
                {
                    if (commonRoot != null && commonRoot.transform == t)
                        break;
                    ExecuteEvents.Execute(t.gameObject, currentPointerData, ExecuteEvents.pointerExitHandler);
                    currentPointerData.hovered.Remove(t.gameObject);
                }
            }

            currentPointerData.pointerEnter = newEnterTarget;
            if (newEnterTarget != null)
            {
                for (Transform t = newEnterTarget.transform; t != null && t.gameObject != commonRoot; t = t.parent)
                {
                    ExecuteEvents.Execute(t.gameObject, currentPointerData, ExecuteEvents.pointerEnterHandler);
                    currentPointerData.hovered.Add(t.gameObject);
                }
            }
        }
    }

    public abstract class PointerInputModule : BaseInputModule
    {
        internal const int kMouseLeftId = -1;
        internal const int kMouseRightId = -2;
        internal const int kMouseMiddleId = -3;

        [System.NonSerialized] private protected Dictionary<int, PointerEventData> m_PointerData = new Dictionary<int, PointerEventData>();

        private protected bool GetPointerData(int id, out PointerEventData data, bool create)
        {
            if (!m_PointerData.TryGetValue(id, out data) && create)
            {
                data = new PointerEventData(eventSystem) { pointerId = id };
                m_PointerData.Add(id, data);
                return true;
            }
            return false;
        }

        private protected PointerEventData GetLastPointerEventData(int id)
        {
            GetPointerData(id, out PointerEventData data, false);
            return data;
        }

        internal override bool IsPointerOverGameObject(int pointerId)
        {
            PointerEventData last = GetLastPointerEventData(pointerId);
            return last != null && last.pointerEnter != null;
        }

        private protected void ClearSelection()
        {
            BaseEventData baseEventData = GetBaseEventData();
            foreach (PointerEventData pointer in m_PointerData.Values)
                HandlePointerExitAndEnter(pointer, null);
            m_PointerData.Clear();
            eventSystem.SetSelectedGameObject(null, baseEventData);
        }

        private protected void DeselectIfSelectionChanged(GameObject currentOverGo, BaseEventData pointerEvent)
        {
            GameObject selectHandlerGO = ExecuteEvents.GetEventHandler<ISelectHandler>(currentOverGo);
            if (selectHandlerGO != eventSystem.currentSelectedGameObject)
                eventSystem.SetSelectedGameObject(null, pointerEvent);
        }

        private static bool ShouldStartDrag(Vector2 pressPos, Vector2 currentPos, float threshold, bool useDragThreshold)
        {
            if (!useDragThreshold)
                return true;
            return (pressPos - currentPos).sqrMagnitude >= threshold * threshold;
        }

        private protected virtual void ProcessMove(PointerEventData pointerEvent)
        {
            // Unity treats a locked cursor (CursorLockMode.Locked) as being over nothing here;
            // this stub ignores Cursor.lockState.
            GameObject target = pointerEvent.pointerCurrentRaycast.gameObject;
            HandlePointerExitAndEnter(pointerEvent, target);
        }

        private protected virtual void ProcessDrag(PointerEventData pointerEvent)
        {
            // Unity also skips dragging while the cursor is locked; this stub does not check
            // Cursor.lockState.
            if (!pointerEvent.IsPointerMoving() || pointerEvent.pointerDrag == null)
                return;

            if (!pointerEvent.dragging && ShouldStartDrag(pointerEvent.pressPosition, pointerEvent.position, eventSystem.pixelDragThreshold, pointerEvent.useDragThreshold))
            {
                ExecuteEvents.Execute(pointerEvent.pointerDrag, pointerEvent, ExecuteEvents.beginDragHandler);
                pointerEvent.dragging = true;
            }

            if (pointerEvent.dragging)
            {
                if (pointerEvent.pointerPress != pointerEvent.pointerDrag)
                {
                    ExecuteEvents.Execute(pointerEvent.pointerPress, pointerEvent, ExecuteEvents.pointerUpHandler);
                    pointerEvent.eligibleForClick = false;
                    pointerEvent.pointerPress = null;
                    pointerEvent.rawPointerPress = null;
                }
                ExecuteEvents.Execute(pointerEvent.pointerDrag, pointerEvent, ExecuteEvents.dragHandler);
            }
        }
    }

    /// <summary>
    /// IsModuleSupported is not overridden, so this module always qualifies in UpdateModules;
    /// Unity's StandaloneInputModule needs a mouse, touch support or forced activation.
    /// </summary>
    public class StandaloneInputModule : PointerInputModule
    {
        [System.NonSerialized] private Vector2 m_MousePosition;

        internal override void UpdateModule() => m_MousePosition = Input.mousePosition;

        /// <summary>
        /// Unity's version also selects the event system's firstSelectedGameObject when nothing is
        /// selected; here activation only records the mouse position.
        /// </summary>
        internal override void ActivateModule() => m_MousePosition = Input.mousePosition;

        internal override void DeactivateModule() => ClearSelection();

        internal override void Process()
        {
            // Unity's Process also skips input while the application lacks focus, handles touches
            // and sends move navigation events; none of that happens here.
            bool usedEvent = SendUpdateEventToSelectedObject();
            if (eventSystem.sendNavigationEvents && !usedEvent)
                SendSubmitEventToSelectedObject();
            ProcessMouseEvent();
        }

        private protected bool SendUpdateEventToSelectedObject()
        {
            if (eventSystem.currentSelectedGameObject == null)
                return false;
            BaseEventData data = GetBaseEventData();
            ExecuteEvents.Execute(eventSystem.currentSelectedGameObject, data, ExecuteEvents.updateSelectedHandler);
            return data.used;
        }

        private protected bool SendSubmitEventToSelectedObject()
        {
            if (eventSystem.currentSelectedGameObject == null)
                return false;
            BaseEventData data = GetBaseEventData();
            // Unity reads the Submit and Cancel buttons from the input manager; this stub checks
            // the Return, keypad Enter and Escape keys directly.
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
                ExecuteEvents.Execute(eventSystem.currentSelectedGameObject, data, ExecuteEvents.submitHandler);
            if (Input.GetKeyDown(KeyCode.Escape))
                ExecuteEvents.Execute(eventSystem.currentSelectedGameObject, data, ExecuteEvents.cancelHandler);
            return data.used;
        }

        private PointerEventData PreparePointer(int id, PointerEventData.InputButton button)
        {
            bool created = GetPointerData(id, out PointerEventData data, true);
            data.Reset();
            Vector2 position = m_MousePosition;
            data.delta = created ? Vector2.zero : position - data.position;
            data.position = position;
            // Unity copies the left pointer's scroll delta to the right and middle pointers; here
            // they get zero.
            data.scrollDelta = id == kMouseLeftId ? Input.mouseScrollDelta : Vector2.zero;
            data.button = button;
            return data;
        }

        private protected void ProcessMouseEvent()
        {
            PointerEventData left = PreparePointer(kMouseLeftId, PointerEventData.InputButton.Left);
            eventSystem.RaycastAll(left, m_RaycastResultCache);
            RaycastResult raycast = FindFirstRaycast(m_RaycastResultCache);
            left.pointerCurrentRaycast = raycast;
            m_RaycastResultCache.Clear();

            PointerEventData right = PreparePointer(kMouseRightId, PointerEventData.InputButton.Right);
            right.pointerCurrentRaycast = raycast;
            PointerEventData middle = PreparePointer(kMouseMiddleId, PointerEventData.InputButton.Middle);
            middle.pointerCurrentRaycast = raycast;

            ProcessButton(left, 0);
            ProcessMove(left);
            ProcessDrag(left);
            ProcessButton(right, 1);
            ProcessDrag(right);
            ProcessButton(middle, 2);
            ProcessDrag(middle);

            if (!Mathf.Approximately(left.scrollDelta.sqrMagnitude, 0f))
            {
                GameObject scrollHandler = ExecuteEvents.GetEventHandler<IScrollHandler>(raycast.gameObject);
                ExecuteEvents.ExecuteHierarchy(scrollHandler, left, ExecuteEvents.scrollHandler);
            }
        }

        private void ProcessButton(PointerEventData pointerEvent, int mouseButton)
        {
            bool pressed = Input.GetMouseButtonDown(mouseButton);
            bool released = Input.GetMouseButtonUp(mouseButton);
            GameObject currentOverGo = pointerEvent.pointerCurrentRaycast.gameObject;

            if (pressed)
            {
                pointerEvent.eligibleForClick = true;
                pointerEvent.delta = Vector2.zero;
                pointerEvent.dragging = false;
                pointerEvent.useDragThreshold = true;
                pointerEvent.pressPosition = pointerEvent.position;
                pointerEvent.pointerPressRaycast = pointerEvent.pointerCurrentRaycast;

                DeselectIfSelectionChanged(currentOverGo, pointerEvent);

                GameObject newPressed = ExecuteEvents.ExecuteHierarchy(currentOverGo, pointerEvent, ExecuteEvents.pointerDownHandler);
                GameObject newClick = ExecuteEvents.GetEventHandler<IPointerClickHandler>(currentOverGo);
                if (newPressed == null)
                    newPressed = newClick;

                float time = Time.unscaledTime;
                if (newPressed == pointerEvent.lastPress && time - pointerEvent.clickTime < 0.3f)
                    pointerEvent.clickCount++;
                else
                    pointerEvent.clickCount = 1;
                pointerEvent.clickTime = time;

                pointerEvent.pointerPress = newPressed;
                pointerEvent.rawPointerPress = currentOverGo;
                pointerEvent.pointerClick = newClick;

                pointerEvent.pointerDrag = ExecuteEvents.GetEventHandler<IDragHandler>(currentOverGo);
                if (pointerEvent.pointerDrag != null)
                    ExecuteEvents.Execute(pointerEvent.pointerDrag, pointerEvent, ExecuteEvents.initializePotentialDrag);
            }

            if (released)
            {
                ExecuteEvents.Execute(pointerEvent.pointerPress, pointerEvent, ExecuteEvents.pointerUpHandler);

                GameObject pointerClickHandler = ExecuteEvents.GetEventHandler<IPointerClickHandler>(currentOverGo);
                if (pointerEvent.pointerClick != null && pointerEvent.pointerClick == pointerClickHandler && pointerEvent.eligibleForClick)
                    ExecuteEvents.Execute(pointerEvent.pointerClick, pointerEvent, ExecuteEvents.pointerClickHandler);

                if (pointerEvent.pointerDrag != null && pointerEvent.dragging)
                    ExecuteEvents.ExecuteHierarchy(currentOverGo, pointerEvent, ExecuteEvents.dropHandler);

                pointerEvent.eligibleForClick = false;
                pointerEvent.pointerPress = null;
                pointerEvent.rawPointerPress = null;
                pointerEvent.pointerClick = null;

                if (pointerEvent.pointerDrag != null && pointerEvent.dragging)
                    ExecuteEvents.Execute(pointerEvent.pointerDrag, pointerEvent, ExecuteEvents.endDragHandler);

                pointerEvent.dragging = false;
                pointerEvent.pointerDrag = null;

                if (currentOverGo != pointerEvent.pointerEnter)
                {
                    HandlePointerExitAndEnter(pointerEvent, null);
                    HandlePointerExitAndEnter(pointerEvent, currentOverGo);
                }
            }
        }
    }
}
