/*
 * Lists what a tutorial dialogue can point the player at: a general Transform or UI target,
 * specific hotbar slots, sections of the plant details panel, first-night spawn points,
 * automatic-action indicators, and parts of the hybridization screen.
 */
using System;
using Fenberio.Farming;
using Fenberio.Gameplay;
using Fenberio.Inventory;
using Fenberio.UI;
using Fenberio.World;
using UnityEngine;
namespace Fenberio.Tutorials
{
    /// <summary>教程对话焦点的查看类型。</summary>
    [Serializable]
    public enum TutorialDialogueFocusType
    {
        None,
        Transform,
        Ui,
        Reset,
        FiveDayCalendar,
        PrepayButton,
        SelectedSeedHotbarSlot,
        WaterItemHotbarSlot,
        FertilizerHotbarSlot,
        WeaponHotbarSlot,
        PlantDetailsRange,
        PlantDetailsTrigger,
        PlantDetailsEffect,
        PlantDetailsEnemyEffect,
        PlantDetailsFriendlyEffect,
        PlantDetailsHealth,
        PlantDetailsGrowth,
        /// <summary>
        /// The combined values highlight two or all sections of the plant details panel together
        /// rather than one.
        /// </summary>
        PlantDetailsRangeAndTrigger,
        PlantDetailsRangeAndEffect,
        PlantDetailsTriggerAndEffect,
        PlantDetailsAllParts,
        FirstNightCurrentSpawnPoint,
        FirstNightSpawnPointTour,
        HybridAllocationSliders,
        HybridizationLever,
        CurrentWildPlant,
        /// <summary>
        /// These pair the all-parts view with the health or growth section.
        /// </summary>
        PlantDetailsAllPartsHealth,
        PlantDetailsAllPartsGrowth,
        AutoMatureWildPlantIndicator,
        AutoHybridizationHudEntry,
        AutoPlantingPreview,
        AutoFertilizerTarget,
        AutoHybridizationWorkspace,
        HybridParentPartDetails,
        HybridAllSliders,
        HybridAllSlidersAndProbabilities,
        PlantDetailsEntirePanel,
        HybridConfiguredResultSliders,
        HybridParentRangeDetails,
        HybridParentTriggerDetails,
        HybridParentEffectDetails,
        HybridTutorialParentSeedStorageSlots,
        HybridParentEffectProbabilities,
        HybridParentTriggerProbabilities,
        HybridParentRangeProbabilities,
        HybridParentEffectDetailsAndProbabilities,
        HybridParentTriggerDetailsAndProbabilities,
        HybridParentRangeDetailsAndProbabilities,
        /// <summary>
        /// Unity saves serialized enum fields by their integer value, so an entry inserted before
        /// this one would shift every later value in saved tutorial data.
        /// </summary>
        HybridRightEffectDetailsProbabilityAndSlider
    }
}
