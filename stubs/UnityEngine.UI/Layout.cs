// Stand-in for the UnityEngine.UI layout components: LayoutElement, the layout groups (which place their children), fitters, LayoutRebuilder and LayoutUtility.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    internal interface ILayoutController
    {
    }

    internal interface ILayoutGroup : ILayoutController { }

    internal interface ILayoutSelfController : ILayoutController { }

    internal interface ILayoutIgnorer
    {
        bool ignoreLayout { get; }
    }

    [RequireComponent(typeof(RectTransform))]
    public class LayoutElement : UIBehaviour, ILayoutElement, ILayoutIgnorer
    {
        [SerializeField] private bool m_IgnoreLayout;
        [SerializeField] private float m_MinWidth = -1f;
        [SerializeField] private float m_MinHeight = -1f;
        [SerializeField] private float m_PreferredWidth = -1f;
        [SerializeField] private float m_PreferredHeight = -1f;
        [SerializeField] private float m_FlexibleWidth = -1f;
        [SerializeField] private float m_FlexibleHeight = -1f;
        /// <summary>
        /// These setters only store the value, while Unity's LayoutElement also marks the layout
        /// for rebuild when a value changes. Here that is not needed, because the layout pass plans
        /// every enabled group again on each run anyway.
        /// </summary>
        [SerializeField] private int m_LayoutPriority = 1;

        public virtual bool ignoreLayout { get => m_IgnoreLayout; set => m_IgnoreLayout = value; }
        public virtual float minWidth { get => m_MinWidth; set => m_MinWidth = value; }
        public virtual float minHeight { get => m_MinHeight; set => m_MinHeight = value; }
        public virtual float preferredWidth { get => m_PreferredWidth; set => m_PreferredWidth = value; }
        public virtual float preferredHeight { get => m_PreferredHeight; set => m_PreferredHeight = value; }
        public virtual float flexibleWidth { get => m_FlexibleWidth; set => m_FlexibleWidth = value; }
        public virtual float flexibleHeight { get => m_FlexibleHeight; set => m_FlexibleHeight = value; }
        public virtual int layoutPriority { get => m_LayoutPriority; set => m_LayoutPriority = value; }
    }

    /// <summary>
    /// The layout pass of the enabled layout groups, parents before children, widths before heights: each frame
    /// after LateUpdate and on Canvas.ForceUpdateCanvases, as the canvas update runs it. A group places its
    /// children again only when where it would place them has changed since it last did (Unity re-lays out a
    /// group marked dirty) or a child's size is not what it gave it, so a child moved by code in between keeps its
    /// place.
    /// </summary>
    internal static class LayoutPass
    {
        private static readonly List<LayoutGroup> s_Groups = new List<LayoutGroup>();
        private static bool s_Hooked;

        internal static void Register(LayoutGroup group)
        {
            if (!s_Hooked)
            {
                s_Hooked = true;
                PlayerLoop.AfterLateUpdate += () => Run(s_Groups, false);
                Canvas.willRenderCanvases += () => Run(s_Groups, false);
            }
            if (!s_Groups.Contains(group))
                s_Groups.Add(group);
        }

        internal static void Unregister(LayoutGroup group) => s_Groups.Remove(group);

        internal static void Run(IEnumerable<LayoutGroup> groups, bool force)
        {
            var ordered = new List<LayoutGroup>();
            foreach (LayoutGroup group in groups)
                if (group != null && group.isActiveAndEnabled)
                    ordered.Add(group);
            ordered.Sort((a, b) => Depth(a.transform).CompareTo(Depth(b.transform)));
            for (int axis = 0; axis < 2; axis++)
                foreach (LayoutGroup group in ordered)
                    group.Place(axis, force);
        }

        private static int Depth(Transform t)
        {
            int depth = 0;
            for (; t != null; t = t.parent) depth++;
            return depth;
        }
    }

    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour, ILayoutElement, ILayoutGroup
    {
        [SerializeField] private protected RectOffset m_Padding = new RectOffset();
        [SerializeField] private protected TextAnchor m_ChildAlignment = TextAnchor.UpperLeft;
        /// <summary>What the last placement along each axis put where (0: none yet).</summary>
        private readonly int[] m_Placed = new int[2];

        public RectOffset padding { get => m_Padding; set => m_Padding = value; }
        public TextAnchor childAlignment { get => m_ChildAlignment; set => m_ChildAlignment = value; }

        /// <summary>The active children that take part in layout.</summary>
        private protected List<RectTransform> rectChildren
        {
            get
            {
                var list = new List<RectTransform>();
                for (int i = 0; i < transform.childCount; i++)
                {
                    if (!(transform.GetChild(i) is RectTransform rect) || !rect.gameObject.activeInHierarchy)
                        continue;
                    bool ignore = false;
                    foreach (Component c in rect.GetComponents<Component>())
                    {
                        if (c is ILayoutIgnorer ignorer && (!(c is Behaviour b) || b.isActiveAndEnabled) && ignorer.ignoreLayout)
                            ignore = true;
                    }
                    if (!ignore)
                        list.Add(rect);
                }
                return list;
            }
        }
        /// <summary>
        /// The base sizes here are fixed at 0 (and -1 flexible), whereas Unity's LayoutGroup
        /// reports totals worked out in its layout-input pass. GridLayoutGroup overrides only the
        /// preferred sizes, so its minimum sizes stay 0 here. Unity's grid instead reports the
        /// padding plus at least one cell, or the constraint's count of cells.
        /// </summary>
        public virtual float minWidth => 0f;
        public virtual float preferredWidth => 0f;
        public virtual float flexibleWidth => -1f;
        public virtual float minHeight => 0f;
        public virtual float preferredHeight => 0f;
        public virtual float flexibleHeight => -1f;
        public virtual int layoutPriority => 0;

        private protected override void OnEnable()
        {
            base.OnEnable();
            SetDirty();
            LayoutPass.Register(this);
        }

        protected override void OnDisable()
        {
            LayoutPass.Unregister(this);
            base.OnDisable();
        }

        internal void SetDirty() => m_Placed[0] = m_Placed[1] = 0;

        private protected float Size(int axis) => axis == 0 ? ((RectTransform)transform).rect.width : ((RectTransform)transform).rect.height;

        private protected float Padding(int axis) => m_Padding == null ? 0f : axis == 0 ? m_Padding.horizontal : m_Padding.vertical;

        /// <summary>Where the children start along the axis when they take that much room: the surplus shared out by the child alignment.</summary>
        private protected float StartOffset(int axis, float required)
        {
            float start = m_Padding == null ? 0f : axis == 0 ? m_Padding.left : m_Padding.top;
            return start + (Size(axis) - required - Padding(axis)) * Alignment(axis);
        }

        private protected static float At(Vector2 v, int axis) => axis == 0 ? v.x : v.y;

        private protected float Alignment(int axis) => (axis == 0 ? (int)m_ChildAlignment % 3 : (int)m_ChildAlignment / 3) * 0.5f;

        /// <summary>Each child's offset from the group's left (axis 0) or top (axis 1) edge, and its size along the axis.</summary>
        private protected abstract void Plan(int axis, List<RectTransform> children, float[] position, float[] size);

        /// <summary>Places the children along the axis (anchored at the group's top left) unless they already sit so.</summary>
        internal void Place(int axis, bool force)
        {
            List<RectTransform> children = rectChildren;
            var position = new float[children.Count];
            var size = new float[children.Count];
            Plan(axis, children, position, size);
            int placed = axis + 1;
            for (int i = 0; i < children.Count; i++)
                placed = HashCode.Combine(placed, children[i].GetInstanceID(), position[i], size[i]);
            if (placed == 0) placed = 1;
            // A child resized by code is laid out again (its rect change marks the layout dirty), one moved is not.
            bool resized = false;
            for (int i = 0; i < children.Count; i++)
                resized |= Mathf.Abs(At(children[i].sizeDelta, axis) - size[i]) > 0.01f;
            if (!force && !resized && placed == m_Placed[axis])
                return;
            m_Placed[axis] = placed;
            for (int i = 0; i < children.Count; i++)
            {
                RectTransform child = children[i];
                child.anchorMin = child.anchorMax = new Vector2(0f, 1f);
                Vector2 delta = child.sizeDelta, anchored = child.anchoredPosition;
                if (axis == 0)
                {
                    child.sizeDelta = new Vector2(size[i], delta.y);
                    child.anchoredPosition = new Vector2(position[i] + size[i] * child.pivot.x, anchored.y);
                }
                else
                {
                    child.sizeDelta = new Vector2(delta.x, size[i]);
                    child.anchoredPosition = new Vector2(anchored.x, -position[i] - size[i] * (1f - child.pivot.y));
                }
            }
        }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        [SerializeField] private protected float m_Spacing;
        [SerializeField] private protected bool m_ChildForceExpandWidth = true;
        [SerializeField] private protected bool m_ChildForceExpandHeight = true;
        [SerializeField] private protected bool m_ChildControlWidth = true;
        [SerializeField] private protected bool m_ChildControlHeight = true;
        /// <summary>
        /// childScaleWidth, childScaleHeight and reverseArrangement are stored but never read by
        /// Plan. Unity's group scales child sizes by the child's localScale when these are set, and
        /// it lays out the children in reverse order when reverseArrangement is set.
        /// </summary>
        [SerializeField] private protected bool m_ChildScaleWidth;
        [SerializeField] private protected bool m_ChildScaleHeight;
        [SerializeField] private protected bool m_ReverseArrangement;

        public float spacing { get => m_Spacing; set => m_Spacing = value; }
        public bool childForceExpandWidth { get => m_ChildForceExpandWidth; set => m_ChildForceExpandWidth = value; }
        public bool childForceExpandHeight { get => m_ChildForceExpandHeight; set => m_ChildForceExpandHeight = value; }
        public bool childControlWidth { get => m_ChildControlWidth; set => m_ChildControlWidth = value; }
        public bool childControlHeight { get => m_ChildControlHeight; set => m_ChildControlHeight = value; }
        public bool childScaleWidth { get => m_ChildScaleWidth; set => m_ChildScaleWidth = value; }
        public bool childScaleHeight { get => m_ChildScaleHeight; set => m_ChildScaleHeight = value; }
        public bool reverseArrangement { get => m_ReverseArrangement; set => m_ReverseArrangement = value; }

        private protected abstract bool isVertical { get; }

        private bool Controls(int axis) => axis == 0 ? m_ChildControlWidth : m_ChildControlHeight;

        /// <summary>A child's minimum, preferred and flexible size along the axis: its layout sizes where the group
        /// controls that size, else its own; a forced expansion makes it at least 1 flexible.</summary>
        private void ChildSizes(RectTransform child, int axis, out float min, out float preferred, out float flexible)
        {
            if (Controls(axis))
            {
                min = LayoutUtility.GetLayoutProperty(child, e => axis == 0 ? e.minWidth : e.minHeight, 0f);
                preferred = Mathf.Max(min, LayoutUtility.GetLayoutProperty(child, e => axis == 0 ? e.preferredWidth : e.preferredHeight, 0f));
                flexible = LayoutUtility.GetLayoutProperty(child, e => axis == 0 ? e.flexibleWidth : e.flexibleHeight, 0f);
            }
            else
            {
                min = preferred = At(child.sizeDelta, axis);
                flexible = 0f;
            }
            if (axis == 0 ? m_ChildForceExpandWidth : m_ChildForceExpandHeight)
                flexible = Mathf.Max(flexible, 1f);
        }

        /// <summary>The group's own sizes along the axis: its children's summed along the layout's direction (with
        /// the spacing) or the largest across it, with the padding.</summary>
        private void Totals(int axis, out float min, out float preferred, out float flexible)
        {
            List<RectTransform> children = rectChildren;
            bool along = isVertical == (axis == 1);
            min = preferred = flexible = 0f;
            foreach (RectTransform child in children)
            {
                ChildSizes(child, axis, out float childMin, out float childPreferred, out float childFlexible);
                min = along ? min + childMin : Mathf.Max(min, childMin);
                preferred = along ? preferred + childPreferred : Mathf.Max(preferred, childPreferred);
                flexible = along ? flexible + childFlexible : Mathf.Max(flexible, childFlexible);
            }
            if (along && children.Count > 1)
            {
                min += m_Spacing * (children.Count - 1);
                preferred += m_Spacing * (children.Count - 1);
            }
            min += Padding(axis);
            preferred = Mathf.Max(min, preferred + Padding(axis));
        }

        private protected override void Plan(int axis, List<RectTransform> children, float[] position, float[] size)
        {
            float groupSize = Size(axis);
            if (isVertical != (axis == 1))
            {
                // Across the layout's direction each child takes the inner room, within its minimum and (unless
                // flexible) preferred size.
                for (int i = 0; i < children.Count; i++)
                {
                    ChildSizes(children[i], axis, out float min, out float preferred, out float flexible);
                    float room = Mathf.Clamp(groupSize - Padding(axis), min, flexible > 0f ? groupSize : preferred);
                    size[i] = Controls(axis) ? room : At(children[i].sizeDelta, axis);
                    position[i] = StartOffset(axis, room) + (room - size[i]) * Alignment(axis);
                }
                return;
            }

            // Along it the children follow one another: between their minimum and preferred sizes as the room
            // allows, and the room beyond their preferred sizes shared by their flexible sizes.
            Totals(axis, out float totalMin, out float totalPreferred, out float totalFlexible);
            float at = m_Padding == null ? 0f : axis == 0 ? m_Padding.left : m_Padding.top;
            float perFlexible = 0f;
            float surplus = groupSize - totalPreferred;
            if (surplus > 0f && totalFlexible <= 0f)
                at = StartOffset(axis, totalPreferred - Padding(axis));
            else if (surplus > 0f)
                perFlexible = surplus / totalFlexible;
            float between = totalMin != totalPreferred ? Mathf.Clamp01((groupSize - totalMin) / (totalPreferred - totalMin)) : 0f;
            for (int i = 0; i < children.Count; i++)
            {
                ChildSizes(children[i], axis, out float min, out float preferred, out float flexible);
                float room = Mathf.Lerp(min, preferred, between) + flexible * perFlexible;
                size[i] = Controls(axis) ? room : At(children[i].sizeDelta, axis);
                position[i] = at + (room - size[i]) * Alignment(axis);
                at += room + m_Spacing;
            }
        }

        public override float minWidth { get { Totals(0, out float min, out _, out _); return min; } }
        public override float preferredWidth { get { Totals(0, out _, out float preferred, out _); return preferred; } }
        public override float flexibleWidth { get { Totals(0, out _, out _, out float flexible); return flexible; } }
        public override float minHeight { get { Totals(1, out float min, out _, out _); return min; } }
        public override float preferredHeight { get { Totals(1, out _, out float preferred, out _); return preferred; } }
        public override float flexibleHeight { get { Totals(1, out _, out _, out float flexible); return flexible; } }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        private protected override bool isVertical => false;
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        private protected override bool isVertical => true;
    }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Corner { UpperLeft = 0, UpperRight = 1, LowerLeft = 2, LowerRight = 3 }
        public enum Axis { Horizontal = 0, Vertical = 1 }
        public enum Constraint { Flexible = 0, FixedColumnCount = 1, FixedRowCount = 2 }

        [SerializeField] private protected Corner m_StartCorner = Corner.UpperLeft;
        [SerializeField] private protected Axis m_StartAxis = Axis.Horizontal;
        [SerializeField] private protected Vector2 m_CellSize = new Vector2(100, 100);
        [SerializeField] private protected Vector2 m_Spacing = Vector2.zero;
        [SerializeField] private protected Constraint m_Constraint = Constraint.Flexible;
        [SerializeField] private protected int m_ConstraintCount = 2;

        public Corner startCorner { get => m_StartCorner; set => m_StartCorner = value; }
        public Axis startAxis { get => m_StartAxis; set => m_StartAxis = value; }
        public Vector2 cellSize { get => m_CellSize; set => m_CellSize = value; }
        public Vector2 spacing { get => m_Spacing; set => m_Spacing = value; }
        public Constraint constraint { get => m_Constraint; set => m_Constraint = value; }
        public int constraintCount { get => m_ConstraintCount; set => m_ConstraintCount = Mathf.Max(1, value); }

        private void GetGrid(out int columns, out int rows)
        {
            int count = rectChildren.Count;
            if (m_Constraint == Constraint.FixedColumnCount)
            {
                // Unity keeps the constraint's count as the column count even when there are fewer
                // children. With 2 children and a fixed count of 4, Unity's preferred width spans
                // 4 cells, but here it spans 2.
                columns = Mathf.Min(m_ConstraintCount, Mathf.Max(1, count));
                rows = Mathf.CeilToInt(count / (float)m_ConstraintCount);
            }
            else if (m_Constraint == Constraint.FixedRowCount)
            {
                // As with columns, Unity's preferred height uses the fixed row count as it stands,
                // not capped at the child count.
                rows = Mathf.Min(m_ConstraintCount, Mathf.Max(1, count));
                columns = Mathf.CeilToInt(count / (float)m_ConstraintCount);
            }
            else
            {
                // In the flexible case Unity's preferred height counts rows from how many cells
                // fit the group's current width. Here the row count comes from this square-root
                // column count.
                columns = Mathf.Max(1, Mathf.CeilToInt(Mathf.Sqrt(count)));
                rows = Mathf.CeilToInt(count / (float)columns);
            }
        }

        public override float preferredWidth
        {
            get
            {
                GetGrid(out int columns, out _);
                return (m_Padding == null ? 0f : m_Padding.horizontal) + columns * m_CellSize.x + Mathf.Max(0, columns - 1) * m_Spacing.x;
            }
        }

        public override float preferredHeight
        {
            get
            {
                GetGrid(out _, out int rows);
                return (m_Padding == null ? 0f : m_Padding.vertical) + rows * m_CellSize.y + Mathf.Max(0, rows - 1) * m_Spacing.y;
            }
        }

        /// <summary>The cells a line holds along each axis: the constraint's count, or as many as fit the group.</summary>
        private int Cells(int axis, int count)
        {
            Constraint fixedHere = axis == 0 ? Constraint.FixedColumnCount : Constraint.FixedRowCount;
            if (m_Constraint == fixedHere)
                return m_ConstraintCount;
            if (m_Constraint != Constraint.Flexible)
                return Mathf.Max(1, Mathf.CeilToInt(count / (float)m_ConstraintCount));
            float step = At(m_CellSize, axis) + At(m_Spacing, axis);
            return step <= 0f ? int.MaxValue : Mathf.Max(1, Mathf.FloorToInt((Size(axis) - Padding(axis) + At(m_Spacing, axis) + 0.001f) / step));
        }

        private protected override void Plan(int axis, List<RectTransform> children, float[] position, float[] size)
        {
            int count = children.Count;
            int main = m_StartAxis == Axis.Horizontal ? 0 : 1;
            // Cells fill a line along the start axis, then the next line.
            int perLine = Mathf.Max(1, Cells(main, count));
            int used = axis == main
                ? Mathf.Clamp(Cells(axis, count), 1, Mathf.Max(1, count))
                : Mathf.Clamp(Cells(axis, count), 1, Mathf.Max(1, Mathf.CeilToInt(count / (float)perLine)));
            float start = StartOffset(axis, used * At(m_CellSize, axis) + (used - 1) * At(m_Spacing, axis));
            bool fromFar = (axis == 0 ? (int)m_StartCorner % 2 : (int)m_StartCorner / 2) == 1;
            for (int i = 0; i < count; i++)
            {
                int cell = axis == main ? i % perLine : i / perLine;
                if (fromFar)
                    cell = used - 1 - cell;
                position[i] = start + (At(m_CellSize, axis) + At(m_Spacing, axis)) * cell;
                size[i] = At(m_CellSize, axis);
            }
        }
    }

    /// <summary>
    /// This fitter never resizes anything, and it has no vertical fit. Unity's ContentSizeFitter
    /// sets the rect's size along each fitted axis to its minimum or preferred layout size.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class ContentSizeFitter : UIBehaviour, ILayoutSelfController
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }

        [SerializeField] private protected FitMode m_HorizontalFit = FitMode.Unconstrained;

        public FitMode horizontalFit { get => m_HorizontalFit; set => m_HorizontalFit = value; }
    }

    public class LayoutRebuilder
    {
        /// <summary>Places the children of the layout groups at and under the root now.</summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            // Only layout groups are run here. Unity's forced rebuild also runs self controllers
            // such as ContentSizeFitter on the rect and its children.
            if (layoutRoot != null)
                LayoutPass.Run(layoutRoot.GetComponentsInChildren<LayoutGroup>(), true);
        }

        /// <summary>Has the layout groups at and above the rect place their children again in the next pass.</summary>
        public static void MarkLayoutForRebuild(RectTransform rect)
        {
            // Every group up to the root is dirtied, even past a parent that has none. Unity marks
            // only the topmost group of the unbroken chain of layout-group parents above the rect.
            for (Transform t = rect; t != null; t = t.parent)
                if (t.GetComponent<LayoutGroup>() is LayoutGroup group)
                    group.SetDirty();
        }
    }

    /// <summary>Reads the layout sizes of an object from its ILayoutElement components (highest priority wins, then the largest).</summary>
    internal static class LayoutUtility
    {
        internal static float GetLayoutProperty(RectTransform rect, Func<ILayoutElement, float> property, float defaultValue) =>
            GetLayoutProperty(rect, property, defaultValue, out _);

        internal static float GetLayoutProperty(RectTransform rect, Func<ILayoutElement, float> property, float defaultValue, out ILayoutElement source)
        {
            source = null;
            if (rect == null)
                return 0f;
            float min = defaultValue;
            int maxPriority = int.MinValue;
            foreach (Component component in rect.GetComponents<Component>())
            {
                if (!(component is ILayoutElement layoutComp))
                    continue;
                if (component is Behaviour behaviour && !behaviour.isActiveAndEnabled)
                    continue;
                int priority = layoutComp.layoutPriority;
                if (priority < maxPriority)
                    continue;
                float prop = property(layoutComp);
                if (prop < 0f)
                    continue;
                if (priority > maxPriority)
                {
                    min = prop;
                    maxPriority = priority;
                    source = layoutComp;
                }
                else if (prop > min)
                {
                    min = prop;
                    source = layoutComp;
                }
            }
            return min;
        }
    }
}
