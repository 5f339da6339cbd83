namespace DradeRa.Weather
{
    /// <summary>
    /// Three intensities, lightest first; HavenSeasonalSnowSchedule picks one as an index mod 3.
    /// </summary>
    public enum HavenSnowKind
    {
        Light,
        Medium,
        Heavy
    }
}
