/*
 * Draws a faint commit label in the lower-left corner of the screen for the whole session. After
 * the first scene loads, a static hook creates one persistent object with this component, unless
 * one already exists. It then starts a coroutine that reads a text file from streaming assets,
 * directly on desktop players and by web request elsewhere. The label shows "..." until that
 * finishes.
 */
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace Fenberio.Core
{
    public sealed class BuildVersionOverlay : MonoBehaviour
    {
        const string InfoFileName = "build_info.txt";

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Create()
        {
            if (Object.FindObjectOfType<BuildVersionOverlay>() != null) return;
            var go = new GameObject("BuildVersionOverlay");
            var overlay = go.AddComponent<BuildVersionOverlay>();
            // Survives scene loads so the label stays visible.
            DontDestroyOnLoad(go);
            overlay.StartCoroutine(overlay.LoadVersionInfo());
        }

        private IEnumerator LoadVersionInfo()
        {
            string path = Path.Combine(Application.streamingAssetsPath, InfoFileName);

            // Desktop players can read streaming assets as ordinary files; elsewhere the path may
            // need a web request.
            if (Application.platform == RuntimePlatform.WindowsPlayer
                || Application.platform == RuntimePlatform.OSXPlayer
                || Application.platform == RuntimePlatform.LinuxPlayer)
            {
                try
                {
                    versionText = File.Exists(path) ? ParseCommit(File.ReadAllText(path)) : "unknown";
                }
                catch (System.Exception)
                {
                    versionText = "unknown";
                }
            }
            else
            {
                using (var request = UnityWebRequest.Get(path))
                {
                    yield return request.SendWebRequest();
                    if (request.result == UnityWebRequest.Result.Success)
                        versionText = ParseCommit(request.downloadHandler.text);
                    else
                        versionText = "unknown";
                }
            }
        }

        private static string ParseCommit(string content)
        {
            if (string.IsNullOrEmpty(content)) return "unknown";

            foreach (var rawLine in content.Split('\n'))
            {
                var line = rawLine.Trim();
                if (line.StartsWith("commit=", System.StringComparison.Ordinal))
                {
                    var value = line.Substring("commit=".Length).Trim();
                    // "commit=0123456789ab" gives "01234567"; a shorter nonempty value is returned
                    // whole, and an empty one gives "unknown".
                    return value.Length >= 8 ? value.Substring(0, 8) : (value.Length > 0 ? value : "unknown");
                }
            }

            return "unknown";
        }

        void OnGUI()
        {
            // Scales with screen height with a floor of 10: a screen 1080 pixels tall gives about
            // 15.1, rounded to 15.
            float fontSize = Mathf.Max(10f, Screen.height * 0.014f);
            var style = new GUIStyle(GUI.skin.label)
            {
                fontSize = Mathf.RoundToInt(fontSize),
                alignment = TextAnchor.LowerLeft,
                normal = { textColor = new Color(1f, 1f, 1f, 0.45f) }
            };

            float inset = Screen.width * 0.02f;
            float bottom = Screen.height * 0.02f;
            // The box is 1.6 font sizes tall, sits 2% of the height above the bottom, and has a 2%
            // inset on each side.
            GUI.Label(new Rect(inset, Screen.height - bottom - fontSize * 1.6f, Screen.width - inset * 2f, fontSize * 1.6f), "Git: " + versionText, style);
        }

        private string versionText = "...";
    }
}
