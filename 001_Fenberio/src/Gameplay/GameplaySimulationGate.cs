/*
 * Two gates built on sets of owner ids. GameplaySimulationGate is blocked while any owner is
 * registered, reports changes through Changed, and applies the block only to the Plant and Enemy
 * factions. GameplayFertilizerGate keeps the same kind of set without any event. Both ignore blank
 * ids and empty their sets at subsystem registration.
 */
using System;
using System.Collections.Generic;
using Fenberio.Combat;

namespace Fenberio.Gameplay
{
    public static class GameplaySimulationGate
    {
        private static readonly HashSet<string> Blockers = new(StringComparer.Ordinal);

        public static event Action<bool> Changed;

        public static bool IsBlocked => Blockers.Count > 0;
        /// <summary>
        /// Other factions are never blocked here, even while owners are registered.
        /// </summary>
        public static bool IsBlockedFor(CombatFaction faction) =>
            IsBlocked && (faction == CombatFaction.Plant || faction == CombatFaction.Enemy);

        public static void SetBlocked(string ownerId, bool blocked)
        {
            if (string.IsNullOrWhiteSpace(ownerId)) return;
            // Adding an id twice or removing an absent one changes nothing and raises no event.
            if (blocked ? Blockers.Add(ownerId) : Blockers.Remove(ownerId)) Changed?.Invoke(IsBlocked);
        }

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetState()
        {
            Blockers.Clear();
            Changed = null;
        }
    }

    public static class GameplayFertilizerGate
    {
        private static readonly HashSet<string> Blockers = new(StringComparer.Ordinal);

        public static bool IsBlocked => Blockers.Count > 0;

        public static void SetBlocked(string ownerId, bool blocked)
        {
            if (string.IsNullOrWhiteSpace(ownerId)) return;
            if (blocked) Blockers.Add(ownerId);
            else Blockers.Remove(ownerId);
        }

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetState()
        {
            Blockers.Clear();
        }
    }
}
