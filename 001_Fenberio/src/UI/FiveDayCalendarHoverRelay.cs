using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Fenberio.UI
{
    /// <summary>
    /// Forwards pointer enter and exit on a child of a calendar badge (its icon or prepay button)
    /// to the actions the badge binds. Binding again replaces the previous actions.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class FiveDayCalendarHoverRelay : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        private Action onPointerEnter;
        private Action onPointerExit;

        public void Bind(Action onPointerEnter, Action onPointerExit)
        {
            this.onPointerEnter = onPointerEnter;
            this.onPointerExit = onPointerExit;
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            onPointerEnter?.Invoke();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            onPointerExit?.Invoke();
        }
    }
}
