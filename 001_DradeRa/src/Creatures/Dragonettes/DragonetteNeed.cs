/*
 * Four dragonette needs as an enum, valued 0 to 3 in order.
 */
namespace DradeRa.Creatures.Dragonettes
{
    public enum DragonetteNeed
    {
        Energy,
        Hunger,
        Play,
        Companionship,
    }
}
