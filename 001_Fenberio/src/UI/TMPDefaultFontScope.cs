/*
 * Fills in TextMeshPro's default font on every text under this object, including inactive ones,
 * that has no font yet, whenever the object is enabled.
 */
using TMPro;
using UnityEngine;

namespace Fenberio.UI
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/TMP Default Font Scope")]
    public sealed class TMPDefaultFontScope : MonoBehaviour
    {
        private void OnEnable() => Apply();

        public void Apply()
        {
            TMP_FontAsset font = TMP_Settings.defaultFontAsset;
            if (font == null) return;

            TMP_Text[] texts = GetComponentsInChildren<TMP_Text>(true);
            for (int i = 0; i < texts.Length; i++)
            {
                TMP_Text text = texts[i];
                // Texts that already have a font keep it, and nothing changes when no default font
                // is set.
                if (text != null && text.font == null) text.font = font;
            }
        }
    }
}
