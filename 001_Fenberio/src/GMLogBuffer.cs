/*
 * Keeps a bounded, timestamped history of log messages, with Unity's log callback and direct
 * Append calls both feeding Add, which trims the oldest entries once the cap is passed. Initialize
 * runs before the first scene loads.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Captures Unity console messages so the in-game GM console can display history.
/// </summary>
public static class GMLogBuffer {
    public struct Entry {
        public float Time;
        public LogType Type;
        public string Message;
    }

    /// <summary>
    /// Maximum number of entries retained (never fewer than 20).
    /// </summary>
    public static int MaxEntries = 500;

    private static readonly List<Entry> s_entries = new List<Entry>(256);
    private static bool s_initialized;

    /// <summary>
    /// Returns the live list rather than a snapshot, so its contents change as messages arrive.
    /// </summary>
    public static IReadOnlyList<Entry> Entries {
        get { return s_entries; }
    }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    public static void Initialize() {
        if (s_initialized) {
            return;
        }

        s_initialized = true;
        // Removing first keeps the handler registered at most once.
        Application.logMessageReceived -= HandleUnityLog;
        Application.logMessageReceived += HandleUnityLog;
    }

    public static void Append(string message, LogType type = LogType.Log) {
        Add(message, type);
    }

    public static void Clear() {
        s_entries.Clear();
    }

    private static void HandleUnityLog(string condition, string stackTrace, LogType type) {
        Add(condition, type);

        // For these types the stack trace is stored as a second entry of the same type.
        if (type == LogType.Exception || type == LogType.Error || type == LogType.Assert) {
            if (!string.IsNullOrEmpty(stackTrace)) {
                Add(stackTrace, type);
            }
        }
    }

    private static void Add(string message, LogType type) {
        if (string.IsNullOrEmpty(message)) {
            return;
        }

        s_entries.Add(new Entry {
            Time = Time.realtimeSinceStartup,
            Type = type,
            Message = message,
        });

        // A MaxEntries of 5 still keeps 20 entries; oldest entries are removed first.
        int maxEntries = Mathf.Max(20, MaxEntries);
        while (s_entries.Count > maxEntries) {
            s_entries.RemoveAt(0);
        }
    }
}
