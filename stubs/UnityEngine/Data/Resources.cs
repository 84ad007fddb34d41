// Stand-in for UnityEngine.Resources: serves registered objects and the JSON assets under the data root.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>
    /// Conventions (paths are Resources paths as the code passes them: no extension, '/' separators):
    /// 1. Registered objects first: Resources.Register(path, asset) (prefabs and assets the host builds in
    ///    code). A registered GameObject also answers Load&lt;SomeComponent&gt;(path) with its component.
    /// 2. Else a JSON asset `&lt;DataRoot&gt;/&lt;path&gt;.json` holding a ScriptableObject's serialized fields
    ///    (JsonUtility's rules; a field referencing another asset holds that asset's Resources path). Its
    ///    class is the top-level "$type" key (short or full class name) when present, else the requested
    ///    type; it is created, named after the last path segment, cached (so each Load of a path returns
    ///    the same object and references between assets resolve, cycles too), filled by
    ///    JsonUtility.FromJsonOverwrite, and then gets Awake/OnEnable, as a loaded Unity asset does.
    ///    Asked for as a TextAsset, the same file is served as its text.
    /// 3. Anything else is null: there is no art, so a Sprite, Texture2D, Font, Shader, AudioClip or prefab
    ///    that nobody registered loads as null (the code's null paths run, as with a missing asset).
    /// A loaded object whose type doesn't fit the requested type gives null, as in Unity.
    /// DataRoot defaults to the first folder `001_Fenberio/Resources` found walking up from
    /// AppContext.BaseDirectory (or the working directory); set it to use another folder.
    /// </summary>
    public static class Resources
    {
        private const string DefaultRootRelative = "001_Fenberio/Resources";

        private static string dataRoot;
        private static readonly Dictionary<string, Object> registered = new Dictionary<string, Object>(StringComparer.Ordinal);
        private static readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>(StringComparer.Ordinal);
        private static readonly ConditionalWeakTable<Object, string> paths = new ConditionalWeakTable<Object, string>();
        private static readonly HashSet<string> loading = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>The folder JSON assets are read from.</summary>
        internal static string DataRoot
        {
            get => dataRoot ??= FindDefaultRoot();
            set
            {
                string root = string.IsNullOrEmpty(value) ? null : Path.GetFullPath(value);
                if (root == dataRoot) return;
                dataRoot = root;
                loaded.Clear();
            }
        }

        /// <summary>Makes asset the object at path (it wins over any JSON file there).</summary>
        public static void Register(string path, Object asset)
        {
            path = Normalize(path);
            if (path.Length == 0) throw new ArgumentException("A Resources path is required.", nameof(path));
            if (ReferenceEquals(asset, null))
            {
                registered.Remove(path);
                return;
            }

            registered[path] = asset;
            paths.AddOrUpdate(asset, path);
        }

        /// <summary>Forgets the registered objects and the loaded assets (a fresh start for the host and tests).</summary>
        public static void Clear()
        {
            registered.Clear();
            loaded.Clear();
        }

        /// <summary>The Resources path an object was registered or loaded under, or null.</summary>
        internal static string GetPath(Object asset)
        {
            if (ReferenceEquals(asset, null)) return null;
            return paths.TryGetValue(asset, out string path) ? path : null;
        }

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;

        internal static Object Load(string path, Type systemTypeInstance)
        {
            Type type = systemTypeInstance ?? typeof(Object);
            path = Normalize(path);
            if (path.Length == 0) return null;

            if (registered.TryGetValue(path, out Object asset) && asset != null) return Fit(asset, type);
            if (loaded.TryGetValue(path, out asset) && asset != null) return Fit(asset, type);
            return LoadJsonAsset(path, type);
        }

        /// <summary>Every live object of type T (inactive ones too), every loaded or registered asset of it, and
        /// the components of registered prefabs (as Unity also returns assets).</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var result = new List<T>();
            var seen = new HashSet<Object>(ReferenceEqualityComparer.Instance);
            foreach (T item in Object.FindObjectsOfType<T>(true))
            {
                if (item != null && seen.Add(item)) result.Add(item);
            }

            foreach (Object asset in registered.Values)
            {
                if (asset == null) continue;
                if (asset is T typed && seen.Add(asset)) result.Add(typed);
                if (asset is GameObject prefab && typeof(Component).IsAssignableFrom(typeof(T)))
                {
                    foreach (Component component in prefab.GetComponentsInChildren(typeof(T), true))
                    {
                        if (component is T part && seen.Add(component)) result.Add(part);
                    }
                }
            }

            foreach (Object asset in loaded.Values)
            {
                if (asset is T typed && asset != null && seen.Add(asset)) result.Add(typed);
            }

            return result.ToArray();
        }

        private static Object Fit(Object asset, Type type)
        {
            if (type.IsInstanceOfType(asset)) return asset;
            if (asset is GameObject gameObject && typeof(Component).IsAssignableFrom(type)) return gameObject.GetComponent(type);
            return null;
        }

        private static Object LoadJsonAsset(string path, Type type)
        {
            string root = DataRoot;
            if (root == null) return null;
            string file = Path.Combine(root, path + ".json");
            if (!File.Exists(file)) return null;
            if (!loading.Add(path)) return null;
            try
            {
                string json = File.ReadAllText(file);
                if (type == typeof(TextAsset)) return new TextAsset(json) { name = Path.GetFileName(path) };
                Type assetType = ResolveAssetType(json, type, file);
                if (assetType == null) return null;
                ScriptableObject asset = ScriptableObject.CreateInstanceWithoutCallbacks(assetType);
                int slash = path.LastIndexOf('/');
                asset.name = slash < 0 ? path : path.Substring(slash + 1);
                loaded[path] = asset;
                paths.AddOrUpdate(asset, path);
                JsonUtility.FromJsonOverwrite(json, asset);
                asset.RunLoadCallbacks();
                return Fit(asset, type);
            }
            finally
            {
                loading.Remove(path);
            }
        }

        private static Type ResolveAssetType(string json, Type requested, string file)
        {
            string typeName = null;
            try
            {
                using JsonDocument document = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
                if (document.RootElement.ValueKind == JsonValueKind.Object
                    && document.RootElement.TryGetProperty("$type", out JsonElement typeElement)
                    && typeElement.ValueKind == JsonValueKind.String)
                {
                    typeName = typeElement.GetString();
                }
            }
            catch (JsonException exception)
            {
                Debug.LogError("Resources: " + file + " is not valid JSON: " + exception.Message);
                return null;
            }

            Type type = string.IsNullOrEmpty(typeName) ? requested : FindType(typeName);
            if (type == null)
            {
                Debug.LogError("Resources: " + file + " names an unknown type '" + typeName + "'.");
                return null;
            }

            if (!typeof(ScriptableObject).IsAssignableFrom(type) || type.IsAbstract) return null;
            return type;
        }

        private static readonly Dictionary<string, Type> typeCache = new Dictionary<string, Type>(StringComparer.Ordinal);

        private static Type FindType(string name)
        {
            if (typeCache.TryGetValue(name, out Type cached)) return cached;
            Type found = null;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException exception)
                {
                    types = exception.Types;
                }

                foreach (Type candidate in types)
                {
                    if (candidate == null || !typeof(ScriptableObject).IsAssignableFrom(candidate)) continue;
                    if (candidate.FullName == name || candidate.Name == name)
                    {
                        found = candidate;
                        if (candidate.FullName == name) break;
                    }
                }

                if (found != null && found.FullName == name) break;
            }

            if (found != null) typeCache[name] = found;
            return found;
        }

        private static string Normalize(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return string.Empty;
            return path.Trim().Replace('\\', '/').Trim('/');
        }

        private static string FindDefaultRoot()
        {
            foreach (string start in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
            {
                for (string folder = start; !string.IsNullOrEmpty(folder); folder = Path.GetDirectoryName(folder))
                {
                    string candidate = Path.Combine(folder, DefaultRootRelative);
                    if (Directory.Exists(candidate)) return Path.GetFullPath(candidate);
                }
            }

            return null;
        }
    }
}

namespace UnityEngine
{
}
