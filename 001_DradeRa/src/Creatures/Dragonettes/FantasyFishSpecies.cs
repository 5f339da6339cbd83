/// <summary>
/// Catchable fish; every species that is not a guppy is treated as a clownfish.
/// </summary>
public enum FantasyFishSpecies
{
    Clownfish,
    Guppy,
}
