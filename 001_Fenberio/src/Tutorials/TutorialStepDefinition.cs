/*
 * Holds the enums a tutorial step is configured with: whether world time keeps running during its
 * dialogue, how the dialogue advances, and which player event the dialogue waits for.
 */
using System;
using Fenberio.Farming;
using Fenberio.UI;
using UnityEngine;
namespace Fenberio.Tutorials
{
    /// <summary>教程对话后继续还是暂停世界逻辑。</summary>
    [Serializable]
    public enum TutorialTimeMode
    {
        Continue,
        PauseWorldProgression
    }
    /// <summary>教程对话框的推进方式。</summary>
    [Serializable]
    public enum TutorialDialogueAdvanceMode
    {
        LeftClick,
        Automatic
    }
    /// <summary>教程对话指向的具体事件。</summary>
    [Serializable]
    public enum TutorialDialogueTargetType
    {
        None,
        InteractWithObject,
        ViewObjectDetails,
        DismissObjectDetails,
        GatherObject,
        CollectDroppedItem,
        FreeHotbarSlot,
        SelectHotbarItem,
        PlantSeed,
        CollectWater,
        WaterPlot,
        FertilizePlant,
        HarvestPlant,
        CollectDistinctSeeds,
        DepositToStorage,
        ConfigureHybridParents,
        StartHybridization,
        CollectHybridResults,
        ViewDroppedItem,
        EquipWeapon,
        DragHybridAllocationSlider,
        ReachArrivalArea,
        /// <summary>
        /// The Auto and Queue values name drag-based or queued versions of actions listed above,
        /// such as planting, fertilizing, gathering and picking up.
        /// </summary>
        AutoPlantFromWildIndicator,
        AutoPlantFromSeedDrag,
        AutoFertilizeFromDrag,
        OpenHybridizationFromHud,
        QueueAutomaticGather,
        QueueAutomaticInteraction,
        QueueAutomaticPickup,
        AutoSellFromDrag,
        AutoOfferToWellFromDrag,
        AutoExchangeWithRiverGodFromDrag,
        AutoPlaceToolFromDrag,
        AutomaticWateringCompleted,
        OpenHybridization,
        ClickHybridAttackRecommendation,
        /// <summary>
        /// Unity stores these serialized values as integers, so inserting a value earlier would
        /// shift every later value in saved step data.
        /// </summary>
        DragRightHybridEffectSliderToThree
    }

}
