// Stand-in for Unity's coroutine scheduler, yield instructions and MonoBehaviour.Invoke.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_Owner;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal IEnumerator m_Routine;
        internal string m_MethodName;
        internal bool m_Done;
        internal object m_Wait;          // what the coroutine waits on (null = next frame)
        internal int m_LastStepFrame = -1;
        internal Coroutine() { }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        /// <summary>
        /// Internal here, so only types in this assembly can derive from it; in Unity keepWaiting
        /// is public abstract and game code overrides it.
        /// </summary>
        internal abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float m_WaitUntil = -1f;
        internal float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        internal override bool keepWaiting
        {
            get
            {
                if (m_WaitUntil < 0f) m_WaitUntil = Time.realtimeSinceStartup + waitTime;
                bool wait = Time.realtimeSinceStartup < m_WaitUntil - 1e-5f;
                if (!wait) m_WaitUntil = -1f;
                return wait;
            }
        }
        public override void Reset() { m_WaitUntil = -1f; }
    }

    public class AsyncOperation : YieldInstruction
    {
        internal bool m_IsDone;
        internal float m_Progress;
        internal Action<AsyncOperation> m_Completed;

        public bool isDone => m_IsDone;
        public float progress => m_Progress;
        public bool allowSceneActivation { get; set; } = true;

        internal void Complete()
        {
            if (m_IsDone) return;
            m_Progress = 1f;
            m_IsDone = true;
            Action<AsyncOperation> handlers = m_Completed;
            m_Completed = null;
            if (handlers == null) return;
            foreach (Action<AsyncOperation> h in handlers.GetInvocationList())
            {
                try { h(this); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }

    internal static class Coroutines
    {
        static readonly List<Coroutine> s_Running = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            var c = new Coroutine { m_Owner = owner, m_Routine = routine, m_MethodName = methodName };
            c.m_Stack.Push(routine);
            s_Running.Add(c);
            Step(c);
            return c;
        }

        /// <summary>Runs the coroutine until its next yield (nested enumerators run in place).</summary>
        static void Step(Coroutine c)
        {
            c.m_LastStepFrame = Time.frameCount;
            c.m_Wait = null;
            while (!c.m_Done)
            {
                if (c.m_Stack.Count == 0) { Finish(c); return; }
                IEnumerator top = c.m_Stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e, c.m_Owner);
                    Finish(c);
                    return;
                }
                if (c.m_Done) return; // stopped from inside its own step
                if (!moved) { c.m_Stack.Pop(); continue; }
                object y = top.Current;
                switch (y)
                {
                    case null:
                        return;
                    case IEnumerator nested:
                        c.m_Stack.Push(nested);
                        continue;
                    case Coroutine other:
                        if (other.m_Done) continue;
                        c.m_Wait = other;
                        return;
                    case AsyncOperation op:
                        if (op.isDone) continue;
                        c.m_Wait = op;
                        return;
                    default:
                        c.m_Wait = y; // WaitForEndOfFrame and anything else: next frame
                        return;
                }
            }
        }

        static void Finish(Coroutine c)
        {
            c.m_Done = true;
            c.m_Stack.Clear();
        }

        static bool Ready(Coroutine c, bool endOfFrame)
        {
            switch (c.m_Wait)
            {
                case WaitForEndOfFrame _: return endOfFrame;
                case null: return !endOfFrame && c.m_LastStepFrame != Time.frameCount;
                case Coroutine other: return !endOfFrame && other.m_Done;
                case AsyncOperation op: return !endOfFrame && op.isDone;
                default: return !endOfFrame && c.m_LastStepFrame != Time.frameCount;
            }
        }

        /// <summary>Resumes every coroutine whose wait is over (after Update, or at the end of the frame).</summary>
        internal static void Tick(bool endOfFrame)
        {
            var snapshot = s_Running.ToArray();
            foreach (Coroutine c in snapshot)
            {
                if (c.m_Done) continue;
                if (c.m_Owner == null || c.m_Owner.m_Destroyed) { Finish(c); continue; }
                if (Ready(c, endOfFrame)) Step(c);
            }
            s_Running.RemoveAll(c => c.m_Done);
        }

        internal static void Stop(MonoBehaviour owner, Coroutine c)
        {
            if (c.m_Owner == owner) Finish(c);
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine c in s_Running)
                if (ReferenceEquals(c.m_Owner, owner)) Finish(c);
        }

        internal static void Reset()
        {
            foreach (Coroutine c in s_Running) Finish(c);
            s_Running.Clear();
        }
    }

    internal static class Invokes
    {
        sealed class Entry
        {
            internal MonoBehaviour Owner;
            internal string Method;
            internal float Time;
            internal float Repeat;
            internal bool Cancelled;
        }

        static readonly List<Entry> s_Entries = new List<Entry>();

        internal static void Add(MonoBehaviour owner, string method, float delay, float repeat)
        {
            if (Lifecycle.FindMethod(owner.GetType(), method, 0) == null)
            {
                Debug.LogError("Trying to Invoke method: " + owner.GetType().Name + "." + method + " couldn't be called.");
                return;
            }
            s_Entries.Add(new Entry { Owner = owner, Method = method, Time = UnityEngine.Time.time + Math.Max(0f, delay), Repeat = repeat });
        }

        internal static void Cancel(MonoBehaviour owner, string method)
        {
            foreach (Entry e in s_Entries) if (e.Owner == owner && e.Method == method) e.Cancelled = true;
        }

        internal static void CancelAll(MonoBehaviour owner)
        {
            foreach (Entry e in s_Entries) if (ReferenceEquals(e.Owner, owner)) e.Cancelled = true;
        }

        internal static void Tick()
        {
            if (s_Entries.Count == 0) return;
            float now = UnityEngine.Time.time;
            foreach (Entry e in s_Entries.ToArray())
            {
                if (e.Cancelled || now < e.Time - 1e-5f) continue;
                if (e.Owner == null || e.Owner.m_Destroyed) { e.Cancelled = true; continue; }
                if (e.Repeat > 0f) e.Time += e.Repeat;
                else e.Cancelled = true;
                Lifecycle.Call(e.Owner, Lifecycle.FindMethod(e.Owner.GetType(), e.Method, 0));
            }
            s_Entries.RemoveAll(e => e.Cancelled);
        }

        internal static void Reset() => s_Entries.Clear();
    }
}
