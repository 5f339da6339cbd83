namespace DradeRa.Community
{
    /// <summary>Stages in visit order; comparisons such as stage &lt; Resting rely on it.</summary>
    public enum HavenCampVisitStage
    {
        Idle = 0,
        None = Idle,
        Invited = 1,
        Gathered = Invited,
        Arrived = 2,
        MealShared = 3,
        EveningShared = 4,
        Evening = EveningShared,
        Resting = 5,
        Morning = 6,
        Returning = 7,
    }
}
