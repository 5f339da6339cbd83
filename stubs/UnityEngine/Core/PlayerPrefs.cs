// Stand-in for the Unity engine: PlayerPrefs, kept in memory and written by Save (and on quit) to
// PlayerPrefs.json under Application.persistentDataPath; read again from that file when the path changes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        static readonly object gate = new();
        static Dictionary<string, object> values;
        static string loadedFrom;

        /// <summary>
        /// Unlike Unity, which keeps PlayerPrefs in the Windows registry, a macOS plist or a
        /// per-user preferences file outside persistentDataPath, this stub keeps them in one JSON
        /// file under persistentDataPath, so removing that folder also clears them.
        /// </summary>
        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        internal static void DropCache() { lock (gate) { values = null; loadedFrom = null; } }

        static Dictionary<string, object> Values()
        {
            string file = FilePath;
            if (values != null && loadedFrom == file) return values;
            values = new Dictionary<string, object>();
            loadedFrom = file;
            if (!File.Exists(file)) return values;
            try
            {
                using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(file));
                foreach (JsonProperty p in doc.RootElement.EnumerateObject())
                    foreach (JsonProperty v in p.Value.EnumerateObject())
                        values[p.Name] = v.Name switch { "i" => v.Value.GetInt32(), "f" => v.Value.GetSingle(), "fs" => float.Parse(v.Value.GetString(), CultureInfo.InvariantCulture), _ => (object)v.Value.GetString() };
            }
            catch (Exception e) { Debug.LogWarning("PlayerPrefs file could not be read: " + e.Message); }
            return values;
        }

        static T Get<T>(string key, T defaultValue) { lock (gate) return Values().TryGetValue(key, out object v) && v is T t ? t : defaultValue; }
        static void Set(string key, object value) { lock (gate) Values()[key] = value; }

        public static int GetInt(string key) => Get(key, 0);
        public static int GetInt(string key, int defaultValue) => Get(key, defaultValue);
        public static float GetFloat(string key) => Get(key, 0f);
        public static float GetFloat(string key, float defaultValue) => Get(key, defaultValue);
        public static string GetString(string key) => Get(key, "");
        public static string GetString(string key, string defaultValue) => Get(key, defaultValue);
        public static void SetInt(string key, int value) => Set(key, value);
        public static void SetFloat(string key, float value) => Set(key, value);
        public static void SetString(string key, string value) => Set(key, value ?? "");
        public static bool HasKey(string key) { lock (gate) return Values().ContainsKey(key); }
        public static void DeleteKey(string key) { lock (gate) Values().Remove(key); }

        public static void Save()
        {
            lock (gate)
            {
                Dictionary<string, object> all = Values();
                using var stream = new MemoryStream();
                using (var w = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
                {
                    w.WriteStartObject();
                    foreach (var pair in all)
                    {
                        w.WriteStartObject(pair.Key);
                        switch (pair.Value)
                        {
                            case int i: w.WriteNumber("i", i); break;
                            case float f when float.IsFinite(f): w.WriteNumber("f", f); break;
                            case float f: w.WriteString("fs", f.ToString(CultureInfo.InvariantCulture)); break;
                            default: w.WriteString("s", (string)pair.Value); break;
                        }
                        w.WriteEndObject();
                    }
                    w.WriteEndObject();
                }
                string tmp = loadedFrom + ".tmp";
                File.WriteAllBytes(tmp, stream.ToArray());
                File.Move(tmp, loadedFrom, true);
            }
        }
    }
}
