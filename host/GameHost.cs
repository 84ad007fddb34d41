using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Fenberio.World;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Fenberio.Host
{
    /// <summary>
    /// The Unity player's part: data folder, RuntimeInitializeOnLoadMethod phases, the scenes the
    /// game loads by name, and frames driven by typed commands. Tests start the game through it too.
    /// </summary>
    public sealed class GameHost
    {
        private readonly TextWriter output;

        private GameHost(TextWriter output) { this.output = output; }

        /// <summary>Starts the player; platform (null: the machine's own) and mobileBrowser as Application answers
        /// them, on a screen of that size (default 1920x1080), windowed in a browser's page.</summary>
        public static GameHost Start(string dataDir, string scene = "Title", TextWriter output = null, int? seed = null,
            RuntimePlatform? platform = null, bool mobileBrowser = false, Vector2Int? screen = null)
        {
            var host = new GameHost(output ?? TextWriter.Null);
            Directory.CreateDirectory(dataDir);
            PlayerLoop.Reset();
            Application.SetPersistentDataPath(Path.GetFullPath(dataDir));
            Application.SetPlatform(platform, mobileBrowser);
            Vector2Int size = screen ?? new Vector2Int(1920, 1080);
            Screen.SetResolution(size.x, size.y, platform != RuntimePlatform.WebGLPlayer);
            Debug.SetConsole(null);
            Application.logMessageReceived -= host.PrintLog;
            Application.logMessageReceived += host.PrintLog;
            // A fresh start of the player: no asset, tween or online session is left from an earlier one.
            Resources.Clear();
            DG.Tweening.DOTween.KillAll();
            LootLocker.Requests.LootLockerSDKManager.ResetStandIn();
            if (seed.HasValue) UnityEngine.Random.InitState(seed.Value);
            // Prefabs are registered before any asset loads, so the assets' prefab fields resolve.
            HostScenes.Register();
            var game = typeof(GMLogBuffer).Assembly;
            PlayerLoop.RunInitializeMethods(RuntimeInitializeLoadType.SubsystemRegistration, game);
            PlayerLoop.RunInitializeMethods(RuntimeInitializeLoadType.AfterAssembliesLoaded, game);
            PlayerLoop.RunInitializeMethods(RuntimeInitializeLoadType.BeforeSceneLoad, game);
            SceneManager.LoadScene(scene);
            PlayerLoop.RunInitializeMethods(RuntimeInitializeLoadType.AfterSceneLoad, game);
            PlayerLoop.Frame();
            return host;
        }

        public void Stop() => Application.logMessageReceived -= PrintLog;

        private void PrintLog(string message, string stackTrace, LogType type)
        {
            output.WriteLine(type == LogType.Log ? message : $"[{type}] {message}");
        }

        /// <summary>Applies one typed command; false once the player quits.</summary>
        public bool Apply(string line)
        {
            string[] parts = (line ?? string.Empty).Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0 || parts[0].StartsWith("#")) return true;
            string arg = parts.Length > 1 ? parts[1].Trim() : string.Empty;
            string[] args = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (parts[0].ToLowerInvariant())
            {
                case "key":
                    Input.SetKey(ParseKey(arg), true);
                    PlayerLoop.Frame();
                    Input.SetKey(ParseKey(arg), false);
                    PlayerLoop.Frame();
                    break;
                case "hold":
                    Input.SetKey(ParseKey(args[0]), true);
                    PlayerLoop.Seconds(ParseFloat(args[1]));
                    Input.SetKey(ParseKey(args[0]), false);
                    PlayerLoop.Frame();
                    break;
                case "down":
                    Input.SetKey(ParseKey(arg), true);
                    PlayerLoop.Frame();
                    break;
                case "up":
                    Input.SetKey(ParseKey(arg), false);
                    PlayerLoop.Frame();
                    break;
                case "type":
                    Input.SetInputString(arg);
                    PlayerLoop.Frame();
                    Input.SetInputString(string.Empty);
                    break;
                case "mouse":
                    Input.SetMousePosition(new Vector3(ParseFloat(args[0]), ParseFloat(args[1]), 0f));
                    PlayerLoop.Frame();
                    break;
                case "click":
                    Click(args.Length >= 2 ? new Vector2(ParseFloat(args[0]), ParseFloat(args[1])) : null);
                    break;
                case "press":
                    Press(arg);
                    break;
                case "drag":
                    Drag(args);
                    break;
                case "scroll":
                    Input.SetMouseScroll(new Vector2(0f, ParseFloat(arg)));
                    PlayerLoop.Frame();
                    break;
                case "wait":
                    PlayerLoop.Seconds(ParseFloat(arg));
                    break;
                case "frames":
                    PlayerLoop.Frames(int.Parse(arg, CultureInfo.InvariantCulture));
                    break;
                case "screen":
                    output.Write(DescribeScreen());
                    break;
                case "quit":
                    return false;
                default:
                    output.WriteLine($"unknown command: {parts[0]} (key, hold, down, up, type, mouse, click, press, drag, scroll, wait, frames, screen, quit)");
                    break;
            }

            return !Application.QuitRequested;
        }

        /// <summary>A pointer click on the UI object at that hierarchy path; else (or given "[gui] LABEL") an IMGUI
        /// button with that label. "PATH#N" or "LABEL#N" takes the N-th of those with that path or label.</summary>
        public void Press(string path)
        {
            bool gui = path.StartsWith("[gui] ");
            GameObject target = gui ? null : Find(path);
            if (target == null)
            {
                (string label, int nth) = Nth(gui ? path.Substring(6) : path);
                GUI.ClickLabel(label, nth);
                PlayerLoop.Frame();
                if (!GUI.LastClickTaken) output.WriteLine($"press: nothing named {path}");
                return;
            }

            // Through the input module, as a player's click on the object (the pointer is over it, wherever its rect lies).
            EventSystem.pointerTarget = target;
            Click(ScreenPoint(target));
            EventSystem.pointerTarget = null;
        }

        /// <summary>A left click: the mouse moved to the point (if given) a frame before, as a player's pointer is on
        /// the point before the press is read; the button down in one frame and up in the next.</summary>
        private static void Click(Vector2? at)
        {
            if (at.HasValue)
            {
                Input.SetMousePosition(at.Value);
                PlayerLoop.Frame();
            }

            Input.SetMouseButton(0, true);
            PlayerLoop.Frame();
            Input.SetMouseButton(0, false);
            PlayerLoop.Frame();
        }

        /// <summary>
        /// A left-button drag through the input module: on FROM for a frame, then pressed there, carried to TO over ten frames, released
        /// there. FROM and TO are each a path (the pointer is over that object, wherever its rect lies) or "X Y".
        /// </summary>
        private void Drag(string[] args)
        {
            int split = IsNumber(args[0]) ? 2 : 1;
            if (!TryPoint(args.Take(split).ToArray(), out Vector2 from, out GameObject fromTarget)
                || !TryPoint(args.Skip(split).ToArray(), out Vector2 to, out GameObject toTarget)) return;
            EventSystem.pointerTarget = fromTarget;
            Input.SetMousePosition(from);
            PlayerLoop.Frame();
            Input.SetMouseButton(0, true);
            PlayerLoop.Frame();
            EventSystem.pointerTarget = toTarget;
            for (int i = 1; i <= 10; i++)
            {
                // An arc through a point 50 px aside, so the pointer passes the drag threshold even where FROM and TO share a rect.
                Input.SetMousePosition(Vector2.Lerp(from, to, i / 10f) + new Vector2(50f * Mathf.Sin(Mathf.PI * i / 10f), 0f));
                PlayerLoop.Frame();
            }

            Input.SetMouseButton(0, false);
            PlayerLoop.Frame();
            EventSystem.pointerTarget = null;
        }

        /// <summary>"X Y" as it is, or the screen point of the object at a path (the centre of a UI object's rect on
        /// its overlay canvas, where world XY is screen XY), with the UI object the pointer is then over.</summary>
        private bool TryPoint(string[] parts, out Vector2 point, out GameObject ui)
        {
            ui = null;
            point = default;
            if (parts.Length == 2 && IsNumber(parts[0]) && IsNumber(parts[1]))
            {
                point = new Vector2(ParseFloat(parts[0]), ParseFloat(parts[1]));
                return true;
            }

            GameObject target = Find(string.Join(" ", parts));
            if (target == null)
            {
                output.WriteLine($"drag: nothing named {string.Join(" ", parts)}");
                return false;
            }

            ui = target.transform is RectTransform ? target : null;
            point = ScreenPoint(target);
            return true;
        }

        /// <summary>The centre of a UI object's rect on its overlay canvas (where world XY is screen XY), or a world object's screen point.</summary>
        private static Vector2 ScreenPoint(GameObject target) => target.transform is RectTransform rect
            ? rect.TransformPoint(rect.rect.center)
            : Camera.main.WorldToScreenPoint(target.transform.position);

        /// <summary>The active objects at "Root/Child/…", else those whose path ends with it: the first, or the N-th of "PATH#N".</summary>
        public static GameObject Find(string path)
        {
            (path, int nth) = Nth(path);
            Transform[] all = Roots().SelectMany(root => root.GetComponentsInChildren<Transform>(false)).ToArray();
            Transform[] matches = all.Where(t => PathOf(t) == path).ToArray();
            if (matches.Length == 0) matches = all.Where(t => PathOf(t).EndsWith("/" + path)).ToArray();
            return matches.Length >= nth ? matches[nth - 1].gameObject : null;
        }

        /// <summary>"NAME#N" as NAME and N; a name without a number suffix as itself and 1.</summary>
        private static (string name, int nth) Nth(string path)
        {
            int hash = path.LastIndexOf('#');
            return hash > 0 && int.TryParse(path.Substring(hash + 1), out int nth) && nth > 0 ? (path.Substring(0, hash), nth) : (path, 1);
        }

        public static string PathOf(Transform t) => t.parent == null ? t.name : PathOf(t.parent) + "/" + t.name;

        private static IEnumerable<Transform> Roots() =>
            UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => t.parent == null && t.gameObject.activeInHierarchy).OrderBy(t => t.GetSiblingIndex());

        /// <summary>The screen as text: active objects with their UI texts, buttons and world positions.</summary>
        public static string DescribeScreen()
        {
            var sb = new StringBuilder();
            sb.AppendLine($"== scene {SceneManager.GetActiveScene().name}, time {Time.time:0.0}s, timeScale {Time.timeScale:0.##}");
            foreach (Transform root in Roots()) Describe(root, 0, sb);
            foreach (string text in GUI.DrawnTexts) sb.AppendLine($"[gui] {text.TrimEnd().Replace("\n", "\n      ")}");
            return sb.ToString();
        }

        private static void Describe(Transform t, int depth, StringBuilder sb)
        {
            // A disabled Canvas hides what is under it (the speech bubble and hold-F progress hide so), as does a
            // CanvasGroup at alpha 0 (the quest HUD once it has faded out).
            if (!t.gameObject.activeInHierarchy || t.GetComponent<Canvas>() is Canvas canvas && !canvas.enabled
                || t.GetComponent<CanvasGroup>() is CanvasGroup group && group.enabled && group.alpha == 0f) return;
            var notes = new List<string>();
            var label = t.GetComponent<TMP_Text>();
            // A text under a button is left to the button's note where it is the text the note shows (a compendium
            // cell's New badge is not).
            bool buttonLabel = t.parent != null && t.parent.GetComponent<Button>() != null && ButtonLabel(t.parent) == label;
            if (label != null && label.enabled && !buttonLabel && !string.IsNullOrWhiteSpace(label.text)) notes.Add($"\"{label.text.Trim()}\"");
            if (t.GetComponent<Button>() != null) notes.Add($"[button \"{ButtonLabel(t)?.text}\"]");
            var toggle = t.GetComponent<Toggle>();
            if (toggle != null) notes.Add(toggle.isOn ? "[on]" : "[off]");
            var slider = t.GetComponent<Slider>();
            if (slider != null) notes.Add($"[slider {slider.value:0.##}]");
            var field = t.GetComponent<TMP_InputField>();
            if (field != null) notes.Add($"[input \"{field.text}\"]");
            bool world = !(t is RectTransform);
            if (world && (depth <= 1 || t.GetComponent<Renderer>() != null || t.GetComponent<IWorldInteractable>() != null)) notes.Add($"at ({t.position.x:0.##}, {t.position.y:0.##}, {t.position.z:0.##})");
            if (notes.Count > 0 || depth == 0) sb.AppendLine($"{(depth == 0 ? string.Empty : "  ")}{PathOf(t)} {string.Join(" ", notes)}".TrimEnd());
            for (int i = 0; i < t.childCount; i++) Describe(t.GetChild(i), depth + 1, sb);
        }

        /// <summary>The text a button's note shows: the first of its texts that is not blank.</summary>
        private static TMP_Text ButtonLabel(Transform button) =>
            button.GetComponentsInChildren<TMP_Text>().FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.text));

        private static KeyCode ParseKey(string name) => (KeyCode)Enum.Parse(typeof(KeyCode), name.Trim(), true);

        private static float ParseFloat(string value) => float.Parse(value, CultureInfo.InvariantCulture);

        private static bool IsNumber(string value) => float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _);
    }
}
