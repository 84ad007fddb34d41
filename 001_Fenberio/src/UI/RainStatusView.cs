/*
 * Keeps a status indicator hidden. On Awake, on every enable and on each Refresh call, it writes
 * the configured raining caption into the label and deactivates the status root if it is active.
 */
using TMPro;
using UnityEngine;

namespace Fenberio.UI
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Rain Status View")]
    public sealed class RainStatusView : MonoBehaviour
    {
        [SerializeField] private GameObject statusRoot;
        [SerializeField] private TMP_Text statusLabel;
        [SerializeField] private string rainingText = "下雨中";

        public GameObject StatusRoot => statusRoot;

        private void Awake()
        {
            HideLegacyStatus();
        }

        private void OnEnable()
        {
            HideLegacyStatus();
        }

        public void Refresh(bool raining)
        {
            HideLegacyStatus();
        }

        private void HideLegacyStatus()
        {
            if (statusLabel != null)
            {
                statusLabel.text = rainingText;
            }
            // Checking activeSelf first skips a redundant SetActive call when the root is already
            // off.
            if (statusRoot != null && statusRoot.activeSelf)
            {
                statusRoot.SetActive(false);
            }
        }
    }
}
