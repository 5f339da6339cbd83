namespace DradeRa.Creatures.Wildlife
{
    /// <summary>
    /// Animation states of the ambient animals; WildlifeAnimation looks each up on layer 0 by
    /// its name. The hop states follow the phase order of WildlifeDecision.HopState.
    /// </summary>
    public enum WildlifeMotion
    {
        GroundIdle,
        GroundRun,
        ClimbEnter,
        ClimbLoop,
        ClimbExit,
        BranchSit,
        BranchLook,
        BranchMove,
        Descend,
        Anticipate,
        Takeoff,
        Airborne,
        Land,
        Settle,
    }
}
