namespace DradeRa.Creatures.Wildlife
{
    /// <summary>What an ambient animal is doing, as WildlifeDecision chooses it.</summary>
    public enum WildlifeBehaviour
    {
        Idle,
        Flee,
        Observe,
        Rest,
        Forage,
        Explore,
    }
}
