/*
 * Holds the shipped product strings and picks the folder used for persistent data. On macOS player
 * or editor, an existing Library/Application Support/ZalreTia/DradeRa folder under the Personal
 * special folder is used; otherwise Unity's Application.persistentDataPath is used.
 */
using System;
using System.IO;
using UnityEngine;

namespace DradeRa.Branding
{
    /// <summary>The shipped identity; the canonical bundle identifier is preserved.</summary>
    public static class HavenlingsBrand
    {
        public const string ProductName = "Havenlings";
        public const string FullTitle = "Havenlings: A New Dawn";
        public const string Subtitle = "A NEW DAWN";
        public const string Tagline = "A wide world. A friend to share it.";
        public const string MacBundleIdentifier = "com.zalretia.dradera";

        /// <summary>
        /// The folder is checked on every read, so the result changes if that folder appears or
        /// disappears while the game runs.
        /// </summary>
        public static string PersistentDataPath =>
            Application.platform is RuntimePlatform.OSXPlayer or RuntimePlatform.OSXEditor
                && Directory.Exists(Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), "Library", "Application Support", "ZalreTia", "DradeRa"))
                    ? Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), "Library", "Application Support", "ZalreTia", "DradeRa")
                    : Application.persistentDataPath;
    }
}
