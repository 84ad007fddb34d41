/*
 * Spawns one popup per positive reward from a harvest. Each popup is placed one popupStep further
 * along and starts its animation popupDelayStep later per slot. The base harvest takes the first
 * slot when it has coins, and bonus rolls follow in list order. The return value is the number of
 * popups spawned.
 */
using System.Collections.Generic;
using Fenberio.Inventory;
using UnityEngine;

// Converts a harvest breakdown into ordered reward popups.
namespace Fenberio.UI
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Plant Harvest Reward Popup Emitter")]
    public sealed class PlantHarvestRewardPopupEmitter : MonoBehaviour
    {
        [Header("Popup")]
        [SerializeField] private PlantHarvestRewardPopupView popupPrefab;
        [SerializeField] private Sprite baseHarvestIcon;
        [SerializeField] private string baseHarvestLabel = "收获";
        [SerializeField] private Color baseHarvestColor = new(1f, 0.84f, 0.27f, 1f);
        [SerializeField] private Color passiveRewardColor = new(1f, 0.96f, 0.52f, 1f);

        [Header("Composition Layout")]
        [SerializeField] private Vector3 popupStep = new(0f, 0.22f, 0f);
        [SerializeField, Min(0f)] private float popupDelayStep = 0.08f;

        public PlantHarvestRewardPopupView PopupPrefab { get { return popupPrefab; } }
        public Sprite BaseHarvestIcon { get { return baseHarvestIcon; } }
        public Vector3 PopupStep { get { return popupStep; } }
        public float PopupDelayStep { get { return popupDelayStep; } }

        /// <summary>
        /// Keeps a negative delay typed in the inspector from reaching Play.
        /// </summary>
        private void OnValidate()
        {
            popupDelayStep = Mathf.Max(0f, popupDelayStep);
        }

        public void Configure(PlantHarvestRewardPopupView authoredPopupPrefab, Sprite authoredBaseHarvestIcon)
        {
            popupPrefab = authoredPopupPrefab;
            baseHarvestIcon = authoredBaseHarvestIcon;
        }

        // Emits the base harvest first, then each bonus roll, one popup slot each.
        public int ShowBreakdown(Sprite plantIcon, int baseHarvestCoins, IReadOnlyList<HarvestBonusCoinRoll> passiveRewards)
        {
            // Nothing spawns outside play mode or without a prefab, and the method returns 0.
            if (!Application.isPlaying || popupPrefab == null)
                return 0;

            int slot = 0;

            // With no base coins, the first bonus popup takes slot 0.
            if (baseHarvestCoins > 0)
                Spawn(plantIcon != null ? plantIcon : baseHarvestIcon, baseHarvestLabel, baseHarvestCoins, baseHarvestColor, slot++);

            if (passiveRewards == null)
                return slot;

            for (int i = 0; i < passiveRewards.Count; i++)
            {
                HarvestBonusCoinRoll roll = passiveRewards[i];
                // Skipped rolls use no slot, so the popups stay evenly spaced without gaps.
                if (roll.Amount <= 0)
                    continue;

                ItemDefinition source = roll.SourceItem;
                // A roll with no source item falls back to the base harvest icon and the "幸运币"
                // label.
                Spawn(source != null ? source.Icon : baseHarvestIcon,
                    source != null ? source.DisplayName : "幸运币",
                    roll.Amount,
                    passiveRewardColor,
                    slot++);
            }
            return slot;
        }

        /// <summary>
        /// The popup is instantiated at a world position with no parent; index sets both its offset
        /// and its start delay.
        /// </summary>
        private void Spawn(Sprite icon, string source, int amount, Color color, int index)
        {
            Vector3 position = transform.position + popupStep * index;
            PlantHarvestRewardPopupView popup = Instantiate(popupPrefab, position, Quaternion.identity);
            popup.Play(icon, source, amount, color, popupDelayStep * index);
        }
    }
}
