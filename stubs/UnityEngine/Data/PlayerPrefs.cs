// Stand-in for UnityEngine.PlayerPrefs: a keyed store kept in playerprefs.json under Application.persistentDataPath.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>Keys hold an int, a float or a string. The store is read from
    /// `&lt;Application.persistentDataPath&gt;/playerprefs.json` on first use and again whenever that path
    /// changes, and written back on every Set, DeleteKey, DeleteAll and Save, so settings survive a
    /// restart. File shape: {"ints":{"key":1},"floats":{"key":0.5},"strings":{"key":"text"}}.
    /// With no persistentDataPath the store lives in memory only.</summary>
    public static class PlayerPrefs
    {
        /// <summary>
        /// Unity keeps PlayerPrefs in a platform store, such as the registry on Windows or a plist
        /// on macOS, while this stub keeps them in a JSON file with this name.
        /// </summary>
        internal const string FileName = "playerprefs.json";

        private enum Kind { Int, Float, String }

        private struct Value
        {
            [SerializeField] internal Kind kind;
            [SerializeField] internal int i;
            [SerializeField] internal float f;
            [SerializeField] internal string s;
        }

        private static readonly Dictionary<string, Value> values = new Dictionary<string, Value>(StringComparer.Ordinal);
        private static string loadedPath;
        private static bool loaded;

        /// <summary>The file the store is kept in (null without a persistentDataPath).</summary>
        internal static string FilePath
        {
            get
            {
                string folder = Application.persistentDataPath;
                return string.IsNullOrEmpty(folder) ? null : Path.Combine(folder, FileName);
            }
        }

        public static void SetInt(string key, int value) => Set(key, new Value { kind = Kind.Int, i = value });

        public static void SetFloat(string key, float value) => Set(key, new Value { kind = Kind.Float, f = value });

        public static void SetString(string key, string value) => Set(key, new Value { kind = Kind.String, s = value ?? string.Empty });

        public static int GetInt(string key, int defaultValue = 0)
            => TryGet(key, Kind.Int, out Value value) ? value.i : defaultValue;

        public static float GetFloat(string key, float defaultValue = 0f)
            => TryGet(key, Kind.Float, out Value value) ? value.f : defaultValue;

        public static string GetString(string key, string defaultValue = "")
            => TryGet(key, Kind.String, out Value value) ? value.s : defaultValue;

        public static bool HasKey(string key)
        {
            EnsureLoaded();
            return key != null && values.ContainsKey(key);
        }

        public static void DeleteKey(string key)
        {
            EnsureLoaded();
            // Deleting a key writes the file at once here, while in Unity the removal reaches disk
            // on Save or when the application quits.
            if (key != null && values.Remove(key)) Write();
        }

        /// <summary>
        /// Unity's PlayerPrefs also has DeleteAll, which this stub does not define.
        /// </summary>
        public static void Save()
        {
            EnsureLoaded();
            Write();
        }

        private static void Set(string key, Value value)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            EnsureLoaded();
            values[key] = value;
            // Each Set rewrites the whole file at once, whereas Unity keeps changes in memory and
            // writes them on Save or when the application quits.
            Write();
        }

        private static bool TryGet(string key, Kind kind, out Value value)
        {
            EnsureLoaded();
            if (key != null && values.TryGetValue(key, out value) && value.kind == kind) return true;
            value = default;
            return false;
        }

        private static void EnsureLoaded()
        {
            string path = FilePath;
            if (loaded && path == loadedPath) return;
            loaded = true;
            loadedPath = path;
            values.Clear();
            if (path == null || !File.Exists(path)) return;
            try
            {
                using JsonDocument document = JsonDocument.Parse(File.ReadAllText(path));
                JsonElement root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object) return;
                if (root.TryGetProperty("ints", out JsonElement ints) && ints.ValueKind == JsonValueKind.Object)
                {
                    foreach (JsonProperty p in ints.EnumerateObject())
                    {
                        if (p.Value.TryGetInt32(out int i)) values[p.Name] = new Value { kind = Kind.Int, i = i };
                    }
                }

                if (root.TryGetProperty("floats", out JsonElement floats) && floats.ValueKind == JsonValueKind.Object)
                {
                    foreach (JsonProperty p in floats.EnumerateObject())
                    {
                        if (p.Value.ValueKind == JsonValueKind.Number) values[p.Name] = new Value { kind = Kind.Float, f = p.Value.GetSingle() };
                        else if (p.Value.ValueKind == JsonValueKind.String && float.TryParse(p.Value.GetString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float f))
                            values[p.Name] = new Value { kind = Kind.Float, f = f };
                    }
                }

                if (root.TryGetProperty("strings", out JsonElement strings) && strings.ValueKind == JsonValueKind.Object)
                {
                    foreach (JsonProperty p in strings.EnumerateObject())
                    {
                        if (p.Value.ValueKind == JsonValueKind.String) values[p.Name] = new Value { kind = Kind.String, s = p.Value.GetString() };
                    }
                }
            }
            catch (Exception exception) when (exception is JsonException || exception is IOException || exception is UnauthorizedAccessException)
            {
                Debug.LogWarning("PlayerPrefs: could not read " + path + ": " + exception.Message);
            }
        }

        private static void Write()
        {
            string path = loadedPath;
            if (path == null) return;
            var options = new JsonWriterOptions { Indented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream, options))
            {
                writer.WriteStartObject();
                WriteGroup(writer, "ints", Kind.Int);
                WriteGroup(writer, "floats", Kind.Float);
                WriteGroup(writer, "strings", Kind.String);
                writer.WriteEndObject();
            }

            string folder = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            string temp = path + ".tmp";
            File.WriteAllBytes(temp, stream.ToArray());
            File.Move(temp, path, true);
        }

        private static void WriteGroup(Utf8JsonWriter writer, string name, Kind kind)
        {
            writer.WriteStartObject(name);
            var keys = new List<string>();
            foreach (KeyValuePair<string, Value> pair in values)
            {
                if (pair.Value.kind == kind) keys.Add(pair.Key);
            }

            keys.Sort(StringComparer.Ordinal);
            foreach (string key in keys)
            {
                Value value = values[key];
                switch (kind)
                {
                    case Kind.Int: writer.WriteNumber(key, value.i); break;
                    case Kind.Float:
                        if (float.IsFinite(value.f)) writer.WriteNumber(key, value.f);
                        else writer.WriteString(key, value.f.ToString(System.Globalization.CultureInfo.InvariantCulture));
                        break;
                    default: writer.WriteString(key, value.s); break;
                }
            }

            writer.WriteEndObject();
        }
    }
}
