/*
 * Keeps a serializable record of which of eleven destinations have been discovered, one bit per
 * enum value in a single int, plus a one-way awakened flag. Create makes an empty version-1 record
 * and Discover sets bits. TryRead parses JSON with Unity's JsonUtility and turns a null or empty
 * string into a fresh record. It rejects records whose version is not 1 or whose mask is negative
 * or has bits outside the low eleven.
 */
using System;
using UnityEngine;

namespace DradeRa.Community
{
    public enum RememberedDestination
    {
        Birchrest, Pinewatch, Emberreach, Bamboohush, Lagoonveil,
        Cloudfern, Moonbloom, Rootwater, Emberfruit, Pearlhollow, CrystalCave
    }

    [Serializable]
    public sealed class IslandTravelMemory
    {
        [SerializeField] private int version = -1;
        [SerializeField] private int discovered = -1;
        [SerializeField] private bool awakened;
        public bool Awakened => awakened;
        /// <summary>
        /// Returns true only on the first call that sets the flag; later calls change nothing and
        /// return false.
        /// </summary>
        public bool Awaken() { if (awakened) return false; awakened = true; return true; }
        /// <summary>
        /// Counts set bits for indices 0 to 10; for example, a mask of 0b101 gives 2.
        /// </summary>
        public int Count { get { int n = 0; for (int i = 0; i < 11; i++) if (Has((RememberedDestination)i)) n++; return n; } }
        public bool Has(RememberedDestination island) => Enum.IsDefined(typeof(RememberedDestination), island) && (discovered & (1 << (int)island)) != 0;
        public static IslandTravelMemory Create() => new IslandTravelMemory { version = 1, discovered = 0 };
        public bool Discover(RememberedDestination island)
        {
            if (!Enum.IsDefined(typeof(RememberedDestination), island) || Has(island)) return false;
            discovered |= 1 << (int)island;
            return true;
        }
        public string ToJson() => JsonUtility.ToJson(this);
        public static bool TryRead(string json, out IslandTravelMemory memory)
        {
            memory = null;
            if (string.IsNullOrEmpty(json)) { memory = Create(); return true; }
            try
            {
                var value = JsonUtility.FromJson<IslandTravelMemory>(json);
                // 0x7ff covers bits 0 to 10, one for each enum value, so a value such as 2048 (bit
                // 11) fails and the method returns false with memory left null.
                if (value == null || value.version != 1 || value.discovered < 0 || (value.discovered & ~0x7ff) != 0) return false;
                memory = value;
                return true;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
    }
}
