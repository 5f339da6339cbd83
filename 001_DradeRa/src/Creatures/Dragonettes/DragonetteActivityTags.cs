using System;

namespace DradeRa.Creatures.Dragonettes
{
    /// <summary>What an activity satisfies; props and favourites combine them as a mask.</summary>
    [Flags]
    public enum DragonetteActivityTags
    {
        None = 0,
        Rest = 1 << 0,
        Food = 1 << 1,
        Play = 1 << 2,
        Social = 1 << 3,
        Explore = 1 << 4,
        Observe = 1 << 5,
    }
}
