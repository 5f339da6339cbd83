namespace DradeRa.Community
{
    /// <summary>Stages in breakfast order; the fish is found once the company turns back.</summary>
    public enum HavenDawnBreakfastStage
    {
        None = 0,
        Resting = 1,
        Waking = 2,
        ToBank = 3,
        Watching = 4,
        Returning = 5,
        FishFound = Returning,
        Sharing = 6,
    }
}
