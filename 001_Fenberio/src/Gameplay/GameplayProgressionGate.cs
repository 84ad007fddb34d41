/*
 * Tracks the set of owner ids that block progression. The gate is blocked while any id remains,
 * and Changed reports the new state only when an add or remove actually changes the set.
 */
using System;
using System.Collections.Generic;

namespace Fenberio.Gameplay
{
    public static class GameplayProgressionGate
    {
        private static readonly HashSet<string> Blockers = new(StringComparer.Ordinal);

        public static event Action<bool> Changed;
        public static bool IsBlocked => Blockers.Count > 0;

        public static void SetBlocked(string ownerId, bool blocked)
        {
            if (string.IsNullOrWhiteSpace(ownerId)) return;
            if (blocked ? Blockers.Add(ownerId) : Blockers.Remove(ownerId)) Changed?.Invoke(IsBlocked);
        }

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetState()
        {
            Blockers.Clear();
            Changed = null;
        }
    }
}
