namespace DradeRa.Missions
{
    /// <summary>
    /// What the mission timeline panel shows. Hidden means no modal is open.
    /// </summary>
    public enum MissionPanelMode
    {
        Hidden,
        Briefing,
        Journal,
        Complete
    }
}
