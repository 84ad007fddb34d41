// Stand-in for UnityEngine's object model: Object (null rule, Destroy, Find, Instantiate), Component, Behaviour, MonoBehaviour, ScriptableObject.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }

    public partial class Object
    {
        static int s_NextInstanceId;
        int m_InstanceId;
        internal bool m_Destroyed;
        internal bool m_DestroyQueued;
        string m_Name = "";

        public Object() { m_InstanceId = System.Threading.Interlocked.Increment(ref s_NextInstanceId); }

        /// <summary>True while the object has not been destroyed (Unity's native object still exists).</summary>
        internal bool IsAlive => !m_Destroyed;

        public string name { get => GetNameInternal(); set => SetNameInternal(value); }
        internal virtual string GetNameInternal() => m_Name;
        internal virtual void SetNameInternal(string value) => m_Name = value ?? "";

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => m_InstanceId;

        public override string ToString() => IsAlive ? name + " (" + GetType().FullName + ")" : "null";
        public override int GetHashCode() => m_InstanceId;
        public override bool Equals(object other)
        {
            if (other is Object o) return this == o;
            return other == null && !IsAlive;
        }

        static bool IsNullOrDead(Object o) => o is null || o.m_Destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xn = IsNullOrDead(x), yn = IsNullOrDead(y);
            if (xn || yn) return xn && yn;
            return ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) => !(x == y);

        // ---------------------------------------------------------------- Destroy
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (IsNullOrDead(obj)) return;
            if (obj is Transform) { Debug.LogError("Destroying the Transform component is not permitted. Destroy the GameObject instead."); return; }
            PlayerLoop.QueueDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// The allowDestroyingAssets flag is ignored and no asset check is made, so any live object
        /// is torn down. Unity refuses to destroy an asset with DestroyImmediate unless that flag
        /// is true.
        /// </summary>
        internal static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (IsNullOrDead(obj)) return;
            if (obj is Transform) { Debug.LogError("Destroying the Transform component is not permitted. Destroy the GameObject instead."); return; }
            obj.DestroyNow();
        }

        internal bool m_Destroying;

        /// <summary>Tears the object down now: callbacks, unlinking, then the null rule applies.</summary>
        internal void DestroyNow()
        {
            if (m_Destroyed || m_Destroying) return;
            m_Destroying = true;
            try { DestroyInternal(); }
            finally { m_Destroyed = true; }
        }
        internal virtual void DestroyInternal() { }

        public static void DontDestroyOnLoad(Object target)
        {
            if (IsNullOrDead(target)) return;
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            Transform root = go.transform.root;
            SceneManagement.SceneManager.MoveToDontDestroyOnLoad(root.gameObject);
        }

        // ---------------------------------------------------------------- Find
        internal static IEnumerable<Object> EnumerateLive(Type type, bool includeInactive)
        {
            bool wantsGameObjects = type.IsAssignableFrom(typeof(GameObject));
            bool wantsComponents = type.IsInterface || typeof(Component).IsAssignableFrom(type) || type.IsAssignableFrom(typeof(Component));
            bool wantsAssets = type.IsInterface || typeof(ScriptableObject).IsAssignableFrom(type) || type.IsAssignableFrom(typeof(ScriptableObject));
            if (wantsGameObjects || wantsComponents)
            {
                var all = GameObject.s_All;
                for (int i = 0; i < all.Count; i++)
                {
                    GameObject go = all[i];
                    if (go.m_Destroyed || !go.scene.IsValid()) continue;
                    if (!includeInactive && !go.activeInHierarchy) continue;
                    if (wantsGameObjects && type.IsInstanceOfType(go)) yield return go;
                    if (!wantsComponents) continue;
                    var comps = go.m_Components;
                    for (int c = 0; c < comps.Count; c++)
                    {
                        Component comp = comps[c];
                        if (!comp.m_Destroyed && type.IsInstanceOfType(comp)) yield return comp;
                    }
                }
            }
            if (wantsAssets)
            {
                var sos = ScriptableObject.s_All;
                for (int i = 0; i < sos.Count; i++)
                    if (!sos[i].m_Destroyed && type.IsInstanceOfType(sos[i])) yield return sos[i];
            }
        }

        public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T), false);
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => (T)FindObjectOfType(typeof(T), includeInactive);
        internal static Object FindObjectOfType(Type type, bool includeInactive)
        {
            foreach (Object o in EnumerateLive(type, includeInactive)) return o;
            return null;
        }
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var list = new List<T>();
            foreach (Object o in EnumerateLive(typeof(T), includeInactive)) list.Add((T)o);
            return list.ToArray();
        }
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Cloner.Instantiate(original, null, true, position, rotation);
        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Instantiate(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Instantiate(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Cloner.Instantiate(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Instantiate(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Cloner.Instantiate(original, parent, true, position, rotation);

        /// <summary>Copy of a plain (non-GameObject, non-ScriptableObject) object: its fields as they stand.</summary>
        internal virtual Object ShallowCloneForInstantiate()
        {
            // Every instance field is copied, non-serialized and private ones included, and the
            // copy keeps the same name. Unity's Instantiate copies only serialized data, does not
            // carry over other fields, and appends "(Clone)" to the name.
            var copy = (Object)MemberwiseClone();
            copy.SetCloneId();
            // The copy gets its own collections (arrays, lists, dictionaries, sets), so editing it leaves the original alone.
            for (Type t = GetType(); t != null && t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object v = f.GetValue(copy);
                    if (v is Array a) f.SetValue(copy, a.Clone());
                    else if (v != null && v.GetType().IsGenericType)
                    {
                        Type g = v.GetType().GetGenericTypeDefinition();
                        if (g == typeof(List<>) || g == typeof(Dictionary<,>) || g == typeof(HashSet<>))
                            f.SetValue(copy, Activator.CreateInstance(v.GetType(), v));
                    }
                }
            return copy;
        }
        void SetCloneId() { m_InstanceId = System.Threading.Interlocked.Increment(ref s_NextInstanceId); m_DestroyQueued = false; m_Destroyed = false; }
    }

    public partial class Component : Object
    {
        internal GameObject m_GameObject;
        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.m_Transform;

        internal override string GetNameInternal() => m_GameObject != null ? m_GameObject.name : base.GetNameInternal();
        internal override void SetNameInternal(string value) { if (m_GameObject != null) m_GameObject.name = value; else base.SetNameInternal(value); }
        public bool CompareTag(string tag) => m_GameObject.CompareTag(tag);

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_GameObject.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => m_GameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>() => m_GameObject.GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) => m_GameObject.GetComponentsInParent<T>(includeInactive);

        /// <summary>Called on a component when its GameObject enters or leaves activeInHierarchy.</summary>
        internal virtual void OnHierarchyActivated() { }
        internal virtual void OnHierarchyDeactivated() { }
        /// <summary>Callbacks and unlinking of one component (its GameObject removes it from its list).</summary>
        internal virtual void DestroyCallbacks() { }

        internal override void DestroyInternal()
        {
            if (m_GameObject != null && !m_GameObject.m_Destroyed)
            {
                DestroyCallbacks();
                m_GameObject.m_Components.Remove(this);
            }
        }
    }

    public partial class Behaviour : Component
    {
        bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (m_Destroyed || m_GameObject == null) return;
                OnEnabledChanged();
            }
        }

        internal virtual void OnEnabledChanged() { }

        public bool isActiveAndEnabled => !m_Destroyed && m_Enabled && m_GameObject != null && m_GameObject.activeInHierarchy;
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal bool m_Awoken, m_EnableCalled, m_Started, m_StartQueued;
        internal int m_StartFrame = -1;

        internal override void OnEnabledChanged()
        {
            if (!m_GameObject.activeInHierarchy) return;
            if (enabled) Lifecycle.EnableBehaviour(this);
            else Lifecycle.DisableBehaviour(this);
        }

        internal override void OnHierarchyActivated()
        {
            if (m_Destroyed) return;
            if (!m_Awoken) Lifecycle.AwakeBehaviour(this);
            if (m_Destroyed || !m_GameObject.activeInHierarchy) return;
            if (enabled) Lifecycle.EnableBehaviour(this);
        }

        internal override void OnHierarchyDeactivated()
        {
            if (m_EnableCalled) Lifecycle.DisableBehaviour(this);
            Coroutines.StopAll(this);
        }

        internal override void DestroyCallbacks()
        {
            if (m_EnableCalled) Lifecycle.DisableBehaviour(this);
            Coroutines.StopAll(this);
            Invokes.CancelAll(this);
            if (m_Awoken) Lifecycle.Call(this, Lifecycle.Info(GetType()).OnDestroy);
            Lifecycle.Unregister(this);
        }

        // ---------------------------------------------------------------- coroutines
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_Destroyed || m_GameObject == null || !m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            return Coroutines.Start(this, routine, null);
        }

        public void StopCoroutine(Coroutine routine) { if (routine != null) Coroutines.Stop(this, routine); }
        public void StopAllCoroutines() => Coroutines.StopAll(this);

        // ---------------------------------------------------------------- invoke
        public void Invoke(string methodName, float time) => Invokes.Add(this, methodName, time, -1f);
        public void CancelInvoke(string methodName) => Invokes.Cancel(this, methodName);
    }

    public partial class ScriptableObject : Object
    {
        internal static readonly List<ScriptableObject> s_All = new List<ScriptableObject>();
        internal bool m_Awoken;

        /// <summary>
        /// Creating a ScriptableObject with new registers it silently here. Unity logs a warning
        /// that CreateInstance must be used instead.
        /// </summary>
        public ScriptableObject() { s_All.Add(this); }

        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        internal static ScriptableObject CreateInstance(Type type)
        {
            ScriptableObject so = CreateInstanceWithoutCallbacks(type);
            so.RunLoadCallbacks();
            return so;
        }

        /// <summary>Creates the asset object without Awake/OnEnable (for loaders that fill fields first, then call RunLoadCallbacks).</summary>
        internal static ScriptableObject CreateInstanceWithoutCallbacks(Type type)
        {
            if (type == null || !typeof(ScriptableObject).IsAssignableFrom(type) || type.IsAbstract)
                throw new ArgumentException("Type " + type + " is not a concrete ScriptableObject");
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = "";
            return so;
        }

        /// <summary>Awake then OnEnable, as Unity does when an asset is created or loaded.</summary>
        internal void RunLoadCallbacks()
        {
            if (m_Awoken) return;
            m_Awoken = true;
            var info = Lifecycle.Info(GetType());
            Lifecycle.Call(this, info.Awake);
            if (!m_Destroyed) Lifecycle.Call(this, info.OnEnable);
        }

        internal override void DestroyInternal()
        {
            var info = Lifecycle.Info(GetType());
            if (m_Awoken) Lifecycle.Call(this, info.OnDisable);
            if (m_Awoken) Lifecycle.Call(this, info.OnDestroy);
            s_All.Remove(this);
        }

        internal override Object ShallowCloneForInstantiate()
        {
            var copy = (ScriptableObject)CreateInstanceWithoutCallbacks(GetType());
            Cloner.CopySerializedFields(this, copy, null);
            // The copy keeps the exact name, whereas Unity's Instantiate appends "(Clone)" to it.
            copy.name = name;
            copy.RunLoadCallbacks();
            return copy;
        }
    }

    public interface ISerializationCallbackReceiver
    {
        void OnBeforeSerialize();
        void OnAfterDeserialize();
    }
}
