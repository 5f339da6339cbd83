namespace DradeRa.Community
{
    /// <summary>Indexes the workshop's four material counts.</summary>
    public enum HavenGiftMaterial
    {
        Shell = 0,
        Driftwood = 1,
        WindFlower = 2,
        FallenStone = 3,
    }
}
