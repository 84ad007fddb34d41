/*
 * Places a tutorial indicator prefab over each world object the player should interact with, and
 * removes the indicators again. Show first clears earlier indicators and finds a prefab on a
 * plant-choice or storage-hybridization step in the scene. It then gets an indicator layer under
 * the HUD's root canvas and instantiates and binds one indicator per eligible target, with an icon
 * taken from that target. Clear destroys the indicators and, when this set created the layer, also
 * the layer once it is empty. Each Show replaces the previous set rather than adding to it.
 */
using System.Collections.Generic;
using Fenberio.Farming;
using Fenberio.UI;
using Fenberio.World;
using UnityEngine;

namespace Fenberio.Tutorials
{
    internal sealed class TutorialInteractionTargetIndicatorSet
    {
        private const float DefaultEdgePadding = 24f;
        private const float DefaultHeadPadding = 18f;

        private readonly List<TutorialPlantTargetIndicatorView> indicators =
            new List<TutorialPlantTargetIndicatorView>();
        /// <summary>
        /// Layer holding the indicators. ownsIndicatorParent records whether
        /// EnsureTargetIndicatorLayer created it, which decides whether Clear may destroy it.
        /// </summary>
        private RectTransform indicatorParent;
        private bool ownsIndicatorParent;

        internal int Count
        {
            get { return indicators.Count; }
        }

        /// <summary>
        /// A null target clears any current indicators and reports false.
        /// </summary>
        internal bool Show(TutorialHudView hud, Component target) //显示单个指示器
        {
            if (target == null)
            {
                Clear();
                return false;
            }

            return Show(hud, new[] { target });
        }

        internal bool Show(
            TutorialHudView hud,
            IEnumerable<Component> targets)
        {
            // Clearing first means every failure path leaves nothing on screen.
            Clear();
            TutorialPlantTargetIndicatorView prefab = ResolvePrefab();
            if (hud == null || prefab == null || targets == null)
            {
                return false;
            }

            Canvas sourceCanvas = hud.GetComponentInParent<Canvas>();
            if (sourceCanvas == null)
            {
                return false;
            }

            // Indicators go on the top-level canvas, not on whichever nested canvas holds the HUD.
            Canvas canvas = sourceCanvas.rootCanvas;
            indicatorParent = TutorialPlantChoiceStep.EnsureTargetIndicatorLayer(
                canvas.transform as RectTransform,
                out ownsIndicatorParent);
            if (indicatorParent == null)
            {
                return false;
            }

            // Deduplicates by GameObject, so two components on one object, or one object listed
            // twice, get a single indicator.
            HashSet<GameObject> shown = new HashSet<GameObject>();
            foreach (Component target in targets)
            {
                GameObject targetObject = target != null ? target.gameObject : null;
                // Null, destroyed and inactive targets are skipped.
                if (targetObject == null || !targetObject.activeInHierarchy)
                {
                    continue;
                }

                if (!ShouldShowIndicator(target) || !shown.Add(targetObject))
                {
                    continue;
                }

                TutorialPlantTargetIndicatorView indicator = Object.Instantiate(
                    prefab,
                    indicatorParent,
                    false);
                indicator.name =
                    "TutorialInteractionTargetIndicator_" + targetObject.name;
                indicator.Bind(
                    targetObject,
                    ResolveIcon(targetObject),
                    canvas,
                    DefaultEdgePadding,
                    DefaultHeadPadding);
                indicators.Add(indicator);
            }

            // If no target qualified, Clear runs again to release a layer this call may have
            // created.
            if (indicators.Count == 0)
            {
                Clear();
            }

            return indicators.Count > 0;
        }

        /// <summary>
        /// Objects with no WorldPickup among their parents always qualify. Coin and water pickups
        /// never do. Item pickups are hidden when the item is a coin, water or resource kind, and
        /// shown otherwise, including when the item is missing.
        /// </summary>
        private static bool ShouldShowIndicator(Component target)
        {
            WorldPickup pickup = target != null
                ? target.GetComponentInParent<WorldPickup>()
                : null;
            if (pickup == null)
            {
                return true;
            }

            if (pickup.Type == WorldPickup.PickupType.Coins
                || pickup.Type == WorldPickup.PickupType.Water)
            {
                return false;
            }

            Inventory.ItemDefinition item = pickup.Item;
            if (pickup.Type != WorldPickup.PickupType.Item || item == null)
            {
                return true;
            }

            return item.Kind != Inventory.ItemKind.Coins
                && item.Kind != Inventory.ItemKind.Water
                && item.Kind != Inventory.ItemKind.Resource;
        }

        internal void Clear()
        {
            for (int index = 0; index < indicators.Count; index++)
            {
                TutorialPlantTargetIndicatorView indicator = indicators[index];
                if (indicator == null)
                {
                    continue;
                }

                // Destroy is used in play mode and DestroyImmediate in edit mode, where Destroy is
                // not allowed.
                if (Application.isPlaying)
                {
                    Object.Destroy(indicator.gameObject);
                }
                else
                {
                    Object.DestroyImmediate(indicator.gameObject);
                }
            }

            indicators.Clear();
            // A layer this set did not create, or one that still reports children, is left in
            // place.
            if (ownsIndicatorParent
                && indicatorParent != null
                && indicatorParent.childCount == 0)
            {
                if (Application.isPlaying)
                {
                    Object.Destroy(indicatorParent.gameObject);
                }
                else
                {
                    Object.DestroyImmediate(indicatorParent.gameObject);
                }
            }

            // References are reset in every case, so the next Show requests a layer anew.
            indicatorParent = null;
            ownsIndicatorParent = false;
        }

        /// <summary>
        /// Searches the scene, including inactive objects. The plant-choice step is preferred; the
        /// storage step is used only when that step is absent or has no prefab. A null result makes
        /// Show fail.
        /// </summary>
        private static TutorialPlantTargetIndicatorView ResolvePrefab()
        {
            TutorialPlantChoiceStep plantStep =
                Object.FindObjectOfType<TutorialPlantChoiceStep>(true);
            if (plantStep != null && plantStep.TargetIndicatorPrefab != null)
            {
                return plantStep.TargetIndicatorPrefab;
            }

            TutorialStorageHybridizationStep storageStep =
                Object.FindObjectOfType<TutorialStorageHybridizationStep>(true);
            return storageStep != null ? storageStep.TargetIndicatorPrefab : null;
        }

        /// <summary>
        /// Icon priority: the pickup item's icon; then a wild plant's mature world sprite, then its
        /// seed icon. Next, a planted instance's current renderer sprite, then its definition
        /// sprite for the current stage, then its seed icon. Last comes the first SpriteRenderer in
        /// the target's children, including inactive ones. The result may be null.
        /// </summary>
        private static Sprite ResolveIcon(GameObject targetObject)
        {
            if (targetObject == null)
            {
                return null;
            }

            WorldPickup pickup = targetObject.GetComponentInParent<WorldPickup>();
            if (pickup != null && pickup.Item != null && pickup.Item.Icon != null)
            {
                return pickup.Item.Icon;
            }

            WildPlantGatherable wild =
                targetObject.GetComponentInParent<WildPlantGatherable>();
            if (wild != null && wild.Definition != null)
            {
                Sprite matureSprite = wild.Definition.GetWorldVisualSprite(
                    PlantStage.Mature,
                    false);
                if (matureSprite != null)
                {
                    return matureSprite;
                }

                if (wild.Definition.SeedItem != null)
                {
                    return wild.Definition.SeedItem.Icon;
                }
            }

            PlantInstance plant = targetObject
                .GetComponentInParent<PlantInstance>();
            if (plant != null)
            {
                if (plant.VisualRenderer != null && plant.VisualRenderer.sprite != null)
                {
                    return plant.VisualRenderer.sprite;
                }

                if (plant.Definition != null)
                {
                    Sprite plantSprite = plant.Definition.GetWorldVisualSprite(
                        plant.Stage,
                        false);
                    if (plantSprite != null)
                    {
                        return plantSprite;
                    }

                    if (plant.Definition.SeedItem != null)
                    {
                        return plant.Definition.SeedItem.Icon;
                    }
                }
            }

            SpriteRenderer renderer = targetObject
                .GetComponentInChildren<SpriteRenderer>(true);
            return renderer != null ? renderer.sprite : null;
        }
    }
}
