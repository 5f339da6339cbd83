// Stand-in for the Unity engine: GameObject, holding a Transform and components. Activation runs
// Awake/OnEnable/OnDisable through the PlayerLoopRunner. Written from the callers.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }
    public enum SendMessageOptions { RequireReceiver = 0, DontRequireReceiver = 1 }

    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> m_components = new();
        internal bool m_activeSelf = true;
        internal Scene m_scene;
        Transform m_transform;
        string m_tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, false) { }
        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type t in components) if (!(typeof(Transform).IsAssignableFrom(t) && transform.GetType() == t)) AddComponent(t);
        }
        internal GameObject(string name, bool asset)
        {
            this.name = name;
            m_transform = new Transform();
            m_transform.m_gameObject = this;
            m_components.Add(m_transform);
            // A loaded prefab is an asset: in no scene, never searched and never sent messages.
            m_asset = asset;
            if (asset) return;
            m_scene = SceneManager.SceneForNewObjects();
            PlayerLoopRunner.RegisterGameObject(this);
        }
        internal readonly bool m_asset;

        public Transform transform => m_transform;
        public GameObject gameObject => this;
        /// <summary>
        /// Any value is stored here; Unity's layer setter accepts only 0 to 31 and logs an error
        /// for any other value.
        /// </summary>
        public int layer { get; set; }
        public bool isStatic { get; set; }
        /// <summary>
        /// Any non-empty string becomes the tag in this stub, while Unity throws a UnityException
        /// when the tag is not defined in the project's tag list.
        /// </summary>
        public string tag { get => m_tag; set => m_tag = string.IsNullOrEmpty(value) ? "Untagged" : value; }
        public bool CompareTag(string tag) => m_tag == tag;
        public Scene scene => m_transform.root.gameObject.m_scene;
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => !m_destroyed && m_activeSelf && (m_transform.m_parent == null || m_transform.m_parent.m_gameObject.activeInHierarchy);
        [Obsolete] public bool active { get => activeInHierarchy; set => SetActive(value); }

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            var before = PlayerLoopRunner.ActiveStates(this);
            m_activeSelf = value;
            PlayerLoopRunner.ApplyActivation(before);
        }

        // Runs Awake/OnEnable for a tree made while it could not yet be woken (new, cloned).
        internal void ActivateTree() => PlayerLoopRunner.ApplyActivation(PlayerLoopRunner.ActiveStates(this, assumeInactive: true));

        internal Transform ReplaceTransform(Type type)
        {
            var t = (Transform)Activator.CreateInstance(type, true);
            t.m_gameObject = this;
            t.CopyPoseFrom(m_transform);
            Transform parent = m_transform.m_parent;
            int index = parent != null ? parent.m_children.IndexOf(m_transform) : -1;
            foreach (Transform child in m_transform.m_children) child.m_parent = t;
            t.m_children.AddRange(m_transform.m_children);
            m_transform.m_children.Clear();
            if (parent != null) { parent.m_children[index] = t; t.m_parent = parent; }
            m_components[m_components.IndexOf(m_transform)] = t;
            m_transform.m_destroyed = true;
            m_transform = t;
            return t;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (componentType == null || componentType.IsAbstract || !typeof(Component).IsAssignableFrom(componentType))
            {
                Debug.LogError($"AddComponent asking for invalid type {componentType}");
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(componentType))
                return m_transform.GetType() == componentType ? m_transform : ReplaceTransform(componentType);
            if (Attribute.IsDefined(componentType, typeof(DisallowMultipleComponent), true) && GetComponent(componentType) != null)
            {
                Debug.LogWarning($"The component {componentType.Name} can't be added because {name} already contains the same component.");
                return null;
            }
            foreach (RequireComponent r in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                if (r.m_Type0 != null && GetComponent(r.m_Type0) == null) AddComponent(r.m_Type0);
            var c = (Component)Activator.CreateInstance(componentType, true);
            JsonUtility.FillDefaults(c);
            c.m_gameObject = this;
            m_components.Add(c);
            PlayerLoopRunner.RegisterComponent(c);
            if (activeInHierarchy && !m_asset) PlayerLoopRunner.Wake(c);
            return c;
        }

        /// <summary>
        /// A type argument that is neither a Component nor an interface just gives default here;
        /// Unity throws an ArgumentException for it.
        /// </summary>
        public T GetComponent<T>() { foreach (Component c in m_components) if (!c.m_destroyed && c is T t) return t; return default; }
        public Component GetComponent(Type type) { foreach (Component c in m_components) if (!c.m_destroyed && type.IsInstanceOfType(c)) return c; return null; }
        public Component GetComponent(string type) { foreach (Component c in m_components) if (!c.m_destroyed && c.GetType().Name == type) return c; return null; }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public bool TryGetComponent(Type type, out Component component) { component = GetComponent(type); return component != null; }
        public T[] GetComponents<T>() => m_components.Where(c => !c.m_destroyed).OfType<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
        public Component[] GetComponents(Type type) => m_components.Where(c => !c.m_destroyed && type.IsInstanceOfType(c)).ToArray();

        internal IEnumerable<GameObject> SelfAndDescendants(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (Transform child in m_transform.m_children.ToArray())
                foreach (GameObject go in child.m_gameObject.SelfAndDescendants(includeInactive)) yield return go;
        }
        internal IEnumerable<GameObject> SelfAndAncestors(bool includeInactive)
        {
            for (Transform t = m_transform; t != null; t = t.m_parent)
                if (includeInactive || t.m_gameObject.activeInHierarchy) yield return t.m_gameObject;
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => SelfAndDescendants(includeInactive).Select(g => g.GetComponent<T>()).FirstOrDefault(c => c != null);
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => SelfAndDescendants(includeInactive).Select(g => g.GetComponent(type)).FirstOrDefault(c => c != null);
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => SelfAndDescendants(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => SelfAndDescendants(includeInactive).SelectMany(g => g.GetComponents(type)).ToArray();
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => SelfAndAncestors(includeInactive).Select(g => g.GetComponent<T>()).FirstOrDefault(c => c != null);
        public Component GetComponentInParent(Type type, bool includeInactive = false) => SelfAndAncestors(includeInactive).Select(g => g.GetComponent(type)).FirstOrDefault(c => c != null);
        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) => SelfAndAncestors(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        public void GetComponentsInParent<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInParent<T>(includeInactive)); }

        public void SendMessage(string methodName) => SendMessage(methodName, null, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, object value) => SendMessage(methodName, value, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, SendMessageOptions options) => SendMessage(methodName, null, options);
        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            bool received = false;
            if (activeInHierarchy)
                foreach (Component c in m_components.ToArray())
                    if (c is MonoBehaviour mb && !c.m_destroyed) received |= PlayerLoopRunner.SendMessageTo(mb, methodName, value);
            if (!received && options == SendMessageOptions.RequireReceiver) Debug.LogError($"SendMessage {methodName} has no receiver!");
        }
        public void BroadcastMessage(string methodName, object parameter = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            // The options argument is ignored: each object is sent the message with
            // DontRequireReceiver, so no error is logged when nothing receives it, where Unity
            // with RequireReceiver logs one.
            foreach (GameObject go in SelfAndDescendants(false).ToArray()) go.SendMessage(methodName, parameter, SendMessageOptions.DontRequireReceiver);
        }

        public static GameObject Find(string name)
        {
            if (name != null && name.Contains('/'))
            {
                string[] parts = name.TrimStart('/').Split('/', 2);
                foreach (GameObject root in PlayerLoopRunner.LiveGameObjects())
                    if (root.m_transform.m_parent == null && root.name == parts[0] && root.activeInHierarchy)
                    {
                        Transform hit = parts.Length > 1 ? root.m_transform.Find(parts[1]) : root.m_transform;
                        if (hit != null && hit.gameObject.activeInHierarchy) return hit.gameObject;
                    }
                return null;
            }
            return PlayerLoopRunner.LiveGameObjects().FirstOrDefault(g => g.name == name && g.activeInHierarchy);
        }
        public static GameObject FindWithTag(string tag) => FindGameObjectWithTag(tag);
        /// <summary>
        /// An unknown tag gives null here (and an empty array from FindGameObjectsWithTag), unlike
        /// Unity, which throws a UnityException for a tag that is not defined.
        /// </summary>
        public static GameObject FindGameObjectWithTag(string tag) => PlayerLoopRunner.LiveGameObjects().FirstOrDefault(g => g.m_tag == tag && g.activeInHierarchy);
        public static GameObject[] FindGameObjectsWithTag(string tag) => PlayerLoopRunner.LiveGameObjects().Where(g => g.m_tag == tag && g.activeInHierarchy).ToArray();

        // A primitive holds a mesh filter with its shape's mesh, a mesh renderer and a collider of its shape.
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            Mesh mesh = Mesh.Primitive(type);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                default: go.AddComponent<MeshCollider>().sharedMesh = mesh; break;
            }
            return go;
        }
    }
}
