/*
 * Draws one selectable appearance option as a button tile. Configure sets every part of the tile
 * from the unlocked and selected flags. A locked option gets the locked background, a hidden icon,
 * a placeholder name and a button that cannot be clicked. An unlocked option shows its icon and
 * name and passes clicks to the supplied callback. ConfigureReferences lets code that builds the
 * tile assign its parts in place of the inspector.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Fenberio.UI
{
    [DisallowMultipleComponent]
    public sealed class CharacterAppearanceOptionView : MonoBehaviour
    {
        [SerializeField] private Button button;
        [SerializeField] private Image background;
        [SerializeField] private Image icon;
        [SerializeField] private TMP_Text nameLabel;
        [SerializeField] private TMP_Text stateLabel;

        [Header("Colors")]
        [SerializeField] private Color normalColor = new Color(0.16f, 0.14f, 0.12f, 1f);
        [SerializeField] private Color selectedColor = new Color(0.52f, 0.40f, 0.16f, 1f);
        [SerializeField] private Color lockedColor = new Color(0.16f, 0.16f, 0.16f, 1f);

        public bool IsUnlocked { get; private set; }
        public bool IsSelected { get; private set; }

        public void Configure(
            Sprite valueIcon,
            string displayName,
            bool unlocked,
            bool selected,
            bool isNone,
            Action clicked)
        {
            IsUnlocked = unlocked;
            IsSelected = selected;

            // Locked wins over selected: an option that is both locked and selected still gets
            // lockedColor.
            if (background != null)
                background.color = unlocked
                    ? (selected ? selectedColor : normalColor)
                    : lockedColor;

            if (icon != null)
            {
                icon.sprite = unlocked ? valueIcon : null;
                // The icon is hidden when the option is locked or no sprite is given, so an empty
                // Image is never drawn.
                icon.enabled = unlocked && valueIcon != null;
                icon.color = Color.white;
            }

            if (nameLabel != null)
            {
                nameLabel.text = unlocked ? displayName : "???";
                nameLabel.color = unlocked
                    ? Color.white
                    : new Color(0.58f, 0.58f, 0.58f, 1f);
            }

            if (stateLabel != null)
            {
                stateLabel.text = unlocked
                    ? (isNone ? "-" : string.Empty)
                    : "?";
                // The state label is shown only for a locked option, reading "?", or for the none
                // option, reading "-". Otherwise it is hidden and its text is empty.
                stateLabel.gameObject.SetActive(!unlocked || isNone);
                stateLabel.color = unlocked
                    ? new Color(0.78f, 0.72f, 0.62f, 1f)
                    : new Color(0.62f, 0.62f, 0.62f, 1f);
            }

            if (button != null)
            {
                button.interactable = unlocked;
                // Old listeners are cleared first, so configuring the same tile again does not
                // fire earlier callbacks. A null callback is allowed, since the invoke is
                // null-conditional.
                button.onClick.RemoveAllListeners();
                if (unlocked)
                    button.onClick.AddListener(() => clicked?.Invoke());
            }
        }

        /// <summary>
        /// This only swaps the references. Call Configure afterwards so that they show the option's
        /// state.
        /// </summary>
        public void ConfigureReferences(
            Button valueButton,
            Image valueBackground,
            Image valueIcon,
            TMP_Text valueNameLabel,
            TMP_Text valueStateLabel)
        {
            button = valueButton;
            background = valueBackground;
            icon = valueIcon;
            nameLabel = valueNameLabel;
            stateLabel = valueStateLabel;
        }
    }
}
