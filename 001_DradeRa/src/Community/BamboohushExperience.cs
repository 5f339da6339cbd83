namespace DradeRa.Community
{
    /// <summary>The ten island experiences in mission order; receipt i must be experience i.</summary>
    public enum BamboohushExperience
    {
        Invitation = 0,
        Landing = 1,
        FeedingMarks = 2,
        GivingRoom = 3,
        CrossingSurvey = 4,
        PassageCleared = 5,
        CrossingWatched = 6,
        KeeperDiscussion = 7,
        ShadeUsed = 8,
        QuietReturn = 9,
    }
}
