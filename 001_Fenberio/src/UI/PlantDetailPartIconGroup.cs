/*
 * Shows up to four detail icons for one plant: effect, split into enemy and friendly when those
 * slots exist, plus trigger and range. Each icon comes from the first non-null part in each slot.
 * Every image is shown only when it receives a sprite, and the group object stays active only if
 * at least one icon is visible. Image references are assigned from outside through the Configure
 * methods.
 */
using System.Collections.Generic;
using Fenberio.Farming.Hybridization;
using UnityEngine;
using UnityEngine.UI;

namespace Fenberio.UI
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Plant Detail Part Icon Group")]
    public sealed class PlantDetailPartIconGroup : MonoBehaviour
    {
        [SerializeField] private Image effectIcon;
        [SerializeField] private Image enemyEffectIcon;
        [SerializeField] private Image friendlyEffectIcon;
        [SerializeField] private Image triggerIcon;
        [SerializeField] private Image rangeIcon;

        public Image EffectIcon { get { return effectIcon; } }
        /// <summary>
        /// Falls back to the plain effect image, so a group set up with only one effect icon still
        /// has an enemy slot.
        /// </summary>
        public Image EnemyEffectIcon { get { return enemyEffectIcon != null ? enemyEffectIcon : effectIcon; } }
        public Image FriendlyEffectIcon { get { return friendlyEffectIcon; } }
        public Image TriggerIcon { get { return triggerIcon; } }
        public Image RangeIcon { get { return rangeIcon; } }

        public void Show(
            PlantHybridPartAsset head,
            PlantHybridPartAsset body,
            PlantHybridPartAsset root,
            PlantAbilityRangeConfiguration currentRange)
        {
            bool changed;
            // With any split slot set, head icons are tinted by whether the current range supports
            // hostile or friendly targets. Otherwise the single effect icon uses the head's
            // range-resolved icon.
            if (enemyEffectIcon != null || friendlyEffectIcon != null)
            {
                var relations = PlantPartDescriptionFormatter.GetSupportedRelations(currentRange);
                changed = SetRelationIcon(EnemyEffectIcon, head?.EnemyDetailIcon,
                    (relations & PlantAbilitySupportedRelations.Hostile) != 0);
                changed |= SetRelationIcon(friendlyEffectIcon, head?.FriendlyDetailIcon,
                    (relations & PlantAbilitySupportedRelations.Friendly) != 0);
            }
            else
            {
                changed = SetIcon(effectIcon, head?.ResolveDetailIcon(currentRange));
            }

            changed |= SetIcon(triggerIcon, body?.ResolveDetailIcon(currentRange));
            changed |= SetIcon(rangeIcon, root?.ResolveDetailIcon(currentRange));
            // changed means "some icon is visible", so a plant whose parts yield no sprites hides
            // the whole group.
            gameObject.SetActive(changed);
        }

        public void Show(
            IReadOnlyList<PlantHybridPartAsset> heads,
            IReadOnlyList<PlantHybridPartAsset> bodies,
            IReadOnlyList<PlantHybridPartAsset> roots,
            PlantAbilityRangeConfiguration currentRange)
        {
            Show(FirstConfigured(heads), FirstConfigured(bodies), FirstConfigured(roots), currentRange);
        }

        public void Clear()
        {
            SetIcon(effectIcon, null);
            // When the enemy slot is the plain effect image, it was already cleared just above.
            if (enemyEffectIcon != effectIcon)
            {
                SetIcon(enemyEffectIcon, null);
            }

            SetIcon(friendlyEffectIcon, null);
            SetIcon(triggerIcon, null);
            SetIcon(rangeIcon, null);
            gameObject.SetActive(false);
        }

        public void ConfigureReferences(Image effect, Image trigger, Image range)
        {
            effectIcon = effect;
            triggerIcon = trigger;
            rangeIcon = range;
        }

        public void ConfigureSplitEffectReferences(Image enemy, Image friendly)
        {
            enemyEffectIcon = enemy;
            friendlyEffectIcon = friendly;
        }

        /// <summary>
        /// Returns null for a null list, an empty list or a list of only nulls, which leaves that
        /// icon hidden.
        /// </summary>
        private static PlantHybridPartAsset FirstConfigured(IReadOnlyList<PlantHybridPartAsset> parts)
        {
            for (int index = 0; parts != null && index < parts.Count; index++)
            {
                if (parts[index] != null) return parts[index];
            }
            return null;
        }

        private static bool SetIcon(Image target, Sprite sprite)
        {
            if (target == null) return false;
            target.sprite = sprite;
            // Color is reset to white on every call so a gray tint from an earlier unsupported
            // relation does not carry over.
            target.color = Color.white;
            target.enabled = sprite != null;
            target.gameObject.SetActive(sprite != null);
            return sprite != null;
        }

        private static bool SetRelationIcon(Image target, Sprite sprite, bool effective)
        {
            bool visible = SetIcon(target, sprite);
            // An icon whose relation the range does not support is still shown, but grayed out.
            if (visible && !effective) target.color = Color.gray;
            return visible;
        }
    }
}
