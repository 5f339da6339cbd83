namespace DradeRa.Aquatic
{
    /// <summary>Route kinds as the access masks of <see cref="AquaticNavigationMap"/> cells.</summary>
    public static class AquaticNavigation
    {
        public static class RouteKind
        {
            /// <summary>Dry cells a swimmer may cross on a beach trip.</summary>
            public const byte Land = AquaticNavigationMap.TurtleBeach;
        }
    }
}
