/*
 * Runs an in-world merchant. When enabled, it rises from a point below its surface position. Only
 * after that animation ends does it register with the world interaction registry, so actors with a
 * CharacterInventory can open the shop view. Offers are built from the catalog on first use and
 * addressed by list index. A dictionary keyed by the same index tracks limited stock and is
 * cleared whenever the offer list is rebuilt. Purchases, sales and paid refreshes move coins
 * through the inventory, and departure sinks the merchant back underground before invoking a
 * callback. Offers, stock and counters can be captured into and restored from run save data.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Fenberio.Core;
using Fenberio.Events;
using Fenberio.Inventory;
using Fenberio.UI;
using Fenberio.World;
using UnityEngine;

namespace Fenberio.Economy
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Economy/Merchant Shop")]
    public sealed class MerchantShop : MonoBehaviour, IWorldInteractable, IGMDebugInfoProvider, IWorldEventDepartureHandler
    {
        [Header("商品")]
        [SerializeField] private MerchantCatalog catalog;
        [SerializeField] private MerchantShopView shopView;

        [SerializeField, Min(0f)] private float interactionDuration = 0.25f;

        [Header("钻地出现 / 离开")]
        [SerializeField, Tooltip("商人在地面上的最终定位。未配置时使用商人当前世界坐标。")] private Transform emergenceTarget;
        [SerializeField, Tooltip("实际上下移动的节点。未配置时移动当前商人根节点。")] private Transform animatedRoot;
        [SerializeField] private Vector3 undergroundOffset = new Vector3(0f, -1.5f, 0f);
        [SerializeField, Min(0f)] private float emergenceDuration = 0.65f;
        [SerializeField, Min(0f)] private float departureDuration = 0.5f;
        [SerializeField] private AnimationCurve emergenceCurve = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(1f, 1f));
        [SerializeField] private AnimationCurve departureCurve = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(1f, 1f));
        [SerializeField] private GameObject emergenceEffectPrefab;
        [SerializeField] private GameObject departureEffectPrefab;

        [SerializeField] private FeatureDebugSettings debug = new FeatureDebugSettings();

        /// <summary>
        /// Remaining stock per offer index, filled on demand by GetRemainingStock. Only offers with
        /// a positive Stock get entries, so a missing key means untouched stock, not sold out.
        /// </summary>
        private readonly Dictionary<int, int> remainingStock = new Dictionary<int, int>();
        /// <summary>
        /// An empty list means not yet built; EnsureOffers fills it from the catalog on first
        /// access.
        /// </summary>
        private readonly List<MerchantOffer> activeOffers = new List<MerchantOffer>(12);
        /// <summary>
        /// Holds the running emergence or departure coroutine so a new motion can stop the previous
        /// one.
        /// </summary>
        private Coroutine motionRoutine;
        /// <summary>
        /// Resting pose captured by BeginEmergence; departure sinks back to this point plus
        /// undergroundOffset.
        /// </summary>
        private Vector3 surfacePosition;
        private Quaternion surfaceRotation;
        /// <summary>
        /// Set only when emergence finishes and cleared on disable or departure; CanInteract
        /// requires it, so the shop cannot be opened while the merchant is still rising.
        /// </summary>
        private bool interactionRegistered;
        private bool departing;
        /// <summary>
        /// Selects which purchase dialogue line the catalog returns; reset on enable and carried
        /// through save data.
        /// </summary>
        private int successfulPurchaseCount;
        /// <summary>
        /// Number of paid refreshes so far, which sets the next refresh price.
        /// </summary>
        private int refreshCount;
        private string lastPurchaseDialogue = string.Empty;

        public MerchantCatalog Catalog => catalog;
        public int SuccessfulPurchaseCount => successfulPurchaseCount;
        public int RefreshCount => refreshCount;
        public string LastPurchaseDialogue => lastPurchaseDialogue;
        /// <summary>
        /// Reading Offers can build the offer list as a side effect.
        /// </summary>
        public IReadOnlyList<MerchantOffer> Offers
        {
            get
            {
                EnsureOffers();
                return activeOffers;
            }
        }
        public Transform InteractionTransform => animatedRoot != null ? animatedRoot : transform;
        public int GMDebugPriority => 230;
        public string GMDebugTitle => name + " (Merchant)";

        /// <summary>
        /// The counters reset on every enable, but activeOffers and remainingStock are not cleared,
        /// so an existing offer list survives a disable and re-enable.
        /// </summary>
        private void OnEnable()
        {
            departing = false;
            successfulPurchaseCount = 0;
            refreshCount = 0;
            lastPurchaseDialogue = string.Empty;
            EnsureOffers();
            BeginEmergence();
        }

        /// <summary>
        /// Stopping the coroutine here leaves the transform wherever the motion reached; an
        /// emergence stopped this way never registers the interaction.
        /// </summary>
        private void OnDisable()
        {
            UnregisterInteraction();
            if (motionRoutine != null)
            {
                StopCoroutine(motionRoutine);
                motionRoutine = null;
            }
            if (shopView != null)
            {
                shopView.Close();
            }
        }

        public string GetInteractionLabel(GameObject actor)
        {
            return catalog != null ? "交易：" + catalog.MerchantName : "交易";
        }

        public float GetInteractionDuration(GameObject actor)
        {
            return interactionDuration;
        }

        /// <summary>
        /// Every condition must hold: not departing, emergence finished, a catalog assigned, and an
        /// actor carrying a CharacterInventory. Interact and OpenRemotely both gate on this.
        /// </summary>
        public bool CanInteract(GameObject actor)
        {
            return !departing && interactionRegistered && catalog != null && actor != null && actor.GetComponent<CharacterInventory>() != null;
        }

        public bool Interact(GameObject actor)
        {
            if (!CanInteract(actor)) return false;
            // Falls back to the first MerchantShopView in the scene, inactive ones included, and
            // caches it in the field for later calls.
            if (shopView == null) shopView = FindObjectOfType<MerchantShopView>(true);
            if (shopView == null)
            {
                Debug.LogError("[MerchantShop] No MerchantShopView exists in the scene.", this);
                return false;
            }
            shopView.Open(this, actor.GetComponent<CharacterInventory>(), false);
            return true;
        }

        /// <summary>
        /// Runs the same checks as Interact, but fails without logging and returns the view through
        /// the out parameter; it opens the view with true where Interact passes false.
        /// </summary>
        public bool OpenRemotely(GameObject actor, out MerchantShopView view)
        {
            view = null;
            if (!CanInteract(actor)) return false;
            if (shopView == null) shopView = FindObjectOfType<MerchantShopView>(true);
            if (shopView == null) return false;
            view = shopView;
            shopView.Open(this, actor.GetComponent<CharacterInventory>(), true);
            return true;
        }

        public MerchantOffer GetOffer(int offerIndex)
        {
            EnsureOffers();
            return offerIndex >= 0 && offerIndex < activeOffers.Count ? activeOffers[offerIndex] : null;
        }

        /// <summary>
        /// A Stock of zero or less marks an unlimited offer and reports int.MaxValue. Otherwise the
        /// first query seeds the dictionary with the full Stock. Example: Stock 3 and never bought
        /// stores and returns 3; after one purchase TryBuy writes 2.
        /// </summary>
        public int GetRemainingStock(int offerIndex)
        {
            MerchantOffer offer = GetOffer(offerIndex);
            if (offer == null) return 0;
            if (offer.Stock <= 0) return int.MaxValue;
            if (!remainingStock.TryGetValue(offerIndex, out int amount))
            {
                amount = offer.Stock;
                remainingStock[offerIndex] = amount;
            }
            return amount;
        }

        public bool CanBuy(int offerIndex, CharacterInventory inventory)
        {
            return CanBuy(offerIndex, inventory, null);
        }

        /// <summary>
        /// Applies TryBuy's checks without buying: the offer has an item, stock remains, coins
        /// cover the discounted price, and hotbar plus optional seed storage can hold the whole
        /// quantity. Its only side effect is seeding stock entries.
        /// </summary>
        public bool CanBuy(int offerIndex, CharacterInventory inventory, HomeStorage storage)
        {
            MerchantOffer offer = GetOffer(offerIndex);
            return offer != null && offer.Item != null && inventory != null && GetRemainingStock(offerIndex) > 0 && inventory.Coins >= GetBuyPrice(offerIndex, inventory) && CanStorePurchase(inventory, storage, offer.Item, offer.Quantity);
        }

        /// <summary>
        /// Items flagged EntersPersistentPassiveBar always fit. Otherwise the full quantity must
        /// fit across hotbar and seed storage combined. Example: quantity 5 with hotbar room 3 and
        /// seed room 2 passes; with no storage it fails.
        /// </summary>
        public bool CanStorePurchase(CharacterInventory inventory, HomeStorage storage, ItemDefinition item, int amount)
        {
            if (inventory == null || item == null || amount <= 0) return false;
            if (item.EntersPersistentPassiveBar) return true;
            int hotbarCapacity = inventory.Hotbar.GetAddCapacity(item);
            int seedCapacity = storage != null ? storage.Seeds.GetAddCapacity(item) : 0;
            return hotbarCapacity + seedCapacity >= amount;
        }

        /// <summary>
        /// The discount is read from the inventory's auxiliary equipment effects at call time, so
        /// the quoted price follows the current equipment.
        /// </summary>
        public int GetBuyPrice(int offerIndex, CharacterInventory inventory)
        {
            MerchantOffer offer = GetOffer(offerIndex);
            if (offer == null) return 0;
            float discount = AuxiliaryEquipmentEffects.Resolve(inventory).MerchantPurchaseDiscount;
            return ApplyPurchaseDiscount(offer.BuyPrice, discount);
        }

        public string GetPurchaseRestrictionDialogue(CharacterInventory inventory) { return GetPurchaseRestrictionDialogue(inventory, null); }
        /// <summary>
        /// Returns empty text when the offer is missing, unconfigured or sold out, or when nothing
        /// blocks the purchase. A lack of space is reported before a lack of coins.
        /// </summary>
        public string GetPurchaseRestrictionDialogue(int offerIndex, CharacterInventory inventory, HomeStorage storage = null)
        {
            if (inventory == null || catalog == null) return string.Empty;
            MerchantOffer offer = GetOffer(offerIndex);
            if (offer == null || offer.Item == null || GetRemainingStock(offerIndex) <= 0) return string.Empty;
            if (!CanStorePurchase(inventory, storage, offer.Item, offer.Quantity)) return catalog.InventoryFullDialogue;
            return inventory.Coins < GetBuyPrice(offerIndex, inventory) ? catalog.InsufficientCoinsDialogue : string.Empty;
        }

        /// <summary>
        /// Returns empty text if some available offer is affordable and some, possibly different,
        /// offer is storable. Storage problems take priority over coin problems, and an empty or
        /// sold-out list yields empty text.
        /// </summary>
        public string GetPurchaseRestrictionDialogue(CharacterInventory inventory, HomeStorage storage)
        {
            if (inventory == null || catalog == null) return string.Empty;
            EnsureOffers();
            bool hasAvailableOffer = false, hasAffordableOffer = false, hasStorableOffer = false;
            for (int i = 0; i < activeOffers.Count; i++)
            {
                MerchantOffer offer = activeOffers[i];
                if (offer == null || offer.Item == null || GetRemainingStock(i) <= 0) continue;
                hasAvailableOffer = true;
                if (inventory.Coins >= GetBuyPrice(i, inventory)) hasAffordableOffer = true;
                if (CanStorePurchase(inventory, storage, offer.Item, offer.Quantity)) hasStorableOffer = true;
            }
            if (!hasAvailableOffer) return string.Empty;
            if (!hasStorableOffer) return catalog.InventoryFullDialogue;
            return hasAffordableOffer ? string.Empty : catalog.InsufficientCoinsDialogue;
        }

        /// <summary>
        /// The discount is clamped to 0–0.95 and the result is rounded up, with a floor of 1 for
        /// any positive price. Example: 10 at 0.25 gives 7.5, rounded to 8; 10 at 1.0 clamps to
        /// 0.95, giving 0.5, then 1; a base of 0 or less costs 0.
        /// </summary>
        public static int ApplyPurchaseDiscount(int basePrice, float discount)
        {
            int safePrice = Mathf.Max(0, basePrice);
            if (safePrice <= 0) return 0;
            float multiplier = 1f - Mathf.Clamp(discount, 0f, 0.95f);
            return Mathf.Max(1, Mathf.CeilToInt(safePrice * multiplier));
        }

        public int GetRefreshPrice()
        {
            return CalculateRefreshPrice(catalog != null ? catalog.InitialRefreshPrice : 0, refreshCount);
        }

        /// <summary>
        /// The multiplier runs 1, 2, 3, 5, 8… as completed refreshes go 0, 1, 2, 3, 4. With initial
        /// price 10 and three refreshes done, the loop runs twice (2→3→5), giving 50. Long
        /// arithmetic and the caps hold the result at int.MaxValue instead of wrapping.
        /// </summary>
        public static int CalculateRefreshPrice(int initialPrice, int completedRefreshes)
        {
            long basePrice = Mathf.Max(0, initialPrice);
            if (basePrice == 0L) return 0;
            int clampedRefreshCount = Mathf.Max(0, completedRefreshes);
            long multiplier = 1L;
            if (clampedRefreshCount > 0)
            {
                // Fibonacci growth keeps the first repeated refresh affordable while
                // making long-running, lucrative runs progressively expensive.
                long previous = 1L;
                long current = 2L;
                // The loop ends early once current reaches int.MaxValue, so huge refresh counts
                // stop iterating.
                for (int step = 1; step < clampedRefreshCount && current < int.MaxValue; step++)
                {
                    long next = previous + current;
                    previous = current;
                    current = Math.Min(next, int.MaxValue);
                }
                multiplier = current;
            }
            return (int)Math.Min(int.MaxValue, basePrice * multiplier);
        }

        /// <summary>
        /// The price comes from refreshCount before the increment, so the first refresh costs
        /// exactly the initial price. Coins are spent before the catalog builds the new list.
        /// </summary>
        public bool TryRefresh(CharacterInventory inventory, out string message)
        {
            message = string.Empty;
            if (catalog == null || inventory == null)
            {
                message = "无法刷新当前商店。";
                return false;
            }

            int price = GetRefreshPrice();
            if (!inventory.TrySpendCoins(price))
            {
                message = string.Format("金币不足，刷新需要 {0} 金币。", price);
                return false;
            }

            List<MerchantOffer> offers = catalog.BuildRuntimeOffers();
            activeOffers.Clear();
            activeOffers.AddRange(offers);
            // Stock is cleared together with the list because remaining amounts are keyed by index
            // and would otherwise attach to different offers.
            remainingStock.Clear();
            if (refreshCount < int.MaxValue) refreshCount++;
            message = string.Format("已刷新全部商品，花费 {0} 金币。", price);
            debug.Log(this, "MerchantShop", message);
            return true;
        }

        public bool TryBuy(int offerIndex, CharacterInventory inventory, out string message)
        {
            return TryBuy(offerIndex, inventory, null, out message);
        }

        /// <summary>
        /// The check order fixes which message the player sees: invalid offer, unconfigured item,
        /// sold out, no room, then coins. Coins are spent before any item moves, so the rollback
        /// branch can refund exactly the price.
        /// </summary>
        public bool TryBuy(int offerIndex, CharacterInventory inventory, HomeStorage storage, out string message)
        {
            message = string.Empty;
            MerchantOffer offer = GetOffer(offerIndex);
            if (offer == null || inventory == null) { message = "无效商品。"; return false; }
            if (offer.Item == null) { message = "商品未配置。"; return false; }
            if (GetRemainingStock(offerIndex) <= 0) { message = "已经售罄。"; return false; }
            if (!CanStorePurchase(inventory, storage, offer.Item, offer.Quantity))
            {
                message = catalog != null && !string.IsNullOrWhiteSpace(catalog.InventoryFullDialogue)
                    ? catalog.InventoryFullDialogue
                    : string.Format("背包与仓库没有足够空间容纳整组 {0}×{1}。", offer.Item.DisplayName, offer.Quantity);
                return false;
            }

            int price = GetBuyPrice(offerIndex, inventory);
            if (!inventory.TrySpendCoins(price)) { message = "金币不足。"; return false; }

            // Collectibles must never disappear because both persistent destinations are full.
            int toHotbar = offer.Item.EntersPersistentPassiveBar ? offer.Quantity : Mathf.Min(offer.Quantity, inventory.Hotbar.GetAddCapacity(offer.Item));
            // The code treats Acquire's return as the amount not added. Example: quantity 5 with
            // hotbar room 3 gives toHotbar 3; Acquire returns 0, so reservedForStorage is 3 and
            // toSeed is 2, and seed storage receives the last 2. Persistent passive items send the
            // full quantity to Acquire.
            int remainingToHotbar = inventory.Acquire(offer.Item, toHotbar);
            int reservedForStorage = toHotbar - remainingToHotbar;
            int toSeed = offer.Quantity - reservedForStorage;
            // Without storage, the whole seed share counts as undelivered, which sends the
            // purchase into the rollback branch.
            int remainingToSeed = toSeed > 0 && storage != null ? storage.Seeds.Add(offer.Item, toSeed) : toSeed;
            if (remainingToSeed > 0)
            {
                // Preflight capacity normally prevents this. If a stack capacity rule changed between
                // preflight and transfer, restore the purchase and its coins rather than losing items.
                int storedBeforeFailure = toSeed - remainingToSeed;
                if (reservedForStorage > 0 && !inventory.TryRemove(offer.Item, reservedForStorage))
                    Debug.LogError($"[{nameof(MerchantShop)}] Failed to roll back {reservedForStorage} partially added {offer.Item.DisplayName} after inventory capacity changed.", this);
                if (storedBeforeFailure > 0 && !storage.Seeds.Remove(offer.Item, storedBeforeFailure))
                    Debug.LogError($"[{nameof(MerchantShop)}] Failed to roll back {storedBeforeFailure} partially stored {offer.Item.DisplayName} after storage capacity changed.", this);
                // Coins are refunded even when a removal above failed; those failures are only
                // logged.
                inventory.AddCoins(price);
                message = "背包或仓库容量发生变化，购买已取消。";
                return false;
            }
            // Only limited offers count down; unlimited ones never get a dictionary entry.
            if (offer.Stock > 0) remainingStock[offerIndex] = GetRemainingStock(offerIndex) - 1;
            lastPurchaseDialogue = catalog != null ? catalog.GetPurchaseDialogue(successfulPurchaseCount) : string.Empty;
            successfulPurchaseCount++;
            message = string.Format("购买 {0}×{1}，花费 {2} 金币。", offer.Item.DisplayName, offer.Quantity, price);
            Audio.GameplayAudioRouter.TryPlayPurchase();
            debug.Log(this, "MerchantShop", message);
            return true;
        }

        /// <summary>
        /// Sells exactly one unit of the selected hotbar stack. The quote is computed first, and
        /// the item is consumed only if quoting succeeds; CompleteSale then credits the item
        /// actually consumed.
        /// </summary>
        public bool TrySellSelected(CharacterInventory inventory, out string message)
        {
            message = string.Empty;
            ItemStack selected = inventory != null ? inventory.SelectedStack : null;
            if (selected == null || selected.IsEmpty)
            {
                message = "快捷栏当前没有物品。";
                return false;
            }

            ItemDefinition item = selected.Item;
            if (!TryGetSellQuote(inventory, inventory.Hotbar, item, 1, out _, out int totalValue, out message) ||
                !inventory.TryConsumeSelected(item.Kind, out ItemDefinition consumed))
            {
                // This generic text is used only when no earlier step set a message.
                if (string.IsNullOrEmpty(message)) message = "该物品无法出售。";
                return false;
            }

            CompleteSale(inventory, consumed, 1, totalValue, out message);
            return true;
        }

        /// <summary>
        /// The source must be the inventory's hotbar or backpack, or the extra container the caller
        /// allows. The total is floored and uses double to avoid overflow before the cap. Example:
        /// 1.5 × 3 = 4.5 gives 4 coins. No coins or items change here.
        /// </summary>
        public bool TryGetSellQuote(CharacterInventory inventory, InventoryContainer source, ItemDefinition item, int amount,
            out float unitPrice, out int totalPrice, out string message, InventoryContainer additionalAllowedSource = null)
        {
            unitPrice = 0f;
            totalPrice = 0;
            message = string.Empty;
            bool allowedInventorySource = inventory != null && (source == inventory.Hotbar || source == inventory.Backpack);
            bool allowedSpecialSource = additionalAllowedSource != null && source == additionalAllowedSource;
            if (inventory == null || source == null || (!allowedInventorySource && !allowedSpecialSource))
            {
                message = "只能出售玩家快捷栏、背包或当前仓库中的物品。";
                return false;
            }

            if (item == null || amount <= 0)
            {
                message = "没有可出售的物品。";
                return false;
            }

            unitPrice = GetUnitSellValue(item);
            if (unitPrice <= 0f)
            {
                message = item.DisplayName + " 无法出售。";
                return false;
            }

            double rawTotal = (double)unitPrice * amount;
            totalPrice = rawTotal >= int.MaxValue ? int.MaxValue : Math.Max(0, (int)Math.Floor(rawTotal));
            message = string.Format("{0}×{1}：", item.DisplayName, amount) +
                      string.Format("{0}×{1} = {2} 金币", FormatSellValue(unitPrice), amount, totalPrice);
            return true;
        }

        /// <summary>
        /// Only credits coins and builds the message; removing the sold items is the caller's job,
        /// as TrySellSelected does beforehand. Negative totals become 0, and the displayed amount
        /// is at least 1.
        /// </summary>
        public void CompleteSale(CharacterInventory inventory, ItemDefinition item, int amount, int totalPrice, out string message)
        {
            int safeTotal = Mathf.Max(0, totalPrice);
            inventory?.AddCoins(safeTotal);
            message = item != null
                ? string.Format("出售 {0}×{1}，获得 {2} 金币。", item.DisplayName, Mathf.Max(1, amount), safeTotal)
                : string.Format("出售物品，获得 {0} 金币。", safeTotal);
            debug.Log(this, "MerchantShop", message);
        }


        private float GetUnitSellValue(ItemDefinition item)
        {
            return item != null && catalog != null ? catalog.GetSellValue(item) : 0f;
        }

        /// <summary>
        /// Shows up to two decimals with trailing zeros dropped, using the invariant culture for a
        /// '.' separator. Examples: 1.5 gives "1.5", 2 gives "2", 1.256 gives "1.26"; negatives
        /// show as "0".
        /// </summary>
        public static string FormatSellValue(float value)
        {
            return Mathf.Max(0f, value).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A second call while already departing runs its callback at once instead of waiting for
        /// the running animation. The first call unregisters and closes the view before sinking, so
        /// the shop cannot be opened during departure.
        /// </summary>
        public void BeginDeparture(Action onCompleted)
        {
            if (departing)
            {
                onCompleted?.Invoke();
                return;
            }
            departing = true;
            UnregisterInteraction();
            if (shopView != null) shopView.Close();
            if (motionRoutine != null) StopCoroutine(motionRoutine);
            motionRoutine = StartCoroutine(AnimateDeparture(onCompleted));
        }

        public void AppendGMDebugInfo(System.Text.StringBuilder builder)
        {
            builder.AppendLine("[Merchant]");
            builder.Append("Catalog: ").AppendLine(catalog != null ? catalog.name : "none");
            builder.Append("Offers: ").AppendLine(Offers.Count.ToString());
        }

        /// <summary>
        /// Builds only when the list is empty, so a catalog that yields no offers is asked again on
        /// every access.
        /// </summary>
        private void EnsureOffers()
        {
            if (activeOffers.Count > 0 || catalog == null) return;
            activeOffers.AddRange(catalog.BuildRuntimeOffers());
            remainingStock.Clear();
        }

        /// <summary>
        /// Appends one merchant record per call. Offers without an item are skipped, so saved
        /// positions can differ from live indices.
        /// </summary>
        public void CaptureProgress(Gameplay.RunSaveData data)
        {
            if (data == null || catalog == null) return;
            EnsureOffers();
            Gameplay.RunSaveMerchant saved = new Gameplay.RunSaveMerchant
            {
                catalogName = catalog.name,
                successfulPurchaseCount = successfulPurchaseCount,
                refreshCount = refreshCount
            };
            for (int i = 0; i < activeOffers.Count; i++)
            {
                MerchantOffer offer = activeOffers[i];
                if (offer == null || offer.Item == null) continue;
                // -1 marks unlimited stock; RestoreProgress leaves such offers without a
                // dictionary entry.
                int remaining = offer.Stock <= 0 ? -1 : GetRemainingStock(i);
                saved.offers.Add(new Gameplay.RunSaveMerchantOffer
                {
                    itemId = offer.Item.ItemId,
                    genome = offer.Item.HybridGenome != null ? Gameplay.RunSaveService.CaptureGenome(offer.Item.HybridGenome) : null,
                    buyPrice = offer.BuyPrice,
                    sellPrice = offer.SellPrice,
                    quantity = offer.Quantity,
                    stock = offer.Stock,
                    remainingStock = remaining
                });
            }
            data.merchants.Add(saved);
        }

        /// <summary>
        /// Replaces the live list with saved offers resolved through the default item catalog.
        /// Unknown items are skipped, and stock is keyed by the new list position, so remaining
        /// counts stay with the right offers. If nothing resolves, the list stays empty and the
        /// next access rebuilds it from the catalog.
        /// </summary>
        public void RestoreProgress(Gameplay.RunSaveMerchant saved)
        {
            if (saved == null || catalog == null) return;
            ItemCatalog items = ItemCatalog.LoadDefault();
            activeOffers.Clear();
            remainingStock.Clear();
            for (int i = 0; i < saved.offers.Count; i++)
            {
                Gameplay.RunSaveMerchantOffer entry = saved.offers[i];
                if (entry == null) continue;
                ItemDefinition item = Gameplay.RunSaveService.ResolveItemForStack(items, entry.itemId, entry.genome);
                if (item == null)
                {
                    Debug.LogWarning($"[MerchantShop] 存档引用未知商品 '{entry.itemId}'，已跳过。", this);
                    continue;
                }
                activeOffers.Add(new MerchantOffer(item, entry.buyPrice, entry.sellPrice, entry.stock, entry.quantity));
                if (entry.remainingStock >= 0) remainingStock[activeOffers.Count - 1] = entry.remainingStock;
            }
            successfulPurchaseCount = Mathf.Max(0, saved.successfulPurchaseCount);
            refreshCount = Mathf.Max(0, saved.refreshCount);
        }

        /// <summary>
        /// Takes the resting pose from emergenceTarget, or from the moving transform itself. It
        /// then snaps the transform underground by undergroundOffset, spawns the effect at the
        /// surface and starts the rise; registration waits for AnimateEmergence to end.
        /// </summary>
        private void BeginEmergence()
        {
            Transform moving = animatedRoot != null ? animatedRoot : transform;
            surfacePosition = emergenceTarget != null ? emergenceTarget.position : moving.position;
            surfaceRotation = emergenceTarget != null ? emergenceTarget.rotation : moving.rotation;
            moving.SetPositionAndRotation(surfacePosition + undergroundOffset, surfaceRotation);
            SpawnEffect(emergenceEffectPrefab, surfacePosition, surfaceRotation);
            if (motionRoutine != null) StopCoroutine(motionRoutine);
            motionRoutine = StartCoroutine(AnimateEmergence());
        }

        private IEnumerator AnimateEmergence()
        {
            Transform moving = animatedRoot != null ? animatedRoot : transform;
            Vector3 from = surfacePosition + undergroundOffset;
            float duration = Mathf.Max(0f, emergenceDuration);
            if (duration <= 0f)
            {
                moving.position = surfacePosition;
            }
            else
            {
                // Unscaled delta time keeps the motion running while Time.timeScale is zero. The
                // assignment after the loop snaps exactly to the surface, since the last frame can
                // stop short of normalized 1.
                for (float elapsed = 0f; elapsed < duration; elapsed += Time.unscaledDeltaTime)
                {
                    float normalized = Mathf.Clamp01(elapsed / duration);
                    moving.position = Vector3.LerpUnclamped(from, surfacePosition, Evaluate(emergenceCurve, normalized));
                    yield return null;
                }
                moving.position = surfacePosition;
            }
            // Clearing motionRoutine before registering lets a later BeginDeparture see that
            // nothing is running.
            motionRoutine = null;
            RegisterInteraction();
        }

        private IEnumerator AnimateDeparture(Action onCompleted)
        {
            Transform moving = animatedRoot != null ? animatedRoot : transform;
            // Departure starts from the current position rather than the surface, so it continues
            // from wherever an interrupted rise stopped.
            Vector3 from = moving.position;
            Vector3 to = surfacePosition + undergroundOffset;
            SpawnEffect(departureEffectPrefab, surfacePosition, surfaceRotation);
            float duration = Mathf.Max(0f, departureDuration);
            if (duration > 0f)
            {
                for (float elapsed = 0f; elapsed < duration; elapsed += Time.unscaledDeltaTime)
                {
                    float normalized = Mathf.Clamp01(elapsed / duration);
                    moving.position = Vector3.LerpUnclamped(from, to, Evaluate(departureCurve, normalized));
                    yield return null;
                }
            }
            // Snaps to the underground point even when the duration is zero, then invokes the
            // callback.
            moving.position = to;
            motionRoutine = null;
            onCompleted?.Invoke();
        }

        private void RegisterInteraction()
        {
            // Registration is refused once departure has begun.
            if (interactionRegistered || departing) return;
            WorldInteractionRegistry.Register(this);
            interactionRegistered = true;
        }

        private void UnregisterInteraction()
        {
            if (!interactionRegistered) return;
            WorldInteractionRegistry.Unregister(this);
            interactionRegistered = false;
        }

        /// <summary>
        /// A missing or keyless curve falls back to linear timing by returning t unchanged.
        /// </summary>
        private static float Evaluate(AnimationCurve curve, float t)
        {
            return curve != null && curve.length > 0 ? curve.Evaluate(t) : t;
        }

        /// <summary>
        /// Without a prefab, a procedural dirt burst is built instead; prefab instances get
        /// Combat.ParticleEffectAutoDestroy added.
        /// </summary>
        private static void SpawnEffect(GameObject prefab, Vector3 position, Quaternion rotation)
        {
            if (prefab == null)
            {
                SpawnFallbackBurrowEffect(position, rotation);
                return;
            }
            GameObject effect = Instantiate(prefab, position, rotation);
            effect.AddComponent<Combat.ParticleEffectAutoDestroy>();
        }

        // Zero-asset fallback: a brief dirt burst used when no effect prefab is assigned.
        private static void SpawnFallbackBurrowEffect(Vector3 position, Quaternion rotation)
        {
            var effect = new GameObject("MerchantBurrowEffect");
            effect.transform.SetPositionAndRotation(position, rotation);

            var particles = effect.AddComponent<ParticleSystem>();
            var main = particles.main;
            main.duration = 0.45f;
            main.loop = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.3f, 0.65f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.55f, 1.35f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.22f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.26f, 0.12f, 0.045f, 0.9f), new Color(0.58f, 0.35f, 0.12f, 0.95f));
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.gravityModifier = 0.35f;
            // The Destroy stop action removes the whole GameObject once the non-looping system
            // finishes, so nothing needs to track it.
            main.stopAction = ParticleSystemStopAction.Destroy;

            var emission = particles.emission;
            emission.rateOverTime = 0f;
            // A single burst at time zero, with no continuous rate, emits all particles at once.
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 18) });

            var shape = particles.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 0.32f;
            shape.radiusThickness = 0.45f;

            var renderer = effect.GetComponent<ParticleSystemRenderer>();
            renderer.sortingOrder = 100;
            particles.Play(true);
        }
    }
}
