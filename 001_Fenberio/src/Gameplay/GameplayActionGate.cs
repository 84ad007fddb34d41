/*
 * Combines restriction masks, one per owner, into a single set of allowed gameplay actions.
 * AllowedActions starts from All and ANDs in every stored mask. Allows also requires
 * GameplayInputGate to accept input. Changed fires only when a stored mask actually changes or is
 * removed.
 */
using System;
using System.Collections.Generic;

namespace Fenberio.Gameplay
{
    public static class GameplayActionGate
    {
        private static readonly Dictionary<string, GameplayAction> Masks = new(StringComparer.Ordinal);

        public static event Action Changed;

        public static GameplayAction AllowedActions
        {
            get
            {
                var allowed = GameplayAction.All;
                foreach (GameplayAction mask in Masks.Values)
                    allowed &= mask;
                return allowed;
            }
        }

        /// <summary>
        /// Every bit of the requested action must be allowed, so a combined flag passes only if all
        /// of its parts do.
        /// </summary>
        public static bool Allows(GameplayAction action) =>
            GameplayInputGate.AllowsGameplayInput && (AllowedActions & action) == action;

        public static bool AllowsIgnoringTimePause(GameplayAction action) =>
            GameplayInputGate.AllowsGameplayInputIgnoringTimePause && (AllowedActions & action) == action;

        public static void SetMask(string ownerId, GameplayAction mask)
        {
            if (string.IsNullOrWhiteSpace(ownerId)) return;
            if (Masks.TryGetValue(ownerId, out GameplayAction existing) && existing == mask) return;
            Masks[ownerId] = mask;
            Changed?.Invoke();
        }

        public static void ClearMask(string ownerId)
        {
            if (string.IsNullOrWhiteSpace(ownerId) || !Masks.Remove(ownerId)) return;
            Changed?.Invoke();
        }

        /// <summary>
        /// Runs at Unity subsystem registration and empties the static masks and subscribers, so
        /// nothing carries over into a new play session.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetState()
        {
            Masks.Clear();
            Changed = null;
        }
    }
}
