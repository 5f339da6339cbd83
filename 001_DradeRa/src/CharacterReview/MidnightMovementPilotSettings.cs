using System;
using DradeRa.Creatures.Dragonettes;
using UnityEngine;

namespace DradeRa.CharacterReview
{
    /// <summary>
    /// Resources asset "MidnightMovementPilotSettings": whether the movement pilot is added to the
    /// player for review, the catalog of age rigs it switches between, and each age's flight
    /// capacity. A negative capacity keeps the player's own configured flight.
    /// </summary>
    [CreateAssetMenu(menuName = "DradeRa/Characters/Midnight Movement Pilot Settings", fileName = "MidnightMovementPilotSettings")]
    public sealed class MidnightMovementPilotSettings : ScriptableObject
    {
        [Serializable] public struct StageFlight
        {
            public DragonetteDevelopmentStage stage;
            public float seconds;
        }

        [SerializeField] private bool enabledForReview;
        [SerializeField] private DragonetteVisualCatalog catalog;
        [SerializeField] private StageFlight[] flight = Array.Empty<StageFlight>();

        public bool EnabledForReview => enabledForReview;
        public DragonetteVisualCatalog Catalog => catalog;

        /// <summary>
        /// Null when the age has no entry or a negative one, so the player's own capacity stays.
        /// </summary>
        public float? FlightCapacity(DragonetteDevelopmentStage stage)
        {
            foreach (StageFlight entry in flight ?? Array.Empty<StageFlight>())
                if (entry.stage == stage) return entry.seconds < 0f ? null : entry.seconds;
            return null;
        }
    }
}
