/*
 * After a manual watering, waters extra dry farm plots chosen at random, as many as the
 * inventory's auxiliary equipment grants. Candidates are active, water-accepting, dry plots other
 * than the source plot, and each is drawn at most once. Each draw costs one full watering-can
 * charge, or else one water item, and the loop stops as soon as neither is available.
 */
using System.Collections.Generic;
using Fenberio.Inventory;
using UnityEngine;

namespace Fenberio.Farming
{
    /// <summary>
    /// Applies one plot's completed manual watering to random dry farm plots.
    /// </summary>
    public static class PassiveWateringEffect
    {
        /// <summary>
        /// A plot counts as dry at or below this water level. A watering also counts as applied
        /// only when it adds more than this.
        /// </summary>
        private const float DryThreshold = 0.0001f;

        public static int ApplyFromInventory(CharacterInventory inventory, FarmPlot sourcePlot, ItemDefinition waterItem, CharacterToolEquipment equipment = null)
        {
            // Each call searches the scene for FarmPlot objects, and FindObjectsOfType skips
            // inactive ones.
            return ApplyFromInventory(inventory, sourcePlot, waterItem, Object.FindObjectsOfType<FarmPlot>(), equipment);
        }

        public static int ApplyFromInventory(CharacterInventory inventory, FarmPlot sourcePlot, ItemDefinition waterItem, IReadOnlyList<FarmPlot> plots, CharacterToolEquipment equipment = null)
        {
            int requestedPlots = AuxiliaryEquipmentEffects.Resolve(inventory).AdditionalDryPlotsPerWatering;
            // When the equipment grants no extra plots, 0 is returned without checking any plot.
            if (requestedPlots <= 0) return 0;
            return Apply(inventory, sourcePlot, waterItem, requestedPlots, plots, equipment);
        }

        /// <summary>
        /// Hydrates random dry plots, consuming one Watering Can charge or one
        /// inventory water item per plot. Each hydrated plot is watered as
        /// a full watering of its own.
        /// </summary>
        public static int Apply(CharacterInventory inventory, FarmPlot sourcePlot, ItemDefinition waterItem, int requestedPlotCount, IReadOnlyList<FarmPlot> plots, CharacterToolEquipment equipment = null)
        {
            if (inventory == null || waterItem == null || waterItem.Kind != ItemKind.Water || requestedPlotCount <= 0 || plots == null) return 0;

            List<FarmPlot> candidates = new List<FarmPlot>();
            for (int index = 0; index < plots.Count; index++)
            {
                FarmPlot candidate = plots[index];
                if (candidate == null || candidate == sourcePlot || !candidate.isActiveAndEnabled || !candidate.CanReceiveWater) continue;
                if (candidate.CurrentWater > DryThreshold) continue;
                candidates.Add(candidate);
            }

            int watered = 0;
            // Draws are capped by the number of candidates. For example, 3 requested with 2 dry
            // plots gives 2 draws.
            int attempts = Mathf.Min(requestedPlotCount, candidates.Count);
            for (int index = 0; index < attempts; index++)
            {
                int selected = Random.Range(0, candidates.Count);
                FarmPlot target = candidates[selected];
                // Removing the drawn plot keeps it from being picked twice.
                candidates.RemoveAt(selected);
                // Water is paid for before the plot is watered. If a plot takes too little, the
                // water is still spent and that plot is not counted.
                if (!TryConsumeWater(inventory, waterItem, equipment)) break;
                float applied = target.AddWaterDrop();
                if (applied > DryThreshold)
                {
                    watered++;
                    equipment?.NotifyPlotWatered(target);
                }
            }
            return watered;
        }

        private static bool TryConsumeWater(CharacterInventory inventory, ItemDefinition waterItem, CharacterToolEquipment equipment)
        {
            // The can is used only while it holds at least one full charge, with a small tolerance
            // for float rounding. Otherwise one water item is taken from the inventory.
            if (equipment != null && equipment.HasWateringCan && equipment.CurrentWater >= 0.9999f)
            {
                equipment.SetWater(equipment.CurrentWater - 1f);
                return true;
            }
            return inventory != null && inventory.TryRemove(waterItem, 1);
        }
    }
}
