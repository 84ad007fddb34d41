// Stand-in for UnityEngine.Application, Debug and SystemInfo: log routing (logMessageReceived + console), paths the host sets, quit flag.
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
    public enum SystemLanguage { English = 10, Unknown = 42 }
    public enum NetworkReachability { NotReachable = 0, ReachableViaCarrierDataNetwork = 1, ReachableViaLocalAreaNetwork = 2 }
    public enum DeviceType { Unknown = 0, Handheld = 1, Console = 2, Desktop = 3 }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        static string s_PersistentDataPath;
        static RuntimePlatform? s_Platform;

        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isBatchMode => true;
        public static bool isFocused { get; internal set; } = true;
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        public static string productName { get; private set; } = Assembly.GetEntryAssembly()?.GetName().Name ?? "";
        public static string companyName { get; private set; } = "";
        public static string version { get; private set; } = Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "";
        public static string identifier => companyName + "." + productName;
        public static string unityVersion => "stand-in";
        public static SystemLanguage systemLanguage => SystemLanguage.English;
        public static NetworkReachability internetReachability => NetworkReachability.NotReachable;
        public static string absoluteURL => "";

        /// <summary>Set by Quit(); the host reads it to end its run.</summary>
        public static bool QuitRequested { get; private set; }

        public static string persistentDataPath
        {
            get
            {
                if (s_PersistentDataPath == null)
                    SetPersistentDataPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".fenberio-standin"));
                return s_PersistentDataPath;
            }
        }
        public static string dataPath => AppContext.BaseDirectory;
        public static string streamingAssetsPath => Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
        public static string temporaryCachePath => Path.GetTempPath();
        public static string consoleLogPath => "";

        /// <summary>Host: the folder that persistentDataPath names (created if missing).</summary>
        public static void SetPersistentDataPath(string path)
        {
            s_PersistentDataPath = Path.GetFullPath(path);
            Directory.CreateDirectory(s_PersistentDataPath);
        }

        /// <summary>Host/tests: the platform the game believes it runs on (default: the machine's desktop player).</summary>
        public static void SetPlatform(RuntimePlatform platform) { s_Platform = platform; }
        /// <summary>Host: the player settings Unity would bake in.</summary>
        public static void SetProductInfo(string product, string company, string productVersion)
        {
            if (product != null) productName = product;
            if (company != null) companyName = company;
            if (productVersion != null) version = productVersion;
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
        public static bool isMobilePlatform => platform == RuntimePlatform.Android || platform == RuntimePlatform.IPhonePlayer;
        public static bool isConsolePlatform => false;

        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action quitting;
        public static event Func<bool> wantsToQuit;
        public static event Action<bool> focusChanged;
        public static event Action lowMemory;

        public static void Quit() => Quit(0);
        public static void Quit(int exitCode)
        {
            if (wantsToQuit != null)
                foreach (Func<bool> f in wantsToQuit.GetInvocationList())
                    if (!((Func<bool>)f)()) return;
            QuitRequested = true;
            ExitCode = exitCode;
        }
        public static int ExitCode { get; private set; }

        internal static void RaiseQuitting()
        {
            try { quitting?.Invoke(); } catch (Exception e) { Debug.LogException(e); }
        }

        public static void OpenURL(string url) { }
        public static bool CanStreamedLevelBeLoaded(string levelName) => SceneManagement.SceneManager.IndexOfRegistered(levelName) >= 0;
        public static bool CanStreamedLevelBeLoaded(int levelIndex) => levelIndex >= 0 && levelIndex < SceneManagement.SceneManager.sceneCountInBuildSettings;

        internal static void ResetState()
        {
            QuitRequested = false;
            logMessageReceived = null;
            logMessageReceivedThreaded = null;
            quitting = null;
            wantsToQuit = null;
            focusChanged = null;
            lowMemory = null;
            ExitCode = 0;
            targetFrameRate = -1;
            isFocused = true;
        }

        internal static void Dispatch(string condition, string stackTrace, LogType type)
        {
            LogCallback main = logMessageReceived, threaded = logMessageReceivedThreaded;
            if (main != null)
                foreach (LogCallback cb in main.GetInvocationList())
                {
                    try { ((LogCallback)cb)(condition, stackTrace, type); }
                    catch (Exception e) { Debug.WriteConsole(LogType.Exception, e.ToString()); }
                }
            if (threaded != null)
                foreach (LogCallback cb in threaded.GetInvocationList())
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

        public static bool isDebugBuild => true;
        public static bool developerConsoleVisible { get; set; }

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
        public static void Log(object message, Object context) => Emit(LogType.Log, message);
        public static void LogFormat(string format, params object[] args) => Emit(LogType.Log, string.Format(format, args));
        public static void LogFormat(Object context, string format, params object[] args) => Emit(LogType.Log, string.Format(format, args));
        public static void LogWarning(object message) => Emit(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Emit(LogType.Warning, message);
        public static void LogWarningFormat(string format, params object[] args) => Emit(LogType.Warning, string.Format(format, args));
        public static void LogWarningFormat(Object context, string format, params object[] args) => Emit(LogType.Warning, string.Format(format, args));
        public static void LogError(object message) => Emit(LogType.Error, message);
        public static void LogError(object message, Object context) => Emit(LogType.Error, message);
        public static void LogErrorFormat(string format, params object[] args) => Emit(LogType.Error, string.Format(format, args));
        public static void LogErrorFormat(Object context, string format, params object[] args) => Emit(LogType.Error, string.Format(format, args));
        public static void LogException(Exception exception) => LogException(exception, null);
        public static void LogException(Exception exception, Object context)
        {
            if (exception == null) return;
            Emit(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception.StackTrace);
        }
        public static void LogAssertion(object message) => Emit(LogType.Assert, message);
        public static void LogAssertion(object message, Object context) => Emit(LogType.Assert, message);

        public static void Assert(bool condition) { if (!condition) Emit(LogType.Assert, "Assertion failed"); }
        public static void Assert(bool condition, object message) { if (!condition) Emit(LogType.Assert, message); }
        public static void Assert(bool condition, string message) { if (!condition) Emit(LogType.Assert, message); }
        public static void Assert(bool condition, Object context) { if (!condition) Emit(LogType.Assert, "Assertion failed"); }
        public static void Assert(bool condition, object message, Object context) { if (!condition) Emit(LogType.Assert, message); }
        public static void AssertFormat(bool condition, string format, params object[] args) { if (!condition) Emit(LogType.Assert, string.Format(format, args)); }

        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration, bool depthTest) { }
        public static void DrawRay(Vector3 start, Vector3 dir) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration, bool depthTest) { }
        public static void Break() { }
        public static void ClearDeveloperConsole() { }
    }

    public static class SystemInfo
    {
        public static string deviceModel => Environment.MachineName;
        public static string deviceName => Environment.MachineName;
        public static string deviceUniqueIdentifier => "";
        public static DeviceType deviceType => Application.isMobilePlatform ? DeviceType.Handheld : DeviceType.Desktop;
        public static string operatingSystem => Environment.OSVersion.ToString();
        public static int processorCount => Environment.ProcessorCount;
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
        public static int graphicsMemorySize => 0;
        public static string graphicsDeviceName => "none";
        public static bool supportsComputeShaders => false;
        public static bool supportsInstancing => false;
        public static int maxTextureSize => 16384;
    }
}
