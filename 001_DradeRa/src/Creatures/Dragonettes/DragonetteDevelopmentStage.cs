namespace DradeRa.Creatures.Dragonettes
{
    /// <summary>
    /// Life stages, youngest first. Callers compare the numeric values (MeetsMinimumStage),
    /// step through them modulo 5 and save them as ints, so the order and values are fixed.
    /// </summary>
    public enum DragonetteDevelopmentStage
    {
        Newborn = 0,
        Hatchling = 1,
        Young = 2,
        Adolescent = 3,
        Adult = 4,
    }
}
