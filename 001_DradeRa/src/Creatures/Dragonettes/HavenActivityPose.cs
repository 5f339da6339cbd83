namespace DradeRa.Creatures.Dragonettes
{
    /// <summary>Body pose held at an activity slot; Stand is the fallback.</summary>
    public enum HavenActivityPose
    {
        Stand,
        Sit,
        Lie,
        Eat,
        Observe,
        StandGazeLeft,
        ConversationDrink,
        ConversationListen,
    }
}
