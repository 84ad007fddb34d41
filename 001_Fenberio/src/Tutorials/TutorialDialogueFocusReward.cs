/*
 * Holds a serializable pairing of a dialogue focus type with an item and a count, set in the Unity
 * inspector or through the three-argument constructor; the count is clamped to at least one both
 * when read and when constructed.
 */
using System;
using UnityEngine;
using Fenberio.Inventory;

namespace Fenberio.Tutorials
{
    [Serializable]
    public sealed class TutorialDialogueFocusReward
    {
        [SerializeField] private TutorialDialogueFocusType focusType;
        [SerializeField] private ItemDefinition item;
        [SerializeField] private int amount = 1;

        public TutorialDialogueFocusType FocusType => focusType;
        public ItemDefinition Item => item;
        /// <summary>
        /// The serialized field can still be edited below one, so a stored 0 or -3 reads as 1.
        /// </summary>
        public int Amount => Mathf.Max(1, amount);
        /// <summary>
        /// Needs both a focus type other than None and an assigned item.
        /// </summary>
        public bool IsValid => focusType != TutorialDialogueFocusType.None && item != null;

        public TutorialDialogueFocusReward()
        {
        }

        public TutorialDialogueFocusReward(TutorialDialogueFocusType triggerFocusType, ItemDefinition rewardItem, int rewardAmount)
        {
            focusType = triggerFocusType;
            item = rewardItem;
            amount = Mathf.Max(1, rewardAmount);
        }
    }
}
