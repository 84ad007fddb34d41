/*
 * Relays completed tutorial targets from any caller to subscribers of one static event, passing
 * the target type with an optional transform and item.
 */
using System;
using UnityEngine;
using Fenberio.Inventory;

namespace Fenberio.Tutorials
{
    public static class TutorialDialogueTargetEventBus
    {
        public static event Action<TutorialDialogueTargetType, Transform, ItemDefinition> TargetCompleted;

        public static void Report(
            TutorialDialogueTargetType targetType,
            Transform targetObject = null,
            ItemDefinition targetItem = null)
        {
            // None reports are dropped here, so subscribers never receive them.
            if (targetType == TutorialDialogueTargetType.None)
            {
                return;
            }

            TargetCompleted?.Invoke(targetType, targetObject, targetItem);
        }

        /// <summary>
        /// Runs before the first scene loads and clears every handler, so subscribers from an
        /// earlier play session are dropped even when the domain is not reloaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStaticState()
        {
            TargetCompleted = null;
        }
    }
}
