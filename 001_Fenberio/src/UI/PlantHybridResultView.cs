/*
 * Shows the hybridization result. In the question state it shows "?" with a message and blank
 * slots. When a result seed exists, it shows the mature plant sprite, name and details. Seed slots
 * are found again on each use: direct-child HotbarSlotViews plus seedSlot, sorted left to right by
 * anchored x. Each slot is bound to the result container by index, with a predicate that rejects
 * every drop and an optional quick-withdraw callback. Configure never shows a prediction; it only
 * picks the question message based on whether the preview is valid. The probability label is
 * hidden in every state.
 */
using System;
using System.Collections.Generic;
using TMPro;
using Fenberio.Farming;
using Fenberio.Farming.Hybridization;
using Fenberio.Inventory;
using UnityEngine;
using UnityEngine.UI;

namespace Fenberio.UI
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Plant Hybrid Result View")]
    public sealed class PlantHybridResultView : MonoBehaviour
    {
        [SerializeField]
        private Image previewImage;

        [SerializeField]
        private HotbarSlotView seedSlot;

        [SerializeField]
        private PlantHybridColumnDetailsView detailsView;

        [SerializeField]
        private TMP_Text questionLabel;

        [SerializeField]
        private TMP_Text nameLabel;

        [SerializeField]
        private TMP_Text probabilityLabel;

        public Image MaturePreview => previewImage;
        public HotbarSlotView SeedSlot => seedSlot;
        /// <summary>
        /// Builds a new list on every access.
        /// </summary>
        public IReadOnlyList<HotbarSlotView> SeedSlots => ResolveSeedSlots();
        public PlantHybridColumnDetailsView DetailsView => detailsView;
        public TMP_Text ProbabilityLabel => probabilityLabel;

        /// <summary>
        /// Resets every slot to no container, with a drop predicate that always returns false and a
        /// blank display. It also hides the preview image and the probability label and clears the
        /// details.
        /// </summary>
        public void ShowQuestion(string message = "请放入两种种子")
        {
            List<HotbarSlotView> resultSlots = ResolveSeedSlots();
            for (int index = 0; index < resultSlots.Count; index++)
            {
                resultSlots[index].BindInventorySlot(index, null, _ => false);
                resultSlots[index].SetDisplay(null, string.Empty, string.Empty);
            }

            if (previewImage != null)
            {
                previewImage.sprite = null;
                previewImage.enabled = false;
                previewImage.gameObject.SetActive(false);
            }

            if (questionLabel != null)
            {
                questionLabel.gameObject.SetActive(true);
                questionLabel.text = "?";
            }

            if (nameLabel != null)
            {
                nameLabel.text = message;
            }

            HideProbabilityLabel();

            detailsView?.Clear();
        }

        public void Configure(
            PlantHybridPreview preview,
            PlantHybridizationSettings settings = null)
        {
            if (!preview.IsValid)
            {
                ShowQuestion("当前组合无法杂交");
                return;
            }

            ShowQuestion("开始杂交后显示结果");
        }

        /// <summary>
        /// Takes the preferred slot if it holds something, or else the first non-empty slot. With
        /// no result it falls back to the question state; otherwise it shows that item and binds
        /// all slots to the container.
        /// </summary>
        public void ShowHybridized(
            InventoryContainer resultContainer,
            int resultSlotIndex = 0,
            Action<int> quickWithdraw = null)
        {
            ItemStack result = FindFirstResult(resultContainer, resultSlotIndex);
            if (result == null || result.IsEmpty)
            {
                ShowQuestion("杂交结果尚未领取");
                return;
            }

            ShowHybridizedVisual(result.Item);
            BindResultSlots(resultContainer, quickWithdraw);
        }

        /// <summary>
        /// Rebinds the slots to the container without changing the preview, name or details.
        /// </summary>
        public void RefreshSeedSlot(
            InventoryContainer resultContainer,
            int resultSlotIndex = 0,
            Action<int> quickWithdraw = null)
        {
            BindResultSlots(resultContainer, quickWithdraw);
        }

        /// <summary>
        /// Works without a container: only seedSlot is filled, with the seed's icon, name, an "x1"
        /// count and hover item. Any other slots keep their current binding.
        /// </summary>
        public void ShowHybridized(ItemDefinition seed)
        {
            ShowHybridizedVisual(seed);
            seedSlot?.BindInventorySlot(0, null, _ => false);
            seedSlot?.SetDisplay(seed != null ? seed.Icon : null, seed != null ? seed.DisplayName : string.Empty, "x1");
            seedSlot?.SetHoverItem(seed);
        }

        /// <summary>
        /// A seed that PlantRegistry does not know switches the view to the question state instead.
        /// </summary>
        private void ShowHybridizedVisual(ItemDefinition seed)
        {
            PlantDefinition plant = PlantRegistry.FindBySeed(seed);
            if (plant == null)
            {
                ShowQuestion("杂交结果数据无效");
                return;
            }

            Sprite sprite = plant.GetStageSprite(PlantStage.Mature);
            if (previewImage != null)
            {
                previewImage.sprite = sprite;
                previewImage.enabled = sprite != null;
                previewImage.preserveAspect = true;
                // The image object stays hidden when the mature stage has no sprite.
                previewImage.gameObject.SetActive(sprite != null);
            }

            if (questionLabel != null)
            {
                questionLabel.gameObject.SetActive(false);
            }

            if (nameLabel != null)
            {
                nameLabel.text = plant.DisplayName + " · 成熟形态";
            }

            detailsView?.Show(plant);
            HideProbabilityLabel();
        }

        private void BindResultSlots(
            InventoryContainer resultContainer,
            Action<int> quickWithdraw)
        {
            List<HotbarSlotView> resultSlots = ResolveSeedSlots();
            for (int index = 0; index < resultSlots.Count; index++)
            {
                // Slots past the container's SlotCount get no container. For example, with three
                // slots and a two-slot container, the third slot is bound to null.
                InventoryContainer bindingContainer =
                    resultContainer != null && index < resultContainer.SlotCount
                        ? resultContainer
                        : null;
                resultSlots[index].BindInventorySlot(
                    index,
                    bindingContainer,
                    _ => false,
                    null,
                    quickWithdraw);
            }
        }

        /// <summary>
        /// For example, if preferred slot 0 is empty and slot 2 holds seeds, slot 2 is returned. An
        /// out-of-range preferred index goes straight to the scan.
        /// </summary>
        private static ItemStack FindFirstResult(
            InventoryContainer resultContainer,
            int preferredSlotIndex)
        {
            if (resultContainer == null)
            {
                return null;
            }

            if (preferredSlotIndex >= 0 && preferredSlotIndex < resultContainer.SlotCount)
            {
                ItemStack preferred = resultContainer.GetSlot(preferredSlotIndex);
                if (preferred != null && !preferred.IsEmpty)
                {
                    return preferred;
                }
            }

            for (int index = 0; index < resultContainer.SlotCount; index++)
            {
                ItemStack stack = resultContainer.GetSlot(index);
                if (stack != null && !stack.IsEmpty)
                {
                    return stack;
                }
            }

            return null;
        }

        private List<HotbarSlotView> ResolveSeedSlots()
        {
            // Includes inactive children, but keeps only those whose parent is this transform, so
            // nested slots are left out unless one is seedSlot.
            HotbarSlotView[] found = GetComponentsInChildren<HotbarSlotView>(true);
            List<HotbarSlotView> result = new List<HotbarSlotView>(found.Length);
            for (int index = 0; index < found.Length; index++)
            {
                HotbarSlotView candidate = found[index];
                if (candidate != null && candidate.transform.parent == transform)
                {
                    result.Add(candidate);
                }
            }

            if (seedSlot != null && !result.Contains(seedSlot))
            {
                result.Add(seedSlot);
            }

            // Sorting by anchored x makes index 0 the leftmost slot. List.Sort is not stable, so
            // slots with equal x have no fixed order.
            result.Sort((left, right) =>
            {
                Vector2 leftPosition = left.RectTransform.anchoredPosition;
                return leftPosition.x.CompareTo(right.RectTransform.anchoredPosition.x);
            });
            return result;
        }

        private void HideProbabilityLabel()
        {
            if (probabilityLabel == null)
            {
                return;
            }

            probabilityLabel.text = string.Empty;
            probabilityLabel.gameObject.SetActive(false);
        }

        /// <summary>
        /// Only assigns fields; nothing is refreshed until the next Show call.
        /// </summary>
        public void ConfigureReferences(
            Image preview,
            HotbarSlotView resultSeedSlot,
            PlantHybridColumnDetailsView valueDetailsView,
            TMP_Text question,
            TMP_Text name,
            TMP_Text probability)
        {
            previewImage = preview;
            seedSlot = resultSeedSlot;
            detailsView = valueDetailsView;
            questionLabel = question;
            nameLabel = name;
            probabilityLabel = probability;
        }
    }
}
