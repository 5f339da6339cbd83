namespace DradeRa.Community
{
    /// <summary>
    /// The treasured gifts a home can display: one kept gift for each of the seven friends, one
    /// niche support each (niche indices 0 to 6).
    /// </summary>
    public static class HavenTreasureInventory
    {
        public const int TreasuredGiftCount = 7;
    }
}
