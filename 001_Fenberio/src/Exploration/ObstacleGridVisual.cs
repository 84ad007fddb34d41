/*
 * Chooses between two authored child visuals of a grid obstacle, a straight piece and a corner
 * piece, and rotates the chosen one so it joins compatible obstacles in the four orthogonally
 * adjacent grid cells. Every enabled instance is kept in a shared static list. Enabling, disabling
 * during play, or any instance entering a new grid cell calls RefreshAll, because one obstacle
 * arriving or leaving changes its neighbours' masks too. RefreshNow converts the position to a
 * cell, builds a neighbour mask from the active CharacterObstacle components and turns it into a
 * Layout. ApplyLayout then toggles the children, rotates the shown one from the rotations captured
 * at first use, refreshes any ProjectedPlanarCollider and notifies navigation. Without a LandGrid,
 * the line visual (or the corner visual if there is no line) is shown with its captured rotation.
 */
using System;
using System.Collections.Generic;
using Fenberio.Farming;
using UnityEngine;

namespace Fenberio.Exploration
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(CharacterObstacle))]
    [RequireComponent(typeof(LandGridCell))]
    [AddComponentMenu("Fenberio/World/Obstacle Grid Visual")]
    public sealed class ObstacleGridVisual : MonoBehaviour
    {
        /// <summary>
        /// Bits run counterclockwise from +X, in the same order as NeighborOffsets and
        /// NeighborBits. The vertical bits mean the cells at grid +Y and -Y.
        /// </summary>
        [Flags]
        public enum NeighborMask
        {
            None = 0,
            PositiveX = 1 << 0,
            PositiveVertical = 1 << 1,
            NegativeX = 1 << 2,
            NegativeVertical = 1 << 3
        }

        /// <summary>
        /// Immutable result of ResolveLayout. VisualRoot is the child to show and is null when
        /// neither child exists. RotationDegrees is in grid terms and becomes a real rotation only
        /// in ResolveVisualLocalRotation.
        /// </summary>
        public readonly struct Layout
        {
            public Layout(
                GameObject visualRoot,
                bool isCorner,
                float rotationDegrees,
                NeighborMask neighbors)
            {
                VisualRoot = visualRoot;
                IsCorner = isCorner;
                RotationDegrees = rotationDegrees;
                Neighbors = neighbors;
            }

            public GameObject VisualRoot { get; }

            public bool IsCorner { get; }

            public float RotationDegrees { get; }

            public NeighborMask Neighbors { get; }
        }

        /// <summary>
        /// Parallel with NeighborBits: the offset at index i sets the bit at index i, so both
        /// arrays must be reordered together.
        /// </summary>
        private static readonly Vector2Int[] NeighborOffsets =
        {
            Vector2Int.right,
            Vector2Int.up,
            Vector2Int.left,
            Vector2Int.down
        };

        private static readonly NeighborMask[] NeighborBits =
        {
            NeighborMask.PositiveX,
            NeighborMask.PositiveVertical,
            NeighborMask.NegativeX,
            NeighborMask.NegativeVertical
        };

        /// <summary>
        /// Registry shared by every instance. RefreshAll walks it and drops entries whose objects
        /// were destroyed.
        /// </summary>
        private static readonly List<ObstacleGridVisual> Active = new();

        [Header("Connection")]
        [SerializeField]
        [Tooltip("只有连接 ID 相同的障碍物才会互相连接。")]
        private string connectionId = "barricade";

        /// <summary>
        /// Only this instance's flag is consulted when it examines a neighbour, so a link to a
        /// plain obstacle is decided from the side that has this component.
        /// </summary>
        [SerializeField]
        [Tooltip("开启后，没有邻接视觉组件的普通障碍物也会被视为可连接对象。")]
        private bool connectToPlainObstacles = true;

        [Header("Authored Visuals")]
        [SerializeField]
        [Tooltip("默认沿局部 X 轴连接的直线 Visual。")]
        private GameObject lineVisual;

        [SerializeField]
        [Tooltip("默认连接局部 +X 与 +Z（2D 模式为 +X 与 +Y）的拐角 Visual。")]
        private GameObject cornerVisual;

        /// <summary>
        /// Cached CharacterObstacle on this object. It is excluded from the neighbour scan so the
        /// obstacle never counts itself, and it is notified after each layout.
        /// </summary>
        private CharacterObstacle owner;
        /// <summary>
        /// Captured local rotations of the two children. They are read once, so every layout is
        /// composed from them rather than from the last rotation applied.
        /// </summary>
        private Quaternion lineBaseRotation;
        private Quaternion cornerBaseRotation;
        private bool baseRotationsCaptured;
        /// <summary>
        /// Grid and cell of the last RefreshNow that had a grid. LateUpdate compares against them
        /// to skip refreshes while the obstacle stays in one cell.
        /// </summary>
        private Vector2Int lastCoordinate;
        private LandGrid lastGrid;
        private bool hasCoordinate;

        public string ConnectionId => connectionId ?? string.Empty;

        public GameObject LineVisual => lineVisual;

        public GameObject CornerVisual => cornerVisual;

        public GameObject CurrentVisualRoot { get; private set; }

        public NeighborMask CurrentNeighbors { get; private set; }

        public float CurrentRotationDegrees { get; private set; }

        private void Awake()
        {
            ResolveReferences();
            CaptureBaseRotations();
        }

        private void OnEnable()
        {
            // Repeating Awake's setup is harmless: ResolveReferences only fills missing
            // references, and CaptureBaseRotations runs once.
            ResolveReferences();
            CaptureBaseRotations();

            // Keeps a single entry per instance in the shared list.
            if (!Active.Contains(this))
            {
                Active.Add(this);
            }

            // A new obstacle changes the masks of the cells around it, so every registered visual
            // is recomputed, not just this one.
            RefreshAll();
        }

        private void OnDisable()
        {
            // Removed before refreshing, so RefreshAll does not lay out this disabled instance.
            Active.Remove(this);

            if (Application.isPlaying)
            {
                RefreshAll();
            }
        }

        private void LateUpdate()
        {
            // Polled each frame. A refresh of all instances happens only on the first pass, when
            // the grid instance changes, or when this obstacle's cell changes.
            LandGrid grid = LandGrid.Instance;
            if (grid == null)
            {
                return;
            }

            Vector2Int coordinate = grid.WorldToGrid(transform.position);
            if (hasCoordinate &&
                lastGrid == grid &&
                lastCoordinate == coordinate)
            {
                return;
            }

            // The refresh includes this instance, whose RefreshNow updates the cached cell, so the
            // next frame returns early.
            RefreshAll();
        }

        private void OnValidate()
        {
            ResolveReferences();
            // Blank ids fall back to "barricade" and other ids are trimmed, since CanConnect
            // compares ids exactly and stray spaces would stop two obstacles from linking.
            connectionId = string.IsNullOrWhiteSpace(connectionId)
                ? "barricade"
                : connectionId.Trim();
        }

        public Layout ResolveLayout(LandGrid grid, Vector2Int coordinate)
        {
            return ResolveLayout(ResolveNeighborMask(grid, coordinate));
        }

        /// <summary>
        /// A fully spanned axis makes a straight piece, and horizontal wins when both axes are
        /// spanned, as in a cross. Otherwise two perpendicular neighbours make a corner, and a
        /// single neighbour or none gives a straight piece along its axis. Examples: +X, -X and +Y
        /// gives 0°. +Y, -Y and +X gives a vertical line at -90°. +X and +Y gives a corner at 0°.
        /// Only -Y gives a line at -90°. No neighbours gives 0°.
        /// </summary>
        public Layout ResolveLayout(NeighborMask neighbors)
        {
            bool spansHorizontal = Has(neighbors, NeighborMask.PositiveX) &&
                                   Has(neighbors, NeighborMask.NegativeX);
            bool spansVertical = Has(neighbors, NeighborMask.PositiveVertical) &&
                                 Has(neighbors, NeighborMask.NegativeVertical);
            bool isCorner = false;
            float rotationDegrees;

            if (spansHorizontal || spansVertical)
            {
                rotationDegrees = spansVertical && !spansHorizontal ? -90f : 0f;
            }
            else
            {
                isCorner = TryResolveCornerRotation(neighbors, out rotationDegrees);
                if (!isCorner)
                {
                    rotationDegrees = ResolveLineRotation(neighbors);
                }
            }

            // The corner piece is used only for a corner layout when it exists. Otherwise the line
            // piece is used, or the corner piece if there is no line piece, so a corner layout can
            // be drawn with the line child.
            GameObject visualRoot = isCorner && cornerVisual != null
                ? cornerVisual
                : lineVisual != null ? lineVisual : cornerVisual;

            return new Layout(
                visualRoot,
                isCorner,
                rotationDegrees,
                neighbors);
        }

        public void RefreshNow()
        {
            // RefreshNow is public, so it sets up references and base rotations itself before
            // ApplyLayout reads them.
            ResolveReferences();
            CaptureBaseRotations();

            LandGrid grid = LandGrid.Instance;
            if (grid == null)
            {
                // With no neighbours, ResolveVisualLocalRotation keeps the captured rotation. Here
                // the plane comes from MovementPlaneUtility instead of the grid.
                ApplyLayout(
                    new Layout(
                        lineVisual != null ? lineVisual : cornerVisual,
                        false,
                        0f,
                        NeighborMask.None),
                    MovementPlaneUtility.Resolve(this));
                return;
            }

            Vector2Int coordinate = grid.WorldToGrid(transform.position);
            ApplyLayout(
                ResolveLayout(grid, coordinate),
                grid.MovementPlane);

            // The cache is written only on the grid path. Without a grid, LateUpdate returns
            // before reading it.
            lastGrid = grid;
            lastCoordinate = coordinate;
            hasCoordinate = true;
        }

        public static void RefreshAll()
        {
            // Walks backwards so RemoveAt on destroyed entries does not shift items not yet
            // visited.
            for (int i = Active.Count - 1; i >= 0; i--)
            {
                ObstacleGridVisual visual = Active[i];
                // Unity's overloaded null check is also true for destroyed objects still held in
                // the list.
                if (visual == null)
                {
                    Active.RemoveAt(i);
                    continue;
                }

                visual.RefreshNow();
            }
        }

        public static Quaternion RotationForPlane(
            float degrees,
            ExplorationMovementPlane plane)
        {
            // For WorldXY the visual turns about Z; for any other plane it turns about Y.
            return plane == ExplorationMovementPlane.WorldXY
                ? Quaternion.Euler(0f, 0f, degrees)
                : Quaternion.Euler(0f, degrees, 0f);
        }

        public static Quaternion ResolveVisualLocalRotation(
            Quaternion obstacleWorldRotation,
            Quaternion authoredLocalRotation,
            Layout layout,
            ExplorationMovementPlane plane)
        {
            // With no neighbours, the captured rotation is kept as is, relative to the obstacle,
            // whatever the obstacle's world rotation.
            if (layout.Neighbors == NeighborMask.None)
            {
                return authoredLocalRotation;
            }

            // For WorldXY the angle is negated before turning about Z. For example, a -90°
            // vertical line becomes Euler(0, 0, 90) in XY and Euler(0, -90, 0) otherwise. The
            // captured rotation is applied after the plane turn, as if it were world-relative.
            Quaternion desiredWorldRotation =
                RotationForPlane(plane == ExplorationMovementPlane.WorldXY ? -layout.RotationDegrees : layout.RotationDegrees, plane) *
                authoredLocalRotation;

            // Multiplying by the inverse of the obstacle's world rotation turns the desired world
            // rotation into a local one, so a rotated obstacle root does not change how the piece
            // lines up with the grid.
            return Quaternion.Inverse(obstacleWorldRotation) *
                   desiredWorldRotation;
        }

        /// <summary>
        /// For each of the four offsets, scans all active obstacles, converts each position to a
        /// cell, and sets that direction's bit on the first connectable match. The work is four
        /// passes over the obstacle list. A null grid yields no neighbours.
        /// </summary>
        private NeighborMask ResolveNeighborMask(LandGrid grid, Vector2Int coordinate)
        {
            if (grid == null)
            {
                return NeighborMask.None;
            }

            NeighborMask mask = NeighborMask.None;
            IReadOnlyList<CharacterObstacle> obstacles = CharacterObstacle.AllActive;

            for (int i = 0; i < NeighborOffsets.Length; i++)
            {
                Vector2Int neighborCoordinate = coordinate + NeighborOffsets[i];

                for (int j = 0; j < obstacles.Count; j++)
                {
                    CharacterObstacle candidate = obstacles[j];
                    if (candidate == null ||
                        candidate == owner ||
                        !CanConnect(candidate))
                    {
                        continue;
                    }

                    Vector2Int candidateCoordinate =
                        grid.WorldToGrid(candidate.transform.position);

                    if (candidateCoordinate != neighborCoordinate)
                    {
                        continue;
                    }

                    mask |= NeighborBits[i];
                    break;
                }
            }

            return mask;
        }

        /// <summary>
        /// A candidate without this component connects only when this instance's
        /// connectToPlainObstacles is set. A candidate with it needs an exactly equal,
        /// case-sensitive ConnectionId.
        /// </summary>
        private bool CanConnect(CharacterObstacle candidate)
        {
            ObstacleGridVisual candidateVisual =
                candidate.GetComponent<ObstacleGridVisual>();

            if (candidateVisual == null)
            {
                return connectToPlainObstacles;
            }

            return string.Equals(
                ConnectionId,
                candidateVisual.ConnectionId,
                StringComparison.Ordinal);
        }

        /// <summary>
        /// Called only when neither axis is fully spanned, so the mask holds at most one bit per
        /// axis and at most one pair below can match; their order does not matter. Right+up is the
        /// unrotated corner, up+left is -90°, left+down is 180° and down+right is 90°.
        /// </summary>
        private static bool TryResolveCornerRotation(NeighborMask mask, out float degrees)
        {
            bool right = Has(mask, NeighborMask.PositiveX);
            bool up = Has(mask, NeighborMask.PositiveVertical);
            bool left = Has(mask, NeighborMask.NegativeX);
            bool down = Has(mask, NeighborMask.NegativeVertical);

            if (right && up)
            {
                degrees = 0f;
                return true;
            }

            if (up && left)
            {
                degrees = -90f;
                return true;
            }

            if (left && down)
            {
                degrees = 180f;
                return true;
            }

            if (down && right)
            {
                degrees = 90f;
                return true;
            }

            degrees = 0f;
            return false;
        }

        /// <summary>
        /// Reached with zero or one neighbour: a lone vertical neighbour gives -90°, and a lone
        /// horizontal neighbour or none gives 0°.
        /// </summary>
        private static float ResolveLineRotation(NeighborMask mask)
        {
            bool hasHorizontal = Has(mask, NeighborMask.PositiveX) ||
                                 Has(mask, NeighborMask.NegativeX);
            bool hasVertical = Has(mask, NeighborMask.PositiveVertical) ||
                               Has(mask, NeighborMask.NegativeVertical);

            return hasVertical && !hasHorizontal ? -90f : 0f;
        }

        /// <summary>
        /// Shows only the chosen child, and hides both when VisualRoot is null. Rotates only the
        /// shown child and records the result in the Current properties. It then refreshes the
        /// projected collider's cache and bounds because the visible geometry changed, and finally
        /// calls the owner's NotifyNavigationChanged.
        /// </summary>
        private void ApplyLayout(
            Layout layout,
            ExplorationMovementPlane plane)
        {
            if (lineVisual != null)
            {
                lineVisual.SetActive(layout.VisualRoot == lineVisual);
            }

            if (cornerVisual != null)
            {
                cornerVisual.SetActive(layout.VisualRoot == cornerVisual);
            }

            if (layout.VisualRoot == lineVisual && lineVisual != null)
            {
                lineVisual.transform.localRotation = ResolveVisualLocalRotation(
                    transform.rotation,
                    lineBaseRotation,
                    layout,
                    plane);
            }
            else if (layout.VisualRoot == cornerVisual && cornerVisual != null)
            {
                cornerVisual.transform.localRotation = ResolveVisualLocalRotation(
                    transform.rotation,
                    cornerBaseRotation,
                    layout,
                    plane);
            }

            CurrentVisualRoot = layout.VisualRoot;
            CurrentNeighbors = layout.Neighbors;
            CurrentRotationDegrees = layout.RotationDegrees;

            ProjectedPlanarCollider projectedCollider =
                GetComponent<ProjectedPlanarCollider>();
            if (projectedCollider != null)
            {
                projectedCollider.RefreshCache();
                projectedCollider.SyncPlanarCollisionBodyBounds();
            }

            owner?.NotifyNavigationChanged();
        }

        /// <summary>
        /// Serialized references take precedence. Missing ones are filled from direct children
        /// named "LineVisual" and "CornerVisual", found with transform.Find.
        /// </summary>
        private void ResolveReferences()
        {
            if (owner == null)
            {
                owner = GetComponent<CharacterObstacle>();
            }

            if (lineVisual == null)
            {
                Transform transformChild = transform.Find("LineVisual");
                if (transformChild != null)
                {
                    lineVisual = transformChild.gameObject;
                }
            }

            if (cornerVisual == null)
            {
                Transform transformChild = transform.Find("CornerVisual");
                if (transformChild != null)
                {
                    cornerVisual = transformChild.gameObject;
                }
            }
        }

        private void CaptureBaseRotations()
        {
            // Runs once per instance, so a child found after the first capture keeps identity as
            // its base rotation.
            if (baseRotationsCaptured)
            {
                return;
            }

            lineBaseRotation = lineVisual != null
                ? lineVisual.transform.localRotation
                : Quaternion.identity;
            cornerBaseRotation = cornerVisual != null
                ? cornerVisual.transform.localRotation
                : Quaternion.identity;
            baseRotationsCaptured = true;
        }

        private static bool Has(NeighborMask value, NeighborMask flag)
        {
            // True when any bit of flag is set in value.
            return (value & flag) != 0;
        }
    }
}
