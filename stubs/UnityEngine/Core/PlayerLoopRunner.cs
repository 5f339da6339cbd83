// Stand-in for the Unity engine: the player loop. It keeps every live object and runs the message
// methods found by name (private too) on MonoBehaviours, in [DefaultExecutionOrder] order.
//
// API for the player and for tests:
//   PlayerLoopRunner.Reset()         drops all engine state: objects (OnDisable/OnDestroy run), scenes,
//                                     coroutines, time (back to 0), PlayerPrefs cache (unsaved values are
//                                     lost, as in a crash), Resources cache, Application/SceneManager events,
//                                     the quit request, SceneContents, and the other areas' ResetState
//                                     (Random seed, Physics, Screen/Cursor, InputSystem layouts).
//   PlayerLoopRunner.Step(frames)    runs that many frames (1/60 s each); stops early once Application.Quit
//                                     was called. Returns the number of frames run.
//   PlayerLoopRunner.QuitRequested / ExitCode   set by Application.Quit(code).
//   PlayerLoopRunner.Shutdown()      what Unity does on quit: OnApplicationQuit, Application.quitting,
//                                     PlayerPrefs.Save, then every object destroyed.
//   PlayerLoopRunner.SceneContents   scene name -> builder run each time that scene loads (scenes are empty
//                                     otherwise).
//   PlayerLoopRunner.FixedStep       event raised after each FixedUpdate step (for physics simulation).
//   EngineStartup.Run(gameAssembly)  runs [RuntimeInitializeOnLoadMethod] methods in Unity's order around
//                                     loading the first scene (LoadingScreen).
//
// A frame: scene loads/unloads asked for earlier, Start, FixedUpdate (as many 0.02 s steps as scaled time
// allows) with WaitForFixedUpdate coroutines, Update, NavMeshAgents walking their paths, coroutines, Invoke
// timers, LateUpdate, OnGUI, WaitForEndOfFrame coroutines, then the objects destroyed in the frame go.
// Exceptions thrown by game callbacks are logged and the loop goes on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Keeps lists of game objects, assets and MonoBehaviours, caches each type's message methods
    /// and execution order, and drives them. RunFrame runs the phases in order. Wake, Sleep and
    /// DestroyNow fire Awake, OnEnable, OnDisable and OnDestroy as objects are activated,
    /// deactivated or removed. Coroutines are stacks of enumerators resumed in the fixed, normal or
    /// end-of-frame phase. Ordered re-sorts the MonoBehaviours only when orderDirty is set.
    /// </summary>
    public static class PlayerLoopRunner
    {
        sealed class Messages
        {
            public MethodInfo awake, onEnable, start, fixedUpdate, update, lateUpdate, onGUI, onDisable, onDestroy, onApplicationQuit;
            public int order;
        }

        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Dictionary<Type, Messages> messageCache = new();
        static readonly Dictionary<(Type, string), MethodInfo> methodCache = new();
        static readonly List<GameObject> gameObjects = new();
        static readonly List<Object> assets = new();
        static readonly List<MonoBehaviour> behaviours = new();
        static MonoBehaviour[] ordered = Array.Empty<MonoBehaviour>();
        static bool orderDirty;
        static readonly List<Component> startQueue = new();
        static readonly List<Coroutine> coroutines = new();
        static readonly List<(Object obj, double at)> destroyQueue = new();
        static int fixedSteps;

        public static readonly Dictionary<string, Action<Scene>> SceneContents = new();
        public static event Action FixedStep;
        public static bool QuitRequested { get; private set; }
        public static int ExitCode { get; private set; }

        public static void Reset()
        {
            // OnDestroy may make new objects: a few passes, then whatever is left is dropped as destroyed.
            for (int pass = 0; pass < 3; pass++)
            {
                foreach (GameObject go in gameObjects.ToArray())
                    if (!go.m_destroyed && go.transform.m_parent == null) DestroyNow(go);
                foreach (Object o in assets.ToArray()) if (!o.m_destroyed) DestroyNow(o);
            }
            foreach (GameObject go in gameObjects) { go.m_destroyed = true; foreach (Component c in go.m_components) c.m_destroyed = true; }
            foreach (Object o in assets) o.m_destroyed = true;
            gameObjects.Clear(); assets.Clear(); behaviours.Clear(); startQueue.Clear(); coroutines.Clear(); destroyQueue.Clear();
            ordered = Array.Empty<MonoBehaviour>();
            fixedSteps = 0;
            SceneContents.Clear();
            FixedStep = null;
            QuitRequested = false; ExitCode = 0;
            Time.Reset();
            SceneManager.Reset();
            Application.ResetState();
            Random.ResetState();
            Physics.ResetState();
            Screen.ResetState();
            InputSystem.InputSystem.ResetState();
            PlayerPrefs.DropCache();
            Resources.ClearCache();
        }

        internal static void RequestQuit(int code)
        {
            if (QuitRequested) return;
            QuitRequested = true;
            ExitCode = code;
        }

        public static void Shutdown()
        {
            foreach (MonoBehaviour mb in Ordered()) if (Alive(mb) && mb.m_awoken) Call(mb, Of(mb).onApplicationQuit);
            try { Application.RaiseQuitting(); } catch (Exception e) { Debug.LogException(e); }
            PlayerPrefs.Save();
            foreach (GameObject go in gameObjects.ToArray())
                if (!go.m_destroyed && go.transform.m_parent == null) DestroyNow(go);
        }

        // ---- registry -------------------------------------------------------------------------------
        internal static void RegisterGameObject(GameObject go) => gameObjects.Add(go);
        internal static void RegisterAsset(Object o) => assets.Add(o);
        internal static void RegisterComponent(Component c)
        {
            if (c is MonoBehaviour mb) { behaviours.Add(mb); orderDirty = true; }
        }
        internal static IEnumerable<GameObject> LiveGameObjects() => gameObjects.Where(g => !g.m_destroyed).ToArray();

        internal static IEnumerable<Object> Find(Type type, bool includeInactive)
        {
            bool inScenes = type.IsAssignableFrom(typeof(GameObject)) || !typeof(Object).IsAssignableFrom(type) || typeof(Component).IsAssignableFrom(type);
            if (inScenes)
                foreach (GameObject go in gameObjects.ToArray())
                {
                    if (go.m_destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                    if (type.IsInstanceOfType(go)) yield return go;
                    foreach (Component c in go.m_components.ToArray())
                        if (!c.m_destroyed && type.IsInstanceOfType(c)) yield return c;
                }
            if (typeof(Component).IsAssignableFrom(type) || type == typeof(GameObject)) yield break;
            foreach (Object o in assets.ToArray())
                if (!o.m_destroyed && type.IsInstanceOfType(o)) yield return o;
        }

        internal static IEnumerable<Type> SafeTypes(Assembly a)
        {
            try { return a.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        static bool Alive(Component c) => !c.m_destroyed && c.m_gameObject != null && !c.m_gameObject.m_destroyed;

        static Messages Of(Component c)
        {
            Type type = c.GetType();
            if (messageCache.TryGetValue(type, out Messages m)) return m;
            m = new Messages();
            if (c is MonoBehaviour)
            {
                m.awake = Message(type, "Awake"); m.onEnable = Message(type, "OnEnable"); m.start = Message(type, "Start");
                m.fixedUpdate = Message(type, "FixedUpdate"); m.update = Message(type, "Update"); m.lateUpdate = Message(type, "LateUpdate");
                m.onGUI = Message(type, "OnGUI"); m.onDisable = Message(type, "OnDisable"); m.onDestroy = Message(type, "OnDestroy");
                m.onApplicationQuit = Message(type, "OnApplicationQuit");
            }
            m.order = type.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            return messageCache[type] = m;
        }

        static MethodInfo Message(Type type, string name)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (MethodInfo mi in t.GetMethods(Any))
                    if (mi.Name == name && mi.GetParameters().Length == 0 && !mi.IsGenericMethodDefinition) return mi;
            return null;
        }

        internal static MethodInfo FindMethod(Type type, string name)
        {
            if (methodCache.TryGetValue((type, name), out MethodInfo found)) return found;
            for (Type t = type; t != null && found == null; t = t.BaseType)
                found = t.GetMethods(Any).Where(mi => mi.Name == name && mi.GetParameters().Length <= 1 && !mi.IsGenericMethodDefinition)
                    .OrderBy(mi => mi.GetParameters().Length).FirstOrDefault();
            return methodCache[(type, name)] = found;
        }

        static object Call(object target, MethodInfo m, object[] args = null)
        {
            if (m == null) return null;
            try { return m.Invoke(target, BindingFlags.DoNotWrapExceptions, null, args, null); }
            catch (Exception e) { Debug.LogException(e); return null; }
        }

        internal static bool SendMessageTo(MonoBehaviour mb, string name, object value)
        {
            MethodInfo m = FindMethod(mb.GetType(), name);
            if (m == null) return false;
            object result = Call(mb, m, m.GetParameters().Length == 1 ? new[] { value } : null);
            if (result is IEnumerator routine && mb.m_gameObject.activeInHierarchy) StartCoroutine(mb, routine, name);
            return true;
        }

        internal static void SendToAsset(ScriptableObject so, string name)
        {
            for (Type t = so.GetType(); t != null && t != typeof(ScriptableObject); t = t.BaseType)
            {
                MethodInfo m = t.GetMethods(Any).FirstOrDefault(mi => mi.Name == name && mi.GetParameters().Length == 0);
                if (m != null) { Call(so, m); return; }
            }
        }

        // ---- lifecycle ------------------------------------------------------------------------------
        internal static void Wake(Component c)
        {
            if (!Alive(c)) return;
            Messages m = Of(c);
            if (!c.m_awoken)
            {
                c.m_awoken = true;
                Call(c, m.awake);
                if (!Alive(c) || !c.m_gameObject.activeInHierarchy) return;
            }
            bool enabled = !(c is Behaviour b) || b.m_enabled;
            if (enabled && !c.m_enableCalled)
            {
                c.m_enableCalled = true;
                Call(c, m.onEnable);
            }
            if (!c.m_started && !c.m_startQueued && c is MonoBehaviour) { c.m_startQueued = true; startQueue.Add(c); }
        }

        static void Sleep(Component c)
        {
            if (c is MonoBehaviour mb) StopCoroutines(mb, _ => true);
            if (!c.m_enableCalled) return;
            c.m_enableCalled = false;
            Call(c, Of(c).onDisable);
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (!Alive(b) || !b.m_gameObject.activeInHierarchy) return;
            if (b.m_enabled) Wake(b);
            else if (b.m_enableCalled) { b.m_enableCalled = false; Call(b, Of(b).onDisable); }
        }

        internal static List<(GameObject go, bool was)> ActiveStates(GameObject root, bool assumeInactive = false)
        {
            var list = new List<(GameObject, bool)>();
            foreach (GameObject go in root.SelfAndDescendants(true)) list.Add((go, !assumeInactive && go.activeInHierarchy));
            return list;
        }

        internal static void ApplyActivation(List<(GameObject go, bool was)> before)
        {
            foreach ((GameObject go, bool was) in before)
            {
                if (go.m_destroyed) continue;
                bool now = go.activeInHierarchy;
                if (now && !was) { foreach (Component c in go.m_components.ToArray()) if (go.activeInHierarchy) Wake(c); }
                else if (was && !now) foreach (Component c in go.m_components.ToArray()) Sleep(c);
            }
        }

        internal static void QueueDestroy(Object obj, float delay) => destroyQueue.Add((obj, Time.timeAsDouble + Math.Max(0f, delay)));

        internal static void DestroyNow(Object obj)
        {
            if (obj.m_destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    GameObject[] tree = go.SelfAndDescendants(true).ToArray();
                    foreach (GameObject g in tree) foreach (Component c in g.m_components.ToArray()) if (!c.m_destroyed) Sleep(c);
                    foreach (GameObject g in tree)
                        foreach (Component c in g.m_components.ToArray())
                            if (!c.m_destroyed && c.m_awoken) Call(c, Of(c).onDestroy);
                    go.transform.SetParentRaw(null);
                    foreach (GameObject g in tree)
                    {
                        foreach (Component c in g.m_components) { c.m_destroyed = true; if (c is MonoBehaviour mb) mb.m_invokes.Clear(); }
                        g.m_destroyed = true;
                    }
                    break;
                case Component c:
                    if (c is Transform) return;
                    Sleep(c);
                    if (c.m_awoken) Call(c, Of(c).onDestroy);
                    c.m_destroyed = true;
                    c.m_gameObject?.m_components.Remove(c);
                    if (c is MonoBehaviour m) { m.m_invokes.Clear(); StopCoroutines(m, _ => true); }
                    break;
                case ScriptableObject so:
                    SendToAsset(so, "OnDisable");
                    SendToAsset(so, "OnDestroy");
                    so.m_destroyed = true;
                    break;
                default:
                    obj.m_destroyed = true;
                    break;
            }
        }

        // ---- coroutines -----------------------------------------------------------------------------
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine, string method)
        {
            var co = new Coroutine { m_owner = owner, m_root = routine, m_method = method };
            co.m_stack.Push(routine);
            coroutines.Add(co);
            Advance(co);
            return co;
        }

        internal static void StopCoroutines(MonoBehaviour owner, Func<Coroutine, bool> which)
        {
            foreach (Coroutine co in coroutines)
                if (co.m_owner == (object)owner && !co.m_done && which(co)) co.m_done = true;
        }

        static void Advance(Coroutine co)
        {
            while (!co.m_done)
            {
                IEnumerator top = co.m_stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); co.m_done = true; return; }
                if (co.m_done) return;
                if (!moved)
                {
                    co.m_stack.Pop();
                    if (co.m_stack.Count == 0) { co.m_done = true; return; }
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested) { co.m_stack.Push(nested); continue; }
                co.m_wait = y;
                co.m_waitFrame = y is WaitForFixedUpdate ? fixedSteps : Time.frameCount;
                if (y is WaitForSeconds w) co.m_waitUntil = Time.timeAsDouble + w.m_Seconds;
                return;
            }
        }

        enum Phase { Fixed, Normal, EndOfFrame }

        static bool Ready(Coroutine co, Phase phase)
        {
            switch (co.m_wait)
            {
                case WaitForFixedUpdate: return phase == Phase.Fixed && fixedSteps > co.m_waitFrame;
                case WaitForEndOfFrame: return phase == Phase.EndOfFrame;
            }
            if (phase != Phase.Normal || Time.frameCount <= co.m_waitFrame) return false;
            switch (co.m_wait)
            {
                case WaitForSeconds: return Time.timeAsDouble >= co.m_waitUntil;
                case Coroutine other: return other.m_done;
                case AsyncOperation op: return op.isDone;
                default: return true;
            }
        }

        static void ResumeCoroutines(Phase phase)
        {
            foreach (Coroutine co in coroutines.ToArray())
            {
                if (co.m_done) continue;
                if (!Alive(co.m_owner) || !co.m_owner.m_gameObject.activeInHierarchy) { co.m_done = true; continue; }
                if (Ready(co, phase)) Advance(co);
            }
        }

        // ---- the frame ------------------------------------------------------------------------------
        static MonoBehaviour[] Ordered()
        {
            if (orderDirty)
            {
                behaviours.RemoveAll(b => b.m_destroyed);
                ordered = behaviours.OrderBy(b => Of(b).order).ToArray();
                orderDirty = false;
            }
            return ordered;
        }

        static void RunStarts()
        {
            if (startQueue.Count == 0) return;
            foreach (Component c in startQueue.ToArray().OrderBy(c => Of(c).order))
            {
                if (c.m_destroyed) { startQueue.Remove(c); continue; }
                if (!c.m_enableCalled || c.m_started) continue;
                startQueue.Remove(c);
                c.m_started = true;
                c.m_startQueued = false;
                object result = Call(c, Of(c).start);
                if (result is IEnumerator routine && c is MonoBehaviour mb && Alive(mb) && mb.m_gameObject.activeInHierarchy)
                    StartCoroutine(mb, routine, "Start");
            }
        }

        static void RunMessage(Func<Messages, MethodInfo> pick)
        {
            foreach (MonoBehaviour mb in Ordered())
            {
                MethodInfo m = pick(Of(mb));
                if (m != null && mb.m_started && mb.m_enableCalled && Alive(mb)) Call(mb, m);
            }
        }

        static void RunInvokes()
        {
            foreach (MonoBehaviour mb in Ordered())
            {
                if (mb.m_invokes.Count == 0 || !Alive(mb)) continue;
                foreach (MonoBehaviour.Invocation inv in mb.m_invokes.ToArray())
                {
                    if (inv.at > Time.timeAsDouble || !mb.m_invokes.Contains(inv)) continue;
                    if (inv.repeat > 0f) inv.at += inv.repeat; else mb.m_invokes.Remove(inv);
                    Call(mb, FindMethod(mb.GetType(), inv.method));
                }
            }
        }

        static void RunFrame()
        {
            Time.Advance();
            SceneManager.ProcessPending();
            RunStarts();
            while (Time.s_fixedTime + Time.fixedDeltaTime <= Time.s_time + 1e-9 && Time.fixedDeltaTime > 0f)
            {
                Time.s_fixedTime += Time.fixedDeltaTime;
                Time.s_inFixed = true;
                try
                {
                    RunMessage(m => m.fixedUpdate);
                    Physics.Step(Time.fixedDeltaTime);
                    try { FixedStep?.Invoke(); } catch (Exception e) { Debug.LogException(e); }
                    fixedSteps++;
                    ResumeCoroutines(Phase.Fixed);
                }
                finally { Time.s_inFixed = false; }
            }
            RunStarts();
            RunMessage(m => m.update);
            AI.NavMeshAgent.StepAll(Time.deltaTime);
            ResumeCoroutines(Phase.Normal);
            RunInvokes();
            RunMessage(m => m.lateUpdate);
            // OnGUI runs once per frame here, with no GUI event, while Unity calls it once for
            // each GUI event, with at least a layout pass and a repaint pass each frame.
            RunMessage(m => m.onGUI);
            ResumeCoroutines(Phase.EndOfFrame);

            if (destroyQueue.Count > 0)
            {
                var due = destroyQueue.Where(d => d.at <= Time.timeAsDouble).ToArray();
                destroyQueue.RemoveAll(d => d.at <= Time.timeAsDouble);
                foreach (var d in due) DestroyNow(d.obj);
            }
            coroutines.RemoveAll(c => c.m_done);
            if (gameObjects.Count > 0 && Time.frameCount % 60 == 0)
            {
                gameObjects.RemoveAll(g => g.m_destroyed);
                assets.RemoveAll(a => a.m_destroyed);
                orderDirty = true;
            }
            if (behaviours.Count != ordered.Length) orderDirty = true;
        }

        public static int Step(int frames = 1)
        {
            int run = 0;
            for (; run < frames && !QuitRequested; run++) RunFrame();
            return run;
        }
    }
}
