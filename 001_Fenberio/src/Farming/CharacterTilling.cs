/*
 * Lets a character turn a grid cell into a farm plot while the selected inventory stack holds a
 * tilling-tool item. TryTill checks the tool and CanTill, hands spawning to the placement
 * component, then aligns the new plot to the grid plane, prepares the terrain under it and plays a
 * sound. Grid math goes through the live land grid when one is found (the assigned one, else the
 * shared instance), and otherwise through the hidden serialized origin, cell size and plane
 * values. CreateFieldForRestore rebuilds a plot without tool or range checks, first removing wild
 * plants that hold the cell, and a static helper wipes terrain detail layers over a rectangle.
 */
using Fenberio.Audio;
using Fenberio.Core;
using Fenberio.Inventory;
using UnityEngine;

namespace Fenberio.Farming
{
    /// <summary>
    /// Enables the character to place a farmland from the tilling tool in the selected hotbar slot.
    /// Attach to the same GameObject as <see cref="CharacterInventory"/>.
    /// </summary>
    /// <remarks>
    /// The script assumes the default stage uses the X/Y plane (Z = 0) or the X/Z plane (Y = 0).
    /// A specific field reference can replace the default grid without changing this tool's logic.
    /// </remarks>
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Character/Character Tilling")]
    public sealed class CharacterTilling : MonoBehaviour, Fenberio.Exploration.ICharacterControl
    {
        [Header("References")]
        [SerializeField] private CharacterInventory inventory;
        /// <summary>
        /// Used only for the range check, and only when the placement preview has no resolved
        /// target.
        /// </summary>
        [SerializeField] private Fenberio.Exploration.CharacterInteraction interaction;
        [SerializeField] private CharacterItemPlacement placement;
        [SerializeField] private LandGrid landGrid;
        [SerializeField] private FarmPlot fieldPrefab;
        [SerializeField] private Transform placedFieldParent;

        [Header("Grid")]
        // The live field and grid are the authority. These fields keep old scenes readable until inspector fallback is refreshed.
        [HideInInspector]
        [SerializeField] private Vector2 gridOrigin = Vector2.zero;
        [HideInInspector]
        [SerializeField, Min(0.1f)] private float cellSize = 1f;
        /// <summary>
        /// Loads values saved under the earlier field name, so older scenes keep their plane
        /// coordinate.
        /// </summary>
        [UnityEngine.Serialization.FormerlySerializedAs("gridPlaneZ")]
        [HideInInspector]
        [SerializeField] private float gridPlaneCoordinate;

        [Header("Interaction")]
        [SerializeField, Min(0f), Tooltip("Hold duration required to cultivate a field. The action still waits for this duration when the progress UI is hidden.")]
        private float interactionDuration = 0.65f;
        [SerializeField, Tooltip("Action name displayed above the character while cultivating.")]
        private string interactionLabel = "开垦农田";

        [Header("Audio")]
        [SerializeField] private SoundCue tilledSound = new SoundCue();

        [Header("Debug")]
        [SerializeField] private FeatureDebugSettings debug = new FeatureDebugSettings();

        private CharacterPlacementPreview placementPreview;
        /// <summary>
        /// True only while TryTillFromAutoAction runs; it makes IsWithinPlacementDistance skip the
        /// range check.
        /// </summary>
        private bool automaticPlacementExecution;

        public Vector2 GridOrigin => ActiveGrid != null ? ActiveGrid.Origin : gridOrigin;
        /// <summary>
        /// Clamped again here, so a serialized value below 0.1 still yields a usable cell size even
        /// if OnValidate never ran.
        /// </summary>
        public float CellSize => ActiveGrid != null ? ActiveGrid.CellSize : Mathf.Max(0.1f, cellSize);
        public float GridPlaneCoordinate => ActiveGrid != null ? ActiveGrid.PlaneCoordinate : gridPlaneCoordinate;
        /// <summary>
        /// Without a grid, the plane comes from the character's motor, defaulting to WorldXY.
        /// </summary>
        public Exploration.ExplorationMovementPlane GridPlane => ActiveGrid != null ? ActiveGrid.MovementPlane : ResolveMovementPlane();
        public bool IsHoldingTillingTool => TryGetSelectedTool(out _);
        public float InteractionDuration => Mathf.Max(0f, interactionDuration);
        public string InteractionLabel => string.IsNullOrWhiteSpace(interactionLabel)
            ? "开垦农田"
            : interactionLabel.Trim();
        /// <summary>
        /// The assigned grid wins over the singleton; if both are null, every grid property and
        /// conversion falls back to the serialized values.
        /// </summary>
        private LandGrid ActiveGrid => landGrid != null ? landGrid : LandGrid.Instance;

        private void Awake()
        {
            ResolveReferences();
        }

        private void OnValidate()
        {
            // Repeats the same clamping and label defaults as the property getters, so the
            // inspector shows the values that will actually be used.
            cellSize = Mathf.Max(0.1f, cellSize);
            interactionDuration = Mathf.Max(0f, interactionDuration);
            interactionLabel = string.IsNullOrWhiteSpace(interactionLabel)
                ? "开垦农田"
                : interactionLabel.Trim();
            ResolveReferences();
        }

        public bool TryTill(Vector2Int coordinate, Vector3 worldPosition)
        {
            // The tool check comes first; CanTill then checks prefab, inventory, range and whether
            // the cell is already occupied.
            if (!TryGetSelectedTool(out ItemDefinition tool) || !CanTill(coordinate, worldPosition))
                return false;

            EnsurePlacement();
            // TryPlace is given the tilling-tool kind and reports the item it used, whose name
            // feeds the log below; on failure nothing here has been changed.
            if (placement == null
                || !placement.TryPlace(ItemKind.TillingTool, fieldPrefab, worldPosition, Quaternion.identity,
                    placedFieldParent, out FarmPlot field, out ItemDefinition item))
            {
                return false;
            }

            field.name = $"Field [{coordinate.x},{coordinate.y}]";
            Vector3 fieldPosition = field.transform.position;
            // On any plane other than X/Y the plot height is forced to 0.001, whatever height
            // placement chose.
            if (GridPlane != Exploration.ExplorationMovementPlane.WorldXY)
                fieldPosition.y = 0.001f;
            field.transform.position = fieldPosition;
            Exploration.MovementPlaneSurface movementPlaneSurface = field.GetComponent<Exploration.MovementPlaneSurface>();
            if (movementPlaneSurface != null)
                movementPlaneSurface.ApplyPlane(GridPlane, convertWorldPosition: false);
            // Both out values are used only in the debug log.
            field.PrepareTerrainSurface(
                out int clearedVegetationLayerCount,
                out bool paintedTerrainSurface);
            // If the sound manager cannot play the configured cue, the farmland-unlock sound is
            // tried instead.
            if (!Managers.SoundManager.TryPlaySfx(tilledSound))
                GameplayAudioRouter.TryPlayFarmlandUnlock();
            debug.Log(this, nameof(CharacterTilling),
                $"Used {item.DisplayName} to till cell [{coordinate.x}, {coordinate.y}] at {worldPosition}; " +
                $"cleared {clearedVegetationLayerCount} Terrain detail layer(s), " +
                $"painted Terrain surface: {paintedTerrainSurface}.");
            return true;
        }

        public bool TryTillFromAutoAction(Vector2Int coordinate, Vector3 worldPosition)
        {
            automaticPlacementExecution = true;
            // The finally block resets the flag even if TryTill throws, so later manual tilling is
            // range-checked again.
            try
            {
                return TryTill(coordinate, worldPosition);
            }
            finally
            {
                automaticPlacementExecution = false;
            }
        }

        public static int ClearTerrainDetails(Vector3 worldCenter, float worldSize)
        {
            // A non-positive size becomes 0.01, and the area is always a square.
            float size = Mathf.Max(0.01f, worldSize);
            return ClearTerrainDetails(worldCenter, new Vector2(size, size));
        }

        public static int ClearTerrainDetails(Vector3 worldCenter, Vector2 worldSize)
        {
            float width = Mathf.Max(0.01f, worldSize.x);
            float length = Mathf.Max(0.01f, worldSize.y);
            float halfWidth = width * 0.5f;
            float halfLength = length * 0.5f;
            // The rectangle lies in world X and Z; the Y of worldCenter is ignored, so this
            // targets ground on the X/Z plane.
            float cellLeft = worldCenter.x - halfWidth;
            float cellRight = worldCenter.x + halfWidth;
            float cellBack = worldCenter.z - halfLength;
            float cellForward = worldCenter.z + halfLength;
            int clearedLayerCount = 0;

            foreach (Terrain terrain in Terrain.activeTerrains)
            {
                TerrainData data = terrain != null ? terrain.terrainData : null;
                // Terrains with no detail map or no detail prototypes have nothing to clear.
                if (data == null || data.detailWidth <= 0 || data.detailHeight <= 0 ||
                    data.detailPrototypes.Length == 0)
                {
                    continue;
                }

                Vector3 origin = terrain.transform.position;
                Vector3 terrainSize = data.size;
                // Intersects the requested rectangle with this terrain's bounds; no overlap skips
                // the terrain.
                float overlapLeft = Mathf.Max(cellLeft, origin.x);
                float overlapRight = Mathf.Min(cellRight, origin.x + terrainSize.x);
                float overlapBack = Mathf.Max(cellBack, origin.z);
                float overlapForward = Mathf.Min(cellForward, origin.z + terrainSize.z);
                if (overlapRight <= overlapLeft || overlapForward <= overlapBack)
                    continue;

                int detailWidth = data.detailWidth;
                int detailHeight = data.detailHeight;
                // World offsets are mapped to detail-map indices, flooring starts and ceiling ends
                // so partly covered samples are cleared. Example: terrain at x=0, width 100,
                // detailWidth 512, overlap 10 to 11 gives start floor(51.2)=51, end
                // ceil(56.32)=57, so 6 columns.
                int startX = Mathf.Clamp(Mathf.FloorToInt(
                    (overlapLeft - origin.x) / terrainSize.x * detailWidth), 0, detailWidth);
                int endX = Mathf.Clamp(Mathf.CeilToInt(
                    (overlapRight - origin.x) / terrainSize.x * detailWidth), 0, detailWidth);
                int startY = Mathf.Clamp(Mathf.FloorToInt(
                    (overlapBack - origin.z) / terrainSize.z * detailHeight), 0, detailHeight);
                int endY = Mathf.Clamp(Mathf.CeilToInt(
                    (overlapForward - origin.z) / terrainSize.z * detailHeight), 0, detailHeight);

                int columns = endX - startX;
                int height = endY - startY;
                if (columns <= 0 || height <= 0)
                    continue;

                // Writes go to the terrain data this call returns; if it returns null the terrain
                // is skipped.
                TerrainData writableData = RuntimeTerrainDataInstance.EnsureWritable(terrain);
                if (writableData == null)
                    continue;

                // SetDetailLayer takes the array as [y, x], hence height first; a new int array is
                // all zeros, meaning no detail instances.
                var emptyDetails = new int[height, columns];
                for (int layer = 0; layer < writableData.detailPrototypes.Length; layer++)
                {
                    writableData.SetDetailLayer(startX, startY, layer, emptyDetails);
                    // Counts layers per terrain, so two overlapping terrains with three layers
                    // each return 6.
                    clearedLayerCount++;
                }
                terrain.Flush();
            }

            return clearedLayerCount;
        }

        public bool CanTill(Vector2Int coordinate, Vector3 worldPosition)
        {
            // CanTill does not check the held tool; TryTill does that separately.
            ResolveReferences();
            return fieldPrefab != null
                && inventory != null
                && IsWithinPlacementDistance(worldPosition)
                && !LandGridCell.IsOccupied(coordinate, GridOrigin, CellSize, GridPlane);
        }

        public FarmPlot CreateFieldForRestore(Vector2Int coordinate)
        {
            ResolveReferences();
            if (fieldPrefab == null)
                return null;

            // Keeps releasing occupants until no cell is found at the coordinate; an occupant that
            // is not under a wild plant aborts the restore with null.
            while (LandGridCell.TryGetCell(coordinate, GridOrigin, CellSize, GridPlane, out LandGridCell occupiedCell))
            {
                if (!TryReleaseWildPlantCellForRestore(occupiedCell))
                    return null;
            }

            Vector3 worldPosition = GridToWorld(coordinate);
            // Instantiated directly, bypassing the placement component, the inventory and the
            // range check, but with the same naming and plane alignment as TryTill.
            FarmPlot field = Instantiate(fieldPrefab, worldPosition, Quaternion.identity, placedFieldParent);
            field.name = $"Field [{coordinate.x},{coordinate.y}]";
            Vector3 fieldPosition = field.transform.position;
            if (GridPlane != Exploration.ExplorationMovementPlane.WorldXY)
                fieldPosition.y = 0.001f;
            field.transform.position = fieldPosition;
            Exploration.MovementPlaneSurface movementPlaneSurface = field.GetComponent<Exploration.MovementPlaneSurface>();
            if (movementPlaneSurface != null)
                movementPlaneSurface.ApplyPlane(GridPlane, convertWorldPosition: false);
            debug.Log(this, nameof(CharacterTilling),
                $"Restored field at cell [{coordinate.x}, {coordinate.y}].");
            return field;
        }

        internal static bool TryReleaseWildPlantCellForRestore(LandGridCell occupiedCell)
        {
            if (occupiedCell == null)
                return false;

            World.WildPlantGatherable wildPlant = occupiedCell.
                GetComponentInParent<World.WildPlantGatherable>();
            if (wildPlant == null)
                return false;

            GameObject plantRoot = wildPlant.gameObject;
            // Deactivated first because Destroy in play mode only takes effect later; in edit mode
            // DestroyImmediate is used instead.
            plantRoot.SetActive(false);
            if (Application.isPlaying)
                Destroy(plantRoot);
            else
                DestroyImmediate(plantRoot);
            return true;
        }

        /// <summary>
        /// Uses the live grid when present, else the fallback origin, size and plane.
        /// </summary>
        public Vector2Int SnapToGrid(Vector3 worldPosition)
        {
            return ActiveGrid != null
                ? ActiveGrid.WorldToGrid(worldPosition)
                : LandGridCell.WorldToGrid(worldPosition, GridOrigin, CellSize, GridPlane);
        }

        public Vector3 GridToWorld(Vector2Int coordinate)
        {
            return ActiveGrid != null
                ? ActiveGrid.GridToWorld(coordinate)
                : LandGridCell.GridToWorld(
                    coordinate, GridOrigin, CellSize, GridPlaneCoordinate, GridPlane);
        }

        /// <summary>
        /// This static overload passes no plane and ignores any live grid.
        /// </summary>
        public static Vector2Int SnapToGrid(Vector3 worldPosition, Vector2 origin, float size)
        {
            return LandGridCell.WorldToGrid(worldPosition, origin, size);
        }

        private bool TryGetSelectedTool(out ItemDefinition item)
        {
            ResolveReferences();
            ItemStack selected = inventory != null ? inventory.SelectedStack : null;
            // A null or empty stack yields a null item and false.
            item = selected != null && !selected.IsEmpty ? selected.Item : null;
            return item != null && item.Kind == ItemKind.TillingTool;
        }

        private Exploration.ExplorationMovementPlane ResolveMovementPlane()
        {
            Exploration.CharacterMotor2D motor = GetComponent<Exploration.CharacterMotor2D>();
            return motor != null
                ? motor.MovementPlane
                : Exploration.ExplorationMovementPlane.WorldXY;
        }

        private void ResolveReferences()
        {
            if (inventory == null)
                inventory = GetComponent<CharacterInventory>();
            if (interaction == null)
                interaction = GetComponent<Exploration.CharacterInteraction>();
            if (placement == null)
                placement = GetComponent<CharacterItemPlacement>();
            if (placementPreview == null)
                placementPreview = GetComponent<CharacterPlacementPreview>();
            // The singleton is only looked up in play mode, so editing in the inspector does not
            // store a scene instance in the field.
            if (landGrid == null && Application.isPlaying)
                landGrid = LandGrid.Instance;
        }

        private bool IsWithinPlacementDistance(Vector3 worldPosition)
        {
            // Automatic actions are treated as always in range.
            if (automaticPlacementExecution)
                return true;

            // A resolved preview target takes precedence: the position must match that target, and
            // interaction range is not consulted.
            if (placementPreview != null && placementPreview.HasResolvedPlacementTarget)
                return placementPreview.IsResolvedPlacementTarget(worldPosition);

            // With no interaction component the position counts as in range.
            return interaction == null || interaction.IsWithinInteractionRangeAt(worldPosition);
        }

        private void EnsurePlacement()
        {
            ResolveReferences();
            // Adds the component at runtime when none exists, so TryTill can still spawn the plot.
            if (placement == null)
                placement = gameObject.AddComponent<CharacterItemPlacement>();
        }
    }
}
