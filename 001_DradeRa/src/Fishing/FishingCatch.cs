using System.Collections.Generic;

namespace DradeRa.Fishing
{
    /// <summary>
    /// The catch art: for each fishing location and fish id ("loc_..." and "fish_..."), its image
    /// paths relative to the Resources folder, the first being the one shown. No catch art ships
    /// in this build, so the table is empty and every lookup misses.
    /// </summary>
    public static class FishingCatch
    {
        public static readonly IReadOnlyDictionary<string, string[]> ImagePaths = new Dictionary<string, string[]>();
    }
}
