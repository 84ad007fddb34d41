/*
 * Drives a player character through a loop of walking to a gatherable world object, starting the
 * interaction on it, waiting briefly for drops, and then taking the nearest remaining target until
 * none is left. A state machine ticked from Update moves between walking to a target, interacting,
 * waiting a settle delay, walking to the home storage when the hotbar cannot hold the next reward,
 * and walking back to where it left off. Requests that are not gathering, such as merchants,
 * inventory drops and wild plant transplanting, go to a CharacterAutoActionQueue on the same
 * object. One static field records which controller is automating, so static entry points can
 * reach it. Any movement input from the player cancels both the loop and the queue.
 */
using UnityEngine;
using Fenberio.Inventory;
using Fenberio.World;
using System;
using System.Collections.Generic;
using Fenberio.Economy;
using Fenberio.Farming;
using Fenberio.Farming.Hybridization;
using Fenberio.Tutorials;
using Fenberio.UI;

namespace Fenberio.Exploration
{
    /// <summary>
    /// 玩家采集自动化调度器。
    /// 点击资源后自动寻路、触发采集；若身上存放不下，自动返回家园仓库整理后继续。
    /// </summary>
    [DefaultExecutionOrder(-90)]
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Character/Character Auto Gather Controller")]
    public sealed class CharacterAutoGatherController : MonoBehaviour
    {
        /// <summary>
        /// Steps of the gather loop. Idle only means this loop is off; IsActive can still be true
        /// while the action queue is running.
        /// </summary>
        private enum AutoGatherState
        {
            Idle,
            MovingToResource,
            Gathering,
            WaitingForPickup,
            MovingHome,
            Returning
        }

        /// <summary>
        /// Seconds spent in WaitingForPickup before the next target is checked. BeginPickupWait
        /// clamps it at zero.
        /// </summary>
        [SerializeField, Min(0f)]
        [Tooltip("采集完成后等待掉落物自动飞入背包的时间。")]
        private float pickupSettleDelay = 0.9f;

        /// <summary>
        /// Compared with stateElapsed in TrackMovementProgress. Once a single state has lasted this
        /// long, the next frame that gets no closer gives up on the destination.
        /// </summary>
        [SerializeField, Min(1f)]
        [Tooltip("前往单个目标长时间无进展时跳过该目标。")]
        private float movementTimeout = 18f;

        /// <summary>
        /// Plane distance at which UpdateReturning treats the saved resumePosition as reached and
        /// looks for the next target.
        /// </summary>
        [SerializeField, Min(0.05f)]
        [Tooltip("回到满包前位置时允许的距离误差。")]
        private float returnTolerance = 0.2f;

        /// <summary>
        /// The controller that started the most recent automation. Cancel paths clear it only when
        /// it points at themselves, and the static drag and drop helpers use it first.
        /// </summary>
        private static CharacterAutoGatherController activePlayer;

        private CharacterInteraction interaction;
        private CharacterMotor2D motor;
        private CharacterMovementInput movementInput;
        private CharacterSimplePathfinder pathfinder;
        private CharacterInventory inventory;
        private CharacterToolEquipment toolEquipment;
        private CharacterAutoActionQueue autoActions;
        private CharacterFenceVault fenceVault;
        private HomeStorage homeStorage;
        private AutoGatherState state;
        /// <summary>
        /// Held as a Component so it can be stored and compared by instance; CurrentTarget casts it
        /// back. It is null while heading home or returning.
        /// </summary>
        private Component targetComponent;
        /// <summary>
        /// Where the character stood when the hotbar filled. UpdateReturning walks back here before
        /// it searches for a new target.
        /// </summary>
        private Vector3 resumePosition;
        private float stateElapsed;
        private float waitRemaining;
        private float noProgressElapsed;
        /// <summary>
        /// Starts at infinity and is reset by SetState, so the first distance sample in a state
        /// always counts as progress.
        /// </summary>
        private float lastDistance = float.PositiveInfinity;
        /// <summary>
        /// Instance IDs that FindNearestAvailableGatherable ignores after an interaction failed or
        /// a target could not be reached. Only TryBegin clears it, so skips last for the whole run.
        /// </summary>
        private readonly HashSet<int> temporarilySkipped = new HashSet<int>();

        public static bool IsPlayerAutoGathering => activePlayer != null && activePlayer.IsActive;
        /// <summary>
        /// True while either this state machine or the action queue is busy. Update and Cancel both
        /// rely on this combined view.
        /// </summary>
        public bool IsActive => state != AutoGatherState.Idle || (autoActions != null && autoActions.IsActive);
        /// <summary>
        /// Reports only the direct gather loop and ignores the queue.
        /// </summary>
        public bool IsLegacyGatherActive => state != AutoGatherState.Idle;
        public IWorldInteractable CurrentTarget => targetComponent as IWorldInteractable;

        private void Awake()
        {
            // References are resolved here and again in OnEnable, so a component added after Awake
            // is still picked up before the event subscription.
            ResolveReferences();
        }

        private void OnEnable()
        {
            ResolveReferences();
            if (interaction != null)
            {
                // Subscribing on enable and unsubscribing on disable keeps exactly one handler
                // attached across repeated enable cycles.
                interaction.InteractionEnded += HandleInteractionEnded;
            }
        }

        private void OnDisable()
        {
            if (interaction != null)
            {
                interaction.InteractionEnded -= HandleInteractionEnded;
            }

            // Disabling ends any run, clears activePlayer if it is this controller, and stops
            // motion.
            Cancel();
        }

        private void Update()
        {
            if (!IsActive)
            {
                return;
            }

            // A squared magnitude above 0.001 means stick or key input longer than about 0.032.
            // Any such input hands control back to the player before the state step runs.
            if (movementInput != null && movementInput.RawInput.sqrMagnitude > 0.001f)
            {
                CancelForManualPlayerInput();
                return;
            }

            // Accumulated before the switch so TrackMovementProgress sees the time spent in the
            // current state, including this frame.
            stateElapsed += Time.deltaTime;
            switch (state)
            {
                case AutoGatherState.MovingToResource:
                    UpdateMovingToResource();
                    break;
                case AutoGatherState.Gathering:
                    // Re-requested every frame so the interaction keeps repeating. When it stops,
                    // the target is checked again for availability, range and room.
                    interaction.SetContinueRequested(true);
                    if (!interaction.IsInteracting)
                    {
                        BeginGatherOrChooseNext();
                    }
                    break;
                case AutoGatherState.WaitingForPickup:
                    waitRemaining -= Time.deltaTime;
                    if (waitRemaining <= 0f)
                    {
                        BeginGatherOrChooseNext();
                    }
                    break;
                case AutoGatherState.MovingHome:
                    UpdateMovingHome();
                    break;
                case AutoGatherState.Returning:
                    UpdateReturning();
                    break;
            }
        }

        /// <summary>
        /// Starts the direct gather loop on one target. It fails without side effects when the
        /// target is not a gatherable kind, is not currently available, or the interaction, motor
        /// or inventory component is missing.
        /// </summary>
        public bool TryBegin(IWorldInteractable requestedTarget)
        {
            ResolveReferences();
            // Maps a clicked plant instance or a GatherableObject to the plot or specialised
            // component that IsGatherable and TryGetReward understand.
            requestedTarget = ResolveGatherableTarget(requestedTarget);
            if (!IsGatherable(requestedTarget)
                || !IsAvailable(requestedTarget)
                || interaction == null || motor == null || inventory == null)
            {
                return false;
            }

            // Passing false leaves the motor running, because SetTarget immediately gives it a new
            // direction.
            Cancel(false);
            activePlayer = this;
            // A fresh run may revisit targets that earlier runs skipped.
            temporarilySkipped.Clear();
            SetTarget(requestedTarget);
            HudFeedback.Show("已开始自动采集", HudFeedbackTone.Info, -1f);
            TutorialDialogueTargetEventBus.Report(
                TutorialDialogueTargetType.QueueAutomaticGather,
                (requestedTarget as Component)?.transform);
            return true;
        }

        /// <summary>
        /// Routes any clicked target. Merchants are opened remotely through the queue, gatherable
        /// kinds start the loop, and everything else becomes a queued interaction. In every path
        /// that uses the queue, the direct loop is cancelled first so the two never drive the motor
        /// together.
        /// </summary>
        public bool TryBeginAny(IWorldInteractable requestedTarget)
        {
            ResolveReferences();
            requestedTarget = ResolveGatherableTarget(requestedTarget);
            if (requestedTarget == null)
            {
                return false;
            }

            if (requestedTarget is MerchantShop merchant)
            {
                CancelLegacyGather(true);
                bool merchantStarted = ResolveAutoActions() != null && autoActions.OpenMerchantRemotely(merchant);
                if (merchantStarted)
                {
                    activePlayer = this;
                }
                return merchantStarted;
            }

            if (IsGatherable(requestedTarget))
            {
                return TryBegin(requestedTarget);
            }

            CancelLegacyGather(true);
            bool started = ResolveAutoActions() != null && autoActions.EnqueueInteraction(requestedTarget, true, true);
            if (started)
            {
                activePlayer = this;
            }
            return started;
        }

        /// <summary>
        /// Static entry for dropping an inventory slot onto the world. It uses the active
        /// controller or any controller found in the scene, and marks that controller active only
        /// when the queue accepts the drop.
        /// </summary>
        public static bool TryQueueInventoryWorldDrop(
            InventorySlotDragPayload payload,
            Vector2 screenPosition)
        {
            CharacterAutoGatherController controller = ResolvePlayerController();
            if (controller == null || controller.ResolveAutoActions() == null)
            {
                return false;
            }

            controller.CancelLegacyGather(true);
            bool started = controller.autoActions.EnqueueInventoryDrop(payload, screenPosition);
            if (started)
            {
                activePlayer = controller;
            }

            return started;
        }

        /// <summary>
        /// Returns whatever text the queue reports for the current drag position, or an empty
        /// string when no controller or queue can be resolved.
        /// </summary>
        public static string UpdateInventoryWorldDrag(
            InventorySlotDragPayload payload,
            Vector2 screenPosition)
        {
            CharacterAutoGatherController controller = ResolvePlayerController();
            return controller != null && controller.ResolveAutoActions() != null ?
                controller.autoActions.UpdateInventoryDrag(payload, screenPosition) :
                string.Empty;
        }

        public static void EndInventoryWorldDrag()
        {
            CharacterAutoGatherController controller = ResolvePlayerController();
            controller?.ResolveAutoActions()?.EndInventoryDrag();
        }

        /// <summary>
        /// Queues carrying a wild plant to a farm plot. The append flag is passed through to the
        /// queue unchanged.
        /// </summary>
        public bool QueueWildPlantToPlot(WildPlantGatherable wildPlant, FarmPlot plot, bool append = true)
        {
            ResolveReferences();
            CancelLegacyGather(true);
            bool started = ResolveAutoActions() != null && autoActions.EnqueueWildPlant(wildPlant, plot, append);
            if (started)
            {
                activePlayer = this;
            }

            return started;
        }

        public string UpdateWildPlantDrag(WildPlantGatherable wildPlant, Vector2 screenPosition)
        {
            return ResolveAutoActions() != null ?
                autoActions.UpdateWildDrag(wildPlant, screenPosition) :
                string.Empty;
        }

        public bool EndWildPlantDrag(WildPlantGatherable wildPlant, Vector2 screenPosition)
        {
            // Cancelled before the queue is asked, so the direct loop stops even when the drop is
            // rejected.
            CancelLegacyGather(true);
            bool started = ResolveAutoActions() != null && autoActions.EnqueueWildDrag(wildPlant, screenPosition);
            if (started)
            {
                activePlayer = this;
            }

            return started;
        }

        public void ClearWildPlantDragPreview()
        {
            ResolveAutoActions()?.EndInventoryDrag();
        }

        /// <summary>
        /// Returns the closest mature, interactable wild plant of the given definition that the
        /// queue has not reserved, or null. Distance is measured on the motor's movement plane to
        /// the plant's interaction point, falling back to plain 3D distance to its transform when
        /// there is no motor.
        /// </summary>
        public WildPlantGatherable FindAvailableWildPlant(PlantDefinition definition)
        {
            if (definition == null)
            {
                return null;
            }

            ResolveReferences();
            CharacterAutoActionQueue queue = ResolveAutoActions();
            IReadOnlyList<WildPlantGatherable> candidates = WildPlantGatherable.All;
            WildPlantGatherable nearest = null;
            float nearestDistance = float.PositiveInfinity;
            for (int i = 0; i < candidates.Count; i++)
            {
                WildPlantGatherable wildPlant = candidates[i];
                if (!IsAvailableWildPlant(wildPlant, definition, queue))
                {
                    continue;
                }

                float distance = motor != null
                    ? motor.DistanceOnMovementPlane(transform.position, wildPlant.InteractionTransform != null ? wildPlant.InteractionTransform.position : wildPlant.transform.position)
                    : Vector3.Distance(transform.position, wildPlant.transform.position);
                // The null check accepts the first qualifying plant even if its distance does not
                // compare below the initial infinity.
                if (nearest == null || distance < nearestDistance)
                {
                    nearest = wildPlant;
                    nearestDistance = distance;
                }
            }

            return nearest;
        }

        /// <summary>
        /// Applies the same filter as FindAvailableWildPlant but only counts matches. Zero is
        /// returned for a null definition or when no plant qualifies.
        /// </summary>
        public int CountAvailableWildPlants(PlantDefinition definition)
        {
            if (definition == null)
            {
                return 0;
            }

            ResolveReferences();
            CharacterAutoActionQueue queue = ResolveAutoActions();
            IReadOnlyList<WildPlantGatherable> candidates = WildPlantGatherable.All;
            int count = 0;
            for (int i = 0; i < candidates.Count; i++)
            {
                if (IsAvailableWildPlant(candidates[i], definition, queue))
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Every check must pass. A plant that the queue has reserved for another job is excluded,
        /// so two jobs are not sent to the same plant. A null queue skips only that check.
        /// </summary>
        private bool IsAvailableWildPlant(
            WildPlantGatherable wildPlant,
            PlantDefinition definition,
            CharacterAutoActionQueue queue)
        {
            return wildPlant != null
                && wildPlant.Definition == definition
                && wildPlant.IsMature
                && wildPlant.CanInteract(gameObject)
                && (queue == null || !queue.IsWildPlantReserved(wildPlant));
        }

        public void Cancel()
        {
            Cancel(true);
        }

        /// <summary>
        /// Stops both the loop and the queue because the player moved.
        /// </summary>
        public void CancelForManualPlayerInput()
        {
            ResolveReferences();
            CancelLegacyGather(true);
            if (autoActions != null)
            {
                autoActions.CancelForManualPlayerInput();
            }
            else if (AutomaticWateringMode.IsAutomatic)
            {
                // 当组件引用暂时未解析时，玩家移动仍必须能关闭自动浇水。
                AutomaticWateringMode.SetAutomatic(false);
            }

            // Cleared only when this controller was the active one, so another controller's claim
            // is left alone.
            if (activePlayer == this)
            {
                activePlayer = null;
            }
        }

        /// <summary>
        /// Full stop of the loop and the queue. It returns early only when nothing is running and
        /// this controller is not the recorded active one.
        /// </summary>
        private void Cancel(bool stopMotion)
        {
            if (!IsActive && activePlayer != this)
            {
                return;
            }

            // Sampled before CancelAll runs, so the check reflects the queue as it stood when
            // cancelling began. Only then is automatic watering mode switched off.
            bool cancelledWatering = autoActions != null && autoActions.HasWaterBatchScheduled();
            CancelLegacyGather(stopMotion);
            autoActions?.CancelAll(stopMotion);
            if (cancelledWatering)
            {
                AutomaticWateringMode.SetAutomatic(false);
            }

            if (activePlayer == this)
            {
                activePlayer = null;
            }
        }

        /// <summary>
        /// Stops only the direct loop: it resets the state, drops the target, withdraws the
        /// continue request and cancels an interaction in progress. The queue and activePlayer are
        /// left untouched.
        /// </summary>
        private void CancelLegacyGather(bool stopMotion)
        {
            if (state == AutoGatherState.Idle)
            {
                return;
            }

            state = AutoGatherState.Idle;
            targetComponent = null;
            interaction?.SetContinueRequested(false);
            if (interaction != null && interaction.IsInteracting)
            {
                interaction.CancelInteraction();
            }

            if (stopMotion)
            {
                motor?.Stop();
            }
        }

        /// <summary>
        /// Checks run in this order: a vanished target leads to the next one, a full hotbar leads
        /// to a storage trip, and being in range starts gathering. Otherwise the character keeps
        /// walking while progress is watched.
        /// </summary>
        private void UpdateMovingToResource()
        {
            IWorldInteractable target = CurrentTarget;
            if (!IsAvailable(target))
            {
                ChooseNearestOrFinish();
                return;
            }

            if (!CanReceiveReward(target))
            {
                BeginStorageTrip();
                return;
            }

            if (interaction.IsWithinInteractionRange(target))
            {
                BeginGatherOrChooseNext();
                return;
            }

            Vector3 destination = interaction.ResolveInteractionPoint(target);
            MoveToward(destination);
            TrackMovementProgress(destination, targetComponent);
        }

        /// <summary>
        /// Shared by the arrival, interacting and waiting states. It re-runs the same checks
        /// because the target or inventory may have changed since the last frame.
        /// </summary>
        private void BeginGatherOrChooseNext()
        {
            IWorldInteractable target = CurrentTarget;
            if (!IsAvailable(target))
            {
                ChooseNearestOrFinish();
                return;
            }

            if (!CanReceiveReward(target))
            {
                BeginStorageTrip();
                return;
            }

            if (!interaction.IsWithinInteractionRange(target))
            {
                SetState(AutoGatherState.MovingToResource);
                return;
            }

            interaction.SetContinueRequested(true);
            // A target that refuses to start is skipped for the rest of the run instead of being
            // retried every frame.
            if (!interaction.TryStartInteraction(target))
            {
                SkipCurrentTarget();
                return;
            }

            // An interaction that finishes within TryStartInteraction goes straight to the settle
            // wait, so its drops can land before the next check.
            if (interaction.IsInteracting)
            {
                SetState(AutoGatherState.Gathering);
            }
            else
            {
                BeginPickupWait();
            }
        }

        /// <summary>
        /// Reacts only to the end of this controller's own interaction on its current target.
        /// Events from other sources or stale targets are ignored.
        /// </summary>
        private void HandleInteractionEnded(CharacterInteraction source, IWorldInteractable endedTarget, bool completed)
        {
            if (!IsActive || source != interaction || endedTarget != CurrentTarget)
            {
                return;
            }

            // An interrupted or failed interaction marks the target as skipped and moves on.
            if (!completed)
            {
                interaction.SetContinueRequested(false);
                SkipCurrentTarget();
                return;
            }

            // If the same target can still be gathered and the hotbar has room, the loop stays in
            // Gathering and Update restarts it. Otherwise it waits for pickups, then re-evaluates.
            if (IsAvailable(CurrentTarget) && CanReceiveReward(CurrentTarget))
            {
                interaction.SetContinueRequested(true);
                SetState(AutoGatherState.Gathering);
            }
            else
            {
                interaction.SetContinueRequested(false);
                BeginPickupWait();
            }
        }

        private void BeginPickupWait()
        {
            waitRemaining = Mathf.Max(0f, pickupSettleDelay);
            SetState(AutoGatherState.WaitingForPickup);
        }

        /// <summary>
        /// Searches the scene, including inactive objects, for a HomeStorage. It records where to
        /// come back to and clears the target, so the next target is chosen afresh after returning.
        /// </summary>
        private void BeginStorageTrip()
        {
            homeStorage = FindObjectOfType<HomeStorage>(true);
            if (homeStorage == null)
            {
                StopWithMessage("背包已满，但没有找到家园仓库");
                return;
            }

            resumePosition = transform.position;
            targetComponent = null;
            SetState(AutoGatherState.MovingHome);
            MoveToward(interaction.ResolveInteractionPoint(homeStorage));
            HudFeedback.Show("背包已满，正在回家存放采集物", HudFeedbackTone.Warning, -1f);
        }

        private void UpdateMovingHome()
        {
            if (homeStorage == null)
            {
                StopWithMessage("家园仓库已失效，自动采集已停止");
                return;
            }

            // In range, every gathered item is deposited. Depositing zero items means the storage
            // has no room, so the run stops instead of looping between home and the resource.
            if (homeStorage.IsInRange(transform))
            {
                int deposited = homeStorage.DepositAllGatheredItems(inventory);
                if (deposited <= 0)
                {
                    StopWithMessage("仓库没有可用空间，自动采集已停止");
                    return;
                }

                SetState(AutoGatherState.Returning);
                MoveToward(resumePosition);
                HudFeedback.Show($"已存入 {deposited} 件采集物，正在返回", HudFeedbackTone.Success, -1f);
            }
            else
            {
                Vector3 destination = interaction.ResolveInteractionPoint(homeStorage);
                MoveToward(destination);
                TrackMovementProgress(destination, homeStorage);
            }
        }

        /// <summary>
        /// Walks back to resumePosition. Within returnTolerance it picks the nearest target; a
        /// stalled return stops the run because no failedTarget is passed.
        /// </summary>
        private void UpdateReturning()
        {
            if (motor.DistanceOnMovementPlane(transform.position, resumePosition) <= returnTolerance)
            {
                ChooseNearestOrFinish();
                return;
            }

            MoveToward(resumePosition);
            TrackMovementProgress(resumePosition, null);
        }

        /// <summary>
        /// Ends the run with a success message when nothing qualifies. Otherwise the next target is
        /// chosen, which resets the state timers through SetTarget.
        /// </summary>
        private void ChooseNearestOrFinish()
        {
            IWorldInteractable next = FindNearestAvailableGatherable();
            if (next == null)
            {
                motor.Stop();
                state = AutoGatherState.Idle;
                targetComponent = null;
                if (activePlayer == this)
                {
                    activePlayer = null;
                }
                HudFeedback.Show("附近可采集物已采集完毕", HudFeedbackTone.Success, -1f);
            }
            else
            {
                SetTarget(next);
            }
        }

        /// <summary>
        /// Scans every active registered interactable and keeps the closest gatherable, available
        /// and not skipped one. Distance is measured to the interaction point, not the object's
        /// origin.
        /// </summary>
        private IWorldInteractable FindNearestAvailableGatherable()
        {
            IWorldInteractable best = null;
            float bestDistance = float.PositiveInfinity;
            IReadOnlyList<MonoBehaviour> all = WorldInteractionRegistry.AllActive;
            for (int i = 0; i < all.Count; i++)
            {
                MonoBehaviour behaviour = all[i];
                if (behaviour == null || temporarilySkipped.Contains(behaviour.GetInstanceID()))
                {
                    continue;
                }

                IWorldInteractable target = behaviour as IWorldInteractable;
                if (target == null || !IsGatherable(target) || !IsAvailable(target))
                {
                    continue;
                }

                float distance = motor.DistanceOnMovementPlane(transform.position, interaction.ResolveInteractionPoint(target));
                // Equal distances keep the earlier entry in registry order.
                if (distance >= bestDistance)
                {
                    continue;
                }

                bestDistance = distance;
                best = target;
            }

            return best;
        }

        /// <summary>
        /// Records the target's instance ID before clearing it, so the search that follows cannot
        /// pick the same object again.
        /// </summary>
        private void SkipCurrentTarget()
        {
            if (targetComponent != null)
            {
                temporarilySkipped.Add(targetComponent.GetInstanceID());
            }

            targetComponent = null;
            ChooseNearestOrFinish();
        }

        private void SetTarget(IWorldInteractable target)
        {
            targetComponent = target as Component;
            SetState(AutoGatherState.MovingToResource);
            MoveToward(interaction.ResolveInteractionPoint(target));
        }

        /// <summary>
        /// Every state change restarts both timers and the distance baseline, so progress and
        /// timeout are judged per state.
        /// </summary>
        private void SetState(AutoGatherState value)
        {
            state = value;
            stateElapsed = 0f;
            noProgressElapsed = 0f;
            lastDistance = float.PositiveInfinity;
        }

        /// <summary>
        /// Progress must beat the best distance by more than 0.03. For example, with lastDistance
        /// 5.00, a reading of 4.98 gives 5.01, which is not below 5.00, so no-progress time
        /// accumulates. A reading of 4.96 gives 4.99, which counts as progress and sets the
        /// baseline to 4.96. The character gives up after 3 s without progress, or once the state
        /// has lasted movementTimeout and this frame made none.
        /// </summary>
        private void TrackMovementProgress(Vector3 destination, Component failedTarget)
        {
            float distance = motor.DistanceOnMovementPlane(transform.position, destination);
            if (distance + 0.03f < lastDistance)
            {
                lastDistance = distance;
                noProgressElapsed = 0f;
                return;
            }

            noProgressElapsed += Time.deltaTime;
            if (stateElapsed < movementTimeout && noProgressElapsed < 3f)
            {
                return;
            }

            // An unreachable gatherable is skipped and the loop continues. If there is no target,
            // as when returning, or the target is not gatherable, the whole run stops.
            if (failedTarget != null && IsGatherable(failedTarget as IWorldInteractable))
            {
                temporarilySkipped.Add(failedTarget.GetInstanceID());
                ChooseNearestOrFinish();
            }
            else
            {
                StopWithMessage("无法到达目标位置，自动采集已停止");
            }
        }

        /// <summary>
        /// Uses the straight line when the fence vault says it can vault in that direction,
        /// otherwise asks the pathfinder, and falls back to the straight line without one. The
        /// start and end are projected onto the motor's plane first. When they coincide,
        /// normalizing yields a zero vector.
        /// </summary>
        private void MoveToward(Vector3 destination)
        {
            Vector2 start = motor.WorldToMovementPlane(transform.position);
            Vector2 end = motor.WorldToMovementPlane(destination);
            Vector2 direct = (end - start).normalized;
            Vector2 move = fenceVault != null && fenceVault.CanAutoVault(direct)
                ? direct
                : pathfinder != null
                    ? pathfinder.ResolveDirection(start, end, motor.MovementPlane)
                    : direct;
            motor.SetMoveInput(move, move.x);
        }

        /// <summary>
        /// Decides whether to keep gathering or go home. Coin yields and targets with no known item
        /// always pass. Otherwise the hotbar's add capacity, plus whole water units the tools can
        /// hold for water items, must cover the reward. For example, a capacity of 2 against a
        /// reward of 3 starts a storage trip.
        /// </summary>
        private bool CanReceiveReward(IWorldInteractable target)
        {
            if (target is HarvestableResource harvestable
                && harvestable.YieldType == WorldPickup.PickupType.Coins)
            {
                return true;
            }

            if (!TryGetReward(target, out ItemDefinition item, out int amount))
            {
                return true;
            }

            int capacity = inventory.Hotbar.GetAddCapacity(item);
            if (item.Kind == ItemKind.Water && toolEquipment != null)
            {
                capacity += toolEquipment.WholeWaterUnitsAvailable;
            }

            return capacity >= amount;
        }

        /// <summary>
        /// Works out the item and the largest count one gather can yield. A pond gives the smaller
        /// of its gather amount and current water, so 5 and 2 give 2. A harvestable gives one yield
        /// item. A plot with a mature first plant gives its seed item at the maximum seed drop. A
        /// plain GatherableObject gives its configured amount.
        /// </summary>
        private static bool TryGetReward(IWorldInteractable target, out ItemDefinition item, out int amount)
        {
            item = null;
            amount = 0;
            if (target is WaterPond pond)
            {
                item = pond.WaterItem;
                amount = Mathf.Min(pond.GatherAmount, pond.CurrentWater);
                return item != null;
            }

            if (target is HarvestableResource harvestable)
            {
                item = harvestable.YieldItem;
                amount = 1;
                return item != null;
            }

            // Only the first plant of a plot is considered, matching the maturity check in
            // IsGatherable.
            if (target is FarmPlot plot && plot.Plants.Count > 0)
            {
                PlantInstance instance = plot.Plants[0];
                if (instance == null || !instance.IsMature || instance.Definition == null)
                {
                    return false;
                }

                item = instance.Definition.SeedItem;
                amount = ResolveMaximumHarvestSeedAmount(instance.Definition);
                return item != null;
            }

            if (target is Component component)
            {
                GatherableObject gathered = component.GetComponent<GatherableObject>();
                if (gathered != null)
                {
                    item = gathered.GatherItem;
                    amount = gathered.GatherAmount;
                    return item != null;
                }
            }

            return false;
        }

        /// <summary>
        /// The recognised gatherable kinds. A bare GatherableObject counts only when it carries
        /// none of the three specialised components, because ResolveGatherableTarget redirects
        /// those objects to the specialised component.
        /// </summary>
        public static bool IsGatherable(IWorldInteractable target)
        {
            if (target is WildPlantGatherable)
            {
                return true;
            }

            if (target is WaterPond)
            {
                return true;
            }

            if (target is HarvestableResource)
            {
                return true;
            }

            if (target is FarmPlot plot && plot.Plants.Count > 0 && plot.Plants[0] != null && plot.Plants[0].IsMature)
            {
                return true;
            }

            GatherableObject gathered = target as GatherableObject;
            return gathered != null
                   && gathered.GetComponent<WildPlantGatherable>() == null
                   && gathered.GetComponent<WaterPond>() == null
                   && gathered.GetComponent<HarvestableResource>() == null;
        }

        /// <summary>
        /// Normalises clicks. A plant instance maps to its plot, and a GatherableObject maps to a
        /// sibling wild plant, pond or harvestable, checked in that order. Anything else is
        /// returned unchanged.
        /// </summary>
        public static IWorldInteractable ResolveGatherableTarget(IWorldInteractable target)
        {
            if (target is PlantInstance plant && plant.FarmPlot != null)
            {
                return plant.FarmPlot;
            }

            GatherableObject gathered = target as GatherableObject;
            if (gathered == null)
            {
                return target;
            }

            WildPlantGatherable wildPlant = gathered.GetComponent<WildPlantGatherable>();
            if (wildPlant != null)
            {
                return wildPlant;
            }

            WaterPond pond = gathered.GetComponent<WaterPond>();
            if (pond != null)
            {
                return pond;
            }

            HarvestableResource harvestable = gathered.GetComponent<HarvestableResource>();
            return harvestable != null ? harvestable : target;
        }

        /// <summary>
        /// Returns 3 when there are no balance settings. Otherwise it returns the largest Amount
        /// among options with positive weight, never below 1. Options of amount 1 at weight 0.6,
        /// amount 4 at weight 0 and amount 2 at weight 0.4 give 2; an empty list gives 1.
        /// </summary>
        private static int ResolveMaximumHarvestSeedAmount(PlantDefinition definition)
        {
            if (definition == null || definition.RarityBalanceSettings == null)
            {
                return 3;
            }

            IReadOnlyList<PlantHarvestSeedDropOption> options = definition.RarityBalanceSettings.HarvestSeedDropOptions;
            int maximum = 1;
            for (int i = 0; options != null && i < options.Count; i++)
            {
                if (options[i] != null && options[i].Weight > 0f)
                {
                    maximum = Mathf.Max(maximum, options[i].Amount);
                }
            }

            return maximum;
        }

        /// <summary>
        /// Targets that are not Behaviours always fail here, so an interactable without one can
        /// never be auto gathered.
        /// </summary>
        private bool IsAvailable(IWorldInteractable target)
        {
            // The pattern match uses C# null, so a destroyed component still passes it. The
            // following `!= null` uses Unity's overloaded equality and rejects destroyed objects.
            // A young wild plant answers CanInteract only to show its not-ready message, so it must
            // be mature, as on the drag path.
            return target is Behaviour behaviour
                   && behaviour != null
                   && behaviour.isActiveAndEnabled
                   && (target is not WildPlantGatherable wildPlant || wildPlant.IsMature)
                   && target.CanInteract(gameObject);
        }

        /// <summary>
        /// Cancel stops the queue and the motor as well, so the error message is shown after every
        /// kind of automation has ended.
        /// </summary>
        private void StopWithMessage(string message)
        {
            Cancel();
            HudFeedback.Show(message, HudFeedbackTone.Error, -1f);
        }

        /// <summary>
        /// Fills missing component references from the same GameObject. In play mode it adds a
        /// pathfinder when none exists, and it reapplies the navigation profile on every call.
        /// </summary>
        private void ResolveReferences()
        {
            interaction ??= GetComponent<CharacterInteraction>();
            motor ??= GetComponent<CharacterMotor2D>();
            movementInput ??= GetComponent<CharacterMovementInput>();
            pathfinder ??= GetComponent<CharacterSimplePathfinder>();
            if (pathfinder == null && Application.isPlaying)
            {
                pathfinder = gameObject.AddComponent<CharacterSimplePathfinder>();
            }

            if (pathfinder != null)
            {
                pathfinder.SetNavigationProfile(true, false, 2.5f);
            }

            inventory ??= GetComponent<CharacterInventory>();
            toolEquipment ??= GetComponent<CharacterToolEquipment>();
            fenceVault ??= GetComponent<CharacterFenceVault>();
            ResolveAutoActions();
        }

        /// <summary>
        /// In play mode a missing queue is added to the object. Outside play mode this can return
        /// null, which every caller checks.
        /// </summary>
        private CharacterAutoActionQueue ResolveAutoActions()
        {
            if (autoActions == null)
            {
                autoActions = GetComponent<CharacterAutoActionQueue>();
            }

            if (autoActions == null && Application.isPlaying)
            {
                autoActions = gameObject.AddComponent<CharacterAutoActionQueue>();
            }

            return autoActions;
        }

        /// <summary>
        /// Prefers the recorded active controller. Otherwise it takes any controller in the scene,
        /// including one on an inactive object, and resolves its references so the caller can use
        /// its queue at once.
        /// </summary>
        private static CharacterAutoGatherController ResolvePlayerController()
        {
            if (activePlayer != null)
            {
                return activePlayer;
            }

            CharacterAutoGatherController controller =
                UnityEngine.Object.FindObjectOfType<CharacterAutoGatherController>(true);
            if (controller != null)
            {
                controller.ResolveReferences();
            }

            return controller;
        }
    }
}
