/*
 * Wraps PlayerPrefs so each save key written outside the editor is recorded with its value type in
 * a JSON inventory under the persistent data folder. The in-memory map is loaded lazily from that
 * file and rewritten whenever a key is new or changes type. Capture combines the inventory with
 * current PlayerPrefs values into a transfer package. ReplaceFromCloud backs up that local
 * package, writes a pending replacement file, applies the incoming package and rebuilds the
 * inventory from it. RecoverPendingReplacement finishes a replacement whose pending file is still
 * on disk.
 */
using DradeRa.Branding;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace DradeRa.Persistence
{
    /// <summary>PlayerPrefs wrapper that records save keys so they can be packaged, backed up and replaced from Cloud Save.</summary>
    public static class SyncedPlayerPrefs
    {
        /// <summary>
        /// Maps each key to its type name; the in-memory inventory that Capture and WriteInventory
        /// read.
        /// </summary>
        static readonly Dictionary<string, string> Types = new Dictionary<string, string>();
        /// <summary>
        /// Set before the file is read, so Load's body runs at most once per session even when no
        /// file exists.
        /// </summary>
        static bool loaded;
        /// <summary>
        /// Names the backup folder only when it parses as a GUID; any other value falls back to
        /// "unlinked".
        /// </summary>
        public static string BackupOwner { get; set; } = "unlinked";
        static string Root => HavenlingsBrand.PersistentDataPath;
        static string InventoryPath => Path.Combine(Root, "save-key-inventory.json");
        public static bool HasInventory => File.Exists(InventoryPath);

        static void Load()
        {
            if (loaded) return;
            loaded = true;
            if (!File.Exists(InventoryPath)) return;
            var package = JsonUtility.FromJson<FantasySaveTransfer.Package>(File.ReadAllText(InventoryPath));
            // Entries whose key fails IsSaveKey or whose type is not int, float or string are
            // dropped without error.
            foreach (var entry in package.entries ?? Array.Empty<FantasySaveTransfer.Entry>())
                if (FantasySaveTransfer.IsSaveKey(entry.key) && new[] { "int", "float", "string" }.Contains(entry.type))
                    Types[entry.key] = entry.type;
        }

        static void Track(string key, string type)
        {
            // Editor writes and non-save keys are never tracked, so they never reach the inventory
            // or a Capture.
            if (Application.isEditor || !FantasySaveTransfer.IsSaveKey(key)) return;
            Load();
            // The file is rewritten only for a new key or a changed type; repeating SetInt on the
            // same key causes no disk write.
            if (!Types.TryGetValue(key, out var existing) || existing != type)
            {
                Types[key] = type;
                WriteInventory();
            }
        }

        public static int GetInt(string key, int fallback = 0) => PlayerPrefs.GetInt(key, fallback);
        public static float GetFloat(string key, float fallback = 0) => PlayerPrefs.GetFloat(key, fallback);
        public static string GetString(string key, string fallback = "") => PlayerPrefs.GetString(key, fallback);
        public static bool HasKey(string key) => PlayerPrefs.HasKey(key);
        public static void SetInt(string key, int value) { PlayerPrefs.SetInt(key, value); Track(key, "int"); }
        public static void SetFloat(string key, float value) { PlayerPrefs.SetFloat(key, value); Track(key, "float"); }
        public static void SetString(string key, string value) { PlayerPrefs.SetString(key, value); Track(key, "string"); }
        /// <summary>
        /// DeleteKey leaves the key in the inventory; Capture then skips it through its HasKey
        /// filter.
        /// </summary>
        public static void DeleteKey(string key) => PlayerPrefs.DeleteKey(key);
        public static void Save() => PlayerPrefs.Save();

        public static void WriteAtomic(string path, string value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The finished text goes to a .tmp sibling first; the target path is touched only by
            // replacing or moving that complete file.
            File.WriteAllText(path + ".tmp", value);
            // File.Replace needs an existing destination and File.Move needs none, hence the
            // branch; a null backup name keeps no copy of the old file.
            if (File.Exists(path)) File.Replace(path + ".tmp", path, null); else File.Move(path + ".tmp", path);
        }

        /// <summary>
        /// Ordinal ordering keeps the entry order in the file independent of dictionary order.
        /// </summary>
        static void WriteInventory() => WriteAtomic(InventoryPath, JsonUtility.ToJson(new FantasySaveTransfer.Package
        {
            version = 1,
            entries = Types.OrderBy(x => x.Key, StringComparer.Ordinal).Select(x => new FantasySaveTransfer.Entry { key = x.Key, type = x.Value }).ToArray()
        }));

        /// <summary>
        /// Merges a validated package's keys into the inventory, overwriting the types of existing
        /// keys; no values are written to PlayerPrefs here.
        /// </summary>
        public static void RegisterInventory(FantasySaveTransfer.Package package)
        {
            FantasySaveTransfer.Validate(package);
            Load();
            foreach (var entry in package.entries) Types[entry.key] = entry.type;
            WriteInventory();
        }

        public static FantasySaveTransfer.Package Capture()
        {
            Load();
            return new FantasySaveTransfer.Package
            {
                version = 1,
                entries = Types.OrderBy(x => x.Key, StringComparer.Ordinal).Where(x => PlayerPrefs.HasKey(x.Key)).Select(x => new FantasySaveTransfer.Entry
                {
                    key = x.Key,
                    type = x.Value,
                    intValue = x.Value == "int" ? PlayerPrefs.GetInt(x.Key) : 0,
                    floatValue = x.Value == "float" ? PlayerPrefs.GetFloat(x.Key) : 0,
                    stringValue = x.Value == "string" ? PlayerPrefs.GetString(x.Key) : null
                }).ToArray()
            };
        }

        public static void ReplaceFromCloud(FantasySaveTransfer.Package package)
        {
            FantasySaveTransfer.Validate(package);
            // The local snapshot is taken and backed up before anything changes, and the pending
            // file is written before applying, so an interrupted apply can be redone.
            var local = Capture();
            var owner = Guid.TryParse(BackupOwner, out _) ? BackupOwner : "unlinked";
            // The file name has seven fractional-second digits of UTC time, so repeated backups
            // get distinct names.
            WriteAtomic(Path.Combine(Root, "CloudSaveBackups", owner, DateTime.UtcNow.ToString("yyyyMMddTHHmmssfffffff") + ".json"), JsonUtility.ToJson(local));
            // removeKeys carries every key tracked before the replacement, alongside the incoming
            // entries.
            var replacement = new FantasySaveTransfer.Package { version = 1, entries = package.entries, removeKeys = Types.Keys.ToArray() };
            WriteAtomic(Path.Combine(Root, "pending-save-replacement.json"), JsonUtility.ToJson(replacement));
            CompleteReplacement(replacement);
        }

        static void CompleteReplacement(FantasySaveTransfer.Package incoming)
        {
            FantasySaveTransfer.Apply(incoming);
            // After Apply, the inventory is rebuilt only from incoming keys, so previously tracked
            // keys missing from the package are dropped.
            Types.Clear();
            foreach (var entry in incoming.entries) Types[entry.key] = entry.type;
            WriteInventory();
            // The pending file is deleted last; if any earlier step throws, it stays for
            // RecoverPendingReplacement to retry.
            File.Delete(Path.Combine(Root, "pending-save-replacement.json"));
        }

        public static void RecoverPendingReplacement()
        {
            var path = Path.Combine(Root, "pending-save-replacement.json");
            // Does nothing when no pending replacement file exists.
            if (File.Exists(path)) CompleteReplacement(JsonUtility.FromJson<FantasySaveTransfer.Package>(File.ReadAllText(path)));
        }
    }
}
