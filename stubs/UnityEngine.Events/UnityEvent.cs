// Stand-in for UnityEngine.Events: UnityAction delegates and UnityEvent / UnityEvent<T…> with real listener dispatch.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    /// <summary>Listener list shared by all UnityEvent shapes; Invoke runs a snapshot, so listeners
    /// added while invoking wait for the next Invoke.</summary>
    [Serializable]
    public abstract class UnityEventBase
    {
        /// <summary>
        /// Only runtime listeners exist here; Unity also runs persistent calls set in the
        /// Inspector.
        /// </summary>
        [NonSerialized] private readonly List<Delegate> listeners = new List<Delegate>();

        private protected void AddDelegate(Delegate call)
        {
            if (call != null)
                listeners.Add(call);
        }

        private protected void RemoveDelegate(Delegate call)
        {
            if (call == null)
                return;
            // Removes only the first match; Unity's RemoveListener removes every runtime listener
            // with the same target and method.
            int index = listeners.FindIndex(d => d.Equals(call));
            if (index >= 0)
                listeners.RemoveAt(index);
        }

        private protected Delegate[] Snapshot() => listeners.ToArray();

        public void RemoveAllListeners() => listeners.Clear();
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public UnityEvent() { }

        public void AddListener(UnityAction call) => AddDelegate(call);

        public void RemoveListener(UnityAction call) => RemoveDelegate(call);

        public void Invoke()
        {
            foreach (Delegate d in Snapshot())
                ((UnityAction)d)();
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public UnityEvent() { }

        public void AddListener(UnityAction<T0> call) => AddDelegate(call);

        public void RemoveListener(UnityAction<T0> call) => RemoveDelegate(call);

        public void Invoke(T0 arg0)
        {
            foreach (Delegate d in Snapshot())
                ((UnityAction<T0>)d)(arg0);
        }
    }
}
