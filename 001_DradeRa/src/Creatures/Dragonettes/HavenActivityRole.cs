/*
 * Haven activity role enum with one value, Participant, the default.
 */
namespace DradeRa.Creatures.Dragonettes
{
    public enum HavenActivityRole
    {
        Participant,
    }
}
