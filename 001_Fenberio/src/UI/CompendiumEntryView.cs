/*
 * Binds one compendium tile to an entry. It tints the icon by unlock state, shows the name or a
 * "???" placeholder, toggles the new badge and favorite toggle, and wires click handling. Seen and
 * favorite state live in CompendiumUnlockService: Configure reads them when binding, and the click
 * and toggle handlers write them back. Configure can be called repeatedly on the same tile,
 * because it clears old listeners and stops icon tweens before rebinding. ConfigureReferences
 * assigns the same references from code that the inspector fields otherwise hold.
 */
using System;
using DG.Tweening;
using DG.Tweening.Plugins.Options;
using Fenberio.Compendium;
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;

namespace Fenberio.UI
{
    /// <summary>Reusable compendium entry button/tile.</summary>
    [DisallowMultipleComponent]
    public sealed class CompendiumEntryView : MonoBehaviour
    {
        [SerializeField] private Button button;
        [SerializeField] private Image icon;
        [SerializeField] private TMP_Text nameLabel;
        [SerializeField] private TMP_Text lockedLabel;
        [SerializeField] private TMP_Text newBadge;
        /// <summary>
        /// Keeps a toggle reference that was serialized under the old field name from being lost on
        /// load.
        /// </summary>
        [FormerlySerializedAs("favoriteButton")]
        [SerializeField] private Toggle favoriteToggle;
        [Header("Discovery Presentation")]
        [SerializeField] private Color lockedSilhouetteColor = Color.black;
        [SerializeField] private Color unlockedIconColor = Color.white;
        [SerializeField] private Color revealGlowColor = new Color(1f, 0.72f, 0.12f, 1f);
        [SerializeField, Min(0f)] private float revealDuration = .55f;
        /// <summary>
        /// Held so StopReveal can kill it, and cleared afterwards so a second stop does nothing.
        /// </summary>
        private Sequence revealSequence;

        public Button Button { get { return button; } }
        public Image Icon { get { return icon; } }
        public TMP_Text NameLabel { get { return nameLabel; } }
        public TMP_Text LockedLabel { get { return lockedLabel; } }
        public TMP_Text NewBadge { get { return newBadge; } }
        public Toggle FavoriteToggle { get { return favoriteToggle; } }

        private void Awake()
        {
            // Unity's initial Toggle.graphic state owns this visual. Any editor-time SetActive(false) in
            // the checkmark hierarchy can otherwise become a persisted false state and never be sent to
            // the graphic (Toggle only calls SetActive while processing value changes).
            if (favoriteToggle != null && favoriteToggle.graphic != null)
                favoriteToggle.graphic.gameObject.SetActive(true);
        }

        public void Configure(CompendiumEntry entry, bool unlocked, Action<CompendiumEntry, bool> selected, Action<CompendiumEntry, bool> favoriteChanged = null)
        {
            // Stops any running icon tween first, so it cannot overwrite the colour and scale set
            // below.
            StopReveal();
            // True only for an unlocked, non-null entry that the service still reports as new, and
            // it drives only the badge.
            bool shouldReveal = unlocked && entry != null && CompendiumUnlockService.IsNew(entry.Category, entry.Id);
            if(icon != null)
            {
                icon.sprite = entry?.Icon;
                // Hides the Image when there is no sprite, because Unity draws an enabled Image
                // without a sprite as a solid rectangle.
                icon.enabled = entry?.Icon != null;
                icon.color = unlocked ? unlockedIconColor : lockedSilhouetteColor;
                // Resets scale because a reused tile may keep a scale from an earlier binding.
                icon.rectTransform.localScale = Vector3.one;
            }
            if(nameLabel != null)
                nameLabel.text = unlocked ? entry.DisplayName : "???";
            if(lockedLabel != null)
                lockedLabel.gameObject.SetActive(false);
            if(newBadge != null)
                newBadge.gameObject.SetActive(shouldReveal);
            RefreshFavorite(entry);
            if(button != null)
            {
                // Clears earlier handlers so a rebound tile does not fire selected once per past
                // Configure call.
                button.onClick.RemoveAllListeners();
                button.onClick.AddListener(() =>
                {
                    // The badge is dropped and the final colours set only when MarkSeen returns
                    // true, but selected still fires for locked entries too.
                    if(unlocked && entry != null && CompendiumUnlockService.MarkSeen(entry.Category, entry.Id))
                    {
                        if(newBadge != null) newBadge.gameObject.SetActive(false);
                        StopReveal();
                        SetUnlockedAppearance();
                    }
                    selected?.Invoke(entry, unlocked);
                });
            }
            if(favoriteToggle != null)
            {
                // Hides the toggle for a null entry, and the handler also returns early in that
                // case.
                favoriteToggle.gameObject.SetActive(entry != null);
                favoriteToggle.onValueChanged.RemoveAllListeners();
                favoriteToggle.onValueChanged.AddListener(favorite =>
                {
                    if(entry == null) return;
                    CompendiumUnlockService.SetFavorite(entry.Category, entry.Id, favorite);
                    // SetFavoriteAppearance does not notify, so this does not re-enter the
                    // listener.
                    SetFavoriteAppearance(favorite);
                    favoriteChanged?.Invoke(entry, favorite);
                });
            }
        }

        public void ConfigureReferences(Button valueButton, Image valueIcon, TMP_Text valueName,
            TMP_Text valueLocked, TMP_Text valueNewBadge = null, Toggle valueFavoriteToggle = null)
        {
            button = valueButton;
            icon = valueIcon;
            nameLabel = valueName;
            lockedLabel = valueLocked;
            newBadge = valueNewBadge;
            favoriteToggle = valueFavoriteToggle;
        }

        private void RefreshFavorite(CompendiumEntry entry)
        {
            // A null entry counts as not a favorite.
            bool favorite = entry != null && CompendiumUnlockService.IsFavorite(entry.Category, entry.Id);
            SetFavoriteAppearance(favorite);
        }

        private void SetFavoriteAppearance(bool favorite)
        {
            if (favoriteToggle != null)
                favoriteToggle.SetIsOnWithoutNotify(favorite);
        }

        private void PlayReveal()
        {
            if (icon == null || !icon.enabled) return;
            float duration = Mathf.Max(.01f, revealDuration);
            icon.color = lockedSilhouetteColor;
            icon.rectTransform.localScale = Vector3.one;
            revealSequence = DOTween.Sequence()
                .Append(icon.DOColor(revealGlowColor, duration * .58f).SetEase(Ease.OutCubic))
                .Append(icon.DOColor(unlockedIconColor, duration * .42f).SetEase(Ease.OutQuad))
                .SetUpdate(true);
        }

        private void SetUnlockedAppearance()
        {
            if (icon == null) return;
            // Puts the icon into its final unlocked look after a new entry is first selected.
            icon.color = unlockedIconColor;
            icon.rectTransform.localScale = Vector3.one;
        }

        private void StopReveal()
        {
            revealSequence?.Kill();
            revealSequence = null;
            if (icon != null)
            {
                // Kills tweens started directly on the Image or its RectTransform as targets, not
                // just the stored sequence.
                icon.DOKill();
                icon.rectTransform.DOKill();
            }
        }

        /// <summary>
        /// Stops tweens whenever the tile is disabled or destroyed, so none keep targeting its
        /// Image.
        /// </summary>
        private void OnDisable()
        {
            StopReveal();
        }

        private void OnDestroy()
        {
            StopReveal();
        }
    }
}
