/*
 * Shows a coin-amount panel for one plant while that plant is under the mouse or is the plant the
 * player's harvest interaction would pick. Each view's LateUpdate calls ResolveSharedTargets. Only
 * the first call in a frame refreshes the static hovered and harvest targets, and the other views
 * compare their owner plant against those targets. CanShowFor sets the eligibility rule used for
 * the targets and the displayed amount.
 */
using Fenberio.Exploration;
using Fenberio.Farming;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

// Hover and harvest-key UI owner for the expected coin reward of a mature plant.
// A single shared resolver runs at most once per frame for all plant views.
namespace Fenberio.UI
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Plant Harvest Coin Hover View")]
    public sealed class PlantHarvestCoinHoverView : MonoBehaviour
    {
        [Header("Authored UI")]
        [SerializeField] private RectTransform panelRoot;
        [SerializeField] private Image coinIcon;
        [SerializeField] private TMP_Text amountLabel;
        /// <summary>
        /// Composite format with {0} as the coin amount; null falls back to "+{0}".
        /// </summary>
        [SerializeField] private string amountFormat = "+{0}";
        /// <summary>
        /// When unset, it is found among this object's parents.
        /// </summary>
        [SerializeField] private PlantInstance ownerPlant;

        [Header("World Hover")]
        [SerializeField] private Camera worldCamera;
        [SerializeField] private LayerMask raycastMask = ~0;
        [SerializeField, Min(0.1f)] private float raycastDistance = 1000f;
        /// <summary>
        /// Passed only when the shared resolver is first created, so only the value of the first
        /// view to create it takes effect.
        /// </summary>
        [SerializeField, Min(0.05f)] private float rendererCacheSeconds = 0.35f;

        public RectTransform PanelRoot { get { return panelRoot; } }
        public Image CoinIcon { get { return coinIcon; } }
        public TMP_Text AmountLabel { get { return amountLabel; } }
        public PlantInstance OwnerPlant { get { return ownerPlant; } }
        public PlantInstance CurrentPlant { get { return currentPlant; } }

        /// <summary>
        /// Frame stamp for the shared resolution; the -1 start makes the first frame always
        /// resolve.
        /// </summary>
        private static int sharedResolvedFrame = -1;
        /// <summary>
        /// These are static, so they are shared by every view and keep their values for as long as
        /// the type is loaded.
        /// </summary>
        private static WorldHoverTargetResolver sharedResolver;
        private static PlantInstance sharedHoveredPlant;
        private static PlantInstance sharedHarvestPlant;
        /// <summary>
        /// Looked up with a scene-wide search, and only while it is still null.
        /// </summary>
        private CharacterInteraction interaction;
        private PlantInstance currentPlant;

        private void Awake()
        {
            ResolveReferences();
            SetVisible(false);
        }

        private void OnEnable()
        {
            ResolveReferences();
            if (Application.isPlaying)
                SetVisible(false);
        }

        private void OnDisable()
        {
            currentPlant = null;
            SetVisible(false);
        }

        private void LateUpdate()
        {
            ResolveReferences();
            ResolveSharedTargets();

            // Shows the panel when either shared target is this view's own eligible plant.
            bool targeted = CanShowFor(ownerPlant)
                && (sharedHoveredPlant == ownerPlant || sharedHarvestPlant == ownerPlant);
            if (!targeted)
            {
                currentPlant = null;
                SetVisible(false);
                return;
            }

            currentPlant = ownerPlant;
            int amount = ResolveHarvestCoinAmount(ownerPlant);
            if (amountLabel != null)
            {
                string text = string.Format(amountFormat ?? "+{0}", amount);
                // Assigns the text only when the amount changes, not every frame.
                if (amountLabel.text != text)
                    amountLabel.text = text;
            }
            SetVisible(true);
        }

        /// <summary>
        /// Eligible only for non-wild, mature, living plants that have a definition.
        /// </summary>
        public static bool CanShowFor(PlantInstance plant)
        {
            return plant != null && !plant.IsWild && plant.IsMature && plant.IsAlive && plant.Definition != null;
        }

        public static int ResolveHarvestCoinAmount(PlantInstance plant)
        {
            if (!CanShowFor(plant))
                return 0;
            return plant.CurrentHarvestCoinReward;
        }

        /// <summary>
        /// Returns false in photo mode, when the active (or else nearest) interactable is not a
        /// FarmPlot, when the plot reports no plant, or when that plant is ineligible.
        /// </summary>
        public static bool TryResolveHarvestInteractionPlant(CharacterInteraction source, out PlantInstance plant)
        {
            plant = null;
            if (source == null || CameraPhotoModeController.IsActive)
                return false;
            // Mirrors the plot's own harvest interaction resolver.
            if (!((source.ActiveInteractable ?? source.NearestInteractable) is FarmPlot plot)
                || !plot.TryGetHarvestInteractionPlant(source.gameObject, out plant))
            {
                plant = null;
                return false;
            }
            return CanShowFor(plant);
        }

        /// <summary>
        /// A null plant given here is filled from the parents by ResolveReferences.
        /// </summary>
        public void Configure(PlantInstance authoredOwnerPlant, RectTransform authoredPanelRoot,
            Image authoredCoinIcon, TMP_Text authoredAmountLabel)
        {
            ownerPlant = authoredOwnerPlant;
            panelRoot = authoredPanelRoot;
            coinIcon = authoredCoinIcon;
            amountLabel = authoredAmountLabel;
            ResolveReferences();
        }

        private void ResolveSharedTargets()
        {
            int frame = Time.frameCount;
            if (sharedResolvedFrame == frame)
                return;
            sharedResolvedFrame = frame;
            // Cleared first, so any early return below leaves no target from the previous frame.
            sharedHoveredPlant = null;
            sharedHarvestPlant = null;

            if (CameraPhotoModeController.IsActive || TouchUIBlocker.AnyClaimed)
                return;

            // Resolved before the pointer checks, so the harvest-key target still shows while the
            // mouse is over UI.
            TryResolveHarvestInteractionPlant(interaction, out sharedHarvestPlant);

            // A pointer over UI or the HUD suppresses only the mouse hover target.
            if ((EventSystem.current != null && EventSystem.current.IsPointerOverGameObject())
                || ExplorationGameplayHud.IsPointerOverHud(Input.mousePosition))
                return;

            Camera camera = ResolveWorldCamera();
            if (camera == null)
                return;
            if (sharedResolver == null)
                sharedResolver = new WorldHoverTargetResolver(rendererCacheSeconds);
            // Uses the raycast mask and distance of whichever view runs first in the frame.
            if (!sharedResolver.TryResolve(camera, Input.mousePosition, raycastMask, raycastDistance, out GameObject hoveredGameObject))
                return;
            // A parent search, so colliders on a plant's child objects still count.
            PlantInstance plant = hoveredGameObject != null ? hoveredGameObject.GetComponentInParent<PlantInstance>() : null;
            if (CanShowFor(plant))
                sharedHoveredPlant = plant;
        }

        /// <summary>
        /// The follow camera's active camera wins each call; otherwise the cached camera is kept,
        /// or Camera.main is taken once.
        /// </summary>
        private Camera ResolveWorldCamera()
        {
            if (CameraFollow3D.ActiveCamera != null)
                worldCamera = CameraFollow3D.ActiveCamera;
            else if (worldCamera == null)
                worldCamera = Camera.main;
            return worldCamera;
        }

        private void ResolveReferences()
        {
            if (ownerPlant == null)
                ownerPlant = GetComponentInParent<PlantInstance>();
            if (interaction == null)
                interaction = FindObjectOfType<CharacterInteraction>();
        }

        private void SetVisible(bool visible)
        {
            // Toggles the panel only when its active state actually differs.
            if (panelRoot != null && panelRoot.gameObject.activeSelf != visible)
                panelRoot.gameObject.SetActive(visible);
        }
    }
}
