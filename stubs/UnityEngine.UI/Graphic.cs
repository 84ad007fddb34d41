// Stand-in for UnityEngine.UI.Graphic and MaskableGraphic: colour, raycast target, and the mesh rebuilt through OnPopulateMesh.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public interface ICanvasElement
    {
        void Rebuild(CanvasUpdate executing);
        Transform transform { get; }
        void LayoutComplete();
        void GraphicUpdateComplete();
        bool IsDestroyed();
    }

    public enum CanvasUpdate { Prelayout = 0, Layout = 1, PostLayout = 2, PreRender = 3, LatePreRender = 4, MaxUpdateValue = 5 }

    internal interface IMeshModifier
    {
        void ModifyMesh(VertexHelper verts);
    }

    /// <summary>Keeps the graphics that are enabled, for raycasts and for the mesh rebuild after LateUpdate.</summary>
    internal static class GraphicRegistry
    {
        private static readonly List<Graphic> s_Graphics = new List<Graphic>();
        private static readonly List<Graphic> s_Dirty = new List<Graphic>();
        private static bool s_Hooked;

        internal static void Register(Graphic graphic)
        {
            if (!s_Graphics.Contains(graphic))
                s_Graphics.Add(graphic);
        }

        internal static void Unregister(Graphic graphic) => s_Graphics.Remove(graphic);

        internal static List<Graphic> Live()
        {
            s_Graphics.RemoveAll(g => g == null);
            return s_Graphics;
        }

        internal static void MarkDirty(Graphic graphic)
        {
            if (!s_Hooked)
            {
                s_Hooked = true;
                // Rebuilds run once after LateUpdate through PlayerLoop.AfterLateUpdate, and only
                // for the PreRender pass. Unity's CanvasUpdateRegistry rebuilds as canvases are
                // about to render and runs the layout passes first.
                PlayerLoop.AfterLateUpdate += RebuildDirty;
            }
            if (!s_Dirty.Contains(graphic))
                s_Dirty.Add(graphic);
        }

        private static void RebuildDirty()
        {
            if (s_Dirty.Count == 0)
                return;
            Graphic[] dirty = s_Dirty.ToArray();
            s_Dirty.Clear();
            foreach (Graphic graphic in dirty)
            {
                if (graphic == null || !graphic.IsActive())
                    continue;
                try
                {
                    graphic.Rebuild(CanvasUpdate.PreRender);
                }
                catch (System.Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
    }

    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour, ICanvasElement
    {
        private protected static Material s_DefaultUI;

        [SerializeField] private protected Material m_Material;
        [SerializeField] private Color m_Color = Color.white;
        [SerializeField] private bool m_RaycastTarget = true;
        [SerializeField] private Vector4 m_RaycastPadding;

        private RectTransform m_RectTransform;
        private CanvasRenderer m_CanvasRenderer;
        private bool m_VertsDirty;
        private bool m_MaterialDirty;
        [System.NonSerialized] private readonly VertexHelper m_VertexHelper = new VertexHelper();

        public static Material defaultGraphicMaterial => s_DefaultUI ??= new Material(Shader.Find("UI/Default"));

        public virtual Color color
        {
            get => m_Color;
            set
            {
                if (m_Color.Equals(value))
                    return;
                m_Color = value;
                SetVerticesDirty();
            }
        }

        public virtual bool raycastTarget
        {
            get => m_RaycastTarget;
            set => m_RaycastTarget = value;
        }

        internal Vector4 raycastPadding
        {
            get => m_RaycastPadding;
            set => m_RaycastPadding = value;
        }

        public RectTransform rectTransform
        {
            get
            {
                if (m_RectTransform == null)
                    m_RectTransform = GetComponent<RectTransform>();
                return m_RectTransform;
            }
        }

        internal Canvas canvas => GetComponentInParent<Canvas>();

        public CanvasRenderer canvasRenderer
        {
            get
            {
                if (m_CanvasRenderer == null)
                {
                    m_CanvasRenderer = GetComponent<CanvasRenderer>();
                    if (m_CanvasRenderer == null)
                        m_CanvasRenderer = gameObject.AddComponent<CanvasRenderer>();
                }
                return m_CanvasRenderer;
            }
        }

        internal virtual Material defaultMaterial => defaultGraphicMaterial;

        public virtual Material material
        {
            get => m_Material != null ? m_Material : defaultMaterial;
            set
            {
                if (m_Material == value)
                    return;
                m_Material = value;
                SetMaterialDirty();
            }
        }

        public virtual void SetAllDirty()
        {
            SetLayoutDirty();
            SetVerticesDirty();
            SetMaterialDirty();
        }

        /// <summary>
        /// Empty in this stub. Unity's Graphic marks its layout for rebuild here.
        /// </summary>
        internal virtual void SetLayoutDirty() { }

        public virtual void SetVerticesDirty()
        {
            m_VertsDirty = true;
            if (IsActive())
                GraphicRegistry.MarkDirty(this);
        }

        internal virtual void SetMaterialDirty()
        {
            m_MaterialDirty = true;
            if (IsActive())
                GraphicRegistry.MarkDirty(this);
        }

        public virtual void Rebuild(CanvasUpdate update)
        {
            if (update != CanvasUpdate.PreRender)
                return;
            if (m_VertsDirty)
            {
                m_VertsDirty = false;
                UpdateGeometry();
            }
            if (m_MaterialDirty)
            {
                m_MaterialDirty = false;
                UpdateMaterial();
            }
        }

        public virtual void LayoutComplete() { }

        public virtual void GraphicUpdateComplete() { }

        /// <summary>
        /// Empty in this stub. Unity's Graphic hands its material and texture to the CanvasRenderer
        /// here.
        /// </summary>
        private protected virtual void UpdateMaterial() { }

        /// <summary>Fills the vertex helper through OnPopulateMesh and the mesh modifiers on the object.</summary>
        private protected virtual void UpdateGeometry()
        {
            m_VertexHelper.Clear();
            if (rectTransform != null && rectTransform.rect.width >= 0 && rectTransform.rect.height >= 0)
                OnPopulateMesh(m_VertexHelper);
            // The filled vertex helper is never passed to the CanvasRenderer. Unity's Graphic
            // fills a mesh from it and sets that mesh on the renderer.
            foreach (Component component in GetComponents<Component>())
            {
                if (component is IMeshModifier modifier && (!(component is Behaviour b) || b.enabled))
                    modifier.ModifyMesh(m_VertexHelper);
            }
        }

        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            Rect r = GetPixelAdjustedRect();
            Color32 color32 = color;
            vh.Clear();
            vh.AddVert(new Vector3(r.xMin, r.yMin), color32, new Vector2(0f, 0f));
            vh.AddVert(new Vector3(r.xMin, r.yMax), color32, new Vector2(0f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMax), color32, new Vector2(1f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMin), color32, new Vector2(1f, 0f));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        /// <summary>
        /// Always the plain rect. Unity's Graphic snaps it to whole pixels when the canvas is pixel
        /// perfect.
        /// </summary>
        public Rect GetPixelAdjustedRect() => rectTransform != null ? rectTransform.rect : new Rect();

        public virtual void SetNativeSize() { }

        internal virtual bool Raycast(Vector2 sp, Camera eventCamera)
        {
            if (!isActiveAndEnabled)
                return false;
            // Only CanvasGroups are checked here. Unity's Graphic.Raycast also asks the
            // ICanvasRaycastFilter components on this chain; in this stub
            // GraphicRaycaster.PassesFilters does that instead.
            for (Transform t = transform; t != null; t = t.parent)
            {
                bool ignoreParent = false;
                foreach (CanvasGroup group in t.GetComponents<CanvasGroup>())
                {
                    if (group == null || !group.enabled)
                        continue;
                    if (!group.blocksRaycasts)
                        return false;
                    if (group.ignoreParentGroups)
                        ignoreParent = true;
                }
                if (ignoreParent)
                    break;
            }
            return true;
        }

        internal virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha) =>
            CrossFadeColor(targetColor, duration, ignoreTimeScale, useAlpha, true);

        internal virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha, bool useRGB)
        {
            if (!useRGB && !useAlpha)
                return;
            // The colour is set at once, and duration and ignoreTimeScale are ignored. Unity's
            // Graphic tweens the colour over the duration.
            Color current = canvasRenderer.GetColor();
            Color next = new Color(useRGB ? targetColor.r : current.r, useRGB ? targetColor.g : current.g,
                useRGB ? targetColor.b : current.b, useAlpha ? targetColor.a : current.a);
            canvasRenderer.SetColor(next);
        }

        /// <summary>
        /// Alpha is set at once. Unity fades it over the duration.
        /// </summary>
        internal virtual void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale) => canvasRenderer.SetAlpha(alpha);

        private protected override void OnEnable()
        {
            base.OnEnable();
            GraphicRegistry.Register(this);
            SetAllDirty();
        }

        protected override void OnDisable()
        {
            GraphicRegistry.Unregister(this);
            base.OnDisable();
        }

        private protected override void OnDestroy()
        {
            GraphicRegistry.Unregister(this);
            base.OnDestroy();
        }

        private protected override void OnRectTransformDimensionsChange()
        {
            if (gameObject.activeInHierarchy)
                SetVerticesDirty();
        }

        Transform ICanvasElement.transform => transform;

        bool ICanvasElement.IsDestroyed() => IsDestroyed();
    }

    public abstract class MaskableGraphic : Graphic
    {
        [SerializeField] private bool m_Maskable = true;

        public bool maskable
        {
            get => m_Maskable;
            set
            {
                if (value == m_Maskable)
                    return;
                m_Maskable = value;
                SetMaterialDirty();
            }
        }
    }
}
