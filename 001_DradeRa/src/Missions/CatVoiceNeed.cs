namespace DradeRa.Missions
{
    /// <summary>
    /// Why the cabin cat calls. Each need has its own recording (CatVoices/&lt;need&gt;) and is
    /// used as an index 0-6 into the cat's voice spacing and count slots.
    /// </summary>
    public enum CatVoiceNeed
    {
        Greeting,
        Attention,
        Hunger,
        Contentment,
        Play,
        Caution,
        Distress
    }
}
