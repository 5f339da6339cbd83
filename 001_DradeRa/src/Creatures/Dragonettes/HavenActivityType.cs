namespace DradeRa.Creatures.Dragonettes
{
    /// <summary>Kinds of Haven activity prop; Special stands for an activity with no prop.</summary>
    public enum HavenActivityType
    {
        IndividualRest,
        GroupRest,
        Play,
        Meal,
        FoodCollection,
        Observe,
        Special,
    }
}
