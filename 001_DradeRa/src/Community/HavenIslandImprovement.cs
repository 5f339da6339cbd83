namespace DradeRa.Community
{
    /// <summary>Values index the restoration sites' prop points and artwork (0 to 2).</summary>
    public enum HavenIslandImprovement
    {
        Wildlife = 0,
        Picnic = 1,
        QuietRest = 2,
    }
}
