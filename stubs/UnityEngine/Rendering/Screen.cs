// Stand-in for UnityEngine's Screen, Resolution, QualitySettings, Cursor, Gizmos, Graphics, GL, ScreenCapture, SortingLayer and LayerMask.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ScreenOrientation { Unknown = 0, Portrait = 1, PortraitUpsideDown = 2, LandscapeLeft = 3, LandscapeRight = 4, AutoRotation = 5, Landscape = 3 }
    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }

    public struct RefreshRate
    {
        public uint numerator;
        public uint denominator;
        public double value => denominator == 0 ? 0 : (double)numerator / denominator;
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public RefreshRate refreshRateRatio { get; set; }
        public int refreshRate => (int)Math.Round(refreshRateRatio.value);
        public override string ToString() => $"{width} x {height} @ {refreshRateRatio.value}Hz";
    }

    /// <summary>The game window: 1920x1080 until the host (or the game) calls SetResolution.</summary>
    public static class Screen
    {
        private static int screenWidth = 1920, screenHeight = 1080;
        private static FullScreenMode mode = FullScreenMode.FullScreenWindow;
        private static Rect? safeAreaOverride;

        public static int width => screenWidth;
        public static int height => screenHeight;
        public static float dpi { get; set; } = 96f;
        public static ScreenOrientation orientation { get; set; } = ScreenOrientation.LandscapeLeft;
        public static bool autorotateToPortrait { get; set; } = true;
        public static bool autorotateToPortraitUpsideDown { get; set; } = true;
        public static bool autorotateToLandscapeLeft { get; set; } = true;
        public static bool autorotateToLandscapeRight { get; set; } = true;
        public static int sleepTimeout { get; set; } = -2;
        public static float brightness { get; set; } = 1f;

        public static FullScreenMode fullScreenMode
        {
            get => mode;
            set => mode = value;
        }

        public static bool fullScreen
        {
            get => mode != FullScreenMode.Windowed;
            set => mode = value ? (mode == FullScreenMode.Windowed ? FullScreenMode.FullScreenWindow : mode) : FullScreenMode.Windowed;
        }

        /// <summary>The whole screen, unless the host sets a narrower area.</summary>
        public static Rect safeArea
        {
            get => safeAreaOverride ?? new Rect(0f, 0f, screenWidth, screenHeight);
        }

        /// <summary>For the host: the safe area a device with a notch would report (null for the whole screen).</summary>
        public static void SetSafeArea(Rect? area) => safeAreaOverride = area;

        /// <summary>The display the window is on.</summary>
        public static Resolution currentResolution => new Resolution { width = DisplayWidth, height = DisplayHeight, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } };

        /// <summary>The display's size; the host may change it.</summary>
        public static int DisplayWidth { get; set; } = 1920;
        public static int DisplayHeight { get; set; } = 1080;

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

        public static void SetResolution(int width, int height, bool fullscreen)
        {
            screenWidth = Math.Max(1, width);
            screenHeight = Math.Max(1, height);
            fullScreen = fullscreen;
        }

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            screenWidth = Math.Max(1, width);
            screenHeight = Math.Max(1, height);
            mode = fullscreenMode;
        }

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode, RefreshRate preferredRefreshRate) => SetResolution(width, height, fullscreenMode);
    }

    public enum ShadowQuality { Disable = 0, HardOnly = 1, All = 2 }
    public enum ShadowResolution { Low = 0, Medium = 1, High = 2, VeryHigh = 3 }
    public enum AnisotropicFiltering { Disable = 0, Enable = 1, ForceEnable = 2 }

    public static class QualitySettings
    {
        private static int level = 0;
        public static string[] names { get; } = { "Default" };
        public static int antiAliasing { get; set; }
        public static int particleRaycastBudget { get; set; } = 256;
        public static int pixelLightCount { get; set; } = 4;
        public static bool realtimeReflectionProbes { get; set; } = true;
        public static float shadowDistance { get; set; } = 50f;
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static ShadowResolution shadowResolution { get; set; } = ShadowResolution.Medium;
        public static int shadowCascades { get; set; } = 1;
        public static bool softParticles { get; set; }
        public static int vSyncCount { get; set; } = 1;
        public static float lodBias { get; set; } = 1f;
        public static int maximumLODLevel { get; set; }
        public static int globalTextureMipmapLimit { get; set; }
        public static AnisotropicFiltering anisotropicFiltering { get; set; } = AnisotropicFiltering.Enable;
        public static bool billboardsFaceCameraPosition { get; set; }
        public static int GetQualityLevel() => level;
        public static void SetQualityLevel(int index, bool applyExpensiveChanges = true) => level = Math.Max(0, Math.Min(names.Length - 1, index));
    }

    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }
    public enum CursorMode { Auto = 0, ForceSoftware = 1 }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; } = CursorLockMode.None;
        public static Texture2D CurrentTexture { get; private set; }
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode) => CurrentTexture = texture;
    }

    /// <summary>Editor gizmos: nothing is drawn.</summary>
    public static class Gizmos
    {
        public static Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawRay(Vector3 from, Vector3 direction) { }
        public static void DrawRay(Ray r) { }
        public static void DrawSphere(Vector3 center, float radius) { }
        public static void DrawWireSphere(Vector3 center, float radius) { }
        public static void DrawCube(Vector3 center, Vector3 size) { }
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
        public static void DrawMesh(Mesh mesh, Vector3 position = default, Quaternion rotation = default, Vector3 scale = default) { }
        public static void DrawWireMesh(Mesh mesh, Vector3 position = default, Quaternion rotation = default, Vector3 scale = default) { }
        public static void DrawIcon(Vector3 center, string name, bool allowScaling = true) { }
        public static void DrawFrustum(Vector3 center, float fov, float maxRange, float minRange, float aspect) { }
    }

    /// <summary>GPU drawing calls: nothing is drawn.</summary>
    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) { }
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass = -1) { }
        public static void Blit(Texture source, Material mat, int pass = -1) { }
        public static void SetRenderTarget(RenderTexture rt) { }
        public static void DrawMesh(Mesh mesh, Vector3 position, Quaternion rotation, Material material, int layer) { }
        public static void DrawMesh(Mesh mesh, Vector3 position, Quaternion rotation, Material material, int layer, Camera camera, int submeshIndex = 0, MaterialPropertyBlock properties = null) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex = 0, MaterialPropertyBlock properties = null) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties, Rendering.ShadowCastingMode castShadows, bool receiveShadows = true) { }
        public static void DrawTexture(Rect screenRect, Texture texture, Material mat = null) { }
    }

    /// <summary>Immediate-mode GL calls: nothing is drawn.</summary>
    public static class GL
    {
        public const int TRIANGLES = 4, TRIANGLE_STRIP = 5, QUADS = 7, LINES = 1, LINE_STRIP = 2;
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1f) { }
        public static void PushMatrix() { }
        public static void PopMatrix() { }
        public static void LoadOrtho() { }
        public static void LoadPixelMatrix() { }
        public static void Begin(int mode) { }
        public static void End() { }
        public static void Vertex(Vector3 v) { }
        public static void Vertex3(float x, float y, float z) { }
        public static void Color(Color c) { }
        public static void Flush() { }
    }

    public static class ScreenCapture
    {
        /// <summary>A blank (black) texture of the screen's size: nothing is rendered to capture.</summary>
        public static Texture2D CaptureScreenshotAsTexture() => CaptureScreenshotAsTexture(1);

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

        /// <summary>Writes a blank screenshot PNG to the path (relative paths go under the working folder).</summary>
        public static void CaptureScreenshot(string filename, int superSize = 1)
        {
            var texture = CaptureScreenshotAsTexture(superSize);
            System.IO.File.WriteAllBytes(filename, texture.EncodeToPNG());
        }
    }

    /// <summary>Sorting layers: "Default" (id 0) and every name used so far, in order of first use.</summary>
    public struct SortingLayer
    {
        private static readonly List<string> Names = new List<string> { "Default" };

        private readonly int layerIndex;
        private SortingLayer(int index) { layerIndex = index; }

        public int id => layerIndex;
        public string name => Names[layerIndex];
        public int value => layerIndex;

        public static SortingLayer[] layers
        {
            get
            {
                var result = new SortingLayer[Names.Count];
                for (int i = 0; i < result.Length; i++) result[i] = new SortingLayer(i);
                return result;
            }
        }

        public static int NameToID(string name)
        {
            if (string.IsNullOrEmpty(name)) return 0;
            int index = Names.IndexOf(name);
            if (index < 0) { Names.Add(name); index = Names.Count - 1; }
            return index;
        }

        public static string IDToName(int id) => id >= 0 && id < Names.Count ? Names[id] : "<unknown layer>";
        public static bool IsValid(int id) => id >= 0 && id < Names.Count;
        public static int GetLayerValueFromID(int id) => IsValid(id) ? id : 0;
        public static int GetLayerValueFromName(string name) => Names.IndexOf(name) is int i && i >= 0 ? i : 0;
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

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            if (layerNames == null) return 0;
            foreach (var n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }

        public override string ToString() => m_Mask.ToString();
    }
}
