namespace DradeRa.Calendar
{
    /// <summary>
    /// The four seasons in calendar order; HavenDate casts the season index of the year to it.
    /// </summary>
    public enum HavenSeason
    {
        Spring,
        Summer,
        Autumn,
        Winter
    }
}
