namespace DradeRa.Creatures.Dragonettes
{
    /// <summary>The stage Gale must have reached before a later dragonette may be rescued.</summary>
    public enum GaleRecoveryRequirement
    {
        None,
        Hatchling,
        Young,
        Juvenile,
    }
}
