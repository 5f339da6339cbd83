namespace DradeRa.Creatures.Dragonettes
{
    /// <summary>Play-space games, in the order the rounds rotate through them.</summary>
    public enum DragonettePlayGame
    {
        Tag,
        HideAndSeek,
        Circle,
        CloseUpMagic,
    }
}
