namespace DradeRa.Community
{
    /// <summary>Saved by value; ReadingRug is the last design older saves could hold.</summary>
    public enum HavenGiftDesign
    {
        ShellChime = 0,
        WindChime = ShellChime,
        FlowerKeepsake = 1,
        ReadingRug = 2,
        CarvedOrnament = 3,
        WarmStone = 4,
        StonePath = 5,
    }
}
