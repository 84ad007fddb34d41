/*
 * Fills one reusable selection button, either for a mature plant or for a hybrid part, tinting its
 * background by selection and wiring its click callback. Both configure methods remove earlier
 * listeners first, so a reused row never fires a previous item's callback.
 */
using Fenberio.Farming;
using Fenberio.Farming.Hybridization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Fenberio.UI
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Plant Graft Donor Option")]
    public sealed class PlantGraftDonorOptionView : MonoBehaviour
    {
        [SerializeField] private Button button;
        [SerializeField] private Image background;
        [SerializeField] private Image icon;
        [SerializeField] private TMP_Text label;
        /// <summary>
        /// Background tints for the unselected and selected states.
        /// </summary>
        [SerializeField] private Color normalColor = new Color(0.16f, 0.14f, 0.12f, 1f);
        [SerializeField] private Color selectedColor = new Color(0.52f, 0.40f, 0.16f, 1f);

        /// <summary>
        /// A null plant hides the icon, shows the fixed fallback label and adds no listener, so a
        /// click does nothing.
        /// </summary>
        public void Configure(PlantInstance plant, bool selected, System.Action<PlantInstance> clicked)
        {
            if (background != null)
            {
                background.color = selected ? selectedColor : normalColor;
            }

            if (icon != null)
            {
                icon.sprite = plant != null ? plant.BaseVisualSprite : null;
                icon.enabled = icon.sprite != null;
            }

            if (label != null)
            {
                // The fallback text applies when either the plant or its definition is missing.
                label.text = plant?.Definition != null ? plant.Definition.DisplayName : "成熟植物";
            }

            if (button != null)
            {
                // This also removes listeners assigned in the inspector.
                button.onClick.RemoveAllListeners();
                if (plant != null)
                {
                    button.onClick.AddListener(() => clicked?.Invoke(plant));
                }
            }
        }

        /// <summary>
        /// A non-interactable part gets a disabled button and no listener; preserveAspect keeps
        /// part sprites from stretching.
        /// </summary>
        public void ConfigurePart(PlantHybridPartAsset part, string partLabel, bool selected, bool interactable, System.Action clicked)
        {
            if (background != null)
            {
                background.color = selected ? selectedColor : normalColor;
            }

            if (icon != null)
            {
                icon.sprite = part != null ? part.Sprite : null;
                icon.enabled = icon.sprite != null;
                icon.preserveAspect = true;
            }

            if (label != null)
            {
                label.text = partLabel;
            }

            if (button != null)
            {
                button.onClick.RemoveAllListeners();
                button.interactable = interactable;
                if (interactable)
                {
                    button.onClick.AddListener(() => clicked?.Invoke());
                }
            }
        }

        /// <summary>
        /// Only stores references for rows built in code; the display changes on the next configure
        /// call.
        /// </summary>
        public void ConfigureReferences(Button valueButton, Image valueBackground, Image valueIcon, TMP_Text valueLabel)
        {
            button = valueButton;
            background = valueBackground;
            icon = valueIcon;
            label = valueLabel;
        }
    }
}
