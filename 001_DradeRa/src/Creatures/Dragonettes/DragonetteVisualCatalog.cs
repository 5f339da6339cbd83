/*
 * Maps a palette and development stage pair to a prefab through a serialized entry array. TryGet
 * searches the array in order, and the editor validation warns when a pair is repeated.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DradeRa.Creatures.Dragonettes
{
    /// <summary>Editor-owned lookup from enum identity to distinct art assets.</summary>
    [CreateAssetMenu(menuName = "DradeRa/Dragonettes/Visual Catalog", fileName = "DragonetteVisualCatalog")]
    public sealed class DragonetteVisualCatalog : ScriptableObject
    {
        [Serializable] public struct Entry
        {
            public DragonettePalette palette;
            public DragonetteDevelopmentStage stage;
            public GameObject prefab;
        }
        [SerializeField] private Entry[] entries = Array.Empty<Entry>();
        public IReadOnlyList<Entry> Entries => entries;
        /// <summary>
        /// Null becomes an empty array so TryGet can always iterate.
        /// </summary>
        public void Configure(Entry[] newEntries) => entries = newEntries ?? Array.Empty<Entry>();
        public bool TryGet(DragonettePalette palette, DragonetteDevelopmentStage stage, out GameObject prefab)
        {
            foreach (Entry entry in entries)
            {
                // The first matching entry with a prefab wins; entries with a null prefab are
                // skipped, so a later duplicate can still match.
                if (entry.palette == palette && entry.stage == stage && entry.prefab != null)
                {
                    prefab = entry.prefab;
                    return true;
                }
            }
            prefab = null;
            return false;
        }
        private void OnValidate()
        {
            HashSet<int> keys = new HashSet<int>();
            foreach (Entry entry in entries)
            {
                // Key is palette × 100 + stage, so palette 2 with stage 3 gives 203; keys stay
                // distinct only while stage values are below 100.
                int key = (int)entry.palette * 100 + (int)entry.stage;
                // Duplicates are only warned about and remain in the array.
                if (!keys.Add(key)) Debug.LogWarning($"Duplicate visual catalogue entry: {entry.palette}/{entry.stage}.", this);
            }
        }
    }
}
