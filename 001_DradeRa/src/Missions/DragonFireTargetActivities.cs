namespace DradeRa.Missions
{
    /// <summary>
    /// Canonical activity ids carried by fire targets. Blaze's safe beacon is activity 2, the
    /// "Relight Blaze's safe beacon" step of gale-young-friends.
    /// </summary>
    public static class DragonFireTargetActivities
    {
        public const int Blaze = 2;
    }
}
