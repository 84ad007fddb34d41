/*
 * Moves the character through a queue of automatic actions: planting, gathering a wild plant and
 * then planting its seed, fertilizing, selling, offering, exchanging, tilling, digging ponds,
 * placing obstacles, repeated world interactions, merchant purchases, storage deposits and batched
 * watering. The Enqueue methods, driven by inventory drags, wild plant drags and interaction
 * requests, append Request objects to a linked list. Update pops one request into current, walks
 * the character to it with the motor and pathfinder, runs a timed action with progress and hand
 * motion, then executes it. Some kinds instead run through CharacterInteraction, and its
 * InteractionEnded event advances them. Auto-attack is switched off while requests run, and manual
 * movement cancels the queue.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Fenberio.Exploration {
    /// <summary>
    /// Update runs at order -80, so it runs before scripts that keep the default order 0 in the
    /// same frame.
    /// </summary>
    [DefaultExecutionOrder(-80)]
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Character/Character Auto Action Queue")]
    public sealed class CharacterAutoActionQueue : MonoBehaviour { private enum ActionKind { PlantSeed, GatherWildThenPlant, Fertilize, Sell, OfferToWell, ExchangeWithRiverGod, Till, DigPond, PlaceObstacle, InteractFully, MoveOnly, WaterBatch, DepositStorage } private sealed class Request { public ActionKind Kind; public Fenberio.Inventory.ItemDefinition Item; public int Amount; public Component Target; public Fenberio.Farming.FarmPlot Plot; public Fenberio.World.WildPlantGatherable WildPlant; public Vector2Int Coordinate; public Vector3 WorldPosition; public int Phase; public GameObject Preview; public List<Fenberio.Farming.FarmPlot> Plots; public Fenberio.World.WaterPond Pond; public int PlotIndex; public int RequiredWater; public int PlannedWaterGatherAmount; public int PlannedWaterGatherInteractions; public float NotBeforeInteractionTime; public float SeedReadyDeadline; public List<int> MerchantPurchaseIndices; public List<Vector2> MerchantPurchaseSourceScreenPoints; } [SerializeField] [Min(0.05f)] private float arrivalTolerance = 0.18f; [SerializeField][Min(0f)] private float automaticPlacementReachPadding = 0.35f; [SerializeField] [Min(1f)] private float movementTimeout = 18f; [SerializeField] [Min(0f)] private float pickupSettleDelay = 0.75f; [SerializeField][Min(0f)][Tooltip("即时自动交互至少播放多久的手部交互动画，不改变已有计时交互的配置时长。")] private float immediateInteractionMotionDuration = 0.20f; private readonly LinkedList<Request> requests = new LinkedList<Request>(); private CharacterInteraction interaction; private CharacterInteractionHandMotion interactionHandMotion; private CharacterMotor2D motor; private CharacterMovementInput movementInput; private CharacterSimplePathfinder pathfinder; private Fenberio.Inventory.CharacterInventory inventory; private Fenberio.Inventory.CharacterToolEquipment toolEquipment; private Fenberio.Farming.CharacterPlanting planting; private Fenberio.Farming.CharacterTilling tilling; private Fenberio.Farming.CharacterPondDigging pondDigging; private CharacterObstaclePlacement obstaclePlacement; private Fenberio.Farming.CharacterPlacementPreview placementPreview; private Fenberio.Combat.CharacterAutoAttack autoAttack; private CharacterFenceVault fenceVault; private CharacterAutoGatherController legacyGather; private Request current; private float actionRemaining = -1f; private float movementElapsed; private float lastDistance = float.PositiveInfinity; private bool interactionStarted; private bool autoAttackWasEnabled; private bool combatSuppressed; private float nextAutomaticWaterCheck; private bool automaticWateringPending; private const float AutomaticWateringDryEpsilon = 0.0001f; private bool waitingForWorldInteraction; private Fenberio.World.IWorldInteractable runningWorldInteraction; private float nextWorldInteractionTime; private bool externalInteractionMotionActive; private static GameObject transientPreview; private static Fenberio.Farming.PlantInstance transientOutlinedPlant;
        /// <summary>
        /// Counts the request being worked on as well as those still waiting, so it stays true
        /// until the last request completes.
        /// </summary>
        public bool IsActive => current != null || requests.Count > 0;
        public bool HasStartedCurrentInteraction => interactionStarted;
        /// <summary>
        /// Awake and OnEnable can both subscribe, because SubscribeInteractionEvents removes the
        /// handler before adding it, so the handler is never attached twice.
        /// </summary>
        private void Awake() { ResolveReferences(); SubscribeInteractionEvents(); }
        /// <summary>
        /// The watering mode handler is also removed before it is added, so re-enabling the
        /// component never leaves two subscriptions.
        /// </summary>
        private void OnEnable() { ResolveReferences(); SubscribeInteractionEvents(); AutomaticWateringMode.Changed -= HandleAutomaticWateringModeChanged; AutomaticWateringMode.Changed += HandleAutomaticWateringModeChanged; }
        /// <summary>
        /// Disabling cancels every request, stops the motor and restores auto-attack, so a disabled
        /// queue never leaves combat switched off.
        /// </summary>
        private void OnDisable() { AutomaticWateringMode.Changed -= HandleAutomaticWateringModeChanged; UnsubscribeInteractionEvents(); CancelAll(true); }
        /// <summary>
        /// References are resolved again every frame, so components added later are picked up. The
        /// watering check is throttled on unscaled time: after a check at 10.0 s the next one waits
        /// until 11.0 s, even while the game is paused or slowed.
        /// </summary>
        private void Update() { ResolveReferences(); if (AutomaticWateringMode.IsAutomatic && Time.unscaledTime >= nextAutomaticWaterCheck) { nextAutomaticWaterCheck = Time.unscaledTime + 1f; RefreshAutomaticWateringRequest(); }
            // With nothing queued or running, Update does no more work this frame.
            if (!IsActive) { if (legacyGather != null && legacyGather.IsLegacyGatherActive) return; if (!IsActive) return; }
            // Any real movement input (squared length above 0.001, a length of about 0.032)
            // cancels the whole queue at once, so the player can always take control back.
            if (movementInput != null && movementInput.RawInput.sqrMagnitude > 0.001f) { CancelForManualPlayerInput(); return; }
            // Called every active frame, but SuppressCombat records auto-attack's state only on
            // the first call until RestoreCombat runs.
            SuppressCombat();
            // Starts the next request with a clean timer and movement tracker. If the list turned
            // out empty, FinishAll stops the motor and restores combat.
            if (current == null) { current = PopFirst(); interactionStarted = false; actionRemaining = -1f; ResetMovementProgress(); if (current == null) { FinishAll(); return; } }
            // A water batch whose remaining plots were all watered by other means ends here,
            // before any walking.
            if (TryCompleteExhaustedWaterBatch()) return;
            // A target that was destroyed or no longer resolves ends the request with a warning,
            // and the queue moves on to the next request.
            if (!TryResolveDestination(current, out Vector3 destination)) { FailCurrent("目标已经失效"); return; }
            // Walks toward the destination until in range. TrackMovement can fail the request if
            // distance stops shrinking.
            if (!IsAtDestination(current, destination)) { MoveToward(destination); TrackMovement(destination); return; }
            motor?.Stop();
            // After a wild plant is gathered, this delay (pickupSettleDelay) holds the planting
            // step back while the character already stands at the plot.
            if (current.NotBeforeInteractionTime > Time.unscaledTime) return;
            current.NotBeforeInteractionTime = 0f;
            // When the request can run as a CharacterInteraction, that method owns this frame and
            // the timed path below is skipped.
            if (TryRunAuthoredWorldInteraction(current)) return;
            if (!interactionStarted) {
                // A water batch with nothing to gather skips the pond: because the pond is empty
                // or there is no room to receive water, the planned amount is 0. The batch then
                // goes straight to the watering phase with a fresh movement tracker, because the
                // destination changes.
                if (current.Kind == ActionKind.WaterBatch && current.Phase == 0 && !PrepareAutomaticWaterGather(current)) { current.Phase = 1; current.PlotIndex = 0; actionRemaining = -1f; ResetMovementProgress(); return; }
                // For an action that has no duration of its own, the timer uses
                // immediateInteractionMotionDuration instead, so the hand animation still plays
                // for at least that long (0.20 s by default).
                interactionStarted = true; actionRemaining = ResolveAutomaticActionDuration(current);
                BeginAutomaticInteractionMotion(current);
                interaction?.ShowActionProgress(GetLabel(current), 0f, actionRemaining);
            }
            // While the hand motion is active, it is steered toward the current target's
            // interaction point every frame.
            if (externalInteractionMotionActive) interactionHandMotion?.UpdateExternalInteraction(ResolveAutomaticInteractionCenter(current));
            // Progress is measured against the action's real duration, not the padded one. With
            // duration 2 and 0.5 remaining, the bar shows 1 - 0.5/2 = 0.75. An action with zero
            // duration shows a full bar while only the padding runs.
            if (actionRemaining > 0f) { float duration = ResolveDuration(current); actionRemaining -= Time.deltaTime;
                interaction?.ShowActionProgress(GetLabel(current), duration <= 0f ? 1f : Mathf.Clamp01(1f - actionRemaining / duration), duration); if (actionRemaining > 0f) return; }
            // The timer has expired, or no timer was needed, so the bar is hidden and the action
            // itself runs.
            interaction?.HideActionProgress(); ExecuteCurrent();
        }
        /// <summary>
        /// Refuses a seed that cannot be planted: an item that is not a seed, a full plot, a plot
        /// already reserved by another planting request, or a combination CharacterPlanting
        /// rejects. Because of the reservation check, two queued requests never target the same
        /// plot.
        /// </summary>
        public bool EnqueueSeedPlant(Fenberio.Inventory.ItemDefinition seed, Fenberio.Farming.FarmPlot plot, bool append) {
            ResolveReferences(); if (seed == null || seed.Kind != Fenberio.Inventory.ItemKind.Seed || plot == null || planting == null || !plot.HasSpace || IsPlotReserved(plot) || !planting.CanPlant(plot, seed)) return false;
            // With append false, the new request replaces everything queued or running.
            if (!append) CancelAll(true);
            var request = new Request { Kind = ActionKind.PlantSeed, Item = seed, Amount = 1, Plot = plot, Target = plot };
            // A ghost of the mature plant stays on the plot until the request completes or is
            // cancelled, when DestroyPreview removes it.
            request.Preview = CreatePersistentPlantPreview(plot, seed); requests.AddLast(request); Activate(); return true; }
        /// <summary>
        /// The seed comes from the wild plant's definition. Whether it can be planted is not
        /// checked here but at the planting step, after the seed has actually reached the
        /// inventory.
        /// </summary>
        public bool EnqueueWildPlant(Fenberio.World.WildPlantGatherable wildPlant, Fenberio.Farming.FarmPlot plot, bool append) {
            ResolveReferences(); Fenberio.Inventory.ItemDefinition seed = wildPlant != null && wildPlant.Definition != null ? wildPlant.Definition.SeedItem : null;
            if (wildPlant == null || !wildPlant.IsMature || seed == null || plot == null || !plot.HasSpace || IsPlotReserved(plot)) return false;
            if (!append) CancelAll(true);
            var request = new Request { Kind = ActionKind.GatherWildThenPlant, Item = seed, Amount = 1, WildPlant = wildPlant, Target = wildPlant, Plot = plot };
            request.Preview = CreatePersistentPlantPreview(plot, seed); requests.AddLast(request); Activate(); return true; }
        /// <summary>
        /// Reports whether a gather-then-plant request, running or queued, already targets this
        /// wild plant. Callers can use it to avoid queueing the same plant twice.
        /// </summary>
        public bool IsWildPlantReserved(Fenberio.World.WildPlantGatherable wildPlant) {
            if (wildPlant == null) return false;
            if (current != null && current.Kind == ActionKind.GatherWildThenPlant && current.WildPlant == wildPlant) return true;
            for (LinkedListNode<Request> node = requests.First; node != null; node = node.Next) {
                Request request = node.Value; if (request != null && request.Kind == ActionKind.GatherWildThenPlant && request.WildPlant == wildPlant) return true;
            }
            return false;
        }
        /// <summary>
        /// Decides what a dropped inventory item should do from what lies under the pointer. The
        /// branch order sets priority: seed on a plot, then fertilizer on a growing plant, sale to
        /// a merchant, well offering, river exchange, then tilling, pond or obstacle tools at the
        /// projected world point. When the pointer hits a plot rather than a plant, the plot's
        /// first plant is used.
        /// </summary>
        public bool EnqueueInventoryDrop(Fenberio.UI.InventorySlotDragPayload payload, Vector2 screenPosition) {
            ResolveReferences(); if (payload.Item == null || payload.Amount <= 0 || !TryResolvePointer(screenPosition, out var target, out var world)) return false;
            var plot = ResolveComponent<Fenberio.Farming.FarmPlot>(target); var plant = ResolveComponent<Fenberio.Farming.PlantInstance>(target); if (plant == null && plot != null && plot.Plants.Count > 0) plant = plot.Plants[0];
            if (payload.Item.Kind == Fenberio.Inventory.ItemKind.Seed && plot != null) return EnqueueSeedPlant(payload.Item, plot, true);
            // Fertilizing replaces the queue. The target plant stays outlined until
            // CompleteCurrent or CancelAll removes the outline.
            if (payload.Item.Kind == Fenberio.Inventory.ItemKind.Fertilizer && plant != null && !plant.IsMature && plant.CanReceiveFertilizer) { CancelAll(true); SetOutline(plant, true); requests.AddLast(new Request { Kind = ActionKind.Fertilize, Item = payload.Item, Amount = 1, Target = plant }); Activate(); return true; }
            // A sale is queued only if the merchant can quote it now. ExecuteSale asks for a quote
            // again on arrival, because inventory may change on the way.
            if (target is Fenberio.Economy.MerchantShop merchant && merchant.TryGetSellQuote(inventory, payload.Source, payload.Item, payload.Amount, out _, out _, out _)) { CancelAll(true); requests.AddLast(new Request { Kind = ActionKind.Sell, Item = payload.Item, Amount = payload.Amount, Target = merchant }); Activate(); return true; }
            if (target is Fenberio.Events.WishingWellOffering well) { CancelAll(true); requests.AddLast(new Request { Kind = ActionKind.OfferToWell, Item = payload.Item, Amount = payload.Amount, Target = well }); Activate(); return true; }
            // The river exchange always trades a single item, whatever amount was dragged.
            if (target is Fenberio.Events.RiverGodExchange exchange) { CancelAll(true); requests.AddLast(new Request { Kind = ActionKind.ExchangeWithRiverGod, Item = payload.Item, Amount = 1, Target = exchange }); Activate(); return true; }
            // Tilling and pond digging snap the drop point to the tilling grid, so the character
            // walks to the cell's centre.
            if (payload.Item.Kind == Fenberio.Inventory.ItemKind.TillingTool && TryResolveTilling(world, out Vector2Int cell, out Vector3 snapped)) return EnqueuePlacement(ActionKind.Till, payload.Item, cell, snapped);
            if (payload.Item.Kind == Fenberio.Inventory.ItemKind.PondTool && TryResolveTilling(world, out Vector2Int pondCell, out Vector3 pondWorld)) return EnqueuePlacement(ActionKind.DigPond, payload.Item, pondCell, pondWorld);
            // If the obstacle placement component is missing, this branch falls through and the
            // drop is refused.
            if (payload.Item.Kind == Fenberio.Inventory.ItemKind.ObstacleTool || payload.Item.PlaceablePrefab != null) { if (obstaclePlacement != null) { obstaclePlacement.ResolvePlacementTarget(world, out Vector2Int obstacleCell, out Vector3 obstacleWorld); return EnqueuePlacement(ActionKind.PlaceObstacle, payload.Item, obstacleCell, obstacleWorld); } }
            return false; }
        /// <summary>
        /// With fully true, Amount is int.MaxValue, which means repeat until the target stops
        /// accepting interaction. Otherwise Amount is one, so the target is used once.
        /// </summary>
        public bool EnqueueInteraction(Fenberio.World.IWorldInteractable target, bool fully, bool replace = true) {
            ResolveReferences();
            var component = target as Component;
            if (component == null) return false;
            if (replace) CancelAll(true);
            requests.AddLast(new Request { Kind = ActionKind.InteractFully, Target = component, Amount = fully ? int.MaxValue : 1 });
            Activate();
            // The tutorial bus hears a pickup and any other interaction as different events, with
            // the target's transform attached.
            Fenberio.Tutorials.TutorialDialogueTargetEventBus.Report(target is Fenberio.World.WorldPickup ? Fenberio.Tutorials.TutorialDialogueTargetType.QueueAutomaticPickup : Fenberio.Tutorials.TutorialDialogueTargetType.QueueAutomaticInteraction, component.transform, null);
            return true; }


        /// <summary>
        /// Opens the shop view without walking to the merchant and clears the queue. Closing the
        /// view later triggers HandleRemoteMerchantClosed. Unsubscribing first keeps repeated opens
        /// from stacking handlers.
        /// </summary>
        public bool OpenMerchantRemotely(Fenberio.Economy.MerchantShop merchant)
        {
            ResolveReferences();
            if (merchant == null || !merchant.OpenRemotely(gameObject, out Fenberio.UI.MerchantShopView view))
                return false;
            CancelAll(true);
            view.Closed -= HandleRemoteMerchantClosed;
            view.Closed += HandleRemoteMerchantClosed;
            Fenberio.Tutorials.TutorialDialogueTargetEventBus.Report(Fenberio.Tutorials.TutorialDialogueTargetType.QueueAutomaticInteraction, merchant.transform, null);
            return true;
        }

        /// <summary>
        /// The view is found again by search, including inactive objects, and detached from this
        /// handler. The purchases chosen while the shop was open become a MoveOnly request, so
        /// nothing is bought until the character reaches the merchant. An empty purchase list
        /// queues nothing, and the queue is left untouched.
        /// </summary>
        private void HandleRemoteMerchantClosed(Fenberio.Economy.MerchantShop merchant)
        {
            Fenberio.UI.MerchantShopView view = FindObjectOfType<Fenberio.UI.MerchantShopView>(true);
            if (view != null)
                view.Closed -= HandleRemoteMerchantClosed;
            // Screen points line up with purchases by index. ExecutePendingMerchantPurchases uses
            // them to start each item's acquisition animation.
            List<Vector2> sourceScreenPoints = null;
            List<int> purchases = view != null ? view.TakePendingRemotePurchases(out sourceScreenPoints) : null;
            if (merchant == null || purchases == null || purchases.Count == 0)
                return;
            CancelAll(true);
            requests.AddLast(new Request
            {
                Kind = ActionKind.MoveOnly,
                Target = merchant,
                MerchantPurchaseIndices = purchases,
                MerchantPurchaseSourceScreenPoints = sourceScreenPoints
            });
            Activate();
        } public string UpdateInventoryDrag(Fenberio.UI.InventorySlotDragPayload payload, Vector2 screenPosition) {
            ResolveReferences(); ClearTransientDragPresentation(false); if (payload.Item == null || !TryResolvePointer(screenPosition, out Fenberio.World.IWorldInteractable target, out Vector3 world)) { placementPreview?.HideExternalPlantingForecast(false); return string.Empty; }
            var plot = ResolveComponent<Fenberio.Farming.FarmPlot>(target); var plant = ResolveComponent<Fenberio.Farming.PlantInstance>(target); if (plant == null && plot != null && plot.Plants.Count > 0) plant = plot.Plants[0];
            // Only a seed that can really be planted gets a ghost at the plant position and a
            // forecast for the resulting plant.
            if (payload.Item.Kind == Fenberio.Inventory.ItemKind.Seed && plot != null && planting != null && planting.CanPlant(plot, payload.Item)) { transientPreview = CreatePlantPreview(ResolvePlantPreviewPosition(plot), planting.GetMaturePreviewSprite(payload.Item), "Plant Drag Preview"); if (planting.TryGetPlantDefinition(payload.Item, out var previewPlant)) placementPreview?.ShowExternalPlantingForecast(previewPlant); return "放开后加入种植队列"; }
            placementPreview?.HideExternalPlantingForecast(false);
            if (payload.Item.Kind == Fenberio.Inventory.ItemKind.Fertilizer && plant != null && !plant.IsMature && plant.CanReceiveFertilizer) { transientOutlinedPlant = plant; SetOutline(plant, true); return "放开后自动前往施肥"; }
            // The hint shows the total sale price for the dragged amount from the source
            // container.
            if (target is Fenberio.Economy.MerchantShop merchant && merchant.TryGetSellQuote(inventory, payload.Source, payload.Item, payload.Amount, out _, out int sale, out _)) return $"售价 {sale} 金币";
            if (target is Fenberio.Events.WishingWellOffering) return "放开后投入祈愿井";
            if (target is Fenberio.Events.RiverGodExchange) return "放开后与河神交换";
            if (payload.Item.Kind == Fenberio.Inventory.ItemKind.TillingTool) { placementPreview?.ShowExternalItemPreview(payload.Item, world); return "放开后自动前往开垦"; }
            if (payload.Item.Kind == Fenberio.Inventory.ItemKind.PondTool) { placementPreview?.ShowExternalItemPreview(payload.Item, world); return "放开后自动前往挖塘"; }
            if (payload.Item.Kind == Fenberio.Inventory.ItemKind.ObstacleTool || payload.Item.PlaceablePrefab != null) { placementPreview?.ShowExternalItemPreview(payload.Item, world); return "放开后自动前往放置"; } return string.Empty; }
        /// <summary>
        /// Ending a drag clears the ghost, the outline, the forecast and any tool placement
        /// preview.
        /// </summary>
        public void EndInventoryDrag() { ClearTransientDragPresentation(); placementPreview?.HideExternalItemPreview(); }
        /// <summary>
        /// The plot is either the one under the pointer or the nearest plot whose area contains the
        /// projected point. The request is always appended, never replacing the queue.
        /// </summary>
        public bool EnqueueWildDrag(Fenberio.World.WildPlantGatherable wildPlant, Vector2 screenPosition) {
            if (wildPlant == null || !wildPlant.IsMature || !TryResolvePointer(screenPosition, out var target, out var world)) return false;
            Fenberio.Farming.FarmPlot plot = ResolveFarmPlotAtPointer(target, world); return plot != null && EnqueueWildPlant(wildPlant, plot, true); }
        /// <summary>
        /// The ghost uses the seed icon, or the mature sprite if the seed has no icon. It snaps to
        /// the plot's plant position when the drop is valid, otherwise it follows the pointer, and
        /// it is tinted for validity.
        /// </summary>
        public string UpdateWildDrag(Fenberio.World.WildPlantGatherable wildPlant, Vector2 screenPosition) { ClearTransientDragPresentation(false); if (wildPlant == null || !wildPlant.IsMature || wildPlant.Definition == null || !TryResolvePointer(screenPosition, out var target, out var world)) { placementPreview?.HideExternalPlantingForecast(false); return string.Empty; }
            Fenberio.Farming.FarmPlot plot = ResolveFarmPlotAtPointer(target, world); bool valid = plot != null && plot.HasSpace && !IsPlotReserved(plot); var seed = wildPlant.Definition.SeedItem; var sprite = seed != null && seed.Icon != null ? seed.Icon : wildPlant.Definition.GetStageSprite(Fenberio.Farming.PlantStage.Mature); transientPreview = CreatePlantPreview(valid ? ResolvePlantPreviewPosition(plot) : world, sprite, "Wild Plant Drag Preview"); placementPreview?.ShowExternalPlantingForecast(wildPlant.Definition); SetTransientPreviewValidity(valid); return valid ? "放开后采集并种植" : "拖到空田地进行种植"; }
        /// <summary>
        /// Clears presentation and previews for the current request and then each queued one before
        /// dropping them, so no outline or ghost outlives its request. Passing stopMotion false
        /// leaves the motor moving.
        /// </summary>
        public void CancelAll(bool stopMotion) { EndAutomaticInteractionMotion(); ClearTransientDragPresentation(); placementPreview?.HideExternalItemPreview(); ClearRequestPresentation(current); DestroyPreview(current); current = null; while (requests.Count > 0) { ClearRequestPresentation(requests.First.Value); DestroyPreview(requests.First.Value); requests.RemoveFirst(); } interactionStarted = false; actionRemaining = -1f; ResetWorldInteractionState(); interaction?.HideActionProgress(); if (stopMotion) motor?.Stop(); RestoreCombat(); }
        /// <summary>
        /// Automatic watering is switched off as well when it was on or a batch was queued.
        /// Otherwise the once-per-second check in Update could queue a new batch right after the
        /// player took over.
        /// </summary>
        public void CancelForManualPlayerInput() { bool wasAutomatic = AutomaticWateringMode.IsAutomatic || HasWaterBatchScheduled(); CancelAll(true); if (wasAutomatic) AutomaticWateringMode.SetAutomatic(false); }
        /// <summary>
        /// Tool placements always replace the queue and act on one cell each.
        /// </summary>
        private bool EnqueuePlacement(ActionKind kind, Fenberio.Inventory.ItemDefinition item, Vector2Int cell, Vector3 world) { CancelAll(true); requests.AddLast(new Request { Kind = kind, Item = item, Amount = 1, Coordinate = cell, WorldPosition = world }); Activate(); return true; }
        /// <summary>
        /// Starts the first request at once when idle, so IsActive and current are set before the
        /// next Update.
        /// </summary>
        private void Activate() { SuppressCombat(); if (current == null) current = PopFirst(); }
        private Request PopFirst() { if (requests.Count == 0) return null; Request request = requests.First.Value; requests.RemoveFirst(); return request; }
        /// <summary>
        /// Ends the running request and resets its timer, world interaction and movement tracker.
        /// Any fertilize outline is removed. When nothing is left queued, the character stops and
        /// combat returns.
        /// </summary>
        private void CompleteCurrent() { EndAutomaticInteractionMotion(); DestroyPreview(current); if (current != null && current.Kind == ActionKind.Fertilize) SetOutline(current.Target as Fenberio.Farming.PlantInstance, false); current = null; interactionStarted = false; actionRemaining = -1f; ResetWorldInteractionState(); ResetMovementProgress(); if (requests.Count == 0) FinishAll(); }
        /// <summary>
        /// Decides whether the request runs through CharacterInteraction. This covers
        /// InteractFully, the gather step, both planting steps and watering each plot of a batch.
        /// The interaction target is the plot when planting, the current dry plot when watering,
        /// and otherwise Target.
        /// </summary>
        private bool TryRunAuthoredWorldInteraction(Request request) { bool authoredGatherStart = request != null && request.Kind == ActionKind.GatherWildThenPlant && request.Phase == 0; bool authoredPlantPhase = request != null && (request.Kind == ActionKind.PlantSeed || request.Kind == ActionKind.GatherWildThenPlant && request.Phase > 0); bool authoredWateringBatch = request != null && request.Kind == ActionKind.WaterBatch && request.Phase > 0; bool authoredEligible = request != null && (request.Kind == ActionKind.InteractFully || authoredGatherStart || authoredPlantPhase || authoredWateringBatch); var automaticWaterPlot = authoredWateringBatch ? ResolveCurrentWaterPlot(request) : null; Fenberio.World.IWorldInteractable worldInteractable = authoredPlantPhase ? request?.Plot : authoredWateringBatch ? (Fenberio.World.IWorldInteractable)automaticWaterPlot : request?.Target as Fenberio.World.IWorldInteractable;
            // Guards run in this order. A zero duration falls back to the timed path. An
            // interaction already running or a repeat cooldown holds the frame. When planting, a
            // seed that has not reached the inventory is waited for until SeedReadyDeadline, and a
            // plot that can no longer be planted fails the request.
            if (!authoredEligible || worldInteractable == null || interaction == null) return false; if (ResolveDuration(request) <= 0f) return false; if (waitingForWorldInteraction) return true; if (Time.unscaledTime < nextWorldInteractionTime) return true; if (authoredPlantPhase) { if (planting == null || request.Plot == null || request.Item == null) { FailCurrent("种植目标已经失效"); return true; } if (inventory == null || inventory.Count(request.Item) <= 0) { if (request.Kind == ActionKind.GatherWildThenPlant && Time.unscaledTime < request.SeedReadyDeadline) return true; FailCurrent("采集的种子尚未进入背包"); return true; } if (!planting.CanPlant(request.Plot, request.Item)) { FailCurrent("目标田地已经无法种植"); return true; } }
            // A pickup the character cannot take triggers a trip to HomeStorage first, if one
            // exists. The pickup request is retried afterwards.
            if (!authoredPlantPhase && !authoredWateringBatch && !worldInteractable.CanInteract(gameObject)) { if (worldInteractable is Fenberio.World.WorldPickup && BeginStorageDiversion()) return true; FailCurrent("目标已经无法交互"); return true; }
            // State is set before the start call, so an InteractionEnded raised during
            // TryStartInteraction is still matched to this request.
            interactionStarted = true; interaction.SetContinueRequested(true); runningWorldInteraction = worldInteractable; waitingForWorldInteraction = true;
            // Planting and watering run as scripted interactions whose completion callback does
            // the work. Any other target uses its own interaction.
            bool started = authoredPlantPhase ? interaction.TryStartScriptedInteraction(worldInteractable, "自动种植", request.Plot.PlantingDuration, () => planting != null && planting.TryPlant(request.Plot, request.Item)) : authoredWateringBatch ? interaction.TryStartScriptedInteraction(automaticWaterPlot, "自动浇灌", automaticWaterPlot.WateringDuration, () => TryWaterPlotFromAutomaticBatch(automaticWaterPlot, request.Item)) : interaction.TryStartInteraction(worldInteractable);
            // If the interaction would not start, the waiting state is undone before failing, so a
            // later request is not blocked by waitingForWorldInteraction.
            if (started) return true; interaction.SetContinueRequested(false); ResetWorldInteractionState(); FailCurrent("无法开始目标交互"); return true; }
        /// <summary>
        /// Handles only the end of the interaction this queue started, from its own
        /// CharacterInteraction and for its recorded target. Ends caused by the player or by other
        /// systems are ignored.
        /// </summary>
        private void HandleWorldInteractionEnded(CharacterInteraction source, Fenberio.World.IWorldInteractable target, bool completed) { if (!waitingForWorldInteraction || source != interaction || target == null || target != runningWorldInteraction || current == null || (current.Kind != ActionKind.InteractFully && current.Kind != ActionKind.GatherWildThenPlant && current.Kind != ActionKind.PlantSeed && current.Kind != ActionKind.WaterBatch)) return; interaction.SetContinueRequested(false); waitingForWorldInteraction = false; runningWorldInteraction = null;
            // An interrupted watering step quietly ends the whole batch. Any other interrupted
            // interaction fails with a warning.
            if (!completed) { if (current.Kind == ActionKind.WaterBatch) { CompleteCurrent(); return; } FailCurrent("自动交互未能完成"); return; }
            // After each watered plot the index advances. The next Update walks to the next dry
            // plot, or the batch completes when none remain.
            if (current.Kind == ActionKind.WaterBatch) { var finishedPlot = target as Fenberio.Farming.FarmPlot; current.PlotIndex++; interactionStarted = false; actionRemaining = -1f; ResetMovementProgress(); if (ResolveCurrentWaterPlot(current) == null) CompleteWaterBatch(finishedPlot); return; }
            // When gathering ends, planting waits pickupSettleDelay and then allows a seed wait.
            // With 0.75 s, the seed may take until max(3, 0.75 + 2) = 3 s after the pickup to
            // arrive.
            if (current.Kind == ActionKind.GatherWildThenPlant && current.Phase == 0) { current.Phase = 1; current.NotBeforeInteractionTime = Time.unscaledTime + pickupSettleDelay; current.SeedReadyDeadline = Time.unscaledTime + Mathf.Max(3f, pickupSettleDelay + 2f); interactionStarted = false; actionRemaining = -1f; nextWorldInteractionTime = 0f; ResetMovementProgress(); return; }
            if (current.Kind == ActionKind.PlantSeed || current.Kind == ActionKind.GatherWildThenPlant) { ReportSuccessfulTutorialAction(current); CompleteCurrent(); return; }
            // Repeats the interaction after pickupSettleDelay while Amount stays above zero and
            // the target still accepts it. int.MaxValue is never decremented, so fully interacting
            // ends only when the target refuses.
            if (current.Amount != int.MaxValue) current.Amount--; if (current.Amount > 0 && current.Target != null && target.CanInteract(gameObject)) nextWorldInteractionTime = Time.unscaledTime + pickupSettleDelay; else CompleteCurrent(); }
        private void SubscribeInteractionEvents() { if (interaction == null) return; interaction.InteractionEnded -= HandleWorldInteractionEnded; interaction.InteractionEnded += HandleWorldInteractionEnded; }
        private void UnsubscribeInteractionEvents() { if (interaction != null) interaction.InteractionEnded -= HandleWorldInteractionEnded; }
        /// <summary>
        /// An interaction in progress is cancelled only when this queue started it, so an
        /// interaction the player started is left alone.
        /// </summary>
        private void ResetWorldInteractionState() { if (interaction != null && waitingForWorldInteraction) { interaction.SetContinueRequested(false); if (interaction.IsInteracting) interaction.CancelInteraction(); } waitingForWorldInteraction = false; runningWorldInteraction = null; nextWorldInteractionTime = 0f; }
        /// <summary>
        /// Shows the reason as a warning and moves on to the next request instead of stopping the
        /// queue.
        /// </summary>
        private void FailCurrent(string reason) { Fenberio.UI.HudFeedback.Show(reason, Fenberio.UI.HudFeedbackTone.Warning); CompleteCurrent(); }
        /// <summary>
        /// Both cleanup steps are no-ops when already idle.
        /// </summary>
        private void FinishAll() { motor?.Stop(); RestoreCombat(); }
        /// <summary>
        /// Runs the action after its timer for requests not handled through CharacterInteraction,
        /// and also for eligible ones whose duration was zero. The hand motion ends first, so every
        /// branch finishes with the hand released.
        /// </summary>
        private void ExecuteCurrent() {
            if (current == null) return;
            EndAutomaticInteractionMotion();
            bool ok = false;
            switch (current.Kind) {
                case ActionKind.PlantSeed: ok = planting != null && planting.TryPlant(current.Plot, current.Item); break;
                case ActionKind.GatherWildThenPlant:
                    // If the direct gather succeeds, the request moves on to planting with the
                    // same settle delay and seed deadline as the interaction path. If it fails, ok
                    // stays false and the request fails.
                    if (current.Phase == 0) { if (current.WildPlant != null && current.WildPlant.CanInteract(gameObject)) { ok = current.WildPlant.Interact(gameObject); if (ok) { current.Phase = 1; current.NotBeforeInteractionTime = Time.unscaledTime + pickupSettleDelay; current.SeedReadyDeadline = Time.unscaledTime + Mathf.Max(3f, pickupSettleDelay + 2f); actionRemaining = -1f; interactionStarted = false; ResetMovementProgress(); return; } } }
                    else ok = planting != null && planting.TryPlant(current.Plot, current.Item); break;
                case ActionKind.Fertilize: ok = current.Target is Fenberio.Farming.PlantInstance plant && plant.TryFertilize(inventory, current.Item); break;
                case ActionKind.Sell: ok = ExecuteSale(current); break;
                case ActionKind.OfferToWell:
                    var well = current.Target as Fenberio.World.IWorldInteractable;
                    ok = EnsureSelected(current.Item) && well != null && well.Interact(gameObject);
                    // Repeated offers keep going while more than one is pending, items remain and
                    // the well still accepts. Clearing interactionStarted makes Update start a new
                    // timed interaction for the next offer.
                    if (ok && current.Amount > 1 && inventory.Count(current.Item) > 0 && well.CanInteract(gameObject)) { current.Amount--; interactionStarted = false; actionRemaining = pickupSettleDelay; return; }
                    break;
                case ActionKind.ExchangeWithRiverGod: ok = EnsureSelected(current.Item) && current.Target is Fenberio.World.IWorldInteractable exchange && exchange.Interact(gameObject); break;
                case ActionKind.Till: ok = EnsureSelected(current.Item) && tilling != null && tilling.TryTillFromAutoAction(current.Coordinate, current.WorldPosition); break;
                case ActionKind.DigPond: ok = EnsureSelected(current.Item) && pondDigging != null && pondDigging.TryDigFromAutoAction(current.Coordinate, current.WorldPosition); break;
                case ActionKind.PlaceObstacle: ok = EnsureSelected(current.Item) && obstaclePlacement != null && obstaclePlacement.TryPlaceFromAutoAction(current.Coordinate, current.WorldPosition); break;
                case ActionKind.InteractFully:
                    // A full pickup triggers a storage trip instead of failing.
                    // BeginStorageDiversion swaps in the deposit request.
                    if (current.Target is Fenberio.World.WorldPickup && current.Target is Fenberio.World.IWorldInteractable targetCheck && !targetCheck.CanInteract(gameObject) && BeginStorageDiversion()) return;
                    ok = current.Target is Fenberio.World.IWorldInteractable target && target.CanInteract(gameObject) && target.Interact(gameObject);
                    // Repeats like the offer branch while the target still accepts interaction. An
                    // unlimited amount is never decremented.
                    if (ok && current.Amount > 1 && current.Target != null && current.Target is Fenberio.World.IWorldInteractable remaining && remaining.CanInteract(gameObject)) { if (current.Amount != int.MaxValue) current.Amount--; interactionStarted = false; actionRemaining = pickupSettleDelay; return; }
                    break;
                // Arriving at the merchant is itself the success. The buys are performed then.
                case ActionKind.MoveOnly: ok = true; ExecutePendingMerchantPurchases(current); break;
                // Watering advances through its own phases and completion, so the shared
                // completion below is skipped.
                case ActionKind.WaterBatch: ExecuteWaterBatch(); return;
                // Counts as success only if at least one item went into storage.
                case ActionKind.DepositStorage: ok = current.Target is Fenberio.Inventory.HomeStorage storage && storage.DepositAllGatheredItems(inventory) > 0; break;
            }
            // A storage trip that deposits nothing stops the whole queue with an error, because
            // the diverted request would otherwise hit the same full pickup again.
            if (!ok) { if (current.Kind == ActionKind.DepositStorage) { CancelAll(true); Fenberio.UI.HudFeedback.Show("仓库没有可用空间，自动操作已停止", Fenberio.UI.HudFeedbackTone.Error); return; } FailCurrent("自动操作未能完成"); return; }
            ReportSuccessfulTutorialAction(current);
            CompleteCurrent();
        }
        /// <summary>
        /// Reports a finished drag-initiated action to the tutorial bus, using the plot for
        /// planting and the target otherwise. InteractFully, MoveOnly, WaterBatch and
        /// DepositStorage report nothing.
        /// </summary>
        private static void ReportSuccessfulTutorialAction(Request request) {
            if (request == null) return;
            Fenberio.Tutorials.TutorialDialogueTargetType eventType; Transform target = request.Target != null ? request.Target.transform : request.Plot != null ? request.Plot.transform : null;
            switch (request.Kind) {
                case ActionKind.PlantSeed: eventType = Fenberio.Tutorials.TutorialDialogueTargetType.AutoPlantFromSeedDrag; target = request.Plot != null ? request.Plot.transform : target; break;
                case ActionKind.GatherWildThenPlant: eventType = Fenberio.Tutorials.TutorialDialogueTargetType.AutoPlantFromWildIndicator; target = request.Plot != null ? request.Plot.transform : target; break;
                case ActionKind.Fertilize: eventType = Fenberio.Tutorials.TutorialDialogueTargetType.AutoFertilizeFromDrag; break;
                case ActionKind.Sell: eventType = Fenberio.Tutorials.TutorialDialogueTargetType.AutoSellFromDrag; break;
                case ActionKind.OfferToWell: eventType = Fenberio.Tutorials.TutorialDialogueTargetType.AutoOfferToWellFromDrag; break;
                case ActionKind.ExchangeWithRiverGod: eventType = Fenberio.Tutorials.TutorialDialogueTargetType.AutoExchangeWithRiverGodFromDrag; break;
                case ActionKind.Till: case ActionKind.DigPond: case ActionKind.PlaceObstacle: eventType = Fenberio.Tutorials.TutorialDialogueTargetType.AutoPlaceToolFromDrag; break;
                default: return;
            }
            Fenberio.Tutorials.TutorialDialogueTargetEventBus.Report(eventType, target, request.Item);
        }
        /// <summary>
        /// The amount sold is clamped to what is held: asking for 5 while holding 3 sells 3, and
        /// holding 0 fails. The quote is taken again against the hotbar, and the items are removed
        /// before CompleteSale is called with the quoted total.
        /// </summary>
        private bool ExecuteSale(Request request) { var merchant = request.Target as Fenberio.Economy.MerchantShop; int held = inventory != null ? inventory.Count(request.Item) : 0; int amount = Mathf.Min(Mathf.Max(1, request.Amount), held); if (merchant == null || amount <= 0 || !merchant.TryGetSellQuote(inventory, inventory.Hotbar, request.Item, amount, out float _, out int total, out _) || !inventory.TryRemove(request.Item, amount)) return false; merchant.CompleteSale(inventory, request.Item, amount, total, out string message); Fenberio.UI.HudFeedback.Show(message, Fenberio.UI.HudFeedbackTone.Success); return true; }
        /// <summary>
        /// Each chosen offer is bought in order, with success or error feedback for every attempt.
        /// Items that enter the persistent passive bar play an acquisition animation from their
        /// recorded screen point. A NaN point means no point was recorded.
        /// </summary>
        private void ExecutePendingMerchantPurchases(Request request)
        {
            Fenberio.Economy.MerchantShop merchant = request != null ? request.Target as Fenberio.Economy.MerchantShop : null;
            if (merchant == null || request.MerchantPurchaseIndices == null || request.MerchantPurchaseIndices.Count == 0)
                return;
            // Storage is looked up once, including inactive objects, and handed to every TryBuy.
            // It may be null.
            Fenberio.Inventory.HomeStorage storage = FindObjectOfType<Fenberio.Inventory.HomeStorage>(true);
            for (int i = 0; i < request.MerchantPurchaseIndices.Count; i++)
            {
                int offerIndex = request.MerchantPurchaseIndices[i];
                Fenberio.Economy.MerchantOffer offer = merchant.GetOffer(offerIndex);
                bool purchased = merchant.TryBuy(offerIndex, inventory, storage, out string message);
                Fenberio.UI.HudFeedback.Show(message, purchased ? Fenberio.UI.HudFeedbackTone.Success : Fenberio.UI.HudFeedbackTone.Error);
                if (purchased && offer?.Item != null && offer.Item.EntersPersistentPassiveBar
                    && request.MerchantPurchaseSourceScreenPoints != null
                    && i < request.MerchantPurchaseSourceScreenPoints.Count)
                {
                    Vector2 sourcePoint = request.MerchantPurchaseSourceScreenPoints[i];
                    if (!float.IsNaN(sourcePoint.x) && !float.IsNaN(sourcePoint.y))
                        Fenberio.UI.PersistentPassiveItemBarView.TryPlayAcquisitionFromScreen(inventory, offer.Item, sourcePoint);
                }
            }
        }

        /// <summary>
        /// Choosing a destination depends on the request. Planting after a gather goes to the plot,
        /// and a water batch goes to the pond and then to each dry plot. Any other interactable
        /// target gets a reachable approach point. Placement kinds keep the snapped WorldPosition.
        /// Any other request without a target fails.
        /// </summary>
        private bool TryResolveDestination(Request request, out Vector3 destination) { destination = request.WorldPosition; if (request.Kind == ActionKind.GatherWildThenPlant && request.Phase > 0) { if (request.Plot == null) return false; destination = interaction.ResolveInteractionPoint(request.Plot); return true; } if (request.Kind == ActionKind.WaterBatch) { if (request.Phase == 0) { if (request.Pond == null) return false; destination = interaction.ResolveInteractionPoint(request.Pond); return true; } var plot = ResolveCurrentWaterPlot(request); if (plot == null) return false; destination = interaction.ResolveInteractionPoint(plot); return true; } if (request.Target is Fenberio.World.IWorldInteractable interactable) { if (request.Target == null) return false; destination = ResolveReachableInteractionApproach(interactable); return true; } return request.Kind == ActionKind.Till || request.Kind == ActionKind.DigPond || request.Kind == ActionKind.PlaceObstacle; }
        /// <summary>
        /// Plots, ponds and interactable targets count as reached once inside interaction range.
        /// Placements allow interaction range plus padding, with range 1.2 and padding 0.35 giving
        /// 1.55 rather than 0.18. Any other request also counts within arrivalTolerance.
        /// </summary>
        private bool IsAtDestination(Request request, Vector3 destination) { if (request.Kind == ActionKind.GatherWildThenPlant && request.Phase > 0) return request.Plot != null && interaction.IsWithinInteractionRange(request.Plot); if (request.Kind == ActionKind.WaterBatch) { if (request.Phase == 0) return request.Pond != null && interaction.IsWithinInteractionRange(request.Pond); var plot = ResolveCurrentWaterPlot(request); return plot != null && interaction.IsWithinInteractionRange(plot); } if (request.Target is Fenberio.World.IWorldInteractable) return interaction.IsWithinInteractionRange((Fenberio.World.IWorldInteractable)request.Target); if (IsPlacementAction(request.Kind)) { float placementToleranceDistance = interaction != null ? interaction.InteractionRange + Mathf.Max(0f, automaticPlacementReachPadding) : arrivalTolerance; return motor.DistanceOnMovementPlane(transform.position, destination) <= Mathf.Max(arrivalTolerance, placementToleranceDistance); } return interaction.IsWithinInteractionRangeAt(destination) || motor.DistanceOnMovementPlane(transform.position, destination) <= arrivalTolerance; }
        /// <summary>
        /// Picks a point short of the ideal interaction point, on the side the character is coming
        /// from, so the character stops inside range rather than at its edge.
        /// </summary>
        private Vector3 ResolveReachableInteractionApproach(Fenberio.World.IWorldInteractable target) {
            Vector3 ideal = interaction.ResolveInteractionPoint(target);
            Vector2 character = motor.WorldToMovementPlane(transform.position);
            Vector2 idealPlane = motor.WorldToMovementPlane(ideal);
            Vector2 fromTarget = character - idealPlane;
            // When the character already stands on the ideal point, the direction is taken from
            // the target's transform instead.
            if (fromTarget.sqrMagnitude <= AutomaticWateringDryEpsilon) {
                Transform targetTransform = target?.InteractionTransform;
                if (targetTransform != null) fromTarget = character - motor.WorldToMovementPlane(targetTransform.position);
            }
            if (fromTarget.sqrMagnitude <= AutomaticWateringDryEpsilon) return ideal;
            // The standoff is 45% of interaction range, clamped between the larger of 0.05 and
            // arrivalTolerance, and 0.5. Range 1.2 gives 0.54, clamped to 0.5. Range 0.2 gives
            // 0.09, raised to 0.18.
            float standoff = Mathf.Clamp(interaction.InteractionRange * 0.45f, Mathf.Max(0.05f, arrivalTolerance), 0.5f);
            // Keep a short motion deadzone rather than stopping at an exactly held interaction radius.
            Vector2 approachPlane = idealPlane + fromTarget.normalized * standoff;
            // The plane point is turned back into 3D, keeping the ideal point's height (XZ) or
            // depth (XY).
            return motor.MovementPlane == ExplorationMovementPlane.WorldXZ ? new Vector3(approachPlane.x, ideal.y, approachPlane.y) : new Vector3(approachPlane.x, approachPlane.y, ideal.z);
        }
        private static bool IsPlacementAction(ActionKind kind) => kind == ActionKind.Till || kind == ActionKind.DigPond || kind == ActionKind.PlaceObstacle;
        /// <summary>
        /// Durations by kind: planting uses the plot's planting time, and interactable targets
        /// their own duration. The pond step multiplies the pond duration by the planned gather
        /// count, so 1.5 s and 3 gathers take 4.5 s. Watering uses each plot's time, and tools use
        /// their component's duration.
        /// </summary>
        private float ResolveDuration(Request request) { float duration = 0f; if (request.Kind == ActionKind.GatherWildThenPlant && request.Phase > 0 || request.Kind == ActionKind.PlantSeed) { duration = request.Plot != null ? request.Plot.PlantingDuration : 0f; }
            else if (request.Target is Fenberio.World.IWorldInteractable interactable) duration = interactable.GetInteractionDuration(gameObject); else if (request.Kind == ActionKind.WaterBatch) { if (request.Phase == 0) duration = (request.Pond != null ? request.Pond.GetInteractionDuration(gameObject) : 0f) * Mathf.Max(1, request.PlannedWaterGatherInteractions); else duration = ResolveAutomaticPlotWateringDuration(ResolveCurrentWaterPlot(request)); }
            else if (request.Kind == ActionKind.Till) duration = tilling != null ? tilling.InteractionDuration : 0f; else if (request.Kind == ActionKind.DigPond) duration = pondDigging != null ? pondDigging.InteractionDuration : 0f; else if (request.Kind == ActionKind.PlaceObstacle) duration = obstaclePlacement != null ? obstaclePlacement.PlacementHoldDuration : 0f;
            // The raw duration is passed through CharacterInteraction when present. Otherwise
            // negative values become zero.
            return interaction != null ? interaction.ResolveInteractionDuration(duration) : Mathf.Max(0f, duration); }

        /// <summary>
        /// Zero or negative durations are replaced by the minimum hand-motion time, so every
        /// automatic action shows some motion.
        /// </summary>
        private float ResolveAutomaticActionDuration(Request request) {
            float duration = ResolveDuration(request);
            return duration > 0f ? duration : Mathf.Max(0f, immediateInteractionMotionDuration);
        }

        /// <summary>
        /// Only one external hand motion runs at a time. The flag records whether the hand motion
        /// component accepted the start.
        /// </summary>
        private void BeginAutomaticInteractionMotion(Request request) {
            if (request == null || interactionHandMotion == null || externalInteractionMotionActive) return;
            externalInteractionMotionActive = interactionHandMotion.BeginExternalInteraction(ResolveAutomaticInteractionCenter(request));
        }

        /// <summary>
        /// Releases the hand motion only if this queue started it.
        /// </summary>
        private void EndAutomaticInteractionMotion() {
            if (!externalInteractionMotionActive) return;
            externalInteractionMotionActive = false;
            interactionHandMotion?.EndExternalInteraction();
        }

        /// <summary>
        /// The hand aims at the plot when planting, at the pond or current dry plot when watering,
        /// at an interactable target's interaction point, and otherwise at the stored world
        /// position.
        /// </summary>
        private Vector3 ResolveAutomaticInteractionCenter(Request request) {
            if (request == null) return transform.position;
            if (request.Kind == ActionKind.GatherWildThenPlant && request.Phase > 0 || request.Kind == ActionKind.PlantSeed)
                return request.Plot != null ? request.Plot.transform.position : request.WorldPosition;
            if (request.Kind == ActionKind.WaterBatch) {
                var waterTarget =
                    request.Phase == 0 ? (Fenberio.World.IWorldInteractable)request.Pond
                    : ResolveCurrentWaterPlot(request);
                if (waterTarget != null) return interaction != null ? interaction.ResolveInteractionPoint(waterTarget) : waterTarget.InteractionTransform.position;
            }
            if (request.Target is Fenberio.World.IWorldInteractable target
                && target.InteractionTransform != null)
                return interaction != null ? interaction.ResolveInteractionPoint(target) : target.InteractionTransform.position;
            return request.WorldPosition;
        }

        /// <summary>
        /// Labels follow the phase, so a gather-then-plant request shows gathering and then
        /// planting. Tool labels come from their components when those exist.
        /// </summary>
        private string GetLabel(Request request) { switch (request.Kind) { case ActionKind.PlantSeed: return "自动种植"; case ActionKind.GatherWildThenPlant: return request.Phase == 0 ? "采集种子" : "自动种植"; case ActionKind.Fertilize: return "自动施肥"; case ActionKind.Sell: return "出售物品"; case ActionKind.OfferToWell: return "投入祈愿井"; case ActionKind.ExchangeWithRiverGod: return "与河神交换"; case ActionKind.Till: return tilling != null ? tilling.InteractionLabel : "开垦"; case ActionKind.DigPond: return pondDigging != null ? pondDigging.InteractionLabel : "挖塘"; case ActionKind.PlaceObstacle: return obstaclePlacement != null ? obstaclePlacement.PlacementActionLabel : "放置"; case ActionKind.InteractFully: return request.Target is Fenberio.World.IWorldInteractable target ? target.GetInteractionLabel(gameObject) : "自动交互"; case ActionKind.MoveOnly: return "前往交易位置"; case ActionKind.WaterBatch: return request.Phase == 0 ? "取水" : "自动浇灌"; case ActionKind.DepositStorage: return "存放采集物"; default: return "自动操作"; } }
        /// <summary>
        /// Heads straight at the destination when a fence vault can be made in that direction.
        /// Otherwise the pathfinder chooses a direction, and with no pathfinder the character moves
        /// straight.
        /// </summary>
        private void MoveToward(Vector3 destination) { Vector2 from = motor.WorldToMovementPlane(transform.position), to = motor.WorldToMovementPlane(destination); Vector2 raw = (to - from).normalized; Vector2 desired = fenceVault != null && fenceVault.CanAutoVault(raw) ? raw : pathfinder != null ? pathfinder.ResolveDirection(from, to, motor.MovementPlane) : raw; motor.SetMoveInput(desired, desired.x); }
        /// <summary>
        /// The timeout restarts only when the distance shrinks by more than 0.03 below the best so
        /// far. A character stuck or circling for movementTimeout (18 s by default) fails the
        /// request.
        /// </summary>
        private void TrackMovement(Vector3 destination) { float current = motor.DistanceOnMovementPlane(transform.position, destination); movementElapsed += Time.deltaTime; if (current + 0.03f < lastDistance) { lastDistance = current; movementElapsed = 0f; } if (movementElapsed >= movementTimeout) FailCurrent("无法到达自动操作目标"); }
        private void ResetMovementProgress() { movementElapsed = 0f; lastDistance = float.PositiveInfinity; }
        /// <summary>
        /// Selects the first hotbar slot holding the item. Items kept only in the backpack cannot
        /// be selected, and the action using them fails.
        /// </summary>
        private bool EnsureSelected(Fenberio.Inventory.ItemDefinition item) { if (inventory == null || item == null) return false; for (int i = 0; i < inventory.Hotbar.SlotCount; i++) { var stack = inventory.Hotbar.GetSlot(i); if (stack != null && !stack.IsEmpty && stack.Item == item) { inventory.SelectSlot(i); return true; } } return false; }
        /// <summary>
        /// Does nothing while a batch is already scheduled or a gather is active. The pending flag
        /// is cleared only when a batch was actually queued.
        /// </summary>
        private void RefreshAutomaticWateringRequest() { automaticWateringPending = HasPlotBelowAutomaticWaterThreshold(); if (!automaticWateringPending || HasWaterBatchScheduled()) return; if (legacyGather != null && legacyGather.IsLegacyGatherActive) return; if (TryQueueAutomaticWatering()) automaticWateringPending = false; }
        private static bool HasPlotBelowAutomaticWaterThreshold() { foreach (var plot in FindObjectsOfType<Fenberio.Farming.FarmPlot>()) if (NeedsAutomaticWatering(plot)) return true; return false; }
        /// <summary>
        /// Only plots with plants count, and a plot counts as dry when its water is at or below
        /// 0.0001.
        /// </summary>
        private static bool NeedsAutomaticWatering(Fenberio.Farming.FarmPlot plot) { return plot != null && plot.PlantCount > 0 && plot.CurrentWater <= AutomaticWateringDryEpsilon; }
        public bool HasWaterBatchScheduled() { if (current != null && current.Kind == ActionKind.WaterBatch) return true; for (LinkedListNode<Request> node = requests.First; node != null; node = node.Next) { if (node.Value != null && node.Value.Kind == ActionKind.WaterBatch) return true; } return false; }
        /// <summary>
        /// Turning the mode off removes queued batches, destroying their previews, and ends a
        /// running batch. Turning it on only clears the throttle, so the next Update checks at
        /// once.
        /// </summary>
        private void HandleAutomaticWateringModeChanged(bool automatic) { nextAutomaticWaterCheck = 0f; automaticWateringPending = false; if (automatic) return; for (LinkedListNode<Request> node = requests.First; node != null; ) { var next = node.Next; if (node.Value != null && node.Value.Kind == ActionKind.WaterBatch) { DestroyPreview(node.Value); requests.Remove(node); } node = next; } if (current != null && current.Kind == ActionKind.WaterBatch) CompleteCurrent(); }
        /// <summary>
        /// Builds one batch covering every planted dry plot. It refuses while the home panel is
        /// open, while interaction is gated, or while no water can be found.
        /// </summary>
        private bool TryQueueAutomaticWatering() {
            var plots = FindObjectsOfType<Fenberio.Farming.FarmPlot>();
            if (Fenberio.UI.HomeManagementPanel.IsOpen || inventory == null || interaction == null || !Fenberio.Gameplay.GameplayActionGate.Allows(Fenberio.Gameplay.GameplayAction.Interaction)) return false;
            // Required water is one unit per planted dry plot plus a reserve for extra plots
            // watered passively. Three dry plots with a reserve of 2 need 5 units.
            var needing = new List<Fenberio.Farming.FarmPlot>(); for (int i = 0; i < plots.Length; i++) { var plot = plots[i]; if (NeedsAutomaticWatering(plot)) needing.Add(plot); } int required = needing.Count + ResolveAutomaticPassiveWaterReserve(inventory, needing, plots); if (needing.Count == 0 || required <= 0) return false;
            // Plots with growing plants are watered first and mature or empty plots last. Within
            // each group the closest plot comes first, measured from where the character stands
            // now.
            needing.Sort((left, right) => { bool leftMature = IsPlotMature(left), rightMature = IsPlotMature(right); if (leftMature != rightMature) return leftMature ? 1 : -1; float leftDistance = motor.DistanceOnMovementPlane(transform.position, left.transform.position), rightDistance = motor.DistanceOnMovementPlane(transform.position, right.transform.position); return leftDistance.CompareTo(rightDistance); });
            // The water item is taken from inventory, then from the nearest pond that holds water,
            // then from the item catalog. Without enough water held, a pond is required.
            var pond = FindNearestPondWithWater(); var waterItem = ResolveInventoryWaterItem(inventory) ?? (pond != null ? pond.WaterItem : null) ?? ResolveCatalogWaterItem(); float held = GetAutomaticWaterAmount(); if (waterItem == null || !CanSupplyAutomaticWater(required, held, pond)) return false;
            // If water already held covers the requirement, the batch skips the pond and starts in
            // the watering phase.
            requests.AddLast(new Request { Kind = ActionKind.WaterBatch, Item = waterItem, Plots = needing, Pond = pond, RequiredWater = required, Phase = held >= required - AutomaticWateringDryEpsilon ? 1 : 0 }); Activate(); Fenberio.UI.HudFeedback.Show($"自动浇灌：共需 {required} 份水", Fenberio.UI.HudFeedbackTone.Info); return true;
        }
        /// <summary>
        /// Swaps the blocked request for a deposit trip to HomeStorage and puts the blocked request
        /// back at the front of the queue. When the deposit completes, Update pops the original
        /// request and retries it.
        /// </summary>
        private bool BeginStorageDiversion() { var storage = FindObjectOfType<Fenberio.Inventory.HomeStorage>(true); if (storage == null) return false; var previous = current; current = new Request { Kind = ActionKind.DepositStorage, Target = storage }; requests.AddFirst(previous); interactionStarted = false; actionRemaining = -1f; ResetMovementProgress(); Fenberio.UI.HudFeedback.Show("背包已满，正在先回家存放种子与采集物", Fenberio.UI.HudFeedbackTone.Warning); return true; }
        /// <summary>
        /// Filling at the pond fails only if nothing was transferred and no water is held. Partial
        /// water still lets the batch water what it can.
        /// </summary>
        private void ExecuteWaterBatch() { if (current == null || current.Kind != ActionKind.WaterBatch) return; if (current.Phase == 0) { float held = GetAutomaticWaterAmount(); int transferred = TransferAutomaticWaterFromPond(current.Pond, current.Item, current.PlannedWaterGatherAmount); if (transferred <= 0 && held <= AutomaticWateringDryEpsilon) { FailCurrent("池塘水量或背包空间不足，无法自动浇灌"); return; } current.Phase = 1; current.PlotIndex = 0; interactionStarted = false; actionRemaining = -1f; ResetMovementProgress(); return; } var plot = ResolveCurrentWaterPlot(current); if (plot == null) { CompleteWaterBatch(null); return; }
            // A plot that got water from elsewhere is skipped. When watering fails because water
            // ran out, the batch ends without the completion report.
            if (!NeedsAutomaticWatering(plot)) { current.PlotIndex++; interactionStarted = false; actionRemaining = -1f; return; } if (!TryWaterPlotFromAutomaticBatch(plot, current.Item)) { CompleteCurrent(); return; } current.PlotIndex++; interactionStarted = false; actionRemaining = -1f; ResetMovementProgress(); if (ResolveCurrentWaterPlot(current) == null) CompleteWaterBatch(plot); }
        /// <summary>
        /// Returns true only after ending a watering-phase batch that has no dry plots left.
        /// </summary>
        private bool TryCompleteExhaustedWaterBatch() { if (current == null || current.Kind != ActionKind.WaterBatch || current.Phase <= 0 || ResolveCurrentWaterPlot(current) != null) return false; CompleteWaterBatch(null); return true; }
        /// <summary>
        /// Reports completion to the tutorial bus with the last watered plot, or none, before
        /// clearing the request.
        /// </summary>
        private void CompleteWaterBatch(Fenberio.Farming.FarmPlot lastWateredPlot) { if (current == null || current.Kind != ActionKind.WaterBatch) return; var item = current.Item; Fenberio.Tutorials.TutorialDialogueTargetEventBus.Report(Fenberio.Tutorials.TutorialDialogueTargetType.AutomaticWateringCompleted, lastWateredPlot != null ? lastWateredPlot.transform : null, item); CompleteCurrent(); }
        /// <summary>
        /// Water held is the inventory's water count plus the watering can's contents, which may be
        /// fractional.
        /// </summary>
        private float GetAutomaticWaterAmount() { float held = inventory != null ? inventory.CountByKind(Fenberio.Inventory.ItemKind.Water) : 0f; if (toolEquipment != null && toolEquipment.HasWateringCan) held += toolEquipment.CurrentWater; return held; }
        /// <summary>
        /// Zero or negative requirements can never be supplied. Otherwise the supply must be enough
        /// water already held, within 0.0001, or any pond.
        /// </summary>
        private static bool CanSupplyAutomaticWater(int required, float held, Fenberio.World.WaterPond pond)
        {
            if (required <= 0)
                return false;
            return held >= required - AutomaticWateringDryEpsilon || pond != null;
        }

        private static float ResolveAutomaticPlotWateringDuration(Fenberio.Farming.FarmPlot plot)
        {
            return plot == null ? 0f : plot.WateringDuration;
        }

        /// <summary>
        /// Plans the pond visit. With 5 required and 1.5 held, ceil(3.5) = 4 units are missing.
        /// With 10 in the pond and room for 3, the plan is 3 units. With a gather amount of 2, that
        /// takes ceil(3/2) = 2 interactions.
        /// </summary>
        private bool PrepareAutomaticWaterGather(Request request)
        {
            if (request == null || request.Pond == null) return false;
            int missing = Mathf.Max(0, Mathf.CeilToInt(request.RequiredWater - GetAutomaticWaterAmount()));
            int receiveCapacity = 0;
            if (toolEquipment != null && toolEquipment.HasWateringCan)
                receiveCapacity += toolEquipment.WholeWaterUnitsAvailable;
            if (inventory != null && request.Item != null)
                receiveCapacity += inventory.Hotbar.GetAddCapacity(request.Item);
            request.PlannedWaterGatherAmount = ResolveWaterGatherPlanAmount(missing, request.Pond.CurrentWater, receiveCapacity);
            request.PlannedWaterGatherInteractions = ResolveWaterGatherInteractionCount(request.PlannedWaterGatherAmount, request.Pond.GatherAmount);
            return request.PlannedWaterGatherAmount > 0;
        }

        /// <summary>
        /// Returns the smallest of what is missing, what the pond holds and what can be received,
        /// with negative inputs treated as zero.
        /// </summary>
        private static int ResolveWaterGatherPlanAmount(int missing, int pondWater, int receiveCapacity)
        {
            return Mathf.Min(Mathf.Max(0, missing), Mathf.Min(Mathf.Max(0, pondWater), Mathf.Max(0, receiveCapacity)));
        }

        /// <summary>
        /// The gather amount is floored at 1, so a pond reporting zero per gather still plans one
        /// interaction per unit.
        /// </summary>
        private static int ResolveWaterGatherInteractionCount(int plannedAmount, int gatherAmount)
        {
            return plannedAmount > 0 ? Mathf.CeilToInt(plannedAmount / (float)Mathf.Max(1, gatherAmount)) : 0;
        }

        /// <summary>
        /// Fills the watering can first, then puts any remainder into the inventory. The return
        /// value is the total actually moved.
        /// </summary>
        private int TransferAutomaticWaterFromPond(Fenberio.World.WaterPond pond, Fenberio.Inventory.ItemDefinition waterItem, int requestedAmount)
        {
            int remaining = Mathf.Max(0, requestedAmount);
            if (pond == null || remaining <= 0) return 0;
            int gathered = 0;
            if (toolEquipment != null && toolEquipment.HasWateringCan) { int toolAmount = pond.TransferWaterTo(toolEquipment, remaining); gathered += toolAmount; remaining -= toolAmount; }
            if (remaining > 0 && inventory != null && waterItem != null) gathered += pond.TransferWaterTo(inventory, remaining);
            return gathered;
        }

        /// <summary>
        /// The can pours only when it holds at least about one full unit (0.9999), and one unit is
        /// then deducted. Inventory water is also used if the plot can still receive it. Passive
        /// watering effects are applied once for each plot watered.
        /// </summary>
        private bool TryWaterPlotFromAutomaticBatch(Fenberio.Farming.FarmPlot plot, Fenberio.Inventory.ItemDefinition waterItem)
        {
            if (!NeedsAutomaticWatering(plot)) return false;
            bool watered = false;
            if (toolEquipment != null && toolEquipment.HasWateringCan && toolEquipment.CurrentWater > AutomaticWateringDryEpsilon)
            {
                float applied = toolEquipment.CurrentWater >= 0.9999f ? plot.AddWaterDrop(true, true) : 0f;
                if (applied > AutomaticWateringDryEpsilon) { toolEquipment.SetWater(toolEquipment.CurrentWater - 1f); toolEquipment.NotifyPlotWatered(plot); watered = true; }
            }
            var inventoryWater = ResolveInventoryWaterItem(inventory, waterItem);
            if (plot.CanReceiveWater && inventoryWater != null) watered = plot.TryWater(inventory, inventoryWater, false) || watered;
            if (watered) Fenberio.Farming.PassiveWateringEffect.ApplyFromInventory(inventory, plot, inventoryWater ?? waterItem, toolEquipment);
            return watered;
        }
        /// <summary>
        /// Counts other enabled dry plots that can receive water, whether planted or not, up to the
        /// primary count times AdditionalDryPlotsPerWatering. With 2 primary plots, a value of 1
        /// and 5 candidates, the reserve is 2. A value of zero means no reserve.
        /// </summary>
        private static int ResolveAutomaticPassiveWaterReserve(Fenberio.Inventory.CharacterInventory characterInventory, IReadOnlyList<Fenberio.Farming.FarmPlot> primaryPlots, IReadOnlyList<Fenberio.Farming.FarmPlot> allPlots) { if (characterInventory == null || primaryPlots == null || primaryPlots.Count == 0 || allPlots == null) return 0; int radius = Fenberio.Inventory.AuxiliaryEquipmentEffects.Resolve(characterInventory).AdditionalDryPlotsPerWatering; if (radius <= 0) return 0; var primary = new HashSet<Fenberio.Farming.FarmPlot>(primaryPlots); int candidates = 0; for (int index = 0; index < allPlots.Count; index++) { var plot = allPlots[index]; if (plot == null || primary.Contains(plot) || !plot.isActiveAndEnabled || !plot.CanReceiveWater || plot.CurrentWater > AutomaticWateringDryEpsilon) continue; candidates++; } return Mathf.Min(candidates, primaryPlots.Count * radius); }
        /// <summary>
        /// Moves PlotIndex past plots that no longer need water and stores the new index in the
        /// request, so later calls resume from there. Returns null when the list is used up.
        /// </summary>
        private static Fenberio.Farming.FarmPlot ResolveCurrentWaterPlot(Request request)
        {
            while (request?.Plots != null && request.PlotIndex < request.Plots.Count && !NeedsAutomaticWatering(request.Plots[request.PlotIndex])) request.PlotIndex++;
            return request?.Plots == null || request.PlotIndex >= request.Plots.Count ? null : request.Plots[request.PlotIndex];
        }
        /// <summary>
        /// An empty plot counts as mature, and null plant entries are ignored. The sort therefore
        /// puts empty plots together with fully grown ones.
        /// </summary>
        private static bool IsPlotMature(Fenberio.Farming.FarmPlot plot) { if (plot == null || plot.Plants.Count == 0) return true; for (int i = 0; i < plot.Plants.Count; i++) if (plot.Plants[i] != null && !plot.Plants[i].IsMature) return false; return true; }
        /// <summary>
        /// Prefers the given water item if some is held, then the first water stack in the hotbar,
        /// then in the backpack.
        /// </summary>
        private static Fenberio.Inventory.ItemDefinition ResolveInventoryWaterItem(Fenberio.Inventory.CharacterInventory characterInventory, Fenberio.Inventory.ItemDefinition preferred = null) { if (characterInventory == null) return null; if (preferred != null && preferred.Kind == Fenberio.Inventory.ItemKind.Water && characterInventory.Count(preferred) > 0) return preferred; var hotbar = ResolveContainerWaterItem(characterInventory.Hotbar); return hotbar != null ? hotbar : ResolveContainerWaterItem(characterInventory.Backpack); }
        private static Fenberio.Inventory.ItemDefinition ResolveContainerWaterItem(Fenberio.Inventory.InventoryContainer container) { if (container == null) return null; for (int i = 0; i < container.SlotCount; i++) { var stack = container.GetSlot(i); if (stack != null && !stack.IsEmpty && stack.Item != null && stack.Item.Kind == Fenberio.Inventory.ItemKind.Water) return stack.Item; } return null; }
        /// <summary>
        /// Falls back to the first water item in the default catalog, so a batch can plan a pond
        /// visit even with no water held.
        /// </summary>
        private static Fenberio.Inventory.ItemDefinition ResolveCatalogWaterItem() { var catalog = Fenberio.Inventory.ItemCatalog.LoadDefault(); var items = catalog != null ? catalog.Items : null; for (int i = 0; items != null && i < items.Count; i++) if (items[i] != null && items[i].Kind == Fenberio.Inventory.ItemKind.Water) return items[i]; return null; }
        /// <summary>
        /// A plot counts as reserved when a planting or gather-then-plant request, running or
        /// queued, targets it. Other request kinds never reserve it.
        /// </summary>
        private bool IsPlotReserved(Fenberio.Farming.FarmPlot plot) { if (plot == null) return false; if (current != null && current.Plot == plot && (current.Kind == ActionKind.PlantSeed || current.Kind == ActionKind.GatherWildThenPlant)) return true; for (LinkedListNode<Request> node = requests.First; node != null; node = node.Next) { var request = node.Value; if (request != null && request.Plot == plot && (request.Kind == ActionKind.PlantSeed || request.Kind == ActionKind.GatherWildThenPlant)) return true; } return false; }
        /// <summary>
        /// Skips ponds that are empty or have no water item. Distance is measured to each pond's
        /// interaction point, and on equal distance the first pond found is kept.
        /// </summary>
        private Fenberio.World.WaterPond FindNearestPondWithWater()
        {
            Fenberio.World.WaterPond best = null;
            float bestDistance = float.PositiveInfinity;
            var ponds = Fenberio.World.WaterPond.AllActive;
            for (int i = 0; i < ponds.Count; i++)
            {
                Fenberio.World.WaterPond pond = ponds[i];
                if (pond == null || pond.CurrentWater <= 0 || pond.WaterItem == null)
                    continue;
                float distance = motor.DistanceOnMovementPlane(transform.position, interaction.ResolveInteractionPoint(pond));
                if (distance >= bestDistance)
                    continue;
                bestDistance = distance;
                best = pond;
            }
            return best;
        }
        /// <summary>
        /// Snaps to a grid cell and converts back, so the snapped point is the cell's world
        /// position. It fails only when the tilling component is missing.
        /// </summary>
        private bool TryResolveTilling(Vector3 world, out Vector2Int cell, out Vector3 snapped) { cell = default; snapped = world; if (tilling == null) return false; cell = tilling.SnapToGrid(world); snapped = tilling.GridToWorld(cell); return true; }
        /// <summary>
        /// The return value reflects only the projection of the screen point onto the world plane.
        /// target can be null even when it returns true, so callers check it.
        /// </summary>
        private bool TryResolvePointer(Vector2 screenPosition, out Fenberio.World.IWorldInteractable target, out Vector3 world)
        {
            target = interaction != null
                ? CharacterAutoGatherController.ResolveGatherableTarget(
                    interaction.FindInteractableAtScreenPoint(screenPosition))
                : null;
            return TryScreenToWorld(screenPosition, out world);
        }
        /// <summary>
        /// A plot under the pointer wins. Otherwise, among plots whose area contains the point, the
        /// one whose origin is closest to the point is chosen.
        /// </summary>
        private static Fenberio.Farming.FarmPlot ResolveFarmPlotAtPointer(Fenberio.World.IWorldInteractable target, Vector3 world) { var direct = ResolveComponent<Fenberio.Farming.FarmPlot>(target); if (direct != null) return direct; var plots = FindObjectsOfType<Fenberio.Farming.FarmPlot>(); Fenberio.Farming.FarmPlot best = null; float bestDistance = float.PositiveInfinity; for (int i = 0; i < plots.Length; i++) { var plot = plots[i]; if (plot == null || !plot.ContainsWorldPoint(world)) continue; float distance = (plot.transform.position - world).sqrMagnitude; if (distance < bestDistance) { best = plot; bestDistance = distance; } } return best; }
        /// <summary>
        /// Projects onto a plane through the character's height (XZ) or depth (XY). It prefers the
        /// follow camera over the main camera and fails without a camera or motor.
        /// </summary>
        private bool TryScreenToWorld(Vector2 screen, out Vector3 world) { world = default; Camera camera = CameraFollow3D.ActiveCamera != null ? CameraFollow3D.ActiveCamera : Camera.main; if (camera == null || motor == null) return false; Ray ray = camera.ScreenPointToRay(screen); Plane plane = motor.MovementPlane == ExplorationMovementPlane.WorldXZ ? new Plane(Vector3.up, new Vector3(0f, transform.position.y, 0f)) : new Plane(Vector3.forward, new Vector3(0f, 0f, transform.position.z)); if (!plane.Raycast(ray, out float distance)) return false; world = ray.GetPoint(distance); return true; }
        /// <summary>
        /// Searches the target's parents first, including itself, and then its children.
        /// </summary>
        private static T ResolveComponent<T>(Fenberio.World.IWorldInteractable target) where T : Component { var component = target as Component; if (component == null) return null; var found = component.GetComponentInParent<T>(); return found != null ? found : component.GetComponentInChildren<T>(); }
        /// <summary>
        /// Ghosts for queued plantings use the seed's mature sprite at the plot's plant position.
        /// </summary>
        private GameObject CreatePersistentPlantPreview(Fenberio.Farming.FarmPlot plot, Fenberio.Inventory.ItemDefinition seed) {
            if (plot == null || planting == null) return null;
            return CreatePlantPreview(ResolvePlantPreviewPosition(plot), planting.GetMaturePreviewSprite(seed), "Queued Plant Preview");
        }
        private Vector3 ResolvePlantPreviewPosition(Fenberio.Farming.FarmPlot plot) {
            if (plot == null) return default;
            Transform container = plot.PlantContainer;
            return plot.ResolvePlantPosition(container != null ? container.position : plot.transform.position);
        }
        /// <summary>
        /// Without a sprite no ghost is made. The fallback ghost is a half-transparent sprite
        /// raised 0.03 units, with sorting order 32000, for when the preview component cannot
        /// create one.
        /// </summary>
        private GameObject CreatePlantPreview(Vector3 position, Sprite sprite, string objectName) {
            if (sprite == null) return null;
            GameObject preview = placementPreview != null ? placementPreview.CreateDetachedPlantPreview(position, sprite, objectName) : null;
            if (preview != null) return preview;
            preview = new GameObject(objectName); preview.transform.position = position + Vector3.up * 0.03f;
            var renderer = preview.AddComponent<SpriteRenderer>(); renderer.sprite = sprite; renderer.color = new Color(1f, 1f, 1f, 0.48f); renderer.sortingOrder = 32000;
            return preview;
        }
        /// <summary>
        /// Destroys only the request's ghost. Any fertilize outline is cleared separately.
        /// </summary>
        private static void DestroyPreview(Request request) { if (request != null && request.Preview != null) Object.Destroy(request.Preview); }
        private static void ClearRequestPresentation(Request request) { if (request != null && request.Kind == ActionKind.Fertilize) SetOutline(request.Target as Fenberio.Farming.PlantInstance, false); }
        /// <summary>
        /// Clears the single shared drag ghost and outline. Passing false keeps the planting
        /// forecast visible between drag updates.
        /// </summary>
        private void ClearTransientDragPresentation(bool clearPlantingForecast = true) { if (transientPreview != null) Object.Destroy(transientPreview); transientPreview = null; if (transientOutlinedPlant != null) SetOutline(transientOutlinedPlant, false); transientOutlinedPlant = null; if (clearPlantingForecast) placementPreview?.HideExternalPlantingForecast(false); }
        /// <summary>
        /// A valid drop tints every sprite in the ghost a light white, and an invalid one a pale
        /// red.
        /// </summary>
        private static void SetTransientPreviewValidity(bool valid) { if (transientPreview == null) return; SpriteRenderer[] renderers = transientPreview.GetComponentsInChildren<SpriteRenderer>(true); Color color = valid ? new Color(1f, 1f, 1f, 0.72f) : new Color(1f, 0.55f, 0.55f, 0.58f); for (int i = 0; i < renderers.Length; i++) if (renderers[i] != null) renderers[i].color = color; }
        /// <summary>
        /// Turns the OUTBASE_ON shader keyword on or off in the material of every child sprite
        /// renderer, including inactive ones.
        /// </summary>
        private static void SetOutline(Fenberio.Farming.PlantInstance plant, bool visible) {
            if (plant == null) return;
            SpriteRenderer[] renderers = plant.GetComponentsInChildren<SpriteRenderer>(true);
            for (int i = 0; i < renderers.Length; i++) {
                Material material = renderers[i] != null ? renderers[i].material : null; if (material == null) continue;
                if (visible) material.EnableKeyword("OUTBASE_ON"); else material.DisableKeyword("OUTBASE_ON");
            }
        }
        /// <summary>
        /// Remembers whether auto-attack was enabled before disabling it, and does nothing while
        /// combat is already suppressed.
        /// </summary>
        private void SuppressCombat() { if (combatSuppressed) return; autoAttackWasEnabled = autoAttack != null && autoAttack.enabled; if (autoAttack != null) autoAttack.enabled = false; combatSuppressed = true; }
        /// <summary>
        /// Restores exactly the recorded state, so auto-attack that was off stays off.
        /// </summary>
        private void RestoreCombat() { if (!combatSuppressed) return; if (autoAttack != null) autoAttack.enabled = autoAttackWasEnabled; combatSuppressed = false; }
        /// <summary>
        /// Each missing reference is fetched from this GameObject. In play mode a pathfinder is
        /// added if none exists, and its navigation profile is set again on every call, which means
        /// every frame through Update.
        /// </summary>
        private void ResolveReferences() { if (interaction == null) interaction = GetComponent<CharacterInteraction>(); if (interactionHandMotion == null) interactionHandMotion = GetComponent<CharacterInteractionHandMotion>(); if (motor == null) motor = GetComponent<CharacterMotor2D>(); if (movementInput == null) movementInput = GetComponent<CharacterMovementInput>(); if (pathfinder == null) pathfinder = GetComponent<CharacterSimplePathfinder>(); if (pathfinder == null && Application.isPlaying) pathfinder = gameObject.AddComponent<CharacterSimplePathfinder>(); if (pathfinder != null) pathfinder.SetNavigationProfile(true, false, 2.5f); if (inventory == null) inventory = GetComponent<Fenberio.Inventory.CharacterInventory>(); if (toolEquipment == null) toolEquipment = GetComponent<Fenberio.Inventory.CharacterToolEquipment>(); if (planting == null) planting = GetComponent<Fenberio.Farming.CharacterPlanting>(); if (tilling == null) tilling = GetComponent<Fenberio.Farming.CharacterTilling>(); if (pondDigging == null) pondDigging = GetComponent<Fenberio.Farming.CharacterPondDigging>(); if (obstaclePlacement == null) obstaclePlacement = GetComponent<CharacterObstaclePlacement>(); if (placementPreview == null) placementPreview = GetComponent<Fenberio.Farming.CharacterPlacementPreview>(); if (autoAttack == null) autoAttack = GetComponent<Fenberio.Combat.CharacterAutoAttack>(); if (fenceVault == null) fenceVault = GetComponent<CharacterFenceVault>(); if (legacyGather == null) legacyGather = GetComponent<CharacterAutoGatherController>(); }
    } }
