/*
 * Sets the horizontal gap of the sibling GridLayoutGroup so that one row of fixed-width cells fits
 * the rect's width minus padding, without ever going above the preferred spacing. The column count
 * is the item count capped at MaximumColumns. In play mode the item count comes from Configure; in
 * the editor it is the number of active children. The fit is recomputed on enable, on resize, on
 * child changes and on every editor frame, and the vertical spacing is never touched.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Fenberio.UI
{
    /// <summary>
    /// Keeps a Grid Layout's cell width intact while shrinking gaps as the
    /// available width shrinks; gaps never exceed the preferred spacing.
    /// </summary>
    [ExecuteAlways]
    [DisallowMultipleComponent]
    [RequireComponent(typeof(GridLayoutGroup))]
    [AddComponentMenu("Fenberio/UI/Auto Fit Grid Spacing")]
    public sealed class AutoFitGridSpacing : MonoBehaviour
    {
        /// <summary>
        /// Upper bound for the gap. It is used unchanged when there are fewer than two columns or
        /// no positive width to fit into.
        /// </summary>
        [SerializeField] private float preferredHorizontalSpacing = 2f;
        [SerializeField, Min(1)] private int maximumColumns = 10;

        /// <summary>
        /// Read only in play mode; in the editor, Apply counts active children instead.
        /// </summary>
        [SerializeField, Min(0)] private int visibleItemCount;
        private RectTransform cachedRectTransform;
        private GridLayoutGroup cachedGrid;

        public float PreferredHorizontalSpacing => preferredHorizontalSpacing;
        public int MaximumColumns => Mathf.Max(1, maximumColumns);
        public int VisibleItemCount => Mathf.Max(0, visibleItemCount);

        /// <summary>
        /// Clamps the inputs and fits at once with the given count, whether or not the game is
        /// playing.
        /// </summary>
        public void Configure(float preferredSpacing, int columns, int itemCount)
        {
            preferredHorizontalSpacing = preferredSpacing;
            maximumColumns = Mathf.Max(1, columns);
            visibleItemCount = Mathf.Max(0, itemCount);
            Apply(visibleItemCount);
        }

        /// <summary>
        /// Chooses the item count source: the configured count at runtime, or a live child count so
        /// an edit-mode preview matches the hierarchy.
        /// </summary>
        public void Apply() => Apply(Application.isPlaying ? VisibleItemCount : CountPreviewItems());

        private void Apply(int itemCount)
        {
            var rect = RectTransform;
            var grid = Grid;
            if (rect == null || grid == null) return;

            var width = Mathf.Max(0, itemCount);
            // Zero items gives zero columns, and one item gives one column; both skip the fit
            // below and keep the preferred gap.
            var columns = Mathf.Min(width, MaximumColumns);
            var spacing = preferredHorizontalSpacing;
            var availableWidth = rect.rect.width - grid.padding.horizontal;
            if (columns > 1 && availableWidth > 0f)
            {
                // The width left after the cells is shared across columns - 1 gaps. For example,
                // 85 wide with no padding, 4 columns and 20-wide cells gives (85 - 80) / 3 ≈ 1.67,
                // which is below a preferred 2, so 1.67 is used.
                var availableGap = (availableWidth - columns * grid.cellSize.x) / (columns - 1);
                spacing = Mathf.Min(preferredHorizontalSpacing, availableGap);
            }

            var oldSpacing = grid.spacing;
            // Returns without assigning when the gap is effectively unchanged, so repeated calls
            // from Update write nothing.
            if (Mathf.Approximately(oldSpacing.x, spacing)) return;
            grid.spacing = new Vector2(spacing, oldSpacing.y);
        }

        private int CountPreviewItems()
        {
            var count = 0;
            for (var i = 0; i < transform.childCount; i++)
            {
                var child = transform.GetChild(i);
                // activeSelf counts a child by its own flag only, ignoring whether its parents are
                // active.
                if (child != null && child.gameObject.activeSelf) count++;
            }

            return count;
        }

        /// <summary>
        /// Cached lazily. If the transform is not a RectTransform, this stays null and Apply
        /// returns early.
        /// </summary>
        private RectTransform RectTransform => cachedRectTransform != null
            ? cachedRectTransform
            : cachedRectTransform = transform as RectTransform;

        private GridLayoutGroup Grid => cachedGrid != null
            ? cachedGrid
            : cachedGrid = GetComponent<GridLayoutGroup>();

        private void OnEnable() => Apply();
        private void OnRectTransformDimensionsChange() => Apply();
        private void OnTransformChildrenChanged() => Apply();

        private void Update()
        {
            // Editor poses rarely emit layout-change messages; keep the cheap
            // fit exact outside the game loop as well.
            if (!Application.isPlaying) Apply();
        }
    }
}
