// Stand-in for UnityEngine.Application and Debug: log routing (logMessageReceived + console), paths and the platform the host sets, quit flag.
using System;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11,
        LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17, WSAPlayerX86 = 18, WSAPlayerX64 = 19, WSAPlayerARM = 20,
        PS4 = 25, XboxOne = 27, tvOS = 31, Switch = 32, Stadia = 34, GameCoreXboxSeries = 36, GameCoreXboxOne = 37, PS5 = 38,
    }

    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        static string s_PersistentDataPath;
        static RuntimePlatform? s_Platform;
        static bool s_MobileBrowser;

        public static bool isPlaying => true;
        public static int targetFrameRate { get; set; } = -1;
        public static string productName { get; private set; } = Assembly.GetEntryAssembly()?.GetName().Name ?? "";

        /// <summary>Set by Quit(); the host reads it to end its run.</summary>
        public static bool QuitRequested { get; private set; }

        public static string persistentDataPath
        {
            get
            {
                // Until SetPersistentDataPath is called, this is one fixed folder under the user's
                // profile; Unity picks a platform-specific location named after the company and
                // product.
                if (s_PersistentDataPath == null)
                    SetPersistentDataPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".fenberio-standin"));
                return s_PersistentDataPath;
            }
        }
        public static string streamingAssetsPath => Path.Combine(AppContext.BaseDirectory, "StreamingAssets");

        /// <summary>Host: the folder that persistentDataPath names (created if missing).</summary>
        public static void SetPersistentDataPath(string path)
        {
            s_PersistentDataPath = Path.GetFullPath(path);
            Directory.CreateDirectory(s_PersistentDataPath);
        }

        public static RuntimePlatform platform
        {
            get
            {
                if (s_Platform.HasValue) return s_Platform.Value;
                if (OperatingSystem.IsWindows()) return RuntimePlatform.WindowsPlayer;
                if (OperatingSystem.IsMacOS()) return RuntimePlatform.OSXPlayer;
                return RuntimePlatform.LinuxPlayer;
            }
        }
        /// <summary>True on Android and iPhone, and on WebGLPlayer when the browser is a phone's.</summary>
        public static bool isMobilePlatform => platform == RuntimePlatform.Android || platform == RuntimePlatform.IPhonePlayer
            || platform == RuntimePlatform.WebGLPlayer && s_MobileBrowser;

        /// <summary>Host: the player platform (null: the machine's own), and whether a WebGLPlayer runs in a phone's browser.</summary>
        public static void SetPlatform(RuntimePlatform? player, bool mobileBrowser)
        {
            s_Platform = player;
            s_MobileBrowser = mobileBrowser;
        }

        public static event LogCallback logMessageReceived;

        /// <summary>
        /// Only raises the flag and the run goes on, unlike Unity, where Quit closes a built
        /// player.
        /// </summary>
        public static void Quit() => QuitRequested = true;
        public static bool CanStreamedLevelBeLoaded(string levelName) => SceneManagement.SceneManager.IndexOfRegistered(levelName) >= 0;

        internal static void ResetState()
        {
            QuitRequested = false;
            logMessageReceived = null;
            targetFrameRate = -1;
        }

        internal static void Dispatch(string condition, string stackTrace, LogType type)
        {
            LogCallback main = logMessageReceived;
            if (main != null)
                foreach (LogCallback cb in main.GetInvocationList())
                {
                    try { ((LogCallback)cb)(condition, stackTrace, type); }
                    catch (Exception e) { Debug.WriteConsole(LogType.Exception, e.ToString()); }
                }
        }
    }

    public static class Debug
    {
        static TextWriter s_Console = Console.Out;
        [ThreadStatic] static bool s_InDispatch;

        /// <summary>Host/tests: where log lines go besides logMessageReceived (null = nowhere; default Console.Out).</summary>
        public static void SetConsole(TextWriter writer) { s_Console = writer; }

        internal static void WriteConsole(LogType type, string line)
        {
            TextWriter w = s_Console;
            if (w == null) return;
            string prefix = type == LogType.Log ? "" : type == LogType.Warning ? "Warning: " : type == LogType.Exception ? "Exception: " : "Error: ";
            lock (w) w.WriteLine(prefix + line);
        }

        static void Emit(LogType type, object message, string stackTrace = "")
        {
            string text = message is null ? "Null" : message.ToString();
            WriteConsole(type, text);
            if (s_InDispatch) return; // a handler that logs does not loop back into the handlers
            s_InDispatch = true;
            try { Application.Dispatch(text, stackTrace ?? "", type); }
            finally { s_InDispatch = false; }
        }

        public static void Log(object message) => Emit(LogType.Log, message);
        /// <summary>
        /// The context object is ignored; Unity uses it to link the console message to that object
        /// in the Editor.
        /// </summary>
        public static void Log(object message, Object context) => Emit(LogType.Log, message);
        public static void LogWarning(object message) => Emit(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Emit(LogType.Warning, message);
        public static void LogError(object message) => Emit(LogType.Error, message);
        public static void LogError(object message, Object context) => Emit(LogType.Error, message);
        internal static void LogException(Exception exception) => LogException(exception, null);
        internal static void LogException(Exception exception, Object context)
        {
            if (exception == null) return;
            Emit(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception.StackTrace);
        }
    }
}
