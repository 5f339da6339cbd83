/// <summary>
/// Catchable fish, in the global namespace where its callers name it; every species that is not
/// a guppy is treated as a clownfish.
/// </summary>
public enum FantasyFishSpecies
{
    Clownfish,
    Guppy,
}
