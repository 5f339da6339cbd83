/*
 * Asset holding a version string and an array of island cleanup entries. Both are read-only, and
 * the array is handed out directly, so callers can modify its elements.
 */
using System;
using UnityEngine;

namespace DradeRa.Environments.HavenLayoutV2
{
    public sealed class HavenLayoutV2IslandCleanupManifest : ScriptableObject
    {
        [SerializeField] private string manifestVersion = string.Empty;
        [SerializeField] private HavenLayoutV2IslandCleanupEntry[] entries = Array.Empty<HavenLayoutV2IslandCleanupEntry>();
        public string ManifestVersion => manifestVersion;
        public HavenLayoutV2IslandCleanupEntry[] Entries => entries;
    }
}
