namespace DradeRa.Creatures.Dragonettes
{
    /// <summary>
    /// A dragonette's place on the way from the wild to a resident of its home.
    /// </summary>
    public enum DragonetteRecoveryState
    {
        /// <summary>Not yet befriended: waiting in the wild for the player.</summary>
        Lost = 0,
        /// <summary>The pet counter's name for the same not-yet-found state.</summary>
        Wild = Lost,
        /// <summary>Befriended and travelling with (or carried by) the player.</summary>
        Following,
        /// <summary>Walking to, or climbing into, its home niche.</summary>
        ReturningHome,
        ResidentResting,
        ResidentRoaming,
        ResidentGreeting,
        ResidentActivity,
        /// <summary>An accepted resident travelling as the player's companion.</summary>
        ResidentFollowing,
    }
}
