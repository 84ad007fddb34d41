// Stand-in for UnityEngine.UI mesh effects (BaseMeshEffect, Shadow, Outline), masks (Mask, RectMask2D) and CanvasScaler.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Copies follow the original vertices in the stream. Unity's Shadow instead puts the shadow
    /// vertices ahead of the originals.
    /// </summary>
    [ExecuteAlways]
    public abstract class BaseMeshEffect : UIBehaviour, IMeshModifier
    {
        private Graphic m_Graphic;

        private protected Graphic graphic => m_Graphic != null ? m_Graphic : (m_Graphic = GetComponent<Graphic>());

        private protected override void OnEnable()
        {
            base.OnEnable();
            if (graphic != null)
                graphic.SetVerticesDirty();
        }

        protected override void OnDisable()
        {
            if (graphic != null)
                graphic.SetVerticesDirty();
            base.OnDisable();
        }

        public abstract void ModifyMesh(VertexHelper vh);
    }

    public class Shadow : BaseMeshEffect
    {
        [SerializeField] private Color m_EffectColor = new Color(0f, 0f, 0f, 0.5f);
        [SerializeField] private Vector2 m_EffectDistance = new Vector2(1f, -1f);
        [SerializeField] private bool m_UseGraphicAlpha = true;

        public Color effectColor
        {
            get => m_EffectColor;
            set
            {
                m_EffectColor = value;
                if (graphic != null)
                    graphic.SetVerticesDirty();
            }
        }

        public Vector2 effectDistance
        {
            get => m_EffectDistance;
            set
            {
                m_EffectDistance = value;
                if (graphic != null)
                    graphic.SetVerticesDirty();
            }
        }

        /// <summary>Adds a copy of the original vertices, offset and tinted, drawn beneath them.</summary>
        private protected void ApplyShadow(VertexHelper vh, Color32 color, float x, float y)
        {
            // Every current vertex is copied, including copies made by earlier calls on the same
            // helper. Unity's Shadow copies only the vertex range it is given.
            int count = vh.currentVertCount;
            int indexCount = vh.currentIndexCount;
            var copies = new System.Collections.Generic.List<UIVertex>();
            var indices = new System.Collections.Generic.List<int>();
            for (int i = 0; i < count; i++)
            {
                UIVertex v = new UIVertex();
                vh.PopulateUIVertex(ref v, i);
                v.position = new Vector3(v.position.x + x, v.position.y + y, v.position.z);
                Color32 c = color;
                if (m_UseGraphicAlpha)
                    c.a = (byte)(c.a * v.color.a / 255);
                v.color = c;
                copies.Add(v);
            }
            for (int i = 0; i < indexCount; i++)
                indices.Add(vh.indices[i] + count);
            vh.AddUIVertexStream(copies, indices);
        }

        public override void ModifyMesh(VertexHelper vh)
        {
            if (!IsActive())
                return;
            ApplyShadow(vh, effectColor, effectDistance.x, effectDistance.y);
        }
    }

    public class Outline : Shadow
    {
        /// <summary>
        /// Each call copies what the call before it added, so a 4-vertex quad grows to 8, 16, 32
        /// and then 64 vertices, and later passes also shift earlier shadows (the second pass moves
        /// the first copy to 2x, 0). Unity's Outline offsets only the original vertices on each
        /// pass, which gives 20 for a quad.
        /// </summary>
        public override void ModifyMesh(VertexHelper vh)
        {
            if (!IsActive())
                return;
            ApplyShadow(vh, effectColor, effectDistance.x, effectDistance.y);
            ApplyShadow(vh, effectColor, effectDistance.x, -effectDistance.y);
            ApplyShadow(vh, effectColor, -effectDistance.x, effectDistance.y);
            ApplyShadow(vh, effectColor, -effectDistance.x, -effectDistance.y);
        }
    }

    /// <summary>
    /// This stub only filters raycasts. Unity's Mask also hides children outside it through the
    /// stencil buffer, and nothing here does that.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    internal class Mask : UIBehaviour, ICanvasRaycastFilter
    {

        internal RectTransform rectTransform => transform as RectTransform;

        public virtual bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera) =>
            !isActiveAndEnabled || GraphicRaycaster.ScreenPointInRect(rectTransform, sp, eventCamera);
    }

    /// <summary>
    /// Only raycasts are filtered here. Unity's RectMask2D also clips child graphics to its rect.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : UIBehaviour, ICanvasRaycastFilter
    {

        internal RectTransform rectTransform => transform as RectTransform;

        public virtual bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera) =>
            !isActiveAndEnabled || GraphicRaycaster.ScreenPointInRect(rectTransform, sp, eventCamera);
    }

    [RequireComponent(typeof(Canvas))]
    [ExecuteAlways]
    [DisallowMultipleComponent]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight = 0, Expand = 1, Shrink = 2 }

        [SerializeField] private ScaleMode m_UiScaleMode = ScaleMode.ConstantPixelSize;
        [SerializeField] private protected float m_ReferencePixelsPerUnit = 100f;
        [SerializeField] private protected float m_ScaleFactor = 1f;
        [SerializeField] private protected Vector2 m_ReferenceResolution = new Vector2(800, 600);
        [SerializeField] private protected ScreenMatchMode m_ScreenMatchMode = ScreenMatchMode.MatchWidthOrHeight;
        [SerializeField] private protected float m_MatchWidthOrHeight;
        [SerializeField] private protected float m_FallbackScreenDPI = 96;
        [SerializeField] private protected float m_DefaultSpriteDPI = 96;
        [SerializeField] private protected float m_DynamicPixelsPerUnit = 1;

        public ScaleMode uiScaleMode { get => m_UiScaleMode; set { m_UiScaleMode = value; Handle(); } }
        public float referencePixelsPerUnit { get => m_ReferencePixelsPerUnit; set => m_ReferencePixelsPerUnit = value; }
        public Vector2 referenceResolution { get => m_ReferenceResolution; set { m_ReferenceResolution = value; Handle(); } }
        public ScreenMatchMode screenMatchMode { get => m_ScreenMatchMode; set { m_ScreenMatchMode = value; Handle(); } }
        public float matchWidthOrHeight { get => m_MatchWidthOrHeight; set { m_MatchWidthOrHeight = value; Handle(); } }
        public float dynamicPixelsPerUnit { get => m_DynamicPixelsPerUnit; set => m_DynamicPixelsPerUnit = value; }

        private protected override void OnEnable()
        {
            base.OnEnable();
            Handle();
        }

        private protected virtual void Update() => Handle();

        /// <summary>Sets the canvas scale factor from the screen size as the chosen mode asks.</summary>
        private protected virtual void Handle()
        {
            Canvas canvas = GetComponent<Canvas>();
            // World-space canvases return here untouched, so dynamicPixelsPerUnit is never
            // applied. Unity's CanvasScaler sets a world canvas's scale factor from it.
            if (canvas == null || !canvas.isRootCanvas || canvas.renderMode == RenderMode.WorldSpace)
                return;
            float factor = m_ScaleFactor;
            if (m_UiScaleMode == ScaleMode.ScaleWithScreenSize && m_ReferenceResolution.x > 0 && m_ReferenceResolution.y > 0)
            {
                float widthRatio = Screen.width / m_ReferenceResolution.x;
                float heightRatio = Screen.height / m_ReferenceResolution.y;
                switch (m_ScreenMatchMode)
                {
                    case ScreenMatchMode.Expand:
                        factor = Mathf.Min(widthRatio, heightRatio);
                        break;
                    case ScreenMatchMode.Shrink:
                        factor = Mathf.Max(widthRatio, heightRatio);
                        break;
                    default:
                        float logWidth = Mathf.Log(Mathf.Max(widthRatio, 0.0001f), 2);
                        float logHeight = Mathf.Log(Mathf.Max(heightRatio, 0.0001f), 2);
                        factor = Mathf.Pow(2, Mathf.Lerp(logWidth, logHeight, m_MatchWidthOrHeight));
                        break;
                }
            }
            else if (m_UiScaleMode == ScaleMode.ConstantPhysicalSize)
            {
                float dpi = Screen.dpi > 0 ? Screen.dpi : m_FallbackScreenDPI;
                factor = dpi / m_DefaultSpriteDPI;
            }
            if (canvas.scaleFactor != factor)
                canvas.scaleFactor = factor;
            canvas.referencePixelsPerUnit = m_ReferencePixelsPerUnit;
        }
    }
}
