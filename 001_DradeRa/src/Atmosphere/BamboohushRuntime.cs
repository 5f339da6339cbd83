using UnityEngine;

namespace DradeRa.Atmosphere
{
    /// <summary>
    /// Bamboohush runtime diagnostics: each report is one line in the player log.
    /// </summary>
    public static class BamboohushRuntime
    {
        public static void Report(string line) => Debug.Log(line);
    }
}
