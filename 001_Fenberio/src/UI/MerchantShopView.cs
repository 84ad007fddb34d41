/*
 * Runs the merchant trading screen. Open binds a MerchantShop and a CharacterInventory, pauses
 * gameplay input and time, and draws a fixed 4×4 grid of offer cards from the shop's offers; the
 * grid is redrawn whenever the bound inventory raises Changed. A purchase either goes straight
 * through the shop or, in deferred mode, is queued with a screen-space source point until a caller
 * collects the queue through TakePendingRemotePurchases. Selling reads the active inventory drag,
 * in one of three forms: the whole stack, a single item, or a two-step mobile flow that removes
 * the items first and later pays for them or returns them. Missing layout pieces are looked up by
 * name under the panel or built at runtime before first use. Close, OnDisable and OnDestroy each
 * undo the inventory subscription, the standalone storage panel and the modal block.
 */
using System;
using System.Collections.Generic;
using Fenberio.Economy;
using Fenberio.Gameplay;
using Fenberio.Inventory;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using DG.Tweening;

namespace Fenberio.UI
{
    /// <summary>
    /// Only one instance is allowed per GameObject. The two interfaces let an escape-key stack
    /// close the screen, and let another screen hide it temporarily through
    /// Suspend/ResumeForHybridizationShortcut without ending the trading session.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Merchant Shop View")]
    public sealed class MerchantShopView : MonoBehaviour, IHybridizationShortcutSuspendable, IEscapeClosableSubInterface
    {
        /// <summary>
        /// Root of the whole screen. Every lookup by child name and every generated object is
        /// placed under this transform, and when it is null most runtime construction steps return
        /// early.
        /// </summary>
        [SerializeField] private GameObject panel;
        [SerializeField] private TMP_Text titleLabel;
        [SerializeField] private TMP_Text coinsLabel;
        /// <summary>
        /// Authored rows are never shown directly. EnsureRuntimeGrid deactivates them and uses the
        /// first non-null one only as a template for the sixteen grid cards kept in runtimeRows.
        /// </summary>
        [SerializeField] private MerchantOfferRowView[] offerRows;
        /// <summary>
        /// When left unassigned, this is searched for under the panel, including inactive children,
        /// and created if still missing.
        /// </summary>
        [SerializeField] private MerchantSellDropZone sellDropZone;
        [SerializeField] private Button sellSelectedButton;
        [SerializeField] private Button refreshButton;
        [SerializeField] private TMP_Text refreshPriceLabel;
        [SerializeField] private Button closeButton;
        [SerializeField, Tooltip("商品价格旁显示的金币图标。")]
        private Sprite coinIcon;

        [Header("共享仓库")]
        [SerializeField, Tooltip("商人界面打开时同时显示的独立仓库面板。")]
        private HomeStoragePanel standaloneStoragePanel;

        [Header("商人立绘与购买气泡")]
        [SerializeField] private Image merchantPortrait;
        [SerializeField] private GameObject purchaseDialogueBubble;
        [SerializeField] private CanvasGroup purchaseDialogueCanvasGroup;
        [SerializeField] private TMP_Text purchaseDialogueLabel;
        /// <summary>
        /// Seconds the bubble stays fully visible between its fade-in and fade-out. A negative
        /// value is clamped to zero when the sequence is built.
        /// </summary>
        [SerializeField, Min(0f)] private float purchaseDialogueVisibleDuration = 2.5f;

        /// <summary>
        /// Offer index i goes to column i % ColumnCount at position i / ColumnCount inside that
        /// column, so offers fill the grid row by row from left to right. For example, index 6
        /// lands in Column3 as its second card.
        /// </summary>
        private const int ColumnCount = 4;
        private const int RowCount = 4;
        /// <summary>
        /// A panel narrower than this is widened by EnsurePanelSize so the grid and the sell zone
        /// fit side by side.
        /// </summary>
        private const float MerchantPanelMinimumWidth = 960f;
        /// <summary>
        /// The sell zone size and margins also decide the grid's right offset (250 + 20 + 14 = 284)
        /// and where the refresh button sits. SellZoneHeight is reused as the width of the
        /// generated dialogue bubble.
        /// </summary>
        private const float SellZoneWidth = 250f;
        private const float SellZoneHeight = 330f;
        private const float SellZoneRightMargin = 20f;
        private const float SellZoneGridGap = 14f;
        /// <summary>
        /// Fade durations in seconds. They run on unscaled time because the sequence uses
        /// SetUpdate(true), which keeps them playing while the modal block holds time at zero.
        /// </summary>
        private const float PurchaseDialogueShowDuration = 0.16f;
        private const float PurchaseDialogueHideDuration = 0.14f;

        private MerchantShop shop;
        private CharacterInventory inventory;
        private HomeStorage homeStorage;
        /// <summary>
        /// Filled once with sixteen cards, either by binding an authored grid or by building one.
        /// The list position equals the offer index passed to Bind.
        /// </summary>
        private readonly List<MerchantOfferRowView> runtimeRows = new List<MerchantOfferRowView>(RowCount * ColumnCount);
        /// <summary>
        /// Parallel lists: entry k of pendingRemotePurchaseSources is the screen point for purchase
        /// k. An offer index can appear more than once when the same offer is queued repeatedly.
        /// </summary>
        private readonly List<int> pendingRemotePurchases = new List<int>(RowCount * ColumnCount);
        private readonly List<Vector2> pendingRemotePurchaseSources = new List<Vector2>(RowCount * ColumnCount);
        private UIPanelSlideTransition panelTransition;
        /// <summary>
        /// Keeps GameplayInputGate push and pop calls paired, and keeps the saved time speed from
        /// being overwritten by a second acquire.
        /// </summary>
        private bool modalBlockActive;
        /// <summary>
        /// Only one of these two values is written per acquire, depending on whether a
        /// TimeController instance exists at that moment.
        /// </summary>
        private float previousSpeed = 1f;
        private float previousTimeScale = 1f;
        private Tween purchaseDialogueTween;
        /// <summary>
        /// While true, Buy only queues offer indices and CanBuy simulates the whole queue.
        /// TakePendingRemotePurchases turns it off.
        /// </summary>
        private bool deferPurchasesUntilArrival;
        private bool suspendedForHybridizationShortcut;
        /// <summary>
        /// Copy of a drag payload that TryLockDraggedForMobileSale has already taken out of the
        /// drag. It is kept until CompleteLockedMobileSale pays for it or CancelLockedMobileSale
        /// puts the items back.
        /// </summary>
        private InventoryContainer lockedSaleSource;
        private int lockedSaleSourceIndex = -1;
        private ItemDefinition lockedSaleItem;
        private int lockedSaleAmount;
        private float lockedSaleUnitValue;
        private int lockedSaleTotalPrice;
        private bool hasLockedSale;

        public event Action<MerchantShop> Closed;
        /// <summary>
        /// Tied to the modal block rather than to shop binding, so it reads false while the screen
        /// is suspended for the hybridization shortcut, even though the shop stays bound.
        /// </summary>
        public bool IsOpenForEscape => modalBlockActive;
        public bool IsSuspendedForHybridizationShortcut => suspendedForHybridizationShortcut;
        public HomeStoragePanel StandaloneStoragePanel => standaloneStoragePanel;

        private void Awake()
        {
            // Builds the grid, sell zone, refresh controls and presentation objects before
            // anything else, so the listener registrations below find any refresh button created
            // at runtime.
            EnsureRuntimeLayout();
            sellSelectedButton?.onClick.AddListener(SellSelected);
            refreshButton?.onClick.AddListener(RefreshOffers);
            closeButton?.onClick.AddListener(Close);
            HidePurchaseDialogueImmediately();
            panelTransition = UIPanelSlideTransition.GetMounted(panel);
            // Starts hidden. With a slide transition the hide is instant; without one the panel is
            // simply deactivated.
            if (panelTransition != null) panelTransition.HideImmediately();
            else if (panel != null) panel.SetActive(false);
        }

        private void OnDisable()
        {
            // With a shop bound, Close performs the full teardown and raises Closed. Returning
            // here keeps the storage hide and modal release from running twice.
            if (shop != null)
            {
                Close();
                return;
            }

            HideStandaloneStorage();
            ReleaseModalBlock();
        }

        private void OnDestroy()
        {
            sellSelectedButton?.onClick.RemoveListener(SellSelected);
            refreshButton?.onClick.RemoveListener(RefreshOffers);
            closeButton?.onClick.RemoveListener(Close);
            if (purchaseDialogueTween != null) purchaseDialogueTween.Kill();
            HideStandaloneStorage();
            // Unsubscribes Refresh from inventory.Changed so the inventory stops calling back into
            // a destroyed view.
            BindInventory(null);
            ReleaseModalBlock();
        }

        public void Open(
            MerchantShop merchant,
            CharacterInventory playerInventory,
            bool deferPurchases = false)
        {
            // Opening clears any suspension and any queued deferred purchases from an earlier
            // session. A shop that is already open is simply replaced.
            suspendedForHybridizationShortcut = false;
            shop = merchant;
            pendingRemotePurchases.Clear();
            pendingRemotePurchaseSources.Clear();
            deferPurchasesUntilArrival = deferPurchases;
            // The inventory must be bound before ShowStandaloneStorage, which returns early
            // without an inventory.
            BindInventory(playerInventory);
            // The true argument makes the search include inactive objects. The result is reused by
            // purchase, storage and sell-quote checks until the next Open.
            homeStorage = UnityEngine.Object.FindObjectOfType<HomeStorage>(true);
            EnsureRuntimeLayout();
            ShowStandaloneStorage();
            // AcquireModalBlock does nothing if the block is already held, so reopening an open
            // screen does not push a second block or overwrite the saved speed.
            AcquireModalBlock();
            EscapeSubInterfaceStack.Register(this);
            if (panelTransition == null) panelTransition = UIPanelSlideTransition.GetMounted(panel);
            if (panelTransition != null) panelTransition.Show();
            else if (panel != null) panel.SetActive(true);
            RefreshMerchantPresentation();
            // Clears any bubble left from earlier. The shop-wide restriction line shown afterwards
            // can then appear fresh as soon as the screen opens.
            HidePurchaseDialogueImmediately();
            Refresh();
            ShowPurchaseRestrictionDialogueIfNeeded();
        }

        public void Close()
        {
            suspendedForHybridizationShortcut = false;
            // Captured before the shop field is cleared so Closed receives it. The event only
            // fires when a shop was open, so repeated Close calls raise it once.
            MerchantShop closedShop = shop;
            WorldHoverDetailsView.HideInventoryItem();
            if (panelTransition == null) panelTransition = UIPanelSlideTransition.GetMounted(panel);
            if (panelTransition != null) panelTransition.Hide();
            else if (panel != null) panel.SetActive(false);
            // A locked mobile sale is returned to its source slot before the inventory is unbound.
            // Otherwise those items would be left outside any container.
            CancelLockedMobileSale();
            sellDropZone?.ResetDisplay();
            HidePurchaseDialogueImmediately();
            HideStandaloneStorage();
            BindInventory(null);
            shop = null;
            // Also unregisters from the escape stack, even if the modal block had already been
            // released by a suspension.
            ReleaseModalBlock();
            if (closedShop != null) Closed?.Invoke(closedShop);
        }

        public void Buy(int offerIndex)
        {
            // Passes no acquisition source. Deferred entries then store a NaN point, and the
            // passive-bar animation gets a null source.
            Buy(offerIndex, acquisitionSource: null);
        }

        public void Buy(int offerIndex, RectTransform acquisitionSource)
        {
            if (shop == null || inventory == null) return;
            // Deferred mode takes no coins and moves no items here. It records the offer index
            // after CanBuy has checked it against everything already queued.
            if (deferPurchasesUntilArrival)
            {
                // Shows error feedback and, when the shop supplies one, a restriction line in the
                // merchant bubble.
                if (!CanBuy(offerIndex))
                {
                    HudFeedback.Show(
                        "当前交易清单的金币、库存或背包空间不足",
                        HudFeedbackTone.Error);
                    ShowPurchaseRestrictionDialogueForOffer(offerIndex);
                    return;
                }

                MerchantOffer deferredOffer = shop.GetOffer(offerIndex);
                pendingRemotePurchases.Add(offerIndex);
                // Stores the screen point of the clicked card, or (NaN, NaN) when none can be
                // resolved, keeping this list the same length as pendingRemotePurchases.
                pendingRemotePurchaseSources.Add(
                    PersistentPassiveItemBarView.TryGetUiSourceScreenPoint(
                    acquisitionSource,
                    out Vector2 sourceScreenPoint)
                        ? sourceScreenPoint
                        : new Vector2(float.NaN, float.NaN));
                HudFeedback.Show(
                    deferredOffer != null && deferredOffer.Item != null
                        ? $"已加入交易清单：{deferredOffer.Item.DisplayName}×{deferredOffer.Quantity}"
                        : "已加入交易清单",
                    HudFeedbackTone.Info);
                // Redraws the cards so their state reflects the newly queued entry.
                Refresh();
                return;
            }

            // The offer is read before TryBuy runs, so the passive-bar animation uses the item
            // that was offered at the moment of purchase.
            MerchantOffer purchasedOffer = shop.GetOffer(offerIndex);
            bool purchased = shop.TryBuy(offerIndex, inventory, homeStorage, out string message);
            HudFeedback.Show(
                message,
                purchased ? HudFeedbackTone.Success : HudFeedbackTone.Error);
            if (purchased)
            {
                // Shows the shop's line for the last purchase. An empty or whitespace line hides
                // the bubble instead.
                ShowPurchaseDialogue(shop.LastPurchaseDialogue);
                // Only items flagged EntersPersistentPassiveBar play the acquisition animation,
                // starting from the clicked card.
                if (purchasedOffer?.Item != null && purchasedOffer.Item.EntersPersistentPassiveBar)
                    PersistentPassiveItemBarView.TryPlayAcquisitionFromUi(
                        inventory,
                        purchasedOffer.Item,
                        acquisitionSource);
            }
            else
            {
                ShowPurchaseRestrictionDialogueForOffer(offerIndex);
            }
            Refresh();
        }

        /// <summary>
        /// Outside deferred mode this is the shop's own check. In deferred mode it simulates the
        /// whole queue plus one more purchase of offerIndex, and asks whether stock, coins and
        /// storage would all still hold.
        /// </summary>
        public bool CanBuy(int offerIndex)
        {
            if (shop == null || inventory == null) return false;
            if (!deferPurchasesUntilArrival) return shop.CanBuy(offerIndex, inventory, homeStorage);

            MerchantOffer offer = shop.GetOffer(offerIndex);
            if (offer == null || offer.Item == null) return false;

            // Example: offerIndex 2 costs 30, and the queue holds [2, 5] with offer 5 costing 20.
            // Then pendingTotal = 30 + 30 + 20 = 80, sameOfferPurchases = 1, and the check needs
            // remaining stock of at least 2 and at least 80 coins.
            int pendingTotal = shop.GetBuyPrice(offerIndex, inventory);
            int sameOfferQuantity = offer.Quantity;
            int sameOfferPurchases = 0;
            for (int i = 0; i < pendingRemotePurchases.Count; i++)
            {
                int pending = pendingRemotePurchases[i];
                MerchantOffer pendingOffer = shop.GetOffer(pending);
                // A queued index whose offer or item no longer resolves makes the whole check
                // fail.
                if (pendingOffer == null || pendingOffer.Item == null) return false;
                pendingTotal += shop.GetBuyPrice(pending, inventory);
                if (pending == offerIndex) sameOfferPurchases++;
                // Quantity is summed by item, not by index, so queued offers of the same item from
                // other slots also count against storage space.
                if (pendingOffer.Item == offer.Item)
                    sameOfferQuantity += pendingOffer.Quantity;
            }

            return sameOfferPurchases < shop.GetRemainingStock(offerIndex) &&
                inventory.Coins >= pendingTotal &&
                shop.CanStorePurchase(
                    inventory,
                    homeStorage,
                    offer.Item,
                    sameOfferQuantity);
        }

        private void RefreshOffers()
        {
            if (shop == null || inventory == null) return;
            // Queued entries are stored as offer indices, so a refresh is refused while any are
            // waiting.
            if (pendingRemotePurchases.Count > 0)
            {
                HudFeedback.Show("已有待购买商品，完成本次交易后才能刷新。", HudFeedbackTone.Error);
                return;
            }

            bool refreshed = shop.TryRefresh(inventory, out string message);
            HudFeedback.Show(message, refreshed ? HudFeedbackTone.Success : HudFeedbackTone.Error);
            if (refreshed)
            {
                WorldHoverDetailsView.HideInventoryItem();
                HidePurchaseDialogueImmediately();
                // Runs only after a successful refresh; an instant bubble hide and the
                // hover-details hide come first.
                PlayRefreshOfferPunches();
            }
            Refresh();
        }

        private void PlayRefreshOfferPunches()
        {
            for (int i = 0; i < runtimeRows.Count; i++)
            {
                MerchantOfferRowView row = runtimeRows[i];
                // Skips inactive cards, which do not play the punch.
                if (row != null && row.gameObject.activeInHierarchy)
                    row.PlayRefreshPunch();
            }
        }

        public List<int> TakePendingRemotePurchases() =>
            TakePendingRemotePurchases(out _);

        /// <summary>
        /// Returns copies and clears both internal lists, which stay index-aligned. It also leaves
        /// deferred mode, so later Buy calls go straight through the shop until Open is called
        /// again with deferPurchases set.
        /// </summary>
        public List<int> TakePendingRemotePurchases(
            out List<Vector2> sourceScreenPoints)
        {
            var purchases = new List<int>(pendingRemotePurchases);
            sourceScreenPoints = new List<Vector2>(pendingRemotePurchaseSources);
            pendingRemotePurchases.Clear();
            pendingRemotePurchaseSources.Clear();
            deferPurchasesUntilArrival = false;
            return purchases;
        }

        /// <summary>
        /// Returns 0 when no shop is open. The price is asked with the current inventory, which may
        /// be null.
        /// </summary>
        public int GetBuyPrice(int offerIndex) =>
            shop != null ? shop.GetBuyPrice(offerIndex, inventory) : 0;

        private void SellSelected()
        {
            if (shop == null || inventory == null) return;
            // Sells whatever the shop considers selected in the inventory. Feedback and a redraw
            // follow whether or not the sale succeeds.
            bool sold = shop.TrySellSelected(inventory, out string message);
            HudFeedback.Show(message, sold ? HudFeedbackTone.Success : HudFeedbackTone.Error);
            Refresh();
        }

        public bool TrySellDragged(out string message)
        {
            message = string.Empty;
            if (shop == null || inventory == null)
            {
                message = "商店尚未打开。";
                return false;
            }

            // All drag-based selling reads the coordinator's active payload. Without an active
            // drag, nothing is quoted or removed.
            if (!InventoryDragDropCoordinator.TryGetActivePayload(out InventorySlotDragPayload payload))
            {
                message = "没有可出售的拖拽物品。";
                return false;
            }

            // The quote comes first, so an unsellable drag leaves the payload untouched. The home
            // storage seed container is passed only when a storage was found on Open.
            if (!shop.TryGetSellQuote(
                inventory,
                payload.Source,
                payload.Item,
                payload.Amount,
                out _,
                out int totalPrice,
                out message,
                homeStorage != null ? homeStorage.Seeds : null))
            {
                return false;
            }

            // Consumption is a separate step that can fail if the payload changed since it was
            // read. In that case no coins are paid and the message explains the cancellation.
            if (!InventoryDragDropCoordinator.TryConsumeActive(payload))
            {
                message = "拖拽物品已发生变化，出售已取消。";
                return false;
            }

            // Pays the quoted total and replaces the message with the shop's own sale message. The
            // items were already taken by the drag consume above.
            shop.CompleteSale(inventory, payload.Item, payload.Amount, totalPrice, out message);
            Refresh();
            return true;
        }

        public void CloseFromEscape() => Close();

        public void SuspendForHybridizationShortcut()
        {
            // Only an open, modal session can be suspended. The shop and inventory stay bound, so
            // Resume can restore the same session.
            if (!modalBlockActive || shop == null || inventory == null) return;
            suspendedForHybridizationShortcut = true;
            if (panelTransition == null) panelTransition = UIPanelSlideTransition.GetMounted(panel);
            HidePurchaseDialogueImmediately();
            // The modal block is released only after the hide finishes; without a transition it is
            // released at once. ReleaseModalBlock also removes the view from the escape stack
            // during the suspension.
            if (panelTransition != null) panelTransition.Hide(FinishHybridizationShortcutSuspension);
            else
            {
                if (panel != null) panel.SetActive(false);
                FinishHybridizationShortcutSuspension();
            }
        }

        private void FinishHybridizationShortcutSuspension()
        {
            // If Resume or Close ran before the hide animation finished, the flag is already false
            // and the block is left alone.
            if (!suspendedForHybridizationShortcut) return;
            ReleaseModalBlock();
        }

        public void ResumeAfterHybridizationShortcut()
        {
            // Ignored unless a suspension is in progress. The flag is cleared before the binding
            // check, so a missing shop also ends the suspension.
            if (!suspendedForHybridizationShortcut) return;
            suspendedForHybridizationShortcut = false;
            if (shop == null || inventory == null) return;
            // Re-acquires the storage panel, modal block and escape registration in the same order
            // Open uses, then redraws and rechecks restrictions.
            ShowStandaloneStorage();
            AcquireModalBlock();
            EscapeSubInterfaceStack.Register(this);
            if (panelTransition == null) panelTransition = UIPanelSlideTransition.GetMounted(panel);
            if (panelTransition != null) panelTransition.Show();
            else if (panel != null) panel.SetActive(true);
            RefreshMerchantPresentation();
            Refresh();
            ShowPurchaseRestrictionDialogueIfNeeded();
        }

        private void ShowStandaloneStorage()
        {
            // Needs both the bound inventory and the HomeStorage found on Open. Without either,
            // the standalone panel is not shown.
            if (inventory == null) return;
            HomeStorage storage = homeStorage;
            if (storage == null) return;
            HomeStoragePanel.TryShowStandalone(
                this, storage, inventory, standaloneStoragePanel);
        }

        private void HideStandaloneStorage()
        {
            HomeStoragePanel.HideStandalone(this, standaloneStoragePanel);
        }

        public bool TrySellOneDragged(out string message)
        {
            message = string.Empty;
            if (shop == null || inventory == null)
            {
                message = "商店尚未打开。";
                return false;
            }

            if (!InventoryDragDropCoordinator.TryGetActivePayload(out InventorySlotDragPayload payload))
            {
                message = "没有可出售的拖拽物品。";
                return false;
            }

            // Same quote, consume and complete sequence as TrySellDragged, but fixed at one item.
            // TryConsumeOneActive takes only one from the dragged stack.
            if (!shop.TryGetSellQuote(
                inventory,
                payload.Source,
                payload.Item,
                1,
                out _,
                out int totalPrice,
                out message,
                homeStorage != null ? homeStorage.Seeds : null))
            {
                return false;
            }

            if (!InventoryDragDropCoordinator.TryConsumeOneActive(payload))
            {
                message = "拖拽物品已发生变化，出售已取消。";
                return false;
            }

            shop.CompleteSale(inventory, payload.Item, 1, totalPrice, out message);
            Refresh();
            return true;
        }

        public bool HasLockedMobileSale => hasLockedSale;

        /// <summary>
        /// The first half of the mobile sale. The dragged items are removed now, but coins are paid
        /// only by CompleteLockedMobileSale; until then the quote is held in the locked fields.
        /// </summary>
        public bool TryLockDraggedForMobileSale(out string message)
        {
            message = string.Empty;
            if (shop == null || inventory == null)
            {
                message = "商店尚未打开。";
                return false;
            }
            if (!InventoryDragDropCoordinator.TryGetActivePayload(out InventorySlotDragPayload payload))
            {
                message = "没有可出售的拖拽物品。";
                return false;
            }
            if (!shop.TryGetSellQuote(
                inventory,
                payload.Source,
                payload.Item,
                payload.Amount,
                out float unitPrice,
                out int totalPrice,
                out message,
                homeStorage != null ? homeStorage.Seeds : null))
            {
                return false;
            }
            if (!InventoryDragDropCoordinator.TryConsumeActive(payload))
            {
                message = "拖拽物品已发生变化，出售已取消。";
                return false;
            }

            // An earlier lock is returned to its source only after the new payload is consumed. A
            // failed new lock therefore leaves the earlier one in place.
            CancelLockedMobileSale();
            lockedSaleSource = payload.Source;
            lockedSaleSourceIndex = payload.SourceIndex;
            lockedSaleItem = payload.Item;
            lockedSaleAmount = payload.Amount;
            // Unit and total prices are stored as quoted here and are not recalculated when the
            // sale completes.
            lockedSaleUnitValue = unitPrice;
            lockedSaleTotalPrice = totalPrice;
            hasLockedSale = true;
            return true;
        }

        public bool TryGetLockedMobileSaleQuote(
            out ItemDefinition item,
            out int amount,
            out float unitValue,
            out int totalPrice)
        {
            // The outputs are filled even without a lock; in that case they hold the cleared
            // defaults (null, 0, 0, 0).
            item = lockedSaleItem;
            amount = lockedSaleAmount;
            unitValue = lockedSaleUnitValue;
            totalPrice = lockedSaleTotalPrice;
            return hasLockedSale;
        }

        public bool CompleteLockedMobileSale(out string message)
        {
            message = string.Empty;
            if (!hasLockedSale || shop == null || inventory == null)
            {
                message = "没有可出售的拖拽物品。";
                return false;
            }

            // Completes the sale with the stored quote; this method itself returns true for any
            // existing lock. The locked state is then cleared so Close will not try to return the
            // items.
            shop.CompleteSale(
                inventory,
                lockedSaleItem,
                lockedSaleAmount,
                lockedSaleTotalPrice,
                out message);
            ClearLockedSaleState();
            Refresh();
            return true;
        }

        /// <summary>
        /// Puts the items back where possible: first the original slot, then anywhere in the source
        /// container, then into the world. Example: 10 items with 3 left over after the container
        /// add, of which the world spill takes 2; the remaining 1 is logged as lost.
        /// </summary>
        public void CancelLockedMobileSale()
        {
            if (!hasLockedSale) return;
            // A lock with no source, item or amount is only cleared; no items are moved.
            if (lockedSaleSource != null && lockedSaleItem != null && lockedSaleAmount > 0)
            {
                int remaining = ReturnLockedSaleToSource();
                if (remaining > 0)
                {
                    remaining -= InventoryDragDropCoordinator.TrySpillToWorld(
                        lockedSaleItem, remaining);
                    if (remaining > 0)
                        Debug.LogError(
                            $"[{nameof(MerchantShopView)}] Failed to return " +
                            $"{lockedSaleItem.DisplayName} x{remaining} from a cancelled " +
                            "mobile sale; items were lost.", this);
                }
            }
            ClearLockedSaleState();
            // Always redraws, so Close and a new lock both refresh the cards after cancelling.
            Refresh();
        }

        private int ReturnLockedSaleToSource()
        {
            // The original slot is reused only when it still exists and is empty, so the stack
            // returns to the position it was dragged from.
            ItemStack slot = lockedSaleSource.GetSlot(lockedSaleSourceIndex);
            if (slot != null && slot.IsEmpty &&
                lockedSaleSource.TryPlaceDetached(
                    lockedSaleSourceIndex,
                    lockedSaleItem,
                    lockedSaleAmount,
                    out _,
                    out _))
            {
                return 0;
            }

            // Falls back to a general add. The result is treated as the count that did not fit,
            // and CancelLockedMobileSale spills that count.
            return lockedSaleSource.Add(lockedSaleItem, lockedSaleAmount);
        }

        private void ClearLockedSaleState()
        {
            lockedSaleSource = null;
            lockedSaleSourceIndex = -1;
            lockedSaleItem = null;
            lockedSaleAmount = 0;
            lockedSaleUnitValue = 0f;
            lockedSaleTotalPrice = 0;
            hasLockedSale = false;
        }

        /// <summary>
        /// Item and amount are taken from the payload before quoting, so they are set even when the
        /// quote fails. With no shop open, the result is false and the message stays empty.
        /// </summary>
        internal bool TryGetDraggedSaleQuote(
            out ItemDefinition item,
            out int amount,
            out float unitPrice,
            out int totalPrice,
            out string message)
        {
            item = null;
            amount = 0;
            unitPrice = 0f;
            totalPrice = 0;
            message = string.Empty;

            if (!InventoryDragDropCoordinator.TryGetActivePayload(out InventorySlotDragPayload payload))
            {
                message = "没有可出售的拖拽物品。";
                return false;
            }

            item = payload.Item;
            amount = payload.Amount;
            return shop != null &&
                   shop.TryGetSellQuote(
                       inventory,
                       payload.Source,
                       payload.Item,
                       payload.Amount,
                       out unitPrice,
                       out totalPrice,
                       out message,
                       homeStorage != null ? homeStorage.Seeds : null);
        }

        private void Refresh()
        {
            // Also runs on every inventory.Changed while a shop is bound. The title falls back to
            // a default merchant label when there is no catalog.
            if (titleLabel != null)
                titleLabel.text = shop != null && shop.Catalog != null
                    ? shop.Catalog.MerchantName
                    : "商人";
            if (coinsLabel != null)
                coinsLabel.text = $"金币 {inventory?.Coins ?? 0}";

            if (refreshPriceLabel != null)
                refreshPriceLabel.text = shop != null ? shop.GetRefreshPrice().ToString() : string.Empty;
            if (refreshButton != null)
            {
                // int.MaxValue with no shop makes the coin comparison fail, so the button stays
                // disabled. It is also disabled while deferred purchases are queued, matching the
                // refusal in RefreshOffers.
                int refreshPrice = shop != null ? shop.GetRefreshPrice() : int.MaxValue;
                refreshButton.interactable = shop != null && inventory != null &&
                                             pendingRemotePurchases.Count == 0 &&
                                             inventory.Coins >= refreshPrice;
            }

            IReadOnlyList<MerchantOffer> displayedOffers = shop != null ? shop.Offers : null;
            for (int i = 0; i < runtimeRows.Count; i++)
            {
                // Cards past the end of the offer list are bound with a null offer and stock 0.
                // All sixteen cards are rebound on every refresh.
                MerchantOffer visibleOffer = displayedOffers != null && i < displayedOffers.Count
                    ? displayedOffers[i]
                    : null;
                int remainingStock = shop != null && visibleOffer != null
                    ? shop.GetRemainingStock(i)
                    : 0;
                runtimeRows[i].Bind(this, i, visibleOffer, remainingStock);
            }
        }

        private void EnsureRuntimeGrid()
        {
            EnsurePanelSize();
            // The grid is built once. After runtimeRows is filled, later calls only re-check the
            // panel width.
            if (runtimeRows.Count > 0 || panel == null) return;

            MerchantOfferRowView template = null;
            if (offerRows != null)
                for (int i = 0; i < offerRows.Length; i++)
                {
                    if (template == null && offerRows[i] != null) template = offerRows[i];
                    // Hides every authored row, even when an authored grid is bound afterwards.
                    if (offerRows[i] != null) offerRows[i].gameObject.SetActive(false);
                }

            TMP_FontAsset font = titleLabel != null
                ? titleLabel.font
                : coinsLabel != null ? coinsLabel.font : null;
            // A complete authored grid named MerchantOfferGrid is preferred. Only when it is
            // absent or incomplete after repair is a new grid built below.
            if (TryBindAuthoredGrid(template, font)) return;

            var gridObject = new GameObject(
                "MerchantOfferGrid",
                typeof(RectTransform),
                typeof(HorizontalLayoutGroup));
            RectTransform grid = gridObject.GetComponent<RectTransform>();
            grid.SetParent(panel.transform, false);
            // Placed as the first child, so the grid draws behind the panel's other children.
            grid.SetSiblingIndex(0);
            grid.anchorMin = Vector2.zero;
            grid.anchorMax = Vector2.one;
            // The right offset of 284 reserves the sell zone column: 250 wide + 20 right margin +
            // 14 gap. The 54 and 72 insets leave space at the bottom and top of the panel.
            grid.offsetMin = new Vector2(SellZoneRightMargin, 54f);
            grid.offsetMax = new Vector2(-284f, -72f);
            var horizontal = gridObject.GetComponent<HorizontalLayoutGroup>();
            horizontal.padding = new RectOffset(4, 4, 4, 4);
            horizontal.spacing = 10f;
            horizontal.childAlignment = TextAnchor.UpperCenter;
            horizontal.childControlWidth = true;
            horizontal.childControlHeight = true;
            horizontal.childForceExpandWidth = true;
            horizontal.childForceExpandHeight = true;

            var columns = new RectTransform[ColumnCount];
            for (int column = 0; column < ColumnCount; column++)
            {
                var columnObject = new GameObject(
                    $"Column{column + 1}",
                    typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(LayoutElement));
                RectTransform columnRect = columnObject.GetComponent<RectTransform>();
                columnRect.SetParent(grid, false);
                columns[column] = columnRect;
                columnObject.GetComponent<LayoutElement>().flexibleWidth = 1f;
                VerticalLayoutGroup vertical = columnObject.GetComponent<VerticalLayoutGroup>();
                vertical.spacing = 10f;
                vertical.childAlignment = TextAnchor.UpperCenter;
                vertical.childControlWidth = true;
                vertical.childControlHeight = true;
                vertical.childForceExpandWidth = true;
                vertical.childForceExpandHeight = true;
            }

            // Cards are created in index order, so each column receives its cards top to bottom.
            // Index 5 becomes the second card of Column2.
            for (int index = 0; index < RowCount * ColumnCount; index++)
            {
                int column = index % ColumnCount;
                GameObject row;
                if (template != null)
                {
                    row = Instantiate(template.gameObject, columns[column]);
                    row.name = $"Offer{index + 1}";
                    row.SetActive(true);
                }
                else
                {
                    // Without any template, a bare card object is created; ConfigureAsGridCard is
                    // then responsible for its contents.
                    row = new GameObject(
                        $"Offer{index + 1}",
                        typeof(RectTransform), typeof(MerchantOfferRowView));
                    row.transform.SetParent(columns[column], false);
                }
                MerchantOfferRowView rowView = row.GetComponent<MerchantOfferRowView>();
                rowView.ConfigureAsGridCard(coinIcon, font);
                runtimeRows.Add(rowView);
            }
        }

        private bool TryBindAuthoredGrid(
            MerchantOfferRowView fallbackTemplate,
            TMP_FontAsset font)
        {
            // Only a direct child with this exact name counts as an authored grid.
            Transform authoredGrid = panel.transform.Find("MerchantOfferGrid");
            if (authoredGrid == null)
            {
                return false;
            }

            // Repair runs before lookup, creating missing columns and cards so the name lookups
            // below can succeed.
            EnsureAuthoredGridStructure(authoredGrid, fallbackTemplate);

            var authoredRows = new MerchantOfferRowView[RowCount * ColumnCount];
            for (int index = 0; index < authoredRows.Length; index++)
            {
                int column = index % ColumnCount;
                // Each card must sit at Column{c}/Offer{i}. One missing card returns false before
                // anything is added, so runtimeRows stays empty and EnsureRuntimeGrid builds a
                // fresh grid.
                Transform rowTransform = authoredGrid.Find(
                    $"Column{column + 1}/Offer{index + 1}");
                authoredRows[index] = rowTransform != null
                    ? rowTransform.GetComponent<MerchantOfferRowView>()
                    : null;
                if (authoredRows[index] == null)
                {
                    return false;
                }
            }

            for (int index = 0; index < authoredRows.Length; index++)
            {
                authoredRows[index].ConfigureAsGridCard(coinIcon, font);
                runtimeRows.Add(authoredRows[index]);
            }

            return true;
        }

        // Repairs a partially authored grid by recreating missing nested columns and
        // cards.
        private static void EnsureAuthoredGridStructure(
            Transform grid,
            MerchantOfferRowView fallbackTemplate)
        {
            // Existing cards are indexed by object name. When names repeat, the first card found
            // keeps the entry.
            var rowsByName = new Dictionary<string, MerchantOfferRowView>();
            MerchantOfferRowView template = fallbackTemplate;
            MerchantOfferRowView[] existingRows =
                grid.GetComponentsInChildren<MerchantOfferRowView>(true);
            for (int i = 0; i < existingRows.Length; i++)
            {
                MerchantOfferRowView existingRow = existingRows[i];
                if (existingRow == null)
                {
                    continue;
                }

                // Without a passed template, the first existing card in the grid becomes the
                // template for any missing cards.
                if (template == null)
                {
                    template = existingRow;
                }

                if (!rowsByName.ContainsKey(existingRow.name))
                {
                    rowsByName.Add(existingRow.name, existingRow);
                }
            }

            var columns = new Transform[ColumnCount];
            for (int column = 0; column < ColumnCount; column++)
            {
                string columnName = $"Column{column + 1}";
                Transform columnTransform = grid.Find(columnName);
                if (columnTransform == null)
                {
                    GameObject columnObject = new GameObject(
                        columnName,
                        typeof(RectTransform),
                        typeof(VerticalLayoutGroup),
                        typeof(LayoutElement));
                    columnTransform = columnObject.transform;
                    columnTransform.SetParent(grid, false);
                    columnObject.GetComponent<LayoutElement>().flexibleWidth = 1f;
                    VerticalLayoutGroup vertical = columnObject.GetComponent<VerticalLayoutGroup>();
                    vertical.spacing = 10f;
                    vertical.childAlignment = TextAnchor.UpperCenter;
                    vertical.childControlWidth = true;
                    vertical.childControlHeight = true;
                    vertical.childForceExpandWidth = true;
                    vertical.childForceExpandHeight = true;
                }

                // Forces Column1 to Column4 into the first four sibling positions, so the
                // horizontal layout shows them in order.
                columnTransform.SetSiblingIndex(column);
                columns[column] = columnTransform;
            }

            for (int index = 0; index < RowCount * ColumnCount; index++)
            {
                string rowName = $"Offer{index + 1}";
                int column = index % ColumnCount;
                Transform parent = columns[column];
                MerchantOfferRowView authoredRow;
                rowsByName.TryGetValue(rowName, out authoredRow);
                if (authoredRow == null)
                {
                    // A template clone is already parented by Instantiate; only a brand-new object
                    // needs the SetParent below.
                    GameObject rowObject = template != null
                        ? Instantiate(template.gameObject, parent)
                        : new GameObject(
                            rowName,
                            typeof(RectTransform),
                            typeof(MerchantOfferRowView));
                    rowObject.name = rowName;
                    rowObject.SetActive(true);
                    if (template == null)
                    {
                        rowObject.transform.SetParent(parent, false);
                    }

                    authoredRow = rowObject.GetComponent<MerchantOfferRowView>();
                }
                else if (authoredRow.transform.parent != parent)
                {
                    authoredRow.transform.SetParent(parent, false);
                }

                // The position inside the column is index / ColumnCount. For example, Offer10
                // (index 9) becomes the third card of Column2.
                authoredRow.transform.SetSiblingIndex(index / ColumnCount);
            }
        }

        /// <summary>
        /// Called from both Awake and Open. Each step reuses what it has already found or built,
        /// and the panel is widened before the grid and side controls are laid out.
        /// </summary>
        private void EnsureRuntimeLayout()
        {
            EnsurePanelSize();
            EnsureRuntimeGrid();
            EnsureSellDropZone();
            EnsureRefreshControls();
            EnsureMerchantPresentation();
        }

        private void EnsureRefreshControls()
        {
            if (panel == null) return;

            // The serialized reference wins. A child named RefreshButton is used next, and only
            // then is a button cloned or built.
            Transform authoredButton = panel.transform.Find("RefreshButton");
            if (refreshButton == null && authoredButton != null)
                refreshButton = authoredButton.GetComponent<Button>();
            if (refreshButton == null)
            {
                GameObject buttonObject;
                if (sellSelectedButton != null)
                {
                    // Cloning the sell button copies its look. Its click listeners registered in
                    // code are not carried over by Instantiate, and Awake adds RefreshOffers
                    // afterwards.
                    buttonObject = Instantiate(
                        sellSelectedButton.gameObject, panel.transform);
                    buttonObject.name = "RefreshButton";
                    buttonObject.SetActive(true);
                    refreshButton = buttonObject.GetComponent<Button>();
                }
                else
                {
                    buttonObject = new GameObject(
                        "RefreshButton", typeof(RectTransform), typeof(CanvasRenderer),
                        typeof(Image), typeof(Button));
                    buttonObject.layer = panel.layer;
                    buttonObject.transform.SetParent(panel.transform, false);
                    refreshButton = buttonObject.GetComponent<Button>();
                    refreshButton.targetGraphic = buttonObject.GetComponent<Image>();
                }

                var rect = buttonObject.transform as RectTransform;
                rect.anchorMin = new Vector2(1f, 0.5f);
                rect.anchorMax = new Vector2(1f, 0.5f);
                rect.pivot = new Vector2(1f, 0.5f);
                // Sits below the sell zone. The zone is centred at −8 and is 330 tall, so its
                // bottom edge is at −173; this 52-tall button centred at −205 has its top at −179,
                // leaving a 6-unit gap.
                rect.anchoredPosition = new Vector2(-SellZoneRightMargin, -205f);
                rect.sizeDelta = new Vector2(SellZoneWidth, 52f);
            }

            // A cloned button usually brings its own text child, which becomes the price label.
            if (refreshPriceLabel == null && refreshButton != null)
                refreshPriceLabel = refreshButton.GetComponentInChildren<TMP_Text>(true);

            if (refreshPriceLabel == null && refreshButton != null)
            {
                var label = new GameObject(
                    "Label",
                    typeof(RectTransform),
                    typeof(CanvasRenderer),
                    typeof(TextMeshProUGUI));
                label.layer = panel.layer;
                RectTransform rect = label.GetComponent<RectTransform>();
                rect.SetParent(refreshButton.transform, false);
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.offsetMin = new Vector2(12f, 5f);
                rect.offsetMax = new Vector2(-12f, -5f);
                refreshPriceLabel = label.GetComponent<TextMeshProUGUI>();
                // Takes the title's font, or the coins label's font when there is no title.
                // Auto-sizing between 14 and 22 keeps the price inside the button.
                refreshPriceLabel.font = titleLabel != null ? titleLabel.font : coinsLabel?.font;
                refreshPriceLabel.fontSize = 22f;
                refreshPriceLabel.enableAutoSizing = true;
                refreshPriceLabel.fontSizeMin = 14f;
                refreshPriceLabel.fontSizeMax = 22f;
                refreshPriceLabel.alignment = TextAlignmentOptions.Center;
                refreshPriceLabel.color = Color.black;
                refreshPriceLabel.raycastTarget = false;
            }
        }

        private void EnsureMerchantPresentation()
        {
            if (panel == null) return;

            // Same order as the refresh button: the serialized reference, then a named child, then
            // a generated object.
            Transform authoredPortrait = panel.transform.Find("MerchantPortrait");
            if (merchantPortrait == null && authoredPortrait != null)
                merchantPortrait = authoredPortrait.GetComponent<Image>();
            if (merchantPortrait == null)
            {
                GameObject portraitObject = CreateUiImage("MerchantPortrait", panel.transform);
                portraitObject.layer = panel.layer;
                RectTransform rect = portraitObject.GetComponent<RectTransform>();
                rect.anchorMin = new Vector2(0f, 0.5f);
                rect.anchorMax = new Vector2(0f, 0.5f);
                // Anchored to the panel's left edge with a right-hand pivot and a negative x, so
                // the portrait sits just outside the panel's left side.
                rect.pivot = new Vector2(1f, 0.5f);
                rect.anchoredPosition = new Vector2(-18f, -70f);
                rect.sizeDelta = new Vector2(240f, 280f);
                merchantPortrait = portraitObject.GetComponent<Image>();
                merchantPortrait.preserveAspect = true;
                merchantPortrait.raycastTarget = false;
            }

            Transform authoredBubble = panel.transform.Find("PurchaseDialogueBubble");
            if (purchaseDialogueBubble == null && authoredBubble != null)
                purchaseDialogueBubble = authoredBubble.gameObject;
            if (purchaseDialogueBubble == null)
            {
                purchaseDialogueBubble = CreateUiImage("PurchaseDialogueBubble", panel.transform);
                purchaseDialogueBubble.layer = panel.layer;
                RectTransform rect =
                    purchaseDialogueBubble.GetComponent<RectTransform>();
                rect.anchorMin = new Vector2(0f, 1f);
                rect.anchorMax = new Vector2(0f, 1f);
                // Like the portrait, the bubble hangs outside the panel's top-left corner.
                rect.pivot = new Vector2(1f, 1f);
                rect.anchoredPosition = new Vector2(-18f, -24f);
                rect.sizeDelta = new Vector2(SellZoneHeight, 130f);
                var background =
                    purchaseDialogueBubble.GetComponent<Image>();
                background.color = new Color(1f, 0.955f, 0.79f, 0.98f);
                background.raycastTarget = false;
                var bubbleOutline = purchaseDialogueBubble.AddComponent<Outline>();
                bubbleOutline.effectColor = new Color(
                    0.16f, 0.105f, 0.05f, 0.94f);
                bubbleOutline.effectDistance = new Vector2(2f, -2f);

                GameObject tailObject = CreateUiImage("Tail", rect);
                tailObject.layer = panel.layer;
                RectTransform tailRect = tailObject.GetComponent<RectTransform>();
                tailRect.anchorMin = new Vector2(0.72f, 0f);
                tailRect.anchorMax = new Vector2(0.72f, 0f);
                tailRect.pivot = new Vector2(0.5f, 0.5f);
                tailRect.anchoredPosition = new Vector2(0f, -8f);
                tailRect.sizeDelta = new Vector2(26f, 26f);
                // A square rotated 45 degrees and pushed 8 units below the bubble reads as a
                // speech tail. It shares the bubble colour so the two look joined.
                tailRect.localRotation = Quaternion.Euler(0f, 0f, 45f);
                Image tail = tailObject.GetComponent<Image>();
                tail.color = background.color;
                tail.raycastTarget = false;

                GameObject textObject = new GameObject(
                    "Dialogue",
                    typeof(RectTransform),
                    typeof(CanvasRenderer),
                    typeof(TextMeshProUGUI));
                textObject.layer = panel.layer;
                RectTransform textRect = textObject.GetComponent<RectTransform>();
                textRect.SetParent(rect, false);
                textRect.anchorMin = Vector2.zero;
                textRect.anchorMax = Vector2.one;
                textRect.offsetMin = new Vector2(22f, 16f);
                textRect.offsetMax = new Vector2(-22f, -16f);
                purchaseDialogueLabel = textObject.GetComponent<TextMeshProUGUI>();
                purchaseDialogueLabel.font = titleLabel != null ? titleLabel.font : coinsLabel?.font;
                purchaseDialogueLabel.text = "多谢惠顾！";
                purchaseDialogueLabel.fontSize = 24f;
                purchaseDialogueLabel.enableAutoSizing = true;
                purchaseDialogueLabel.fontSizeMin = 15f;
                purchaseDialogueLabel.fontSizeMax = 24f;
                purchaseDialogueLabel.color = new Color(0.12f, 0.075f, 0.035f, 1f);
                purchaseDialogueLabel.alignment = TextAlignmentOptions.Center;
                purchaseDialogueLabel.enableWordWrapping = true;
                purchaseDialogueLabel.overflowMode = TextOverflowModes.Ellipsis;
                purchaseDialogueLabel.raycastTarget = false;
            }

            // An authored bubble may lack a CanvasGroup, so one is added. It is made
            // non-interactive and non-blocking so the bubble never captures clicks over the cards.
            if (purchaseDialogueCanvasGroup == null)
            {
                purchaseDialogueCanvasGroup = purchaseDialogueBubble.GetComponent<CanvasGroup>();
                if (purchaseDialogueCanvasGroup == null)
                    purchaseDialogueCanvasGroup = purchaseDialogueBubble.AddComponent<CanvasGroup>();
            }
            purchaseDialogueCanvasGroup.interactable = false;
            purchaseDialogueCanvasGroup.blocksRaycasts = false;
            if (purchaseDialogueLabel == null)
            {
                // For an authored bubble without a serialized label, the text is expected in a
                // child named Dialogue. If that child is missing the label stays null, and
                // ShowPurchaseDialogue then only hides.
                Transform dialogueText = purchaseDialogueBubble.transform.Find("Dialogue");
                purchaseDialogueLabel = dialogueText != null
                    ? dialogueText.GetComponent<TMP_Text>()
                    : null;
            }
        }

        private void RefreshMerchantPresentation()
        {
            Sprite portrait = shop != null && shop.Catalog != null
                ? shop.Catalog.MerchantPortrait
                : null;
            if (merchantPortrait != null)
            {
                merchantPortrait.sprite = portrait;
                // The image is disabled when the catalog has no portrait, so no empty white box is
                // drawn.
                merchantPortrait.enabled = portrait != null;
            }
        }

        private void ShowPurchaseDialogue(string dialogue)
        {
            // Empty text or any missing bubble part turns a show request into an instant hide.
            if (string.IsNullOrWhiteSpace(dialogue) ||
                purchaseDialogueBubble == null ||
                purchaseDialogueLabel == null ||
                purchaseDialogueCanvasGroup == null)
            {
                HidePurchaseDialogueImmediately();
                return;
            }

            purchaseDialogueLabel.text = dialogue.Trim();
            purchaseDialogueBubble.SetActive(true);
            // A running sequence is killed before the bubble is reset to transparent at 0.84
            // scale, so back-to-back purchases restart the animation cleanly.
            if (purchaseDialogueTween != null) purchaseDialogueTween.Kill();
            purchaseDialogueTween = null;
            Transform bubbleTransform = purchaseDialogueBubble.transform;
            purchaseDialogueCanvasGroup.alpha = 0f;
            bubbleTransform.localScale = Vector3.one * 0.84f;
            // Outside play mode, the bubble is shown fully and left visible without a tween.
            if (!Application.isPlaying)
            {
                purchaseDialogueCanvasGroup.alpha = 1f;
                bubbleTransform.localScale = Vector3.one;
                return;
            }
            // Fades in over 0.16 s while scaling 0.84 → 1 with an overshoot, holds for the visible
            // duration, then fades out over 0.14 s while shrinking to 0.92. With the default hold
            // that is 2.8 s in total. SetLink ties the sequence to the bubble's lifetime.
            purchaseDialogueTween = DOTween.Sequence()
                .SetUpdate(true)
                .SetLink(purchaseDialogueBubble)
                .Append(purchaseDialogueCanvasGroup
                    .DOFade(1f, PurchaseDialogueShowDuration))
                .Join(bubbleTransform
                    .DOScale(Vector3.one, PurchaseDialogueShowDuration)
                    .SetEase(Ease.OutBack))
                .AppendInterval(Mathf.Max(0f, purchaseDialogueVisibleDuration))
                .Append(purchaseDialogueCanvasGroup
                    .DOFade(0f, PurchaseDialogueHideDuration))
                .Join(bubbleTransform
                    .DOScale(Vector3.one * 0.92f, PurchaseDialogueHideDuration)
                    .SetEase(Ease.InQuad))
                .OnComplete(() =>
                {
                    // Clears the field before deactivating, so a later Kill call does not act on a
                    // finished sequence.
                    purchaseDialogueTween = null;
                    if (purchaseDialogueBubble != null)
                        purchaseDialogueBubble.SetActive(false);
                });
        }

        private void ShowPurchaseRestrictionDialogueIfNeeded()
        {
            if (shop == null || inventory == null) return;

            // Shop-wide restriction text shown after opening or resuming. Nothing is shown when
            // the shop returns no text.
            string dialogue = shop.GetPurchaseRestrictionDialogue(inventory, homeStorage);
            if (!string.IsNullOrWhiteSpace(dialogue))
                ShowPurchaseDialogue(dialogue);
        }

        private void ShowPurchaseRestrictionDialogueForOffer(int offerIndex)
        {
            if (shop == null || inventory == null) return;

            // The offer-specific line comes first, using the queue simulation in deferred mode.
            // When that yields nothing, the shop-wide restriction line is tried.
            string dialogue = deferPurchasesUntilArrival
                ? GetDeferredPurchaseRestrictionDialogue(offerIndex)
                : shop.GetPurchaseRestrictionDialogue(offerIndex, inventory, homeStorage);
            if (string.IsNullOrWhiteSpace(dialogue))
                dialogue = shop.GetPurchaseRestrictionDialogue(inventory, homeStorage);

            if (!string.IsNullOrWhiteSpace(dialogue))
                ShowPurchaseDialogue(dialogue);
        }

        /// <summary>
        /// Repeats CanBuy's deferred simulation to choose a line. Exhausted stock gives no line,
        /// lack of storage space comes before lack of coins, and empty means the purchase would
        /// pass.
        /// </summary>
        private string GetDeferredPurchaseRestrictionDialogue(int offerIndex)
        {
            MerchantOffer offer = shop?.GetOffer(offerIndex);
            if (offer == null || offer.Item == null || inventory == null ||
                shop.Catalog == null)
                return string.Empty;

            int pendingTotal = shop.GetBuyPrice(offerIndex, inventory);
            int sameOfferQuantity = offer.Quantity;
            int sameOfferPurchases = 0;
            for (int i = 0; i < pendingRemotePurchases.Count; i++)
            {
                int pending = pendingRemotePurchases[i];
                MerchantOffer pendingOffer = shop.GetOffer(pending);
                // A queued entry that no longer resolves yields no line, matching CanBuy, which
                // rejects the purchase in that case.
                if (pendingOffer == null || pendingOffer.Item == null)
                    return string.Empty;

                pendingTotal += shop.GetBuyPrice(pending, inventory);
                if (pending == offerIndex)
                    sameOfferPurchases++;
                if (pendingOffer.Item == offer.Item)
                    sameOfferQuantity += pendingOffer.Quantity;
            }
            if (sameOfferPurchases >= shop.GetRemainingStock(offerIndex)) return string.Empty;
            if (!shop.CanStorePurchase(
                inventory, homeStorage, offer.Item, sameOfferQuantity))
                return shop.Catalog.InventoryFullDialogue;
            return inventory.Coins >= pendingTotal
                ? string.Empty
                : shop.Catalog.InsufficientCoinsDialogue;
        }

        private void HidePurchaseDialogueImmediately()
        {
            // Also used as a general reset: the scale goes back to 1 so the next
            // ShowPurchaseDialogue starts from a known state.
            if (purchaseDialogueTween != null) purchaseDialogueTween.Kill();
            purchaseDialogueTween = null;
            if (purchaseDialogueCanvasGroup != null)
                purchaseDialogueCanvasGroup.alpha = 0f;
            if (purchaseDialogueBubble != null)
            {
                purchaseDialogueBubble.transform.localScale = Vector3.one;
                purchaseDialogueBubble.SetActive(false);
            }
        }

        private static GameObject CreateUiImage(string objectName, Transform parent)
        {
            var imageObject = new GameObject(
                objectName,
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(Image));
            // Passing false keeps the new object's local layout values rather than its world
            // position.
            imageObject.GetComponent<RectTransform>().SetParent(parent, false);
            return imageObject;
        }

        private void EnsurePanelSize()
        {
            var rect = panel != null ? panel.transform as RectTransform : null;
            if (rect == null) return;
            // Before the first layout pass the rect width can be 0, so sizeDelta is used instead.
            // Example: a width of 800 is raised to 960 around the current anchors.
            float width = rect.rect.width > 0f ? rect.rect.width : rect.sizeDelta.x;
            if (width < MerchantPanelMinimumWidth)
                rect.SetSizeWithCurrentAnchors(
                    RectTransform.Axis.Horizontal, MerchantPanelMinimumWidth);
        }

        private void EnsureSellDropZone()
        {
            if (panel == null)
            {
                return;
            }

            if (sellDropZone == null)
            {
                // Includes inactive children, so a hidden authored zone is reused rather than
                // duplicated.
                sellDropZone = panel.GetComponentInChildren<MerchantSellDropZone>(true);
            }

            if (sellDropZone == null)
            {
                GameObject zoneObject = new GameObject(
                    "SellDropZone",
                    typeof(RectTransform),
                    typeof(Image),
                    typeof(MerchantSellDropZone));
                var rect = zoneObject.GetComponent<RectTransform>();
                rect.SetParent(panel.transform, false);
                rect.anchorMin = new Vector2(1f, 0.5f);
                rect.anchorMax = new Vector2(1f, 0.5f);
                rect.pivot = new Vector2(1f, 0.5f);
                rect.anchoredPosition = new Vector2(-SellZoneRightMargin, -8f);
                rect.sizeDelta = new Vector2(SellZoneWidth, SellZoneHeight);
                sellDropZone = zoneObject.GetComponent<MerchantSellDropZone>();
            }

            TMP_FontAsset font = titleLabel != null
                ? titleLabel.font
                : coinsLabel != null ? coinsLabel.font : null;
            // Runs on every layout pass, even for an authored zone, so the zone always points back
            // to this view and gets the current font.
            sellDropZone.Configure(this, font);
        }

        private void BindInventory(CharacterInventory value)
        {
            // Rebinding the same inventory is ignored, so Refresh is never subscribed twice to the
            // same Changed event.
            if (inventory == value) return;
            if (inventory != null) inventory.Changed -= Refresh;
            inventory = value;
            if (inventory != null) inventory.Changed += Refresh;
        }

        private void AcquireModalBlock()
        {
            if (modalBlockActive) return;
            modalBlockActive = true;
            // The input block is pushed once per acquire. Time is then stopped through
            // TimeController when one exists, otherwise by setting Time.timeScale to zero, and the
            // prior value is saved for ReleaseModalBlock.
            GameplayInputGate.PushModalBlock();
            if (TimeController.Instance != null)
            {
                previousSpeed = TimeController.Instance.timeSpeedMultiplier;
                TimeController.Instance.SetSpeed(0f);
            }
            else
            {
                previousTimeScale = Time.timeScale;
                Time.timeScale = 0f;
            }
        }

        private void ReleaseModalBlock()
        {
            // Unregistering runs before the guard, so it happens even when no block is held, as in
            // OnDisable after a suspension.
            EscapeSubInterfaceStack.Unregister(this);
            if (!modalBlockActive) return;
            modalBlockActive = false;
            GameplayInputGate.PopModalBlock();
            // Restores whichever value the matching acquire saved. Whether a TimeController exists
            // is checked again here rather than remembered from the acquire.
            if (TimeController.Instance != null) TimeController.Instance.SetSpeed(previousSpeed);
            else Time.timeScale = previousTimeScale;
        }
    }
}
