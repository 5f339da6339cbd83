/*
 * Outcome of a social activity; None is 0 and the default.
 */
namespace DradeRa.Creatures.Dragonettes
{
    public enum DragonetteSocialActivityOutcome
    {
        None,
        Completed,
        Interrupted,
    }
}
