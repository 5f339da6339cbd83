// Stand-in for the Unity engine: what a coroutine can yield, and AsyncOperation. The PlayerLoopRunner
// resumes each coroutine when what it waits on is over. Written from the callers.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class YieldInstruction { }

    // A running coroutine: a stack of enumerators (nested IEnumerators run inside their parent).
    public sealed partial class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_owner;
        internal IEnumerator m_root;
        internal string m_method;
        internal readonly Stack<IEnumerator> m_stack = new();
        internal object m_wait;
        internal int m_waitFrame;
        internal double m_waitUntil;
        internal bool m_done;
        internal Coroutine() { }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed partial class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        double until = -1;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (until < 0) until = Time.realtimeSinceStartupAsDouble + waitTime;
                bool waiting = Time.realtimeSinceStartupAsDouble < until;
                if (!waiting) until = -1;
                return waiting;
            }
        }
        public override void Reset() { until = -1; }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitWhile(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => predicate();
    }

    // A load or unload that finishes at the start of a later frame. With allowSceneActivation false a scene
    // load stops at progress 0.9 until it is set true again.
    public partial class AsyncOperation : YieldInstruction
    {
        internal bool m_done;
        internal float m_progress;
        bool allow = true;
        Action<AsyncOperation> completedHandlers;

        public virtual bool isDone => m_done;
        public float progress => m_done ? 1f : m_progress;
        public int priority { get; set; }
        public bool allowSceneActivation { get => allow; set => allow = value; }
        public event Action<AsyncOperation> completed
        {
            add { if (m_done) value?.Invoke(this); else completedHandlers += value; }
            remove { completedHandlers -= value; }
        }

        internal void Complete()
        {
            if (m_done) return;
            m_done = true;
            m_progress = 1f;
            Action<AsyncOperation> handlers = completedHandlers;
            completedHandlers = null;
            try { handlers?.Invoke(this); } catch (Exception e) { Debug.LogException(e); }
        }
    }
}
