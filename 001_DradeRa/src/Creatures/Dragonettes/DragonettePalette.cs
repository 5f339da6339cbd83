namespace DradeRa.Creatures.Dragonettes
{
    /// <summary>Colour families of the dragonette art, in catalogue order.</summary>
    public enum DragonettePalette
    {
        Purple,
        GoldGreen,
        Pink,
        Teal,
        RedOrange,
        Lime,
        White,
        Midnight,
    }
}
