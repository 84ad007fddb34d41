using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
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

        public static GameHost Start(string dataDir, string scene = "Title", TextWriter output = null)
        {
            var host = new GameHost(output ?? TextWriter.Null);
            Directory.CreateDirectory(dataDir);
            PlayerLoop.Reset();
            Application.SetPersistentDataPath(Path.GetFullPath(dataDir));
            Debug.SetConsole(null);
            Application.logMessageReceived -= host.PrintLog;
            Application.logMessageReceived += host.PrintLog;
            // A fresh start of the player: no asset, tween or online session is left from an earlier one.
            Resources.Clear();
            DG.Tweening.DOTween.KillAll();
            LootLocker.Requests.LootLockerSDKManager.ResetStandIn();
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
                    if (args.Length >= 2) Input.SetMousePosition(new Vector3(ParseFloat(args[0]), ParseFloat(args[1]), 0f));
                    Input.SetMouseButton(0, true);
                    PlayerLoop.Frame();
                    Input.SetMouseButton(0, false);
                    PlayerLoop.Frame();
                    break;
                case "press":
                    Press(arg);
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
                    output.WriteLine($"unknown command: {parts[0]} (key, hold, type, mouse, click, press, wait, frames, screen, quit)");
                    break;
            }

            return !Application.QuitRequested;
        }

        /// <summary>A pointer click on the UI object at that hierarchy path; else an IMGUI button with that label.</summary>
        public void Press(string path)
        {
            GameObject target = Find(path);
            if (target == null)
            {
                GUI.ClickLabel(path);
                PlayerLoop.Frame();
                return;
            }

            var data = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left };
            ExecuteEvents.Execute(target, data, ExecuteEvents.pointerDownHandler);
            ExecuteEvents.Execute(target, data, ExecuteEvents.pointerUpHandler);
            ExecuteEvents.Execute(target, data, ExecuteEvents.pointerClickHandler);
            PlayerLoop.Frame();
        }

        /// <summary>The active object at "Root/Child/…", or the first active one whose path ends with it.</summary>
        public static GameObject Find(string path)
        {
            GameObject suffixMatch = null;
            foreach (Transform root in Roots())
            {
                foreach (Transform t in root.GetComponentsInChildren<Transform>(false))
                {
                    string full = PathOf(t);
                    if (full == path) return t.gameObject;
                    if (suffixMatch == null && (full.EndsWith("/" + path) || t.name == path)) suffixMatch = t.gameObject;
                }
            }

            return suffixMatch;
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
            foreach (string text in GUI.DrawnTexts) sb.AppendLine($"[gui] {text}");
            return sb.ToString();
        }

        private static void Describe(Transform t, int depth, StringBuilder sb)
        {
            if (!t.gameObject.activeInHierarchy) return;
            var notes = new List<string>();
            var label = t.GetComponent<TMP_Text>();
            bool buttonLabel = t.parent != null && t.parent.GetComponent<Button>() != null;
            if (label != null && label.enabled && !buttonLabel && !string.IsNullOrWhiteSpace(label.text)) notes.Add($"\"{label.text.Trim()}\"");
            if (t.GetComponent<Button>() != null) notes.Add($"[button \"{t.GetComponentsInChildren<TMP_Text>().Select(x => x.text).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x))}\"]");
            var toggle = t.GetComponent<Toggle>();
            if (toggle != null) notes.Add(toggle.isOn ? "[on]" : "[off]");
            var slider = t.GetComponent<Slider>();
            if (slider != null) notes.Add($"[slider {slider.value:0.##}]");
            var field = t.GetComponent<TMP_InputField>();
            if (field != null) notes.Add($"[input \"{field.text}\"]");
            bool world = !(t is RectTransform);
            if (world && depth <= 1) notes.Add($"at ({t.position.x:0.##}, {t.position.y:0.##}, {t.position.z:0.##})");
            if (notes.Count > 0 || depth == 0) sb.AppendLine($"{(depth == 0 ? string.Empty : "  ")}{PathOf(t)} {string.Join(" ", notes)}".TrimEnd());
            if (world && depth >= 1) return;
            for (int i = 0; i < t.childCount; i++) Describe(t.GetChild(i), depth + 1, sb);
        }

        private static KeyCode ParseKey(string name) => (KeyCode)Enum.Parse(typeof(KeyCode), name.Trim(), true);

        private static float ParseFloat(string value) => float.Parse(value, CultureInfo.InvariantCulture);
    }
}
