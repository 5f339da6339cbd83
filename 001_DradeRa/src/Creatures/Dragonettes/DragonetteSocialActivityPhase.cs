/*
 * Social activity phase; Idle is 0 and the default, then Travelling, Performing.
 */
namespace DradeRa.Creatures.Dragonettes
{
    public enum DragonetteSocialActivityPhase
    {
        Idle,
        Travelling,
        Performing,
    }
}
