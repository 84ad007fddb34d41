/*
 * Turns tutorial dialogue focus types into the things the tutorial should highlight: on-screen
 * RectTransforms, world Transforms, or TMP text labels. Each lookup runs against the live scene on
 * every call, and nothing is cached. The Handles, HandlesUi, HandlesWorld and HandlesPlantDetails
 * predicates sort a type into a family. Callers then use ResolveWorld for world types, Resolve for
 * UI types and ResolveHighContrastTextTargets for probability labels. Searches use Unity's
 * FindObjectsOfType or GetComponentsInChildren with inactive objects included, then keep only
 * those active in the hierarchy, so the result reflects what is shown at that moment. Lists are
 * built through AddUnique, which drops nulls and repeats while keeping the first insertion order,
 * and missing panels usually give empty lists or null.
 */
using System.Collections.Generic;
using Fenberio.Farming.Hybridization;
using Fenberio.Exploration;
using Fenberio.Farming;
using Fenberio.Inventory;
using Fenberio.UI;
using Fenberio.World;
using TMPro;
using UnityEngine;

namespace Fenberio.Tutorials
{
    /// <summary>
    /// Resolves representations that exist only while the relevant UI or world object is visible.
    /// </summary>
    public static class TutorialDialogueDynamicFocusResolver
    {
        /// <summary>
        /// True when either the UI or the world family claims the type. A type outside both
        /// families has no dynamic target in this resolver.
        /// </summary>
        public static bool Handles(TutorialDialogueFocusType type)
        {
            return HandlesUi(type) || HandlesWorld(type);
        }

        /// <summary>
        /// Membership list for the types that Resolve turns into RectTransforms. A new UI focus
        /// type needs an entry here and a branch in Resolve or ResolveSingle; otherwise
        /// ResolveSingle hits its default and Resolve returns an empty list.
        /// </summary>
        public static bool HandlesUi(TutorialDialogueFocusType type)
        {
            return type == TutorialDialogueFocusType.FiveDayCalendar
                || type == TutorialDialogueFocusType.PrepayButton
                || type == TutorialDialogueFocusType.SelectedSeedHotbarSlot
                || type == TutorialDialogueFocusType.WaterItemHotbarSlot
                || type == TutorialDialogueFocusType.FertilizerHotbarSlot
                || type == TutorialDialogueFocusType.WeaponHotbarSlot
                || IsPlantPartCombination(type)
                || type == TutorialDialogueFocusType.PlantDetailsRange
                || type == TutorialDialogueFocusType.PlantDetailsTrigger
                || type == TutorialDialogueFocusType.PlantDetailsEffect
                || type == TutorialDialogueFocusType.PlantDetailsEnemyEffect
                || type == TutorialDialogueFocusType.PlantDetailsFriendlyEffect
                || type == TutorialDialogueFocusType.PlantDetailsHealth
                || type == TutorialDialogueFocusType.PlantDetailsGrowth
                || type == TutorialDialogueFocusType.PlantDetailsAllPartsHealth
                || type == TutorialDialogueFocusType.PlantDetailsAllPartsGrowth
                || type == TutorialDialogueFocusType.PlantDetailsEntirePanel
                || type == TutorialDialogueFocusType.HybridizationLever
                || type == TutorialDialogueFocusType.AutoHybridizationHudEntry
                || type == TutorialDialogueFocusType.AutoHybridizationWorkspace
                || IsHybridParentPartDetailsFocus(type)
                || type == TutorialDialogueFocusType.HybridAllocationSliders
                || type == TutorialDialogueFocusType.HybridAllSliders
                || type == TutorialDialogueFocusType.HybridAllSlidersAndProbabilities
                || type == TutorialDialogueFocusType.HybridConfiguredResultSliders
                || IsHybridParentDetailsAndProbabilityFocus(type)
                || type == TutorialDialogueFocusType.HybridRightEffectDetailsProbabilityAndSlider
                || IsHybridParentProbabilityOnlyFocus(type)
                || type == TutorialDialogueFocusType.HybridTutorialParentSeedStorageSlots;
        }

        /// <summary>
        /// Subset of UI types whose targets live in the world hover details panel, either single
        /// anchors, part combinations, per-part stats or the whole panel.
        /// </summary>
        public static bool HandlesPlantDetails(TutorialDialogueFocusType type)
        {
            // The range test depends on the numeric order of the enum: every member declared
            // between PlantDetailsRange and PlantDetailsGrowth passes, so reordering or inserting
            // enum members changes what this accepts.
            return (type >= TutorialDialogueFocusType.PlantDetailsRange && type <= TutorialDialogueFocusType.PlantDetailsGrowth)
                || IsPlantPartCombination(type)
                || type == TutorialDialogueFocusType.PlantDetailsAllPartsHealth
                || type == TutorialDialogueFocusType.PlantDetailsAllPartsGrowth
                || type == TutorialDialogueFocusType.PlantDetailsEntirePanel;
        }

        /// <summary>
        /// World types are resolved by ResolveWorld to a plain Transform rather than by Resolve,
        /// since they point at scene objects, not UI rects.
        /// </summary>
        public static bool HandlesWorld(TutorialDialogueFocusType type)
        {
            return type == TutorialDialogueFocusType.FirstNightCurrentSpawnPoint
                || type == TutorialDialogueFocusType.FirstNightSpawnPointTour
                || type == TutorialDialogueFocusType.CurrentWildPlant
                || type == TutorialDialogueFocusType.AutoMatureWildPlantIndicator
                || type == TutorialDialogueFocusType.AutoPlantingPreview
                || type == TutorialDialogueFocusType.AutoFertilizerTarget;
        }

        /// <summary>
        /// Returns a single world Transform or null. Both first-night spawn types read the same
        /// property of the defense step. A type outside HandlesWorld falls to the default and gives
        /// null.
        /// </summary>
        public static Transform ResolveWorld(TutorialDialogueFocusType type, TutorialStepBehaviour owner)
        {
            switch (type)
            {
                case TutorialDialogueFocusType.FirstNightCurrentSpawnPoint:
                case TutorialDialogueFocusType.FirstNightSpawnPointTour:
                    // The `as` cast gives null when the owning step is some other step type, and
                    // the null-conditional then returns null instead of throwing.
                    return (owner as TutorialFirstNightDefenseStep)?.CurrentSpawnFocusTarget;
                case TutorialDialogueFocusType.CurrentWildPlant:
                    return (owner as TutorialPlantChoiceStep)?.CurrentWildPlantFocusTarget;
                case TutorialDialogueFocusType.AutoMatureWildPlantIndicator:
                    return ResolveMatureWildPlantIndicator();
                case TutorialDialogueFocusType.AutoPlantingPreview:
                    // Names are tried in the order given, so an active queued preview wins over
                    // either drag preview even when a drag preview also exists.
                    return ResolveNamedActiveWorldTarget("Queued Plant Preview", "Wild Plant Drag Preview", "Plant Drag Preview");
                case TutorialDialogueFocusType.AutoFertilizerTarget:
                    return ResolveFertilizerTarget();
                default:
                    return null;
            }
        }

        /// <summary>
        /// Dispatches multi-target types to their own builders first, in a fixed order. Anything
        /// left over goes to ResolveSingle, whose one result, if any, is wrapped in a list. Order
        /// matters only where families overlap; each branch tests a disjoint set of types.
        /// </summary>
        public static IReadOnlyList<RectTransform> Resolve(
            TutorialDialogueFocusType type,
            TutorialStepContext context,
            TutorialStepBehaviour owner,
            TutorialDialoguePage page)
        {
            // The three part anchors come from whichever hover details view is visible. With none
            // visible all three are null, AddUnique drops them, and the result is an empty list.
            if (IsPlantPartCombination(type))
            {
                WorldHoverDetailsView details = FindVisible<WorldHoverDetailsView>();
                return ResolvePlantPartCombination(
                    type,
                    details?.TutorialRangeFocusTarget,
                    details?.TutorialTriggerFocusTarget,
                    details?.TutorialEffectFocusTarget);
            }

            // Both allocation-slider types highlight the same set: every active allocation slider
            // under the visible hybridization panel.
            if (type == TutorialDialogueFocusType.HybridAllocationSliders
                || type == TutorialDialogueFocusType.HybridAllSliders)
            {
                return ResolveHybridAllocationSliders(FindVisible<PlantHybridizationPanel>());
            }

            if (type == TutorialDialogueFocusType.HybridAllSlidersAndProbabilities)
            {
                return ResolveHybridAllSlidersAndProbabilities(FindVisible<PlantHybridizationPanel>());
            }

            // Only the four pure-details types are handled here. The DetailsAndProbabilities
            // variants also belong to IsHybridParentPartDetailsFocus, but they are routed below to
            // the builder that adds probability labels as well.
            if (type == TutorialDialogueFocusType.HybridParentPartDetails
                || type == TutorialDialogueFocusType.HybridParentRangeDetails
                || type == TutorialDialogueFocusType.HybridParentTriggerDetails
                || type == TutorialDialogueFocusType.HybridParentEffectDetails)
            {
                return ResolveHybridParentPartDetails(FindVisible<PlantHybridizationPanel>(), type);
            }

            if (type == TutorialDialogueFocusType.HybridTutorialParentSeedStorageSlots)
            {
                // The storage step provides the configured parent seeds. For any other owner the
                // cast gives null, and only the panel's seed input slots can be found.
                return ResolveTutorialStorageParentSeedSlots(owner as TutorialStorageHybridizationStep);
            }

            if (type == TutorialDialogueFocusType.HybridRightEffectDetailsProbabilityAndSlider)
            {
                return ResolveHybridRightEffectDetailsProbabilityAndSlider(FindVisible<PlantHybridizationPanel>());
            }

            if (IsHybridParentDetailsAndProbabilityFocus(type))
            {
                return ResolveHybridParentDetailsAndProbabilities(FindVisible<PlantHybridizationPanel>(), type);
            }

            if (IsHybridParentProbabilityOnlyFocus(type))
            {
                return ResolveHybridParentProbabilityTargets(FindVisible<PlantHybridizationPanel>(), type);
            }

            if (type == TutorialDialogueFocusType.HybridConfiguredResultSliders)
            {
                // Prefers the panel referenced by the step and falls back to the visible one. The
                // step is still required for the slider choice, so a non-storage owner yields an
                // empty list.
                TutorialStorageHybridizationStep step = owner as TutorialStorageHybridizationStep;
                return ResolveConfiguredHybridResultSliders(
                    step?.HybridizationPanel ?? FindVisible<PlantHybridizationPanel>(),
                    step);
            }

            // The boolean passed below picks health part stats when true and growth part stats
            // when false.
            if (type == TutorialDialogueFocusType.PlantDetailsAllPartsHealth
                || type == TutorialDialogueFocusType.PlantDetailsAllPartsGrowth)
            {
                WorldHoverDetailsView details = FindVisible<WorldHoverDetailsView>();
                return details != null
                    ? details.ResolveTutorialPartStatFocusTargets(
                        type == TutorialDialogueFocusType.PlantDetailsAllPartsHealth)
                    : new List<RectTransform>();
            }

            // Remaining types have at most one target. A null from ResolveSingle becomes an empty
            // list, so callers can iterate the result without a null check.
            List<RectTransform> targets = new List<RectTransform>(1);
            RectTransform target = ResolveSingle(type, context, owner, page);
            if (target != null)
            {
                targets.Add(target);
            }

            return targets;
        }

        /// <summary>
        /// Convenience overload that locates the visible hybridization panel itself before
        /// resolving labels.
        /// </summary>
        public static IReadOnlyList<TMP_Text> ResolveHighContrastTextTargets(TutorialDialogueFocusType type)
        {
            return ResolveHighContrastTextTargets(type, FindVisible<PlantHybridizationPanel>());
        }

        /// <summary>
        /// Returns the text labels to render in high contrast for the probability-related focus
        /// types. Every other type gets an empty list. The right-effect type is tested before the
        /// general parent-probability check, so it only yields the right column's label rather than
        /// both columns.
        /// </summary>
        public static IReadOnlyList<TMP_Text> ResolveHighContrastTextTargets(
            TutorialDialogueFocusType type,
            PlantHybridizationPanel panel)
        {
            if (type == TutorialDialogueFocusType.HybridAllSlidersAndProbabilities)
            {
                return ResolveHybridProbabilityLabels(panel);
            }

            if (type == TutorialDialogueFocusType.HybridRightEffectDetailsProbabilityAndSlider)
            {
                return ResolveHybridRightEffectProbabilityLabels(panel);
            }

            return HasHybridParentProbabilityFocus(type)
                ? ResolveHybridParentProbabilityLabels(panel, type)
                : new List<TMP_Text>();
        }

        /// <summary>
        /// Builds the rects for a two- or three-part combination, always in range, trigger, effect
        /// order. Repeats collapse: if range and trigger are the same RectTransform,
        /// RangeAndTrigger returns one entry. Any type not listed in the switch returns an empty
        /// list.
        /// </summary>
        public static IReadOnlyList<RectTransform> ResolvePlantPartCombination(
            TutorialDialogueFocusType type,
            RectTransform range,
            RectTransform trigger,
            RectTransform effect)
        {
            List<RectTransform> targets = new List<RectTransform>(3);
            switch (type)
            {
                case TutorialDialogueFocusType.PlantDetailsRangeAndTrigger:
                    AddUnique(targets, range);
                    AddUnique(targets, trigger);
                    break;
                case TutorialDialogueFocusType.PlantDetailsRangeAndEffect:
                    AddUnique(targets, range);
                    AddUnique(targets, effect);
                    break;
                case TutorialDialogueFocusType.PlantDetailsTriggerAndEffect:
                    AddUnique(targets, trigger);
                    AddUnique(targets, effect);
                    break;
                case TutorialDialogueFocusType.PlantDetailsAllParts:
                    AddUnique(targets, range);
                    AddUnique(targets, trigger);
                    AddUnique(targets, effect);
                    break;
            }

            return targets;
        }

        /// <summary>
        /// Resolves the single-target UI types, returning null when the needed view is not visible
        /// or not found.
        /// </summary>
        private static RectTransform ResolveSingle(
            TutorialDialogueFocusType type,
            TutorialStepContext context,
            TutorialStepBehaviour owner,
            TutorialDialoguePage page)
        {
            switch (type)
            {
                case TutorialDialogueFocusType.FiveDayCalendar:
                    // Highlights the whole calendar root; the cast yields null if its transform is
                    // not a RectTransform.
                    return FindVisible<FiveDayCalendarView>()?.transform as RectTransform;
                case TutorialDialogueFocusType.PrepayButton:
                    FiveDayCalendarView calendar = FindVisible<FiveDayCalendarView>();
                    // The prepay highlight falls back to the whole calendar when the calendar has
                    // no prepay target. It is null only when no calendar is visible.
                    return calendar != null
                        ? calendar.TutorialPrepayFocusTarget ?? calendar.transform as RectTransform
                        : null;
                case TutorialDialogueFocusType.SelectedSeedHotbarSlot:
                    // Item priority is the page's explicit target item, then the seed chosen in
                    // tutorial state. If neither is in the hotbar, ResolveHotbarItem falls back to
                    // the first Seed slot.
                    return ResolveHotbarItem(context, page?.TargetItem ?? context?.State?.SelectedSeed, ItemKind.Seed);
                case TutorialDialogueFocusType.WaterItemHotbarSlot:
                    // Same pattern for water: the page item first, then the selected pond's water
                    // item, with Water kind as the fallback.
                    return ResolveHotbarItem(context, page?.TargetItem ?? context?.State?.SelectedPond?.WaterItem, ItemKind.Water);
                case TutorialDialogueFocusType.FertilizerHotbarSlot:
                    // The fertilizer and weapon cases share CurrentHotbarFocusItem as second
                    // choice, so whatever the first-night step is currently focusing outranks its
                    // configured fertilizer or weapon item. Only the fallback ItemKind differs
                    // between the two cases.
                    return ResolveHotbarItem(
                        context,
                        page?.TargetItem
                            ?? (owner as TutorialFirstNightDefenseStep)?.CurrentHotbarFocusItem
                            ?? (owner as TutorialFirstNightDefenseStep)?.FertilizerItem,
                        ItemKind.Fertilizer);
                case TutorialDialogueFocusType.WeaponHotbarSlot:
                    return ResolveHotbarItem(
                        context,
                        page?.TargetItem
                            ?? (owner as TutorialFirstNightDefenseStep)?.CurrentHotbarFocusItem
                            ?? (owner as TutorialFirstNightDefenseStep)?.WeaponItem,
                        ItemKind.Weapon);
                case TutorialDialogueFocusType.PlantDetailsRange:
                    // Each plant-details type selects one anchor from the visible hover details
                    // view; the selector runs only when such a view exists.
                    return ResolveDetailsTarget((details) => details.TutorialRangeFocusTarget);
                case TutorialDialogueFocusType.PlantDetailsTrigger:
                    return ResolveDetailsTarget((details) => details.TutorialTriggerFocusTarget);
                case TutorialDialogueFocusType.PlantDetailsEffect:
                    return ResolveDetailsTarget((details) => details.TutorialEffectFocusTarget);
                case TutorialDialogueFocusType.PlantDetailsEnemyEffect:
                    return ResolveDetailsTarget((details) => details.TutorialEnemyEffectFocusTarget);
                case TutorialDialogueFocusType.PlantDetailsFriendlyEffect:
                    return ResolveDetailsTarget((details) => details.TutorialFriendlyEffectFocusTarget);
                case TutorialDialogueFocusType.PlantDetailsHealth:
                    return ResolveDetailsTarget((details) => details.TutorialHealthFocusTarget);
                case TutorialDialogueFocusType.PlantDetailsGrowth:
                    return ResolveDetailsTarget((details) => details.TutorialGrowthFocusTarget);
                case TutorialDialogueFocusType.PlantDetailsEntirePanel:
                    return ResolveDetailsTarget((details) => details.PanelRoot);
                case TutorialDialogueFocusType.HybridizationLever:
                    // Delegates to the public lever lookup, which also requires the lever itself
                    // to be active.
                    return ResolveHybridizationLever(FindVisible<PlantHybridizationPanel>());
                case TutorialDialogueFocusType.AutoHybridizationHudEntry:
                    return ResolveHybridizationHudEntry();
                case TutorialDialogueFocusType.AutoHybridizationWorkspace:
                    // Highlights the whole hybridization panel root when one is visible.
                    return FindVisible<PlantHybridizationPanel>()?.transform as RectTransform;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Finds the first active HUD entry button whose target is the hybridization panel.
        /// Inactive buttons are found by the search but skipped, so a hidden HUD yields null.
        /// </summary>
        private static RectTransform ResolveHybridizationHudEntry()
        {
            HudPanelEntryButton[] entries = Object.FindObjectsOfType<HudPanelEntryButton>(true);
            for (int index = 0; index < entries.Length; index++)
            {
                HudPanelEntryButton entry = entries[index];
                if (entry != null
                    && entry.gameObject.activeInHierarchy
                    && entry.Target == HudPanelEntryButton.PanelTarget.Hybridization)
                {
                    return entry.transform as RectTransform;
                }
            }

            return null;
        }

        /// <summary>
        /// Picks the mature, active wild plant nearest the player that has an indicator child.
        /// Without a player, the array index stands in for distance, so the first eligible plant
        /// wins: with eligible plants at indexes 2 and 5, index 2 beats infinity and index 5 is
        /// then rejected because 5 &gt;= 2.
        /// </summary>
        private static Transform ResolveMatureWildPlantIndicator()
        {
            WildPlantGatherable[] plants = Object.FindObjectsOfType<WildPlantGatherable>(true);
            Transform playerTransform = Object.FindObjectOfType<CharacterMovementInput>()?.transform;
            InteractionTargetIndicator bestIndicator = null;
            float bestDistanceSqr = float.PositiveInfinity;
            for (int index = 0; index < plants.Length; index++)
            {
                WildPlantGatherable plant = plants[index];
                if (plant == null || !plant.gameObject.activeInHierarchy || !plant.IsMature)
                {
                    continue;
                }

                // The search includes inactive children, so a plant whose indicator is currently
                // hidden still counts.
                InteractionTargetIndicator indicator = plant.GetComponentInChildren<InteractionTargetIndicator>(true);
                if (indicator == null)
                {
                    continue;
                }

                // Squared distance keeps the same ordering as real distance without a square root.
                // Plants 3 and 4 units away give 9 and 16, and the 3-unit plant is kept.
                float distanceSqr = playerTransform != null
                    ? (plant.transform.position - playerTransform.position).sqrMagnitude
                    : index;
                // The comparison is >=, so on a tie the plant found earlier in the array keeps its
                // place.
                if (distanceSqr >= bestDistanceSqr)
                {
                    continue;
                }

                bestIndicator = indicator;
                bestDistanceSqr = distanceSqr;
            }

            // Returns the indicator's visual root when it has one, otherwise the indicator's own
            // transform, and null when no plant qualified.
            return bestIndicator != null && bestIndicator.VisualRoot != null
                ? bestIndicator.VisualRoot.transform
                : bestIndicator != null ? bestIndicator.transform : null;
        }

        /// <summary>
        /// Picks the nearest active plant that is not yet mature and can take fertilizer. It uses
        /// the same squared-distance and index fallback rules as the mature-plant lookup.
        /// </summary>
        private static Transform ResolveFertilizerTarget()
        {
            PlantInstance[] plants = Object.FindObjectsOfType<PlantInstance>(true);
            Transform playerTransform = Object.FindObjectOfType<CharacterMovementInput>()?.transform;
            PlantInstance bestPlant = null;
            float bestDistanceSqr = float.PositiveInfinity;
            for (int index = 0; index < plants.Length; index++)
            {
                PlantInstance plant = plants[index];
                if (plant == null || !plant.gameObject.activeInHierarchy
                    || plant.IsMature || !plant.CanReceiveFertilizer)
                {
                    continue;
                }

                float distanceSqr = playerTransform != null
                    ? (plant.transform.position - playerTransform.position).sqrMagnitude
                    : index;
                if (distanceSqr >= bestDistanceSqr)
                {
                    continue;
                }

                bestPlant = plant;
                bestDistanceSqr = distanceSqr;
            }

            return bestPlant != null ? bestPlant.transform : null;
        }

        /// <summary>
        /// Gathers every Transform in the scene once, then tries each name in priority order with
        /// an exact, case-sensitive ordinal match, skipping inactive objects. The cost grows with
        /// names times scene transforms.
        /// </summary>
        private static Transform ResolveNamedActiveWorldTarget(params string[] names)
        {
            Transform[] transforms = Object.FindObjectsOfType<Transform>(true);
            for (int nameIndex = 0; nameIndex < names.Length; nameIndex++)
            {
                string name = names[nameIndex];
                for (int index = 0; index < transforms.Length; index++)
                {
                    Transform candidate = transforms[index];
                    if (candidate != null && candidate.gameObject.activeInHierarchy
                        && string.Equals(candidate.name, name, System.StringComparison.Ordinal))
                    {
                        return candidate;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Collects every active allocation control under the panel, in the order
        /// GetComponentsInChildren returns them. A null panel gives an empty list.
        /// </summary>
        public static IReadOnlyList<RectTransform> ResolveHybridAllocationSliders(PlantHybridizationPanel panel)
        {
            List<RectTransform> targets = new List<RectTransform>(6);
            if (panel == null)
            {
                return targets;
            }

            PlantHybridPartAllocationControlView[] controls =
                panel.GetComponentsInChildren<PlantHybridPartAllocationControlView>(true);
            for (int index = 0; index < controls.Length; index++)
            {
                PlantHybridPartAllocationControlView control = controls[index];
                if (control == null || !control.gameObject.activeInHierarchy)
                {
                    continue;
                }

                AddUnique(targets, control.RectTransform);
            }

            return targets;
        }

        /// <summary>
        /// Returns up to two sliders configured for the tutorial hybrid. Every precondition must
        /// succeed, and the || chain short-circuits, so the slider selections and parent order are
        /// only queried when the earlier checks pass. Any failure gives an empty list.
        /// </summary>
        public static IReadOnlyList<RectTransform> ResolveConfiguredHybridResultSliders(
            PlantHybridizationPanel panel,
            TutorialStorageHybridizationStep step)
        {
            List<RectTransform> targets = new List<RectTransform>(2);
            if (panel == null
                || step == null
                || !step.TryGetConfiguredHybridParentSeeds(out _, out _)
                || !step.TryResolveConfiguredHybridSliderSelections(out TutorialConfiguredHybridSliderSelection first,
                    out TutorialConfiguredHybridSliderSelection second)
                || !step.TryResolveConfiguredParentOrder(panel, out bool parentAIsLeft))
            {
                return targets;
            }

            // Each selection is mapped to a column, and then to that column's slider for the
            // selection's part kind. A missing input or slider becomes null and is skipped by
            // AddUnique.
            AddUnique(targets, ResolveConfiguredParentInput(panel, first, parentAIsLeft)
                ?.GetAllocationSlider(first.Kind)?.RectTransform);
            AddUnique(targets, ResolveConfiguredParentInput(panel, second, parentAIsLeft)
                ?.GetAllocationSlider(second.Kind)?.RectTransform);
            return targets;
        }

        /// <summary>
        /// Chooses the column holding the selection's parent. FromParentA true with parent A on the
        /// left gives LeftInput. FromParentA true with parent A on the right gives RightInput.
        /// FromParentA false with parent A on the left gives RightInput. Both false means parent B
        /// is on the left and gives LeftInput.
        /// </summary>
        private static PlantHybridSeedInputView ResolveConfiguredParentInput(
            PlantHybridizationPanel panel,
            TutorialConfiguredHybridSliderSelection selection,
            bool parentAIsLeft)
        {
            return selection.FromParentA == parentAIsLeft ? panel.LeftInput : panel.RightInput;
        }

        /// <summary>
        /// Sliders come first, then the rects of all probability labels, with repeats removed.
        /// </summary>
        public static IReadOnlyList<RectTransform> ResolveHybridAllSlidersAndProbabilities(PlantHybridizationPanel panel)
        {
            List<RectTransform> targets = new List<RectTransform>();
            IReadOnlyList<RectTransform> sliders = ResolveHybridAllocationSliders(panel);
            for (int index = 0; index < sliders.Count; index++)
            {
                AddUnique(targets, sliders[index]);
            }

            IReadOnlyList<TMP_Text> labels = ResolveHybridProbabilityLabels(panel);
            for (int index = 0; index < labels.Count; index++)
            {
                AddUnique(targets, labels[index]?.rectTransform);
            }

            return targets;
        }

        /// <summary>
        /// Collects every probability label from the left column, then the right one. Columns that
        /// are null or inactive add nothing, and a null panel gives an empty list.
        /// </summary>
        public static IReadOnlyList<TMP_Text> ResolveHybridProbabilityLabels(PlantHybridizationPanel panel)
        {
            List<TMP_Text> labels = new List<TMP_Text>();
            if (panel == null)
            {
                return labels;
            }

            AddHybridProbabilityLabels(labels, panel.LeftInput?.DetailsView);
            AddHybridProbabilityLabels(labels, panel.RightInput?.DetailsView);
            return labels;
        }

        /// <summary>
        /// RectTransform form of the per-part probability labels, for use as highlight rects; null
        /// labels are dropped.
        /// </summary>
        public static IReadOnlyList<RectTransform> ResolveHybridParentProbabilityTargets(
            PlantHybridizationPanel panel,
            TutorialDialogueFocusType type)
        {
            List<RectTransform> targets = new List<RectTransform>(2);
            IReadOnlyList<TMP_Text> labels = ResolveHybridParentProbabilityLabels(panel, type);
            for (int index = 0; index < labels.Count; index++)
            {
                AddUnique(targets, labels[index]?.rectTransform);
            }

            return targets;
        }

        /// <summary>
        /// Collects one label per column for the part kind mapped from the type, left first. A null
        /// panel or an unmapped type gives an empty list.
        /// </summary>
        public static IReadOnlyList<TMP_Text> ResolveHybridParentProbabilityLabels(
            PlantHybridizationPanel panel,
            TutorialDialogueFocusType type)
        {
            List<TMP_Text> labels = new List<TMP_Text>(2);
            if (panel == null || !TryResolveHybridProbabilityPartKind(type, out PlantHybridPartKind partKind))
            {
                return labels;
            }

            AddHybridParentProbabilityLabel(labels, panel.LeftInput?.DetailsView, partKind);
            AddHybridParentProbabilityLabel(labels, panel.RightInput?.DetailsView, partKind);
            return labels;
        }

        /// <summary>
        /// Adds one column's probability labels, skipping a hidden column and any null or
        /// already-present label. Contains is a linear scan, which is fine for these small lists.
        /// </summary>
        private static void AddHybridProbabilityLabels(
            ICollection<TMP_Text> labels,
            PlantHybridColumnDetailsView details)
        {
            if (details == null || !details.gameObject.activeInHierarchy)
            {
                return;
            }

            IReadOnlyList<TMP_Text> detailsLabels = details.ResolveTutorialProbabilityLabels();
            for (int index = 0; index < detailsLabels.Count; index++)
            {
                TMP_Text label = detailsLabels[index];
                if (label != null && !labels.Contains(label))
                {
                    labels.Add(label);
                }
            }
        }

        /// <summary>
        /// Adds the single label for one part kind from one column, with the same hidden-column,
        /// null and repeat checks.
        /// </summary>
        private static void AddHybridParentProbabilityLabel(
            ICollection<TMP_Text> labels,
            PlantHybridColumnDetailsView details,
            PlantHybridPartKind kind)
        {
            if (details == null || !details.gameObject.activeInHierarchy)
            {
                return;
            }

            TMP_Text label = details.ResolveTutorialProbabilityLabel(kind);
            if (label != null && !labels.Contains(label))
            {
                labels.Add(label);
            }
        }

        /// <summary>
        /// Types that highlight only the probability labels for one part, across both columns.
        /// </summary>
        private static bool IsHybridParentProbabilityOnlyFocus(TutorialDialogueFocusType type)
        {
            return type == TutorialDialogueFocusType.HybridParentEffectProbabilities
                || type == TutorialDialogueFocusType.HybridParentTriggerProbabilities
                || type == TutorialDialogueFocusType.HybridParentRangeProbabilities;
        }

        /// <summary>
        /// Types that highlight a part's details plus its probability labels, across both columns.
        /// </summary>
        private static bool IsHybridParentDetailsAndProbabilityFocus(TutorialDialogueFocusType type)
        {
            return type == TutorialDialogueFocusType.HybridParentEffectDetailsAndProbabilities
                || type == TutorialDialogueFocusType.HybridParentTriggerDetailsAndProbabilities
                || type == TutorialDialogueFocusType.HybridParentRangeDetailsAndProbabilities;
        }

        /// <summary>
        /// All types that carry probability labels, including the right-column-only effect type.
        /// </summary>
        private static bool HasHybridParentProbabilityFocus(TutorialDialogueFocusType type)
        {
            return IsHybridParentProbabilityOnlyFocus(type)
                || IsHybridParentDetailsAndProbabilityFocus(type)
                || type == TutorialDialogueFocusType.HybridRightEffectDetailsProbabilityAndSlider;
        }

        /// <summary>
        /// Maps the type's part to a hybrid part kind: effect to Head, trigger to Body and range to
        /// Root. On false, kind is set to Head only because an out parameter must be assigned.
        /// </summary>
        private static bool TryResolveHybridProbabilityPartKind(
            TutorialDialogueFocusType type,
            out PlantHybridPartKind kind)
        {
            switch (type)
            {
                case TutorialDialogueFocusType.HybridParentEffectProbabilities:
                case TutorialDialogueFocusType.HybridParentEffectDetailsAndProbabilities:
                case TutorialDialogueFocusType.HybridRightEffectDetailsProbabilityAndSlider:
                    kind = PlantHybridPartKind.Head;
                    return true;
                case TutorialDialogueFocusType.HybridParentTriggerProbabilities:
                case TutorialDialogueFocusType.HybridParentTriggerDetailsAndProbabilities:
                    kind = PlantHybridPartKind.Body;
                    return true;
                case TutorialDialogueFocusType.HybridParentRangeProbabilities:
                case TutorialDialogueFocusType.HybridParentRangeDetailsAndProbabilities:
                    kind = PlantHybridPartKind.Root;
                    return true;
                default:
                    kind = PlantHybridPartKind.Head;
                    return false;
            }
        }

        /// <summary>
        /// Looks for the lever inside the panel's slot machine view, searching inactive children
        /// too, but returns it only when the lever is active. A null panel or a missing view gives
        /// null.
        /// </summary>
        public static RectTransform ResolveHybridizationLever(PlantHybridizationPanel panel)
        {
            PlantHybridLeverView lever = panel != null
                ? panel.GetComponentInChildren<PlantHybridSlotMachineView>(true)?.Lever
                : null;
            return lever != null && lever.gameObject.activeInHierarchy
                ? lever.transform as RectTransform
                : null;
        }

        /// <summary>
        /// Overload that defaults to the type covering all three parts.
        /// </summary>
        public static IReadOnlyList<RectTransform> ResolveHybridParentPartDetails(PlantHybridizationPanel panel)
        {
            return ResolveHybridParentPartDetails(panel, TutorialDialogueFocusType.HybridParentPartDetails);
        }

        /// <summary>
        /// Collects details anchors from the left column, then the right one, so at most six
        /// entries for the all-parts type. A null panel gives an empty list.
        /// </summary>
        public static IReadOnlyList<RectTransform> ResolveHybridParentPartDetails(
            PlantHybridizationPanel panel,
            TutorialDialogueFocusType type)
        {
            List<RectTransform> targets = new List<RectTransform>(6);
            if (panel == null)
            {
                return targets;
            }

            AddHybridParentPartDetails(targets, panel.LeftInput?.DetailsView, type);
            AddHybridParentPartDetails(targets, panel.RightInput?.DetailsView, type);
            return targets;
        }

        /// <summary>
        /// Details anchors come first, then probability label rects, with repeats removed.
        /// </summary>
        public static IReadOnlyList<RectTransform> ResolveHybridParentDetailsAndProbabilities(
            PlantHybridizationPanel panel,
            TutorialDialogueFocusType type)
        {
            List<RectTransform> targets = new List<RectTransform>(4);
            IReadOnlyList<RectTransform> details = ResolveHybridParentPartDetails(panel, type);
            for (int index = 0; index < details.Count; index++)
            {
                AddUnique(targets, details[index]);
            }

            IReadOnlyList<RectTransform> probabilities = ResolveHybridParentProbabilityTargets(panel, type);
            for (int index = 0; index < probabilities.Count; index++)
            {
                AddUnique(targets, probabilities[index]);
            }

            return targets;
        }

        /// <summary>
        /// Right column only: the effect details anchor, the Head probability label and the Head
        /// allocation slider. The slider is checked independently of the details view, so it can
        /// still be returned while the details column is hidden.
        /// </summary>
        public static IReadOnlyList<RectTransform> ResolveHybridRightEffectDetailsProbabilityAndSlider(
            PlantHybridizationPanel panel)
        {
            List<RectTransform> targets = new List<RectTransform>(3);
            PlantHybridSeedInputView input = panel?.RightInput;
            if (input == null)
            {
                return targets;
            }

            PlantHybridColumnDetailsView details = input.DetailsView;
            if (details != null && details.gameObject.activeInHierarchy)
            {
                AddUnique(targets, details.TutorialEffectDetailsFocusTarget);
                AddUnique(targets, details.ResolveTutorialProbabilityLabel(PlantHybridPartKind.Head)?.rectTransform);
            }

            PlantHybridPartAllocationControlView effectSlider =
                input.GetAllocationSlider(PlantHybridPartKind.Head);
            if (effectSlider != null && effectSlider.gameObject.activeInHierarchy)
            {
                AddUnique(targets, effectSlider.RectTransform);
            }

            return targets;
        }

        /// <summary>
        /// Label counterpart of the right-effect focus. A null panel, right input or details view
        /// leads AddHybridParentProbabilityLabel to add nothing, giving an empty list.
        /// </summary>
        public static IReadOnlyList<TMP_Text> ResolveHybridRightEffectProbabilityLabels(
            PlantHybridizationPanel panel)
        {
            List<TMP_Text> labels = new List<TMP_Text>(1);
            AddHybridParentProbabilityLabel(
                labels,
                panel?.RightInput?.DetailsView,
                PlantHybridPartKind.Head);
            return labels;
        }

        /// <summary>
        /// Storage slots holding the configured parent seeds come first, and only when the step,
        /// its home storage and the configured seeds are all present. The panel's seed input slots
        /// follow, and these are looked up even without a step, using the visible panel.
        /// </summary>
        public static IReadOnlyList<RectTransform> ResolveTutorialStorageParentSeedSlots(
            TutorialStorageHybridizationStep step)
        {
            List<RectTransform> targets = new List<RectTransform>(4);
            if (step != null
                && step.HomeStorage != null
                && step.TryGetConfiguredHybridParentSeeds(out ItemDefinition first, out ItemDefinition second))
            {
                HotbarSlotView[] slots = Object.FindObjectsOfType<HotbarSlotView>(true);
                IReadOnlyList<RectTransform> storageTargets =
                    ResolveStorageItemSlots(step.HomeStorage.Seeds, first, second, slots);
                for (int index = 0; index < storageTargets.Count; index++)
                {
                    AddUnique(targets, storageTargets[index]);
                }
            }

            IReadOnlyList<RectTransform> inputTargets =
                ResolveHybridParentSeedInputSlots(step?.HybridizationPanel ?? FindVisible<PlantHybridizationPanel>());
            for (int index = 0; index < inputTargets.Count; index++)
            {
                AddUnique(targets, inputTargets[index]);
            }

            return targets;
        }

        public static IReadOnlyList<RectTransform> ResolveHybridParentSeedInputSlots(PlantHybridizationPanel panel)
        {
            List<RectTransform> targets = new List<RectTransform>(2);
            if (panel == null)
            {
                return targets;
            }

            AddActiveSlot(targets, panel.LeftInput?.SeedSlot);
            AddActiveSlot(targets, panel.RightInput?.SeedSlot);
            return targets;
        }

        /// <summary>
        /// Returns active slot views bound to this exact container instance whose stack holds
        /// either parent item, sorted by slot index. Every matching stack counts, so two slots
        /// holding the same seed are both highlighted. Any null argument gives an empty list.
        /// </summary>
        public static IReadOnlyList<RectTransform> ResolveStorageItemSlots(
            InventoryContainer storage,
            ItemDefinition firstItem,
            ItemDefinition secondItem,
            IReadOnlyList<HotbarSlotView> slotViews)
        {
            List<RectTransform> targets = new List<RectTransform>(2);
            if (storage == null || firstItem == null || secondItem == null || slotViews == null)
            {
                return targets;
            }

            List<HotbarSlotView> matches = new List<HotbarSlotView>(2);
            for (int index = 0; index < slotViews.Count; index++)
            {
                HotbarSlotView view = slotViews[index];
                // ReferenceEquals requires the view to be bound to this very container object, so
                // views of other containers holding the same items are ignored.
                if (view == null || !view.gameObject.activeInHierarchy || !ReferenceEquals(view.BoundContainer, storage))
                {
                    continue;
                }

                // The stack is read from the storage at the view's index, so the container's
                // contents decide the match rather than what the view displays.
                ItemStack stack = storage.GetSlot(view.SlotIndex);
                if (stack == null || stack.IsEmpty || (stack.Item != firstItem && stack.Item != secondItem))
                {
                    continue;
                }

                matches.Add(view);
            }

            // Sorting by slot index makes the order follow the storage layout instead of the
            // search order. For example, matches found for slots 7 then 2 are returned as 2, 7.
            matches.Sort((left, right) => left.SlotIndex.CompareTo(right.SlotIndex));
            for (int index = 0; index < matches.Count; index++)
            {
                AddUnique(targets, matches[index].RectTransform);
            }

            return targets;
        }

        /// <summary>
        /// Adds a slot's rect only when the slot exists and is active.
        /// </summary>
        private static void AddActiveSlot(ICollection<RectTransform> targets, HotbarSlotView slot)
        {
            if (slot == null || !slot.gameObject.activeInHierarchy)
            {
                return;
            }

            AddUnique(targets, slot.RectTransform);
        }

        /// <summary>
        /// Three independent checks decide which anchors a column adds. The all-parts type passes
        /// all three and adds range, trigger and effect anchors. A single-part type, or its
        /// DetailsAndProbabilities variant, adds just one. A hidden or null column adds nothing.
        /// </summary>
        private static void AddHybridParentPartDetails(
            ICollection<RectTransform> targets,
            PlantHybridColumnDetailsView details,
            TutorialDialogueFocusType type)
        {
            if (details == null || !details.gameObject.activeInHierarchy)
            {
                return;
            }

            if (type == TutorialDialogueFocusType.HybridParentPartDetails
                || type == TutorialDialogueFocusType.HybridParentRangeDetails
                || type == TutorialDialogueFocusType.HybridParentRangeDetailsAndProbabilities)
            {
                AddUnique(targets, details.TutorialRangeDetailsFocusTarget);
            }

            if (type == TutorialDialogueFocusType.HybridParentPartDetails
                || type == TutorialDialogueFocusType.HybridParentTriggerDetails
                || type == TutorialDialogueFocusType.HybridParentTriggerDetailsAndProbabilities)
            {
                AddUnique(targets, details.TutorialTriggerDetailsFocusTarget);
            }

            if (type == TutorialDialogueFocusType.HybridParentPartDetails
                || type == TutorialDialogueFocusType.HybridParentEffectDetails
                || type == TutorialDialogueFocusType.HybridParentEffectDetailsAndProbabilities)
            {
                AddUnique(targets, details.TutorialEffectDetailsFocusTarget);
            }
        }

        /// <summary>
        /// Every type whose target includes a hybrid parent's part details, with or without
        /// probabilities.
        /// </summary>
        private static bool IsHybridParentPartDetailsFocus(TutorialDialogueFocusType type)
        {
            return type == TutorialDialogueFocusType.HybridParentPartDetails
                || type == TutorialDialogueFocusType.HybridParentRangeDetails
                || type == TutorialDialogueFocusType.HybridParentTriggerDetails
                || type == TutorialDialogueFocusType.HybridParentEffectDetails
                || type == TutorialDialogueFocusType.HybridParentRangeDetailsAndProbabilities
                || type == TutorialDialogueFocusType.HybridParentTriggerDetailsAndProbabilities
                || type == TutorialDialogueFocusType.HybridParentEffectDetailsAndProbabilities;
        }

        /// <summary>
        /// Gets the player's CharacterInventory from the context, finds the hotbar index to show,
        /// then finds the active slot view bound to that hotbar at that index. Returns null when
        /// there is no player, inventory, matching slot or active view.
        /// </summary>
        private static RectTransform ResolveHotbarItem(
            TutorialStepContext context,
            ItemDefinition preferredItem,
            ItemKind fallbackKind)
        {
            CharacterInventory inventory = context?.Player != null
                ? context.Player.GetComponent<CharacterInventory>()
                : null;
            if (inventory == null)
            {
                return null;
            }

            int index = FindHotbarSlot(inventory, preferredItem, fallbackKind);
            if (index < 0)
            {
                return null;
            }

            HotbarSlotView[] slots = Object.FindObjectsOfType<HotbarSlotView>(true);
            for (int slotIndex = 0; slotIndex < slots.Length; slotIndex++)
            {
                HotbarSlotView slot = slots[slotIndex];
                if (slot != null
                    && slot.gameObject.activeInHierarchy
                    && ReferenceEquals(slot.BoundContainer, inventory.Hotbar)
                    && slot.SlotIndex == index)
                {
                    return slot.RectTransform;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the first slot holding the preferred item, otherwise the first slot of the
        /// fallback kind, otherwise -1. With hotbar [empty, water, seedA, seedB], preferred seedB
        /// and kind Seed, index 2 is recorded as the fallback and index 3 is returned. Without
        /// seedB the result is 2.
        /// </summary>
        private static int FindHotbarSlot(CharacterInventory inventory, ItemDefinition preferredItem, ItemKind fallbackKind)
        {
            int fallback = -1;
            for (int index = 0; index < inventory.Hotbar.SlotCount; index++)
            {
                ItemStack stack = inventory.Hotbar.GetSlot(index);
                if (stack == null || stack.IsEmpty || stack.Item == null)
                {
                    continue;
                }

                // A preferred match returns at once, even when a fallback was already recorded
                // earlier in the loop.
                if (preferredItem != null && stack.Item == preferredItem)
                {
                    return index;
                }

                // Only the first slot of the fallback kind is kept; later ones are ignored.
                if (fallback < 0 && stack.Item.Kind == fallbackKind)
                {
                    fallback = index;
                }
            }

            return fallback;
        }

        /// <summary>
        /// Applies the selector only when a hover details view is visible. The selected anchor may
        /// itself be null.
        /// </summary>
        private static RectTransform ResolveDetailsTarget(System.Func<WorldHoverDetailsView, RectTransform> selector)
        {
            WorldHoverDetailsView details = FindVisible<WorldHoverDetailsView>();
            return details != null ? selector(details) : null;
        }

        /// <summary>
        /// The four plant-details types that highlight several part anchors at once.
        /// </summary>
        private static bool IsPlantPartCombination(TutorialDialogueFocusType type)
        {
            return type == TutorialDialogueFocusType.PlantDetailsRangeAndTrigger
                || type == TutorialDialogueFocusType.PlantDetailsRangeAndEffect
                || type == TutorialDialogueFocusType.PlantDetailsTriggerAndEffect
                || type == TutorialDialogueFocusType.PlantDetailsAllParts;
        }

        /// <summary>
        /// Ignores null and already-present targets, so lists keep the order of first insertion.
        /// </summary>
        private static void AddUnique(ICollection<RectTransform> targets, RectTransform target)
        {
            if (target == null || targets.Contains(target))
            {
                return;
            }

            targets.Add(target);
        }

        /// <summary>
        /// Returns the first active instance in the search result. Inactive instances are included
        /// in the search but skipped. When several are active, which one is returned depends only
        /// on the array order.
        /// </summary>
        private static T FindVisible<T>() where T : Component
        {
            T[] components = Object.FindObjectsOfType<T>(true);
            for (int index = 0; index < components.Length; index++)
            {
                T candidate = components[index];
                if (candidate != null && candidate.gameObject.activeInHierarchy)
                {
                    return candidate;
                }
            }

            return null;
        }
    }
}
