namespace DradeRa.Community
{
    /// <summary>
    /// The Cloudfern objectives the journal checks. Each one holds only for the save the occasion
    /// controller owns now (key is its occasions key) when that save recorded the stage on or
    /// before day with exactly company. Each objective also names the key under which the mission
    /// keeps the company of its saved receipt.
    /// </summary>
    public static class ExpeditionObjectives
    {
        public static bool CloudfernReturnHome(string key, int day, int company) =>
            Owned(key, out var state) && state.HomeReturnEarned(day, company);

        public static bool CloudfernPracticeHome(string key, int day, int company) =>
            Owned(key, out var state) && state.HomePracticeEarned(day, company);

        public static bool CloudfernPerchRestore(string key, int day, int company) =>
            Owned(key, out var state) && state.PerchEarned(day, company);

        public static string CloudfernReturnHomeMemory(string key) => Memory(key, CloudfernExpedition.HomeId + ".return");
        public static string CloudfernPracticeHomeMemory(string key) => Memory(key, CloudfernExpedition.HomeId + ".practice");
        public static string CloudfernPerchRestoreMemory(string key) => Memory(key, CloudfernExpedition.PerchId + ".restore");

        static string Memory(string key, string objective) => key + ".Objective." + objective;

        static bool Owned(string key, out CloudfernState state)
        {
            var owner = HavenOccasionController.Active;
            state = owner && owner.OwnsCurrentSave ? owner.State?.Cloudfern : null;
            return state != null && !string.IsNullOrEmpty(key) && key == DradeRaSave.HavenOccasionsStateKey;
        }
    }
}
