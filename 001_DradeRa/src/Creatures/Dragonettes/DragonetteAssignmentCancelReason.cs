namespace DradeRa.Creatures.Dragonettes
{
    /// <summary>Why an owner cancels a temporary assignment; Superseded maps to its own result.</summary>
    public enum DragonetteAssignmentCancelReason
    {
        Requested,
        Superseded,
        Disabled,
    }
}
