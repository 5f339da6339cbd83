// Stand-in for the Unity engine: JsonUtility. Serializes what Unity serializes: public fields and
// [SerializeField] fields (not static, readonly or [NonSerialized]) whose type is a primitive, string,
// enum (as its number), engine struct (Vector3 as {"x":..,"y":..,"z":..}), engine object reference
// ({"instanceID":n}; read also from a Resources path string, as data files under Resources name their
// assets), a [Serializable] class or struct (nested up to 10 deep; a null one is written as a
// fresh instance), or an array / List<T> of those (null written as []). Built on System.Text.Json.
// FillDefaults gives the objects the engine makes the same non-null strings, arrays, lists and classes.
#pragma warning disable SYSLIB0050 // [Serializable] and [NonSerialized] are what Unity's serialization reads
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        const int MaxDepth = 10;
        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new();

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            Type type = obj.GetType();
            if (type.IsPrimitive || type == typeof(string) || type.IsEnum || IsCollection(type)) return "{}";
            using var stream = new MemoryStream();
            using (var w = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = prettyPrint, IndentSize = 4, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
                WriteObject(w, obj, type, 0);
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (typeof(Object).IsAssignableFrom(type))
                throw new ArgumentException($"Cannot deserialize JSON to new instances of type '{type.Name}.'");
            object target = New(type);
            return Overwrite(json, target);
        }
        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (objectToOverwrite == null) throw new ArgumentNullException(nameof(objectToOverwrite));
            if (string.IsNullOrEmpty(json)) return;
            if (objectToOverwrite.GetType().IsValueType) throw new ArgumentException("Cannot deserialize JSON into a value type; box it first.");
            Overwrite(json, objectToOverwrite);
        }

        static object Overwrite(string json, object target)
        {
            JsonDocument doc;
            try { doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true }); }
            catch (JsonException) { throw new ArgumentException("JSON parse error: Invalid value."); }
            using (doc)
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
                return ReadObject(doc.RootElement, target, 0);
            }
        }

        // ---- which fields ---------------------------------------------------------------------------
        static bool IsEngineType(Type t) => t.Assembly == typeof(Object).Assembly;
        static bool IsCollection(Type t) => t.IsArray || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>));
        static Type ElementOf(Type t) => t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];

        static bool IsSerializableValue(Type t)
        {
            if (t.IsPrimitive || t == typeof(string) || t.IsEnum || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsAbstract || t.IsInterface || t.IsPointer || t.ContainsGenericParameters || IsCollection(t) || t == typeof(object)) return false;
            if (IsEngineType(t)) return t.IsValueType || (t.Attributes & TypeAttributes.Serializable) != 0;
            if (t.Namespace != null && t.Namespace.StartsWith("System", StringComparison.Ordinal)) return false;
            return (t.Attributes & TypeAttributes.Serializable) != 0;
        }
        static bool IsSerializableField(Type t) =>
            IsCollection(t) ? (!t.IsArray || t.GetArrayRank() == 1) && !IsCollection(ElementOf(t)) && IsSerializableValue(ElementOf(t)) : IsSerializableValue(t);

        static FieldInfo[] Fields(Type type)
        {
            lock (fieldCache)
            {
                if (fieldCache.TryGetValue(type, out FieldInfo[] cached)) return cached;
                var chain = new List<Type>();
                for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
                {
                    if (IsEngineType(t) && !t.IsValueType && typeof(Object).IsAssignableFrom(t)) break;
                    chain.Insert(0, t);
                }
                var fields = new List<FieldInfo>();
                foreach (Type t in chain)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.IsInitOnly || f.IsLiteral || f.IsNotSerialized) continue;
                        if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), true)) continue;
                        if (IsSerializableField(f.FieldType)) fields.Add(f);
                    }
                return fieldCache[type] = fields.ToArray();
            }
        }

        // What Unity's serializer leaves on an object it makes (AddComponent, CreateInstance, Instantiate, a
        // loaded asset): serialized strings "", arrays and lists empty, [Serializable] class values made, and
        // the same inside those values and their elements; a value the class's initializer set is kept.
        internal static void FillDefaults(object target) => FillFields(target, 0);
        static void FillFields(object target, int depth)
        {
            foreach (FieldInfo f in Fields(target.GetType())) f.SetValue(target, Filled(f.GetValue(target), f.FieldType, depth));
        }
        static object Filled(object v, Type t, int depth)
        {
            if (t == typeof(string)) return v ?? "";
            if (depth >= MaxDepth) return v;
            if (IsCollection(t))
            {
                Type e = ElementOf(t);
                if (v == null) return t.IsArray ? Array.CreateInstance(e, 0) : Activator.CreateInstance(t);
                var items = (IList)v;
                if (!Kept(e)) for (int i = 0; i < items.Count; i++) items[i] = Filled(items[i], e, depth + 1);
                return v;
            }
            if (Kept(t)) return v;
            v ??= New(t);
            FillFields(v, depth + 1);
            return v;
        }

        static bool Kept(Type t) => t.IsPrimitive || t.IsEnum || typeof(Object).IsAssignableFrom(t) || IsEngineType(t);

        static object New(Type t)
        {
            if (t.IsValueType) return Activator.CreateInstance(t);
            if (t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                return Activator.CreateInstance(t, true);
            return RuntimeHelpers.GetUninitializedObject(t);
        }

        // ---- writing --------------------------------------------------------------------------------
        static void WriteObject(Utf8JsonWriter w, object obj, Type type, int depth)
        {
            w.WriteStartObject();
            foreach (FieldInfo f in Fields(type))
            {
                Type ft = f.FieldType;
                if (depth >= MaxDepth && !ft.IsPrimitive && ft != typeof(string) && !ft.IsEnum) continue;
                w.WritePropertyName(f.Name);
                WriteField(w, f.GetValue(obj), ft, depth);
            }
            w.WriteEndObject();
        }

        static void WriteField(Utf8JsonWriter w, object value, Type t, int depth)
        {
            if (IsCollection(t))
            {
                Type e = ElementOf(t);
                w.WriteStartArray();
                if (value is IEnumerable items) foreach (object item in items) WriteValue(w, item, e, depth + 1);
                w.WriteEndArray();
            }
            else WriteValue(w, value, t, depth + 1);
        }

        static void WriteValue(Utf8JsonWriter w, object v, Type t, int depth)
        {
            if (t == typeof(string)) { w.WriteStringValue((string)v ?? ""); return; }
            if (t.IsEnum) { w.WriteNumberValue(Convert.ToInt64(v, CultureInfo.InvariantCulture)); return; }
            switch (v)
            {
                case bool b: w.WriteBooleanValue(b); return;
                case float f: if (float.IsFinite(f)) w.WriteNumberValue(f); else w.WriteStringValue(f.ToString(CultureInfo.InvariantCulture)); return;
                case double d: if (double.IsFinite(d)) w.WriteNumberValue(d); else w.WriteStringValue(d.ToString(CultureInfo.InvariantCulture)); return;
                case ulong ul: w.WriteNumberValue(ul); return;
                case char c: w.WriteNumberValue(c); return;
            }
            if (t.IsPrimitive) { w.WriteNumberValue(Convert.ToInt64(v, CultureInfo.InvariantCulture)); return; }
            if (typeof(Object).IsAssignableFrom(t))
            {
                w.WriteStartObject();
                w.WriteNumber("instanceID", v is Object o && o ? o.GetInstanceID() : 0);
                w.WriteEndObject();
                return;
            }
            WriteObject(w, v ?? New(t), t, depth);
        }

        // ---- reading --------------------------------------------------------------------------------
        static object ReadObject(JsonElement e, object target, int depth)
        {
            Type type = target.GetType();
            foreach (FieldInfo f in Fields(type))
            {
                if (!e.TryGetProperty(f.Name, out JsonElement value)) continue;
                if (depth >= MaxDepth && !f.FieldType.IsPrimitive && f.FieldType != typeof(string) && !f.FieldType.IsEnum) continue;
                if (TryRead(value, f.FieldType, f.GetValue(target), depth, out object result)) f.SetValue(target, result);
            }
            return target;
        }

        static bool TryRead(JsonElement e, Type t, object existing, int depth, out object result)
        {
            result = existing;
            try
            {
                if (IsCollection(t))
                {
                    if (e.ValueKind != JsonValueKind.Array) return false;
                    Type et = ElementOf(t);
                    var items = new List<object>();
                    foreach (JsonElement item in e.EnumerateArray())
                        items.Add(TryRead(item, et, null, depth + 1, out object v) ? v : Default(et));
                    if (t.IsArray)
                    {
                        Array a = Array.CreateInstance(et, items.Count);
                        for (int i = 0; i < items.Count; i++) a.SetValue(items[i], i);
                        result = a;
                    }
                    else
                    {
                        var list = (IList)Activator.CreateInstance(t);
                        foreach (object v in items) list.Add(v);
                        result = list;
                    }
                    return true;
                }
                if (t == typeof(string))
                {
                    if (e.ValueKind == JsonValueKind.String) result = e.GetString();
                    else if (e.ValueKind == JsonValueKind.Number || e.ValueKind == JsonValueKind.True || e.ValueKind == JsonValueKind.False) result = e.GetRawText();
                    else return false;
                    return true;
                }
                if (t == typeof(bool))
                {
                    if (e.ValueKind == JsonValueKind.True || e.ValueKind == JsonValueKind.False) result = e.GetBoolean();
                    else if (e.ValueKind == JsonValueKind.Number) result = e.GetDouble() != 0;
                    else return false;
                    return true;
                }
                if (t.IsEnum || t.IsPrimitive)
                {
                    Type n = t.IsEnum ? Enum.GetUnderlyingType(t) : t;
                    object number;
                    if (e.ValueKind == JsonValueKind.Number)
                        number = n == typeof(float) || n == typeof(double) ? e.GetDouble()
                            : e.TryGetInt64(out long l) ? l : (object)Math.Truncate(e.GetDouble());
                    else if (e.ValueKind == JsonValueKind.String && double.TryParse(e.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed))
                        number = parsed;
                    else return false;
                    object converted = n == typeof(char) ? (char)Convert.ToInt32(number, CultureInfo.InvariantCulture) : Convert.ChangeType(number, n, CultureInfo.InvariantCulture);
                    result = t.IsEnum ? Enum.ToObject(t, converted) : converted;
                    return true;
                }
                if (typeof(Object).IsAssignableFrom(t))
                {
                    // A JSON string is loaded with Resources.Load in this stub; Unity's
                    // JsonUtility restores an object reference only from an {"instanceID":n}
                    // object.
                    if (e.ValueKind == JsonValueKind.String) { result = Resources.Load(e.GetString(), t); return true; }
                    if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty("instanceID", out JsonElement id)) return false;
                    int wanted = id.GetInt32();
                    result = wanted == 0 ? null : PlayerLoopRunner.Find(t, true).FirstOrDefault(o => o.GetInstanceID() == wanted);
                    return true;
                }
                if (e.ValueKind != JsonValueKind.Object) return false;
                result = ReadObject(e, existing ?? New(t), depth + 1);
                return true;
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException || ex is InvalidOperationException || ex is InvalidCastException)
            {
                return false;
            }
        }

        static object Default(Type t) => t == typeof(string) ? "" : t.IsValueType ? Activator.CreateInstance(t) : typeof(Object).IsAssignableFrom(t) ? null : New(t);
    }
}
