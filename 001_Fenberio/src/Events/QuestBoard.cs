/*
 * A world-interactable board that offers one quest while a quest-category world event is running.
 * World-event notifications select or withdraw the offer. The board binds to a QuestSystem to
 * receive completion and expiry callbacks. When the player interacts, the board re-checks the
 * offer's deadline against scheduled loan collection before accepting it. On completion it
 * scatters coin and item pickups around itself. The static AvailabilityChanged event fires
 * whenever the offer state may have changed, and no new offer is made while any quest is active or
 * ready to claim.
 */
using System;
using System.Collections.Generic;
using Fenberio.Economy;
using Fenberio.Inventory;
using Fenberio.World;
using Fenberio.UI;
using UnityEngine;

namespace Fenberio.Events
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Events/Quest Board")]
    public sealed class QuestBoard : MonoBehaviour, IWorldInteractable, IWorldEventSceneEntity
    {
        [SerializeField, Min(0f)] private float interactionDuration = 0.25f;
        [SerializeField] private QuestSystem questSystem;
        [SerializeField] private WorldEventDefinition questEvent;

        [Header("Reward Burst")]
        [SerializeField] private WorldPickup itemDropPrefab;
        [SerializeField] private WorldPickup coinDropPrefab;
        [SerializeField] private Vector2 scatterDistance = new(0.65f, 1.15f);
        [SerializeField] private Vector2 scatterHeight = new(0.65f, 1.05f);
        [SerializeField] private Vector2 scatterDuration = new(0.45f, 0.7f);
        [SerializeField] private Vector2 scatterSpins = new(0.75f, 1.5f);

        /// <summary>
        /// offeredQuest is the pending offer, and null means nothing can be accepted. trackedQuest
        /// is the progress whose completion and expiry callbacks this board acts on; when it is
        /// null, the next callback is adopted.
        /// </summary>
        private QuestDefinition offeredQuest;
        private QuestProgress trackedQuest;

        public static event Action AvailabilityChanged;

        public WorldEventDefinition ActiveEvent => questEvent;
        /// <summary>
        /// When no event is assigned, the fallback id "quest" is used.
        /// </summary>
        public string WorldEventId => questEvent == null ? "quest" : questEvent.EventId;
        /// <summary>
        /// This also reports false while the component is disabled, even if an offer is still
        /// stored.
        /// </summary>
        public bool HasPendingOffer => isActiveAndEnabled && offeredQuest != null;
        public QuestDefinition OfferedQuest => offeredQuest;
        public Transform InteractionTransform => transform;

        private void OnEnable()
        {
            WorldInteractionRegistry.Register(this);
            WorldEventSystem.EventStarted += HandleEventStarted;
            WorldEventSystem.EventEnded += HandleEventEnded;
            ResolveQuestSystem();
            BindQuestSystem(questSystem);
            // Restoring the offer here picks up a quest event that started before the board was
            // enabled.
            RestoreActiveEventOffer();
        }

        private void OnDisable()
        {
            WorldInteractionRegistry.Unregister(this);
            WorldEventSystem.EventStarted -= HandleEventStarted;
            WorldEventSystem.EventEnded -= HandleEventEnded;
            // Binding null unsubscribes and clears the field. The next OnEnable therefore rebinds
            // to QuestSystem.Instance rather than to the previously assigned reference.
            BindQuestSystem(null);
        }

        public string GetInteractionLabel(GameObject actor)
        {
            return offeredQuest == null ? "暂无任务" : "接取任务：" + offeredQuest.DisplayName;
        }

        public float GetInteractionDuration(GameObject actor) => interactionDuration;

        public bool CanInteract(GameObject actor)
        {
            // QuestSystem.Instance counts as a fallback here, and Interact resolves it before use.
            return actor != null &&
                actor.GetComponent<CharacterInventory>() != null &&
                offeredQuest != null &&
                (questSystem != null || QuestSystem.Instance != null);
        }

        public bool Interact(GameObject actor)
        {
            if (!CanInteract(actor))
                return false;

            ResolveQuestSystem();
            // Falls back to day 1 when there is no TimeController.
            int day = TimeController.Instance != null ? Mathf.Max(1, TimeController.Instance.DayIndex) : 1;
            EconomyController economy = EconomyController.Instance ?? FindObjectOfType<EconomyController>();
            // If the offer's deadline falls on a scheduled loan collection day, a fresh offer is
            // selected instead. If no candidate remains, the interaction fails.
            if (!IsDeadlineCompatible(offeredQuest, day, economy))
            {
                SelectOffer();
                if (offeredQuest == null)
                    return false;
            }

            QuestDefinition acceptedDefinition = offeredQuest;
            // Progress is looked up before Accept. If Accept fails, the method returns false and
            // the offer stays in place.
            trackedQuest = questSystem != null ? questSystem.GetProgress(acceptedDefinition) : null;
            if (questSystem == null || !questSystem.Accept(acceptedDefinition))
                return false;

            // Clearing the offer leaves the board empty until a new quest event selects another.
            offeredQuest = null;
            AvailabilityChanged?.Invoke();
            HudFeedback.Show("已接取任务：" + acceptedDefinition.DisplayName, HudFeedbackTone.Info, -1f);
            return true;
        }

        public void Configure(
            QuestSystem system,
            WorldEventDefinition eventDefinition,
            WorldPickup itemPrefab,
            WorldPickup coinPrefab)
        {
            questEvent = eventDefinition;
            itemDropPrefab = itemPrefab;
            coinDropPrefab = coinPrefab;
            BindQuestSystem(system != null ? system : QuestSystem.Instance);
            RestoreActiveEventOffer();
        }

        private void HandleEventStarted(WorldEventDefinition definition, GameDate date)
        {
            if (!IsQuestBoardEvent(definition))
                return;

            questEvent = definition;
            SelectOffer();
        }

        private void HandleEventEnded(WorldEventDefinition definition, GameDate date)
        {
            // An offer is withdrawn only for this board's own event. A quest that has already been
            // accepted is unaffected.
            if (definition != questEvent || offeredQuest == null)
                return;

            offeredQuest = null;
            AvailabilityChanged?.Invoke();
        }

        private void HandleQuestCompleted(QuestProgress progress)
        {
            // While a quest is tracked, callbacks for other quests are ignored. With none tracked,
            // any progress is adopted.
            if (progress == null || (trackedQuest != null && progress != trackedQuest))
                return;

            trackedQuest = progress;
            SpawnRewards(progress);
            HudFeedback.Show(progress.Definition.CompletionFeedback, HudFeedbackTone.Success, -1f);
            AvailabilityChanged?.Invoke();
        }

        private void HandleQuestExpired(QuestProgress progress)
        {
            if (progress == null || (trackedQuest != null && progress != trackedQuest))
                return;

            trackedQuest = progress;
            AvailabilityChanged?.Invoke();
        }

        private void SpawnRewards(QuestProgress progress)
        {
            if (progress?.Definition == null)
                return;

            // Rewards are rolled before the coin count and item list are read.
            progress.RollRewardIfNeeded();

            int coins = progress.RewardCoins;
            if (coins > 0)
            {
                GatheredPickupBurst.Spawn(
                    this,
                    null,
                    coinDropPrefab,
                    WorldPickup.PickupType.Coins,
                    coins,
                    null,
                    scatterDistance,
                    scatterHeight,
                    scatterDuration,
                    scatterSpins);
            }

            // Each valid item roll spawns its own burst. Null items and non-positive amounts are
            // skipped.
            for (int i = 0; i < progress.RewardItems.Count; i++)
            {
                QuestRewardItemRoll roll = progress.RewardItems[i];
                if (roll?.Item == null || roll.Amount <= 0)
                    continue;
                GatheredPickupBurst.Spawn(
                    this,
                    null,
                    itemDropPrefab,
                    WorldPickup.PickupType.Item,
                    roll.Amount,
                    roll.Item,
                    scatterDistance,
                    scatterHeight,
                    scatterDuration,
                    scatterSpins);
            }
        }

        private void RestoreActiveEventOffer()
        {
            WorldEventSystem system = WorldEventSystem.Instance;
            if (system == null)
                return;

            for (int i = 0; i < system.ActiveEvents.Count; i++)
            {
                WorldEventDefinition definition = system.ActiveEvents[i];
                if (!IsQuestBoardEvent(definition))
                    continue;
                questEvent = definition;
                SelectOffer();
                return;
            }
        }

        private void SelectOffer()
        {
            ResolveQuestSystem();
            offeredQuest = null;
            // The offer is already cleared at this point, so listeners are still notified when no
            // quest system exists or a quest is in progress.
            if (questSystem == null || HasActiveQuest())
            {
                AvailabilityChanged?.Invoke();
                return;
            }

            // Tracking is reset so that the next accepted quest's callbacks are the ones adopted.
            trackedQuest = null;
            int day = TimeController.Instance != null ? Mathf.Max(1, TimeController.Instance.DayIndex) : 1;
            EconomyController economy = EconomyController.Instance ?? FindObjectOfType<EconomyController>();
            questSystem.TryPrepareOffer(day, economy, out offeredQuest);
            AvailabilityChanged?.Invoke();
        }

        /// <summary>
        /// 供事件 SO 的前置检查使用：当天没有可接取的任务时不出现公告牌。
        /// </summary>
        public static bool CanOfferQuestOnDay(int acceptedDay)
        {
            // With no QuestSystem this returns true, so the check does not block the event.
            QuestSystem system = QuestSystem.Instance;
            if (system == null)
                return true;

            EconomyController economy = EconomyController.Instance ?? FindObjectOfType<EconomyController>();
            return system.HasOfferCandidate(Mathf.Max(1, acceptedDay), economy);
        }

        public static int CalculateDeadlineDay(QuestDefinition definition, int acceptedDay)
        {
            // The accept day counts as the first day. Accepting on day 10 with DeadlineDays 3
            // gives 10+3-1=12. A null definition, or DeadlineDays below 1, gives the accept day
            // itself.
            return Mathf.Max(1, acceptedDay) + Mathf.Max(1, definition != null ? definition.DeadlineDays : 1) - 1;
        }

        public static bool IsDeadlineCompatible(QuestDefinition definition, int acceptedDay, EconomyController economy)
        {
            if (definition == null)
                return false;

            int deadlineDay = CalculateDeadlineDay(definition, acceptedDay);
            // With no economy controller, every deadline counts as compatible.
            return economy == null || !economy.IsLoanCollectionScheduled(deadlineDay);
        }

        private bool HasActiveQuest()
        {
            IReadOnlyList<QuestProgress> progresses = questSystem.Progresses;
            for (int i = 0; i < progresses.Count; i++)
            {
                QuestProgress progress = progresses[i];
                if (progress == null)
                    continue;
                // As a side effect, this tracks the first quest it finds that is Active or
                // ReadyToClaim.
                if (progress.State == QuestState.Active || progress.State == QuestState.ReadyToClaim)
                {
                    trackedQuest = progress;
                    return true;
                }
            }

            return false;
        }

        private bool IsQuestBoardEvent(WorldEventDefinition definition)
        {
            // With no assigned event, any quest-category event matches. HandleEventStarted then
            // stores it, and later checks match only that definition.
            return definition != null &&
                definition.Category == WorldEventCategory.Quest &&
                (questEvent == null || definition == questEvent);
        }

        private void ResolveQuestSystem()
        {
            if (questSystem == null)
                BindQuestSystem(QuestSystem.Instance);
        }

        private void BindQuestSystem(QuestSystem value)
        {
            // The old system is unsubscribed before the switch, so rebinding never leaves
            // duplicate handlers attached.
            if (questSystem != null)
            {
                questSystem.QuestCompleted -= HandleQuestCompleted;
                questSystem.QuestExpired -= HandleQuestExpired;
            }

            questSystem = value;
            if (questSystem != null)
            {
                questSystem.QuestCompleted += HandleQuestCompleted;
                questSystem.QuestExpired += HandleQuestExpired;
            }
        }
    }
}
