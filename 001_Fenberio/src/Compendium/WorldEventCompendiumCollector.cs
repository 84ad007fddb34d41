/*
 * Unlocks the Event compendium entry for each world event as it starts, by handling
 * WorldEventSystem.EventStarted. The handler is removed at subsystem registration and added again
 * before the first scene loads, so only one copy stays subscribed.
 */
using Fenberio.Events;
using UnityEngine;

namespace Fenberio.Compendium
{
    /// <summary>世界事件开始时解锁对应 Compendium 条目。</summary>
    public static class WorldEventCompendiumCollector
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetRegistration()
        {
            WorldEventSystem.EventStarted -= HandleEventStarted;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Register()
        {
            EnsureRegistered();
        }

        public static void EnsureRegistered()
        {
            // Removing the handler before adding it makes repeated calls leave exactly one
            // subscription.
            WorldEventSystem.EventStarted -= HandleEventStarted;
            WorldEventSystem.EventStarted += HandleEventStarted;
        }

        public static bool Record(WorldEventDefinition definition)
        {
            // Returns true only when this call first unlocks the entry. It returns false for a
            // null definition, a blank id or an entry that is already unlocked.
            return definition != null && !string.IsNullOrWhiteSpace(definition.EventId) &&
                CompendiumUnlockService.Unlock(CompendiumCategory.Event, definition.EventId);
        }

        private static void HandleEventStarted(WorldEventDefinition definition, GameDate _)
        {
            Record(definition);
        }
    }
}
