using DradeRa.Creatures.Dragonettes;
using UnityEngine;

namespace DradeRa.Community
{
    public sealed partial class HavenOccasionsReview
    {
        /// <summary>
        /// What the panda orchard placements share: the authored ground, the player, and Glimmer
        /// and Violet as helpers.
        /// </summary>
        private struct PandaOrchard
        {
            public Collider actualGround;
            public Transform player;
            public DragonetteRecoveryController glimmer;
            public DragonetteRecoveryController violet;
        }
    }
}
