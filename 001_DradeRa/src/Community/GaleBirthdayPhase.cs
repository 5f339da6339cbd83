namespace DradeRa.Community
{
    /// <summary>Phases in the order a birthday moves through them.</summary>
    public enum GaleBirthdayPhase
    {
        None = 0,
        Missing = None,
        Invited = 1,
        MealShared = 2,
        PresentShared = 3,
        HandedOver = PresentShared,
        ThankYouOffered = 4,
    }
}
