/*
 * Keeps the HUD CanvasGroup in step with GameplayInputGate's modal block, applying the current
 * state on Awake and OnEnable and then following ModalBlockChanged while enabled.
 */
using UnityEngine;
using Fenberio.Gameplay;

namespace Fenberio.UI
{
    /// <summary>Gates HUD raycasts during modal UI and clears Unity UI touch claims so closed dialog buttons remain tappable.</summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(CanvasGroup))]
    [AddComponentMenu("Fenberio/UI/Mobile Controls Controller")]
    public sealed class MobileControlsController : MonoBehaviour
    {
        private CanvasGroup _canvasGroup;
        /// <summary>
        /// Starts false, so an unblocked state on Awake returns early and raycasts keep the
        /// CanvasGroup's authored setting until the first block.
        /// </summary>
        private bool _lastBlocked;
        private void Awake()
        {
            _canvasGroup = GetComponent<CanvasGroup>();
            Apply(GameplayInputGate.HasModalBlock);
        }

        private void OnEnable()
        {
            GameplayInputGate.ModalBlockChanged += HandleModalBlockChanged;
            Apply(GameplayInputGate.HasModalBlock);
        }

        private void OnDisable()
        {
            GameplayInputGate.ModalBlockChanged -= HandleModalBlockChanged;
        }

        private void HandleModalBlockChanged(bool blocked)
        {
            Apply(blocked);
        }

        private void Apply(bool blocked)
        {
            if (_lastBlocked == blocked) return;
            _lastBlocked = blocked;
            if (_canvasGroup != null) _canvasGroup.blocksRaycasts = !blocked;
            // Runs only on the change into blocked, since Apply returns early when the value
            // repeats.
            if (blocked) TouchUIBlocker.ClearAll();
        }
    }
}
