/*
 * Shows an action label and a fill bar on a canvas for an in-progress world interaction, and lets
 * one static switch suppress every such view. Show and Hide do nothing unless canvas, label and
 * fill are all assigned, and hiding disables the canvas rather than the GameObject. Turning the
 * switch off hides every view found, including inactive ones. Turning it back on only lets the
 * next Show display again. World-space canvases get a BillboardSprite configured on the canvas
 * object.
 */
using Fenberio.World;
using UnityEngine;
using UnityEngine.UI;

namespace Fenberio.UI
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/World Interaction Progress View")]
    public sealed class WorldInteractionProgressView : MonoBehaviour
    {
        [SerializeField]
        private Canvas rootCanvas;

        [SerializeField]
        private TMPro.TMP_Text actionLabel;

        [SerializeField]
        private Image progressFill;

        public static bool InteractionProgressEnabled { get; private set; } = true;

        public bool IsAuthored => rootCanvas != null && actionLabel != null && progressFill != null;

        /// <summary>
        /// Resetting at subsystem registration stops a disabled switch from carrying into the next
        /// play session when static state survives between sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetRuntimeState()
        {
            InteractionProgressEnabled = true;
        }

        public static void SetInteractionProgressEnabled(bool enabled)
        {
            // An unchanged value returns early, which avoids a scene-wide search.
            if (InteractionProgressEnabled == enabled)
            {
                return;
            }

            InteractionProgressEnabled = enabled;
            if (enabled)
            {
                return;
            }

            WorldInteractionProgressView[] views = FindObjectsOfType<WorldInteractionProgressView>(true);
            for (int i = 0; i < views.Length; i++)
            {
                views[i]?.Hide();
            }
        }

        private void Awake()
        {
            EnsureCameraFacing();
            Hide();
        }

        private void OnValidate()
        {
            if (rootCanvas == null)
            {
                rootCanvas = GetComponent<Canvas>();
            }

            EnsureCameraFacing();
        }

        public void Show(string action, float progress)
        {
            if (!IsAuthored)
            {
                return;
            }

            // While the switch is off, Show hides the view instead, so callers need not check the
            // switch themselves.
            if (!InteractionProgressEnabled)
            {
                Hide();
                return;
            }

            rootCanvas.enabled = true;
            actionLabel.text = action;
            // Progress is clamped to 0..1; for example, 1.4 fills fully and -0.2 shows empty.
            progressFill.fillAmount = Mathf.Clamp01(progress);
        }

        public void Hide()
        {
            if (!IsAuthored)
            {
                return;
            }

            rootCanvas.enabled = false;
            progressFill.fillAmount = 0f;
        }

        private void EnsureCameraFacing()
        {
            if (rootCanvas == null || rootCanvas.renderMode != RenderMode.WorldSpace)
            {
                return;
            }

            BillboardSprite billboard = rootCanvas.GetComponent<BillboardSprite>();
            if (billboard == null)
            {
                // In edit mode, as when called from OnValidate, the component is not added; it is
                // added only in play mode.
                if (!Application.isPlaying)
                {
                    return;
                }

                billboard = rootCanvas.gameObject.AddComponent<BillboardSprite>();
            }

            billboard.Configure(false);
        }
    }
}
