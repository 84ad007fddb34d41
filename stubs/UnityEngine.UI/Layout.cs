// Stand-in for the UnityEngine.UI layout components: LayoutElement, layout groups, fitters, LayoutRebuilder and LayoutUtility (sizes are read, layout passes do nothing).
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

    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour, ILayoutElement, ILayoutGroup
    {
        [SerializeField] private protected RectOffset m_Padding = new RectOffset();
        [SerializeField] private protected TextAnchor m_ChildAlignment = TextAnchor.UpperLeft;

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
        public virtual float minWidth => 0f;
        public virtual float preferredWidth => 0f;
        public virtual float minHeight => 0f;
        public virtual float preferredHeight => 0f;
        public virtual int layoutPriority => 0;
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        [SerializeField] private protected float m_Spacing;
        [SerializeField] private protected bool m_ChildForceExpandWidth = true;
        [SerializeField] private protected bool m_ChildForceExpandHeight = true;
        [SerializeField] private protected bool m_ChildControlWidth = true;
        [SerializeField] private protected bool m_ChildControlHeight = true;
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

        private float ChildSize(RectTransform child, int axis)
        {
            bool controlled = axis == 0 ? m_ChildControlWidth : m_ChildControlHeight;
            if (controlled)
                return axis == 0 ? LayoutUtility.GetPreferredWidth(child) : LayoutUtility.GetPreferredHeight(child);
            return axis == 0 ? child.rect.width : child.rect.height;
        }

        private float Preferred(int axis)
        {
            List<RectTransform> children = rectChildren;
            float total = 0f;
            bool alongAxis = (axis == 1) == isVertical;
            foreach (RectTransform child in children)
            {
                float size = ChildSize(child, axis);
                total = alongAxis ? total + size : Mathf.Max(total, size);
            }
            if (alongAxis && children.Count > 1)
                total += m_Spacing * (children.Count - 1);
            return total + (m_Padding == null ? 0f : axis == 0 ? m_Padding.horizontal : m_Padding.vertical);
        }

        public override float preferredWidth => Preferred(0);
        public override float preferredHeight => Preferred(1);
        public override float minWidth => m_Padding == null ? 0f : m_Padding.horizontal;
        public override float minHeight => m_Padding == null ? 0f : m_Padding.vertical;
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
                columns = Mathf.Min(m_ConstraintCount, Mathf.Max(1, count));
                rows = Mathf.CeilToInt(count / (float)m_ConstraintCount);
            }
            else if (m_Constraint == Constraint.FixedRowCount)
            {
                rows = Mathf.Min(m_ConstraintCount, Mathf.Max(1, count));
                columns = Mathf.CeilToInt(count / (float)m_ConstraintCount);
            }
            else
            {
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
    }

    [RequireComponent(typeof(RectTransform))]
    public class ContentSizeFitter : UIBehaviour, ILayoutSelfController
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }

        [SerializeField] private protected FitMode m_HorizontalFit = FitMode.Unconstrained;

        public FitMode horizontalFit { get => m_HorizontalFit; set => m_HorizontalFit = value; }
    }

    public class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }

        public static void MarkLayoutForRebuild(RectTransform rect) { }
    }

    /// <summary>Reads the layout sizes of an object from its ILayoutElement components (highest priority wins, then the largest).</summary>
    internal static class LayoutUtility
    {

        internal static float GetPreferredWidth(RectTransform rect) =>
            Mathf.Max(GetLayoutProperty(rect, e => e.minWidth, 0f), GetLayoutProperty(rect, e => e.preferredWidth, 0f));

        internal static float GetPreferredHeight(RectTransform rect) =>
            Mathf.Max(GetLayoutProperty(rect, e => e.minHeight, 0f), GetLayoutProperty(rect, e => e.preferredHeight, 0f));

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
