namespace DradeRa.Community
{
    /// <summary>DawnBreakfast is the zero value an unchosen state holds.</summary>
    public enum HavenCommunityTradition
    {
        DawnBreakfast = 0,
        StoryNight = 1,
        HavenMeal = 2,
    }
}
