// Stand-in for Unity's script lifecycle: message lookup by reflection, Awake/OnEnable/Start bookkeeping, execution order.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Lifecycle
    {
        internal sealed class TypeInfo
        {
            internal MethodInfo Awake, OnEnable, Start, Update, LateUpdate, FixedUpdate, OnDisable, OnDestroy, OnGUI, OnApplicationQuit, OnApplicationPause, OnApplicationFocus;
            internal int Order;
        }

        static readonly Dictionary<Type, TypeInfo> s_Infos = new Dictionary<Type, TypeInfo>();
        static readonly Dictionary<(Type, string, int), MethodInfo> s_Methods = new Dictionary<(Type, string, int), MethodInfo>();

        /// <summary>Every registered MonoBehaviour, kept sorted by execution order then creation.</summary>
        static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        static bool s_Dirty;
        static readonly List<MonoBehaviour> s_PendingStart = new List<MonoBehaviour>();

        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static TypeInfo Info(Type t)
        {
            if (s_Infos.TryGetValue(t, out TypeInfo info)) return info;
            info = new TypeInfo
            {
                Awake = FindMethod(t, "Awake", 0),
                OnEnable = FindMethod(t, "OnEnable", 0),
                Start = FindMethod(t, "Start", 0),
                Update = FindMethod(t, "Update", 0),
                LateUpdate = FindMethod(t, "LateUpdate", 0),
                FixedUpdate = FindMethod(t, "FixedUpdate", 0),
                OnDisable = FindMethod(t, "OnDisable", 0),
                OnDestroy = FindMethod(t, "OnDestroy", 0),
                OnGUI = FindMethod(t, "OnGUI", 0),
                OnApplicationQuit = FindMethod(t, "OnApplicationQuit", 0),
                OnApplicationPause = FindMethod(t, "OnApplicationPause", 1),
                OnApplicationFocus = FindMethod(t, "OnApplicationFocus", 1),
            };
            var order = (DefaultExecutionOrder)Attribute.GetCustomAttribute(t, typeof(DefaultExecutionOrder), false);
            info.Order = order?.order ?? 0;
            s_Infos[t] = info;
            return info;
        }

        /// <summary>A method by name with the given parameter count, declared on the type or any base (private ones too), most derived first.</summary>
        internal static MethodInfo FindMethod(Type t, string name, int parameterCount)
        {
            var key = (t, name, parameterCount);
            if (s_Methods.TryGetValue(key, out MethodInfo found)) return found;
            for (Type c = t; c != null && c != typeof(MonoBehaviour) && c != typeof(ScriptableObject) && c != typeof(object); c = c.BaseType)
            {
                foreach (MethodInfo m in c.GetMethods(Flags))
                {
                    if (m.Name != name || m.IsGenericMethodDefinition || m.GetParameters().Length != parameterCount) continue;
                    found = m;
                    break;
                }
                if (found != null) break;
            }
            s_Methods[key] = found;
            return found;
        }

        internal static object Call(Object target, MethodInfo m, object[] args = null)
        {
            if (m == null) return null;
            try { return m.Invoke(target, args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, target); }
            catch (Exception e) { Debug.LogException(e, target); }
            return null;
        }

        internal static void Register(MonoBehaviour mb)
        {
            s_Behaviours.Add(mb);
            s_Dirty = true;
        }

        internal static void Unregister(MonoBehaviour mb)
        {
            s_Dirty = true; // removed lazily when the list is next sorted
            s_PendingStart.Remove(mb);
        }

        internal static void AwakeBehaviour(MonoBehaviour mb)
        {
            mb.m_Awoken = true;
            Call(mb, Info(mb.GetType()).Awake);
        }

        internal static void EnableBehaviour(MonoBehaviour mb)
        {
            if (mb.m_EnableCalled || mb.m_Destroyed) return;
            mb.m_EnableCalled = true;
            if (!mb.m_Started && !mb.m_StartQueued)
            {
                mb.m_StartQueued = true;
                s_PendingStart.Add(mb);
            }
            Call(mb, Info(mb.GetType()).OnEnable);
        }

        internal static void DisableBehaviour(MonoBehaviour mb)
        {
            if (!mb.m_EnableCalled) return;
            mb.m_EnableCalled = false;
            Call(mb, Info(mb.GetType()).OnDisable);
        }

        /// <summary>Runs Start on every behaviour enabled since the last call (ordered), before its first Update.</summary>
        internal static void FlushStarts()
        {
            while (s_PendingStart.Count > 0)
            {
                var batch = s_PendingStart.ToArray();
                s_PendingStart.Clear();
                Array.Sort(batch, Compare);
                foreach (MonoBehaviour mb in batch)
                {
                    mb.m_StartQueued = false;
                    if (mb.m_Destroyed || mb.m_Started) continue;
                    if (!mb.isActiveAndEnabled) continue; // Start waits until the behaviour is enabled again
                    mb.m_Started = true;
                    mb.m_StartFrame = Time.frameCount;
                    MethodInfo start = Info(mb.GetType()).Start;
                    if (start == null) continue;
                    object result = Call(mb, start);
                    if (result is System.Collections.IEnumerator routine && !mb.m_Destroyed && mb.gameObject.activeInHierarchy)
                        Coroutines.Start(mb, routine, null);
                }
            }
        }

        static int Compare(MonoBehaviour a, MonoBehaviour b)
        {
            int oa = Info(a.GetType()).Order, ob = Info(b.GetType()).Order;
            if (oa != ob) return oa.CompareTo(ob);
            // Behaviours with equal execution order are ordered by instance ID here, which gives a
            // fixed order that Unity does not promise for scripts with the same order.
            return a.GetInstanceID().CompareTo(b.GetInstanceID());
        }

        /// <summary>A snapshot of the live behaviours in execution order.</summary>
        internal static MonoBehaviour[] Snapshot()
        {
            if (s_Dirty)
            {
                s_Behaviours.RemoveAll(b => b.m_Destroyed);
                s_Behaviours.Sort(Compare);
                s_Dirty = false;
            }
            return s_Behaviours.ToArray();
        }

        /// <summary>Calls one per-frame message on every active and enabled behaviour that has it.</summary>
        internal static void Broadcast(Func<TypeInfo, MethodInfo> pick, bool requireStarted)
        {
            foreach (MonoBehaviour mb in Snapshot())
            {
                if (mb.m_Destroyed || !mb.m_EnableCalled) continue;
                MethodInfo m = pick(Info(mb.GetType()));
                if (m == null) continue;
                if (requireStarted && !mb.m_Started) continue;
                if (!mb.isActiveAndEnabled) continue;
                Call(mb, m);
            }
        }

        internal static void BroadcastAll(Func<TypeInfo, MethodInfo> pick, object[] args)
        {
            foreach (MonoBehaviour mb in Snapshot())
            {
                if (mb.m_Destroyed) continue;
                MethodInfo m = pick(Info(mb.GetType()));
                if (m != null) Call(mb, m, args);
            }
        }

        internal static void Reset()
        {
            s_Behaviours.Clear();
            s_PendingStart.Clear();
            s_Dirty = false;
        }
    }
}
