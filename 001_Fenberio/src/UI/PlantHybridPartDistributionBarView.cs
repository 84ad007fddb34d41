/*
 * Drives a vertical bar in which up to nine invested seeds are split among head, body and root
 * parts by dragging two dividers. Bind stores the clamped total and counts, and RefreshVisuals
 * then draws, from bottom to top, an unallocated segment for seeds the counts do not cover, then
 * root, body and head segments, with one icon cell per invested seed, tick marks between cells and
 * the two divider handles. The pointer handlers pick the divider nearest the press and snap the
 * pointer height to the closest whole step. When that changes the counts, they are stored, redrawn
 * and passed to the bound callback. EnsureVisuals, run from Awake and Bind, finds the child
 * objects by name or builds them before anything reads them.
 */
using System;
using Fenberio.Farming.Hybridization;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Serialization;
using UnityEngine.UI;

namespace Fenberio.UI
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform), typeof(CanvasGroup), typeof(Image))]
    [AddComponentMenu("Fenberio/UI/Plant Hybrid Part Distribution Bar")]
    public sealed class PlantHybridPartDistributionBarView : MonoBehaviour,
        IInitializePotentialDragHandler, IPointerDownHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        /// <summary>
        /// Upper bound for the invested total and the number of icon cells. There is one tick fewer
        /// than this, because ticks sit only on the boundaries between cells.
        /// </summary>
        private const int MaximumTicks = 9;

        [Header("References")]
        [SerializeField] private RectTransform track;
        /// <summary>
        /// Parent of the icon cells. It is found as the "IconCells" child of the track or created
        /// there, and a VerticalLayoutGroup on it stacks the cells top-down.
        /// </summary>
        [SerializeField] private RectTransform iconCellRoot;
        /// <summary>
        /// Spacers are looked up under the icon cell root but are kept inactive and outside the
        /// layout by DisableDividerSpacer.
        /// </summary>
        [SerializeField] private RectTransform upperDividerSpacer;
        [SerializeField] private RectTransform lowerDividerSpacer;
        [SerializeField] private Image headSegment;
        [SerializeField] private Image bodySegment;
        [SerializeField] private Image rootSegment;
        [SerializeField] private Image unallocatedSegment;
        /// <summary>
        /// Divider index 0 in the drag logic: it sits on top of the root segment, and its step
        /// equals the root count.
        /// </summary>
        [SerializeField] private RectTransform lowerDivider;
        /// <summary>
        /// Divider index 1: it sits on top of the body segment, and its step equals root plus body.
        /// </summary>
        [SerializeField] private RectTransform upperDivider;
        [SerializeField] private RectTransform tickRoot;
        [SerializeField] private TMP_Text headLabel;
        [SerializeField] private TMP_Text bodyLabel;
        [SerializeField] private TMP_Text rootLabel;
        /// <summary>
        /// One icon image per possible seed, in top-down order. EnsureIconCells resizes the array
        /// to MaximumTicks and fills each slot with the "Icon" image under the matching cell.
        /// </summary>
        [SerializeField] private Image[] iconCells = new Image[MaximumTicks];

        /// <summary>
        /// Used as the divider height whenever a divider's own rect is too small to measure.
        /// OnValidate keeps it at 2 or more.
        /// </summary>
        [Header("Appearance")]
        [FormerlySerializedAs("handleHorizontalSeparation")]
        [SerializeField] [Min(2f)] private float coincidentHandleVerticalSeparation = 18f;

        [Header("Editor Preview Icon")]
        [SerializeField] private Sprite previewPlantIcon;

        /// <summary>
        /// Cache of the tick images. RefreshTicks fills empty slots lazily by finding "Tick1" to
        /// "Tick8" under the tick root.
        /// </summary>
        private readonly Image[] tickImages = new Image[MaximumTicks - 1];
        /// <summary>
        /// Current split. Its total can be below investedTotal, and the difference is drawn as
        /// unallocated seeds at the bottom.
        /// </summary>
        private PlantHybridPartSeedCounts counts;
        /// <summary>
        /// Number of cells and the denominator for every vertical fraction, clamped to 0 to
        /// MaximumTicks by Bind.
        /// </summary>
        private int investedTotal;
        /// <summary>
        /// Set by Bind only when it is requested and the counts hold at least one seed, so an
        /// all-zero split cannot be dragged.
        /// </summary>
        private bool interactionEnabled;
        /// <summary>
        /// Divider being dragged: -1 for none, 0 for lower, 1 for upper. It is set on press or drag
        /// start and cleared on drag end.
        /// </summary>
        private int activeDivider = -1;
        /// <summary>
        /// Receives the new counts after each drag step that actually changes them.
        /// </summary>
        private Action<PlantHybridPartSeedCounts> changed;
        private Sprite boundPlantIcon;

        /// <summary>
        /// Fallback part colours. Cell backgrounds read the segment images' colours instead
        /// whenever those images exist, and ResolveImage applies these only to newly created
        /// segments.
        /// </summary>
        private static readonly Color DefaultHeadColor = new Color(0.95f, 0.55f, 0.28f, 0.9f);
        private static readonly Color DefaultBodyColor = new Color(0.42f, 0.72f, 0.42f, 0.9f);
        private static readonly Color DefaultRootColor = new Color(0.33f, 0.55f, 0.82f, 0.9f);
        private static readonly Color DefaultUnallocatedColor = new Color(0.28f, 0.28f, 0.28f, 0.72f);

        public RectTransform RectTransform => transform as RectTransform;
        public PlantHybridPartSeedCounts Counts => counts;
        public int InvestedTotal => investedTotal;
        public RectTransform IconCellRoot => iconCellRoot;
        public RectTransform UpperDividerSpacer => upperDividerSpacer;
        public RectTransform LowerDividerSpacer => lowerDividerSpacer;
        public RectTransform LowerDivider => lowerDivider;
        public RectTransform UpperDivider => upperDivider;
        public Image HeadSegment => headSegment;
        public Image BodySegment => bodySegment;
        public Image RootSegment => rootSegment;
        public Image UnallocatedSegment => unallocatedSegment;

        private void Awake()
        {
            // Builds or finds the hierarchy early so that serialized references are filled before
            // the first Bind or pointer event.
            EnsureVisuals();
        }

        private void OnValidate()
        {
            // Keeps the inspector value at the same minimum as the Min attribute, including values
            // set by script in the editor.
            coincidentHandleVerticalSeparation = Mathf.Max(2f, coincidentHandleVerticalSeparation);
        }

        public void Bind(
            PlantHybridPartSeedCounts value,
            int total,
            bool enabled,
            Action<PlantHybridPartSeedCounts> onChanged)
        {
            // Binds without an icon, so the cells fall back to the preview icon.
            Bind(value, total, enabled, null, onChanged);
        }

        public void Bind(
            PlantHybridPartSeedCounts value,
            int total,
            bool enabled,
            Sprite plantIcon,
            Action<PlantHybridPartSeedCounts> onChanged)
        {
            // The hierarchy must exist before RefreshVisuals positions it, so it is ensured on
            // every bind.
            EnsureVisuals();
            // Clamping to 0..MaximumTicks keeps the cell, tick and fraction maths in range. For
            // example, a total of 12 becomes 9 and -1 becomes 0.
            investedTotal = Mathf.Clamp(total, 0, MaximumTicks);
            // Counts larger than the capacity are scaled down. Counts at or below it are kept, so
            // the remainder shows as unallocated.
            counts = ClampToSeedCapacity(value, investedTotal);
            // Interaction needs both permission and at least one allocated seed, because
            // TryResolveStep has nothing to place on an empty split.
            interactionEnabled = enabled && counts.Total > 0;
            boundPlantIcon = plantIcon;
            changed = onChanged;
            RefreshVisuals();
        }

        public void OnInitializePotentialDrag(PointerEventData eventData)
        {
            if (eventData != null)
            {
                // Turning off the drag threshold makes OnBeginDrag and OnDrag fire on the first
                // pointer movement, so the divider follows the pointer right away.
                eventData.useDragThreshold = false;
            }
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            if (!CanInteract(eventData))
            {
                return;
            }

            // The press itself chooses the divider and moves it, so a tap on the track sets a
            // split without any drag.
            activeDivider = ResolveNearestDivider(eventData);
            UpdateDivider(eventData);
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            if (!CanInteract(eventData))
            {
                return;
            }

            // A drag that starts without a preceding accepted press, for example after interaction
            // was enabled mid-gesture, still gets a divider.
            if (activeDivider < 0)
            {
                activeDivider = ResolveNearestDivider(eventData);
            }

            UpdateDivider(eventData);
        }

        public void OnDrag(PointerEventData eventData)
        {
            // Ignores drags whose press never chose a divider.
            if (!CanInteract(eventData) || activeDivider < 0)
            {
                return;
            }

            UpdateDivider(eventData);
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            // Applies the release position once more before clearing the active divider, so the
            // final pointer height is not lost.
            if (CanInteract(eventData) && activeDivider >= 0)
            {
                UpdateDivider(eventData);
            }

            // Cleared even when interaction is refused, so a stale divider never carries into the
            // next gesture.
            activeDivider = -1;
        }

        public void SetDefaultParentPosition(bool leftParent)
        {
            // The property is a cast and yields null when the component is not on a RectTransform.
            RectTransform rect = RectTransform;
            if (rect == null)
            {
                return;
            }

            // When leftParent is true, the bar is anchored and pivoted on the parent's right edge
            // and moved 12 units inward to the left. Otherwise it sits on the left edge and moves
            // 12 units to the right, with a fixed size of 72 by 310.
            rect.anchorMin = rect.anchorMax = new Vector2(leftParent ? 1f : 0f, 0.5f);
            rect.pivot = new Vector2(leftParent ? 1f : 0f, 0.5f);
            rect.anchoredPosition = new Vector2(leftParent ? -12f : 12f, 0f);
            rect.sizeDelta = new Vector2(72f, 310f);
            rect.localScale = Vector3.one;
            rect.localRotation = Quaternion.identity;
        }

        public void EnsureAuthoredVisuals()
        {
            EnsureVisuals();
            // In edit mode the bar has no bound data, so a sample 3/3/3 split of nine is shown
            // instead.
            if (!Application.isPlaying)
            {
                ApplyEditorPreview();
            }

            RefreshVisuals();
        }

        public void ConfigurePreviewIcon(Sprite plantIcon, bool preserveExisting = true)
        {
            // With preserveExisting left true, an icon already set is kept and only a missing one
            // is filled.
            if (!preserveExisting || previewPlantIcon == null)
            {
                previewPlantIcon = plantIcon;
            }
        }

        private void ApplyEditorPreview()
        {
            // Outside play mode this replaces the current split with a fixed nine-seed preview.
            // Root takes whatever head and body leave, here 3.
            const int previewHead = 3;
            const int previewBody = 3;
            const int previewTotal = 9;

            investedTotal = previewTotal;
            counts = new PlantHybridPartSeedCounts(
                previewHead,
                previewBody,
                previewTotal - previewHead - previewBody);
        }

        /// <summary>
        /// Rescales a split so that it sums to exactly the clamped total, keeping the part
        /// proportions. The result is default when the total is zero or less, the value itself when
        /// it already matches, and an even three-way split when the value is empty.
        /// </summary>
        internal static PlantHybridPartSeedCounts NormalizeToSeedCount(
            PlantHybridPartSeedCounts value,
            int total)
        {
            total = Mathf.Clamp(total, 0, MaximumTicks);
            if (total <= 0)
            {
                return default;
            }

            if (value.Total == total)
            {
                return value;
            }

            // Even split for an empty value, with the remainder going to head first and then body.
            // For a total of 5: share 1, remainder 2, giving head 2, body 2, root 1.
            if (value.Total <= 0)
            {
                int share = total / 3;
                int remainder = total % 3;
                int head = share + (remainder > 0 ? 1 : 0);
                int body = share + (remainder > 1 ? 1 : 0);
                int root = share;
                return new PlantHybridPartSeedCounts(head, body, root);
            }

            // Largest-remainder rounding: each part is scaled and floored, and the seeds lost to
            // flooring go one at a time to the part with the largest fractional part.
            float scale = total / (float)value.Total;
            int normalizedHead = Mathf.FloorToInt(value.Head * scale);
            int normalizedBody = Mathf.FloorToInt(value.Body * scale);
            int normalizedRoot = Mathf.FloorToInt(value.Root * scale);
            int remaining = total - normalizedHead - normalizedBody - normalizedRoot;

            float headFraction = value.Head * scale - normalizedHead;
            float bodyFraction = value.Body * scale - normalizedBody;
            float rootFraction = value.Root * scale - normalizedRoot;
            // Each part that gains a seed has its fraction set to -1 so it cannot win again. On
            // ties head beats body and body beats root. Example: (3,1,0) to 2 gives 1.5, 0.5, 0,
            // then floors 1, 0, 0 with one seed left; the head/body tie at 0.5 gives it to head,
            // so the result is (2,0,0).
            while (remaining-- > 0)
            {
                if (headFraction >= bodyFraction && headFraction >= rootFraction)
                {
                    normalizedHead++;
                    headFraction = -1f;
                }
                else if (bodyFraction >= rootFraction)
                {
                    normalizedBody++;
                    bodyFraction = -1f;
                }
                else
                {
                    normalizedRoot++;
                    rootFraction = -1f;
                }
            }

            return new PlantHybridPartSeedCounts(normalizedHead, normalizedBody, normalizedRoot);
        }

        /// <summary>
        /// Only shrinks. A split whose total exceeds the clamped capacity is rescaled to the
        /// capacity, and a smaller one is returned as is. A capacity of zero or less yields
        /// default.
        /// </summary>
        internal static PlantHybridPartSeedCounts ClampToSeedCapacity(
            PlantHybridPartSeedCounts value,
            int capacity)
        {
            capacity = Mathf.Clamp(capacity, 0, MaximumTicks);
            if (capacity <= 0)
            {
                return default;
            }

            return value.Total > capacity ? NormalizeToSeedCount(value, capacity) : value;
        }

        /// <summary>
        /// Turns divider steps, counted from the bottom, into counts: root below the lower divider,
        /// body between the two, head above the upper one. The clamps keep 0 &lt;= lower &lt;=
        /// upper &lt;= total, so the parts always sum to the total. Example: total 9, lower 2,
        /// upper 5 gives head 4, body 3, root 2.
        /// </summary>
        internal static PlantHybridPartSeedCounts ResolveCountsFromDividers(
            int total,
            int lower,
            int upper)
        {
            total = Mathf.Clamp(total, 0, MaximumTicks);
            lower = Mathf.Clamp(lower, 0, total);
            upper = Mathf.Clamp(upper, lower, total);
            return new PlantHybridPartSeedCounts(total - upper, upper - lower, lower);
        }

        /// <summary>
        /// Moves one divider to the requested step while the total stays fixed. A divider that
        /// crosses the other pushes it along instead of passing it. Example: (4,3,2) of 9 has lower
        /// 2 and upper 5. Dragging divider 0 to 7 lifts upper to 7, giving head 2, body 0, root 7.
        /// </summary>
        internal static PlantHybridPartSeedCounts ResolveCountsAfterDividerDrag(
            int total,
            PlantHybridPartSeedCounts current,
            int activeDividerIndex,
            int requestedStep)
        {
            total = Mathf.Clamp(total, 0, MaximumTicks);
            int step = Mathf.Clamp(requestedStep, 0, total);
            int lower = Mathf.Clamp(current.Root, 0, total);
            int upper = Mathf.Clamp(current.Root + current.Body, lower, total);

            // Any index other than 0 is treated as the upper divider.
            if (activeDividerIndex == 0)
            {
                lower = step;
                if (lower > upper)
                {
                    upper = lower;
                }
            }
            else
            {
                upper = step;
                if (upper < lower)
                {
                    lower = upper;
                }
            }

            return ResolveCountsFromDividers(total, lower, upper);
        }

        private bool CanInteract(PointerEventData eventData)
        {
            // Only left-button input counts, and the track is required because every hit test maps
            // the pointer into its rectangle.
            return interactionEnabled
                && eventData != null
                && eventData.button == PointerEventData.InputButton.Left
                && track != null;
        }

        /// <summary>
        /// Chooses divider 0 or 1 by vertical distance from the pointer in track space. Ties go to
        /// the lower divider, and divider 0 is also used when the point cannot be mapped.
        /// </summary>
        private int ResolveNearestDivider(PointerEventData eventData)
        {
            if (track == null ||
                !RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    track,
                    eventData.position,
                    eventData.pressEventCamera,
                    out Vector2 local))
            {
                return 0;
            }

            // The live divider positions are used when the dividers are children of the track.
            // Otherwise the positions are computed from the counts.
            float lowerY = ResolveDividerLocalY(lowerDivider, counts, 0);
            float upperY = ResolveDividerLocalY(upperDivider, counts, 1);
            return Mathf.Abs(local.y - lowerY) <= Mathf.Abs(local.y - upperY) ? 0 : 1;
        }

        /// <summary>
        /// The step comes from TryResolveStep and is already whole, so the rounding and clamp only
        /// guard the range. The total is counts.Total, which a drag never changes.
        /// </summary>
        private void UpdateDivider(PointerEventData eventData)
        {
            if (!TryResolveStep(eventData, out float rawStep))
            {
                return;
            }

            int total = counts.Total;
            int step = Mathf.Clamp(Mathf.RoundToInt(rawStep), 0, total);
            PlantHybridPartSeedCounts updated =
                ResolveCountsAfterDividerDrag(total, counts, activeDivider, step);

            // No redraw and no callback when the snapped step leaves the split unchanged, so
            // repeated drag events at one height do not spam listeners.
            if (SameCounts(counts, updated))
            {
                return;
            }

            counts = updated;
            RefreshVisuals();
            // The callback runs after the redraw, so a listener that reads Counts sees the new
            // split.
            changed?.Invoke(updated);
        }

        /// <summary>
        /// Tries every step from 0 to counts.Total for the active divider and keeps the one whose
        /// computed divider height is closest to the pointer. The strict comparison keeps the lower
        /// step on ties.
        /// </summary>
        private bool TryResolveStep(PointerEventData eventData, out float step)
        {
            step = 0f;
            int total = counts.Total;
            if (track == null ||
                investedTotal <= 0 ||
                total <= 0 ||
                !RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    track,
                    eventData.position,
                    eventData.pressEventCamera,
                    out Vector2 local))
            {
                return false;
            }

            // Clamped because this is also reached with activeDivider at -1 if a press lands here
            // before any divider is chosen.
            int dividerIndex = Mathf.Clamp(activeDivider, 0, 1);
            int bestStep = 0;
            float bestDistance = float.PositiveInfinity;

            for (int candidateStep = 0; candidateStep <= total; candidateStep++)
            {
                PlantHybridPartSeedCounts candidateCounts =
                    ResolveCountsAfterDividerDrag(total, counts, dividerIndex, candidateStep);
                // A null divider forces the height to be computed from the candidate counts rather
                // than read from the handle's current position.
                float candidateY = ResolveDividerLocalY(null, candidateCounts, dividerIndex);
                float distance = Mathf.Abs(local.y - candidateY);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    bestStep = candidateStep;
                }
            }

            step = bestStep;
            return true;
        }

        private void RefreshVisuals()
        {
            if (track == null)
            {
                return;
            }

            // Max with 1 avoids division by zero when nothing is invested. The segment tops are
            // fractions of the bar. Example: 9 invested with counts (3,2,1) gives invalid 3,
            // unallocated top 3/9, root top 4/9, body top 6/9, and head up to 1.
            float total = Mathf.Max(1, investedTotal);
            int invalidPartCount = Mathf.Max(0, investedTotal - counts.Total);
            float unallocatedTop = invalidPartCount / total;
            float rootTop = (invalidPartCount + counts.Root) / total;
            float bodyTop = (invalidPartCount + counts.Root + counts.Body) / total;

            SetVerticalAnchors(unallocatedSegment, 0f, unallocatedTop);
            SetVerticalAnchors(rootSegment, unallocatedTop, rootTop);
            SetVerticalAnchors(bodySegment, rootTop, bodyTop);
            // With nothing invested, head ends at 0, so SetVerticalAnchors hides it together with
            // the other empty segments.
            SetVerticalAnchors(headSegment, bodyTop, investedTotal > 0 ? 1f : 0f);

            if (headLabel != null)
            {
                headLabel.text = $"头 {counts.Head}";
            }

            if (bodyLabel != null)
            {
                bodyLabel.text = $"身 {counts.Body}";
            }

            if (rootLabel != null)
            {
                rootLabel.text = $"根 {counts.Root}";
            }

            // Icon cells are refreshed first, and that deactivates both spacers. The dividers then
            // take the fallback fractions rootTop and bodyTop from SetDivider.
            RefreshIconCells();
            PositionDividerAtSpacer(lowerDivider, lowerDividerSpacer, rootTop);
            PositionDividerAtSpacer(upperDivider, upperDividerSpacer, bodyTop);
            RefreshTicks();

            CanvasGroup group = GetComponent<CanvasGroup>();
            if (group != null)
            {
                // A bar with no invested seeds is faded to signal that it is empty.
                group.alpha = investedTotal > 0 ? 1f : 0.4f;
            }
        }

        private void RefreshIconCells()
        {
            if (iconCellRoot == null || iconCells == null)
            {
                return;
            }

            // Shows one cell per invested seed, top-down. Cells at or past counts.Total take the
            // unallocated colour, and the rest take the colour of the part that ResolveCellKind
            // gives for their index.
            int invested = Mathf.Clamp(investedTotal, 0, MaximumTicks);
            for (int i = 0; i < MaximumTicks; i++)
            {
                Image image = i < iconCells.Length ? iconCells[i] : null;
                if (image == null)
                {
                    continue;
                }

                // The cell object is the icon's parent when one exists, and its Image, if any, is
                // used as the background.
                GameObject cell = image.transform.parent != null
                    ? image.transform.parent.gameObject
                    : image.gameObject;
                bool isActive = i < invested;
                cell.SetActive(isActive);

                if (!isActive)
                {
                    continue;
                }

                bool isInvalid = i >= counts.Total;
                PlantHybridPartKind kind = ResolveCellKind(i);
                Sprite sprite = ResolvePlantIcon();
                image.sprite = sprite;
                // The icon image is hidden when neither a bound nor a preview sprite exists,
                // leaving only the coloured background.
                image.enabled = sprite != null;
                image.preserveAspect = true;
                image.color = Color.white;

                Image background = cell.GetComponent<Image>();
                if (background != null)
                {
                    background.color = isInvalid
                        ? ResolveUnallocatedColor()
                        : ResolvePartColor(kind);
                    background.raycastTarget = false;
                }
            }

            DisableDividerSpacer(upperDividerSpacer);
            DisableDividerSpacer(lowerDividerSpacer);

            // Active cells are put first in index order and inactive ones moved to the end, so the
            // vertical layout stacks the visible cells from the top.
            for (int i = 0; i < invested; i++)
            {
                Image image = i < iconCells.Length ? iconCells[i] : null;
                RectTransform cell = image != null ? image.transform.parent as RectTransform : null;
                if (cell != null)
                {
                    cell.SetSiblingIndex(i);
                }
            }

            for (int i = invested; i < iconCells.Length; i++)
            {
                Image image = iconCells[i];
                RectTransform cell = image != null ? image.transform.parent as RectTransform : null;
                if (cell != null)
                {
                    cell.SetAsLastSibling();
                }
            }

            // Rebuilds the layout at once instead of waiting for the next layout pass, so cell
            // rects are current in the same frame.
            LayoutRebuilder.ForceRebuildLayoutImmediate(iconCellRoot);
        }

        /// <summary>
        /// Maps a top-down cell index to a part: the first Head cells are head, the next Body cells
        /// are body, and the rest are root. Example: counts (2,3,4) give indices 0-1 head, 2-4 body
        /// and 5-8 root.
        /// </summary>
        private PlantHybridPartKind ResolveCellKind(int topDownIndex)
        {
            if (topDownIndex < counts.Head)
            {
                return PlantHybridPartKind.Head;
            }

            return topDownIndex < counts.Head + counts.Body
                ? PlantHybridPartKind.Body
                : PlantHybridPartKind.Root;
        }

        /// <summary>
        /// A bound icon takes precedence over the editor preview icon.
        /// </summary>
        private Sprite ResolvePlantIcon()
        {
            return boundPlantIcon != null ? boundPlantIcon : previewPlantIcon;
        }

        /// <summary>
        /// Cell colours follow the segment images, so restyling a segment restyles its cells as
        /// well.
        /// </summary>
        private Color ResolvePartColor(PlantHybridPartKind kind)
        {
            if (kind == PlantHybridPartKind.Head)
            {
                return headSegment != null ? headSegment.color : DefaultHeadColor;
            }

            return kind == PlantHybridPartKind.Body
                ? bodySegment != null ? bodySegment.color : DefaultBodyColor
                : rootSegment != null ? rootSegment.color : DefaultRootColor;
        }

        private Color ResolveUnallocatedColor()
        {
            return unallocatedSegment != null ? unallocatedSegment.color : DefaultUnallocatedColor;
        }

        private void EnsureIconCells()
        {
            bool configuredCellRoot = false;
            // Uses the serialized root, or else an "IconCells" child of the track. A new root
            // fills the track and is placed just above the segments in draw order.
            iconCellRoot = ResolveRect(iconCellRoot, "IconCells", track);
            if (iconCellRoot == null)
            {
                iconCellRoot = CreateRect("IconCells", track);
                Stretch(iconCellRoot, Vector2.zero, Vector2.zero);
                iconCellRoot.SetSiblingIndex(Mathf.Min(3, track.childCount - 1));
                configuredCellRoot = true;
            }

            VerticalLayoutGroup layout = iconCellRoot.GetComponent<VerticalLayoutGroup>();
            if (layout == null)
            {
                layout = iconCellRoot.gameObject.AddComponent<VerticalLayoutGroup>();
                configuredCellRoot = true;
            }

            // Layout settings are applied only to a newly created root or layout group, so
            // hand-tuned values survive. Force-expand height is reset every time regardless.
            if (configuredCellRoot)
            {
                layout.padding = new RectOffset(2, 2, 2, 2);
                layout.spacing = 2f;
                layout.childAlignment = TextAnchor.UpperCenter;
                layout.childControlWidth = true;
                layout.childControlHeight = true;
                layout.childForceExpandWidth = true;
                layout.childScaleWidth = false;
                layout.childScaleHeight = false;
                layout.reverseArrangement = false;
            }

            layout.childForceExpandHeight = false;

            upperDividerSpacer = ResolveRect(upperDividerSpacer, "UpperDividerSpacer", iconCellRoot);
            lowerDividerSpacer = ResolveRect(lowerDividerSpacer, "LowerDividerSpacer", iconCellRoot);
            DisableDividerSpacer(upperDividerSpacer);
            DisableDividerSpacer(lowerDividerSpacer);

            // Resizes the array to exactly MaximumTicks and copies over the references that fit,
            // so existing serialized icons are kept.
            if (iconCells == null || iconCells.Length != MaximumTicks)
            {
                Image[] oldCells = iconCells;
                iconCells = new Image[MaximumTicks];
                if (oldCells != null)
                {
                    Array.Copy(oldCells, iconCells, Mathf.Min(oldCells.Length, iconCells.Length));
                }
            }

            // Finds or creates Cell1 to Cell9. Each cell gets a LayoutElement with zero preferred
            // height and flexible height 1, so active cells share the column's height equally.
            for (int i = 0; i < MaximumTicks; i++)
            {
                string cellName = $"Cell{i + 1}";
                RectTransform cell = ResolveRect(null, cellName, iconCellRoot);
                if (cell == null)
                {
                    cell = CreateRect(cellName, iconCellRoot);
                    Image background = cell.gameObject.AddComponent<Image>();
                    background.color = new Color(1f, 1f, 1f, 0.22f);
                    background.raycastTarget = false;

                    LayoutElement cellLayout = cell.gameObject.AddComponent<LayoutElement>();
                    cellLayout.minHeight = 0f;
                    cellLayout.preferredHeight = 0f;
                    cellLayout.flexibleHeight = 1f;
                    cellLayout.flexibleWidth = 1f;
                }
                else
                {
                    Image background = cell.GetComponent<Image>();
                    if (background != null)
                    {
                        background.raycastTarget = false;
                    }

                    LayoutElement cellLayout = cell.GetComponent<LayoutElement>();
                    if (cellLayout == null)
                    {
                        cellLayout = cell.gameObject.AddComponent<LayoutElement>();
                    }
                    cellLayout.minHeight = 0f;
                    cellLayout.preferredHeight = 0f;
                    cellLayout.flexibleHeight = 1f;
                    cellLayout.flexibleWidth = 1f;
                }

                Image image = iconCells[i];
                // A cached icon that is not parented to this cell is dropped in favour of the
                // cell's "Icon" child, which is created and inset 2 units if missing.
                if (image == null || image.transform.parent != cell)
                {
                    Transform iconTransform = cell.Find("Icon");
                    image = iconTransform != null
                        ? iconTransform.GetComponent<Image>()
                        : null;
                }

                if (image == null)
                {
                    RectTransform iconRect = CreateRect("Icon", cell);
                    Stretch(iconRect, new Vector2(2f, 2f), new Vector2(-2f, -2f));
                    image = iconRect.gameObject.AddComponent<Image>();
                }

                image.raycastTarget = false;
                image.preserveAspect = true;
                iconCells[i] = image;
            }
        }

        /// <summary>
        /// Takes a spacer out of the layout and hides it: ignoreLayout, zero heights and an
        /// inactive object.
        /// </summary>
        private static void DisableDividerSpacer(RectTransform spacer)
        {
            if (spacer == null)
            {
                return;
            }

            LayoutElement element = spacer.GetComponent<LayoutElement>();
            if (element == null)
            {
                element = spacer.gameObject.AddComponent<LayoutElement>();
            }
            element.ignoreLayout = true;
            element.minHeight = 0f;
            element.preferredHeight = 0f;
            element.flexibleHeight = 0f;
            spacer.gameObject.SetActive(false);
        }

        /// <summary>
        /// Returns a divider's height in track-local space. A handle parented to the track gives
        /// its local position. Otherwise the height is interpolated across the track rect by the
        /// fraction below the divider, which is the unallocated seeds plus root, plus body for
        /// index 1. No track or no invested seeds yields 0.
        /// </summary>
        private float ResolveDividerLocalY(
            RectTransform divider,
            PlantHybridPartSeedCounts value,
            int dividerIndex)
        {
            if (divider != null && divider.parent == track)
            {
                return divider.localPosition.y;
            }

            if (track == null || investedTotal <= 0)
            {
                return 0f;
            }

            // Example: 9 invested, counts (3,2,1), index 0 gives (3 + 1) / 9 = 0.444 of the way
            // from yMin to yMax.
            int invalidPartCount = Mathf.Max(0, investedTotal - value.Total);
            float normalized = dividerIndex == 1
                ? (invalidPartCount + value.Root + value.Body) / (float)investedTotal
                : (invalidPartCount + value.Root) / (float)investedTotal;
            return Mathf.Lerp(track.rect.yMin, track.rect.yMax, normalized);
        }

        /// <summary>
        /// Uses the divider's own height when it is larger than half a unit, and otherwise the
        /// configured separation.
        /// </summary>
        private float ResolveDividerHeight(RectTransform divider)
        {
            float dividerHeight = divider != null ? Mathf.Abs(divider.rect.height) : 0f;
            return dividerHeight > 0.5f
                ? dividerHeight
                : coincidentHandleVerticalSeparation;
        }

        private void PositionDividerAtSpacer(
            RectTransform divider,
            RectTransform spacer,
            float fallbackNormalizedY)
        {
            if (divider == null)
            {
                return;
            }

            // Without an active spacer the divider is placed by fraction with SetDivider instead.
            if (spacer == null || !spacer.gameObject.activeInHierarchy)
            {
                SetDivider(divider, fallbackNormalizedY, 0f);
                return;
            }

            // The spacer centre goes to world space and then into track space. With the divider
            // anchored at the track centre, its anchoredPosition is that local height minus the
            // track centre height.
            Vector3 spacerCenter = spacer.TransformPoint(spacer.rect.center);
            Vector3 dividerCenterInTrack = track.InverseTransformPoint(spacerCenter);
            divider.anchorMin = divider.anchorMax = new Vector2(0.5f, 0.5f);
            divider.pivot = new Vector2(0.5f, 0.5f);
            Vector2 trackCenter = new Vector2(
                track.rect.xMin + track.rect.width * 0.5f,
                track.rect.yMin + track.rect.height * 0.5f);
            divider.anchoredPosition = new Vector2(
                0f,
                dividerCenterInTrack.y - trackCenter.y);
        }

        private void RefreshTicks()
        {
            if (tickRoot == null)
            {
                return;
            }

            for (int i = 0; i < MaximumTicks - 1; i++)
            {
                Image mark = tickImages[i];
                if (mark == null)
                {
                    Transform tickTransform = tickRoot.Find($"Tick{i + 1}");
                    mark = tickTransform != null ? tickTransform.GetComponent<Image>() : null;
                    tickImages[i] = mark;
                }

                if (mark == null)
                {
                    continue;
                }

                // Tick i marks the boundary below cell i + 1, so only invested - 1 ticks show.
                // Example: 3 invested shows ticks at 1/3 and 2/3, and 0 or 1 invested shows none.
                bool isActive = investedTotal > 1 && i < investedTotal - 1;
                mark.gameObject.SetActive(isActive);
                if (!isActive)
                {
                    continue;
                }

                float y = (i + 1f) / investedTotal;
                RectTransform rect = mark.rectTransform;
                rect.anchorMin = new Vector2(0f, y);
                rect.anchorMax = new Vector2(1f, y);
                // Offsets of ±0.5 make each tick a one-unit line across the full track width.
                rect.offsetMin = new Vector2(0f, -0.5f);
                rect.offsetMax = new Vector2(0f, 0.5f);
            }
        }

        private void EnsureVisuals()
        {
            RectTransform root = RectTransform;
            if (root == null)
            {
                return;
            }

            Image background = GetComponent<Image>();
            if (background == null)
            {
                background = gameObject.AddComponent<Image>();
            }
            // A nearly transparent background with raycastTarget set lets the whole bar receive
            // pointer events, since the segments, cells and ticks have raycasting turned off.
            background.color = new Color(0f, 0f, 0f, 0.001f);
            background.raycastTarget = true;

            CanvasGroup group = GetComponent<CanvasGroup>();
            if (group == null)
            {
                group = gameObject.AddComponent<CanvasGroup>();
            }

            if (group != null)
            {
                group.interactable = true;
                group.blocksRaycasts = true;
            }

            // A new track is inset 24 units at the sides and 20 at the top and bottom of the bar.
            track = ResolveRect(track, "Track", root);
            if (track == null)
            {
                track = CreateRect("Track", root);
                Stretch(track, new Vector2(24f, 20f), new Vector2(-24f, -20f));

                Image trackImage = track.gameObject.AddComponent<Image>();
                trackImage.color = new Color(0.08f, 0.07f, 0.05f, 0.72f);
                trackImage.raycastTarget = false;
            }

            // Segments found by name keep their authored colour. Only segments created here get
            // the default colour.
            headSegment = ResolveImage(headSegment, "HeadSegment", track, DefaultHeadColor);
            bodySegment = ResolveImage(bodySegment, "BodySegment", track, DefaultBodyColor);
            rootSegment = ResolveImage(rootSegment, "RootSegment", track, DefaultRootColor);
            unallocatedSegment = ResolveImage(
                unallocatedSegment,
                "UnallocatedSegment",
                track,
                DefaultUnallocatedColor);
            EnsureIconCells();

            // A tick root that already exists is not filled here. RefreshTicks finds its Tick
            // children by name.
            tickRoot = ResolveRect(tickRoot, "Ticks", track);
            if (tickRoot == null)
            {
                tickRoot = CreateRect("Ticks", track);
                Stretch(tickRoot, Vector2.zero, Vector2.zero);
                for (int i = 0; i < tickImages.Length; i++)
                {
                    RectTransform tickRect = CreateRect($"Tick{i + 1}", tickRoot);
                    Image tick = tickRect.gameObject.AddComponent<Image>();
                    tick.color = new Color(1f, 1f, 1f, 0.55f);
                    tick.raycastTarget = false;
                    tickImages[i] = tick;
                }
            }

            lowerDivider = ResolveHandle(lowerDivider, "LowerDivider", track);
            upperDivider = ResolveHandle(upperDivider, "UpperDivider", track);

            // Draw order under the track: the four segments first, then the icon cells, then the
            // ticks, and the two dividers last so they draw on top and can be hit.
            SetSiblingIndex(headSegment, 0);
            SetSiblingIndex(bodySegment, 1);
            SetSiblingIndex(rootSegment, 2);
            SetSiblingIndex(unallocatedSegment, 3);
            if (iconCellRoot != null)
            {
                iconCellRoot.SetSiblingIndex(Mathf.Min(4, track.childCount - 1));
            }
            if (tickRoot != null)
            {
                tickRoot.SetAsLastSibling();
            }
            if (lowerDivider != null)
            {
                lowerDivider.SetAsLastSibling();
            }
            if (upperDivider != null)
            {
                upperDivider.SetAsLastSibling();
            }

            // Labels are placed under the bar root rather than the track, aligned top, centre and
            // bottom for head, body and root.
            headLabel = ResolveLabel(headLabel, "HeadLabel", root, TextAlignmentOptions.Top);
            bodyLabel = ResolveLabel(bodyLabel, "BodyLabel", root, TextAlignmentOptions.Center);
            rootLabel = ResolveLabel(
                rootLabel,
                "RootLabel",
                root,
                TextAlignmentOptions.Bottom);
        }

        private static void SetVerticalAnchors(Image image, float minimum, float maximum)
        {
            if (image == null)
            {
                return;
            }

            RectTransform rect = image.rectTransform;
            rect.anchorMin = new Vector2(0f, minimum);
            rect.anchorMax = new Vector2(1f, maximum);
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            // Zero-height segments are deactivated, and the small margin absorbs float error in
            // the fractions.
            image.gameObject.SetActive(maximum > minimum + 0.0001f);
        }

        private static void SetSiblingIndex(Image image, int index)
        {
            if (image == null)
            {
                return;
            }

            // The index is clamped to the parent's child count, so it stays valid while the track
            // still has fewer children.
            image.rectTransform.SetSiblingIndex(Mathf.Clamp(index, 0, image.rectTransform.parent.childCount - 1));
        }

        private static void SetDivider(RectTransform divider, float y, float yOffset)
        {
            if (divider == null)
            {
                return;
            }

            // Anchors the divider at a vertical fraction of its parent, centred horizontally, and
            // gives a collapsed rect a default 28 by 18 size.
            divider.anchorMin = divider.anchorMax = new Vector2(0.5f, y);
            divider.anchoredPosition = new Vector2(0f, yOffset);
            if (divider.rect.width <= 0.5f || divider.rect.height <= 0.5f)
            {
                divider.sizeDelta = new Vector2(28f, 18f);
            }
        }

        /// <summary>
        /// Keeps an assigned reference. Otherwise it searches only the direct children of
        /// searchRoot by name and returns null if none is found or if the match is not a
        /// RectTransform.
        /// </summary>
        private static RectTransform ResolveRect(
            RectTransform current,
            string objectName,
            Transform searchRoot)
        {
            if (current != null)
            {
                return current;
            }

            return searchRoot != null ? searchRoot.Find(objectName) as RectTransform : null;
        }

        private static Image ResolveImage(
            Image current,
            string objectName,
            RectTransform parent,
            Color defaultColor)
        {
            // Only an image created here receives the default colour. In every case raycasting is
            // turned off so the segment does not block drags.
            bool createdNow = false;
            if (current == null)
            {
                Transform existing = parent != null ? parent.Find(objectName) : null;
                current = existing != null ? existing.GetComponent<Image>() : null;
            }

            if (current == null)
            {
                current = CreateRect(objectName, parent).gameObject.AddComponent<Image>();
                createdNow = true;
            }

            if (createdNow)
            {
                current.color = defaultColor;
            }
            current.raycastTarget = false;
            return current;
        }

        private static RectTransform ResolveHandle(
            RectTransform current,
            string objectName,
            RectTransform parent)
        {
            if (current == null)
            {
                current = ResolveRect(null, objectName, parent);
            }

            // A newly created handle gets a visible image that takes raycasts. Handles found by
            // name or assigned are left as they are.
            if (current == null)
            {
                current = CreateRect(objectName, parent);
                Image image = current.gameObject.AddComponent<Image>();
                image.color = new Color(1f, 0.9f, 0.42f, 1f);
                image.raycastTarget = true;
            }

            return current;
        }

        private static TMP_Text ResolveLabel(
            TMP_Text current,
            string objectName,
            RectTransform parent,
            TextAlignmentOptions alignment)
        {
            if (current == null)
            {
                Transform existing = parent != null ? parent.Find(objectName) : null;
                current = existing != null ? existing.GetComponent<TMP_Text>() : null;
            }

            // A new label fills its parent vertically and reaches 42 units past each side, so text
            // can extend beyond the narrow bar.
            if (current == null)
            {
                RectTransform rect = CreateRect(objectName, parent);
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.offsetMin = new Vector2(-42f, 0f);
                rect.offsetMax = new Vector2(42f, 0f);
                current = rect.gameObject.AddComponent<TextMeshProUGUI>();
                current.fontSize = 16f;
                current.color = Color.white;
                current.raycastTarget = false;
            }

            // Assigns the TextMesh Pro default font when none is set, so the text can render.
            if (current.font == null)
            {
                current.font = TMP_Settings.defaultFontAsset;
            }

            // The alignment is set on every call, found labels included.
            current.alignment = alignment;
            return current;
        }

        private static RectTransform CreateRect(string objectName, Transform parent)
        {
            GameObject go = new GameObject(objectName, typeof(RectTransform));
            if (parent != null)
            {
                // Takes the parent's layer so the new object is drawn and hit-tested with the rest
                // of the bar.
                go.layer = parent.gameObject.layer;
            }

            RectTransform rect = go.GetComponent<RectTransform>();
            // The false argument keeps the local values, so the new child starts at its default
            // local layout instead of being offset to keep its world position.
            rect.SetParent(parent, false);
            return rect;
        }

        /// <summary>
        /// Stretches the rect over its parent with the given edge offsets. Positive minimum and
        /// negative maximum offsets inset it.
        /// </summary>
        private static void Stretch(RectTransform rect, Vector2 offsetMin, Vector2 offsetMax)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = offsetMin;
            rect.offsetMax = offsetMax;
        }

        /// <summary>
        /// Compares the three parts one by one, so splits with equal totals but different parts are
        /// treated as different.
        /// </summary>
        private static bool SameCounts(PlantHybridPartSeedCounts a, PlantHybridPartSeedCounts b)
        {
            return a.Head == b.Head && a.Body == b.Body && a.Root == b.Root;
        }
    }
}
