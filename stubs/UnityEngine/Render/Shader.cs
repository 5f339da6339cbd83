// Stand-in for the Unity engine: shaders and global shader properties, written from the game's calls.
// No shader program exists here: Find gives a shader of that name for any name (the game builds materials
// from it and reads its name), and the globals are plain dictionaries.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class Shader : Object
    {
        private static readonly Dictionary<string, Shader> byName = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        private static readonly List<string> names = new List<string>();
        private static readonly Dictionary<string, float> globalFloats = new Dictionary<string, float>();
        private static readonly Dictionary<string, Vector4> globalVectors = new Dictionary<string, Vector4>();
        private static readonly Dictionary<string, Texture> globalTextures = new Dictionary<string, Texture>();
        private static readonly Dictionary<string, Vector4[]> globalVectorArrays = new Dictionary<string, Vector4[]>();

        // The common surface properties every shader here answers to, and those set on its materials.
        private static readonly string[] CommonProperties =
        {
            "_Color", "_BaseColor", "_MainTex", "_BaseMap", "_EmissionColor", "_EmissionMap", "_Cutoff", "_Smoothness",
            "_Glossiness", "_Metallic", "_BumpMap", "_BumpScale", "_OcclusionMap", "_Surface", "_Blend", "_SrcBlend",
            "_DstBlend", "_ZWrite", "_Cull", "_AlphaClip", "_QueueOffset",
        };
        private readonly HashSet<string> known = new HashSet<string>(CommonProperties);

        private Shader(string shaderName) { name = shaderName; }

        /// <summary>
        /// Always true here, unlike Unity, where a shader the hardware cannot run reports false.
        /// </summary>
        public bool isSupported => true;

        internal bool Knows(string property) => known.Contains(property);
        internal void Learn(string property) { known.Add(property); }

        public static Shader Find(string shaderName)
        {
            if (shaderName == null) return null;
            // Unlike Unity's Shader.Find, which gives null for a name it cannot find, an unknown
            // name is never refused; a null name still gives null.
            if (!byName.TryGetValue(shaderName, out Shader shader) || shader == null)
            {
                shader = new Shader(shaderName);
                byName[shaderName] = shader;
            }
            return shader;
        }

        // A stable id per property name: names are numbered in the order first asked for.
        public static int PropertyToID(string propertyName)
        {
            propertyName ??= string.Empty;
            if (!ids.TryGetValue(propertyName, out int id))
            {
                id = names.Count + 1;
                ids[propertyName] = id;
                names.Add(propertyName);
            }
            return id;
        }

        internal static string NameOf(int nameID) => nameID >= 1 && nameID <= names.Count ? names[nameID - 1] : "#" + nameID;

        public static void SetGlobalFloat(string propertyName, float value) { globalFloats[propertyName] = value; }
        public static void SetGlobalFloat(int nameID, float value) => SetGlobalFloat(NameOf(nameID), value);
        public static float GetGlobalFloat(string propertyName) => globalFloats.TryGetValue(propertyName, out float v) ? v : 0f;
        public static float GetGlobalFloat(int nameID) => GetGlobalFloat(NameOf(nameID));

        public static void SetGlobalVector(string propertyName, Vector4 value) { globalVectors[propertyName] = value; }
        public static void SetGlobalVector(int nameID, Vector4 value) => SetGlobalVector(NameOf(nameID), value);

        public static void SetGlobalTexture(string propertyName, Texture value) { globalTextures[propertyName] = value; }
        public static void SetGlobalTexture(int nameID, Texture value) => SetGlobalTexture(NameOf(nameID), value);

        public static void SetGlobalVectorArray(string propertyName, Vector4[] values) { globalVectorArrays[propertyName] = (Vector4[])values.Clone(); }
        public static void SetGlobalVectorArray(int nameID, Vector4[] values) => SetGlobalVectorArray(NameOf(nameID), values);
        public static void SetGlobalVectorArray(string propertyName, List<Vector4> values) => SetGlobalVectorArray(propertyName, values.ToArray());
        public static void SetGlobalVectorArray(int nameID, List<Vector4> values) => SetGlobalVectorArray(NameOf(nameID), values.ToArray());
        public static Vector4[] GetGlobalVectorArray(string propertyName) => globalVectorArrays.TryGetValue(propertyName, out Vector4[] v) ? (Vector4[])v.Clone() : null;
        public static Vector4[] GetGlobalVectorArray(int nameID) => GetGlobalVectorArray(NameOf(nameID));
    }

    public sealed partial class ShaderVariantCollection : Object
    {
        /// <summary>
        /// Compiles nothing here, unlike Unity, which prewarms the shader variants in the
        /// collection.
        /// </summary>
        public void WarmUp() { }
    }
}
