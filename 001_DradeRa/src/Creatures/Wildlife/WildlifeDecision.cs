/*
 * Pure rules shared by creature scripts: choosing a behaviour, scoring refuges, and mapping a 0 to
 * 1 hop phase to a pose stage and a travel fraction.
 */
using UnityEngine;

namespace DradeRa.Creatures.Wildlife
{
    // Executable priority contract for ambient animals: threat, fatigue, need, then exploration.
    public static class WildlifeDecision
    {
        public static WildlifeBehaviour Choose(float threat, float hunger, float curiosity, float fatigue, bool sheltered)
        {
            // Threat of 0.25 or more overrides every other input.
            if (threat >= 0.25f) return sheltered ? WildlifeBehaviour.Observe : WildlifeBehaviour.Flee;
            // Ties favour Rest; fatigue 0.3 against hunger 0.2 and curiosity 0.3 gives Rest.
            if (fatigue >= Mathf.Max(hunger, curiosity)) return WildlifeBehaviour.Rest;
            return hunger >= curiosity ? WildlifeBehaviour.Forage : WildlifeBehaviour.Explore;
        }

        public static float RefugeScore(float threatDistance, float travelDistance,
            float elevation, float cover, float elevationPreference, float coverPreference)
            => threatDistance + elevation * elevationPreference + cover * coverPreference - travelDistance * 0.65f;
        public static WildlifeMotion HopState(float phase)
        {
            if (phase < 0.200f) return WildlifeMotion.Anticipate;
            if (phase < 0.320f) return WildlifeMotion.Takeoff;
            if (phase < 0.640f) return WildlifeMotion.Airborne;
            if (phase < 0.800f) return WildlifeMotion.Land;
            return WildlifeMotion.Settle;
        }

        /// <summary>
        /// No travel before phase 0.2, full travel by 0.72, eased at both ends; phase 0.46 gives
        /// 0.5.
        /// </summary>
        public static float HopProgress(float phase) => Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.2f, 0.72f, phase));
    }
}
