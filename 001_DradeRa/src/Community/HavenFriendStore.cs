using DradeRa.Persistence;

namespace DradeRa.Community
{
    /// <summary>
    /// The friendships of the Haven friends as the current save keeps them.
    /// </summary>
    public static class HavenFriendStore
    {
        public static string FriendshipsKey => DradeRaSave.Key("Community.Friendships");

        /// <summary>
        /// Replaces the saved friendships with the given catalog friendships and saves at once, so
        /// a fresh run starts from the catalog rather than from earlier play.
        /// </summary>
        public static void WriteFreshCatalogFriendships(string friendships)
        {
            SyncedPlayerPrefs.SetString(FriendshipsKey, friendships);
            SyncedPlayerPrefs.Save();
        }
    }
}
