using DradeRa.Creatures.Dragonettes;
using UnityEngine;

namespace DradeRa.Community
{
    public sealed partial class HavenOccasionsReview
    {
        /// <summary>
        /// What the stone collection placements share: the authored ground, the surveyed stone sites,
        /// the player and Violet.
        /// </summary>
        private struct BambooCourse
        {
            public Collider actualGround;
            public HavenVolcanoKeepsakeSites sites;
            public Transform player;
            public DragonetteRecoveryController violet;
        }
    }
}
