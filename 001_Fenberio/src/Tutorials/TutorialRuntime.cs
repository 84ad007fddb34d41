/*
 * Holds tutorial runtime helpers: a static gate where each tutorial owner registers its gameplay
 * restrictions, a coroutine that opens a chest and picks up its rewards on the player's behalf,
 * and a plain holder for values that steps of one run pass along. The gate keeps one entry per
 * owner id, and its queries combine every entry, so any one owner can block an action. The chest
 * helper listens for the chest's spawn events during its normal interaction and reports success
 * through a callback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Fenberio.Events;
using Fenberio.Farming;
using Fenberio.Gameplay;
using Fenberio.Inventory;
using Fenberio.World;
using UnityEngine;

namespace Fenberio.Tutorials
{
    public static class TutorialSecondaryInteractionGate
    {
        /// <summary>
        /// Any registered owner, whatever its settings, counts as an active tutorial.
        /// </summary>
        public static bool IsTutorialActive { get { return Restrictions.Count > 0; } }

        public static bool AllowsSecondaryInteraction
        {
            get
            {
                // With no owners the loop is empty and interaction is allowed; otherwise every
                // owner must have a dialogue target or free activity.
                foreach (Restriction restriction in Restrictions.Values)
                {
                    if (!restriction.AllowsInteraction)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        public static bool AllowsConfiguredAction(GameplayAction action)
        {
            // With no owners nothing counts as configured, so the answer is false rather than
            // true.
            if (Restrictions.Count == 0 || action == GameplayAction.None)
            {
                return false;
            }
            foreach (Restriction restriction in Restrictions.Values)
            {
                // Each owner must allow all the requested bits: asking for Movement together with
                // Camera fails if any owner allows Movement alone.
                if ((restriction.AllowedActions & action) != action)
                {
                    return false;
                }
            }
            return true;
        }

        public static bool AllowsConfiguredHotbarSelection
        {
            get
            {
                if (Restrictions.Count == 0)
                {
                    return false;
                }
                foreach (Restriction restriction in Restrictions.Values)
                {
                    // An owner allows hotbar selection if it allows Inventory or if its current
                    // dialogue target needs a selected hotbar item.
                    if ((restriction.AllowedActions & GameplayAction.Inventory) != GameplayAction.Inventory
                        && !TargetRequiresHotbarSelection(restriction.DialogueTargetType))
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        public static bool TargetRequiresHotbarSelection(TutorialDialogueTargetType targetType)
        {
            return targetType == TutorialDialogueTargetType.SelectHotbarItem
                || targetType == TutorialDialogueTargetType.PlantSeed
                || targetType == TutorialDialogueTargetType.WaterPlot
                || targetType == TutorialDialogueTargetType.FertilizePlant
                || targetType == TutorialDialogueTargetType.EquipWeapon;
        }

        public static void SetState(string ownerId, bool hasDialogueTarget, bool freeActivity, GameplayAction allowedActions = GameplayAction.None,
            TutorialDialogueTargetType dialogueTargetType = TutorialDialogueTargetType.None)
        {
            if (string.IsNullOrWhiteSpace(ownerId)) return;
            // Replaces the owner's whole entry; the setters below read the existing entry so they
            // change one field and keep the rest.
            Restrictions[ownerId] = new Restriction(hasDialogueTarget, freeActivity, allowedActions, dialogueTargetType);
        }

        public static void SetDialogueTarget(string ownerId, bool hasTarget, TutorialDialogueTargetType targetType = TutorialDialogueTargetType.None)
        {
            if (string.IsNullOrWhiteSpace(ownerId)) return;
            // For an owner that has no entry yet, the missing fields default to false and None.
            bool freeActivity = Restrictions.TryGetValue(ownerId, out Restriction existing) && existing.FreeActivity;
            GameplayAction allowedActions = Restrictions.TryGetValue(ownerId, out existing) ? existing.AllowedActions : GameplayAction.None;
            SetState(ownerId, hasTarget, freeActivity, allowedActions, hasTarget ? targetType : TutorialDialogueTargetType.None);
        }

        public static void SetFreeActivity(string ownerId, bool freeActivity)
        {
            if (string.IsNullOrWhiteSpace(ownerId)) return;
            bool hasDialogueTarget = Restrictions.TryGetValue(ownerId, out Restriction existing) && existing.HasDialogueTarget;
            GameplayAction allowedActions = Restrictions.TryGetValue(ownerId, out existing) ? existing.AllowedActions : GameplayAction.None;
            TutorialDialogueTargetType dialogueTargetType = Restrictions.TryGetValue(ownerId, out existing)
                ? existing.DialogueTargetType
                : TutorialDialogueTargetType.None;
            SetState(ownerId, hasDialogueTarget, freeActivity, allowedActions, dialogueTargetType);
        }

        public static void SetAllowedActions(string ownerId, GameplayAction allowedActions)
        {
            if (string.IsNullOrWhiteSpace(ownerId)) return;
            bool hasDialogueTarget = Restrictions.TryGetValue(ownerId, out Restriction existing) && existing.HasDialogueTarget;
            bool freeActivity = Restrictions.TryGetValue(ownerId, out existing) && existing.FreeActivity;
            TutorialDialogueTargetType dialogueTargetType = Restrictions.TryGetValue(ownerId, out existing)
                ? existing.DialogueTargetType
                : TutorialDialogueTargetType.None;
            SetState(ownerId, hasDialogueTarget, freeActivity, allowedActions, dialogueTargetType);
        }

        public static void Clear(string ownerId)
        {
            if (string.IsNullOrWhiteSpace(ownerId)) return;
            Restrictions.Remove(ownerId);
        }

        /// <summary>
        /// Runs at subsystem registration before the first scene loads, so owners left over from an
        /// earlier play session do not carry over when static fields survive.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetState() { Restrictions.Clear(); }

        /// <summary>
        /// Ordinal comparison, so owner ids match case-sensitively.
        /// </summary>
        private static readonly Dictionary<string, Restriction> Restrictions = new Dictionary<string, Restriction>(StringComparer.Ordinal);
        private readonly struct Restriction
        {
            public Restriction(bool hasDialogueTarget, bool freeActivity, GameplayAction allowedActions,
                TutorialDialogueTargetType dialogueTargetType)
            { HasDialogueTarget = hasDialogueTarget; FreeActivity = freeActivity; AllowedActions = allowedActions; DialogueTargetType = hasDialogueTarget ? dialogueTargetType : TutorialDialogueTargetType.None; }
            public bool HasDialogueTarget { get; }
            public bool FreeActivity { get; }
            public GameplayAction AllowedActions { get; }
            public TutorialDialogueTargetType DialogueTargetType { get; }
            public bool AllowsInteraction => HasDialogueTarget || FreeActivity;
        }
    }

    /// <summary>
    /// Tutorial-only helper that opens a chest and immediately collects
    /// its reward pickups without an interaction prompt.
    /// </summary>
    public static class TutorialSkipInitialChestRewardGrant
    {
        /// <summary>
        /// Measured in real time, so a paused or slowed time scale does not stretch the wait.
        /// </summary>
        private const float RewardSpawnTimeout = 4f;

        /// <summary>
        /// Opens the chest through its normal interaction, then collects
        /// every reward pickup it spawns until the rewards are reported or the timeout passes.
        /// </summary>
        public static IEnumerator OpenAndCollect(TreasureChest chest, GameObject player,
            Action<bool> completed = null)
        {
            // Missing chest or player reports failure at once; an already opened chest reports
            // success without collecting anything.
            if (chest == null || player == null)
            {
                completed?.Invoke(false);
                yield break;
            }

            if (chest.IsOpened)
            {
                completed?.Invoke(true);
                yield break;
            }

            bool rewardsSpawned = false;
            bool allRewardsCollected = true;
            // The handlers are attached before Interact, so pickups spawned during the interaction
            // call itself are still collected.
            chest.RewardPickupSpawned += HandleRewardPickupSpawned;
            chest.RewardsSpawned += HandleRewardsSpawned;
            bool interactionAccepted = false;
            try
            {
                // Use the same open path as a normal chest interaction.
                interactionAccepted = chest.Interact(player);

                // Wait until the chest reports its rewards, collecting each pickup as it appears.
                float waitUntil = Time.realtimeSinceStartup + RewardSpawnTimeout;
                // A rejected interaction skips the wait; otherwise it waits until the chest
                // reports its rewards, the chest is destroyed, or four seconds pass.
                while (interactionAccepted && !rewardsSpawned && chest != null && Time.realtimeSinceStartup < waitUntil)
                {
                    yield return null;
                }
            }
            finally
            {
                // The finally block detaches both handlers when the loop ends or the iterator is
                // disposed early, as long as the chest still exists.
                if (chest != null)
                {
                    chest.RewardPickupSpawned -= HandleRewardPickupSpawned;
                    chest.RewardsSpawned -= HandleRewardsSpawned;
                }
            }

            // Success needs an accepted interaction, a rewards report before the timeout, and no
            // pickup that failed to collect.
            completed?.Invoke(interactionAccepted && rewardsSpawned && allRewardsCollected);

            void HandleRewardPickupSpawned(WorldPickup pickup)
            {
                // Null pickups are ignored; a pickup the player cannot collect marks the whole
                // grant as failed.
                if (pickup == null || pickup.TryCollect(player))
                {
                    return;
                }

                allRewardsCollected = false;
            }

            void HandleRewardsSpawned(int scrollsDropped, int seedsDropped)
            {
                rewardsSpawned = true;
            }
        }
    }

    /// <summary>
    /// Lightweight state shared by tutorial steps inside one tutorial run.
    /// It is intentionally not a manager and does not control flow.
    /// </summary>
    public sealed class TutorialRunState
    {
        public ItemDefinition SelectedSeed { get; set; }
        public FarmPlot PlantedPlot { get; set; }
        public PlantInstance PlantedPlant { get; set; }
        public WaterPond SelectedPond { get; set; }

        /// <summary>
        /// Resets all four values for a new run.
        /// </summary>
        public void Clear()
        {
            SelectedSeed = null;
            PlantedPlot = null;
            PlantedPlant = null;
            SelectedPond = null;
        }
    }
}
