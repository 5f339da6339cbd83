namespace DradeRa.Creatures.Dragonettes
{
    /// <summary>Phases of a play game; hide-and-seek runs through all of them in order.</summary>
    public enum DragonettePlayPhase
    {
        GameStarting,
        Counting,
        Searching,
        Celebrating,
    }
}
