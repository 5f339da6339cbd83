using System.Collections.Generic;

namespace DradeRa.Water
{
    /// <summary>
    /// Registry of the enabled freshwater optics regions; each region adds itself in OnEnable and
    /// removes itself in OnDisable.
    /// </summary>
    public static class FreshwaterOpticsRegions
    {
        private static readonly List<IFreshwaterOpticsRegion> regions = new List<IFreshwaterOpticsRegion>();

        public static void Register(IFreshwaterOpticsRegion region)
        {
            if (region != null && !regions.Contains(region)) regions.Add(region);
        }

        public static void Unregister(IFreshwaterOpticsRegion region)
        {
            regions.Remove(region);
        }
    }
}
