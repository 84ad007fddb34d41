/*
 * Turns a held key, or the static on-screen button flag, into a focus request on the sibling
 * CameraFollow3D, aiming it at a home transform taken from a HomeStorage object found in the
 * scene. Update checks the input each frame. It starts focus through BeginHomeFocus and drops it
 * through EndHomeFocus whenever the camera gameplay gate closes, the GM panel opens, the feature
 * is turned off or the input is released. The static Active reference is set on enable and cleared
 * on disable, so other code can ask IsKeyReserved whether the hold key is taken.
 */
using Fenberio.Core;
using Fenberio.Gameplay;
using Fenberio.Inventory;
using UnityEngine;

namespace Fenberio.Exploration
{
    /// <summary>
    /// Player-owned camera shortcut. While the configured key is held, the existing
    /// CameraFollow3D target controller temporarily looks at the home Cauldron; releasing
    /// the key lets the camera return to Player aiming/orbit behavior.
    /// </summary>
    [DefaultExecutionOrder(90)]
    [DisallowMultipleComponent]
    [RequireComponent(typeof(CameraFollow3D))]
    [AddComponentMenu("Fenberio/Exploration/Camera Home Focus Input")]
    public sealed class CameraHomeFocusInput : MonoBehaviour
    {
        public static CameraHomeFocusInput Active { get; private set; }
        /// <summary>
        /// Update reads this static flag alongside the keyboard key, so UI code can hold focus
        /// without the key; nothing in this class resets it.
        /// </summary>
        public static bool FocusHomeButtonHeld;

        public bool HomeFocusEnabled => homeFocusEnabled;
        public KeyCode HoldKey => holdKey;
        public float TransitionSmoothTime => transitionSmoothTime;
        public Transform HomeTarget => homeTarget;
        public bool IsHoldingFocus => holdingFocus;

        public static bool IsKeyReserved(KeyCode key)
        {
            // False when no instance is registered; true only for the registered instance that is
            // active, enabled, has the feature on and uses this exact key.
            return Active != null && Active.isActiveAndEnabled && Active.homeFocusEnabled && Active.holdKey == key;
        }

        [Header("Hold To Focus Home")]
        [SerializeField] private bool homeFocusEnabled = true;
        [SerializeField] private KeyCode holdKey = KeyCode.H;
        [SerializeField, Min(0.01f)] private float transitionSmoothTime = 0.35f;
        [SerializeField] private bool automaticallyFindHome = true;
        [Header("Target")]
        [SerializeField] private Transform homeTarget;

        [Header("Debug")]
        [SerializeField] private FeatureDebugSettings debug = new FeatureDebugSettings();

        private CameraFollow3D cameraFollow;
        private bool holdingFocus;
        private float nextSearchTime;

        private void Awake()
        {
            cameraFollow = GetComponent<CameraFollow3D>();
            ResolveHomeTarget();
        }

        private void OnEnable()
        {
            // The most recently enabled instance takes the static slot.
            Active = this;
            if (cameraFollow == null) cameraFollow = GetComponent<CameraFollow3D>();
        }

        private void OnDisable()
        {
            // EndHomeFocus calls ClearFocusTarget whenever the follow component exists, even if
            // focus was not being held.
            EndHomeFocus();
            // Clears the slot only if it still points here, so disabling an older instance does
            // not unregister a newer one.
            if (Active == this) Active = null;
        }

        private void Update()
        {
            // A closed camera gate releases any held focus before the input is even read.
            if (!GameplayActionGate.Allows(GameplayAction.Camera))
            {
                if (holdingFocus) EndHomeFocus();
                return;
            }

            bool shouldHold = homeFocusEnabled && !GMPanel.IsOpen && (Input.GetKey(holdKey) || FocusHomeButtonHeld);
            if (!shouldHold)
            {
                if (holdingFocus) EndHomeFocus();
                return;
            }

            // The search runs at most once every 0.5 s of unscaled time, so it still runs while
            // the time scale is zero.
            if (homeTarget == null && automaticallyFindHome && Time.unscaledTime >= nextSearchTime)
            {
                ResolveHomeTarget();
                nextSearchTime = Time.unscaledTime + 0.5f;
            }

            // Focus is reissued if the follow component's target was changed elsewhere while the
            // key is held, not only on the first frame of the hold.
            bool targetChanged = cameraFollow == null || cameraFollow.FocusTarget != homeTarget;
            if (!holdingFocus || targetChanged)
            {
                BeginHomeFocus();
            }
        }

        public bool BeginHomeFocus()
        {
            if (!homeFocusEnabled) return false;
            if (cameraFollow == null) cameraFollow = GetComponent<CameraFollow3D>();
            if (homeTarget == null) ResolveHomeTarget();
            // Returns false without touching the camera when either piece is missing; while the
            // input stays held, Update tries again on the next frame.
            if (cameraFollow == null || homeTarget == null) return false;

            cameraFollow.SetFocusTarget(homeTarget, transitionSmoothTime);
            holdingFocus = true;
            debug.Log(this, nameof(CameraHomeFocusInput), $"Holding focus on {homeTarget.name}.");
            return true;
        }

        public void EndHomeFocus()
        {
            if (cameraFollow == null) cameraFollow = GetComponent<CameraFollow3D>();
            if (cameraFollow != null)
            {
                cameraFollow.ClearFocusTarget(transitionSmoothTime);
            }
            if (holdingFocus)
            {
                debug.Log(this, nameof(CameraHomeFocusInput), "Released focus; returning to Player.");
            }
            // Reset unconditionally, so a failed or repeated release still leaves the state not
            // holding.
            holdingFocus = false;
        }

        public void SetHomeTarget(Transform target)
        {
            homeTarget = target;
            // Retargets the camera at once only during a hold; otherwise the new target is used by
            // the next BeginHomeFocus.
            if (holdingFocus && cameraFollow != null && homeTarget != null)
            {
                cameraFollow.SetFocusTarget(homeTarget, transitionSmoothTime);
            }
        }

        public void Configure(KeyCode key, float smoothTime, bool autoFindHome)
        {
            holdKey = key;
            // Same floor as OnValidate and the Min attribute, so a smoothTime of 0 or a negative
            // value becomes 0.01.
            transitionSmoothTime = Mathf.Max(0.01f, smoothTime);
            automaticallyFindHome = autoFindHome;
        }

        private void ResolveHomeTarget()
        {
            // An assigned target is never overwritten; with auto-find off, the target comes only
            // from the inspector or SetHomeTarget.
            if (homeTarget != null || !automaticallyFindHome) return;

            // Includes inactive objects, so a temporarily disabled home hierarchy is still found.
            HomeStorage storage = FindObjectOfType<HomeStorage>(true);
            if (storage != null)
            {
                homeTarget = storage.transform;
            }
        }

        private void OnValidate()
        {
            transitionSmoothTime = Mathf.Max(0.01f, transitionSmoothTime);
            if (cameraFollow == null) cameraFollow = GetComponent<CameraFollow3D>();
        }

        private void OnDrawGizmosSelected()
        {
            if (homeTarget == null) return;
            // An orange marker and a line from this camera show the resolved home in the editor.
            Gizmos.color = new Color(1f, 0.65f, 0.15f, 0.85f);
            Gizmos.DrawWireSphere(homeTarget.position, 0.22f);
            Gizmos.DrawLine(transform.position, homeTarget.position);
        }
    }
}
