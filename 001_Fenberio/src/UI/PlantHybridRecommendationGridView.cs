/*
 * Maps a list of recommendations onto a fixed set of buttons by index. Button i binds item i, and
 * buttons past the end of the list are cleared; recommendations beyond the number of buttons are
 * not shown. Buttons come from the serialized array or, when it is null or empty, from child
 * components including inactive ones. Awake clears every button at start.
 */
using System;
using System.Collections.Generic;
using Fenberio.Farming.Hybridization;
using UnityEngine;

namespace Fenberio.UI
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Plant Hybrid Recommendation Grid View")]
    public sealed class PlantHybridRecommendationGridView : MonoBehaviour
    {
        [SerializeField]
        private PlantHybridRecommendationButtonView[] buttons;

        public IReadOnlyList<PlantHybridRecommendationButtonView> Buttons => buttons;

        private void Awake()
        {
            Clear();
        }

        public void ConfigureReferences(PlantHybridRecommendationButtonView[] valueButtons)
        {
            buttons = valueButtons;
        }

        /// <summary>
        /// A null list clears every button. The same click handler is shared by all bound buttons.
        /// </summary>
        public void Bind(
            IReadOnlyList<PlantHybridRecommendation> recommendations,
            Action<PlantHybridRecommendation> onClicked)
        {
            ResolveButtons();
            for (int index = 0; index < buttons.Length; index++)
            {
                if (recommendations != null && index < recommendations.Count)
                {
                    // The ?. calls skip null entries in the array.
                    buttons[index]?.Bind(recommendations[index], onClicked);
                }
                else
                {
                    buttons[index]?.Clear();
                }
            }
        }

        public void Clear()
        {
            ResolveButtons();
            for (int index = 0; index < buttons.Length; index++)
            {
                buttons[index]?.Clear();
            }
        }

        /// <summary>
        /// A non-empty array is kept as is. Only a null or empty array triggers a search of the
        /// children, whose result is then reused.
        /// </summary>
        private void ResolveButtons()
        {
            if (buttons != null && buttons.Length > 0)
            {
                return;
            }

            buttons = GetComponentsInChildren<PlantHybridRecommendationButtonView>(true);
        }
    }
}
