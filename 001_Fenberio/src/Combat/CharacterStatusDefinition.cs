/*
 * Holds the authored settings for one character status as a ScriptableObject asset. Its getters
 * fill blanks and clamp values: a blank id falls back to the asset name, a blank display name to
 * the id, and a blank popup text to the display name. OnValidate clamps duration and stack limit
 * while editing, and Configure fills the core fields from code with the same rules.
 * CharacterStatusInstance reads its duration, stack limit and stack mode from here.
 */
using Fenberio.Audio;
using UnityEngine;

namespace Fenberio.Combat
{
    [CreateAssetMenu(fileName = "CharacterStatus", menuName = "Fenberio/Combat/Character Status Definition")]
    public sealed class CharacterStatusDefinition : ScriptableObject
    {
        [SerializeField] private string statusId = "status";
        [SerializeField] private string displayName = "Status";
        [SerializeField] private Sprite icon;
        [SerializeField] private CharacterStatusType statusType = CharacterStatusType.Neutral;
        [SerializeField] private float duration = 5f;
        [SerializeField] private int maxStacks = 1;
        [SerializeField] private CharacterStatusStackMode stackMode = CharacterStatusStackMode.IndependentInstances;
        [SerializeField] private bool removeOnDeath = true;
        [SerializeField] private SoundCue appliedSound = new SoundCue();
        [SerializeField] private SoundCue removedSound = new SoundCue();
        [SerializeField] private string popupText;
        [SerializeField] private Color popupColor = Color.white;

        /// <summary>
        /// Whitespace is trimmed, so an id of "  burn " reads as "burn", and an empty id yields the
        /// asset's own name.
        /// </summary>
        public string Id => string.IsNullOrWhiteSpace(statusId) ? name : statusId.Trim();
        public string DisplayName => string.IsNullOrWhiteSpace(displayName) ? Id : displayName.Trim();
        public Sprite Icon => icon;
        public CharacterStatusType StatusType => statusType;

        // Durations of zero or less are permanent.
        public float Duration => Mathf.Max(0f, duration);
        public bool IsPermanent => Duration <= 0f;
        /// <summary>
        /// Any value below one reads as one, so a status always allows at least a single stack.
        /// </summary>
        public int MaxStacks => Mathf.Max(1, maxStacks);
        public CharacterStatusStackMode StackMode => stackMode;
        public bool RemoveOnDeath => removeOnDeath;
        public SoundCue AppliedSound => appliedSound;
        public SoundCue RemovedSound => removedSound;
        public string PopupText => string.IsNullOrWhiteSpace(popupText) ? DisplayName : popupText.Trim();
        public Color PopupColor => popupColor;
        /// <summary>
        /// Only non-neutral statuses ask for a popup when applied.
        /// </summary>
        public bool ShowsAppliedPopup => statusType != CharacterStatusType.Neutral;

        private void OnValidate()
        {
            duration = Mathf.Max(0f, duration);
            maxStacks = Mathf.Max(1, maxStacks);
        }

        /// <summary>
        /// Only sets id, name, type, duration, stack limit, stack mode and death removal; icon,
        /// sounds and popup settings keep their current values.
        /// </summary>
        public void Configure(
            string id,
            string statusName,
            CharacterStatusType type,
            float statusDuration,
            int maximumStacks,
            CharacterStatusStackMode stacking,
            bool clearOnDeath = true)
        {
            statusId = string.IsNullOrWhiteSpace(id) ? "status" : id.Trim();
            // A blank name copies the already trimmed id, so Configure("burn", "", ...) shows
            // "burn".
            displayName = string.IsNullOrWhiteSpace(statusName) ? statusId : statusName.Trim();
            statusType = type;
            duration = Mathf.Max(0f, statusDuration);
            maxStacks = Mathf.Max(1, maximumStacks);
            stackMode = stacking;
            removeOnDeath = clearOnDeath;
        }
    }
}
