/*
 * Forwards a left click on an unavailable purchase element to its MerchantOfferRowView and marks
 * the event used only when the row reports it handled the click. Configure must be called first,
 * otherwise clicks are ignored.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace Fenberio.UI
{
    [DisallowMultipleComponent]
    [AddComponentMenu("")]
    public sealed class MerchantUnavailablePurchaseClickForwarder :
        MonoBehaviour,
        IPointerClickHandler
    {
        private MerchantOfferRowView owner;

        public void Configure(MerchantOfferRowView value)
        {
            owner = value;
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData == null ||
                eventData.button != PointerEventData.InputButton.Left ||
                owner == null ||
                !owner.TryHandleUnavailablePurchase())
            {
                return;
            }

            eventData.Use();
        }
    }
}
