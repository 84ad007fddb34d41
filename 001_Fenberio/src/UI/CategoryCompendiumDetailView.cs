/*
 * Shows a compendium detail panel: Show activates the object and copies the data's description
 * into the text field, while Hide deactivates it.
 */
using TMPro;
using UnityEngine;

namespace Fenberio.UI
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Category Compendium Detail View")]
    public sealed class CategoryCompendiumDetailView : MonoBehaviour
    {
        [SerializeField] private TMP_Text description;

        public TMP_Text Description => description;

        public void Show(CategoryCompendiumDetailData data)
        {
            gameObject.SetActive(true);
            // Without a text reference the panel still opens, just with no text.
            if (description != null)
                description.text = data.Description;
        }

        public void Hide()
        {
            gameObject.SetActive(false);
        }
    }
}
