namespace DradeRa.Community
{
    /// <summary>None (Unchosen) is the usual outer path.</summary>
    public enum HavenMountainRest
    {
        Unchosen = 0,
        None = Unchosen,
        RockTerrace = 1,
        WarmTerrace = RockTerrace,
        ShadedMeadow = 2,
        TidePool = ShadedMeadow,
    }
}
