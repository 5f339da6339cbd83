namespace DradeRa.Quests
{
    /// <summary>
    /// One objective a mission flow hands out while it runs: the prompt the journal shows for it.
    /// </summary>
    public sealed class MissionObjective
    {
        public string Prompt { get; }

        public MissionObjective(string prompt) => Prompt = prompt;
    }
}
