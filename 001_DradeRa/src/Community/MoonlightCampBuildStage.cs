namespace DradeRa.Community
{
    /// <summary>Declared in build order: TryAdvance moves to stage + 1.</summary>
    public enum MoonlightCampBuildStage
    {
        Unstarted = 0,
        SiteChosen = 1,
        ClearingChosen = SiteChosen,
        TimberRaised = 2,
        FrameRaised = TimberRaised,
        Complete = 3,
    }
}
