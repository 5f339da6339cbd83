namespace DradeRa.Creatures.Dragonettes
{
    /// <summary>Personality seeds; Curious is the fallback trait set and the default.</summary>
    public enum DragonetteTemperament
    {
        Curious,
        Shy,
        Bold,
        Sleepy,
        Playful,
        Gentle,
        Watchful,
    }
}
