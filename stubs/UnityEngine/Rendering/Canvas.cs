// Stand-in for UnityEngine's Canvas, CanvasGroup, CanvasRenderer and Light: components that keep their settings.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    [System.Flags]
    public enum AdditionalCanvasShaderChannels { None = 0, TexCoord1 = 1, TexCoord2 = 2, TexCoord3 = 4, Normal = 8, Tangent = 16 }

    public sealed class Canvas : Behaviour
    {
        private int layerId;
        private float scale = 1f;

        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public Camera worldCamera { get; set; }
        public float planeDistance { get; set; } = 100f;
        public bool pixelPerfect { get; set; }
        public bool overridePixelPerfect { get; set; }
        public float referencePixelsPerUnit { get; set; } = 100f;
        public int targetDisplay { get; set; }
        public AdditionalCanvasShaderChannels additionalShaderChannels { get; set; }
        public int sortingLayerID { get => layerId; set => layerId = value; }
        public string sortingLayerName { get => SortingLayer.IDToName(layerId); set => layerId = SortingLayer.NameToID(value); }

        /// <summary>The scale the canvas applies (set by a CanvasScaler; 1 until then).</summary>
        public float scaleFactor
        {
            get => isRootCanvas ? scale : rootCanvas.scaleFactor;
            set => scale = value;
        }

        /// <summary>True when no Canvas sits above this one in the hierarchy.</summary>
        public bool isRootCanvas
        {
            get
            {
                var parent = transform != null ? transform.parent : null;
                return parent == null || parent.GetComponentInParent<Canvas>() == null;
            }
        }

        /// <summary>The top-most Canvas above (or at) this one.</summary>
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                var t = transform != null ? transform.parent : null;
                while (t != null)
                {
                    var c = t.GetComponent<Canvas>();
                    if (c != null) root = c;
                    t = t.parent;
                }
                return root;
            }
        }

        public int renderOrder => sortingOrder;
        public Rect pixelRect => new Rect(0f, 0f, Screen.width, Screen.height);

        public static event WillRenderCanvases preWillRenderCanvases;
        public static event WillRenderCanvases willRenderCanvases;
        public delegate void WillRenderCanvases();

        public static void ForceUpdateCanvases()
        {
            preWillRenderCanvases?.Invoke();
            willRenderCanvases?.Invoke();
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        private float groupAlpha = 1f;

        public float alpha
        {
            get => groupAlpha;
            set => groupAlpha = value < 0f ? 0f : value > 1f ? 1f : value;
        }

        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }

    public sealed class CanvasRenderer : Component
    {
        private readonly List<Material> materialList = new List<Material>();
        private Color rendererColor = new Color(1f, 1f, 1f, 1f);

        public bool cull { get; set; }
        public bool cullTransparentMesh { get; set; }
        public bool hasMoved => false;
        public int absoluteDepth => -1;
        public int materialCount { get => materialList.Count; set { while (materialList.Count < value) materialList.Add(null); while (materialList.Count > value) materialList.RemoveAt(materialList.Count - 1); } }

        public void SetAlpha(float alpha) => rendererColor = new Color(rendererColor.r, rendererColor.g, rendererColor.b, alpha);
        public float GetAlpha() => rendererColor.a;
        public void SetColor(Color color) => rendererColor = color;
        public Color GetColor() => rendererColor;
        public void SetMaterial(Material material, int index) { if (materialCount <= index) materialCount = index + 1; materialList[index] = material; }
        public void SetMaterial(Material material, Texture texture) => SetMaterial(material, 0);
        public Material GetMaterial(int index = 0) => index < materialList.Count ? materialList[index] : null;
        public void SetTexture(Texture texture) { }
        public void SetMesh(Mesh mesh) { }
        public void Clear() { materialList.Clear(); }
    }

    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3, Rectangle = 3, Disc = 4 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum LightRenderMode { Auto = 0, ForcePixel = 1, ForceVertex = 2 }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.8f;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public float shadowStrength { get; set; } = 1f;
        public float shadowBias { get; set; } = 0.05f;
        public int cullingMask { get; set; } = -1;
        public LightRenderMode renderMode { get; set; }
        public float bounceIntensity { get; set; } = 1f;
        public float colorTemperature { get; set; } = 6570f;
        public bool useColorTemperature { get; set; }
    }
}
