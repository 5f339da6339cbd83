namespace DradeRa.Community
{
    /// <summary>Topic n is stored in bit n-1 of the heard-topics mask; each friend tells topic (int)friend.</summary>
    public enum HavenCampfireTopic
    {
        None = 0,
        SkyRoutes = 1,
        Windflowers = 2,
        IslandMarks = 3,
        MakingTogether = 4,
        ShoreTreasures = 5,
        WarmMountain = 6,
        HomeStories = 7,
    }
}
