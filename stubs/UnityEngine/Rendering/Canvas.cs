// Stand-in for UnityEngine's Canvas, CanvasGroup, CanvasRenderer and Light: components that keep their settings (a root overlay canvas is sized to the screen each frame).
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    public sealed class Canvas : Behaviour
    {
        private static readonly List<Canvas> s_Live = new List<Canvas>();
        private static bool s_Hooked;
        private int layerId;
        private float scale = 1f;

        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public Camera worldCamera { get; set; }
        public float planeDistance { get; set; } = 100f;
        internal float referencePixelsPerUnit { get; set; } = 100f;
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

        internal override void OnHierarchyActivated()
        {
            if (!s_Live.Contains(this)) s_Live.Add(this);
            if (!s_Hooked) PlayerLoop.BeforeUpdate += FitScreen;
            s_Hooked = true;
        }

        /// <summary>Each frame, as Unity drives them: a root overlay canvas's rect is the screen, centred on it.</summary>
        private static void FitScreen()
        {
            s_Live.RemoveAll(c => c == null);
            foreach (Canvas canvas in s_Live)
            {
                if (canvas.renderMode != RenderMode.ScreenSpaceOverlay || !canvas.isRootCanvas || !(canvas.transform is RectTransform rect)) continue;
                // The rect gets the full screen size whatever scaleFactor says, and its scale is
                // left alone. Unity sizes a root overlay canvas to the screen divided by
                // scaleFactor and sets its scale to scaleFactor.
                rect.sizeDelta = new Vector2(Screen.width, Screen.height);
                rect.position = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
            }
        }

        internal static event WillRenderCanvases preWillRenderCanvases;
        internal static event WillRenderCanvases willRenderCanvases;
        internal delegate void WillRenderCanvases();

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
        internal bool ignoreParentGroups { get; set; }
    }

    public sealed class CanvasRenderer : Component
    {
        private Color rendererColor = new Color(1f, 1f, 1f, 1f);

        public void SetAlpha(float alpha) => rendererColor = new Color(rendererColor.r, rendererColor.g, rendererColor.b, alpha);
        internal void SetColor(Color color) => rendererColor = color;
        internal Color GetColor() => rendererColor;
    }

    public sealed class Light : Behaviour
    {
        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public float intensity { get; set; } = 1f;
    }
}
