/*
 * Defines a merchant's stock as an editor asset: sixteen product slots, each either a fixed item,
 * a draw from a pool of random item options, or a freshly generated hybrid seed.
 * BuildRuntimeOffers turns those slots into a per-visit offer list. GetSellValue and GetSellPrice
 * price items the player sells back, using seed part rarities when a seed carries no value of its
 * own. Purchase dialogue is chosen by how many purchases came before. BuildRuntimeOffers, Offers
 * and Configure first call EnsureProductSlots, so a slot array of the wrong length or with null
 * entries is repaired before use.
 */
using System;
using System.Collections.Generic;
using Fenberio.Farming.Hybridization;
using Fenberio.Inventory;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Fenberio.Economy
{
    /// <summary>
    /// A purchasable bundle: Quantity items of Item for BuyPrice coins, with Stock bundles
    /// available. The getters clamp, so out-of-range serialized values still read as non-negative
    /// prices and stock and a bundle size of at least one.
    /// </summary>
    [Serializable]
    public sealed class MerchantOffer
    {
        [SerializeField]
        private ItemDefinition item;

        [SerializeField, Min(0)]
        private int buyPrice = 2;

        [SerializeField, Min(0)]
        private int sellPrice = 1;

        [SerializeField, Min(1)]
        private int quantity = 1;

        [SerializeField, Min(0)]
        [Tooltip("0 表示无限组。")]
        private int stock;

        public ItemDefinition Item => item;
        public int BuyPrice => Mathf.Max(0, buyPrice);
        public int SellPrice => Mathf.Max(0, sellPrice);
        public int Quantity => Mathf.Max(1, quantity);
        public int Stock => Mathf.Max(0, stock);

        /// <summary>
        /// Parameterless constructor for serialization and inspector-created list entries; the
        /// field initializers supply the defaults.
        /// </summary>
        public MerchantOffer()
        {
        }

        /// <summary>
        /// Clamps each argument the same way the getters do. The catalog passes 0 as resalePrice
        /// for offers built from fixed and seed slots.
        /// </summary>
        public MerchantOffer(ItemDefinition definition, int purchasePrice,
            int resalePrice, int availableStock = 0, int bundleQuantity = 1)
        {
            item = definition;
            buyPrice = Mathf.Max(0, purchasePrice);
            sellPrice = Mathf.Max(0, resalePrice);
            stock = Mathf.Max(0, availableStock);
            quantity = Mathf.Max(1, bundleQuantity);
        }
    }

    /// <summary>
    /// One entry in the random item pool. Its sell price is hidden in the inspector but is still
    /// copied into the runtime offer built from it.
    /// </summary>
    [Serializable]
    public sealed class MerchantRandomItemOption
    {
        [SerializeField]
        private ItemDefinition item;

        [SerializeField, Min(1)]
        private int quantity = 1;

        [SerializeField, Min(0)]
        private int buyPrice = 3;

        [SerializeField, HideInInspector]
        private int sellPrice = 1;

        public ItemDefinition Item => item;
        public int Quantity => Mathf.Max(1, quantity);
        public int BuyPrice => Mathf.Max(0, buyPrice);
        public int SellPrice => Mathf.Max(0, sellPrice);

        /// <summary>
        /// Called from the catalog's OnValidate to write the clamped values back into the
        /// serialized fields.
        /// </summary>
        public void Validate()
        {
            quantity = Mathf.Max(1, quantity);
            buyPrice = Mathf.Max(0, buyPrice);
            sellPrice = Mathf.Max(0, sellPrice);
        }
    }

    /// <summary>
    /// Setup of one product slot. FixedItem and FixedPrice are read only for FixedItem slots;
    /// Quantity is used by both fixed and seed slots.
    /// </summary>
    [Serializable]
    public sealed class MerchantCatalogSlot
    {
        [SerializeField]
        private MerchantCatalogSlotType slotType;

        /// <summary>
        /// Has no inspector Min, so Validate and the getter are what keep this at least one.
        /// </summary>
        [SerializeField]
        private int quantity = 1;

        [SerializeField]
        private ItemDefinition fixedItem;

        [SerializeField]
        private int fixedPrice;

        public MerchantCatalogSlotType SlotType => slotType;
        public ItemDefinition FixedItem => fixedItem;
        public int Quantity => Mathf.Max(1, quantity);
        public int FixedPrice => Mathf.Max(0, fixedPrice);

        /// <summary>
        /// Turns a slot of any type into a fixed-item slot; Configure relies on this to overwrite
        /// random slots.
        /// </summary>
        public void ConfigureFixed(ItemDefinition item, int amount, int price)
        {
            slotType = MerchantCatalogSlotType.FixedItem;
            fixedItem = item;
            quantity = Mathf.Max(1, amount);
            fixedPrice = Mathf.Max(0, price);
        }

        public void Validate()
        {
            quantity = Mathf.Max(1, quantity);
            fixedPrice = Mathf.Max(0, fixedPrice);
        }
    }

    [CreateAssetMenu(fileName = "MerchantCatalog", menuName = "Fenberio/经济/商人目录")]
    public sealed class MerchantCatalog : ScriptableObject
    {
        private const int ProductSlotCount = 16;
        private const int ProductColumnCount = 4;
        private const int ProductRowsPerColumn = 4;
        /// <summary>
        /// How many times a seed slot retries seed generation before it gives up and leaves the
        /// slot empty.
        /// </summary>
        private const int MaximumRandomSeedAttemptsPerSlot = 16;

        [SerializeField]
        private string merchantId;

        [SerializeField]
        private string merchantName = "旅行商人";

        [SerializeField]
        private Sprite merchantPortrait;

        /// <summary>
        /// Shown in order, one per purchase, before any random line is used; see
        /// GetPurchaseDialogue.
        /// </summary>
        [SerializeField]
        private List<string> sequentialPurchaseDialogues = new List<string>
        {
            "第一次光顾？慢慢挑，货都是真东西。",
            "眼光不错，这件很适合你。"
        };

        [SerializeField]
        private List<string> randomPurchaseDialogues = new List<string>
        {
            "多谢惠顾！",
            "还需要什么，尽管看看。"
        };

        [SerializeField]
        private string insufficientCoinsDialogue = "看来你没带够钱";

        [SerializeField]
        private string inventoryFullDialogue = "你东西太多了，清理下背包再来吧";

        [SerializeField, Min(0)]
        private int fallbackSellPrice = 1;

        /// <summary>
        /// Its length is forced to ProductSlotCount by EnsureProductSlots: extra slots are dropped
        /// and missing ones are created empty.
        /// </summary>
        [SerializeField, HideInInspector]
        private MerchantCatalogSlot[] productSlots = CreateEmptySlots();

        [SerializeField]
        private List<MerchantRandomItemOption> randomItemOptions = new List<MerchantRandomItemOption>();

        [SerializeField]
        private PlantHybridizationSettings hybridizationSettings;

        /// <summary>
        /// Multiplies the generator's seed price before rounding up and scaling by bundle quantity.
        /// </summary>
        [SerializeField, Min(0f)]
        private float randomSeedPriceCoefficient = 2f;

        [SerializeField, Min(0)]
        [Tooltip("0 表示无限组。")]
        private int defaultBundleStock = 1;

        [SerializeField, Min(0)]
        [Tooltip("第一次刷新所需金币。后续价格按 1、2、3、5、8……倍递增。")]
        private int initialRefreshPrice = 10;

        public string MerchantId =>
            string.IsNullOrWhiteSpace(merchantId) ? name : merchantId.Trim();
        public string MerchantName =>
            string.IsNullOrWhiteSpace(merchantName) ? name : merchantName.Trim();
        public Sprite MerchantPortrait => merchantPortrait;
        public IReadOnlyList<string> SequentialPurchaseDialogues => sequentialPurchaseDialogues;
        public IReadOnlyList<string> RandomPurchaseDialogues => randomPurchaseDialogues;
        public string InsufficientCoinsDialogue => insufficientCoinsDialogue?.Trim() ?? string.Empty;
        public string InventoryFullDialogue => inventoryFullDialogue?.Trim() ?? string.Empty;
        public int FallbackSellPrice => Mathf.Max(0, fallbackSellPrice);
        public int InitialRefreshPrice => Mathf.Max(0, initialRefreshPrice);
        public int SlotCount => ProductSlotCount;
        public IReadOnlyList<MerchantCatalogSlot> ProductSlots => productSlots;

        /// <summary>
        /// Builds a fresh list on each access and lists only fixed slots that hold an item.
        /// </summary>
        public IReadOnlyList<MerchantOffer> Offers => BuildFixedOfferSnapshot();

        /// <summary>
        /// Returns one entry per product slot, in slot order, with null for any slot that produced
        /// nothing, so index i of the result matches slot i. Each call draws new random items and
        /// seeds, so results differ between calls.
        /// </summary>
        public List<MerchantOffer> BuildRuntimeOffers()
        {
            EnsureProductSlots();
            var runtimeOffers = new List<MerchantOffer>(ProductSlotCount);
            // Random item slots draw from this pool without replacement, and TakeRandomItem
            // refills it only once it is empty. With options A and B and three random slots, the
            // first two slots get A and B in some order and only the third can repeat.
            var remainingRandomItems = BuildRandomItemPool();
            for (var index = 0; index < productSlots.Length; index++)
            {
                var slot = productSlots[index];
                var beforeCount = runtimeOffers.Count;
                if (slot != null)
                {
                    switch (slot.SlotType)
                    {
                        case MerchantCatalogSlotType.FixedItem:
                            AddOffer(runtimeOffers, slot.FixedItem, slot.FixedPrice,
                                slot.Quantity, defaultBundleStock);
                            break;
                        case MerchantCatalogSlotType.RandomItem:
                            var randomItem = TakeRandomItem(ref remainingRandomItems);
                            if (randomItem == null)
                            {
                                break;
                            }
                            runtimeOffers.Add(new MerchantOffer(randomItem.Item,
                                randomItem.BuyPrice, randomItem.SellPrice,
                                defaultBundleStock, randomItem.Quantity));
                            break;
                        case MerchantCatalogSlotType.RandomSeed:
                            TryAddRandomSeedOffer(runtimeOffers, slot.Quantity, index);
                            break;
                    }
                }
                // The null placeholder keeps slot positions stable when a fixed slot has no item,
                // the random pool is empty, or seed generation failed.
                if (runtimeOffers.Count == beforeCount)
                {
                    runtimeOffers.Add(null);
                }
            }
            return runtimeOffers;
        }

        /// <summary>
        /// Rounds down: a sell value of 2.9 pays 2 coins.
        /// </summary>
        public int GetSellPrice(ItemDefinition item) =>
            Mathf.Max(0, Mathf.FloorToInt(GetSellValue(item)));

        /// <summary>
        /// Seeds whose own sell value is zero or negative are priced from their parts. Every other
        /// item, including a seed with a positive value, uses the item's own value unchanged.
        /// </summary>
        public float GetSellValue(ItemDefinition item)
        {
            if (item == null)
            {
                return 0f;
            }
            if (item.Kind == ItemKind.Seed && item.MerchantSellValue <= 0f)
            {
                return GetSeedSellValue(item);
            }
            return item.MerchantSellValue;
        }

        /// <summary>
        /// Sums the rarity sell values of the seed's head, body and root parts. Parts come from the
        /// seed's hybrid genome first, otherwise from its source plant, which is found directly or
        /// through the registry. The catalog's own hybridization settings take priority over
        /// settings found on the plant or genome sources. If the settings or any of the three parts
        /// are missing, the fallback sell price is returned.
        /// </summary>
        private float GetSeedSellValue(ItemDefinition item)
        {
            var genome = item != null ? item.HybridGenome : null;
            var source = item != null
                ? item.SeedSourcePlant ?? Farming.PlantRegistry.FindBySeed(item)
                : null;
            var head = genome?.PrimaryHeadPart
                ?? source?.HeadPartAsset;
            var body = genome?.PrimaryBodyPart
                ?? source?.BodyPartAsset;
            var root = genome?.PrimaryRootPart
                ?? source?.RootPartAsset;
            var rarityBalance = hybridizationSettings
                ?? source?.RarityBalanceSettings
                ?? genome?.HeadSource?.RarityBalanceSettings
                ?? genome?.BodySource?.RarityBalanceSettings
                ?? genome?.RootSource?.RarityBalanceSettings;
            if (rarityBalance == null || head == null || body == null || root == null)
            {
                return FallbackSellPrice;
            }
            return Mathf.Max(0f,
                rarityBalance.GetSeedSellValue(head.Rarity)
                    + rarityBalance.GetSeedSellValue(body.Rarity)
                    + rarityBalance.GetSeedSellValue(root.Rarity));
        }

        /// <summary>
        /// Blank names become the literal "Merchant" rather than the asset name.
        /// </summary>
        public void SetDisplayName(string displayName) =>
            merchantName = string.IsNullOrWhiteSpace(displayName) ? "Merchant" : displayName.Trim();

        /// <summary>
        /// A purchase count below the number of non-blank sequential lines picks that line in
        /// order. Later purchases get a random non-blank line, or an empty string if none exist.
        /// Example: lines "a", " ", "b" give "a" for count 0, "b" for count 1, and a random line
        /// from count 2 on. Negative counts act as 0.
        /// </summary>
        public string GetPurchaseDialogue(int completedPurchasesBeforeThisPurchase)
        {
            var purchaseIndex = Mathf.Max(0, completedPurchasesBeforeThisPurchase);
            var sequentialCount = CountUsableDialogues(sequentialPurchaseDialogues);
            if (purchaseIndex < sequentialCount)
            {
                return GetUsableDialogueAt(sequentialPurchaseDialogues, purchaseIndex);
            }
            var randomCount = CountUsableDialogues(randomPurchaseDialogues);
            return randomCount <= 0
                ? string.Empty
                : GetUsableDialogueAt(randomPurchaseDialogues,
                    UnityEngine.Random.Range(0, randomCount));
        }

        /// <summary>
        /// Copies the collections so later changes by the caller don't reach the asset. Null lines
        /// are stored as empty and then skipped as blank.
        /// </summary>
        public void ConfigurePresentation(Sprite portrait,
            IEnumerable<string> sequentialDialogues, IEnumerable<string> randomDialogues)
        {
            merchantPortrait = portrait;
            sequentialPurchaseDialogues = CopyDialogues(sequentialDialogues);
            randomPurchaseDialogues = CopyDialogues(randomDialogues);
        }

        /// <summary>
        /// Writes non-null offers in two passes: first into slots already set to FixedItem, then
        /// into the remaining slots, turning them into fixed slots. Only each offer's item,
        /// quantity and buy price are kept. Example: if only slots 0 and 5 are fixed, three offers
        /// land in slots 0, 5 and 1. Offers past the sixteenth are ignored, and slots past the last
        /// offer keep their setup. A null sequence updates only the name and fallback price.
        /// </summary>
        public void Configure(string displayName, int defaultSellPrice,
            IEnumerable<MerchantOffer> entries)
        {
            SetDisplayName(displayName);
            fallbackSellPrice = Mathf.Max(0, defaultSellPrice);
            EnsureProductSlots();
            if (entries == null)
            {
                return;
            }
            var snapshot = new List<MerchantOffer>();
            foreach (var entry in entries)
            {
                if (entry != null)
                {
                    snapshot.Add(entry);
                }
            }
            var offerIndex = 0;

            for (var index = 0; index < productSlots.Length && offerIndex < snapshot.Count; index++)
            {
                var slot = productSlots[index];
                if (slot.SlotType != MerchantCatalogSlotType.FixedItem)
                {
                    continue;
                }
                var offer = snapshot[offerIndex++];
                slot.ConfigureFixed(offer.Item, offer.Quantity, offer.BuyPrice);
            }
            for (var index = 0; index < productSlots.Length && offerIndex < snapshot.Count; index++)
            {
                if (productSlots[index].SlotType == MerchantCatalogSlotType.FixedItem)
                {
                    continue;
                }
                var offer = snapshot[offerIndex++];
                productSlots[index].ConfigureFixed(offer.Item, offer.Quantity, offer.BuyPrice);
            }
        }

        /// <summary>
        /// Unlike BuildRuntimeOffers, this skips non-fixed and empty slots, so its indices don't
        /// match slot positions; sell prices use FallbackSellPrice.
        /// </summary>
        private List<MerchantOffer> BuildFixedOfferSnapshot()
        {
            EnsureProductSlots();
            var snapshot = new List<MerchantOffer>(ProductSlotCount);
            for (var index = 0; index < productSlots.Length; index++)
            {
                var slot = productSlots[index];
                if (slot == null || slot.SlotType != MerchantCatalogSlotType.FixedItem
                    || slot.FixedItem == null)
                {
                    continue;
                }
                snapshot.Add(new MerchantOffer(
                    slot.FixedItem,
                    slot.FixedPrice,
                    FallbackSellPrice,
                    defaultBundleStock,
                    slot.Quantity));
            }
            return snapshot;
        }

        /// <summary>
        /// Price example: a generated price of 3.2 with coefficient 2 gives ceil(6.4) = 7 per seed,
        /// so a bundle of 2 costs 14. If every attempt fails, an error is logged and nothing is
        /// added, which leaves the slot null in BuildRuntimeOffers.
        /// </summary>
        private bool TryAddRandomSeedOffer(ICollection<MerchantOffer> target,
            int quantity, int slotIndex)
        {
            quantity = Mathf.Max(1, quantity);
            for (var attempt = 0; attempt < MaximumRandomSeedAttemptsPerSlot; attempt++)
            {
                if (!MerchantRandomHybridSeedFactory.TryCreate(
                    hybridizationSettings, out var created, out var generatedPrice))
                {
                    continue;
                }
                var price = Mathf.Max(0, Mathf.CeilToInt(
                    generatedPrice * Mathf.Max(0f, randomSeedPriceCoefficient)));
                target.Add(new MerchantOffer(
                    created,
                    price * quantity,
                    0,
                    defaultBundleStock,
                    quantity));
                return true;
            }
            Debug.LogError(
                $"Merchant catalog '{name}' could not create the random hybrid seed in slot "
                + $"{slotIndex + 1}. Check that every part type has valid native parts and that "
                + "at least one three-part appearance mapping is complete.", this);
            return false;
        }

        private List<MerchantRandomItemOption> BuildRandomItemPool()
        {
            var pool = new List<MerchantRandomItemOption>();
            if (randomItemOptions == null)
            {
                return pool;
            }
            for (var index = 0; index < randomItemOptions.Count; index++)
            {
                var option = randomItemOptions[index];
                if (option != null && option.Item != null)
                {
                    pool.Add(option);
                }
            }
            return pool;
        }

        /// <summary>
        /// Takes the pool by ref so a refilled pool replaces the caller's list and later draws
        /// continue from it.
        /// </summary>
        private MerchantRandomItemOption TakeRandomItem(
            ref List<MerchantRandomItemOption> remainingPool)
        {
            if (remainingPool == null || remainingPool.Count == 0)
            {
                remainingPool = BuildRandomItemPool();
            }
            if (remainingPool.Count == 0)
            {
                return null;
            }
            var selectedIndex = Random.Range(0, remainingPool.Count);
            var selected = remainingPool[selectedIndex];
            remainingPool.RemoveAt(selectedIndex);
            return selected;
        }

        private static void AddOffer(ICollection<MerchantOffer> target, ItemDefinition item,
            int price, int quantity, int stock)
        {
            if (item == null)
            {
                return;
            }
            target.Add(new MerchantOffer(item, price, 0, stock, quantity));
        }

        private static int CountUsableDialogues(IReadOnlyList<string> dialogues)
        {
            var count = 0;
            for (var index = 0; dialogues != null && index < dialogues.Count; index++)
            {
                if (!string.IsNullOrWhiteSpace(dialogues[index]))
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// usableIndex counts only non-blank entries, matching CountUsableDialogues; an index past
        /// the last of them yields an empty string.
        /// </summary>
        private static string GetUsableDialogueAt(IReadOnlyList<string> dialogues, int usableIndex)
        {
            var current = 0;
            for (var index = 0; dialogues != null && index < dialogues.Count; index++)
            {
                if (string.IsNullOrWhiteSpace(dialogues[index]))
                {
                    continue;
                }
                if (current++ == usableIndex)
                {
                    return dialogues[index].Trim();
                }
            }
            return string.Empty;
        }

        private static List<string> CopyDialogues(IEnumerable<string> source)
        {
            var copy = new List<string>();
            if (source == null)
            {
                return copy;
            }
            foreach (var dialogue in source)
            {
                copy.Add(dialogue ?? string.Empty);
            }
            return copy;
        }

        /// <summary>
        /// Resizes to ProductSlotCount while keeping the leading slots, replaces null entries and
        /// clamps every slot, so callers can index all sixteen slots without null checks.
        /// </summary>
        private void EnsureProductSlots()
        {
            if (productSlots == null || productSlots.Length != ProductSlotCount)
            {
                var resized = CreateEmptySlots();
                if (productSlots != null)
                {
                    Array.Copy(productSlots, resized, Mathf.Min(productSlots.Length, resized.Length));
                }
                productSlots = resized;
            }
            for (var index = 0; index < productSlots.Length; index++)
            {
                if (productSlots[index] == null)
                {
                    productSlots[index] = new MerchantCatalogSlot();
                }
                productSlots[index].Validate();
            }
        }

        private static MerchantCatalogSlot[] CreateEmptySlots()
        {
            var slots = new MerchantCatalogSlot[ProductSlotCount];
            for (var index = 0; index < slots.Length; index++)
            {
                slots[index] = new MerchantCatalogSlot();
            }
            return slots;
        }

        /// <summary>
        /// Trimming can leave merchantId or merchantName empty, in which case their getters fall
        /// back to the asset name.
        /// </summary>
        void OnValidate()
        {
            merchantId = merchantId?.Trim() ?? string.Empty;
            merchantName = merchantName?.Trim() ?? string.Empty;
            if (sequentialPurchaseDialogues == null)
            {
                sequentialPurchaseDialogues = new List<string>();
            }
            if (randomPurchaseDialogues == null)
            {
                randomPurchaseDialogues = new List<string>();
            }
            insufficientCoinsDialogue = insufficientCoinsDialogue?.Trim() ?? string.Empty;
            inventoryFullDialogue = inventoryFullDialogue?.Trim() ?? string.Empty;
            fallbackSellPrice = Mathf.Max(0, fallbackSellPrice);
            randomSeedPriceCoefficient = Mathf.Max(0f, randomSeedPriceCoefficient);
            defaultBundleStock = Mathf.Max(0, defaultBundleStock);
            initialRefreshPrice = Mathf.Max(0, initialRefreshPrice);
            if (randomItemOptions != null)
            {
                for (var index = 0; index < randomItemOptions.Count; index++)
                {
                    randomItemOptions[index]?.Validate();
                }
            }
            EnsureProductSlots();
        }
    }
}
