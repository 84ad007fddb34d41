// Stand-in for UnityEngine.GameObject: components, activation (OnEnable/OnDisable), tags, layers, scenes, messages.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed partial class GameObject : Object
    {
        internal static readonly List<GameObject> s_All = new List<GameObject>();
        static int s_DeadInRegistry;

        internal Transform m_Transform;
        internal readonly List<Component> m_Components = new List<Component>();
        bool m_ActiveSelf = true;
        /// <summary>Handle of the scene the object lives in; 0 = none (a prefab/asset object: never active, never found).</summary>
        internal int m_SceneHandle;
        string m_Tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, null) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components != null && Array.IndexOf(components, typeof(RectTransform)) >= 0;
            m_Transform = rect ? new RectTransform() : new Transform();
            m_Transform.m_GameObject = this;
            m_Components.Add(m_Transform);
            m_SceneHandle = SceneManager.HandleForNewObjects();
            s_All.Add(this);
            if (components != null)
                foreach (Type t in components)
                    if (t != null && !typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform => m_Transform;

        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy
        {
            get
            {
                GameObject go = this;
                while (go != null)
                {
                    if (go.m_Destroyed || !go.m_ActiveSelf || go.m_SceneHandle == 0 || go.m_SceneHandle == SceneManager.s_BuildingHandle) return false;
                    Transform p = go.m_Transform.m_Parent;
                    go = p?.m_GameObject;
                }
                return true;
            }
        }

        /// <summary>
        /// Any int is stored as the layer in this stub, unlike Unity, which accepts only layers 0
        /// to 31 and logs an error for others.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any non-empty string is accepted as a tag here, and null or empty becomes "Untagged",
        /// unlike Unity, which throws a UnityException for a tag not defined in the Tag Manager.
        /// </summary>
        public string tag { get => m_Tag; set => m_Tag = string.IsNullOrEmpty(value) ? "Untagged" : value; }
        /// <summary>
        /// This is internal here and only compares the stored string, so an undefined tag just
        /// gives false, while Unity's CompareTag is public and reports an error for a tag that is
        /// not defined.
        /// </summary>
        internal bool CompareTag(string tag) => m_Tag == tag;
        internal bool isStatic { get; set; }

        public Scene scene => new Scene(m_SceneHandle);

        public void SetActive(bool value)
        {
            if (m_Destroyed || m_ActiveSelf == value) return;
            ChangeHierarchy(this, () => m_ActiveSelf = value);
        }

        // ---------------------------------------------------------------- activation machinery
        /// <summary>Applies a change that may alter root's activeInHierarchy, then fires the transitions.</summary>
        internal static void ChangeHierarchy(GameObject root, Action change)
        {
            bool was = root.activeInHierarchy;
            change();
            bool now = root.activeInHierarchy;
            if (was == now) return;
            if (now) ActivateRecursive(root);
            else DeactivateRecursive(root);
        }

        internal static void ActivateRecursive(GameObject go)
        {
            var comps = go.m_Components.ToArray();
            foreach (Component c in comps)
            {
                if (!go.activeInHierarchy) return;
                if (!c.m_Destroyed && c.m_GameObject == go) c.OnHierarchyActivated();
            }
            var children = go.m_Transform.m_Children.ToArray();
            foreach (Transform child in children)
            {
                if (!go.activeInHierarchy) return;
                GameObject cg = child.m_GameObject;
                if (cg != null && !cg.m_Destroyed && cg.m_ActiveSelf && child.m_Parent == go.m_Transform) ActivateRecursive(cg);
            }
        }

        internal static void DeactivateRecursive(GameObject go)
        {
            var comps = go.m_Components.ToArray();
            foreach (Component c in comps)
                if (!c.m_Destroyed && c.m_GameObject == go) c.OnHierarchyDeactivated();
            var children = go.m_Transform.m_Children.ToArray();
            foreach (Transform child in children)
            {
                GameObject cg = child.m_GameObject;
                if (cg != null && !cg.m_Destroyed && cg.m_ActiveSelf) DeactivateRecursive(cg);
            }
        }

        internal void SetSceneRecursive(int handle)
        {
            m_SceneHandle = handle;
            foreach (Transform child in m_Transform.m_Children) child.m_GameObject.SetSceneRecursive(handle);
        }

        internal override void DestroyInternal()
        {
            if (activeInHierarchy) DeactivateRecursive(this);
            foreach (Component c in m_Components.ToArray())
            {
                if (c is Transform || c.m_Destroyed || c.m_Destroying) continue;
                c.m_Destroying = true;
                try { c.DestroyCallbacks(); }
                finally { c.m_Destroyed = true; }
            }
            foreach (Transform child in m_Transform.m_Children.ToArray())
                child.m_GameObject?.DestroyNow();
            Transform parent = m_Transform.m_Parent;
            if (parent != null) parent.m_Children.Remove(m_Transform);
            m_Transform.m_Parent = null;
            m_Transform.m_Destroyed = true;
            m_Components.Clear();
            m_Components.Add(m_Transform);
            if (++s_DeadInRegistry > 256 && s_DeadInRegistry > s_All.Count / 4) CompactRegistry();
        }

        internal static void CompactRegistry()
        {
            s_All.RemoveAll(g => g.m_Destroyed);
            s_DeadInRegistry = 0;
        }

        // ---------------------------------------------------------------- components
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        internal Component AddComponent(Type componentType)
        {
            if (m_Destroyed) throw new MissingReferenceException("The object of type 'GameObject' has been destroyed but you are still trying to access it.");
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract || componentType.IsInterface)
            {
                Debug.LogError("AddComponent asking for invalid type " + componentType);
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType == typeof(RectTransform) && !(m_Transform is RectTransform)) ConvertToRectTransform();
                return m_Transform;
            }
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (Type t in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                {
                    if (t == null) continue;
                    if (typeof(Transform).IsAssignableFrom(t))
                    {
                        if (t == typeof(RectTransform) && !(m_Transform is RectTransform)) ConvertToRectTransform();
                        continue;
                    }
                    if (GetComponent(t) == null && !t.IsAbstract) AddComponent(t);
                }
            }
            var comp = (Component)Activator.CreateInstance(componentType, true);
            AttachComponent(comp);
            return comp;
        }

        /// <summary>Links a constructed component to this object and runs Awake/OnEnable when active.</summary>
        internal void AttachComponent(Component comp)
        {
            comp.m_GameObject = this;
            m_Components.Add(comp);
            if (comp is MonoBehaviour mb) Lifecycle.Register(mb);
            if (activeInHierarchy) comp.OnHierarchyActivated();
        }

        void ConvertToRectTransform()
        {
            Transform old = m_Transform;
            var rt = new RectTransform();
            rt.m_GameObject = this;
            rt.CopyLocalFrom(old);
            rt.m_Parent = old.m_Parent;
            if (old.m_Parent != null)
            {
                int i = old.m_Parent.m_Children.IndexOf(old);
                old.m_Parent.m_Children[i] = rt;
            }
            rt.m_Children.AddRange(old.m_Children);
            foreach (Transform c in rt.m_Children) c.m_Parent = rt;
            old.m_Children.Clear();
            old.m_Parent = null;
            m_Components[m_Components.IndexOf(old)] = rt;
            m_Transform = rt;
            old.m_Destroyed = true;
        }

        public T GetComponent<T>()
        {
            var comps = m_Components;
            for (int i = 0; i < comps.Count; i++)
                if (comps[i] is T t && !comps[i].m_Destroyed) return t;
            return default;
        }

        internal Component GetComponent(Type type)
        {
            if (type == null) return null;
            var comps = m_Components;
            for (int i = 0; i < comps.Count; i++)
                if (!comps[i].m_Destroyed && type.IsInstanceOfType(comps[i])) return comps[i];
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            GetComponents(list);
            return list.ToArray();
        }

        internal void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (Component c in m_Components) if (c is T t && !c.m_Destroyed) results.Add(t);
        }
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            T own = GetComponent<T>();
            if (own != null) return own;
            foreach (Transform child in m_Transform.m_Children)
            {
                T found = child.m_GameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            CollectInChildren(this, includeInactive, list);
            return list.ToArray();
        }
        internal void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            CollectInChildren(this, includeInactive, results);
        }
        internal Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
        {
            var list = new List<Component>();
            CollectInChildren(this, type, includeInactive, list);
            return list.ToArray();
        }

        static void CollectInChildren<T>(GameObject go, bool includeInactive, List<T> into)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (Component c in go.m_Components) if (c is T t && !c.m_Destroyed) into.Add(t);
            foreach (Transform child in go.m_Transform.m_Children) CollectInChildren(child.m_GameObject, includeInactive, into);
        }

        static void CollectInChildren(GameObject go, Type type, bool includeInactive, List<Component> into)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (Component c in go.m_Components) if (!c.m_Destroyed && type.IsInstanceOfType(c)) into.Add(c);
            foreach (Transform child in go.m_Transform.m_Children) CollectInChildren(child.m_GameObject, type, includeInactive, into);
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = m_Transform; t != null; t = t.m_Parent)
            {
                GameObject go = t.m_GameObject;
                if (!includeInactive && !go.activeInHierarchy) continue;
                T found = go.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var list = new List<T>();
            GetComponentsInParent(includeInactive, list);
            return list.ToArray();
        }
        internal void GetComponentsInParent<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            for (Transform t = m_Transform; t != null; t = t.m_Parent)
            {
                GameObject go = t.m_GameObject;
                if (!includeInactive && !go.activeInHierarchy) continue;
                foreach (Component c in go.m_Components) if (c is T x && !c.m_Destroyed) results.Add(x);
            }
        }

        // ---------------------------------------------------------------- finding
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            bool rootOnly = name.StartsWith("/");
            string[] parts = name.Trim('/').Split('/');
            foreach (GameObject go in s_All)
            {
                if (go.m_Destroyed || !go.activeInHierarchy || go.name != parts[parts.Length - 1]) continue;
                Transform t = go.m_Transform;
                bool ok = true;
                for (int i = parts.Length - 2; i >= 0 && ok; i--)
                {
                    t = t.m_Parent;
                    ok = t != null && t.m_GameObject.name == parts[i];
                }
                if (ok && rootOnly && t.m_Parent != null) ok = false;
                if (ok) return go;
            }
            return null;
        }

        static bool Broadcast(GameObject go, string methodName, object parameter)
        {
            if (!go.activeInHierarchy) return false;
            bool any = go.SendToComponents(methodName, parameter);
            foreach (Transform child in go.m_Transform.m_Children.ToArray()) any |= Broadcast(child.m_GameObject, methodName, parameter);
            return any;
        }

        bool SendToComponents(string methodName, object value)
        {
            if (!activeInHierarchy) return false;
            bool any = false;
            foreach (Component c in m_Components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || c.m_Destroyed) continue;
                MethodInfo m = Lifecycle.FindMethod(c.GetType(), methodName, 1) ?? Lifecycle.FindMethod(c.GetType(), methodName, 0);
                if (m == null) continue;
                any = true;
                Lifecycle.Call(mb, m, m.GetParameters().Length == 1 ? new[] { value } : null);
            }
            return any;
        }
    }

    /// <summary>
    /// This exception is internal in this stub, while Unity's MissingReferenceException is public,
    /// so code outside this assembly cannot catch it by type.
    /// </summary>
    internal class MissingReferenceException : Exception
    {
        public MissingReferenceException() { }
        public MissingReferenceException(string message) : base(message) { }
    }

    public class UnityException : Exception
    {
        public UnityException() { }
        public UnityException(string message) : base(message) { }
    }
}
