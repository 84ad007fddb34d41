/*
 * Samples frame rate, memory and GC figures every frame, formats them together with enemy count,
 * time scale, day and run phase into one rich-text string, and draws that string in an IMGUI box
 * at the bottom-right corner when visible. The text is rebuilt in Update and only drawn in OnGUI,
 * so OnGUI does no sampling. Visibility lives on the static Instance, which Toggle, SetVisible and
 * the registered console command all change; Awake registers that command and records the GC
 * baselines.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Fenberio.Combat;
using Fenberio.Gameplay;
using UnityEngine;
using UnityEngine.Profiling;

namespace Fenberio.UI
{
    /// <summary>
    /// 默认隐藏的调试信息浮层：FPS / 内存 / GC 增量 / 敌人数 / 时间 / Day。
    /// - 输入 `debuginfo` 切换显隐。
    /// - 无需在场景中预置物体：进入 Play 模式时由 <see cref="AutoBootstrap"/> 自动创建常驻实例。
    /// - 以半透明黑色作为背景，放在全屏最右下角。
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Debug Info Overlay")]
    public sealed class DebugInfoOverlay : MonoBehaviour
    {
        public static DebugInfoOverlay Instance { get; private set; }
        public static bool IsVisible => Instance != null && Instance._visible;

        [SerializeField] private bool visibleByDefault;
        [SerializeField, Tooltip("距屏幕右下角的边距。")] private Vector2 margin = new Vector2(10f, 10f);
        [SerializeField, Range(0f, 1f)] private float backgroundAlpha = 0.65f;
        [SerializeField, Range(8, 28)] private int fontSize = 13;
        [SerializeField, Tooltip("浮层固定宽度（像素，1080p 基准）。需容纳最长一行，过窄会截断。")] private float fixedWidth = 300f;
        [SerializeField, Tooltip("浮层固定高度（像素，1080p 基准）。需容纳全部行数。")] private float fixedHeight = 110f;
        [SerializeField, Tooltip("以 1080p 为基准的 UI 缩放。0 表示按屏幕高度自动缩放，> 0 表示强制使用此值。")] private float uiScaleOverride;

        private const float Kb = 1024f;
        private const float Mb = 1024f * 1024f;
        private const float MsPerSecond = 1000f;

        private bool _visible;
        private float _fpsSmooth;
        private long _gcHeapLast;
        private float _gcHeapDeltaKb;
        private int _gcCountBaseline;
        private string _cachedText = string.Empty;
        private GUIStyle _style;
        private Texture2D _background;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void AutoBootstrap()
        {
            // Skips creating a host when an instance already exists; the host survives scene loads
            // so the overlay and its command persist.
            if (Instance != null) return;
            GameObject host = new GameObject("[DebugInfoOverlay]");
            DontDestroyOnLoad(host);
            Instance = host.AddComponent<DebugInfoOverlay>();
        }

        private void Awake()
        {
            // AddComponent runs Awake immediately, so the component created by AutoBootstrap is
            // already the instance before that method assigns it.
            Instance = this;
            _visible = visibleByDefault;
            // Baselines for the per-frame heap delta and for the collection count shown as a
            // running total since this point.
            _gcHeapLast = System.GC.GetTotalMemory(false);
            _gcCountBaseline = System.GC.CollectionCount(0);
            GMCommandRegistry.Register("debuginfo", "debuginfo [on|off|toggle]",
                "show or hide the debug info overlay", HandleCommand);
        }

        private void Update()
        {
            SampleFrame();
            _cachedText = BuildText();
        }

        private void SampleFrame()
        {
            // Unscaled time keeps the FPS reading meaningful while the game is paused or slowed; a
            // zero delta is skipped to avoid dividing by zero.
            float dt = Time.unscaledDeltaTime;
            if (dt > 0f)
            {
                float fpsInstant = 1f / dt;
                // Exponential smoothing with weight 0.1 on the new sample, seeded by the first
                // sample: smoothed 60 and an instant 30 give 57.
                _fpsSmooth = _fpsSmooth <= 0f ? fpsInstant : Mathf.Lerp(_fpsSmooth, fpsInstant, 0.1f);
            }

            long heap = System.GC.GetTotalMemory(false);
            // Signed change of the managed heap since last frame; it goes negative on a frame
            // where a collection frees memory.
            _gcHeapDeltaKb = (heap - _gcHeapLast) / Kb;
            _gcHeapLast = heap;
        }

        private string BuildText()
        {
            float fps = _fpsSmooth;
            // Frame time comes from the smoothed rate, so 50 FPS reads 20.0ms.
            float ms = fps > 0f ? MsPerSecond / fps : 0f;
            long alloc = Profiler.GetTotalAllocatedMemoryLong();
            long reserved = Profiler.GetTotalReservedMemoryLong();
            long heap = System.GC.GetTotalMemory(false);
            // Counts generation 0 collections since Awake, clamped so it never shows negative.
            int gcSinceBaseline = Math.Max(0, System.GC.CollectionCount(0) - _gcCountBaseline);
            int enemies = SafeCount(CharacterNightEnemyAI.AllAlive);
            int day = TimeController.Instance != null ? TimeController.Instance.DayIndex : 0;
            string phase = RunDirector.Instance != null ? RunDirector.Instance.Phase.ToString() : "-";
            float timeScale = Time.timeScale;

            StringBuilder sb = new StringBuilder();
            // Green at 60 FPS and above, yellow from 30, red below.
            string fpsColor = fps >= 60f ? "#00FF00" : fps >= 30f ? "#FFFF00" : "#FF0000";
            sb.Append("<color=").Append(fpsColor).Append(">")
              .Append("FPS ").Append(fps.ToString("0"))
              .Append(" (").Append(ms.ToString("0.0")).Append("ms)")
              .Append("</color>\n");
            sb.Append("内存 Alloc ").Append((alloc / Mb).ToString("0")).Append("MB")
              .Append(" / Reserved ").Append((reserved / Mb).ToString("0")).Append("MB\n");
            sb.Append("GC 增量 ").Append(_gcHeapDeltaKb.ToString("0.0")).Append("KB/帧")
              .Append("  堆 ").Append((heap / Mb).ToString("0.0")).Append("MB")
              .Append("  回收 ").Append(gcSinceBaseline).Append("次\n");
            sb.Append("敌人 ").Append(enemies).Append("\n");
            sb.Append("时间 ").Append(timeScale.ToString("0.0")).Append("x")
              .Append("  Day ").Append(day).Append("  ").Append(phase);
            return sb.ToString();
        }

        private static int SafeCount<T>(IReadOnlyList<T> list) => list == null ? 0 : list.Count;

        private void OnGUI()
        {
            if (!_visible) return;
            EnsureStyle();

            // 1080p 为基准缩放，适配不同分辨率/DPI。
            float scale = uiScaleOverride > 0f ? uiScaleOverride : Mathf.Max(1f, Screen.height / 1080f);
            // Since scale is at least 1 unless overridden, a 2160-pixel-high screen doubles the
            // box, margins and font while a 720-pixel one keeps the 1080p sizes.
            float popupWidth = fixedWidth * scale;
            float popupHeight = fixedHeight * scale;
            float marginX = margin.x * scale;
            float marginY = margin.y * scale;
            _style.fontSize = Mathf.RoundToInt(fontSize * scale);

            // Places the box so its right and bottom edges sit the scaled margin in from the
            // screen corner.
            Rect popupRect = new Rect(Screen.width - popupWidth - marginX, Screen.height - popupHeight - marginY, popupWidth, popupHeight);
            GUI.DrawTexture(popupRect, _background);
            // Text is inset 8 by 6 scaled pixels on each side; wrapping is off, so a line longer
            // than the box is not broken.
            GUI.Label(new Rect(popupRect.x + 8f * scale, popupRect.y + 6f * scale,
                               popupRect.width - 16f * scale, popupRect.height - 12f * scale), _cachedText, _style);
        }

        private void EnsureStyle()
        {
            // Built lazily here because GUI.skin can only be read inside OnGUI; after the first
            // call style and texture are reused, so backgroundAlpha is read only once.
            if (_style != null) return;
            _style = new GUIStyle(GUI.skin.label) { fontSize = fontSize, richText = true, wordWrap = false };
            _style.normal.textColor = Color.white;
            // WebGL 下强制使用 SmileySans-Oblique 显示 CJK 字符。
            if (Application.platform == RuntimePlatform.WebGLPlayer)
            {
                Font debugFont = Resources.Load<Font>("Font/SmileySans-Oblique");
                if (debugFont != null) _style.font = debugFont;
            }
            if (_background == null)
            {
                // A 1x1 texture stretched by DrawTexture gives a flat translucent fill.
                _background = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                _background.SetPixel(0, 0, new Color(0f, 0f, 0f, backgroundAlpha));
                _background.Apply();
            }
        }

        public static void Toggle()
        {
            if (Instance != null) Instance._visible = !Instance._visible;
        }

        public static void SetVisible(bool visible)
        {
            if (Instance != null) Instance._visible = visible;
        }

        private static string HandleCommand(string[] args)
        {
            bool current = IsVisible;
            bool next;
            // No argument toggles; an unrecognized argument returns the usage text without
            // changing visibility.
            if (args.Length == 0) next = !current;
            else if (string.Equals(args[0], "on", StringComparison.OrdinalIgnoreCase)) next = true;
            else if (string.Equals(args[0], "off", StringComparison.OrdinalIgnoreCase)) next = false;
            else if (string.Equals(args[0], "toggle", StringComparison.OrdinalIgnoreCase)) next = !current;
            else return "Usage: debuginfo [on|off|toggle]";
            SetVisible(next);
            return next ? "Debug info on." : "Debug info off.";
        }
    }
}
