// Stand-in for the Unity engine: the base of every engine object, with instance ids, Destroy,
// Instantiate, the Find* searches and the "fake null" (a destroyed object compares equal to null
// and converts to false). Written from the callers.
#pragma warning disable SYSLIB0050 // [Serializable] and [NonSerialized] are what Unity's serialization reads
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Gives every engine object an id from a static counter and registers anything that is not a
    /// GameObject or Component with PlayerLoopRunner as an asset. Equality and the bool conversion
    /// treat a destroyed object as null. Destroy queues the object with PlayerLoopRunner, and
    /// DestroyImmediate has it torn down at once. Instantiate rebuilds a hierarchy through
    /// CopyHierarchy, then copies fields with CopyInto and CopyValue, pointing references at the
    /// copies through a map from originals to copies. The Find* methods filter PlayerLoopRunner's
    /// registry.
    /// </summary>
    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61,
    }

    public readonly struct EntityId : IEquatable<EntityId>
    {
        readonly int id;
        internal EntityId(int id) { this.id = id; }
        public bool Equals(EntityId other) => id == other.id;
        public override bool Equals(object obj) => obj is EntityId e && e.id == id;
        public override int GetHashCode() => id;
        public override string ToString() => id.ToString();
        public static bool operator ==(EntityId a, EntityId b) => a.id == b.id;
        public static bool operator !=(EntityId a, EntityId b) => a.id != b.id;
    }

    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }
    public enum FindObjectsInactive { Exclude = 0, Include = 1 }

    public partial class Object
    {
        static int nextId;
        internal int m_id;
        internal bool m_destroyed;
        string m_name = "";

        public Object()
        {
            m_id = ++nextId;
            if (!(this is GameObject) && !(this is Component)) PlayerLoopRunner.RegisterAsset(this);
        }

        public string name
        {
            get => this is Component c && c.m_gameObject != null ? c.m_gameObject.name : m_name;
            set { if (this is Component c && c.m_gameObject != null) c.m_gameObject.name = value; else m_name = value ?? ""; }
        }

        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_id;
        public EntityId GetEntityId() => new EntityId(m_id);
        public override int GetHashCode() => m_id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
        public override string ToString() => m_destroyed ? "null" : $"{name} ({GetType().FullName})";

        static bool IsNull(Object o) => (object)o == null || o.m_destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);

        // Destroy takes effect at the end of the frame (or after t seconds of scaled time).
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            if (obj is Transform) { Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead."); return; }
            PlayerLoopRunner.QueueDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// allowDestroyingAssets is ignored in this stub, so assets are destroyed either way; Unity
        /// refuses to destroy an asset and logs an error unless it is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (IsNull(obj)) return;
            PlayerLoopRunner.DestroyNow(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (!go) return;
            if (go.transform.parent != null) { Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects."); return; }
            go.m_scene = SceneManagement.SceneManager.DontDestroyScene;
        }

        // Instantiate copies a GameObject with its children and components (fields that refer into the
        // copied hierarchy are pointed at the copies), or copies any other object.
        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Instantiate((Object)original, parent, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Instantiate((Object)original, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Instantiate((Object)original, position, rotation, parent);
        public static Object Instantiate(Object original) => Clone(original, null, false, null);
        public static Object Instantiate(Object original, Transform parent) => Clone(original, parent, false, null);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => Clone(original, parent, instantiateInWorldSpace, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Clone(original, null, true, (position, rotation));
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => Clone(original, parent, true, (position, rotation));

        static Object Clone(Object original, Transform parent, bool worldStays, (Vector3 p, Quaternion r)? pose)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject sourceGo = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceGo == null)
            {
                Type type = original.GetType();
                // A public constructor taking the object's own type is called here when one
                // exists, which Unity's Instantiate never does; Unity only copies serialized data.
                ConstructorInfo copy = type.GetConstructor(new[] { type });
                Object made;
                if (copy != null) made = (Object)copy.Invoke(new object[] { original });
                else
                {
                    made = (Object)Activator.CreateInstance(type, true);
                    CopyInto(made, original, null, 0);
                }
                JsonUtility.FillDefaults(made);
                made.name = original.name + "(Clone)";
                if (made is ScriptableObject so) { PlayerLoopRunner.SendToAsset(so, "Awake"); PlayerLoopRunner.SendToAsset(so, "OnEnable"); }
                return made;
            }
            var map = new Dictionary<Object, Object>();
            GameObject clone = CopyHierarchy(sourceGo, map);
            clone.name = sourceGo.name + "(Clone)";
            foreach (var pair in map)
                if (pair.Key is Component c && !(c is Transform)) { CopyInto(pair.Value, c, map, 0); JsonUtility.FillDefaults(pair.Value); }
            if (parent != null) clone.transform.SetParent(parent, worldStays);
            if (pose.HasValue) clone.transform.SetPositionAndRotation(pose.Value.p, pose.Value.r);
            clone.ActivateTree();
            return map[original];
        }

        static GameObject CopyHierarchy(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name, false);
            go.m_activeSelf = source.m_activeSelf;
            go.tag = source.tag; go.layer = source.layer; go.isStatic = source.isStatic; go.hideFlags = source.hideFlags;
            map[source] = go;
            Transform st = source.transform, gt = go.transform;
            if (st.GetType() != gt.GetType()) gt = go.ReplaceTransform(st.GetType());
            gt.CopyPoseFrom(st);
            map[st] = gt;
            foreach (Component c in source.m_components.ToArray())
            {
                if (c is Transform || c.m_destroyed) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.m_gameObject = go;
                go.m_components.Add(copy);
                PlayerLoopRunner.RegisterComponent(copy);
                map[c] = copy;
            }
            foreach (Transform child in st.m_children.ToArray())
                CopyHierarchy(child.gameObject, map).transform.SetParentRaw(gt);
            return go;
        }

        // What Instantiate carries over, as Unity's serialization does: for the game's classes the
        // serialized fields (deep for [Serializable] classes, arrays and lists); for the engine's own
        // classes their whole state. References into the copied hierarchy point at the copies.
        const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        internal static void CopyInto(object dst, object src, Dictionary<Object, Object> map, int depth)
        {
            for (Type t = src.GetType(); t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
            {
                if (t == typeof(Object) || t == typeof(Component) || t == typeof(MonoBehaviour) || t == typeof(ScriptableObject)) continue;
                bool engine = t.Assembly == typeof(Object).Assembly;
                foreach (FieldInfo f in t.GetFields(Declared))
                {
                    if (f.IsLiteral) continue;
                    object v = f.GetValue(src);
                    if (engine) { f.SetValue(dst, v is Object o && map != null && map.TryGetValue(o, out Object mapped) ? mapped : v); continue; }
                    if (f.IsInitOnly || f.IsNotSerialized || (!f.IsPublic && !f.IsDefined(typeof(SerializeField), true))) continue;
                    f.SetValue(dst, CopyValue(v, f.FieldType, map, depth));
                }
            }
        }

        static object CopyValue(object v, Type t, Dictionary<Object, Object> map, int depth)
        {
            if (v == null || t.IsPrimitive || t.IsEnum || v is string) return v;
            if (v is Object o) return map != null && map.TryGetValue(o, out Object mapped) ? mapped : o;
            if (v is Array a && a.Rank == 1)
            {
                Type e = a.GetType().GetElementType();
                Array fresh = Array.CreateInstance(e, a.Length);
                for (int i = 0; i < a.Length; i++) fresh.SetValue(CopyValue(a.GetValue(i), e, map, depth + 1), i);
                return fresh;
            }
            Type vt = v.GetType();
            if (vt.IsGenericType && vt.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type e = vt.GetGenericArguments()[0];
                var fresh = (System.Collections.IList)Activator.CreateInstance(vt);
                foreach (object item in (System.Collections.IList)v) fresh.Add(CopyValue(item, e, map, depth + 1));
                return fresh;
            }
            if (depth < 10 && vt.Assembly != typeof(Object).Assembly && (vt.Attributes & TypeAttributes.Serializable) != 0
                && (vt.IsValueType || vt.GetConstructor(Declared, null, Type.EmptyTypes, null) != null))
            {
                object fresh = Activator.CreateInstance(vt, true);
                CopyInto(fresh, v, map, depth + 1);
                return fresh;
            }
            // Any other value, such as an object of a game class without [Serializable], is shared
            // by reference with the original here. Unity does not serialize such fields, so in
            // Unity the copy keeps whatever its own construction gave them.
            return v;
        }

        // Find* searches every live component (or asset) of a type; interfaces are matched too.
        public static T[] FindObjectsByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => FindObjectsByType<T>(findObjectsInactive, FindObjectsSortMode.None);
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        /// <summary>
        /// sortMode is ignored in this stub: results come in PlayerLoopRunner's registration order.
        /// FindObjectsSortMode.InstanceID, and the FindObjectsOfType overloads that ask for it, do
        /// not sort by instance id as Unity does.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
            => PlayerLoopRunner.Find(typeof(T), findObjectsInactive == FindObjectsInactive.Include).Cast<T>().ToArray();
        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode) => FindObjectsByType(type, FindObjectsInactive.Exclude, sortMode);
        public static Object[] FindObjectsByType(Type type, FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode)
            => PlayerLoopRunner.Find(type, findObjectsInactive == FindObjectsInactive.Include).ToArray();
        public static T FindFirstObjectByType<T>() where T : Object => FindFirstObjectByType<T>(FindObjectsInactive.Exclude);
        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
            => (T)PlayerLoopRunner.Find(typeof(T), findObjectsInactive == FindObjectsInactive.Include).FirstOrDefault();
        public static Object FindFirstObjectByType(Type type) => PlayerLoopRunner.Find(type, false).FirstOrDefault();
        public static Object FindFirstObjectByType(Type type, FindObjectsInactive findObjectsInactive) => PlayerLoopRunner.Find(type, findObjectsInactive == FindObjectsInactive.Include).FirstOrDefault();
        public static T FindAnyObjectByType<T>() where T : Object => FindFirstObjectByType<T>();
        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => FindFirstObjectByType<T>(findObjectsInactive);
        public static Object FindAnyObjectByType(Type type) => FindFirstObjectByType(type);
        public static T FindObjectOfType<T>() where T : Object => FindFirstObjectByType<T>();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => FindFirstObjectByType<T>(includeInactive ? FindObjectsInactive.Include : FindObjectsInactive.Exclude);
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.InstanceID);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => FindObjectsByType<T>(includeInactive ? FindObjectsInactive.Include : FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID);
        public static Object[] FindObjectsOfType(Type type) => FindObjectsByType(type, FindObjectsSortMode.InstanceID);
    }
}
