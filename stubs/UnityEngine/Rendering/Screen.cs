// Stand-in for UnityEngine's Screen, Resolution, QualitySettings, Cursor, Gizmos, Graphics, GL, ScreenCapture, SortingLayer and LayerMask.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    internal enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }

    internal struct RefreshRate
    {
        [SerializeField] internal uint numerator;
        [SerializeField] internal uint denominator;
        internal double value => denominator == 0 ? 0 : (double)numerator / denominator;
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        internal RefreshRate refreshRateRatio { get; set; }
        public override string ToString() => $"{width} x {height} @ {refreshRateRatio.value}Hz";
    }

    /// <summary>The game window: 1920x1080 until the host (or the game) calls SetResolution.</summary>
    public static class Screen
    {
        private static int screenWidth = 1920, screenHeight = 1080;
        private static FullScreenMode mode = FullScreenMode.FullScreenWindow;

        public static int width => screenWidth;
        public static int height => screenHeight;
        internal static float dpi { get; set; } = 96f;

        public static bool fullScreen
        {
            get => mode != FullScreenMode.Windowed;
            set => mode = value ? (mode == FullScreenMode.Windowed ? FullScreenMode.FullScreenWindow : mode) : FullScreenMode.Windowed;
        }

        /// <summary>The display the window is on.</summary>
        internal static Resolution currentResolution => new Resolution { width = DisplayWidth, height = DisplayHeight, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } };

        /// <summary>The display's size; the host may change it.</summary>
        internal static int DisplayWidth { get; set; } = 1920;
        internal static int DisplayHeight { get; set; } = 1080;

        /// <summary>The usual 16:9 sizes that fit on the display, smallest first, ending with the display's own.</summary>
        public static Resolution[] resolutions
        {
            get
            {
                var list = new List<Resolution>();
                foreach (var (w, h) in new[] { (1280, 720), (1366, 768), (1600, 900), (1920, 1080), (2560, 1440), (3840, 2160) })
                    if (w <= DisplayWidth && h <= DisplayHeight && !(w == DisplayWidth && h == DisplayHeight))
                        list.Add(new Resolution { width = w, height = h, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } });
                list.Add(currentResolution);
                return list.ToArray();
            }
        }

        /// <summary>
        /// Width and height change at once here, each clamped to at least 1 (0 by 0 gives 1 by 1).
        /// In Unity, the switch takes effect only after the current frame ends.
        /// </summary>
        public static void SetResolution(int width, int height, bool fullscreen)
        {
            screenWidth = Math.Max(1, width);
            screenHeight = Math.Max(1, height);
            fullScreen = fullscreen;
        }
    }

    public enum ShadowQuality { Disable = 0, HardOnly = 1, All = 2 }

    public static class QualitySettings
    {
        public static int antiAliasing { get; set; }
        public static int particleRaycastBudget { get; set; } = 256;
        public static int pixelLightCount { get; set; } = 4;
        public static bool realtimeReflectionProbes { get; set; } = true;
        public static float shadowDistance { get; set; } = 50f;
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static bool softParticles { get; set; }
        public static int vSyncCount { get; set; } = 1;
    }

    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; } = CursorLockMode.None;
    }

    /// <summary>Editor gizmos: nothing is drawn.</summary>
    public static class Gizmos
    {
        public static Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawSphere(Vector3 center, float radius) { }
        public static void DrawWireSphere(Vector3 center, float radius) { }
        public static void DrawCube(Vector3 center, Vector3 size) { }
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
    }

    /// <summary>GPU drawing calls: nothing is drawn.</summary>
    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass = -1) { }
        public static void SetRenderTarget(RenderTexture rt) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex = 0, MaterialPropertyBlock properties = null) { }
    }

    /// <summary>Immediate-mode GL calls: nothing is drawn.</summary>
    public static class GL
    {
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1f) { }
    }

    public static class ScreenCapture
    {

        /// <summary>
        /// Returns an opaque black texture instead of the rendered frame, sized to the screen times
        /// the scale: superSize 2 at 1920x1080 gives 3840x2160, and 0 or less counts as 1.
        /// </summary>
        public static Texture2D CaptureScreenshotAsTexture(int superSize)
        {
            int scale = Math.Max(1, superSize);
            var texture = new Texture2D(Screen.width * scale, Screen.height * scale, TextureFormat.RGBA32, false);
            var pixels = new Color32[texture.width * texture.height];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color32(0, 0, 0, 255);
            texture.SetPixels32(pixels);
            texture.Apply();
            return texture;
        }
    }

    /// <summary>Sorting layers: "Default" (id 0) and every name used so far, in order of first use.</summary>
    public struct SortingLayer
    {
        private static readonly List<string> Names = new List<string> { "Default" };

        internal static int NameToID(string name)
        {
            if (string.IsNullOrEmpty(name)) return 0;
            int index = Names.IndexOf(name);
            if (index < 0) { Names.Add(name); index = Names.Count - 1; }
            return index;
        }

        internal static string IDToName(int id) => id >= 0 && id < Names.Count ? Names[id] : "<unknown layer>";
        internal static bool IsValid(int id) => id >= 0 && id < Names.Count;
        public static int GetLayerValueFromID(int id) => IsValid(id) ? id : 0;
    }

    /// <summary>A bit mask of layers; layer names come from a fixed table of Unity's built-in layers.</summary>
    [Serializable]
    public struct LayerMask
    {
        private static readonly string[] LayerNames = new string[32];

        static LayerMask()
        {
            LayerNames[0] = "Default";
            LayerNames[1] = "TransparentFX";
            LayerNames[2] = "Ignore Raycast";
            LayerNames[4] = "Water";
            LayerNames[5] = "UI";
            // The project's own layer the game asks for by name (CharacterFenceVault.fenceLayers is 1 << 11).
            LayerNames[11] = "Fence";
        }

        [SerializeField] private int m_Mask;

        public int value
        {
            get => m_Mask;
            set => m_Mask = value;
        }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? LayerNames[layer] ?? string.Empty : string.Empty;

        public static int NameToLayer(string layerName)
        {
            for (int i = 0; i < LayerNames.Length; i++)
                if (LayerNames[i] != null && LayerNames[i] == layerName) return i;
            return -1;
        }

        public override string ToString() => m_Mask.ToString();
    }
}
