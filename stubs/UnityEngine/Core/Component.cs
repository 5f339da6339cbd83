// Stand-in for the Unity engine: Component, Behaviour, MonoBehaviour and ScriptableObject. The message
// methods (Awake, Start, Update ...) are found and called by the PlayerLoopRunner. Written from the callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public partial class Component : Object
    {
        internal GameObject m_gameObject;
        internal bool m_awoken, m_enableCalled, m_started, m_startQueued;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;
        public string tag { get => m_gameObject.tag; set => m_gameObject.tag = value; }
        public bool CompareTag(string tag) => m_gameObject.CompareTag(tag);

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public Component GetComponent(string type) => m_gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_gameObject.TryGetComponent(out component);
        public bool TryGetComponent(Type type, out Component component) => m_gameObject.TryGetComponent(type, out component);
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => m_gameObject.GetComponents(results);
        public Component[] GetComponents(Type type) => m_gameObject.GetComponents(type);
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => m_gameObject.GetComponentInChildren(type, includeInactive);
        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => m_gameObject.GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_gameObject.GetComponentsInChildren(includeInactive, results);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => m_gameObject.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => m_gameObject.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type type, bool includeInactive = false) => m_gameObject.GetComponentInParent(type, includeInactive);
        public T[] GetComponentsInParent<T>() => m_gameObject.GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) => m_gameObject.GetComponentsInParent<T>(includeInactive);
        public void SendMessage(string methodName) => m_gameObject.SendMessage(methodName);
        public void SendMessage(string methodName, object value) => m_gameObject.SendMessage(methodName, value);
        public void SendMessage(string methodName, object value, SendMessageOptions options) => m_gameObject.SendMessage(methodName, value, options);
        public void SendMessage(string methodName, SendMessageOptions options) => m_gameObject.SendMessage(methodName, options);
        public void BroadcastMessage(string methodName, object parameter = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) => m_gameObject.BroadcastMessage(methodName, parameter, options);
    }

    public partial class Behaviour : Component
    {
        internal bool m_enabled = true;

        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                PlayerLoopRunner.EnabledChanged(this);
            }
        }
        public bool isActiveAndEnabled => m_enabled && m_enableCalled && !m_destroyed && m_gameObject != null && m_gameObject.activeInHierarchy;
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal sealed class Invocation { public string method; public float at; public float repeat; }
        internal List<Invocation> m_invokes = new();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_gameObject == null || !m_gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
                return null;
            }
            return PlayerLoopRunner.StartCoroutine(this, routine, null);
        }
        public Coroutine StartCoroutine(string methodName) => StartCoroutine(methodName, null);
        public Coroutine StartCoroutine(string methodName, object value)
        {
            MethodInfo m = PlayerLoopRunner.FindMethod(GetType(), methodName);
            if (m == null || !typeof(IEnumerator).IsAssignableFrom(m.ReturnType)) { Debug.LogError($"Coroutine '{methodName}' couldn't be started!"); return null; }
            var routine = (IEnumerator)m.Invoke(this, m.GetParameters().Length == 1 ? new[] { value } : null);
            if (m_gameObject == null || !m_gameObject.activeInHierarchy) { Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!"); return null; }
            return PlayerLoopRunner.StartCoroutine(this, routine, methodName);
        }
        public void StopCoroutine(Coroutine routine) => PlayerLoopRunner.StopCoroutines(this, c => c == routine);
        public void StopCoroutine(IEnumerator routine) => PlayerLoopRunner.StopCoroutines(this, c => c.m_root == routine);
        public void StopCoroutine(string methodName) => PlayerLoopRunner.StopCoroutines(this, c => c.m_method == methodName);
        public void StopAllCoroutines() => PlayerLoopRunner.StopCoroutines(this, c => true);

        // Invoke: the named method runs after `time` seconds of scaled time (repeating when asked).
        public void Invoke(string methodName, float time) => InvokeRepeating(methodName, time, 0f);
        public void InvokeRepeating(string methodName, float time, float repeatRate)
        {
            if (PlayerLoopRunner.FindMethod(GetType(), methodName) == null)
            {
                Debug.LogError($"Trying to Invoke method: {GetType().Name}.{methodName} couldn't be called.");
                return;
            }
            m_invokes.Add(new Invocation { method = methodName, at = Time.time + Math.Max(0f, time), repeat = repeatRate });
        }
        public void CancelInvoke() => m_invokes.Clear();
        public void CancelInvoke(string methodName) => m_invokes.RemoveAll(i => i.method == methodName);
        public bool IsInvoking() => m_invokes.Count > 0;
        public bool IsInvoking(string methodName) => m_invokes.Exists(i => i.method == methodName);
    }

    public partial class ScriptableObject : Object
    {
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            JsonUtility.FillDefaults(so);
            so.name = "";
            PlayerLoopRunner.SendToAsset(so, "Awake");
            PlayerLoopRunner.SendToAsset(so, "OnEnable");
            return so;
        }
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        /// <summary>
        /// The first type with that simple name in any loaded assembly wins; when none matches,
        /// null comes back without the error Unity logs.
        /// </summary>
        public static ScriptableObject CreateInstance(string className)
        {
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                foreach (Type t in PlayerLoopRunner.SafeTypes(a))
                    if (t.Name == className && typeof(ScriptableObject).IsAssignableFrom(t)) return CreateInstance(t);
            return null;
        }
    }
}
