/*
 * Fills one row of a graft outcome list with a marker and name in the quality color, a percentage,
 * and a Chinese effect line built from the outcome's numbers. Label references come from
 * serialized fields or, when unset, from a recursive search for named children. Every entry point
 * first forces the row and its graphics visible, so a row that was hidden or faded shows again
 * once configured.
 */
using Fenberio.Farming.Grafting;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Fenberio.UI
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Plant Graft Probability Row")]
    public sealed class PlantGraftProbabilityRowView : MonoBehaviour
    {
        [SerializeField] private Image marker;
        [SerializeField] private TMP_Text nameLabel;
        [SerializeField] private TMP_Text probabilityLabel;
        [SerializeField] private TMP_Text effectLabel;

        private void Awake()
        {
            // Resolved again in OnEnable, so children added later while the row was inactive are
            // still picked up.
            ResolveReferences();
            EnsureVisible();
        }

        private void OnEnable()
        {
            ResolveReferences();
            EnsureVisible();
        }

        /// <summary>
        /// A null outcome returns after the row is made visible, so the labels keep whatever text
        /// they had before.
        /// </summary>
        public void Configure(PlantGraftProbability probability)
        {
            ResolveReferences();
            EnsureVisible();
            PlantGraftOutcomeDefinition outcome = probability.Outcome;
            if (outcome == null)
                return;
            Color qualityColor = ResolveColor(outcome.Quality);
            if (marker != null) marker.color = qualityColor;
            if (nameLabel != null) { nameLabel.text = outcome.DisplayName; nameLabel.color = qualityColor; }
            // Probability is read as a 0–1 fraction: 0.255 shows "25.5%" and 0.5 shows "50%",
            // because the 0.# format drops a zero fraction.
            if (probabilityLabel != null) probabilityLabel.text = $"{probability.Probability * 100f:0.#}%";
            if (effectLabel != null)
            {
                // The reduction clause, with its percent and duration in seconds, is added only
                // when DamageReduction is above zero; otherwise it is empty.
                string reduction = outcome.DamageReduction > 0f ? $"，触发后减伤 {outcome.DamageReduction * 100f:0.#}% / {outcome.DamageReductionDuration:0.#} 秒" : string.Empty;
                effectLabel.text = $"每受击 {outcome.HitsToTrigger} 次，治疗相邻植物 {outcome.AdjacentHeal:0.#} 点{reduction}";
            }
        }

        /// <summary>
        /// Any null argument falls back to the named child search in ResolveReferences.
        /// </summary>
        public void ConfigureReferences(Image valueMarker, TMP_Text valueName, TMP_Text valueProbability, TMP_Text valueEffect)
        {
            marker = valueMarker; nameLabel = valueName; probabilityLabel = valueProbability; effectLabel = valueEffect;
            ResolveReferences(); EnsureVisible();
        }

        private void ResolveReferences()
        {
            // Unassigned references fall back to the named child objects.
            if (marker == null) marker = FindChildComponent<Image>(transform, "Quality");
            if (nameLabel == null) nameLabel = FindChildComponent<TMP_Text>(transform, "Name");
            if (probabilityLabel == null) probabilityLabel = FindChildComponent<TMP_Text>(transform, "Probability");
            if (effectLabel == null) effectLabel = FindChildComponent<TMP_Text>(transform, "Effect");
        }

        /// <summary>
        /// Forces the row active at unit scale with an opaque CanvasGroup, then does the same for
        /// each label and the marker.
        /// </summary>
        private void EnsureVisible()
        {
            gameObject.SetActive(true);
            transform.localScale = Vector3.one;
            CanvasGroup group = GetComponent<CanvasGroup>();
            if (group != null) group.alpha = 1f;
            EnsureGraphicVisible(marker);
            EnsureGraphicVisible(nameLabel);
            EnsureGraphicVisible(probabilityLabel);
            EnsureGraphicVisible(effectLabel);
        }

        private static void EnsureGraphicVisible(Graphic graphic)
        {
            if (graphic == null) return;
            graphic.enabled = true;
            graphic.gameObject.SetActive(true);
            Color color = graphic.color;
            // Only a near-zero alpha is raised; partial transparency is kept.
            if (color.a <= 0.001f)
            {
                color.a = 1f;
                graphic.color = color;
            }
        }

        /// <summary>
        /// Depth-first search in child order that skips the root itself. A child with the right
        /// name but without the component is passed over, and its own children are still searched.
        /// </summary>
        private static T FindChildComponent<T>(Transform root, string childName) where T : Component
        {
            if (root == null) return null;
            for (int i = 0; i < root.childCount; i++)
            {
                Transform child = root.GetChild(i);
                if (child.name == childName && child.TryGetComponent(out T found)) return found;
                T nested = FindChildComponent<T>(child, childName);
                if (nested != null) return nested;
            }
            return null;
        }

        /// <summary>
        /// Any quality not matched explicitly gets the green default.
        /// </summary>
        private static Color ResolveColor(PlantGraftQuality quality)
        {
            return quality switch
            {
                PlantGraftQuality.Quality => new Color(0.30f, 0.84f, 1.00f, 1f),
                PlantGraftQuality.Mutated => new Color(0.93f, 0.43f, 1.00f, 1f),
                _ => new Color(0.72f, 1.00f, 0.52f, 1f)
            };
        }
    }
}
