namespace DradeRa.Audio
{
    /// <summary>
    /// Exploration is the fallback state of AdaptiveMusicController.ResolveState and the default.
    /// </summary>
    public enum FantasyMusicState
    {
        Exploration,
        Haven,
        Walking,
        Flight,
        Swimming,
        Night,
        Cave
    }
}
