/*
 * Two bird species as an enum: Swallow is 0, Seagull 1.
 */
namespace DradeRa.Creatures.Birds
{
    public enum BirdSpecies
    {
        Swallow,
        Seagull,
    }
}
