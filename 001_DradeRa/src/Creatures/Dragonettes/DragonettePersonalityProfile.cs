/*
 * Defines a dragonette's personality as an asset: a display name, six traits in 0–1, favourite
 * activity flags, and affinities for friends keyed by recovery order. Configure clamps every value
 * when the profile is filled from code, matching the inspector's Range limits. GetFriendAffinity
 * and GetFavouriteActivityBonus turn these settings into numbers for callers.
 */
using System;
using UnityEngine;

namespace DradeRa.Creatures.Dragonettes
{
    [Serializable]
    public struct DragonetteFriendAffinity
    {
        [SerializeField, Range(0, 6)] private int recoveryOrder;
        [SerializeField, Range(-1f, 1f)] private float affinity;

        public int RecoveryOrder => recoveryOrder;
        public float Affinity => affinity;

        public DragonetteFriendAffinity(int order, float value)
        {
            // Clamps to the same limits as the inspector ranges; for example, (9, 1.4) becomes
            // order 6 and affinity 1.
            recoveryOrder = Mathf.Clamp(order, 0, 6);
            affinity = Mathf.Clamp(value, -1f, 1f);
        }
    }

    [CreateAssetMenu(menuName = "DradeRa/Dragonettes/Personality Profile",
        fileName = "DragonettePersonality")]
    public sealed class DragonettePersonalityProfile : ScriptableObject
    {
        [SerializeField] private string dragonetteName = "Dragonette";
        [SerializeField, Range(0f, 1f)] private float playfulness = 0.5f;
        [SerializeField, Range(0f, 1f)] private float sociability = 0.5f;
        [SerializeField, Range(0f, 1f)] private float curiosity = 0.5f;
        [SerializeField, Range(0f, 1f)] private float patience = 0.5f;
        [SerializeField, Range(0f, 1f)] private float independence = 0.5f;
        [SerializeField, Range(0f, 1f)] private float appetite = 0.5f;
        [SerializeField] private DragonetteActivityTags favouriteActivities;
        [SerializeField] private DragonetteFriendAffinity[] preferredFriends = Array.Empty<DragonetteFriendAffinity>();

        public string DragonetteName => dragonetteName;
        public float Playfulness => playfulness;
        public float Sociability => sociability;
        public float Curiosity => curiosity;
        public float Patience => patience;
        public float Independence => independence;
        public float Appetite => appetite;
        public DragonetteActivityTags FavouriteActivities => favouriteActivities;

        public void Configure(string displayName, float playful, float social,
            float curious, float patient, float independent, float hungry,
            DragonetteActivityTags favourites, DragonetteFriendAffinity[] friends)
        {
            // A null, empty or whitespace name falls back to "Dragonette".
            dragonetteName = string.IsNullOrWhiteSpace(displayName) ? "Dragonette" : displayName;
            playfulness = Mathf.Clamp01(playful);
            sociability = Mathf.Clamp01(social);
            curiosity = Mathf.Clamp01(curious);
            patience = Mathf.Clamp01(patient);
            independence = Mathf.Clamp01(independent);
            appetite = Mathf.Clamp01(hungry);
            favouriteActivities = favourites;
            // A null array becomes empty, so GetFriendAffinity can loop without a null check.
            preferredFriends = friends ?? Array.Empty<DragonetteFriendAffinity>();
        }

        public float GetFriendAffinity(int recoveryOrder)
        {
            // The first entry with a matching order wins, later duplicates are ignored, and an
            // unknown order gives a neutral 0.
            foreach (var friend in preferredFriends)
            {
                if (friend.RecoveryOrder == recoveryOrder) return friend.Affinity;
            }
            return 0f;
        }

        public float GetFavouriteActivityBonus(DragonetteActivityTags tags)
        {
            // Gives a flat 0.15 if any favourite flag overlaps, however many match; sharing two
            // flags scores the same as sharing one.
            return (favouriteActivities & tags) == 0 ? 0f : 0.15f;
        }
    }
}
