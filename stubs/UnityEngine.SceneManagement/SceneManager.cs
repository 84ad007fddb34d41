// Stand-in for UnityEngine.SceneManagement: scenes registered by the host (name, build index, builder), loaded by the player loop.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public struct Scene : IEquatable<Scene>
    {
        readonly int m_Handle;
        internal Scene(int handle) { m_Handle = handle; }

        SceneManager.SceneData Data => SceneManager.Lookup(m_Handle);
        public string name { get => Data?.Name; set { if (Data != null) Data.Name = value; } }
        public int buildIndex => Data?.BuildIndex ?? -1;
        public bool isLoaded => Data?.IsLoaded ?? false;
        public bool IsValid() => Data != null;

        public GameObject[] GetRootGameObjects()
        {
            var list = new List<GameObject>();
            GetRootGameObjects(list);
            return list.ToArray();
        }

        internal void GetRootGameObjects(List<GameObject> rootGameObjects)
        {
            rootGameObjects.Clear();
            if (Data == null) return;
            foreach (GameObject go in GameObject.s_All)
                if (!go.m_Destroyed && go.m_SceneHandle == m_Handle && go.m_Transform.m_Parent == null) rootGameObjects.Add(go);
        }
        public bool Equals(Scene other) => m_Handle == other.m_Handle;
        public override bool Equals(object other) => other is Scene s && s.m_Handle == m_Handle;
        public override int GetHashCode() => m_Handle;
        public override string ToString() => name ?? "";
    }

    public static class SceneManager
    {
        internal sealed class SceneData
        {
            internal int Handle;
            internal string Name;
            internal int BuildIndex;
            internal bool IsLoaded;
            internal bool Placeholder; // the untitled scene that exists before the first load
        }

        sealed class PendingLoad
        {
            internal AsyncOperation Op;
            internal int Index;
            internal LoadSceneMode Mode;
            internal int Ticks;
        }

        static readonly List<(string name, Action<Scene> build)> s_Registered = new List<(string, Action<Scene>)>();
        static readonly Dictionary<int, SceneData> s_Scenes = new Dictionary<int, SceneData>();
        static readonly List<SceneData> s_Loaded = new List<SceneData>();
        static readonly List<PendingLoad> s_Pending = new List<PendingLoad>();
        static int s_NextHandle = 1;
        /// <summary>The scene whose builder is running (its objects wait to wake up until it returns); -1 if none.</summary>
        internal static int s_BuildingHandle = -1;
        static SceneData s_Active;
        static SceneData s_DontDestroy;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        internal static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        static SceneManager() { ResetScenes(); }

        // ---------------------------------------------------------------- host API
        /// <summary>Host: registers a scene; its build index is the order of registration. build runs when the scene loads,
        /// with the new scene active (objects it creates belong to it).</summary>
        public static void RegisterScene(string name, Action<Scene> build)
        {
            // Registering a name again replaces its builder but keeps its build index.
            int i = IndexOfRegistered(name);
            if (i >= 0) s_Registered[i] = (name, build);
            else s_Registered.Add((name, build));
        }

        /// <summary>
        /// Only the text after the last slash is compared, without any .unity ending and ignoring
        /// case, so a path in any folder matches a registered scene of that name; Unity compares a
        /// given path with the scene's full build-settings path.
        /// </summary>
        internal static int IndexOfRegistered(string nameOrPath)
        {
            if (string.IsNullOrEmpty(nameOrPath)) return -1;
            string n = nameOrPath;
            int slash = n.LastIndexOf('/');
            if (slash >= 0) n = n.Substring(slash + 1);
            if (n.EndsWith(".unity", StringComparison.OrdinalIgnoreCase)) n = n.Substring(0, n.Length - 6);
            for (int i = 0; i < s_Registered.Count; i++)
                if (string.Equals(s_Registered[i].name, n, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        /// <summary>
        /// The path is always built under Assets/Scenes from the registered name rather than being
        /// a real asset path as in Unity; an index out of range gives an empty string.
        /// </summary>
        internal static string RegisteredPath(int index) =>
            index >= 0 && index < s_Registered.Count ? "Assets/Scenes/" + s_Registered[index].name + ".unity" : "";

        internal static SceneData Lookup(int handle) => handle != 0 && s_Scenes.TryGetValue(handle, out SceneData d) ? d : null;

        internal static int HandleForNewObjects() => s_Active?.Handle ?? 0;

        internal static void ResetScenes()
        {
            s_Scenes.Clear();
            s_Loaded.Clear();
            s_Pending.Clear();
            s_DontDestroy = null;
            s_BuildingHandle = -1;
            s_Active = NewScene("", -1, true);
            s_Active.Placeholder = true;
            s_Loaded.Add(s_Active);
            sceneLoaded = null;
            sceneUnloaded = null;
            activeSceneChanged = null;
        }

        static SceneData NewScene(string name, int buildIndex, bool loaded)
        {
            var d = new SceneData { Handle = s_NextHandle++, Name = name, BuildIndex = buildIndex, IsLoaded = loaded };
            s_Scenes[d.Handle] = d;
            return d;
        }

        internal static void MoveToDontDestroyOnLoad(GameObject root)
        {
            if (root.m_SceneHandle == 0) return;
            if (s_DontDestroy == null) s_DontDestroy = NewScene("DontDestroyOnLoad", -1, true);
            root.SetSceneRecursive(s_DontDestroy.Handle);
        }

        // ---------------------------------------------------------------- queries
        public static int sceneCount => s_Loaded.Count;
        public static int sceneCountInBuildSettings => s_Registered.Count;

        public static Scene GetActiveScene() => new Scene(s_Active?.Handle ?? 0);

        public static Scene GetSceneAt(int index)
        {
            if (index < 0 || index >= s_Loaded.Count) throw new ArgumentException("Invalid index " + index);
            return new Scene(s_Loaded[index].Handle);
        }

        // ---------------------------------------------------------------- loading
        /// <summary>From game code (inside a frame) the load happens at the start of the next frame, as in Unity;
        /// from the host (between frames) it happens at once.</summary>
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        /// <summary>
        /// Internal here, like sceneUnloaded, though Unity's mode overloads and that event are
        /// public.
        /// </summary>
        internal static void LoadScene(string sceneName, LoadSceneMode mode) => Queue(IndexOfRegistered(sceneName), sceneName, mode, false);

        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
        internal static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode) => Queue(IndexOfRegistered(sceneName), sceneName, mode, true);
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex) => LoadSceneAsync(sceneBuildIndex, LoadSceneMode.Single);
        internal static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode) => Queue(sceneBuildIndex, "#" + sceneBuildIndex, mode, true);

        static AsyncOperation Queue(int index, string label, LoadSceneMode mode, bool async)
        {
            if (index < 0 || index >= s_Registered.Count)
            {
                Debug.LogError("Scene '" + label + "' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
                return null;
            }
            var op = new AsyncOperation();
            if (!async && !PlayerLoop.InFrame && s_Pending.Count == 0)
            {
                // Called by the host between frames: the scene is there when the call returns.
                DoLoad(index, mode);
                op.Complete();
                return op;
            }
            // Ticks 0 marks an async load: on the first frame it is processed, its progress jumps
            // to 0.9, and if activation is allowed it finishes that same frame; Unity's async
            // loads report progress gradually over several frames.
            s_Pending.Add(new PendingLoad { Op = op, Index = index, Mode = mode, Ticks = async ? 0 : 1 });
            return op;
        }

        /// <summary>Called by the player loop at the start of each frame: advances and completes the queued loads in order.</summary>
        internal static void ProcessPending()
        {
            while (s_Pending.Count > 0)
            {
                PendingLoad p = s_Pending[0];
                if (p.Ticks == 0)
                {
                    p.Ticks = 1;
                    p.Op.m_Progress = 0.9f;
                }
                if (!p.Op.allowSceneActivation) return;
                s_Pending.RemoveAt(0);
                DoLoad(p.Index, p.Mode);
                p.Op.Complete();
            }
        }

        static void DoLoad(int index, LoadSceneMode mode)
        {
            (string name, Action<Scene> build) = s_Registered[index];
            Scene oldActive = GetActiveScene();
            var carried = new List<GameObject>();
            if (mode == LoadSceneMode.Single)
            {
                foreach (SceneData d in s_Loaded.ToArray())
                {
                    var roots = new Scene(d.Handle).GetRootGameObjects();
                    // Roots of the untitled placeholder scene are not destroyed; they are moved
                    // into the new scene after its builder runs.
                    if (d.Placeholder) carried.AddRange(roots);
                    else
                    {
                        d.IsLoaded = false;
                        foreach (GameObject go in roots) go.DestroyNow();
                    }
                    s_Loaded.Remove(d);
                    if (d == s_Active) s_Active = null;
                    if (!d.Placeholder) RaiseUnloaded(new Scene(d.Handle));
                    s_Scenes.Remove(d.Handle);
                }
            }
            SceneData scene = NewScene(name, index, false);
            s_Loaded.Add(scene);
            SceneData previousActive = s_Active;
            s_Active = scene;
            Time.s_LevelLoadTime = Time.s_Time;
            // Like Unity's scene loader, the whole scene is built before any of it wakes up:
            // Awake/OnEnable run once the builder returns.
            int outerBuilding = s_BuildingHandle;
            s_BuildingHandle = scene.Handle;
            // A builder that throws is logged, and the scene still loads with whatever it made.
            try { build?.Invoke(new Scene(scene.Handle)); }
            catch (Exception e) { Debug.LogException(e); }
            finally { s_BuildingHandle = outerBuilding; }
            scene.IsLoaded = true;
            foreach (GameObject go in carried) if (!go.m_Destroyed) go.SetSceneRecursive(scene.Handle);
            foreach (GameObject root in new Scene(scene.Handle).GetRootGameObjects())
                if (!root.m_Destroyed && root.activeInHierarchy) GameObject.ActivateRecursive(root);
            if (mode == LoadSceneMode.Single) RaiseActiveChanged(oldActive, new Scene(scene.Handle));
            else s_Active = previousActive ?? scene;
            RaiseLoaded(new Scene(scene.Handle), mode);
        }

        static void RaiseLoaded(Scene s, LoadSceneMode mode)
        {
            if (sceneLoaded == null) return;
            foreach (Action<Scene, LoadSceneMode> h in sceneLoaded.GetInvocationList())
                try { h(s, mode); } catch (Exception e) { Debug.LogException(e); }
        }

        static void RaiseUnloaded(Scene s)
        {
            if (sceneUnloaded == null) return;
            foreach (Action<Scene> h in sceneUnloaded.GetInvocationList())
                try { h(s); } catch (Exception e) { Debug.LogException(e); }
        }

        static void RaiseActiveChanged(Scene a, Scene b)
        {
            if (activeSceneChanged == null) return;
            foreach (Action<Scene, Scene> h in activeSceneChanged.GetInvocationList())
                try { h(a, b); } catch (Exception e) { Debug.LogException(e); }
        }
    }

    public static class SceneUtility
    {
        public static string GetScenePathByBuildIndex(int buildIndex) => SceneManager.RegisteredPath(buildIndex);
    }
}
