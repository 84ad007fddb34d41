/*
 * Digs and restores grid-aligned water ponds for a character. It checks the selected inventory
 * item and the target cell, cuts the terrain through TerrainPondExcavator, and then either places
 * a new WaterPond or expands the largest adjacent pond into the cell. Grid geometry comes from a
 * LandGrid when one is found, and otherwise from a CharacterTilling component on the same object.
 * TryDig applies the terrain cut before spending the item, and calls Restore on the cut if
 * spending or placing fails afterward. RestorePond rebuilds a saved pond cell by cell without
 * inventory or sound, while the preview methods report whether a cell is valid and which cell
 * offsets a dig would cover.
 */
using System;
using Fenberio.Audio;
using Fenberio.Core;
using System.Diagnostics;
using Fenberio.Exploration;
using Fenberio.Inventory;
using Fenberio.Managers;
using Fenberio.World;
using UnityEngine;
namespace Fenberio.Farming
{
/// <summary>
/// Only one component of this type may sit on a GameObject. ResolveReferences looks up its sibling
/// components on that same object.
/// </summary>
[DisallowMultipleComponent]
[UnityEngine.AddComponentMenu("Fenberio/Character/Character Pond Digging")]
public sealed class CharacterPondDigging : MonoBehaviour, ICharacterControl
{
    [Header("References")]
    [SerializeField] private CharacterInventory inventory;
    /// <summary>
    /// When left unassigned, this is filled by GetComponent, and it supplies the range check used
    /// when the preview has no resolved target.
    /// </summary>
    [SerializeField] private CharacterInteraction interaction;
    /// <summary>
    /// If still missing when a new pond is placed, EnsurePlacement adds one at runtime.
    /// </summary>
    [SerializeField] private CharacterItemPlacement placement;
    /// <summary>
    /// Cached from LandGrid.Instance only in play mode, so OnValidate in the editor never stores
    /// the singleton.
    /// </summary>
    [SerializeField] private LandGrid landGrid;
    [HideInInspector]
    [SerializeField] private CharacterTilling grid;
    /// <summary>
    /// CanDigInternal and RestorePond both refuse to work while this is null.
    /// </summary>
    [SerializeField] private WaterPond pondPrefab;
    [SerializeField] private Transform placedPondParent;
    /// <summary>
    /// This field is not serialized and is always found with GetComponent. When it has a resolved
    /// target, that target replaces the interaction-range check.
    /// </summary>
    private CharacterPlacementPreview placementPreview;
    /// <summary>
    /// Set to true only for the duration of TryDigFromAutoAction, and makes
    /// IsWithinPlacementDistance accept any position.
    /// </summary>
    private bool automaticPlacementExecution;

    [Header("Pond Footprint")]
    [SerializeField, Tooltip("Pond footprint in grid/world units. The standard pond prefab is 1 x 1; its local X/Z scale is multiplied by this value.")]
    private Vector2 pondSize = Vector2.one;
    [SerializeField, InspectorName("地形裁切 Padding"), Tooltip("Added once to the total X/Z excavation side length. Negative values compensate for inclusive Terrain heightmap samples without changing the pond's logical 1 x 1 footprint.")]
    private float excavationPadding = DefaultExcavationPadding;
    [SerializeField, Min(0.01f), Tooltip("Terrain excavation depth in world units.")]
    private float excavationDepth = 0.5f;

    [Header("Interaction")]
    [SerializeField, Min(0f), Tooltip("Hold duration required to dig a pond. The action still waits for this duration when the progress UI is hidden.")]
    private float interactionDuration = 0.65f;
    [SerializeField, Tooltip("Action name displayed above the character while digging.")]
    private string interactionLabel = "挖掘水塘";

    [Header("Audio")]
    [SerializeField] private SoundCue dugSound = new();

    [Header("Debug")]
    [SerializeField] private FeatureDebugSettings debug = new();
    /// <summary>
    /// With the standard 1 x 1 pond this gives a 0.5 x 0.5 terrain cut.
    /// </summary>
    public const float DefaultExcavationPadding = -0.5f;

    /// <summary>Whether the selected inventory item is a pond tool.</summary>
    public bool IsHoldingPondTool
    {
        get
        {
            // The selected item itself is discarded here; only the kind check matters.
            return TryGetSelectedTool(out _);
        }
    }

    /// <summary>Pond footprint in grid units.</summary>
    public Vector2 PondSize
    {
        get { return pondSize; }
    }

    /// <summary>Added once to Terrain's X/Z excavation side length.</summary>
    public float ExcavationPadding
    {
        get { return excavationPadding; }
    }

    /// <summary>Computed total X/Z side length passed to terrain excavation and debug.</summary>
    public Vector2 ExcavationSize
    {
        get
        {
            // Each axis is pond side plus padding, clamped to at least 0.01. For example, (1, 1)
            // with -0.5 gives (0.5, 0.5), and with -2 it gives (0.01, 0.01).
            return new Vector2(Mathf.Max(0.01f, pondSize.x + excavationPadding),
                Mathf.Max(0.01f, pondSize.y + excavationPadding));
        }
    }

    /// <summary>Shared character-action duration used before the fixed action is executed.</summary>
    public float InteractionDuration
    {
        // Clamped again here because the field can change at runtime without OnValidate running.
        get { return Mathf.Max(0f, interactionDuration); }
    }

    /// <summary>Action name displayed above the character during pond digging.</summary>
    public string InteractionLabel
    {
        get
        {
            // A blank or whitespace label falls back to the default action name; any other label
            // is trimmed.
            return string.IsNullOrWhiteSpace(interactionLabel) ? "挖掘水塘" : interactionLabel.Trim();
        }
    }

    private void Awake()
    {
        ResolveReferences();
    }

    private void OnValidate()
    {
        interactionDuration = Mathf.Max(0f, interactionDuration);
        interactionLabel = string.IsNullOrWhiteSpace(interactionLabel) ? "挖掘水塘" : interactionLabel.Trim();
        pondSize.x = Mathf.Max(0.01f, pondSize.x);
        pondSize.y = Mathf.Max(0.01f, pondSize.y);
        // Bounds the padding so that the smaller pond side plus padding stays at least 0.01. This
        // keeps ExcavationSize from hitting its clamp on that axis.
        excavationPadding = Mathf.Max(0.01f - Mathf.Min(pondSize.x, pondSize.y), excavationPadding);
        excavationDepth = Mathf.Max(0.01f, excavationDepth);
        ResolveReferences();
    }

    /// <summary>
    /// Reusable buffer for GetPlacementPreviewCellOffsets, so the preview can query pond cells each
    /// call without allocating a new list.
    /// </summary>
    private readonly System.Collections.Generic.List<Vector2Int> previewOccupiedCoordinates = new(16);

    /// <summary>Digs one grid-sized pond cell at the prepared coordinate.</summary>
    public bool TryDig(Vector2Int coordinate, Vector3 worldPosition)
    {
        // The [DigProfile] timings below are logged on every successful dig. Each log line reports
        // the milliseconds since the previous mark.
        var totalStopwatch = Stopwatch.StartNew();
        long last = 0;

        // The tool check runs before CanDig, so holding a non-pond item fails before any grid or
        // terrain validation.
        if (!TryGetSelectedTool(out ItemDefinition selectedTool)
            || !CanDig(coordinate, worldPosition))
        {
            return false;
        }

        long t = totalStopwatch.ElapsedMilliseconds;
        UnityEngine.Debug.Log($"[DigProfile] CanDig: {t - last}ms");
        last = t;

        // CanDig has already required a grid, so this mostly fetches the origin, cell size and
        // plane to use in the calculations below.
        if (!TryGetGridContext(out Vector2 gridOrigin, out float gridCellSize, out ExplorationMovementPlane gridPlane))
        {
            return false;
        }

        Vector2 excavationSize = ExcavationSize;
        // The adjacent pond is chosen before the cut is prepared. Its existing cell centers are
        // passed to the excavator, so the new cut is shaped against the cells it will join.
        WaterPond adjacentPond = FindAdjacentPond(coordinate, gridOrigin, gridCellSize, gridPlane);
        // Snaps the position to the cell center. The height kept is Y on the XZ plane and Z
        // otherwise, taken from the caller's world position.
        Vector3 centerWorld = LandGridCell.GridToWorld(
            coordinate,
            gridOrigin,
            gridCellSize,
            gridPlane == ExplorationMovementPlane.WorldXZ ? worldPosition.y : worldPosition.z,
            gridPlane);

        var occupiedCellWorldCenters = new System.Collections.Generic.List<Vector3>(16);
        adjacentPond?.GetAllCellWorldCenters(gridOrigin, gridCellSize, gridPlane, occupiedCellWorldCenters);

        t = totalStopwatch.ElapsedMilliseconds;
        UnityEngine.Debug.Log($"[DigProfile] FindAdjacentPond+GetAllCellWorldCenters: {t - last}ms");
        last = t;

        // When there is no adjacent pond, the occupied list stays empty and this prepares a
        // standalone cut.
        if (!TerrainPondExcavator.TryPrepareExpandedPond(
            centerWorld,
            excavationSize,
            excavationDepth,
            occupiedCellWorldCenters,
            gridCellSize,
            out TerrainPondExcavator.ExcavationPatch excavation))
        {
            return false;
        }

        t = totalStopwatch.ElapsedMilliseconds;
        UnityEngine.Debug.Log($"[DigProfile] TryPrepareExpandedPond: {t - last}ms");
        last = t;

        // Terrain is modified before the item is spent. Every later failure path calls
        // excavation.Restore before returning false.
        excavation.Apply();

        t = totalStopwatch.ElapsedMilliseconds;
        UnityEngine.Debug.Log($"[DigProfile] excavation.Apply (SetHeights+Flush): {t - last}ms");
        last = t;

        bool expandedPond = adjacentPond != null;
        WaterPond pond;
        ItemDefinition consumedItem;
        if (expandedPond)
        {
            // Expanding consumes the tool first, and it must still be a selected PondTool at this
            // point.
            if (!inventory.TryConsumeSelected(ItemKind.PondTool, out consumedItem))
            {
                excavation.Restore();
                return false;
            }

            if (!adjacentPond.TryExpandToCell(coordinate, gridOrigin, gridCellSize, gridPlane))
            {
                // When expansion is refused, one of the consumed item is added back to the hotbar
                // before the cut is restored.
                inventory.Hotbar.Add(consumedItem, 1);
                excavation.Restore();
                return false;
            }

            t = totalStopwatch.ElapsedMilliseconds;
            UnityEngine.Debug.Log($"[DigProfile] TryExpandToCell (RefreshNow+RefreshNavigationObstacle+SyncTransforms): {t - last}ms");
            last = t;

            pond = adjacentPond;
        }
        else
        {
            // Only a new pond goes through CharacterItemPlacement. TryPlace consumes the item and
            // creates the pond in one call.
            EnsurePlacement();
            if (placement == null ||
                !placement.TryPlace(
                    ItemKind.PondTool,
                    pondPrefab,
                    centerWorld,
                    Quaternion.identity,
                    placedPondParent,
                    out pond,
                    out consumedItem))
            {
                excavation.Restore();
                return false;
            }

            // Only X and Z are scaled by pondSize, so a 2 x 1 pond doubles the prefab's X scale
            // and keeps Y and Z as they were.
            Vector3 originalPondScale = pond.transform.localScale;
            pond.transform.localScale = new Vector3(
                originalPondScale.x * pondSize.x,
                originalPondScale.y,
                originalPondScale.z * pondSize.y);
            // The name records the first cell dug. Later expansions keep this name.
            pond.name = $"Water Pond [{coordinate.x},{coordinate.y}]";
            pond.ConfigureGrid(gridCellSize, gridPlane);
            // A newly dug pond starts empty. The water amount appears in the debug log only when
            // the pond is expanded.
            pond.SetWater(0);
            // Adds a LandGridCell component when the prefab lacks one, so the pond carries one
            // like other grid-placed objects.
            EnsureGridOccupancy(pond);

            t = totalStopwatch.ElapsedMilliseconds;
            UnityEngine.Debug.Log($"[DigProfile] TryPlace+configure: {t - last}ms");
            last = t;
        }

        // Details are cleared over pondSize rather than the padded ExcavationSize. For the
        // standard case that means 1 x 1 instead of 0.5 x 0.5.
        int clearedTerrainDetails = CharacterTilling.ClearTerrainDetails(centerWorld, pondSize);

        t = totalStopwatch.ElapsedMilliseconds;
        UnityEngine.Debug.Log($"[DigProfile] ClearTerrainDetails ({clearedTerrainDetails} layer(s)): {t - last}ms");
        last = t;

        // Runs for both new and expanded ponds, after the footprint and terrain are final.
        BakeNavigationSnapshot(pond);

        t = totalStopwatch.ElapsedMilliseconds;
        UnityEngine.Debug.Log($"[DigProfile] BakeNavigationSnapshot: {t - last}ms");

        SoundManager.TryPlaySfx(dugSound);
        totalStopwatch.Stop();
        UnityEngine.Debug.Log($"[DigProfile] TOTAL: {totalStopwatch.ElapsedMilliseconds}ms");
        // The format "+0.##;-0.##;0" prints padding with its sign, so -0.5 appears as "-0.5", 0.25
        // as "+0.25", and zero as "0".
        debug.Log(
            this,
            nameof(CharacterPondDigging),
            expandedPond
                ? $"Used {consumedItem.DisplayName} to expand {pond.name} at " +
                  $"[{coordinate.x}, {coordinate.y}]; pond now owns {pond.CellCount} cells " +
                  $"with {pond.CurrentWater}/{pond.Capacity} water."
                : $"Used {consumedItem.DisplayName} to dig {pondSize.x:0.##} x {pondSize.y:0.##} pond " +
                  $"with {excavationSize.x:0.##} x {excavationSize.y:0.##} terrain cut " +
                  $"(padding {excavationPadding:+0.##;-0.##;0}) [{coordinate.x}, {coordinate.y}] " +
                  $"to depth {excavationDepth:0.##} at {centerWorld}.");
        return true;
    }

    /// <summary>Digs with automatic-action placement validation instead of manual interaction distance.</summary>
    public bool TryDigFromAutoAction(Vector2Int coordinate, Vector3 worldPosition)
    {
        // The flag is cleared in finally, so an exception inside TryDig cannot leave the distance
        // bypass switched on for later manual digs.
        automaticPlacementExecution = true;
        try
        {
            return TryDig(coordinate, worldPosition);
        }
        finally
        {
            automaticPlacementExecution = false;
        }
    }

    /// <summary>
    /// Validates the grid cell, placement distance and terrain cut.
    /// </summary>
    public bool CanDig(Vector2Int coordinate, Vector3 worldPosition)
    {
        // Full validation, including whether the terrain can be cut at the raw world position with
        // the single-cell ExcavationSize.
        return CanDigInternal(coordinate, worldPosition, true);
    }

    /// <summary>
    /// Recreates a destroyed pond's complete footprint and water amount without inventory or audio requirements.
    /// A pond that still holds a saved cell (the scene's own) is restored into instead of beside.
    /// </summary>
    public bool RestorePond(System.Collections.Generic.IReadOnlyList<Vector2Int> cells, int water)
    {
        // An empty or null cell list has nothing to rebuild and fails before any terrain is
        // touched.
        if (pondPrefab == null || cells == null || cells.Count == 0) return false;

        if (!TryGetGridContext(out Vector2 gridOrigin, out float gridCellSize, out ExplorationMovementPlane gridPlane))
        {
            return false;
        }

        LandGrid ledger = ActiveGrid;
        // Restored cells take their height from the LandGrid plane coordinate, or 0 when only the
        // CharacterTilling grid exists. They do not use a character position as TryDig does.
        float planeCoordinate = ledger != null ? ledger.PlaneCoordinate : 0f;
        Vector2 excavationSize = ExcavationSize;

        WaterPond pond = null;
        var activePonds = WaterPond.AllActive;
        // Ponds are scanned in outer order and saved cells in inner order. Both loops stop at the
        // first pond that contains any saved cell.
        for (int p = 0; p < activePonds.Count && pond == null; p++)
        {
            for (int i = 0; i < cells.Count && pond == null; i++)
            {
                if (activePonds[p] != null && activePonds[p].ContainsCell(cells[i], gridOrigin, gridCellSize, gridPlane))
                    pond = activePonds[p];
            }
        }

        // Cells are rebuilt in list order. The first creates the pond, unless one already holds a
        // saved cell, and later ones expand it; cells the pond holds are left as they are.
        // Each cut is prepared against the cells already restored, just as TryDig uses the
        // adjacent pond.
        for (int i = 0; i < cells.Count; i++)
        {
            Vector2Int coordinate = cells[i];
            if (pond != null && pond.ContainsCell(coordinate, gridOrigin, gridCellSize, gridPlane)) continue;
            // Cell centers here come from the grid alone, so the result is the same wherever the
            // character stands.
            Vector3 centerWorld = LandGridCell.GridToWorld(
                coordinate, gridOrigin, gridCellSize, planeCoordinate, gridPlane);

            var occupied = new System.Collections.Generic.List<Vector3>(16);
            if (pond != null)
            {
                pond.GetAllCellWorldCenters(gridOrigin, gridCellSize, gridPlane, occupied);
            }

            if (!TerrainPondExcavator.TryPrepareExpandedPond(
                    centerWorld, excavationSize, excavationDepth, occupied, gridCellSize, out var patch))
            {
                return false;
            }

            patch.Apply();

            if (pond == null)
            {
                // The pond is created directly with Instantiate rather than
                // CharacterItemPlacement, so no item is consumed and no distance check applies.
                pond = Instantiate(pondPrefab, centerWorld, Quaternion.identity, placedPondParent);
                Vector3 originalScale = pond.transform.localScale;
                pond.transform.localScale = new Vector3(
                    originalScale.x * pondSize.x, originalScale.y, originalScale.z * pondSize.y);
                pond.name = $"Water Pond [{coordinate.x},{coordinate.y}]";
                pond.ConfigureGrid(gridCellSize, gridPlane);
                pond.SetWater(0);
                EnsureGridOccupancy(pond);
            }
            else if (!pond.TryExpandToCell(coordinate, gridOrigin, gridCellSize, gridPlane))
            {
                return false;
            }

            // The returned count of cleared layers is not used during restore.
            CharacterTilling.ClearTerrainDetails(centerWorld, pondSize);
        }

        // Reachable only when every cut or expansion was skipped, which the continue above does
        // not allow. Any cell loop that runs assigns a pond.
        if (pond == null) return false;

        // Water is set once, after every cell is in place, rather than per cell.
        pond.SetWater(water);
        BakeNavigationSnapshot(pond);
        debug.Log(
            this,
            nameof(CharacterPondDigging),
            $"Restored {pond.name} with {pond.CellCount} cells and {pond.CurrentWater}/{pond.Capacity} water.");
        return true;
    }

    /// <summary>Validates a cell for the placement preview without checking the terrain cut.</summary>
    public bool CanPreviewDig(Vector2Int coordinate, Vector3 worldPosition)
    {
        // Skips the TerrainPondExcavator check so the preview can be evaluated cheaply each
        // frame-like query, while keeping the tool-independent checks.
        return CanDigInternal(coordinate, worldPosition, false);
    }

    private bool CanDigInternal(Vector2Int coordinate, Vector3 worldPosition, bool validateTerrain)
    {
        // Resolves references on every call, so a preview or dig made before Awake still finds
        // sibling components.
        ResolveReferences();
        bool hasGrid = ActiveGrid != null || grid != null;
        // LandGrid occupancy takes precedence. The static LandGridCell check with CharacterTilling
        // geometry is used only when no LandGrid exists.
        bool cellOccupied = ActiveGrid != null
            ? ActiveGrid.IsOccupied(coordinate)
            : grid != null && LandGridCell.IsOccupied(
                coordinate, grid.GridOrigin, grid.CellSize, grid.GridPlane);

        // The tool in hand is not checked here. TryDig checks it separately before calling CanDig.
        return pondPrefab != null
               && hasGrid
               && inventory != null
               && IsWithinPlacementDistance(worldPosition)
               && !cellOccupied
               && (!validateTerrain || TerrainPondExcavator.CanExcavate(
                   worldPosition, ExcavationSize, excavationDepth));
    }

    /// <summary>
    /// Collects offsets of the hovered cell and of every cell of the adjacent pond it would join.
    /// </summary>
    public void GetPlacementPreviewCellOffsets(
        Vector2Int coordinate,
        System.Collections.Generic.List<Vector2Int> results,
        out float cellSize)
    {
        // With no list to fill, the caller still receives a usable cell size of 1.
        if (results == null)
        {
            cellSize = 1f;
            return;
        }

        results.Clear();
        // The hovered cell is always offset (0, 0) and comes first, even when the grid context is
        // missing.
        results.Add(Vector2Int.zero);

        if (!TryGetGridContext(out Vector2 gridOrigin, out float gridCellSize, out ExplorationMovementPlane gridPlane))
        {
            cellSize = 1f;
            return;
        }

        cellSize = gridCellSize;
        WaterPond adjacentPond = FindAdjacentPond(coordinate, gridOrigin, gridCellSize, gridPlane);
        if (adjacentPond == null)
        {
            return;
        }

        previewOccupiedCoordinates.Clear();
        adjacentPond.GetAllCellCoordinates(gridOrigin, gridCellSize, gridPlane, previewOccupiedCoordinates);
        for (int i = 0; i < previewOccupiedCoordinates.Count; i++)
        {
            // Offsets are relative to the hovered cell. Hovering (5, 2) beside a pond at (4, 2)
            // and (3, 2) yields (0, 0), (-1, 0) and (-2, 0).
            Vector2Int offset = previewOccupiedCoordinates[i] - coordinate;
            // Skips duplicates, such as a pond cell equal to the hovered one, which would also
            // give (0, 0).
            if (!results.Contains(offset))
            {
                results.Add(offset);
            }
        }
    }

    private static void EnsureGridOccupancy(WaterPond pond)
    {
        // Adds the component only when the pond object has none, so repeated calls never stack
        // duplicates.
        if (pond != null && pond.GetComponent<LandGridCell>() == null)
            pond.gameObject.AddComponent<LandGridCell>();
    }

    /// <summary>Refreshes the pond's navigation obstacle after its shoreline changes.</summary>
    private static void BakeNavigationSnapshot(WaterPond pond)
    {
        // A null pond is ignored instead of throwing.
        pond?.RefreshNavigationObstacle();
    }

    private WaterPond FindAdjacentPond(
        Vector2Int coordinate,
        Vector2 gridOrigin,
        float gridCellSize,
        ExplorationMovementPlane gridPlane)
    {
        WaterPond selected = null;
        var candidates = WaterPond.AllActive;
        for (int i = 0; i < candidates.Count; i++)
        {
            WaterPond candidate = candidates[i];
            // Inactive or disabled ponds, and destroyed entries left in AllActive, are never
            // chosen for expansion.
            if (candidate == null || !candidate.isActiveAndEnabled
                || !candidate.IsAdjacentToCell(coordinate, gridOrigin, gridCellSize, gridPlane))
            {
                continue;
            }

            // Expansion touches only one owner, so the largest pond (then the lowest instance id)
            // is picked deterministically when several ponds are adjacent.
            if (selected == null || candidate.CellCount > selected.CellCount
                || (candidate.CellCount == selected.CellCount
                    && candidate.GetInstanceID() < selected.GetInstanceID()))
            {
                selected = candidate;
            }
        }

        return selected;
    }

    private bool TryGetGridContext(
        out Vector2 gridOrigin,
        out float gridCellSize,
        out ExplorationMovementPlane gridPlane)
    {
        // The LandGrid is preferred over the CharacterTilling grid. When neither exists, the
        // outputs are set to defaults (origin zero, cell size 1, XZ plane) and false is returned.
        LandGrid ledger = ActiveGrid;
        if (ledger != null)
        {
            gridOrigin = ledger.Origin;
            gridCellSize = ledger.CellSize;
            gridPlane = ledger.MovementPlane;
            return true;
        }

        if (grid != null)
        {
            gridOrigin = grid.GridOrigin;
            gridCellSize = grid.CellSize;
            gridPlane = grid.GridPlane;
            return true;
        }

        gridOrigin = Vector2.zero;
        gridCellSize = 1f;
        gridPlane = ExplorationMovementPlane.WorldXZ;
        return false;
    }

    private bool TryGetSelectedTool(out ItemDefinition item)
    {
        ResolveReferences();

        ItemStack stack = inventory != null ? inventory.SelectedStack : null;
        // An empty stack is treated like no selection, so the result is null and not a pond tool.
        item = stack == null || stack.IsEmpty ? null : stack.Item;
        return item != null && item.Kind == ItemKind.PondTool;
    }

    private void ResolveReferences()
    {
        if (inventory == null)
        {
            inventory = GetComponent<CharacterInventory>();
        }

        if (interaction == null)
        {
            interaction = GetComponent<CharacterInteraction>();
        }

        if (placement == null)
        {
            placement = GetComponent<CharacterItemPlacement>();
        }

        if (placementPreview == null)
        {
            placementPreview = GetComponent<CharacterPlacementPreview>();
        }

        // LandGrid.Instance is cached only while playing. ActiveGrid still reads it live when
        // nothing is cached.
        if (landGrid == null && Application.isPlaying)
        {
            landGrid = LandGrid.Instance;
        }

        if (grid == null)
        {
            grid = GetComponent<CharacterTilling>();
        }
    }

    private LandGrid ActiveGrid
    {
        // Reads the singleton on every access when no grid is assigned, so a LandGrid that appears
        // later is picked up.
        get { return landGrid != null ? landGrid : LandGrid.Instance; }
    }

    private bool IsWithinPlacementDistance(Vector3 worldPosition)
    {
        // Automatic actions skip both the preview target match and the interaction range.
        if (automaticPlacementExecution)
        {
            return true;
        }

        if (placementPreview != null && placementPreview.HasResolvedPlacementTarget)
        {
            // A resolved preview target is decisive: a position that does not match it fails even
            // if it is within interaction range.
            return placementPreview.IsResolvedPlacementTarget(worldPosition);
        }

        // With no CharacterInteraction component, any position is accepted.
        return interaction == null || interaction.IsWithinInteractionRangeAt(worldPosition);
    }

    private void EnsurePlacement()
    {
        ResolveReferences();

        // The placement component is created only on demand, so characters that only expand ponds
        // never gain it.
        if (placement == null)
        {
            placement = gameObject.AddComponent<CharacterItemPlacement>();
        }
    }
}
}
