// Stand-in for the Unity engine: Resources and TextAsset. Assets come from the folder `Resources` beside
// the game's assembly (AppContext.BaseDirectory/Resources) when a data file is there: .txt/.json/.bytes
// (and any other file) load as TextAsset; a ScriptableObject type is made with CreateInstance, filled
// from a .json file with JsonUtility.FromJsonOverwrite and given its serializer defaults. Any other asset
// is missing: null, or empty for LoadAll, as Unity answers for a missing asset. A loaded asset is kept and
// given again until PlayerLoopRunner.Reset. Missing art is a blank placeholder: any file asked for as an
// AudioClip, Material or Texture loads as a silent one-second clip, a plain material or a blank texture.
// A prefab (a .json file asked for as a GameObject) is a blank placeholder: a tree of named nodes
// {"name", "components": [engine type names], "position": {x,y,z}, "children": [...]}; a node with a
// renderer shows a unit cube in a plain material. It is an asset in no scene until Instantiate clones it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public partial class TextAsset : Object
    {
        readonly byte[] data;
        public TextAsset() : this("") { }
        public TextAsset(string text) { data = Encoding.UTF8.GetBytes(text ?? ""); }
        internal TextAsset(byte[] bytes) { data = bytes; }
        public string text => Encoding.UTF8.GetString(data);
        public byte[] bytes => data;
        public override string ToString() => text;
    }

    public static class Resources
    {
        static readonly Dictionary<(string, Type), Object> cache = new();
        internal static void ClearCache() => cache.Clear();
        static string Root => Path.Combine(AppContext.BaseDirectory, "Resources");

        static Object FromFile(string file, Type type)
        {
            var key = (Path.GetFullPath(file), type);
            if (cache.TryGetValue(key, out Object hit) && hit) return hit;
            Object made = null;
            string name = Path.GetFileNameWithoutExtension(file);
            bool json = string.Equals(Path.GetExtension(file), ".json", StringComparison.OrdinalIgnoreCase);
            if (typeof(ScriptableObject).IsAssignableFrom(type) && !type.IsAbstract && json)
            {
                ScriptableObject so = ScriptableObject.CreateInstance(type);
                JsonUtility.FromJsonOverwrite(File.ReadAllText(file), so);
                JsonUtility.FillDefaults(so);
                made = so;
            }
            else if (type == typeof(GameObject) && json)
                made = Prefab(JsonDocument.Parse(File.ReadAllText(file)).RootElement, null);
            else if (type.IsAssignableFrom(typeof(TextAsset)))
                made = new TextAsset(File.ReadAllBytes(file));
            else if (type == typeof(AudioClip))
                made = AudioClip.Create(name, 44100, 1, 44100, false);
            else if (type == typeof(Material))
                made = PlainMaterial();
            else if (type == typeof(Texture) || type == typeof(Texture2D))
                made = new Texture2D(1, 1);
            if (made == null) return null;
            made.name = name;
            cache[key] = made;
            return made;
        }

        static GameObject Prefab(JsonElement node, Transform parent)
        {
            var go = new GameObject(node.TryGetProperty("name", out JsonElement n) ? n.GetString() : "GameObject", true);
            if (parent != null) go.transform.SetParentRaw(parent);
            if (node.TryGetProperty("position", out JsonElement p))
                go.transform.localPosition = new Vector3(Axis(p, "x"), Axis(p, "y"), Axis(p, "z"));
            if (node.TryGetProperty("components", out JsonElement components))
                foreach (JsonElement c in components.EnumerateArray())
                {
                    Type type = typeof(Object).Assembly.GetTypes().FirstOrDefault(t => t.Name == c.GetString() && typeof(Component).IsAssignableFrom(t))
                        ?? throw new InvalidDataException($"Prefab component '{c.GetString()}' is no engine component.");
                    Component added = go.GetComponent(type) ?? go.AddComponent(type);
                    if (!(added is MeshRenderer renderer)) continue;
                    (go.GetComponent<MeshFilter>() ?? go.AddComponent<MeshFilter>()).sharedMesh = Mesh.Primitive(PrimitiveType.Cube);
                    renderer.sharedMaterial = PlainMaterial();
                }
            if (node.TryGetProperty("children", out JsonElement children))
                foreach (JsonElement child in children.EnumerateArray()) Prefab(child, go.transform);
            return go;
        }
        static Material PlainMaterial() => new Material(Shader.Find("Universal Render Pipeline/Lit"));
        static float Axis(JsonElement v, string name) => v.TryGetProperty(name, out JsonElement a) ? a.GetSingle() : 0f;

        static IEnumerable<string> Candidates(string path)
        {
            path = (path ?? "").Replace('\\', '/').Trim('/');
            string full = Path.Combine(Root, path);
            string dir = Path.GetDirectoryName(full), stem = Path.GetFileName(full);
            if (!Directory.Exists(dir)) return Enumerable.Empty<string>();
            return Directory.GetFiles(dir).Where(f => Path.GetFileNameWithoutExtension(f) == stem).OrderBy(f => f, StringComparer.Ordinal);
        }

        public static Object Load(string path) => Load(path, typeof(Object));
        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
        public static Object Load(string path, Type systemTypeInstance)
        {
            foreach (string file in Candidates(path))
            {
                Object o = FromFile(file, systemTypeInstance);
                if (o != null) return o;
            }
            return null;
        }

        public static Object[] LoadAll(string path) => LoadAll(path, typeof(Object));
        public static T[] LoadAll<T>(string path) where T : Object => LoadAll(path, typeof(T)).Cast<T>().ToArray();
        public static Object[] LoadAll(string path, Type systemTypeInstance)
        {
            string dir = Path.Combine(Root, (path ?? "").Replace('\\', '/').Trim('/'));
            IEnumerable<string> files = Directory.Exists(dir)
                ? Directory.GetFiles(dir, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal)
                : Candidates(path);
            return files.Select(f => FromFile(f, systemTypeInstance)).Where(o => o != null).ToArray();
        }

        public static T GetBuiltinResource<T>(string path) where T : Object => (T)GetBuiltinResource(typeof(T), path);
        public static Object GetBuiltinResource(Type type, string path)
        {
            var o = (Object)Activator.CreateInstance(type, true);
            o.name = Path.GetFileNameWithoutExtension(path);
            return o;
        }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object => PlayerLoopRunner.Find(typeof(T), true).Cast<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) => PlayerLoopRunner.Find(type, true).ToArray();
        public static AsyncOperation UnloadUnusedAssets()
        {
            var op = new AsyncOperation();
            op.Complete();
            return op;
        }
    }
}
