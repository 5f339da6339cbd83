/*
 * Imports a save exported from desktop into the player prefs layer on iOS before the first scene
 * loads. ImportRequestedSave reads a JSON Package from persistent data and hands it to Apply.
 * Apply checks it through Validate and IsSaveKey, deletes the removeKeys, writes each typed entry
 * and saves. It then reads every entry back from storage to build a receipt, which is written next
 * to the source file. Validation runs on the whole package before any key is touched, so a
 * rejected entry leaves every stored key unchanged.
 */
using System;
using System.IO;
using System.Linq;
using DradeRa.Persistence;
using UnityEngine;

public static class FantasySaveTransfer
{
    /// <summary>
    /// One typed value: type selects which of intValue, floatValue or stringValue gets written, and
    /// the other two are ignored.
    /// </summary>
    [Serializable] public sealed class Entry
    {
        public string key, type, stringValue;
        public int intValue;
        public float floatValue;
    }

    /// <summary>
    /// Only version 1 is accepted, and removeKeys may be null.
    /// </summary>
    [Serializable] public sealed class Package
    {
        public int version;
        public Entry[] entries;
        public string[] removeKeys;
    }

    /// <summary>
    /// The order matters, because Validate reads Metadata[0] as the active-slot key.
    /// </summary>
    private static readonly string[] Metadata =
    {
        "DradeRa.SaveSlots.Active",
        "DradeRa.SaveSlotsV2.LegacyMigrated",
        "DradeRa.SaveSlotsV2.GaleRenameMigrated"
    };

    /// <summary>
    /// Accepts the three metadata keys, or the prefix plus a slot 0 to 4, a dot and a non-empty
    /// name. "DradeRa.SaveSlotV2.3.Gold" passes; slot 5, or nothing after the dot, fails.
    /// </summary>
    public static bool IsSaveKey(string key)
    {
        if (Metadata.Contains(key)) return true;
        const string prefix = "DradeRa.SaveSlotV2.";
        if (key == null || !key.StartsWith(prefix, StringComparison.Ordinal)) return false;
        string rest = key.Substring(prefix.Length); int dot = rest.IndexOf('.');
        // "DradeRa.SaveSlotV2.-1.Gold" parses slot -1 and fails the range check, while
        // "DradeRa.SaveSlotV2..Gold" fails because dot is 0.
        return dot > 0 && int.TryParse(rest.Substring(0, dot), out int slot) && slot >= 0 && slot < 5 && rest.Length > dot + 1;
    }

    public static void Validate(Package package)
    {
        if (package == null || package.version != 1 || package.entries == null || package.entries.Length == 0)
            throw new InvalidDataException("Unsupported or empty save transfer.");
        // Null entries map to a null key, so two null entries also count as duplicates here,
        // before the loop below rejects them one by one.
        if (package.entries.Select(entry => entry?.key).Distinct().Count() != package.entries.Length) throw new InvalidDataException("Duplicate save transfer key.");
        foreach (Entry entry in package.entries)
        {
            // Type must be exactly one of the three names, compared case-sensitively, and a float
            // value must be finite.
            if (entry == null || !IsSaveKey(entry.key) || (entry.type != "int" && entry.type != "float" && entry.type != "string") || (entry.type == "float" && (float.IsNaN(entry.floatValue) || float.IsInfinity(entry.floatValue))))
                throw new InvalidDataException("Invalid save transfer entry.");
        }
        if (package.removeKeys != null && package.removeKeys.Any(key => !IsSaveKey(key)))
            throw new InvalidDataException("Invalid save transfer removal.");
        Entry active = package.entries.FirstOrDefault(entry => entry.key == Metadata[0]);
        // Every package must carry the active-slot entry as an int from 0 to 4, the same slot
        // range IsSaveKey allows.
        if (active == null || active.type != "int" || active.intValue < 0 || active.intValue >= 5)
            throw new InvalidDataException("Save transfer needs a valid active slot.");
    }

    public static Package Apply(Package package)
    {
        Validate(package);
        // Removals run before writes, so a key listed both here and in entries ends up holding the
        // entry's value.
        if (package.removeKeys != null) foreach (string key in package.removeKeys) SyncedPlayerPrefs.DeleteKey(key);
        foreach (Entry entry in package.entries)
        {
            if (entry.type == "int") SyncedPlayerPrefs.SetInt(entry.key, entry.intValue);
            else if (entry.type == "float") SyncedPlayerPrefs.SetFloat(entry.key, entry.floatValue);
            else SyncedPlayerPrefs.SetString(entry.key, entry.stringValue ?? "");
        }
        SyncedPlayerPrefs.Save();
        // The receipt is read back from storage after Save instead of being copied from the input,
        // and fields that don't match an entry's type are 0 or null.
        return new Package
        {
            version = 1,
            entries = package.entries.Select(entry => new Entry
            {
                key = entry.key,
                type = entry.type,
                intValue = entry.type == "int" ? SyncedPlayerPrefs.GetInt(entry.key, 0) : 0,
                floatValue = entry.type == "float" ? SyncedPlayerPrefs.GetFloat(entry.key, 0) : 0,
                stringValue = entry.type == "string" ? SyncedPlayerPrefs.GetString(entry.key, "") : null
            }).ToArray()
        };
    }

    /// <summary>
    /// Runs before the first scene loads, so imported values are in place before any scene reads
    /// them.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void ImportRequestedSave()
    {
        if (Application.platform != RuntimePlatform.IPhonePlayer) return;
        int commandIndex = Array.IndexOf(Environment.GetCommandLineArgs(), "-fantasyImportSave");
        string request = Path.Combine(Application.persistentDataPath, "desktop-save-transfer.request");
        // Either the command-line flag or the request file triggers the import.
        if (commandIndex < 0 && !File.Exists(request)) return;
        string source = Path.Combine(Application.persistentDataPath, "desktop-save-transfer.json");
        if (!File.Exists(source)) { Debug.LogWarning("SAVE_TRANSFER source absent; no save changed."); return; }
        // An exception from parsing or from Validate stops the method here, and the request and
        // source files stay on disk.
        Package receipt = Apply(JsonUtility.FromJson<Package>(File.ReadAllText(source)));
        string receiptPath = Path.Combine(Application.persistentDataPath, "desktop-save-transfer-receipt.json");
        File.WriteAllText(receiptPath, JsonUtility.ToJson(receipt));
        // Request and source are deleted only after the receipt is written, so the import does not
        // run again on the next launch.
        if (File.Exists(request)) File.Delete(request);
        File.Delete(source);
        Debug.Log($"SAVE_TRANSFER pass=True keys={receipt.entries.Length} beforeSceneLoad=True.");
    }
}
