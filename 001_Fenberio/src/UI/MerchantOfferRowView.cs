/*
 * Shows one merchant offer as a row or a grid card and turns clicks into purchase requests on the
 * owning MerchantShopView. ConfigureAsGridCard runs once, and it either binds to an authored child
 * hierarchy or hides the existing children and builds a card in code. In both cases it fills the
 * same private references that Bind, the sold-out display and the pointer handlers read. The shop
 * calls Bind for each offer with its index and remaining stock, and a purchase passes that index
 * and AcquisitionSource back to owner.Buy. Hover or right-click shows item details through
 * WorldHoverDetailsView, and PlayRefreshPunch gives the card a short scale bounce.
 */
using Fenberio.Economy;
using Fenberio.Inventory;
using Fenberio.Tutorials;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Fenberio.UI
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Merchant Offer Row View")]
    public sealed class MerchantOfferRowView : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
    {
        [SerializeField]
        private Image icon;

        [SerializeField]
        private TMP_Text itemLabel;

        [SerializeField]
        private TMP_Text priceLabel;

        [SerializeField]
        private TMP_Text stockLabel;

        [SerializeField]
        private Button buyButton;

        [SerializeField]
        private TMP_Text soldOutLabel;

        [SerializeField]
        [Range(0f, 1f)]
        private float soldOutContentAlpha = 0.3f;

        /// <summary>
        /// Set by Bind. Until then it is null, and both purchase paths refuse to run.
        /// </summary>
        private MerchantShopView owner;
        private MerchantOffer currentOffer;
        private RectTransform hoverAnchor;
        private TMP_Text quantityLabel;
        private CanvasGroup itemVisualGroup;
        private GameObject soldOutOverlay;
        /// <summary>
        /// Set by the first ConfigureAsGridCard on either path so it never runs twice. It also
        /// makes Bind leave stockLabel untouched, because the card layout has no stock text.
        /// </summary>
        private bool runtimeCardConfigured;
        private bool isSoldOut;
        private int offerIndex;

        [SerializeField]
        [Min(0f)]
        private float refreshPunchScale = 0.12f;

        [SerializeField]
        [Min(0.01f)]
        private float refreshPunchDuration = 0.3f;

        /// <summary>
        /// The scale the card returns to after a punch. It is recorded once, so a scale read in the
        /// middle of an animation is never stored.
        /// </summary>
        private Vector3 restLocalScale;
        private bool hasRestLocalScale;
        private Tween refreshPunchTween;

        /// <summary>
        /// The purchase origin handed to owner.Buy. It falls back from the icon slot to the icon
        /// and then to the row's own RectTransform.
        /// </summary>
        public RectTransform AcquisitionSource =>
            hoverAnchor != null ? hoverAnchor : icon != null ? icon.rectTransform : transform as RectTransform;

        private void Awake()
        {
            CaptureRestLocalScale();
            EnsureCardRaycastSurface();
            // Only the button assigned in the inspector exists at this point. The runtime card
            // build adds its own listener to the button it creates.
            buyButton?.onClick.AddListener(HandleBuy);
        }

        /// <summary>
        /// Makes sure the whole card is a raycast target so that enter, exit and click events fire
        /// anywhere on it. A background added here is fully transparent, so nothing new becomes
        /// visible.
        /// </summary>
        private void EnsureCardRaycastSurface()
        {
            Image cardBackground = GetComponent<Image>();
            if (cardBackground == null)
            {
                cardBackground = gameObject.AddComponent<Image>();
                cardBackground.color = Color.clear;
            }

            cardBackground.enabled = true;
            cardBackground.raycastTarget = true;
        }

        private void OnDisable()
        {
            StopRefreshPunch();
            // Hides any details panel tied to this card's anchor, so it does not stay on screen
            // after the card is disabled.
            WorldHoverDetailsView.HideInventoryItem(hoverAnchor != null ? hoverAnchor : transform as RectTransform);
        }

        private void OnDestroy()
        {
            // Killing without completing skips the OnComplete callback, so the reference is
            // cleared here by hand.
            refreshPunchTween?.Kill(false);
            refreshPunchTween = null;
            buyButton?.onClick.RemoveListener(HandleBuy);
        }

        public void PlayRefreshPunch()
        {
            // A tween on an inactive object would not be seen, so the call does nothing in that
            // case.
            if (!isActiveAndEnabled || !gameObject.activeInHierarchy)
            {
                return;
            }

            CaptureRestLocalScale();
            // Stopping the running tween and resetting to the rest scale first keeps repeated
            // refreshes from stacking their offsets.
            StopRefreshPunch();
            transform.localScale = restLocalScale;

            // With the default 0.12, the punch vector is (0.12, 0.12, 0.12), and a scale of 0 or
            // less skips the tween entirely. The arguments 7 and 0.65 are DOTween's vibrato and
            // elasticity. SetUpdate(true) runs the tween on unscaled time, so it still plays while
            // the game's time scale is 0.
            float scale = Mathf.Max(0f, refreshPunchScale);
            float duration = Mathf.Max(0.01f, refreshPunchDuration);
            if (scale <= 0f)
            {
                return;
            }

            refreshPunchTween = transform.DOPunchScale(Vector3.one * scale, duration, 7, 0.65f)
                .SetEase(Ease.OutQuad)
                .SetUpdate(true)
                .OnComplete(() =>
                {
                    // The card may have been destroyed before the tween finished.
                    if (transform != null)
                    {
                        transform.localScale = restLocalScale;
                    }

                    refreshPunchTween = null;
                });
        }

        /// <summary>
        /// Only the first call records anything. Awake normally makes that call, so later calls
        /// keep the original scale.
        /// </summary>
        private void CaptureRestLocalScale()
        {
            if (hasRestLocalScale)
            {
                return;
            }

            restLocalScale = transform.localScale;
            hasRestLocalScale = true;
        }

        private void StopRefreshPunch()
        {
            refreshPunchTween?.Kill(false);
            refreshPunchTween = null;
            if (hasRestLocalScale)
            {
                transform.localScale = restLocalScale;
            }
        }

        public void ConfigureAsGridCard(Sprite coinSprite, TMP_FontAsset fontOverride = null)
        {
            if (runtimeCardConfigured)
            {
                return;
            }
            // An authored card counts as bound only when every required part is found. Otherwise
            // the runtime build below replaces the references it filled.
            if (TryBindAuthoredGridCard())
            {
                runtimeCardConfigured = true;
                return;
            }

            runtimeCardConfigured = true;
            // The font is chosen before the children are hidden: the override first, then the
            // fonts of the existing labels, and null leaves TextMeshPro's default font. The loop
            // runs backwards over the children and hides all of them. Serialized labels such as
            // stockLabel keep pointing at these hidden objects.
            TMP_FontAsset font = fontOverride != null ? fontOverride : itemLabel != null ? itemLabel.font : priceLabel != null ? priceLabel.font : null;
            for (int i = transform.childCount - 1; i >= 0; i--)
            {
                transform.GetChild(i).gameObject.SetActive(false);
            }

            if (transform is RectTransform rootRect)
            {
                rootRect.anchorMin = new Vector2(0.5f, 0.5f);
                rootRect.anchorMax = new Vector2(0.5f, 0.5f);
                rootRect.pivot = new Vector2(0.5f, 0.5f);
            }

            LayoutElement layout = GetComponent<LayoutElement>();
            if (layout == null)
            {
                layout = gameObject.AddComponent<LayoutElement>();
            }
            layout.minHeight = 104f;
            layout.flexibleHeight = 1f;
            layout.flexibleWidth = 1f;

            Image card = GetComponent<Image>();
            if (card == null)
            {
                card = gameObject.AddComponent<Image>();
            }
            card.color = new Color(0.13f, 0.13f, 0.12f, 0.88f);

            GameObject iconSlot = CreateRect("ItemSlot", transform);
            // The icon slot is 72×72, pinned to the top centre 6 units down. It also serves as the
            // hover anchor and as the CanvasGroup whose alpha dims the item when it is sold out.
            hoverAnchor = iconSlot.GetComponent<RectTransform>();
            SetAnchoredRect(hoverAnchor, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -6f), new Vector2(72f, 72f), new Vector2(0.5f, 1f));
            iconSlot.AddComponent<Image>().color = new Color(0.22f, 0.22f, 0.2f, 1f);
            itemVisualGroup = iconSlot.AddComponent<CanvasGroup>();

            GameObject iconObject = CreateRect("Icon", iconSlot.transform);
            RectTransform iconRect = iconObject.GetComponent<RectTransform>();
            SetAnchoredRect(iconRect, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, new Vector2(0.5f, 0.5f));
            iconRect.offsetMin = new Vector2(6f, 6f);
            iconRect.offsetMax = new Vector2(-6f, -6f);
            icon = iconObject.AddComponent<Image>();
            icon.preserveAspect = true;
            icon.raycastTarget = false;

            GameObject quantityObject = CreateRect("Quantity", iconSlot.transform);
            RectTransform quantityRect = quantityObject.GetComponent<RectTransform>();
            // The quantity label stretches along the bottom of the slot, 8 units narrower than the
            // slot and 22 high, with its pivot at the bottom right offset by (-4, 2).
            SetAnchoredRect(quantityRect, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(-4f, 2f), new Vector2(-8f, 22f), new Vector2(1f, 0f));
            quantityLabel = AddText(quantityObject, font, 18f, TextAlignmentOptions.BottomRight);

            // The sold-out overlay uses the same anchor, offset and size as the icon slot, so it
            // covers the slot exactly. Because it is created later as a sibling, it draws on top
            // of the slot. It starts hidden.
            soldOutOverlay = CreateRect("SoldOut", transform);
            SetAnchoredRect(soldOutOverlay.GetComponent<RectTransform>(), new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -6f), new Vector2(72f, 72f), new Vector2(0.5f, 1f));
            Image soldOutImage = soldOutOverlay.AddComponent<Image>();
            soldOutImage.color = new Color(0f, 0f, 0f, 0.5f);
            soldOutImage.raycastTarget = false;

            GameObject soldOutObject = CreateRect("Label", soldOutOverlay.transform);
            SetAnchoredRect(soldOutObject.GetComponent<RectTransform>(), Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, new Vector2(0.5f, 0.5f));
            soldOutLabel = AddText(soldOutObject, font, 18f, TextAlignmentOptions.Center);
            soldOutLabel.text = "已售出";
            soldOutLabel.color = new Color(1f, 0.88f, 0.72f, 1f);
            soldOutLabel.fontStyle = FontStyles.Bold;
            soldOutLabel.raycastTarget = false;
            soldOutOverlay.SetActive(false);

            GameObject buyRoot = CreateRect("PriceButton", transform);
            SetAnchoredRect(buyRoot.GetComponent<RectTransform>(), new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 6f), new Vector2(104f, 26f), new Vector2(0.5f, 0f));
            Image buyImage = buyRoot.AddComponent<Image>();
            buyImage.color = new Color(0.33f, 0.27f, 0.18f, 1f);
            Shadow buyShadow = buyRoot.AddComponent<Shadow>();
            buyShadow.effectColor = new Color(0f, 0f, 0f, 0.65f);
            buyShadow.effectDistance = new Vector2(5f, -5f);
            buyButton = buyRoot.AddComponent<Button>();
            buyButton.targetGraphic = buyImage;
            buyRoot.AddComponent<UIButtonShadowPressEffect>();
            // The forwarder is given this row, and TryHandleUnavailablePurchase is the internal
            // entry point it can call.
            buyRoot.AddComponent<MerchantUnavailablePurchaseClickForwarder>().Configure(this);
            buyButton.onClick.AddListener(HandleBuy);

            if (coinSprite != null)
            {
                GameObject coinObject = CreateRect("Coin", buyRoot.transform);
                SetAnchoredRect(coinObject.GetComponent<RectTransform>(), new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(9f, 0f), new Vector2(18f, 18f), new Vector2(0f, 0.5f));
                Image coin = coinObject.AddComponent<Image>();
                coin.sprite = coinSprite;
                coin.preserveAspect = true;
                coin.raycastTarget = false;
            }

            GameObject amountObject = CreateRect("Amount", buyRoot.transform);
            RectTransform amountRect = amountObject.GetComponent<RectTransform>();
            SetAnchoredRect(amountRect, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, new Vector2(0.5f, 0.5f));
            // The coin sits at x 9 with a width of 18, so it ends at 27, and the 29-unit left
            // offset leaves a 2-unit gap before the price text. Without a coin sprite, that space
            // stays empty.
            amountRect.offsetMin = new Vector2(29f, 1f);
            amountRect.offsetMax = new Vector2(-6f, -1f);
            priceLabel = AddText(amountObject, font, 16f, TextAlignmentOptions.Center);
            priceLabel.raycastTarget = false;
        }

        /// <summary>
        /// Requires direct children named ItemSlot, PriceButton and SoldOut. The Name label and the
        /// slot's CanvasGroup are optional, while the icon, quantity, sold-out label, button and
        /// price label must all be present for the bind to count as successful. A forwarder is
        /// added and configured even when the bind then returns false.
        /// </summary>
        private bool TryBindAuthoredGridCard()
        {
            Transform iconSlot = transform.Find("ItemSlot");
            Transform priceRoot = transform.Find("PriceButton");
            Transform soldOutRoot = transform.Find("SoldOut");
            if (iconSlot == null || priceRoot == null || soldOutRoot == null)
            {
                return false;
            }

            hoverAnchor = iconSlot as RectTransform;
            itemVisualGroup = iconSlot.GetComponent<CanvasGroup>();
            icon = iconSlot.Find("Icon")?.GetComponent<Image>();
            itemLabel = iconSlot.Find("Name")?.GetComponent<TMP_Text>();
            quantityLabel = iconSlot.Find("Quantity")?.GetComponent<TMP_Text>();
            soldOutOverlay = soldOutRoot.gameObject;
            soldOutLabel = soldOutRoot.Find("Label")?.GetComponent<TMP_Text>();
            buyButton = priceRoot.GetComponent<Button>();
            priceLabel = priceRoot.Find("Amount")?.GetComponent<TMP_Text>();
            MerchantUnavailablePurchaseClickForwarder forwarder = priceRoot.GetComponent<MerchantUnavailablePurchaseClickForwarder>();
            if (forwarder == null)
            {
                forwarder = priceRoot.gameObject.AddComponent<MerchantUnavailablePurchaseClickForwarder>();
            }
            forwarder.Configure(this);
            return hoverAnchor != null && icon != null && quantityLabel != null && soldOutLabel != null &&
                   buyButton != null && priceLabel != null;
        }

        public void Bind(MerchantShopView view, int index, MerchantOffer offer, int remainingStock)
        {
            // currentOffer is replaced before the early return, so a row hidden for a null offer
            // or item ignores later clicks.
            owner = view;
            offerIndex = index;
            currentOffer = offer;
            bool hasItem = offer != null && offer.Item != null;
            gameObject.SetActive(hasItem);
            if (!hasItem)
            {
                return;
            }

            // Sold out only applies to limited offers. For example, Stock 3 with 0 remaining is
            // sold out, while Stock 0 means unlimited and is never sold out.
            isSoldOut = offer.Stock > 0 && remainingStock <= 0;

            if (icon != null)
            {
                icon.sprite = offer.Item.Icon;
                icon.enabled = icon.sprite != null;
            }

            if (quantityLabel != null)
            {
                quantityLabel.text = $"×{offer.Quantity}";
            }

            if (itemLabel != null)
            {
                itemLabel.text = offer.Item.DisplayName;
            }
            if (priceLabel != null)
            {
                // The shop's GetBuyPrice is preferred when a view is given, and the offer's base
                // BuyPrice is used only without one.
                priceLabel.text = (view != null ? view.GetBuyPrice(index) : offer.BuyPrice).ToString();
            }

            if (stockLabel != null && !runtimeCardConfigured)
            {
                stockLabel.text = isSoldOut
                    ? "已售出"
                    : offer.Stock <= 0 ? "不限量" : $"剩余 {remainingStock} 组";
            }

            if (buyButton != null)
            {
                // Without a view the button is always disabled. Otherwise the shop's CanBuy
                // decides.
                buyButton.interactable = view != null && view.CanBuy(index);
            }

            ApplySoldOutState(isSoldOut);
        }

        /// <summary>
        /// Dimming prefers the content CanvasGroup, using soldOutContentAlpha, and falls back to
        /// tinting the icon grey. Likewise, the whole overlay is toggled when it exists, and only
        /// the label otherwise.
        /// </summary>
        private void ApplySoldOutState(bool soldOut)
        {
            if (itemVisualGroup != null)
            {
                itemVisualGroup.alpha = soldOut ? soldOutContentAlpha : 1f;
            }
            else if (icon != null)
            {
                icon.color = soldOut ? new Color(0.3f, 0.3f, 0.3f, 1f) : Color.white;
            }

            if (soldOutOverlay != null)
            {
                soldOutOverlay.SetActive(soldOut);
            }
            else if (soldOutLabel != null)
            {
                soldOutLabel.gameObject.SetActive(soldOut);
            }
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (!WorldHoverDetailsView.UsesHoverInteraction)
            {
                return;
            }
            // Skips the hover details when TouchUIBlocker has claimed this pointer id.
            if (eventData != null && TouchUIBlocker.IsClaimed(eventData.pointerId))
            {
                return;
            }

            if (currentOffer?.Item != null)
            {
                WorldHoverDetailsView.ShowInventoryItem(currentOffer.Item, hoverAnchor != null ? hoverAnchor : transform as RectTransform);
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (WorldHoverDetailsView.UsesHoverInteraction)
            {
                WorldHoverDetailsView.HideInventoryItem(hoverAnchor != null ? hoverAnchor : transform as RectTransform);
            }
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData == null)
            {
                return;
            }

            if (eventData.button == PointerEventData.InputButton.Left)
            {
                // Clicks inside the buy button are left to the button's own onClick, which would
                // otherwise request a second purchase for the same click.
                if (IsPointerFromBuyButton(eventData))
                {
                    return;
                }

                if (!TryHandleOfferPurchase())
                {
                    // The event is consumed only when a purchase request was actually sent.
                    return;
                }

                eventData.Use();
                return;
            }

            // Right-click toggles the details panel only when hover mode is off, the tutorial gate
            // allows secondary interaction, and the row has an item.
            if (eventData.button != PointerEventData.InputButton.Right ||
                WorldHoverDetailsView.UsesHoverInteraction ||
                !TutorialSecondaryInteractionGate.AllowsSecondaryInteraction ||
                currentOffer?.Item == null)
            {
                return;
            }

            WorldHoverDetailsView.ToggleInventoryItem(currentOffer.Item, hoverAnchor != null ? hoverAnchor : transform as RectTransform);
            eventData.Use();
        }

        private void HandleBuy()
        {
            TryHandleOfferPurchase();
        }

        /// <summary>
        /// Refuses when the row is unbound, has no item, or is sold out. Otherwise it returns true
        /// as soon as the request is passed to owner.Buy, whatever Buy then does with it.
        /// </summary>
        private bool TryHandleOfferPurchase()
        {
            if (owner == null || currentOffer?.Item == null || isSoldOut)
            {
                return false;
            }

            owner.Buy(offerIndex, AcquisitionSource);
            return true;
        }

        private bool IsPointerFromBuyButton(PointerEventData eventData)
        {
            if (buyButton == null || eventData == null)
            {
                return false;
            }

            // Uses the object that received the press when there is one, and the current raycast
            // hit otherwise. IsChildOf is also true for the button's own transform.
            GameObject target = eventData.pointerPress != null
                ? eventData.pointerPress
                : eventData.pointerCurrentRaycast.gameObject;
            return target != null && target.transform.IsChildOf(buyButton.transform);
        }

        /// <summary>
        /// Unlike TryHandleOfferPurchase, this proceeds only while the button exists and is not
        /// interactable. It still sends the request to owner.Buy.
        /// </summary>
        internal bool TryHandleUnavailablePurchase()
        {
            if (owner == null || currentOffer?.Item == null || isSoldOut || buyButton == null || buyButton.interactable)
            {
                return false;
            }

            owner.Buy(offerIndex, AcquisitionSource);
            return true;
        }

        private static GameObject CreateRect(string objectName, Transform parent)
        {
            GameObject gameObject = new GameObject(objectName, typeof(RectTransform));
            // Passing false keeps the new object's local position, rotation and scale instead of
            // preserving its world placement under the new parent.
            gameObject.transform.SetParent(parent, false);
            return gameObject;
        }

        /// <summary>
        /// Text is white with word wrapping off. The font is set only when one is given, so a null
        /// font leaves TextMeshPro's default.
        /// </summary>
        private static TMP_Text AddText(GameObject target, TMP_FontAsset font, float fontSize, TextAlignmentOptions alignment)
        {
            TextMeshProUGUI text = target.AddComponent<TextMeshProUGUI>();
            if (font != null)
            {
                text.font = font;
            }
            text.fontSize = fontSize;
            text.alignment = alignment;
            text.color = Color.white;
            text.enableWordWrapping = false;
            return text;
        }

        /// <summary>
        /// Anchors and pivot are set before position and size, so the anchoredPosition and
        /// sizeDelta are measured against the new anchors and pivot.
        /// </summary>
        private static void SetAnchoredRect(RectTransform rect, Vector2 anchorMin, Vector2 anchorMax, Vector2 anchoredPosition, Vector2 size, Vector2 pivot)
        {
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.pivot = pivot;
            rect.anchoredPosition = anchoredPosition;
            rect.sizeDelta = size;
        }
    }
}
