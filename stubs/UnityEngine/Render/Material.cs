// Stand-in for the Unity engine: materials, written from the game's calls. A material keeps its shader,
// properties, keywords and tags in dictionaries and draws nothing.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Material : Object
    {
        private Shader shader_;
        private readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        private readonly Dictionary<string, int> ints = new Dictionary<string, int>();
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, Vector4> vectors = new Dictionary<string, Vector4>();
        private readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        private readonly Dictionary<string, Vector2> offsets = new Dictionary<string, Vector2>();
        private readonly Dictionary<string, Vector2> scales = new Dictionary<string, Vector2>();
        private readonly HashSet<string> keywords = new HashSet<string>();
        private readonly Dictionary<string, string> tags = new Dictionary<string, string>();
        private readonly Dictionary<string, bool> passes = new Dictionary<string, bool>();
        private int renderQueue_ = -1;

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : string.Empty;
        }

        public Material(Material source)
        {
            name = source.name;
            CopyPropertiesFromMaterial(source);
            shader_ = source.shader_;
            renderQueue_ = source.renderQueue_;
        }

        public Shader shader
        {
            get => shader_;
            set => shader_ = value ?? throw new System.ArgumentNullException(nameof(value));
        }

        // -1 means the shader's own queue; a plain geometry queue here.
        public int renderQueue
        {
            get => renderQueue_ >= 0 ? renderQueue_ : 2000;
            set => renderQueue_ = value;
        }

        public string[] shaderKeywords
        {
            get { var list = new List<string>(keywords); list.Sort(System.StringComparer.Ordinal); return list.ToArray(); }
            set { keywords.Clear(); if (value != null) foreach (string keyword in value) keywords.Add(keyword); }
        }

        private string MainColorName => !colors.ContainsKey("_Color") && (colors.ContainsKey("_BaseColor") || IsPipelineShader) ? "_BaseColor" : "_Color";
        private bool IsPipelineShader => shader_ != null && shader_.name.StartsWith("Universal Render Pipeline", System.StringComparison.Ordinal);

        public Color color { get => GetColor(MainColorName); set => SetColor(MainColorName, value); }

        private void Known(string property) { shader_?.Learn(property); }

        /// <summary>
        /// Setting any property teaches it to the shader here, so HasProperty then reports true for
        /// it; Unity's HasProperty reports only properties that the shader declares.
        /// </summary>
        public bool HasProperty(string property) =>
            floats.ContainsKey(property) || ints.ContainsKey(property) || colors.ContainsKey(property) || vectors.ContainsKey(property)
            || textures.ContainsKey(property) || (shader_ != null && shader_.Knows(property));
        public bool HasProperty(int nameID) => HasProperty(Shader.NameOf(nameID));

        public void SetFloat(string property, float value) { floats[property] = value; Known(property); }
        public void SetFloat(int nameID, float value) => SetFloat(Shader.NameOf(nameID), value);
        public float GetFloat(string property) => floats.TryGetValue(property, out float v) ? v : ints.TryGetValue(property, out int i) ? i : 0f;
        public float GetFloat(int nameID) => GetFloat(Shader.NameOf(nameID));

        public void SetInt(string property, int value) { ints[property] = value; floats[property] = value; Known(property); }
        public void SetInt(int nameID, int value) => SetInt(Shader.NameOf(nameID), value);
        public int GetInt(string property) => ints.TryGetValue(property, out int v) ? v : (int)GetFloat(property);
        public int GetInt(int nameID) => GetInt(Shader.NameOf(nameID));

        public void SetColor(string property, Color value) { colors[property] = value; vectors[property] = new Vector4(value.r, value.g, value.b, value.a); Known(property); }
        public void SetColor(int nameID, Color value) => SetColor(Shader.NameOf(nameID), value);
        public Color GetColor(string property) => colors.TryGetValue(property, out Color c) ? c
            : vectors.TryGetValue(property, out Vector4 v) ? new Color(v.x, v.y, v.z, v.w) : (property == "_Color" || property == "_BaseColor" ? Color.white : new Color(0f, 0f, 0f, 0f));
        public Color GetColor(int nameID) => GetColor(Shader.NameOf(nameID));

        public void SetVector(string property, Vector4 value) { vectors[property] = value; colors[property] = new Color(value.x, value.y, value.z, value.w); Known(property); }
        public void SetVector(int nameID, Vector4 value) => SetVector(Shader.NameOf(nameID), value);
        public Vector4 GetVector(string property) => vectors.TryGetValue(property, out Vector4 v) ? v : Vector4.zero;
        public Vector4 GetVector(int nameID) => GetVector(Shader.NameOf(nameID));

        public void SetTexture(string property, Texture value) { textures[property] = value; Known(property); }
        public void SetTexture(int nameID, Texture value) => SetTexture(Shader.NameOf(nameID), value);
        public Texture GetTexture(string property) => textures.TryGetValue(property, out Texture t) ? t : null;
        public Texture GetTexture(int nameID) => GetTexture(Shader.NameOf(nameID));
        public void SetTextureOffset(string property, Vector2 value) { offsets[property] = value; Known(property); }
        public void SetTextureOffset(int nameID, Vector2 value) => SetTextureOffset(Shader.NameOf(nameID), value);
        public Vector2 GetTextureOffset(string property) => offsets.TryGetValue(property, out Vector2 v) ? v : Vector2.zero;
        public Vector2 GetTextureOffset(int nameID) => GetTextureOffset(Shader.NameOf(nameID));
        public void SetTextureScale(string property, Vector2 value) { scales[property] = value; Known(property); }
        public void SetTextureScale(int nameID, Vector2 value) => SetTextureScale(Shader.NameOf(nameID), value);
        public Vector2 GetTextureScale(string property) => scales.TryGetValue(property, out Vector2 v) ? v : Vector2.one;
        public Vector2 GetTextureScale(int nameID) => GetTextureScale(Shader.NameOf(nameID));

        public void EnableKeyword(string keyword) { keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { keywords.Remove(keyword); }
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);

        public void SetOverrideTag(string tag, string value)
        {
            if (string.IsNullOrEmpty(value)) tags.Remove(tag); else tags[tag] = value;
        }

        public string GetTag(string tag, bool searchFallbacks) => GetTag(tag, searchFallbacks, string.Empty);
        /// <summary>
        /// The searchFallbacks argument is ignored, and only tags set by SetOverrideTag are found;
        /// Unity's GetTag also reads the tags declared by the shader.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks, string defaultValue) => tags.TryGetValue(tag, out string value) ? value : defaultValue;

        public void SetShaderPassEnabled(string passName, bool enabled) { passes[passName] = enabled; }
        public bool GetShaderPassEnabled(string passName) => !passes.TryGetValue(passName, out bool enabled) || enabled;

        public void CopyPropertiesFromMaterial(Material source)
        {
            if (source == null) return;
            Copy(source.floats, floats); Copy(source.ints, ints); Copy(source.colors, colors); Copy(source.vectors, vectors);
            Copy(source.textures, textures); Copy(source.offsets, offsets); Copy(source.scales, scales);
            Copy(source.tags, tags); Copy(source.passes, passes);
            keywords.Clear();
            keywords.UnionWith(source.keywords);
        }

        private static void Copy<T>(Dictionary<string, T> from, Dictionary<string, T> to)
        {
            to.Clear();
            foreach (KeyValuePair<string, T> pair in from) to[pair.Key] = pair.Value;
        }
    }

    public sealed partial class MaterialPropertyBlock
    {
        private readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        private readonly Dictionary<string, Vector4> vectors = new Dictionary<string, Vector4>();
        private readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        private readonly Dictionary<string, Vector4[]> vectorArrays = new Dictionary<string, Vector4[]>();
        private readonly Dictionary<string, float[]> floatArrays = new Dictionary<string, float[]>();

        public MaterialPropertyBlock() { }
        internal MaterialPropertyBlock(MaterialPropertyBlock source) { CopyFrom(source); }

        public void Clear()
        {
            floats.Clear(); vectors.Clear(); textures.Clear(); vectorArrays.Clear(); floatArrays.Clear();
        }

        internal void CopyFrom(MaterialPropertyBlock source)
        {
            foreach (var pair in source.floats) floats[pair.Key] = pair.Value;
            foreach (var pair in source.vectors) vectors[pair.Key] = pair.Value;
            foreach (var pair in source.textures) textures[pair.Key] = pair.Value;
            foreach (var pair in source.vectorArrays) vectorArrays[pair.Key] = (Vector4[])pair.Value.Clone();
            foreach (var pair in source.floatArrays) floatArrays[pair.Key] = (float[])pair.Value.Clone();
        }

        public bool HasProperty(string property) => floats.ContainsKey(property) || vectors.ContainsKey(property) || textures.ContainsKey(property);
        public bool HasProperty(int nameID) => HasProperty(Shader.NameOf(nameID));

        public void SetFloat(string property, float value) { floats[property] = value; }
        public void SetFloat(int nameID, float value) => SetFloat(Shader.NameOf(nameID), value);
        public float GetFloat(string property) => floats.TryGetValue(property, out float v) ? v : 0f;
        public float GetFloat(int nameID) => GetFloat(Shader.NameOf(nameID));
        public void SetInt(string property, int value) => SetFloat(property, value);
        public void SetInt(int nameID, int value) => SetFloat(nameID, value);
        public int GetInt(string property) => (int)GetFloat(property);

        public void SetColor(string property, Color value) { vectors[property] = new Vector4(value.r, value.g, value.b, value.a); }
        public void SetColor(int nameID, Color value) => SetColor(Shader.NameOf(nameID), value);
        public Color GetColor(string property) { Vector4 v = GetVector(property); return new Color(v.x, v.y, v.z, v.w); }
        public Color GetColor(int nameID) => GetColor(Shader.NameOf(nameID));

        public void SetVector(string property, Vector4 value) { vectors[property] = value; }
        public void SetVector(int nameID, Vector4 value) => SetVector(Shader.NameOf(nameID), value);
        public Vector4 GetVector(string property) => vectors.TryGetValue(property, out Vector4 v) ? v : Vector4.zero;
        public Vector4 GetVector(int nameID) => GetVector(Shader.NameOf(nameID));

        public void SetTexture(string property, Texture value) { textures[property] = value; }
        public void SetTexture(int nameID, Texture value) => SetTexture(Shader.NameOf(nameID), value);
        public Texture GetTexture(string property) => textures.TryGetValue(property, out Texture t) ? t : null;
        public Texture GetTexture(int nameID) => GetTexture(Shader.NameOf(nameID));
    }
}
