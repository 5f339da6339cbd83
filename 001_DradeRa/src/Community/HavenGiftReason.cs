namespace DradeRa.Community
{
    /// <summary>Unknown (0) is a gift with no recorded reason; the chosen reasons are 1 to 4.</summary>
    public enum HavenGiftReason
    {
        Unknown = 0,
        None = Unknown,
        SharedAdventure = 1,
        MusicInTheWind = 2,
        GrowingTogether = 3,
        QuietCompany = 4,
    }
}
