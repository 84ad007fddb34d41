/*
 * Tracks quest progress for the player by keeping one QuestProgress per non-null catalog quest and
 * advancing the active ones from global game events: enemy defeats, damage, mature plant harvests,
 * night end, day start, and item pickups in the player's inventory. Quests move from Available to
 * Active through TryPrepareOffer and Accept. They reach Completed either through Complete, once
 * progress meets the definition's RequiredAmount, or through Claim, which pays the rolled reward
 * for a ReadyToClaim quest. Listeners are told of changes through Changed and the per-quest
 * events. CaptureProgress and RestoreProgress write the progress list to a RunSaveData and read it
 * back, matching quests by QuestId.
 */
using System;
using System.Collections.Generic;
using Fenberio.Combat;
using Fenberio.Core;
using Fenberio.Economy;
using Fenberio.Farming;
using Fenberio.Gameplay;
using Fenberio.Inventory;
using UnityEngine;

namespace Fenberio.Events
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Events/Quest System")]
    public sealed class QuestSystem : MonoBehaviour
    {
        /// <summary>
        /// When left unassigned, OnEnable falls back to QuestCatalog.LoadDefault() before building
        /// the progress list.
        /// </summary>
        [SerializeField] private QuestCatalog catalog;
        /// <summary>
        /// When unassigned, ResolveInventory fills this with the first inventory found whose
        /// CharacterHealth belongs to the Player faction.
        /// </summary>
        [SerializeField] private CharacterInventory playerInventory;
        /// <summary>
        /// Limits the number of quests that are Active or ReadyToClaim at once; each use clamps it
        /// to at least 1.
        /// </summary>
        [SerializeField, Min(1)] private int maximumActiveQuests = 1;
        [SerializeField] private FeatureDebugSettings debug = new FeatureDebugSettings();

        /// <summary>
        /// Holds one entry per non-null catalog quest, in catalog order. It is rebuilt from scratch
        /// on enable and on restore, which discards any earlier state.
        /// </summary>
        private readonly List<QuestProgress> progresses = new List<QuestProgress>();
        /// <summary>
        /// Records which inventory's ItemAcquired is currently hooked, so a rebind can unhook the
        /// old inventory before hooking the new one.
        /// </summary>
        private CharacterInventory subscribedInventory;

        /// <summary>
        /// Points at the most recently enabled instance. The static Increment uses it to route
        /// completions through Complete.
        /// </summary>
        public static QuestSystem Instance { get; private set; }
        public QuestCatalog Catalog => catalog;
        public IReadOnlyList<QuestProgress> Progresses => progresses;

        public event Action Changed;
        public event Action<QuestProgress> QuestAccepted;
        public event Action<QuestProgress> QuestCompleted;
        public event Action<QuestProgress> QuestExpired;

        /// <summary>
        /// The catalog is resolved before RebuildProgresses, so re-enabling the component resets
        /// all quest progress. The inventory is not hooked here; it is bound lazily by
        /// ResolveInventory, so item pickups are only counted after Accept, Claim, a harvest, a
        /// night end or a restore has run.
        /// </summary>
        private void OnEnable()
        {
            Instance = this;
            if (catalog == null)
            {
                catalog = QuestCatalog.LoadDefault();
            }

            EnemyRuntimeIdentity.EnemyDefeated += HandleEnemyDefeated;
            CharacterHealth.DamageApplied += HandleDamageApplied;
            PlantInstance.AnyMaturePlantHarvested += HandlePlantHarvested;
            TimeController.OnNightEnded += HandleNightSurvived;
            TimeController.OnDayStarted += HandleDayStarted;
            RebuildProgresses();
        }

        private void OnDisable()
        {
            EnemyRuntimeIdentity.EnemyDefeated -= HandleEnemyDefeated;
            CharacterHealth.DamageApplied -= HandleDamageApplied;
            PlantInstance.AnyMaturePlantHarvested -= HandlePlantHarvested;
            TimeController.OnNightEnded -= HandleNightSurvived;
            TimeController.OnDayStarted -= HandleDayStarted;
            // Passing null unhooks ItemAcquired from whichever inventory is currently bound.
            BindInventoryChanges(null);
            // Another instance may have been enabled since, so Instance is cleared only if it
            // still refers to this one.
            if (Instance == this)
            {
                Instance = null;
            }
        }

        /// <summary>
        /// Searches by reference equality on the definition and returns null for a definition that
        /// is not in the catalog.
        /// </summary>
        public QuestProgress GetProgress(QuestDefinition definition)
        {
            for (int i = 0; i < progresses.Count; i++)
            {
                if (progresses[i].Definition == definition)
                {
                    return progresses[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Uses the same two tiers as TryPrepareOffer, fresh Available quests first and then
        /// Completed or Expired ones, but picks nothing at random and resets nothing. That makes it
        /// a read-only check suited to deciding whether to show an offer.
        /// </summary>
        public bool HasOfferCandidate(int acceptedDay, EconomyController economy)
        {
            if (CountActive() >= Mathf.Max(1, maximumActiveQuests))
            {
                return false;
            }

            for (int i = 0; i < progresses.Count; i++)
            {
                QuestProgress candidate = progresses[i];
                if (IsOfferCandidate(candidate, acceptedDay, economy, false) ||
                    IsOfferCandidate(candidate, acceptedDay, economy, true))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Only picks a definition to offer; it does not accept it. Repeats are a fallback. For
        /// example, with quest A Available and quest B Completed, only A can be picked, and B is
        /// considered only when no deadline-compatible Available quest exists.
        /// </summary>
        public bool TryPrepareOffer(int acceptedDay, EconomyController economy, out QuestDefinition definition)
        {
            definition = null;
            if (CountActive() >= Mathf.Max(1, maximumActiveQuests))
            {
                return false;
            }

            List<QuestProgress> newOffers = new List<QuestProgress>();
            CollectOfferCandidates(newOffers, acceptedDay, economy, false);
            bool repeatedOutcome = newOffers.Count == 0;
            if (repeatedOutcome)
            {
                CollectOfferCandidates(newOffers, acceptedDay, economy, true);
            }
            if (newOffers.Count == 0)
            {
                return false;
            }

            // Random.Range with int bounds excludes the upper bound, so every index in the list is
            // reachable and each candidate is equally likely.
            QuestProgress selected = newOffers[UnityEngine.Random.Range(0, newOffers.Count)];
            if (repeatedOutcome)
            {
                // The terminal quest is reset before its definition is handed out. Listeners are
                // told because its state changes even if the offer is never accepted.
                selected.ResetForRepeat();
                Changed?.Invoke();
            }

            definition = selected.Definition;
            return definition != null;
        }

        /// <summary>
        /// Accept checks the active limit again on its own rather than trusting an earlier
        /// TryPrepareOffer, because other quests may have been accepted in between.
        /// </summary>
        public bool Accept(QuestDefinition definition)
        {
            QuestProgress progress = GetProgress(definition);
            if (progress == null || progress.State != QuestState.Available ||
                CountActive() >= Mathf.Max(1, maximumActiveQuests))
            {
                return false;
            }

            // Without a TimeController, day 1 is used. The same day feeds both the compatibility
            // check and the deadline calculation, so the two stay consistent.
            int acceptedDay = TimeController.Instance != null ? Mathf.Max(1, TimeController.Instance.DayIndex) : 1;
            EconomyController economy =
                EconomyController.Instance ?? FindObjectOfType<EconomyController>();
            if (!QuestBoard.IsDeadlineCompatible(definition, acceptedDay, economy))
            {
                return false;
            }
            // Progress and daily tracking are cleared on every accept, so a quest reset for repeat
            // starts again from zero.
            progress.SetState(QuestState.Active);
            progress.SetProgress(0);
            progress.ResetDailyTracking();
            // Binding the inventory here lets item pickups that happen after acceptance count
            // toward collection objectives.
            ResolveInventory();
            progress.SetDeadline(acceptedDay, QuestBoard.CalculateDeadlineDay(definition, acceptedDay));
            // The reward is fixed at acceptance, so later saves store the same roll.
            progress.RollRewardIfNeeded();
            Changed?.Invoke();
            QuestAccepted?.Invoke(progress);
            debug.Log(this, nameof(QuestSystem), $"Accepted quest {definition.DisplayName}.");
            return true;
        }

        /// <summary>
        /// Only a ReadyToClaim quest can be claimed. ResolveInventory runs before the null check so
        /// an inventory found lazily still allows the claim.
        /// </summary>
        public bool Claim(QuestDefinition definition)
        {
            QuestProgress progress = GetProgress(definition);
            ResolveInventory();
            if (progress == null || progress.State != QuestState.ReadyToClaim || playerInventory == null)
            {
                return false;
            }

            // Collected items are removed before any reward is paid. If removal fails, the quest
            // stays ReadyToClaim and nothing is granted.
            if (definition.IsCollectionObjective && definition.ConsumeCollectedItems &&
                !TryConsumeCollectionItems(definition))
            {
                return false;
            }

            // A quest restored from a save without a roll gets its reward rolled now.
            progress.RollRewardIfNeeded();
            int coins = progress.RewardCoins;
            if (coins > 0)
            {
                playerInventory.AddCoins(coins);
            }

            // Reward entries with a missing item or a non-positive amount are skipped rather than
            // granted.
            for (int i = 0; i < progress.RewardItems.Count; i++)
            {
                QuestRewardItemRoll reward = progress.RewardItems[i];
                if (reward?.Item != null && reward.Amount > 0)
                {
                    playerInventory.Add(reward.Item, reward.Amount);
                }
            }

            progress.SetState(QuestState.Completed);
            QuestCompleted?.Invoke(progress);
            Changed?.Invoke();
            debug.Log(this, nameof(QuestSystem), $"Claimed quest {definition.DisplayName}.");
            return true;
        }

        /// <summary>
        /// Nothing is recounted here; it only raises Changed so listeners can re-read the progress.
        /// </summary>
        public void RefreshCollectProgresses()
        {
            Changed?.Invoke();
        }

        /// <summary>
        /// RecordAcquiredItem decides whether the pickup is relevant to a quest. Complete ignores
        /// quests that are not Active, so reaching the requirement on any other quest changes
        /// nothing beyond the recorded progress.
        /// </summary>
        private void HandleItemAcquired(ItemDefinition item, int amount)
        {
            bool changed = false;
            for (int i = 0; i < progresses.Count; i++)
            {
                QuestProgress progress = progresses[i];
                if (progress.RecordAcquiredItem(item, amount))
                {
                    changed = true;
                    if (progress.Progress >= progress.Definition.RequiredAmount)
                    {
                        Complete(progress);
                    }
                }
            }

            if (changed)
            {
                Changed?.Invoke();
            }
        }

        /// <summary>
        /// Counts each defeat no matter who caused it. A quest with no TargetEnemy accepts any
        /// enemy, and Changed is raised even when no quest matched.
        /// </summary>
        private void HandleEnemyDefeated(EnemyRuntimeIdentity enemy)
        {
            for (int i = 0; i < progresses.Count; i++)
            {
                QuestProgress progress = progresses[i];
                QuestDefinition quest = progress.Definition;
                if (progress.State != QuestState.Active || quest == null ||
                    quest.ObjectiveType != QuestObjectiveType.DefeatEnemy)
                {
                    continue;
                }
                if (quest.TargetEnemy != null && enemy.Definition != quest.TargetEnemy)
                {
                    continue;
                }
                Increment(progress, 1);
            }
            Changed?.Invoke();
        }

        /// <summary>
        /// Damage is handled in two parts: marking active quests when the home or the player is
        /// hurt, and counting enemy kills made by the player.
        /// </summary>
        private void HandleDamageApplied(CharacterDamageEvent damage)
        {
            CharacterHealth target = damage.Target;
            if (target == null || damage.Amount <= 0f)
            {
                return;
            }

            // Each active quest is told which of the two factions took damage, whatever its
            // objective type.
            if (target.Faction == CombatFaction.Home || target.Faction == CombatFaction.Player)
            {
                for (int i = 0; i < progresses.Count; i++)
                {
                    QuestProgress progress = progresses[i];
                    if (progress.State == QuestState.Active)
                    {
                        progress.MarkDamaged(target.Faction);
                    }
                }
            }

            // A kill counts only when the target belongs to the Enemy faction, is no longer alive
            // after this hit, and the hit's source owner is on the Player faction. Any other
            // damage returns here without raising Changed.
            if (target.Faction != CombatFaction.Enemy || target.IsAlive || damage.SourceOwner == null ||
                damage.SourceOwner.Faction != CombatFaction.Player)
            {
                return;
            }

            // The identity component may be missing. In that case only quests without a
            // TargetEnemy can count the kill.
            EnemyRuntimeIdentity enemy = target.GetComponent<EnemyRuntimeIdentity>();
            for (int i = 0; i < progresses.Count; i++)
            {
                QuestProgress progress = progresses[i];
                QuestDefinition quest = progress.Definition;
                if (progress.State != QuestState.Active || quest == null ||
                    quest.ObjectiveType != QuestObjectiveType.PlayerDefeatEnemy)
                {
                    continue;
                }
                if (quest.TargetEnemy != null && (enemy == null || enemy.Definition != quest.TargetEnemy))
                {
                    continue;
                }
                Increment(progress, 1);
            }
            Changed?.Invoke();
        }

        /// <summary>
        /// Each harvest counts as one step, however many seeds or coins it yielded. Harvests into
        /// any inventory other than the player's are ignored.
        /// </summary>
        private void HandlePlantHarvested(PlantInstance plant, CharacterInventory inventory,
                                          int harvestedSeeds, int harvestedCoins)
        {
            ResolveInventory();
            if (inventory == null || inventory != playerInventory)
            {
                return;
            }

            for (int i = 0; i < progresses.Count; i++)
            {
                QuestProgress progress = progresses[i];
                if (progress.State != QuestState.Active || progress.Definition == null ||
                    progress.Definition.ObjectiveType != QuestObjectiveType.HarvestPlant)
                {
                    continue;
                }
                Increment(progress, 1);
            }
            Changed?.Invoke();
        }

        private void HandleNightSurvived(int day)
        {
            ResolveInventory();
            // The coin total is read once before the loop and shared by all quests; it is 0 when
            // no player inventory is found.
            int coins = playerInventory != null ? playerInventory.Coins : 0;

            for (int i = 0; i < progresses.Count; i++)
            {
                QuestProgress progress = progresses[i];
                if (progress.State != QuestState.Active || progress.Definition == null)
                {
                    continue;
                }
                // SurviveNight quests gain one step per night and have their daily tracking
                // cleared. Every other active quest gets its daily objective advanced with the
                // coin total instead.
                if (progress.Definition.ObjectiveType == QuestObjectiveType.SurviveNight)
                {
                    Increment(progress, 1);
                    progress.ResetDailyTracking();
                }
                else
                {
                    progress.AdvanceDailyObjective(coins);
                    // The state is checked again because AdvanceDailyObjective may already have
                    // changed it.
                    if (progress.State == QuestState.Active &&
                        progress.Progress >= progress.Definition.RequiredAmount)
                    {
                        Complete(progress);
                    }
                }
            }
            Changed?.Invoke();
        }

        /// <summary>
        /// A quest expires only once the day passes its deadline. With a deadline of day 5, day 5
        /// still counts and day 6 expires it. ReadyToClaim quests are never expired here.
        /// </summary>
        private void HandleDayStarted(int day)
        {
            bool changed = false;
            for (int i = 0; i < progresses.Count; i++)
            {
                QuestProgress progress = progresses[i];
                if (progress.State == QuestState.Active && day > progress.DeadlineDay)
                {
                    progress.SetState(QuestState.Expired);
                    changed = true;
                    QuestExpired?.Invoke(progress);
                }
            }

            if (changed)
            {
                Changed?.Invoke();
            }
        }

        /// <summary>
        /// Negative amounts are clamped to 0, so progress never goes down. Without a live Instance,
        /// the quest is parked as ReadyToClaim because there is nobody to run Complete.
        /// </summary>
        private static void Increment(QuestProgress progress, int amount)
        {
            progress.SetProgress(progress.Progress + Mathf.Max(0, amount));
            if (progress.Progress >= progress.Definition.RequiredAmount)
            {
                QuestSystem system = Instance;
                if (system != null)
                {
                    system.Complete(progress);
                }
                else
                {
                    progress.SetState(QuestState.ReadyToClaim);
                }
            }
        }

        /// <summary>
        /// The quest passes through ReadyToClaim while collected items are removed. If removal
        /// fails, it is put back to Active so that later pickups can retry the completion.
        /// </summary>
        private void Complete(QuestProgress progress)
        {
            if (progress == null || progress.State != QuestState.Active)
            {
                return;
            }

            QuestDefinition quest = progress.Definition;
            progress.SetState(QuestState.ReadyToClaim);
            ResolveInventory();
            if (quest != null && quest.IsCollectionObjective && quest.ConsumeCollectedItems &&
                !TryConsumeCollectionItems(quest))
            {
                progress.SetState(QuestState.Active);
                return;
            }
            // Overshoot is trimmed, so progress 7 against a requirement of 5 is stored as 5.
            progress.SetProgress(quest != null ? quest.RequiredAmount : progress.Progress);
            progress.SetState(QuestState.Completed);
            // Only QuestCompleted is raised here; the callers raise Changed after their loops.
            QuestCompleted?.Invoke(progress);
        }

        /// <summary>
        /// CollectAnySeed objectives take RequiredAmount items of any Seed kind. Every other
        /// objective takes its TargetItem.
        /// </summary>
        private bool TryConsumeCollectionItems(QuestDefinition definition)
        {
            if (playerInventory == null || definition == null)
            {
                return false;
            }
            if (definition.ObjectiveType == QuestObjectiveType.CollectAnySeed)
            {
                return playerInventory.TryRemoveByKind(ItemKind.Seed, definition.RequiredAmount);
            }
            return playerInventory.TryRemove(
                definition.TargetItem, definition.RequiredAmount);
        }

        /// <summary>
        /// ReadyToClaim quests count as active, so an unclaimed quest still takes up a slot.
        /// </summary>
        private int CountActive()
        {
            int count = 0;
            for (int i = 0; i < progresses.Count; i++)
            {
                if (progresses[i].State == QuestState.Active ||
                    progresses[i].State == QuestState.ReadyToClaim)
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Appends to the destination without clearing it, so the caller must pass an empty list.
        /// </summary>
        private void CollectOfferCandidates(
            List<QuestProgress> destination,
            int acceptedDay,
            EconomyController economy,
            bool terminalOnly)
        {
            for (int i = 0; i < progresses.Count; i++)
            {
                QuestProgress candidate = progresses[i];
                if (IsOfferCandidate(candidate, acceptedDay, economy, terminalOnly))
                {
                    destination.Add(candidate);
                }
            }
        }

        /// <summary>
        /// A quest is offered only if its deadline fits the accepting day. The terminalOnly flag
        /// switches between fresh Available quests and finished ones that could be repeated.
        /// </summary>
        private static bool IsOfferCandidate(
            QuestProgress candidate,
            int acceptedDay,
            EconomyController economy,
            bool terminalOnly)
        {
            if (candidate == null || candidate.Definition == null ||
                !QuestBoard.IsDeadlineCompatible(candidate.Definition, acceptedDay, economy))
            {
                return false;
            }

            return terminalOnly
                ? candidate.State == QuestState.Completed || candidate.State == QuestState.Expired
                : candidate.State == QuestState.Available;
        }

        /// <summary>
        /// A null catalog leaves the list empty. Null entries are skipped, so list indices can
        /// differ from catalog indices.
        /// </summary>
        private void RebuildProgresses()
        {
            progresses.Clear();
            if (catalog == null)
            {
                return;
            }

            for (int i = 0; i < catalog.Quests.Count; i++)
            {
                if (catalog.Quests[i] != null)
                {
                    progresses.Add(new QuestProgress(catalog.Quests[i]));
                }
            }
        }

        // ---------------------------------------------------------- 存档导出/恢复

        public void CaptureProgress(RunSaveData data)
        {
            // Appends one RunSaveQuest per progress to data.quests without clearing it. State is
            // stored as the enum's integer value.
            if (data == null) return;
            for (int i = 0; i < progresses.Count; i++)
            {
                QuestProgress progress = progresses[i];
                if (progress == null || progress.Definition == null) continue;

                RunSaveQuest save = new RunSaveQuest
                {
                    questId = progress.Definition.QuestId,
                    state = (int)progress.State,
                    progress = progress.Progress,
                    acceptedDay = progress.AcceptedDay,
                    deadlineDay = progress.DeadlineDay,
                    rewardRolled = progress.RewardRolled,
                    rewardCoins = progress.RewardCoins
                };
                // Reward items are written only once a roll exists. Hybrid items also carry their
                // captured genome so the exact item can be rebuilt on load.
                if (progress.RewardRolled)
                {
                    for (int j = 0; j < progress.RewardItems.Count; j++)
                    {
                        QuestRewardItemRoll item = progress.RewardItems[j];
                        if (item?.Item == null || item.Amount <= 0) continue;
                        save.rewardItems.Add(new RunSaveItemStack
                        {
                            itemId = item.Item.ItemId,
                            amount = item.Amount,
                            genome = item.Item.HybridGenome != null
                                ? RunSaveService.CaptureGenome(item.Item.HybridGenome)
                                : null
                        });
                    }
                }
                data.quests.Add(save);
            }
        }

        /// <summary>
        /// Every quest is reset to its fresh state first, so a quest missing from the save stays at
        /// its initial state. Save entries are matched to quests by ordinal QuestId, and the first
        /// match wins.
        /// </summary>
        public void RestoreProgress(RunSaveData data)
        {
            if (data == null) return;

            RebuildProgresses();
            ItemCatalog itemCatalog = ItemCatalog.LoadDefault();
            for (int i = 0; i < data.quests.Count; i++)
            {
                RunSaveQuest save = data.quests[i];
                if (save == null || string.IsNullOrEmpty(save.questId)) continue;

                QuestProgress match = null;
                for (int j = 0; j < progresses.Count; j++)
                {
                    QuestProgress progress = progresses[j];
                    if (progress == null || progress.Definition == null) continue;
                    if (string.Equals(progress.Definition.QuestId, save.questId,
                        StringComparison.Ordinal))
                    {
                        match = progress;
                        break;
                    }
                }
                // An entry for an unknown quest is logged and skipped, which leaves the rest of
                // the save loadable.
                if (match == null)
                {
                    Debug.LogWarning($"[QuestSystem] 存档引用未知任务 '{save.questId}'，已跳过。", this);
                    continue;
                }

                match.SetState((QuestState)save.state);
                match.SetProgress(save.progress);
                // An acceptedDay of 0 or less means the quest was never accepted, so its deadline
                // is left as it is.
                if (save.acceptedDay > 0)
                {
                    match.SetDeadline(save.acceptedDay, save.deadlineDay);
                }
                // Reward items that cannot be resolved are dropped, but the coins and the other
                // items of the stored roll are kept.
                if (save.rewardRolled)
                {
                    List<QuestRewardItemRoll> rewards = new List<QuestRewardItemRoll>();
                    if (save.rewardItems != null)
                    {
                        for (int j = 0; j < save.rewardItems.Count; j++)
                        {
                            RunSaveItemStack stack = save.rewardItems[j];
                            if (stack == null || stack.amount <= 0) continue;
                            ItemDefinition resolved = RunSaveService.ResolveItemForStack(
                                itemCatalog, stack.itemId, stack.genome);
                            if (resolved == null)
                            {
                                Debug.LogWarning(
                                    $"[QuestSystem] 任务 '{save.questId}' 的奖励物品 '{stack.itemId}' 无法解析，已跳过。",
                                    this);
                                continue;
                            }
                            rewards.Add(new QuestRewardItemRoll(resolved, stack.amount));
                        }
                    }
                    match.RestoreRolledReward(save.rewardCoins, rewards);
                }
                else if (save.acceptedDay > 0 &&
                         (match.State == QuestState.Active || match.State == QuestState.ReadyToClaim))
                {
                    // An accepted quest that was saved without a roll gets a fresh roll, so a
                    // claimable quest always has a reward.
                    match.RollRewardIfNeeded();
                }
            }
            // Binding the inventory after the restore lets restored active collection quests pick
            // up new items.
            ResolveInventory();
            Changed?.Invoke();
        }

        /// <summary>
        /// The search runs only while no inventory is set, and it repeats on every call until one
        /// is found. The inventory must be on the same GameObject as a CharacterHealth belonging to
        /// the Player faction.
        /// </summary>
        private void ResolveInventory()
        {
            if (playerInventory == null)
            {
                CharacterInventory[] inventories = FindObjectsOfType<CharacterInventory>();
                for (int i = 0; i < inventories.Length; i++)
                {
                    CharacterHealth health = inventories[i].GetComponent<CharacterHealth>();
                    if (health != null && health.Faction == CombatFaction.Player)
                    {
                        playerInventory = inventories[i];
                        break;
                    }
                }
            }

            BindInventoryChanges(playerInventory);
        }

        /// <summary>
        /// Calling it again with the same inventory does nothing, which avoids a double
        /// subscription that would count each pickup twice. Passing null only unhooks.
        /// </summary>
        private void BindInventoryChanges(CharacterInventory inventory)
        {
            if (subscribedInventory == inventory)
            {
                return;
            }
            if (subscribedInventory != null)
            {
                subscribedInventory.ItemAcquired -= HandleItemAcquired;
            }
            subscribedInventory = inventory;
            if (subscribedInventory != null)
            {
                subscribedInventory.ItemAcquired += HandleItemAcquired;
            }
        }
    }
}
