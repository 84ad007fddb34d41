/*
 * Turns a world object into a collectable drop: WorldPickup holds what it gives (an item stack or
 * coins), shows the item's icon, and moves units into a character's CharacterInventory and tool
 * water, and on the automatic route into the nearest HomeStorage seed container. Enabling or
 * initializing a pickup normalizes its type, applies the icon, attaches WorldPickupAutoCollect for
 * coins, seeds and water, and attaches watering-can storage, in that order because each step reads
 * the type the previous one settled. WorldPickupAutoCollect picks a target inventory, pulls the
 * object toward it each frame and calls TryAutoCollect once inside the collection radius. A
 * partial pickup leaves the remainder in the world; the object is destroyed once nothing remains
 * or after a coin pickup is taken. WorldSpriteSorting is a separate helper that gets or adds a
 * SortingGroup.
 */
using System;
using System.Text;
using TMPro;
using Fenberio.Core;
using Fenberio.Audio;
using Fenberio.Exploration;
using Fenberio.Inventory;
using Fenberio.Managers;
using Fenberio.UI;
using UnityEngine;
using UnityEngine.Rendering;

namespace Fenberio.World
{
    /// <summary>
    /// One pickup in the world. CanInteract and TryCollect serve manual interaction with no
    /// home-storage overflow, while CanAutoCollect and TryAutoCollect serve WorldPickupAutoCollect
    /// and may spill into home storage; both routes end in TryCollectInternal.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class WorldPickup : MonoBehaviour, IHandPickupInteractable, IWorldInteractable, IGMDebugInfoProvider
    {
        /// <summary>
        /// Water and Fertilizer only matter when an ItemDefinition is assigned, and then
        /// NormalizeLegacyItemType rewrites them to Item; with no item they can never be collected,
        /// since CanInteract returns false and TryCollectInternal's default branch refuses them.
        /// </summary>
        public enum PickupType
        {
            Item,
            Water,
            Fertilizer,
            Coins
        }

        /// <summary>
        /// The amount field is decreased in place by a partial pickup, so it holds the remaining
        /// stack rather than the original drop size.
        /// </summary>
        [SerializeField] private PickupType type;
        [SerializeField] private ItemDefinition item;
        [SerializeField, Min(1)] private int amount = 1;
        [SerializeField, Min(0f)] private float interactionDuration = 0.25f;
        [SerializeField] private SpriteRenderer visualRenderer;
        /// <summary>
        /// Multiplier applied to the captured base scale only for Seed items; for example, a base
        /// of (2,2,1) becomes (0.75,0.75,0.375) at the default 0.375.
        /// </summary>
        [SerializeField, Min(0.01f)] private float seedVisualScale = 0.375f;

        [Header("Audio")]
        [SerializeField] private SoundCue collectedSound = new SoundCue();

        [Header("Debug")]
        [SerializeField] private FeatureDebugSettings debug = new FeatureDebugSettings();

        /// <summary>
        /// The first local scale seen on the renderer's transform is kept as the base so repeated
        /// ApplyItemVisual calls (enable, Initialize, partial pickup) don't compound: a second call
        /// gives base × 0.375 again, not base × 0.140625. It is recaptured only when the resolved
        /// renderer's transform changes.
        /// </summary>
        private Transform visualScaleTarget;
        private Vector3 visualBaseLocalScale;
        private bool visualBaseScaleInitialized;

        public PickupType Type => type;
        public ItemDefinition Item => item;
        /// <summary>
        /// Clamped view of the remaining stack; the code inside this class reads the raw field.
        /// </summary>
        public int Amount => Mathf.Max(0, amount);
        /// <summary>
        /// Resolving lazily also caches the found renderer into the serialized field.
        /// </summary>
        public SpriteRenderer VisualRenderer => ResolveVisualRenderer();
        public float SeedVisualScale => Mathf.Max(0.01f, seedVisualScale);

        /// <summary>
        /// Provides access to the pickup's per-instance watering can reserve or null when this pickup does not represent a watering can.
        /// </summary>
        public WorldWateringCanStorage WateringCanStorage => IsWateringCanItem ? EnsureWateringCanStorage() : null;

        /// <summary>
        /// Watering-can status needs an Item pickup whose definition is of kind WateringCan; it
        /// gates storage creation, the water handoff in TryCollectInternal and the storage line in
        /// the debug readout.
        /// </summary>
        public bool IsWateringCanItem =>
            type == PickupType.Item && item != null && item.Kind == ItemKind.WateringCan;

        public Transform InteractionTransform => transform;

        // The pickup always occupies the world object's root Transform.
        public Transform PickupTransform => transform;

        /// <summary>
        /// Item pickups are labelled with the item's display name and other types with the enum
        /// name; both show the raw amount field, which is what is left after earlier partial
        /// pickups.
        /// </summary>
        public string GetInteractionLabel(GameObject actor) =>
            type == PickupType.Item && item != null
                ? $"拾取 {item.DisplayName} x{amount}"
                : $"拾取 {type} x{amount}";

        public float GetInteractionDuration(GameObject actor) => interactionDuration;

        public int GMDebugPriority => 220;

        public string GMDebugTitle =>
            item != null
                ? $"{item.DisplayName} (Pickup)"
                : $"{name} (Pickup)";

        /// <summary>
        /// Sets up a pickup from code: type, stack (raised to at least 1, so 0 or a negative value
        /// becomes 1) and definition, then repeats the OnEnable setup so the new data takes effect
        /// even if OnEnable already ran with the previous values.
        /// </summary>
        public void Initialize(PickupType pickupType, int value, ItemDefinition definition = null)
        {
            type = pickupType;
            amount = Mathf.Max(1, value);
            item = definition;
            NormalizeLegacyItemType();
            ApplyItemVisual();
            EnsureAutomaticCollection();
            EnsureWateringCanStorage();
        }

        /// <summary>
        /// Normalizing first lets a Water or Fertilizer pickup that has an item count as Item,
        /// which ApplyItemVisual, EnsureAutomaticCollection and EnsureWateringCanStorage each
        /// require. Registration with WorldInteractionRegistry is paired with the unregistration in
        /// OnDisable.
        /// </summary>
        private void OnEnable()
        {
            NormalizeLegacyItemType();
            ApplyItemVisual();
            EnsureAutomaticCollection();
            EnsureWateringCanStorage();
            WorldInteractionRegistry.Register(this);
        }
        private void OnDisable() => WorldInteractionRegistry.Unregister(this);

        /// <summary>
        /// Only item pickups whose definition has an icon change their renderer; coins and
        /// icon-less items keep whatever the prefab shows. The renderer is force-enabled and tinted
        /// white so a hidden or tinted prefab visual still shows the icon.
        /// </summary>
        private void ApplyItemVisual()
        {
            if (type != PickupType.Item || item == null || item.Icon == null)
                return;

            SpriteRenderer target = ResolveVisualRenderer();
            if (target == null)
                return;

            target.enabled = true;
            target.sprite = item.Icon;
            target.color = Color.white;
            ApplyItemVisualScale(target);
        }

        private void ApplyItemVisualScale(SpriteRenderer renderer)
        {
            if (renderer == null)
                return;

            Transform target = renderer.transform;
            // Recapture only on first use or when the renderer now sits on a different transform.
            if (!visualBaseScaleInitialized || visualScaleTarget != target)
            {
                visualScaleTarget = target;
                visualBaseLocalScale = target.localScale;
                visualBaseScaleInitialized = true;
            }

            float multiplier = item != null && item.Kind == ItemKind.Seed
                ? SeedVisualScale
                : 1f;
            target.localScale = visualBaseLocalScale * multiplier;
        }

        /// <summary>
        /// Search order: the assigned renderer, then any SpriteRenderer (inactive ones and the root
        /// included) on an object named Visual ignoring case, then the root's own SpriteRenderer,
        /// then the first one whose object name doesn't contain Shadow. Each hit is written to
        /// visualRenderer so later calls return at once; null means nothing matched and callers
        /// skip the visual.
        /// </summary>
        private SpriteRenderer ResolveVisualRenderer()
        {
            if (visualRenderer != null)
                return visualRenderer;

            SpriteRenderer[] renderers = GetComponentsInChildren<SpriteRenderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                SpriteRenderer candidate = renderers[i];
                if (candidate != null &&
                    string.Equals(candidate.gameObject.name, "Visual", StringComparison.OrdinalIgnoreCase))
                {
                    visualRenderer = candidate;
                    return visualRenderer;
                }
            }

            // This may store null, which leaves the cache empty so the next call searches again.
            visualRenderer = GetComponent<SpriteRenderer>();
            if (visualRenderer != null)
                return visualRenderer;

            // A sprite whose object name contains Shadow is never picked as the icon target.
            for (int i = 0; i < renderers.Length; i++)
            {
                SpriteRenderer candidate = renderers[i];
                if (candidate == null ||
                    candidate.gameObject.name.IndexOf("Shadow", StringComparison.OrdinalIgnoreCase) >= 0)
                    continue;

                visualRenderer = candidate;
                return visualRenderer;
            }

            return null;
        }

        /// <summary>
        /// Only Water and Fertilizer are rewritten, and only when an item is set; Coins keeps its
        /// type even with a definition.
        /// </summary>
        private void NormalizeLegacyItemType()
        {
            if (item == null)
                return;
            if (type == PickupType.Water || type == PickupType.Fertilizer)
                type = PickupType.Item;
        }

        /// <summary>
        /// Adds or re-enables the auto-collect behaviour for coins and for Seed or Water items.
        /// Other pickups are left untouched, so an auto-collect component added or configured
        /// elsewhere is neither removed nor disabled here.
        /// </summary>
        private void EnsureAutomaticCollection()
        {
            bool legacyCurrencyPickup = type == PickupType.Coins;
            bool inventoryItem = type == PickupType.Item && item != null &&
                                 (item.Kind == ItemKind.Seed || item.Kind == ItemKind.Water);
            if (!legacyCurrencyPickup && !inventoryItem)
                return;

            WorldPickupAutoCollect autoCollect = GetComponent<WorldPickupAutoCollect>();
            if (autoCollect == null)
                autoCollect = gameObject.AddComponent<WorldPickupAutoCollect>();
            autoCollect.enabled = true;
        }

        /// <summary>
        /// Restores or resets a spawned watering can pickup's preserved water before it is collected.
        /// </summary>
        public void ConfigureWateringCanStorage(float current, float capacity)
        {
            // Does nothing for a pickup that isn't a watering can, because
            // EnsureWateringCanStorage returns null. The argument order flips here: Configure
            // receives capacity first, then current.
            WorldWateringCanStorage storage = EnsureWateringCanStorage();
            storage?.Configure(capacity, current);
        }

        /// <summary>
        /// Gets or adds the storage and binds it to this pickup on every call, so a storage that
        /// came with the prefab is bound as well; returns null for anything but a watering can.
        /// </summary>
        private WorldWateringCanStorage EnsureWateringCanStorage()
        {
            if (!IsWateringCanItem)
                return null;

            WorldWateringCanStorage storage = GetComponent<WorldWateringCanStorage>();
            if (storage == null)
                storage = gameObject.AddComponent<WorldWateringCanStorage>();

            storage.Bind(this);
            return storage;
        }

        /// <summary>
        /// Manual-interaction gate with no inventory meaning no pickup. Passive-bar items and
        /// ordinary items need acquire room; Water items also pass when the actor's tools report
        /// WholeWaterUnitsAvailable above zero, even with a full inventory. Coins pass whenever an
        /// inventory exists.
        /// </summary>
        public bool CanInteract(GameObject actor)
        {
            var inventory = actor != null ? actor.GetComponent<CharacterInventory>() : null;
            if (inventory == null) return false;

            if (type == PickupType.Item)
            {
                if (item == null) return false;
                if (item.EntersPersistentPassiveBar)
                    return inventory.CanAcquire(item, amount);

                if (item.Kind == ItemKind.Water &&
                    actor.TryGetComponent<CharacterToolEquipment>(out var tools))
                    return tools.WholeWaterUnitsAvailable > 0 || inventory.CanAcquire(item, amount);

                return inventory.CanAcquire(item, amount);
            }

            return type == PickupType.Coins;
        }

        /// <summary>
        /// Allows a pickup to begin moving toward a character before
        /// the character steps into its short collection radius.
        /// </summary>
        public bool CanAutoCollect(GameObject actor)
        {
            var inventory = actor != null ? actor.GetComponent<CharacterInventory>() : null;
            if (inventory == null) return false;
            if (type == PickupType.Coins) return true;
            if (type != PickupType.Item || item == null) return false;

            if (item.EntersPersistentPassiveBar)
                return inventory.CanAcquire(item, amount);

            // Unlike CanInteract, this sums room across destinations: hotbar add capacity, plus
            // WholeWaterUnitsAvailable for Water items, plus the nearest home storage's seed
            // container. For example, hotbar 0, water 0 and storage room 5 gives 5, so the pickup
            // is still attracted.
            int capacity = inventory.Hotbar.GetAddCapacity(item);
            if (item.Kind == ItemKind.Water && actor.TryGetComponent<CharacterToolEquipment>(out var tools))
                capacity += tools.WholeWaterUnitsAvailable;
            // Overflow may go to the nearest home storage; anything left over
            // stays in the world for a manual retry.
            HomeStorage overflow = FindNearestHomeStorage(actor.transform, item);
            if (overflow != null)
                capacity += overflow.Seeds.GetAddCapacity(item);
            // Any room at all is enough; the stack may be only partly taken, with the rest left as
            // a smaller pickup.
            return capacity > 0;
        }

        public bool Interact(GameObject actor) => TryCollect(actor);

        /// <summary>
        /// CanInteract is checked again here because Interact and TryCollect can be called without
        /// a prior check.
        /// </summary>
        public bool TryCollect(GameObject actor)
        {
            if (!CanInteract(actor))
                return false;

            return TryCollectInternal(actor, allowHomeStorageOverflow: false);
        }

        /// <summary>
        /// Collects the pickup automatically, allowing overflow into the
        /// nearest home storage. Returns false when nothing could be taken,
        /// leaving the pickup in the world for a later retry.
        /// </summary>
        public bool TryAutoCollect(GameObject actor)
        {
            if (!CanAutoCollect(actor))
                return false;

            return TryCollectInternal(actor, allowHomeStorageOverflow: true);
        }

        /// <summary>
        /// Both callers have already confirmed that the actor has a CharacterInventory, so
        /// inventory is not null-checked here.
        /// </summary>
        private bool TryCollectInternal(GameObject actor, bool allowHomeStorageOverflow)
        {
            var inventory = actor.GetComponent<CharacterInventory>();
            int collectedAmount;
            switch (type)
            {
                case PickupType.Item:
                    int stackableAmount = amount;
                    collectedAmount = 0;

                    // Passive-bar items go through Acquire first; its return value is the unplaced
                    // leftover, which continues through the remaining steps.
                    if (item != null && item.EntersPersistentPassiveBar)
                    {
                        int leftover = inventory.Acquire(item, stackableAmount);
                        collectedAmount = stackableAmount - leftover;
                        stackableAmount = leftover;
                    }

                    CharacterToolEquipment waterCarrier = null;
                    float previousWater = 0f;
                    // For a watering can, the carrier's water is raised to the can's stored water,
                    // never lowered: a carrier at 2 and a can at 5 gives 5, while a carrier at 6
                    // keeps 6. The previous value is kept so it can be restored if nothing ends up
                    // collected.
                    if (stackableAmount > 0 && IsWateringCanItem &&
                        actor.TryGetComponent(out waterCarrier))
                    {
                        previousWater = waterCarrier.CurrentWater;
                        var storage = EnsureWateringCanStorage();
                        waterCarrier.SetWater(Mathf.Max(
                            previousWater,
                            storage != null ? storage.StoredWater : 0f));
                    }

                    // Water items are first converted into whole water units on the actor's tools;
                    // for example, 10 units with 3 converted leaves 7 for the inventory and counts
                    // 3 as collected.
                    if (stackableAmount > 0 && item != null && item.Kind == ItemKind.Water &&
                        actor.TryGetComponent(out CharacterToolEquipment tools))
                    {
                        int converted = tools.StoreWholeWaterUnits(stackableAmount);
                        stackableAmount -= converted;
                        collectedAmount += converted;
                    }

                    // Remaining units go to the inventory, and on the automatic route the nearest
                    // home storage's seed container is passed to Acquire as an extra destination.
                    // Continuing the example, a leftover of 2 from 7 makes 8 collected and 2
                    // remaining.
                    if (stackableAmount > 0)
                    {
                        InventoryContainer homeSeedContainer = allowHomeStorageOverflow
                            ? FindNearestHomeStorage(actor.transform, item)?.Seeds
                            : null;
                        int leftover = allowHomeStorageOverflow
                            ? inventory.Acquire(item, stackableAmount, homeSeedContainer)
                            : inventory.Acquire(item, stackableAmount);
                        collectedAmount += stackableAmount - leftover;
                        stackableAmount = leftover;
                    }

                    // Returning here keeps amount unchanged and the object alive, so a failed
                    // attempt can be retried later.
                    if (collectedAmount <= 0)
                    {
                        // Nothing was collected: restore the carrier's previous water.
                        waterCarrier?.SetWater(previousWater);
                        return false;
                    }

                    // The pickup shrinks to what was not placed; a non-zero remainder refreshes
                    // the visual and skips destruction below.
                    amount = stackableAmount;
                    if (amount > 0)
                        ApplyItemVisual();
                    break;
                // Coins skip any capacity check and hand the whole amount to AddCoins.
                case PickupType.Coins:
                    collectedAmount = amount;
                    inventory.AddCoins(amount);
                    break;
                default:
                    return false;
            }

            // Coin pickups play no collect sound here; others try the configured cue and fall back
            // to the router's generic collect sound when TryPlaySfx reports failure.
            if (type != PickupType.Coins)
            {
                if (!SoundManager.TryPlaySfx(collectedSound))
                    GameplayAudioRouter.TryPlayCollect();
            }

            debug.Log(this, "WorldPickup", $"Collected {type} x{collectedAmount}.");
            // The passive bar animation starts from the pickup's world position, and only when at
            // least one unit was actually taken.
            if (type == PickupType.Item && item != null && item.EntersPersistentPassiveBar &&
                collectedAmount > 0)
            {
                PersistentPassiveItemBarView.TryPlayAcquisitionFromWorld(
                    inventory,
                    item,
                    transform.position,
                    null);
            }
            // Destroy runs only when the stack is empty or for coins; a partly collected item
            // stays with its reduced amount.
            if (amount <= 0 || type != PickupType.Item)
                Destroy(gameObject);
            return true;
        }

        /// <summary>
        /// Inactive storages are included (FindObjectsOfType with true); any without a seed
        /// container or without room for the item is skipped, and the smallest squared distance
        /// wins. With a null origin every distance is 0, so the first eligible storage wins,
        /// because ties never replace the current best.
        /// </summary>
        private static HomeStorage FindNearestHomeStorage(
            Transform origin,
            ItemDefinition collectedItem)
        {
            HomeStorage[] storages = FindObjectsOfType<HomeStorage>(true);
            HomeStorage best = null;
            float bestSqrDistance = float.PositiveInfinity;

            for (int i = 0; i < storages.Length; i++)
            {
                HomeStorage storage = storages[i];
                if (storage == null || storage.Seeds == null ||
                    storage.Seeds.GetAddCapacity(collectedItem) <= 0)
                    continue;

                float candidateSqrDistance = origin != null
                    ? (storage.transform.position - origin.position).sqrMagnitude
                    : 0f;
                if (best != null && candidateSqrDistance >= bestSqrDistance)
                    continue;

                best = storage;
                bestSqrDistance = candidateSqrDistance;
            }

            return best;
        }

        // ─── Debug ring ─────────────────────────────────────────────────
        // The shared debug flags drive Scene and Selected draws.
        private void OnDrawGizmos()
        {
            if (debug != null && debug.ShouldDraw(false))
                DrawDebugGizmos();
        }

        /// <summary>
        /// With no settings object, the selected-only draw becomes unconditional, while the
        /// always-on draw in OnDrawGizmos needs ShouldDraw(false).
        /// </summary>
        private void OnDrawGizmosSelected()
        {
            if (debug == null || debug.ShouldDraw(true))
                DrawDebugGizmos();
        }

        private void DrawDebugGizmos()
        {
            Gizmos.color = new Color(1f, 0.82f, 0.20f, 0.85f);
            Gizmos.DrawWireSphere(transform.position, 0.12f);
        }

        /// <summary>
        /// The watering-can storage is read with GetComponent instead of EnsureWateringCanStorage,
        /// so building debug text never adds or rebinds a component.
        /// </summary>
        public void AppendGMDebugInfo(StringBuilder builder)
        {
            builder.AppendLine("[Pickup]");
            builder.Append("Type: ").AppendLine(type.ToString());
            builder.Append("Item: ").AppendLine(item != null ? item.DisplayName : "none");
            builder.Append("Amount: ").AppendLine(amount.ToString());
            builder.Append("Visual scale: ").AppendLine((item != null && item.Kind == ItemKind.Seed
                ? SeedVisualScale
                : 1f).ToString("F3"));
            WorldWateringCanStorage storage = IsWateringCanItem
                ? GetComponent<WorldWateringCanStorage>()
                : null;
            if (storage != null)
                builder.Append("Stored water: ").Append(storage.StoredWater.ToString("F2"))
                    .Append('/').AppendLine(storage.Capacity.ToString("F2"));
            builder.Append("Interaction: ").Append(interactionDuration.ToString("F2")).AppendLine("s");
        }
    }

    /// <summary>
    /// Draws an eligible pickup toward a nearby character inventory and
    /// collects it once it is close enough.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(WorldPickup))]
    [AddComponentMenu("Fenberio/World/World Pickup Auto Collect")]
    public sealed class WorldPickupAutoCollect : MonoBehaviour
    {
        /// <summary>
        /// Eligibility matches WorldPickup.EnsureAutomaticCollection, except that
        /// collectAllItemKinds also admits any Item kind.
        /// </summary>
        [Header("Eligibility")]
        [SerializeField, Tooltip("启用后，任何 Item 类型都会自动拾取；采集爆出的掉落会在生成时开启此项。")]
        private bool collectAllItemKinds;

        [Header("Attraction")]
        [SerializeField, Min(0.1f)] private float attractionRadius = 1.8f;
        [SerializeField, Min(0.01f)] private float collectionRadius = 0.16f;
        [SerializeField, Min(0.01f)] private float maximumSpeed = 8f;
        /// <summary>
        /// Speed ramps toward maximumSpeed by acceleration per second of unscaled time: at 21 per
        /// second it takes about 0.38 s to reach 8, with at most 1.05 gained per frame since the
        /// frame delta is clamped to 0.05 s.
        /// </summary>
        [SerializeField, Min(0.01f)] private float acceleration = 21f;
        /// <summary>
        /// Minimum delay between scene-wide target searches while there is no usable target.
        /// </summary>
        [SerializeField, Min(0.05f)] private float targetRetryInterval = 0.5f;

        [Header("Debug")]
        [SerializeField] private bool drawGizmos = true;

        /// <summary>
        /// targetInventory is the current attraction target; preferredCollector reserves the pickup
        /// for one character; deferredCollector blocks all movement and collection until that
        /// character leaves the attraction radius. Deferring clears the preferred collector.
        /// </summary>
        private WorldPickup pickup;
        private CharacterInventory targetInventory;
        private CharacterInventory preferredCollector;
        private CharacterInventory deferredCollector;
        private float currentSpeed;
        private float nextTargetSearchTime;

        /// <summary>
        /// Fetches the pickup lazily in case this runs before Awake has cached it.
        /// </summary>
        public bool IsPickupEligible
        {
            get
            {
                if (pickup == null)
                    pickup = GetComponent<WorldPickup>();

                return pickup != null &&
                       (pickup.Type == WorldPickup.PickupType.Coins ||
                        (pickup.Type == WorldPickup.PickupType.Item &&
                         pickup.Item != null &&
                         (collectAllItemKinds ||
                          pickup.Item.Kind == ItemKind.Seed ||
                          pickup.Item.Kind == ItemKind.Water)));
            }
        }

        public bool CollectAllItemKinds => collectAllItemKinds;
        public CharacterInventory PreferredCollector => preferredCollector;

        /// <summary>
        /// True while collection is suppressed until the deferred collector
        /// has moved away from the pickup.
        /// </summary>
        public bool IsWaitingForDeferredCollectorExit => deferredCollector != null;

        /// <summary>
        /// Disabled inventories are rejected first; after that, WorldPickup.CanAutoCollect decides,
        /// so coins, capacity and home-storage room govern attraction.
        /// </summary>
        public bool CanAttractTo(CharacterInventory inventory)
        {
            if (inventory == null || !inventory.isActiveAndEnabled)
                return false;

            if (pickup == null)
                pickup = GetComponent<WorldPickup>();

            return pickup != null && pickup.CanAutoCollect(inventory.gameObject);
        }

        /// <summary>
        /// Reserves a newly spawned harvest pickup for the explicit gatherer
        /// and allows any item kind to be collected automatically.
        /// </summary>
        public void ConfigureForGatheredPickup(GameObject collectorContext = null)
        {
            ConfigurePreferredCollector(collectorContext, enableAllItemKinds: true);
        }

        /// <summary>
        /// Reserves a pickup for one explicitly identified collector.
        /// </summary>
        public void ConfigurePreferredCollector(
            GameObject collectorContext,
            bool enableAllItemKinds = false)
        {
            // Enabling all item kinds is one-way; passing false never turns an existing true back
            // off.
            if (enableAllItemKinds)
                collectAllItemKinds = true;

            // A null or inventory-less context clears the reservation but keeps the current
            // target. Setting preferredCollector before enabled = true matters: if the component
            // was disabled, OnEnable's ResolveTarget then picks the preferred collector
            // immediately.
            preferredCollector = ResolveCollector(collectorContext);
            if (preferredCollector != null)
                targetInventory = preferredCollector;
            enabled = true;
        }

        /// <summary>
        /// Temporarily suppresses collection until the original collector has
        /// left the pickup's attraction radius.
        /// </summary>
        public void DeferCollectionUntilCollectorExits(Component collectorContext)
        {
            if (collectorContext == null)
                return;

            // The collector is looked up on the context and then its parents, the same order
            // ResolveCollector uses.
            CharacterInventory collector = collectorContext.GetComponent<CharacterInventory>();
            if (collector == null)
                collector = collectorContext.GetComponentInParent<CharacterInventory>();
            if (collector == null)
                return;

            // Clearing the reservation means that once the collector has left, targeting falls
            // back to nearest-inventory search rather than staying locked to this character. Speed
            // resets so the pickup does not resume at full speed.
            preferredCollector = null;
            deferredCollector = collector;
            currentSpeed = 0f;
            enabled = true;
        }

        private void Awake()
        {
            pickup = GetComponent<WorldPickup>();
        }

        /// <summary>
        /// Each enable restarts from rest and searches at once, since nextTargetSearchTime is
        /// zeroed.
        /// </summary>
        private void OnEnable()
        {
            currentSpeed = 0f;
            nextTargetSearchTime = 0f;
            ResolveTarget();
        }

        /// <summary>
        /// Per-frame order: eligibility, deferred wait, target validity (re-searching at most once
        /// per targetRetryInterval), capacity via CanAttractTo, then distance. Unscaled time is
        /// used throughout, so attraction keeps running while Time.timeScale is 0.
        /// </summary>
        private void Update()
        {
            if (!IsPickupEligible)
                return;

            if (ShouldWaitForDeferredCollector())
                return;

            if (targetInventory == null || !targetInventory.isActiveAndEnabled)
            {
                if (Time.unscaledTime >= nextTargetSearchTime)
                    ResolveTarget();

                return;
            }

            // A target with no room stops movement but is kept; no new search is made while it
            // stays active, so the pickup waits in place until room appears.
            if (!CanAttractTo(targetInventory))
            {
                currentSpeed = 0f;
                return;
            }

            ExplorationMovementPlane plane = ResolveMovementPlane();
            bool preferred = targetInventory == preferredCollector;
            // A preferred collector is followed in full 3D regardless of the
            // attraction radius; other targets use the movement plane.
            float distance = preferred
                ? Vector3.Distance(transform.position, targetInventory.transform.position)
                : MovementPlaneUtility.Distance(transform.position,
                    targetInventory.transform.position, plane);
            if (distance > attractionRadius && !preferred)
            {
                currentSpeed = 0f;
                return;
            }

            // Collection is attempted every frame while inside the radius; a failed TryAutoCollect
            // leaves the pickup where it is.
            if (distance <= collectionRadius)
            {
                pickup.TryAutoCollect(targetInventory.gameObject);
                return;
            }

            // Clamping the delta to 0.05 s limits a long frame's step: at full speed 8, one frame
            // moves at most 0.4 units. MoveTowards never overshoots, so the pickup stops on the
            // target instead of passing it.
            float delta = Mathf.Clamp(Time.unscaledDeltaTime, 0f, 0.05f);
            currentSpeed = Mathf.MoveTowards(currentSpeed, maximumSpeed, acceleration * delta);
            if (preferred)
            {
                transform.position = Vector3.MoveTowards(
                    transform.position,
                    targetInventory.transform.position,
                    currentSpeed * delta);
                return;
            }

            // Ordinary targets are approached only within the movement plane: the planar position
            // steps toward the target while the plane coordinate is kept, so the pickup's depth
            // never changes.
            Vector2 current = MovementPlaneUtility.WorldToPlanar(transform.position, plane);
            Vector2 target = MovementPlaneUtility.WorldToPlanar(
                targetInventory.transform.position, plane);
            Vector2 nextPlanar = Vector2.MoveTowards(current, target, currentSpeed * delta);
            float depth = MovementPlaneUtility.GetPlaneCoordinate(transform.position, plane);
            transform.position = MovementPlaneUtility.PlanarToWorld(nextPlanar, depth, plane);
        }

        /// <summary>
        /// Keeps a deferred pickup suppressed until that exact collector has
        /// left the attraction radius. Once clear, ordinary distance-based
        /// targeting becomes available again.
        /// </summary>
        private bool ShouldWaitForDeferredCollector()
        {
            if (deferredCollector == null)
                return false;
            // A disabled collector releases the wait at once, without a distance check.
            if (!deferredCollector.isActiveAndEnabled)
            {
                deferredCollector = null;
                return false;
            }

            // Distance uses the collector's own motor plane when it has a CharacterMotor2D,
            // otherwise the active plane.
            ExplorationMovementPlane plane = deferredCollector
                .TryGetComponent(out CharacterMotor2D motor)
                ? motor.MovementPlane
                : MovementPlaneUtility.ActivePlane;
            float distance = MovementPlaneUtility.Distance(
                transform.position, deferredCollector.transform.position, plane);
            if (distance <= attractionRadius)
                return true;

            // Once the collector is clear, the wait is dropped and a fresh search runs
            // immediately, so in this same frame the pickup can target anyone nearby, including
            // the same character.
            deferredCollector = null;
            currentSpeed = 0f;
            targetInventory = null;
            ResolveTarget();
            return false;
        }

        /// <summary>
        /// An active preferred collector always wins. Otherwise every active CharacterInventory
        /// that also has a CharacterMotor2D is a candidate, and the closest by 3D squared distance
        /// is chosen with no radius limit, because Update applies the radius. Inactive objects are
        /// not found, since includeInactive is not passed.
        /// </summary>
        private void ResolveTarget()
        {
            targetInventory = null;
            if (preferredCollector != null)
            {
                if (preferredCollector.isActiveAndEnabled)
                {
                    targetInventory = preferredCollector;
                    nextTargetSearchTime = Time.unscaledTime + targetRetryInterval;
                    return;
                }

                // An inactive preferred collector no longer reserves the pickup.
                preferredCollector = null;
            }

            CharacterInventory[] inventories = FindObjectsOfType<CharacterInventory>();
            float bestSqrDistance = float.PositiveInfinity;
            for (int i = 0; i < inventories.Length; i++)
            {
                CharacterInventory candidate = inventories[i];
                if (candidate == null || !candidate.isActiveAndEnabled)
                    continue;
                if (!candidate.TryGetComponent(out CharacterMotor2D _))
                    continue;

                float candidateSqrDistance =
                    (candidate.transform.position - transform.position).sqrMagnitude;
                if (candidateSqrDistance >= bestSqrDistance)
                    continue;

                bestSqrDistance = candidateSqrDistance;
                targetInventory = candidate;
            }

            // This is set even when nothing was found, which throttles the scene-wide search to
            // one per interval.
            nextTargetSearchTime = Time.unscaledTime + targetRetryInterval;
        }

        /// <summary>
        /// Checks the context first, then its parents; a null context yields null.
        /// </summary>
        private static CharacterInventory ResolveCollector(GameObject collectorContext)
        {
            if (collectorContext == null)
                return null;

            var inventory = collectorContext.GetComponent<CharacterInventory>();
            return inventory != null
                ? inventory
                : collectorContext.GetComponentInParent<CharacterInventory>();
        }

        /// <summary>
        /// Uses the target's motor plane, so attraction follows the same plane the character moves
        /// on.
        /// </summary>
        private ExplorationMovementPlane ResolveMovementPlane()
        {
            return targetInventory != null &&
                   targetInventory.TryGetComponent(out CharacterMotor2D motor)
                ? motor.MovementPlane
                : MovementPlaneUtility.ActivePlane;
        }

        /// <summary>
        /// Outside play mode there is no target, so the active plane is used to draw the attraction
        /// (outer) and collection (inner) circles.
        /// </summary>
        private void OnDrawGizmosSelected()
        {
            if (!drawGizmos)
                return;

            ExplorationMovementPlane plane = Application.isPlaying
                ? ResolveMovementPlane()
                : MovementPlaneUtility.ActivePlane;
            Gizmos.color = new Color(1f, 0.82f, 0.15f, 0.75f);
            MovementPlaneUtility.DrawWireCircle(transform.position, attractionRadius, plane, 48);
            Gizmos.color = new Color(1f, 0.95f, 0.45f, 0.95f);
            MovementPlaneUtility.DrawWireCircle(transform.position, collectionRadius, plane, 24);
        }
    }

    /// <summary>
    /// Small shared helper for sprite sorting groups.
    /// </summary>
    public static class WorldSpriteSorting
    {
        /// <summary>
        /// Gets or adds a SortingGroup on root; a null root yields null, and an existing group is
        /// returned unchanged.
        /// </summary>
        public static SortingGroup EnsureGroup(GameObject root)
        {
            if (root == null)
                return null;

            var group = root.GetComponent<SortingGroup>();
            if (group == null)
                group = root.AddComponent<SortingGroup>();
            return group;
        }

        // Intentionally does nothing.
        public static void ConfigureRenderer(Renderer renderer, int orderWithinGroup = 0) { }
    }
}
