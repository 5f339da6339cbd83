// Stand-in for the Unity engine: UnityAction delegates and UnityEvent (runtime listeners only).
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);
    public delegate void UnityAction<T0, T1, T2, T3>(T0 arg0, T1 arg1, T2 arg2, T3 arg3);

    [Serializable]
    public abstract class UnityEventBase
    {
        internal abstract void Clear();
    }

    [Serializable]
    public class UnityEventBase<TAction> : UnityEventBase where TAction : Delegate
    {
        internal readonly List<TAction> listeners = new();
        /// <summary>
        /// Unity's UnityEvent also offers RemoveListener and RemoveAllListeners; this stub has
        /// neither, so a listener added here stays until the internal Clear runs.
        /// </summary>
        public void AddListener(TAction call) { if (call != null) listeners.Add(call); }
        internal override void Clear() => listeners.Clear();
        internal TAction[] Snapshot() => listeners.ToArray();
    }

    [Serializable]
    public partial class UnityEvent : UnityEventBase<UnityAction>
    {
        public void Invoke() { foreach (UnityAction a in Snapshot()) a(); }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase<UnityAction<T0>>
    {
        public void Invoke(T0 arg0) { foreach (var a in Snapshot()) a(arg0); }
    }

    [Serializable]
    public class UnityEvent<T0, T1> : UnityEventBase<UnityAction<T0, T1>>
    {
        public void Invoke(T0 arg0, T1 arg1) { foreach (var a in Snapshot()) a(arg0, arg1); }
    }

    [Serializable]
    public class UnityEvent<T0, T1, T2> : UnityEventBase<UnityAction<T0, T1, T2>>
    {
        public void Invoke(T0 arg0, T1 arg1, T2 arg2) { foreach (var a in Snapshot()) a(arg0, arg1, arg2); }
    }
}
