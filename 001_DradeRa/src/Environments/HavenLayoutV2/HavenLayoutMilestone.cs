namespace DradeRa.Environments.HavenLayoutV2
{
    /// <summary>
    /// The growth stages HavenLayoutV2Profile keeps a reference image for; Early is the default.
    /// </summary>
    public enum HavenLayoutMilestone
    {
        Early,
        MidStage,
        Mature
    }
}
