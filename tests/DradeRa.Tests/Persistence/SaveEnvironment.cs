using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using DradeRa.Persistence;
using UnityEngine;

namespace DradeRa.Tests.Persistence
{
    /// <summary>
    /// A save folder of its own for each test, and a "restart" that drops what a process keeps in
    /// memory (the engine, PlayerPrefs' cache, the save-key inventory) so the files are read again.
    /// </summary>
    static class SaveEnvironment
    {
        public static string Folder { get; private set; }

        /// <summary>An empty save in a new folder (the previous one is deleted), with the engine reset.</summary>
        public static string Fresh()
        {
            if (Folder != null && Directory.Exists(Folder)) Directory.Delete(Folder, true);
            Folder = Path.Combine(Path.GetTempPath(), "dradera-persist-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            System.Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", Folder);
            Restart();
            return Folder;
        }

        /// <summary>Writes PlayerPrefs to disk, then forgets everything held in memory.</summary>
        public static void Restart()
        {
            PlayerPrefs.Save();
            PlayerLoopRunner.Reset();
            DradeRaSave.EndIsolatedContractTest();
            Type synced = typeof(SyncedPlayerPrefs);
            synced.GetField("loaded", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            ((Dictionary<string, string>)synced.GetField("Types", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
            SyncedPlayerPrefs.BackupOwner = "unlinked";
        }

        /// <summary>Runs frames until the condition holds; false when the budget runs out first.</summary>
        public static bool StepUntil(Func<bool> condition, int frames = 600)
        {
            for (int i = 0; i < frames; i++)
            {
                if (condition()) return true;
                PlayerLoopRunner.Step();
            }
            return condition();
        }
    }
}
