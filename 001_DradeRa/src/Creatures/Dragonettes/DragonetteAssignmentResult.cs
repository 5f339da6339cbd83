namespace DradeRa.Creatures.Dragonettes
{
    /// <summary>How a temporary resident assignment ended, reported once to its owner.</summary>
    public enum DragonetteAssignmentResult
    {
        /// <summary>Reached the assigned destination.</summary>
        Arrived,
        /// <summary>The owners' name for the same arrival.</summary>
        Completed = Arrived,
        Cancelled,
        /// <summary>A newer assignment replaced this one.</summary>
        Superseded,
        OwnerLost,
        TargetLost,
        TimedOut,
        Stuck,
    }
}
