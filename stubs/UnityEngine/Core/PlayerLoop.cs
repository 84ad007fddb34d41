// Stand-in for the Unity player's main loop: the host and the tests drive it frame by frame.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class PlayerLoop
    {
        static readonly List<(Object obj, float due)> s_Delayed = new List<(Object, float)>();
        static readonly List<Object> s_EndOfFrame = new List<Object>();
        static bool s_QuitSent;

        /// <summary>Seconds of unscaled time one Frame() advances (Time.deltaTime = FrameStep * timeScale).</summary>
        internal static float FrameStep { get; set; } = 1f / 30f;

        /// <summary>Raised each frame after FixedUpdate, before the Update pass.</summary>
        internal static event Action BeforeUpdate;
        /// <summary>Raised each frame right after the LateUpdate pass.</summary>
        internal static event Action AfterLateUpdate;
        /// <summary>Raised each frame before the OnGUI pass (the IMGUI layer prepares its event here).</summary>
        internal static event Action OnGuiPass;

        /// <summary>Destroys every object (with their OnDisable/OnDestroy), clears scenes (keeps the registered builders),
        /// time, input, coroutines, invokes, and the subscribers of SceneManager's and Application's events.</summary>
        public static void Reset()
        {
            foreach (GameObject go in GameObject.s_All.ToArray())
                if (!go.m_Destroyed && go.m_Transform.m_Parent == null) go.DestroyNow();
            GameObject.s_All.Clear();
            GameObject.CompactRegistry();
            s_Delayed.Clear();
            s_EndOfFrame.Clear();
            Coroutines.Reset();
            Invokes.Reset();
            Lifecycle.Reset();
            Time.Reset();
            Input.Reset();
            SceneManager.ResetScenes();
            Application.ResetState();
            s_QuitSent = false;
            FrameStep = 1f / 30f;
        }

        /// <summary>Runs the static [RuntimeInitializeOnLoadMethod] methods of one phase found in the assemblies
        /// (all loaded assemblies when none are given).</summary>
        public static void RunInitializeMethods(RuntimeInitializeLoadType phase, params Assembly[] assemblies)
        {
            if (assemblies == null || assemblies.Length == 0) assemblies = AppDomain.CurrentDomain.GetAssemblies();
            foreach (Assembly a in assemblies)
            {
                Type[] types;
                try { types = a.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = Array.FindAll(e.Types, t => t != null); }
                foreach (Type t in types)
                {
                    MethodInfo[] methods;
                    try { methods = t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly); }
                    catch (Exception) { continue; }
                    foreach (MethodInfo m in methods)
                    {
                        var attr = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>(false);
                        if (attr == null || attr.loadType != phase || m.GetParameters().Length != 0 || m.ContainsGenericParameters) continue;
                        try { m.Invoke(null, null); }
                        catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
                    }
                }
            }
        }

        public static void Frames(int n)
        {
            for (int i = 0; i < n; i++) Frame();
        }

        /// <summary>Runs frames until s seconds of unscaled time have passed.</summary>
        public static void Seconds(float s)
        {
            int n = (int)Math.Ceiling(s / FrameStep - 1e-4);
            Frames(Math.Max(1, n));
        }

        /// <summary>One frame: clocks, input edges, scene loads, Start, FixedUpdate, Update, Invoke and coroutines,
        /// LateUpdate, OnGUI, end-of-frame coroutines, destroys.</summary>
        public static void Frame()
        {
            bool outer = !InFrame;
            InFrame = true;
            try { RunFrame(); }
            finally { if (outer) InFrame = false; }
        }

        /// <summary>True while Frame() runs (game code); false between frames (the host's turn).</summary>
        internal static bool InFrame { get; private set; }

        static void RunFrame()
        {
            float step = FrameStep;
            Time.s_FrameCount++;
            Time.s_UnscaledDeltaTime = step;
            Time.s_DeltaTime = Math.Min(step, Time.maximumDeltaTime) * Time.timeScale;
            Time.s_Time += Time.s_DeltaTime;
            Time.s_UnscaledTime += step;
            Time.s_Realtime += step;

            Input.BeginFrame();
            SceneManager.ProcessPending();
            Lifecycle.FlushStarts();

            int fixedSteps = 0;
            float fdt = Time.fixedDeltaTime;
            while (Time.s_FixedTime + fdt <= Time.s_Time + 1e-6 && fixedSteps < 50)
            {
                Time.s_FixedTime += fdt;
                Time.s_InFixedStep = true;
                try { Lifecycle.Broadcast(i => i.FixedUpdate, true); }
                finally { Time.s_InFixedStep = false; }
                fixedSteps++;
            }
            if (fixedSteps == 50) Time.s_FixedTime = Time.s_Time;

            Raise(BeforeUpdate);
            Lifecycle.Broadcast(i => i.Update, true);
            Invokes.Tick();
            Coroutines.Tick(false);
            Lifecycle.Broadcast(i => i.LateUpdate, true);
            Raise(AfterLateUpdate);
            Raise(OnGuiPass);
            Lifecycle.Broadcast(i => i.OnGUI, true);
            Coroutines.Tick(true);
            ProcessDestroys();

            if (Application.QuitRequested && !s_QuitSent)
            {
                s_QuitSent = true;
                Lifecycle.BroadcastAll(i => i.OnApplicationQuit, null);
            }
        }

        static void Raise(Action a)
        {
            if (a == null) return;
            foreach (Action h in a.GetInvocationList())
            {
                try { h(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        internal static void QueueDestroy(Object obj, float t)
        {
            if (t > 0f) { s_Delayed.Add((obj, Time.time + t)); return; }
            if (obj.m_DestroyQueued) return;
            obj.m_DestroyQueued = true;
            s_EndOfFrame.Add(obj);
        }

        static void ProcessDestroys()
        {
            if (s_Delayed.Count > 0)
            {
                float now = Time.time;
                for (int i = 0; i < s_Delayed.Count; i++)
                {
                    if (s_Delayed[i].due > now + 1e-5f) continue;
                    Object o = s_Delayed[i].obj;
                    s_Delayed.RemoveAt(i--);
                    if (o.IsAlive && !o.m_DestroyQueued) { o.m_DestroyQueued = true; s_EndOfFrame.Add(o); }
                }
            }
            int guard = 0;
            while (s_EndOfFrame.Count > 0 && guard++ < 100)
            {
                var batch = s_EndOfFrame.ToArray();
                s_EndOfFrame.Clear();
                foreach (Object o in batch) o.DestroyNow();
            }
        }

        /// <summary>Host: turns a GameObject into a prefab asset (outside every scene): never active in hierarchy,
        /// not found by Find*, kept across scene loads; Instantiate clones it into the active scene.</summary>
        public static void MarkAsPrefab(GameObject root)
        {
            if (root == null) return;
            GameObject.ChangeHierarchy(root, () =>
            {
                Transform t = root.m_Transform;
                if (t.m_Parent != null) { t.m_Parent.m_Children.Remove(t); t.m_Parent = null; }
                root.SetSceneRecursive(0);
            });
        }
    }
}
