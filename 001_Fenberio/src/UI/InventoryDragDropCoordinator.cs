/*
 * Moves a whole inventory slot stack onto a cursor ghost during a pointer drag, then settles it
 * into another slot, into the world as pickups, or back into its source. All static entry points
 * forward to one static instance. Begin removes the stack from its source slot at the start, so
 * during an active drag the items exist only in this object's fields. Each ending either commits
 * those items somewhere else or returns them through CancelActiveDrag, and each ending passes
 * through CompleteDrag, which hides the ghost, restores its canvas sorting and parent, and clears
 * the state. UpdateDrag positions the ghost on every pointer move and lifts its sorting above the
 * topmost canvas. World drops use the settings from ConfigureWorldDrop and spawn single-item
 * pickups scattered around a point in front of the character.
 */
using System;
using System.Collections.Generic;
using Fenberio.Audio;
using Fenberio.Exploration;
using Fenberio.Inventory;
using Fenberio.Tutorials;
using Fenberio.World;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Fenberio.UI
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Inventory Drag Drop Coordinator")]
    public sealed class InventoryDragDropCoordinator : MonoBehaviour
    {
        /// <summary>
        /// Name of the hidden GameObject that CreateSharedCoordinator builds when a scene has no
        /// usable coordinator.
        /// </summary>
        private const string SharedCoordinatorName = "[Runtime] Inventory Drag Coordinator";
        /// <summary>
        /// Name of the per-drag Canvas object that ReparentGhostToRootDragLayer creates and
        /// DestroyDragVisualRoot removes.
        /// </summary>
        private const string DragVisualLayerName = "[Runtime] Inventory Drag Visual Layer";

        /// <summary>
        /// Target of every static entry point. OnEnable, EnsureAvailable and ConfigureReferences
        /// assign it, so the coordinator enabled most recently takes over. OnDisable clears it only
        /// when the disabled object is still the current one.
        /// </summary>
        private static InventoryDragDropCoordinator instance;
        /// <summary>
        /// Set by ConfigureWorldDrop and read only by CreateSharedCoordinator, so it affects only
        /// coordinators created later. While it is null, a plain 72x72 image ghost is built
        /// instead.
        /// </summary>
        private static InventoryDragGhost sharedDragGhostPrefab;

        [SerializeField] private RectTransform dragLayer;
        [SerializeField] private InventoryDragGhost dragGhost;

        /// <summary>
        /// Drag state: the container and slot the stack came from, plus the item and count now
        /// held. sourceIndex is -1 and draggedAmount is 0 while idle.
        /// </summary>
        private InventoryContainer source;
        private int sourceIndex = -1;
        private ItemDefinition draggedItem;
        private int draggedAmount;
        /// <summary>
        /// True from a successful BeginInternal until CompleteDrag. Most public methods do nothing
        /// or return false while it is false.
        /// </summary>
        private bool active;
        /// <summary>
        /// The Canvas whose sorting is overridden during a drag. It is either the per-drag root
        /// Canvas or a Canvas on the ghost itself. It is cleared on restore so the next drag
        /// resolves it again.
        /// </summary>
        private Canvas dragVisualCanvas;
        private RectTransform dragVisualRoot;
        /// <summary>
        /// Snapshot of the ghost's parent, sibling index and RectTransform layout, taken before the
        /// ghost moves under the per-drag root. RestoreGhostParent puts these values back.
        /// </summary>
        private Transform dragGhostOriginalParent;
        private int dragGhostOriginalSiblingIndex;
        private Vector2 dragGhostOriginalAnchorMin;
        private Vector2 dragGhostOriginalAnchorMax;
        private Vector2 dragGhostOriginalPivot;
        private Vector2 dragGhostOriginalSizeDelta;
        private Vector2 dragGhostOriginalAnchoredPosition;
        private Vector3 dragGhostOriginalLocalScale;
        private Quaternion dragGhostOriginalLocalRotation;
        private bool dragGhostReparented;
        /// <summary>
        /// Guards against elevating twice, which would otherwise overwrite the saved sorting values
        /// below with the already raised ones.
        /// </summary>
        private bool dragVisualLayerElevated;
        /// <summary>
        /// Sorting values of dragVisualCanvas as they were before elevation, written back by
        /// RestoreDragVisualLayer.
        /// </summary>
        private bool dragVisualOverrideSorting;
        private int dragVisualSortingOrder;
        private int dragVisualSortingLayerId;

        /// <summary>
        /// World-drop settings. They stay at these defaults, with no prefab and no origin, until
        /// ConfigureWorldDrop runs; world drops and spills fail until then.
        /// </summary>
        private WorldPickup worldItemDropPrefab;
        private Transform worldDropOrigin;
        private ExplorationMovementPlane worldDropPlane = ExplorationMovementPlane.WorldXY;
        private float worldDropPlaneCoordinate;
        private float worldDropForwardDistance = 1f;
        private float worldDropRandomOffsetRadius = 0.25f;
        /// <summary>
        /// Reused buffer for the right-click raycast in Update. It is cleared before each use.
        /// </summary>
        private readonly List<RaycastResult> pointerRaycasts = new List<RaycastResult>(16);

        public static bool IsDragging => instance != null && instance.active;

        /// <summary>
        /// The coordinator enabled most recently becomes the instance, even if another one was
        /// active. Its ghost stays hidden until BeginInternal shows it.
        /// </summary>
        private void OnEnable()
        {
            instance = this;
            dragGhost?.Hide();
        }

        private void OnDisable()
        {
            // The held stack is returned, or spilled, before the instance is cleared. Otherwise
            // the stack taken from its source would remain only in the fields of a disabled
            // object.
            CancelActiveDrag();
            if (instance == this) instance = null;
        }

        private void Update()
        {
            // A right click during an active drag drops a single item into the world, provided the
            // tutorial gate allows secondary interaction.
            if (!active || !TutorialSecondaryInteractionGate.AllowsSecondaryInteraction ||
                !Input.GetMouseButtonDown(1)) return;

            var eventSystem = EventSystem.current;
            if (eventSystem == null) return;

            // Update receives no pointer event, so a right-button event is built at the mouse
            // position for IsPointerOverUi to inspect.
            var data = new PointerEventData(eventSystem)
            {
                button = PointerEventData.InputButton.Right,
                position = Input.mousePosition
            };
            pointerRaycasts.Clear();
            eventSystem.RaycastAll(data, pointerRaycasts);
            // RaycastAll returns its hits sorted, so the first hit is the topmost. With no hits,
            // pointerCurrentRaycast and pointerEnter stay empty and the click counts as a click on
            // the world.
            if (pointerRaycasts.Count > 0) data.pointerCurrentRaycast = pointerRaycasts[0];

            // The result is ignored. On failure the whole stack simply stays held.
            TryDropOneToWorldInternal(data);
        }

        public void ConfigureReferences(RectTransform layer, InventoryDragGhost ghost)
        {
            // Any raised sorting and reparenting is undone on the old ghost before the references
            // change. Clearing dragVisualCanvas makes the next elevation resolve a Canvas for the
            // new ghost.
            RestoreDragVisualLayer();
            dragLayer = layer;
            dragGhost = ghost;
            dragVisualCanvas = null;
            if (isActiveAndEnabled) instance = this;
        }

        public static bool Begin(InventoryContainer sourceContainer, int slotIndex, PointerEventData eventData)
        {
            // A coordinator is created or adopted only when no enabled instance exists. It is
            // looked up under the root Canvas of the object the pointer touched.
            if (instance == null || !instance.isActiveAndEnabled)
            {
                // Lazily attach a coordinator only for real pointer entry points. Non-pointer
                // invocations must not create a hidden drag root merely to report failure.
                if (eventData != null) EnsureAvailable(ResolvePointerRect(eventData));
            }
            // Returns false when no coordinator could be found or made, or when BeginInternal
            // rejects the drag.
            return instance != null && instance.BeginInternal(sourceContainer, slotIndex, eventData);
        }

        // Creates one hidden, reusable coordinator for scenes whose inventory slots have no
        // serialized coordinator reference. Existing scene coordinators are left untouched.
        public static bool EnsureAvailable(RectTransform sourceRect)
        {
            // Lookup order: the current instance first, then the first active and enabled
            // coordinator under the pointer's root Canvas, and only then a newly created one.
            if (instance != null && instance.isActiveAndEnabled) return true;
            // A null sourceRect, or one not under any Canvas, returns false without creating
            // anything.
            var canvas = sourceRect != null ? sourceRect.GetComponentInParent<Canvas>(true) : null;
            var root = canvas != null ? canvas.rootCanvas.transform as RectTransform : null;
            if (root == null) return false;

            // The search includes inactive children, but only an active and enabled candidate is
            // adopted. A disabled one is passed over, and a new coordinator may then be created
            // next to it.
            var existing = root.GetComponentsInChildren<InventoryDragDropCoordinator>(true);
            for (var index = 0; index < existing.Length; index++)
            {
                var candidate = existing[index];
                if (candidate == null || !candidate.isActiveAndEnabled) continue;
                instance = candidate;
                return true;
            }

            instance = CreateSharedCoordinator(root);
            return instance != null;
        }

        public static bool ConfigureWorldDrop(
            RectTransform sourceRect,
            WorldPickup pickupPrefab,
            Transform movementContext,
            float planeCoordinate = 0f,
            float forwardDistance = 1f,
            float randomOffsetRadius = 0.25f,
            InventoryDragGhost dragGhostPrefab = null)
        {
            // The ghost prefab is stored before EnsureAvailable runs, so a coordinator created by
            // this same call already uses it. It stays stored even when the call returns false.
            if (dragGhostPrefab != null) sharedDragGhostPrefab = dragGhostPrefab;
            if (!EnsureAvailable(sourceRect)) return false;
            instance.worldItemDropPrefab = pickupPrefab;
            instance.worldDropOrigin = movementContext;
            // An explicit movement context decides the plane. Without one, the globally active
            // plane is used.
            instance.worldDropPlane = movementContext != null
                ? MovementPlaneUtility.Resolve(movementContext)
                : MovementPlaneUtility.ActivePlane;
            instance.worldDropPlaneCoordinate = planeCoordinate;
            // Clamps keep the drop point at least 0.1 in front of the origin. A negative scatter
            // radius becomes 0, which means no scatter: 0.02 becomes 0.1 and -1 becomes 0.
            instance.worldDropForwardDistance = Mathf.Max(0.1f, forwardDistance);
            instance.worldDropRandomOffsetRadius = Mathf.Max(0f, randomOffsetRadius);
            return true;
        }

        public static void UpdateDrag(PointerEventData eventData)
        {
            if (instance == null || !instance.active || eventData == null) return;
            // If the tutorial gate closes in the middle of a drag, the drag is cancelled through
            // EndDrag and the stack goes back to its source.
            if (!TutorialSecondaryInteractionGate.AllowsSecondaryInteraction)
            {
                EndDrag();
                return;
            }
            // Sorting is recomputed on every move because canvases such as a tutorial focus
            // overlay can appear while the drag is running.
            instance.RefreshDragVisualLayer();
            // The ghost is positioned inside the per-drag root when one exists, and inside
            // dragLayer otherwise. The camera must match that root's Canvas mode.
            var positionRoot = instance.dragVisualRoot != null ? instance.dragVisualRoot : instance.dragLayer;
            var positionCamera = instance.ResolveDragPositionCamera(eventData.pressEventCamera);
            instance.dragGhost?.SetScreenPosition(positionRoot, eventData.position, positionCamera);
            // The current state is reported to CharacterAutoGatherController on every move. Only
            // returned text that starts with the fixed prefix is shown on the ghost; null or any
            // other text clears the ghost's label.
            var payload = new InventorySlotDragPayload(
                instance.source, instance.sourceIndex, instance.draggedItem, instance.draggedAmount);
            var context = CharacterAutoGatherController.UpdateInventoryWorldDrag(payload, eventData.position);
            var contextText = !string.IsNullOrEmpty(context) && context.StartsWith("售价", StringComparison.Ordinal)
                ? context : string.Empty;
            instance.dragGhost?.SetContextText(contextText);
        }

        // Public cancellation is safe for "not found" paths; it returns the prepared amount only
        // when a drag is actually active.
        public static void EndDrag()
        {
            // The world-drag preview ends even when no drag is active. The held stack is returned
            // only when one is active.
            CharacterAutoGatherController.EndInventoryWorldDrag();
            if (instance != null && instance.active) instance.CancelActiveDrag();
        }

        public static bool TryDropToWorld(PointerEventData eventData)
        {
            // Forwards to TryDropToWorldInternal. Without a coordinator it returns false and
            // nothing changes.
            return instance != null && instance.TryDropToWorldInternal(eventData);
        }

        // Cancels the live ghost and restores its source.
        public static void RestoreActiveDrag()
        {
            if (instance != null && instance.active) instance.CancelActiveDrag();
        }

        public static bool TryDropOneToWorld(PointerEventData eventData)
        {
            // Forwards to TryDropOneToWorldInternal, the same path a right click takes in Update.
            return instance != null && instance.TryDropOneToWorldInternal(eventData);
        }

        // Creates up to amount independent pickups and returns the number spawned.
        public static int TrySpillToWorld(ItemDefinition item, int amount)
        {
            // Takes nothing from any container or from the held stack; it only spawns. It returns
            // 0 without a coordinator, prefab or drop origin.
            return instance != null ? instance.SpillToWorldInternal(item, amount) : 0;
        }

        public static bool TryGetActivePayload(out InventorySlotDragPayload payload)
        {
            payload = default;
            // An idle coordinator, or one whose state is empty, yields false and a default
            // payload.
            if (instance == null || !instance.active || instance.source == null || instance.draggedItem == null ||
                instance.draggedAmount <= 0) return false;

            payload = new InventorySlotDragPayload(
                instance.source, instance.sourceIndex, instance.draggedItem, instance.draggedAmount);
            return true;
        }

        // Completing here completes the stack drag; cancel restores it separately.
        public static bool TryConsumeActive(InventorySlotDragPayload expected)
        {
            return instance != null && instance.TryConsumeActiveInternal(expected);
        }

        // Removes only one item from the cursor and keeps the rest of a multi-item stack held.
        // A false result means nothing was changed.
        public static bool TryConsumeOneActive(InventorySlotDragPayload expected)
        {
            return instance != null && instance.TryConsumeOneActiveInternal(expected);
        }

        public static bool TryDrop(
            InventoryContainer destination,
            int destinationIndex,
            Predicate<ItemDefinition> accepts,
            out InventoryDragCommit commit)
        {
            commit = default;
            return instance != null && instance.TryDropInternal(destination, destinationIndex, accepts, out commit);
        }

        // Moves exactly one item. Unlike a normal stack drop, a different item that currently
        // occupies the destination is left untouched.
        public static bool TryDropOne(
            InventoryContainer destination,
            int destinationIndex,
            Predicate<ItemDefinition> accepts,
            out InventoryDragCommit commit)
        {
            commit = default;
            return instance != null && instance.TryDropOneInternal(destination, destinationIndex, accepts, out commit);
        }

        private bool BeginInternal(
            InventoryContainer sourceContainer,
            int slotIndex,
            PointerEventData eventData)
        {
            // Only a left-button drag starts a stack drag, and only while the tutorial gate allows
            // secondary interaction.
            if (!TutorialSecondaryInteractionGate.AllowsSecondaryInteraction || sourceContainer == null ||
                eventData == null || eventData.button != PointerEventData.InputButton.Left) return false;
            // A drag that is still open is settled first by returning its stack to its own source.
            if (active) CancelActiveDrag();

            var slot = sourceContainer.GetSlot(slotIndex);
            if (slot == null || slot.IsEmpty) return false;

            // State is filled before RemoveAt so that ResetState can clear it if the removal
            // fails. Nothing has been shown at that point.
            source = sourceContainer;
            sourceIndex = slotIndex;
            draggedItem = slot.Item;
            draggedAmount = slot.Amount;
            // The whole stack leaves the source now. For example, a slot with 12 items becomes
            // empty and draggedAmount is 12. Every later ending must put those 12 somewhere.
            if (!source.RemoveAt(sourceIndex, draggedAmount, out var removedItem) ||
                removedItem != draggedItem)
            {
                ResetState();
                return false;
            }

            // active is set before UpdateDrag, because UpdateDrag returns early while no drag is
            // active. This first call places the ghost under the pointer.
            active = true;
            ElevateDragVisualLayer();
            dragGhost?.Show(draggedItem, draggedAmount);
            UpdateDrag(eventData);
            return true;
        }

        private bool TryDropInternal(
            InventoryContainer destination,
            int destinationIndex,
            Predicate<ItemDefinition> accepts,
            out InventoryDragCommit commit)
        {
            commit = default;
            // A null accepts predicate accepts any item. A rejected item leaves the stack held.
            if (!active || destination == null || draggedItem == null || (accepts != null && !accepts.Invoke(draggedItem)))
                return false;

            var sourceSlot = source?.GetSlot(sourceIndex);
            var destinationSlot = destination.GetSlot(destinationIndex);
            if (sourceSlot == null || destinationSlot == null) return false;
            // Stacks are never partly merged. With 15 of 20 already in the destination, dragging 8
            // gives 23, which is above 20, so the drop is refused and all 8 stay held.
            if (!destinationSlot.IsEmpty && destinationSlot.Item == draggedItem &&
                destinationSlot.Amount + draggedAmount > draggedItem.MaxStack) return false;
            // A different item can be swapped out only into an empty source slot, because that is
            // where the displaced item will go.
            if (!destinationSlot.IsEmpty && destinationSlot.Item != draggedItem && !sourceSlot.IsEmpty) return false;

            // Copies are taken because CompleteDrag and CancelActiveDrag clear the fields these
            // values come from.
            var fromContainer = source;
            var fromIndex = sourceIndex;
            var item = draggedItem;
            var amount = draggedAmount;

            // Destination first. The destination already proved it accepts the dragged item; only
            // a differently typed occupant requires an atomic reverse vacancy/acceptance check.
            if (!destination.TryPlaceDetached(
                    destinationIndex,
                    item,
                    amount,
                    out var displacedItem,
                    out var displacedAmount)) return false;

            // The displaced occupant moves into the source slot. If that fails, the destination is
            // rolled back: the placed amount is removed and the occupant is put back. The drag is
            // then cancelled, which returns the held stack.
            if (displacedItem != null &&
                !fromContainer.TryPlaceDetached(
                    fromIndex,
                    displacedItem,
                    displacedAmount,
                    out _,
                    out _))
            {
                destination.RemoveAt(destinationIndex, amount, out _);
                destination.TryPlaceDetached(
                    destinationIndex, displacedItem, displacedAmount, out _, out _);
                CancelActiveDrag();
                return false;
            }

            // The commit records the full amount moved. CompleteDrag then clears the state without
            // returning anything, because the items now sit in the destination.
            commit = new InventoryDragCommit(
                fromContainer, fromIndex, destination, destinationIndex, item, amount);
            CompleteDrag();
            GameplayAudioRouter.TryPlayItemPlace();
            return true;
        }

        private bool TryDropOneInternal(
            InventoryContainer destination,
            int destinationIndex,
            Predicate<ItemDefinition> accepts,
            out InventoryDragCommit commit)
        {
            commit = default;
            if (!active || destination == null || draggedItem == null || draggedAmount <= 0 ||
                (accepts != null && !accepts.Invoke(draggedItem))) return false;

            var destinationSlot = destination.GetSlot(destinationIndex);
            // A different occupant is never swapped here, and a destination already at MaxStack is
            // refused. For example, 20 of 20 fails, while 19 of 20 accepts one more.
            if (destinationSlot == null || (!destinationSlot.IsEmpty && destinationSlot.Item != draggedItem) ||
                (destinationSlot.Item == draggedItem && destinationSlot.Amount >= draggedItem.MaxStack)) return false;

            var fromContainer = source;
            var fromIndex = sourceIndex;
            var item = draggedItem;

            // Exactly one item is placed. The call counts as failed if the placement reports
            // anything displaced.
            if (!destination.TryPlaceDetached(destinationIndex, item, 1, out var displaced, out var displacedAmount) ||
                displaced != null || displacedAmount != 0) return false;

            commit = new InventoryDragCommit(fromContainer, fromIndex, destination, destinationIndex, item, 1);
            // The commit amount is 1. The rest stays held, and taking the last item completes the
            // drag.
            ConsumeDraggedAmount(1);
            return true;
        }

        private bool TryDropToWorldInternal(PointerEventData eventData)
        {
            // A pointer over UI means this is not a world drop, and the stack stays held.
            if (!active || draggedItem == null || draggedAmount <= 0 || eventData == null ||
                IsPointerOverUi(eventData)) return false;

            var payload = new InventorySlotDragPayload(source, sourceIndex, draggedItem, draggedAmount);
            // If the auto-gather controller queues the drop, the held stack goes back into the
            // inventory through CancelActiveDrag. The call still returns true, and the queued drop
            // is left to that controller.
            if (CharacterAutoGatherController.TryQueueInventoryWorldDrop(payload, eventData.position))
            {
                CancelActiveDrag();
                return true;
            }

            // Otherwise draggedAmount pickups are spawned at once, one item each. If that fails,
            // nothing is left spawned and the stack stays held.
            if (!TrySpawnWorldPickup(draggedAmount)) return false;

            CompleteDrag();
            return true;
        }

        // Spawns one pickup. The rest of the stack stays held in the ghost.
        private bool TryDropOneToWorldInternal(PointerEventData eventData)
        {
            if (!active || draggedItem == null || draggedAmount <= 0 || eventData == null ||
                IsPointerOverUi(eventData)) return false;

            // For example, holding 5 spawns one pickup and the ghost then shows 4. Holding 1 ends
            // the drag.
            if (!TrySpawnWorldPickup(1)) return false;

            ConsumeDraggedAmount(1);
            return true;
        }

        private int SpillToWorldInternal(ItemDefinition item, int amount)
        {
            // Returns 0 when no prefab or origin has been configured. CancelActiveDrag then counts
            // the whole remainder as lost.
            if (item == null || amount <= 0 || worldItemDropPrefab == null) return 0;
            if (!TryResolveWorldDropPosition(worldDropOrigin, worldDropPlane, worldDropPlaneCoordinate,
                    worldDropForwardDistance, out var position)) return 0;

            var spawned = 0;
            // Unlike TrySpawnWorldPickup, a partial result is kept. If the third of 5 spawns
            // fails, the call returns 2 and the 2 pickups stay in the world.
            for (var index = 0; index < amount; index++)
            {
                var offsetPosition = AddRandomPlanarOffset(
                    position, worldDropPlane, worldDropRandomOffsetRadius);
                var pickup = WorldItemDropSpawner.SpawnItem(
                    worldItemDropPrefab, item, 1, offsetPosition);
                if (pickup == null) break;
                var autoCollect = pickup.GetComponent<WorldPickupAutoCollect>();
                // Each pickup is told to defer auto-collection, with the drop origin as the
                // collector.
                if (autoCollect != null) autoCollect.DeferCollectionUntilCollectorExits(worldDropOrigin);
                spawned++;
            }

            return spawned;
        }

        private bool TrySpawnWorldPickup(int amount)
        {
            if (worldItemDropPrefab == null || draggedItem == null || amount <= 0) return false;
            if (!TryResolveWorldDropPosition(worldDropOrigin, worldDropPlane, worldDropPlaneCoordinate,
                    worldDropForwardDistance, out var position)) return false;

            // A watering can keeps its water only when it comes from that character's own hotbar
            // or backpack, and only the first pickup receives the water and capacity.
            var equipment = worldDropOrigin != null
                ? worldDropOrigin.GetComponent<CharacterToolEquipment>()
                : null;
            var equippedWateringCan = draggedItem.Kind == ItemKind.WateringCan &&
                equipment != null && equipment.Inventory != null &&
                (source == equipment.Inventory.Hotbar || source == equipment.Inventory.Backpack);
            var water = equippedWateringCan ? equipment.CurrentWater : 0f;
            var capacity = equippedWateringCan ? equipment.WaterCapacity : 0f;
            // All or nothing: if any spawn fails, the pickups created earlier in this call are
            // destroyed and false is returned. The character's water is then left unchanged,
            // because SetWater runs only after the loop.
            var spawned = new List<WorldPickup>(amount);
            for (var index = 0; index < amount; index++)
            {
                var offsetPosition = AddRandomPlanarOffset(
                    position, worldDropPlane, worldDropRandomOffsetRadius);
                var pickup = WorldItemDropSpawner.SpawnItem(
                    worldItemDropPrefab, draggedItem, 1, offsetPosition);
                if (pickup == null)
                {
                    for (var spawnedIndex = 0; spawnedIndex < spawned.Count; spawnedIndex++)
                    {
                        if (spawned[spawnedIndex] != null) Destroy(spawned[spawnedIndex].gameObject);
                    }

                    return false;
                }

                if (equippedWateringCan && index == 0)
                {
                    pickup.ConfigureWateringCanStorage(water, capacity);
                }

                spawned.Add(pickup);
                var autoCollect = pickup.GetComponent<WorldPickupAutoCollect>();
                if (autoCollect != null) autoCollect.DeferCollectionUntilCollectorExits(worldDropOrigin);
            }

            // For example, with 3.5 of 5 water, the first pickup is configured as (3.5, 5) and the
            // character's can is set to 0.
            if (equippedWateringCan) equipment.SetWater(0f);
            return true;
        }

        /// <summary>
        /// The offset uses a random angle around the full circle and a distance between half the
        /// radius and the full radius. A radius of 0.25 puts each pickup 0.125 to 0.25 from the
        /// centre. The planar vector is then mapped into the active plane.
        /// </summary>
        private static Vector3 AddRandomPlanarOffset(Vector3 position, ExplorationMovementPlane movementPlane, float radius)
        {
            var clampedRadius = Mathf.Max(0f, radius);
            if (clampedRadius <= 0f) return position;
            var angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            var distance = UnityEngine.Random.Range(clampedRadius * 0.5f, clampedRadius);
            var planarOffset = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * distance;
            return position + MovementPlaneUtility.PlanarDirectionToWorld(planarOffset, movementPlane);
        }

        private static InventoryDragDropCoordinator CreateSharedCoordinator(RectTransform layer)
        {
            if (layer == null) return null;

            // Hide flags keep this object out of saved scenes and builds. Adding the component
            // here already runs OnEnable, before any ghost exists; the null-conditional Hide there
            // allows for that.
            var root = new GameObject(
                SharedCoordinatorName,
                typeof(RectTransform),
                typeof(InventoryDragDropCoordinator));
            root.hideFlags = HideFlags.DontSaveInEditor | HideFlags.DontSaveInBuild;
            var rootRect = root.GetComponent<RectTransform>();
            // The object is stretched over the whole root Canvas and placed as its last sibling.
            rootRect.SetParent(layer, false);
            rootRect.anchorMin = Vector2.zero;
            rootRect.anchorMax = Vector2.one;
            rootRect.offsetMin = Vector2.zero;
            rootRect.offsetMax = Vector2.zero;
            rootRect.SetAsLastSibling();

            // The ghost comes from the shared prefab if one was stored, and otherwise from a plain
            // image built in code.
            var ghost = sharedDragGhostPrefab != null
                ? Instantiate(sharedDragGhostPrefab, rootRect, false)
                : CreateFallbackDragGhost(rootRect, root.hideFlags);
            if (ghost == null)
            {
                // Without a ghost, the new object is destroyed and null is returned, so
                // EnsureAvailable reports failure.
                Destroy(root);
                return null;
            }
            ghost.gameObject.name = "DragGhost";
            ghost.gameObject.hideFlags = root.hideFlags;

            var coordinator = root.GetComponent<InventoryDragDropCoordinator>();
            // The root Canvas rect, not this child's rect, becomes dragLayer. The ghost ends up
            // hidden until a drag begins.
            coordinator.ConfigureReferences(layer, ghost);
            ghost.Hide();
            return coordinator;
        }

        private static InventoryDragGhost CreateFallbackDragGhost(
            RectTransform parent,
            HideFlags hideFlags)
        {
            // Builds a centred 72x72 ghost that receives the same hide flags as its coordinator.
            var ghostObject = new GameObject(
                "DragGhost",
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(Image),
                typeof(CanvasGroup),
                typeof(InventoryDragGhost))
            {
                hideFlags = hideFlags
            };
            var rect = ghostObject.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(72f, 72f);

            var icon = ghostObject.GetComponent<Image>();
            icon.preserveAspect = true;
            // Neither the Image nor the CanvasGroup blocks raycasts, so the slots under the cursor
            // still receive pointer hits while the ghost follows it.
            icon.raycastTarget = false;

            var group = ghostObject.GetComponent<CanvasGroup>();
            group.blocksRaycasts = false;
            group.interactable = false;

            var ghost = ghostObject.GetComponent<InventoryDragGhost>();
            ghost.ConfigureReferences(rect, icon, null, null, group);
            return ghost;
        }

        private static RectTransform ResolvePointerRect(PointerEventData eventData)
        {
            if (eventData == null) return null;

            // Fallback order: the dragged object, then the object under the press, then the
            // hovered object. The result is used only to find a Canvas.
            var target = eventData.pointerDrag;
            if (target == null) target = eventData.pointerPressRaycast.gameObject;
            if (target == null) target = eventData.pointerEnter;
            return target != null ? target.GetComponentInParent<RectTransform>() : null;
        }

        private static bool IsPointerOverUi(PointerEventData eventData)
        {
            if (eventData == null) return false;

            var hit = eventData.pointerCurrentRaycast;
            // Any hit from a GraphicRaycaster counts as UI.
            if (hit.module is GraphicRaycaster) return true;

            // Without such a hit, the hit object, or else the hovered object, counts as UI if any
            // active parent has a Canvas. With neither present, the pointer is over the world.
            var hitObject = hit.gameObject != null ? hit.gameObject : eventData.pointerEnter;
            return hitObject != null && hitObject.GetComponentInParent<Canvas>() != null;
        }

        private static bool TryResolveWorldDropPosition(
            Transform origin,
            ExplorationMovementPlane movementPlane,
            float planeCoordinate,
            float forwardDistance,
            out Vector3 position)
        {
            position = default;
            // Without an origin, no position can be found. This is why world drops fail until
            // ConfigureWorldDrop supplies a movement context.
            if (origin == null) return false;

            var motor = origin.GetComponent<CharacterMotor2D>();
            if (motor == null) motor = origin.GetComponentInParent<CharacterMotor2D>();
            // Facing comes from a CharacterMotor2D on the origin or one of its parents. A missing
            // motor, or a direction shorter than 0.01, falls back to down.
            var direction = motor != null ? motor.FacingDirection : Vector2.down;
            if (direction.sqrMagnitude < 0.0001f) direction = Vector2.down;
            var forward = MovementPlaneUtility.PlanarDirectionToWorld(direction.normalized, movementPlane);
            // For example, a forward of (1,0,0), distance 1 and origin (2,3,5) on a non-XZ plane
            // with coordinate 0 gives (3,3,0). The axis off the plane is always forced to
            // planeCoordinate.
            position = origin.position + forward * Mathf.Max(0.1f, forwardDistance);
            if (movementPlane == ExplorationMovementPlane.WorldXZ) position.y = planeCoordinate;
            else position.z = planeCoordinate;
            return true;
        }

        private bool TryConsumeActiveInternal(InventorySlotDragPayload expected)
        {
            if (!active || source == null || draggedItem == null || draggedAmount <= 0) return false;
            var current = new InventorySlotDragPayload(source, sourceIndex, draggedItem, draggedAmount);
            // Matches compares the caller's payload with the live state, so a payload from an
            // earlier drag or an earlier count is rejected without any change.
            if (!current.Matches(expected)) return false;

            CompleteDrag();
            return true;
        }

        private bool TryConsumeOneActiveInternal(InventorySlotDragPayload expected)
        {
            if (!active || source == null || draggedItem == null || draggedAmount <= 0) return false;
            var current = new InventorySlotDragPayload(source, sourceIndex, draggedItem, draggedAmount);
            if (!current.Matches(expected)) return false;

            // For example, holding 3 leaves 2, and the ghost is redrawn. Consuming the last item
            // ends the drag.
            ConsumeDraggedAmount(1);
            GameplayAudioRouter.TryPlayItemPlace();
            return true;
        }

        private void CancelActiveDrag()
        {
            // Returns at once while idle, so a repeated cancel does nothing.
            if (!active) return;

            if (source != null && draggedItem != null && draggedAmount > 0)
            {
                // For example, if 12 are held and the source slot has since been filled, Add may
                // fit 9 elsewhere. The other 3 are then spilled into the world. With no world drop
                // configured, the spill returns 0 and the 3 are logged as lost.
                var remaining = ReturnDraggedToSource();
                if (remaining > 0)
                {
                    // Spill a remainder that no longer fits the source into the world instead
                    // of deleting it.
                    remaining -= SpillToWorldInternal(draggedItem, remaining);
                    if (remaining > 0)
                    {
                        Debug.LogError(
                            $"[{nameof(InventoryDragDropCoordinator)}] Failed to return " +
                            $"{draggedItem.DisplayName} x{remaining} from a cancelled drag; " +
                            "items were lost.",
                            this);
                    }
                }
            }

            // Runs even when nothing was held, so the ghost, sorting and state are always reset.
            CompleteDrag();
        }

        private int ReturnDraggedToSource()
        {
            var slot = source.GetSlot(sourceIndex);
            // The original slot is tried first when it is empty. Otherwise the code treats the
            // result of Add as the count that did not fit.
            if (slot != null && slot.IsEmpty &&
                source.TryPlaceDetached(sourceIndex, draggedItem, draggedAmount, out _, out _)) return 0;

            return source.Add(draggedItem, draggedAmount);
        }

        private void CompleteDrag()
        {
            // The shared ending for every path. It moves no items itself, so callers must have
            // placed or returned them first. The layer is restored before ResetState clears the
            // state.
            CharacterAutoGatherController.EndInventoryWorldDrag();
            dragGhost?.Hide();
            RestoreDragVisualLayer();
            ResetState();
        }

        private void ElevateDragVisualLayer()
        {
            // Without a ghost, or when already elevated, this does nothing.
            if (dragGhost == null || dragVisualLayerElevated) return;

            // The preferred approach moves the ghost under a new Canvas at the root. If that
            // cannot happen, a Canvas on the ghost itself is used or added.
            var rootCanvas = ResolveRootCanvas();
            if (rootCanvas != null)
            {
                ReparentGhostToRootDragLayer(rootCanvas);
                dragVisualCanvas = dragVisualRoot != null ? dragVisualRoot.GetComponent<Canvas>() : null;
            }

            if (dragVisualCanvas == null)
            {
                dragVisualCanvas = dragGhost.GetComponent<Canvas>();
                if (dragVisualCanvas == null) dragVisualCanvas = dragGhost.gameObject.AddComponent<Canvas>();
            }

            // The previous values are saved before overrideSorting is forced on, so
            // RestoreDragVisualLayer can put them back.
            dragVisualOverrideSorting = dragVisualCanvas.overrideSorting;
            dragVisualSortingOrder = dragVisualCanvas.sortingOrder;
            dragVisualSortingLayerId = dragVisualCanvas.sortingLayerID;
            dragVisualCanvas.overrideSorting = true;
            dragVisualLayerElevated = true;
            RefreshDragVisualLayer();
        }

        // A high-order source Canvas can outrank the shell. Keep the separate ghost Canvas, but
        // put it one above the top active layer/order.
        private void RefreshDragVisualLayer()
        {
            if (!dragVisualLayerElevated || dragVisualCanvas == null) return;

            // A showing tutorial focus overlay wins. The ghost moves onto the overlay's sorting
            // layer, one above the highest order there. For example, with the overlay at 100 and
            // another canvas on that layer at 150, the ghost gets 151. Orders stay at 32767
            // instead of being increased past it.
            var tutorialFocus = FindTopmostTutorialFocusCanvas();
            if (tutorialFocus != null)
            {
                var focusHierarchy = tutorialFocus.sortingLayerID;
                var focusMax = FindHighestCanvasOrderOnLayer(dragVisualCanvas, focusHierarchy,
                    tutorialFocus.sortingOrder);
                dragVisualCanvas.sortingLayerID = focusHierarchy;
                dragVisualCanvas.sortingOrder = focusMax < 32767 ? focusMax + 1 : 32767;
                return;
            }

            // Without an overlay, the ghost goes one above the topmost active Canvas, compared by
            // sorting layer and then by order.
            var top = FindTopmostActiveCanvas(dragVisualCanvas);
            if (top != null)
            {
                dragVisualCanvas.sortingLayerID = top.sortingLayerID;
                dragVisualCanvas.sortingOrder = top.sortingOrder < 32767 ? top.sortingOrder + 1 : 32767;
                return;
            }

            // The last fallback sits one above dragLayer's root Canvas. If there is none, the
            // current sorting is left unchanged.
            var root = dragLayer != null ? dragLayer.GetComponentInParent<Canvas>()?.rootCanvas : null;
            if (root == null) return;
            dragVisualCanvas.sortingLayerID = root.sortingLayerID;
            dragVisualCanvas.sortingOrder = root.sortingOrder < 32767 ? root.sortingOrder + 1 : 32767;
        }

        private void RestoreDragVisualLayer()
        {
            // Sorting is written back only if it was raised. The ghost is put back before the
            // per-drag root is destroyed, because destroying that root would take the ghost with
            // it.
            if (dragVisualLayerElevated && dragVisualCanvas != null)
            {
                dragVisualCanvas.overrideSorting = dragVisualOverrideSorting;
                dragVisualCanvas.sortingOrder = dragVisualSortingOrder;
                dragVisualCanvas.sortingLayerID = dragVisualSortingLayerId;
            }
            RestoreGhostParent();
            DestroyDragVisualRoot();
            dragVisualCanvas = null;
            dragVisualLayerElevated = false;
        }

        private Canvas ResolveRootCanvas()
        {
            // Inactive parents are included. dragLayer is tried first and the ghost second.
            var candidate = dragLayer != null ? dragLayer.GetComponentInParent<Canvas>(true) : null;
            if (candidate == null && dragGhost != null) candidate = dragGhost.GetComponentInParent<Canvas>(true);
            return candidate != null ? candidate.rootCanvas : null;
        }

        // Overlay roots map with a null camera; camera-space roots use their world camera and
        // fall back to the event camera.
        private Camera ResolveDragPositionCamera(Camera fallbackCamera)
        {
            // Without a per-drag root, the event camera is used exactly as given.
            if (dragVisualRoot == null) return fallbackCamera;

            var rootCanvas = ResolveRootCanvas();
            if (rootCanvas == null) return fallbackCamera;
            if (rootCanvas.renderMode == RenderMode.ScreenSpaceOverlay) return null;
            return rootCanvas.worldCamera != null ? rootCanvas.worldCamera : fallbackCamera;
        }

        private void ReparentGhostToRootDragLayer(Canvas rootCanvas)
        {
            // This does nothing if there is no Canvas or ghost, if the ghost is already moved, or
            // if either transform is not a RectTransform. In that case ElevateDragVisualLayer
            // falls back to a Canvas on the ghost.
            if (rootCanvas == null || dragGhost == null || dragGhostReparented) return;
            var ghostRect = dragGhost.transform as RectTransform;
            var rootRect = rootCanvas.transform as RectTransform;
            if (ghostRect == null || rootRect == null) return;

            dragGhostOriginalParent = ghostRect.parent;
            dragGhostOriginalSiblingIndex = ghostRect.GetSiblingIndex();
            dragGhostOriginalAnchorMin = ghostRect.anchorMin;
            dragGhostOriginalAnchorMax = ghostRect.anchorMax;
            dragGhostOriginalPivot = ghostRect.pivot;
            dragGhostOriginalSizeDelta = ghostRect.sizeDelta;
            dragGhostOriginalAnchoredPosition = ghostRect.anchoredPosition;
            dragGhostOriginalLocalScale = ghostRect.localScale;
            dragGhostOriginalLocalRotation = ghostRect.localRotation;

            // The new Canvas uses the root Canvas's GameObject layer and the same hide flags as
            // the shared coordinator.
            var rootObject = new GameObject(
                DragVisualLayerName,
                typeof(RectTransform),
                typeof(Canvas))
            {
                hideFlags = HideFlags.DontSaveInEditor | HideFlags.DontSaveInBuild,
                layer = rootCanvas.gameObject.layer
            };
            dragVisualRoot = rootObject.GetComponent<RectTransform>();
            dragVisualRoot.SetParent(rootRect, false);
            dragVisualRoot.anchorMin = Vector2.zero;
            dragVisualRoot.anchorMax = Vector2.one;
            dragVisualRoot.offsetMin = Vector2.zero;
            dragVisualRoot.offsetMax = Vector2.zero;
            dragVisualRoot.localScale = Vector3.one;
            dragVisualRoot.SetAsLastSibling();

            // Layout values are reapplied from the snapshot, but anchoredPosition is not, because
            // UpdateDrag sets the position right after this.
            ghostRect.SetParent(dragVisualRoot, false);
            ghostRect.anchorMin = dragGhostOriginalAnchorMin;
            ghostRect.anchorMax = dragGhostOriginalAnchorMax;
            ghostRect.pivot = dragGhostOriginalPivot;
            ghostRect.sizeDelta = dragGhostOriginalSizeDelta;
            ghostRect.localScale = dragGhostOriginalLocalScale;
            ghostRect.localRotation = dragGhostOriginalLocalRotation;
            ghostRect.SetAsLastSibling();
            dragGhostReparented = true;
        }

        private void RestoreGhostParent()
        {
            // When nothing was moved, only the snapshot's parent reference is cleared.
            if (!dragGhostReparented)
            {
                dragGhostOriginalParent = null;
                return;
            }

            var ghostRect = dragGhost != null ? dragGhost.transform as RectTransform : null;
            if (ghostRect != null && dragGhostOriginalParent != null)
            {
                ghostRect.SetParent(dragGhostOriginalParent, false);
                ghostRect.anchorMin = dragGhostOriginalAnchorMin;
                ghostRect.anchorMax = dragGhostOriginalAnchorMax;
                ghostRect.pivot = dragGhostOriginalPivot;
                ghostRect.sizeDelta = dragGhostOriginalSizeDelta;
                ghostRect.anchoredPosition = dragGhostOriginalAnchoredPosition;
                ghostRect.localScale = dragGhostOriginalLocalScale;
                ghostRect.localRotation = dragGhostOriginalLocalRotation;

                // The saved index is clamped because the parent's children may have changed. For
                // example, a saved index of 5 with only 3 children becomes 2.
                var maxIndex = Mathf.Max(0, ghostRect.parent.childCount - 1);
                ghostRect.SetSiblingIndex(Mathf.Clamp(dragGhostOriginalSiblingIndex, 0, maxIndex));
            }

            dragGhostReparented = false;
            dragGhostOriginalParent = null;
        }

        private void DestroyDragVisualRoot()
        {
            if (dragVisualRoot == null) return;

            var rootObject = dragVisualRoot.gameObject;
            // The field is cleared before destroying. Edit mode uses DestroyImmediate because the
            // deferred Destroy is only for play mode.
            dragVisualRoot = null;
            if (Application.isPlaying) Destroy(rootObject);
            else DestroyImmediate(rootObject);
        }

        // Nested Canvases that override sorting count as their own roots; all others are
        // compared by their root Canvas.
        private static Canvas FindTopmostActiveCanvas(Canvas excluded)
        {
            Canvas top = null;
            var topLayer = int.MinValue;
            var topOrder = int.MinValue;
            // FindObjectsOfType returns only active objects. The excluded Canvas, and anything it
            // is the root of, never counts.
            var canvases = FindObjectsOfType<Canvas>();
            for (var index = 0; index < canvases.Length; index++)
            {
                var candidate = canvases[index];
                if (candidate == null || candidate == excluded || !candidate.isActiveAndEnabled) continue;

                var root = candidate.isRootCanvas || candidate.overrideSorting
                    ? candidate
                    : candidate.rootCanvas;
                if (root == null || root == excluded || !root.isActiveAndEnabled) continue;

                var layer = SortingLayer.GetLayerValueFromID(root.sortingLayerID);
                // Sorting layers are compared by their order value, not their ID, and then by
                // sorting order. On a tie, the first found is kept.
                if (top == null || layer > topLayer ||
                    (layer == topLayer && root.sortingOrder > topOrder))
                {
                    top = root;
                    topLayer = layer;
                    topOrder = root.sortingOrder;
                }
            }

            return top;
        }

        // A showing tutorial focus overlay takes precedence; its sorting serves as a floor.
        private static Canvas FindTopmostTutorialFocusCanvas()
        {
            Canvas top = null;
            var topLayer = int.MinValue;
            var topOrder = int.MinValue;

            var overlays = FindObjectsOfType<Fenberio.Tutorials.TutorialUiFocusOverlay>();
            for (var index = 0; index < overlays.Length; index++)
            {
                var overlay = overlays[index];
                var canvas = overlay != null ? overlay.OverlayCanvas : null;
                // Only overlays that are showing and have an active and enabled Canvas take part.
                // They are compared the same way as in FindTopmostActiveCanvas.
                if (overlay == null || !overlay.IsShowing || canvas == null || !canvas.isActiveAndEnabled) continue;

                var layer = SortingLayer.GetLayerValueFromID(canvas.sortingLayerID);
                if (top == null || layer > topLayer || (layer == topLayer && canvas.sortingOrder > topOrder))
                {
                    top = canvas;
                    topLayer = layer;
                    topOrder = canvas.sortingOrder;
                }
            }

            return top;
        }

        private static int FindHighestCanvasOrderOnLayer(Canvas excluded, int sortingLayerId, int minimumOrder)
        {
            // Starting from minimumOrder means the result is never below it. Canvases on this
            // layer are matched by ID and judged by their own root or override Canvas.
            var highest = minimumOrder;
            var canvases = FindObjectsOfType<Canvas>();
            for (var index = 0; index < canvases.Length; index++)
            {
                var candidate = canvases[index];
                if (candidate == null || candidate == excluded || !candidate.isActiveAndEnabled) continue;

                var root = candidate.isRootCanvas || candidate.overrideSorting
                    ? candidate
                    : candidate.rootCanvas;
                if (root == null || root == excluded || !root.isActiveAndEnabled ||
                    root.sortingLayerID != sortingLayerId) continue;

                highest = Mathf.Max(highest, root.sortingOrder);
            }

            return highest;
        }

        private void ConsumeDraggedAmount(int amount)
        {
            // A negative amount counts as 0, and the count never drops below 0.
            draggedAmount = Mathf.Max(0, draggedAmount - Mathf.Max(0, amount));
            if (draggedAmount <= 0)
            {
                // When nothing remains, the drag completes without returning anything, because the
                // items were placed elsewhere.
                CompleteDrag();
                return;
            }

            dragGhost?.Show(draggedItem, draggedAmount);
        }

        private void ResetState()
        {
            // Clears only the data. The ghost and sorting are left as they are, which fits the
            // failed-begin path, where nothing had been shown yet.
            source = null;
            sourceIndex = -1;
            draggedItem = null;
            draggedAmount = 0;
            active = false;
        }
    }
}
