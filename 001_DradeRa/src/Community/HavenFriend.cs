namespace DradeRa.Community
{
    /// <summary>
    /// Midnight and the seven Haven friends. Each value is also the friend's bit in company masks
    /// (1 &lt;&lt; (int)friend), so Midnight, the player, is bit 0 and the friends run 1 to 7.
    /// Midnight doubles as the "no friend" value. Every value has one name only: the occasions
    /// record keeps one entry per value of Enum.GetValues and requires exactly eight.
    /// </summary>
    public enum HavenFriend
    {
        Midnight = 0,
        Gale = 1,
        Rosie = 2,
        Glimmer = 3,
        Violet = 4,
        Tide = 5,
        Blaze = 6,
        Fern = 7,
    }
}
