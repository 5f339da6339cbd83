/*
 * Tracks four need values for a dragonette living at a haven, drifts them over time and scores
 * candidate activities against them. Update calls TickNeeds about once per tick interval, but
 * needs only move while the recovery controller reports the creature resident and not following
 * the player. SatisfyNeed and SatisfyActivity pull the values back toward satisfied. ScoreActivity
 * weighs the current needs by personality traits, which come from the assigned profile or, without
 * one, from the identity's temperament. TickNeeds (when it applies), SatisfyNeed and
 * SatisfyActivity all raise NeedsChanged.
 */
using UnityEngine;

namespace DradeRa.Creatures.Dragonettes {
/// <summary>
/// The constructor clamps every limit to a usable floor: stopping distance at least 0.1, timeout
/// and stuck time at least 1 second, progress distance at least 0.01, and priority within 0 to 100.
/// For example, a priority of 150 is stored as 100.
/// </summary>
public readonly struct DragonetteActivityAssignment {
        public DragonetteActivityAssignment(Object owner, Transform target, System.Action<DragonetteAssignmentResult> completed = null, float stoppingDistance = 0.8f, float timeoutSeconds = 30f, float stuckSeconds = 5f, float minimumProgressDistance = 0.15f, bool returnHomeAfterArrival = false, int priority = 40) {
            Owner = owner;
            Target = target;
            Completed = completed;
            StoppingDistance = Mathf.Max(0.1f, stoppingDistance);
            TimeoutSeconds = Mathf.Max(1f, timeoutSeconds);
            StuckSeconds = Mathf.Max(1f, stuckSeconds);
            MinimumProgressDistance = Mathf.Max(0.01f, minimumProgressDistance);
            ReturnHomeAfterArrival = returnHomeAfterArrival;
            Priority = Mathf.Clamp(priority, 0, 100);
        }

        public Object Owner { get; }
        public Transform Target { get; }
        public System.Action<DragonetteAssignmentResult> Completed { get; }
        public float StoppingDistance { get; }
        public float TimeoutSeconds { get; }
        public float StuckSeconds { get; }
        public float MinimumProgressDistance { get; }
        public bool ReturnHomeAfterArrival { get; }
        public int Priority { get; }
    }

    /// <summary>
    /// Awake also adds the social activity controller and presentation components if they are
    /// absent, so those never need to be attached by hand.
    /// </summary>
    [DisallowMultipleComponent] [RequireComponent(typeof(DragonetteIdentity))] [RequireComponent(typeof(DragonetteRecoveryController))] [RequireComponent(typeof(DragonetteStageResolver))]
    public sealed class DragonetteActivityBrain : MonoBehaviour {
        [SerializeField] private DragonettePersonalityProfile personality;
        [SerializeField, Range(0f,1f)] private float energy = 0.75f;
        [SerializeField, Range(0f,1f)] private float hunger = 0.15f;
        [SerializeField, Range(0f,1f)] private float playNeed = 0.2f;
        [SerializeField, Range(0f,1f)] private float companionshipNeed = 0.2f;
        [SerializeField, Min(0.25f)] private float tickInterval = 1f;
        [SerializeField, Min(0f)] private float hungerPerSecond = 0.0009f;
        [SerializeField, Min(0f)] private float playNeedPerSecond = 0.0012f;
        [SerializeField, Min(0f)] private float companionshipNeedPerSecond = 0.001f;
        [SerializeField, Min(0f)] private float activeEnergyCostPerSecond = 0.0015f;
        [SerializeField, Min(0f)] private float restingEnergyGainPerSecond = 0.006f;

        /// <summary>
        /// nextTickTime holds the game time at which Update next runs TickNeeds.
        /// </summary>
        private DragonetteIdentity identity; private DragonetteRecoveryController recovery; private float nextTickTime;
        public event System.Action NeedsChanged;
        public DragonettePersonalityProfile Personality => personality;
        /// <summary>
        /// This looks up the stage resolver on every read rather than caching it.
        /// </summary>
        public DragonetteDevelopmentStage Stage => GetComponent<DragonetteStageResolver>().CurrentStage;
        public float Energy => energy; public float Hunger => hunger; public float PlayNeed => playNeed; public float CompanionshipNeed => companionshipNeed;

        public void Configure(DragonettePersonalityProfile profile) { personality = profile; }
        /// <summary>
        /// The first tick is scheduled one full interval after Awake.
        /// </summary>
        private void Awake() { identity = GetComponent<DragonetteIdentity>(); recovery = GetComponent<DragonetteRecoveryController>(); if (GetComponent<DragonetteSocialActivityController>() == null) { gameObject.AddComponent<DragonetteSocialActivityController>(); } if (GetComponent<DragonetteSocialActivityPresentation>() == null) { gameObject.AddComponent<DragonetteSocialActivityPresentation>(); } nextTickTime = Time.time + tickInterval; }
        /// <summary>
        /// nextTickTime minus the interval approximates the previous tick time, so due covers any
        /// overshoot: with an interval of 1 and nextTickTime 10, a frame at 10.3 ticks 1.3 seconds.
        /// Due time is capped at twice the interval, so a 5 second hitch only credits 2 seconds.
        /// </summary>
        private void Update() { if (Time.time < nextTickTime) { return; } float due = Mathf.Max(0f, Time.time - (nextTickTime - tickInterval)); nextTickTime = Time.time + tickInterval; TickNeeds(Mathf.Min(due, tickInterval * 2f)); }
        public void TickNeeds(float elapsedSeconds) {
            // While the creature is away, following the player or given no time, needs stay frozen
            // and no event fires.
            if (elapsedSeconds <= 0f || recovery == null || !recovery.IsResidentAtHaven || recovery.IsFollowingPlayer) { return; }
            var traits = ResolveTraits(); bool resting = recovery.State == DragonetteRecoveryState.ResidentResting;
            // Energy rises only in the ResidentResting state and drains in any other resident
            // state; 100 active seconds at the default cost remove 0.15.
            energy = Mathf.Clamp01(energy + (resting ? restingEnergyGainPerSecond : -activeEnergyCostPerSecond) * elapsedSeconds);
            // The trait scales the base rate between 0.75x and 1.35x, so an appetite trait of 0.5
            // gives 1.05x.
            hunger = Mathf.Clamp01(hunger + hungerPerSecond * Mathf.Lerp(0.75f, 1.35f, traits.Appetite) * elapsedSeconds);
            playNeed = Mathf.Clamp01(playNeed + playNeedPerSecond * Mathf.Lerp(0.7f, 1.4f, traits.Playfulness) * elapsedSeconds);
            companionshipNeed = Mathf.Clamp01(companionshipNeed + companionshipNeedPerSecond * Mathf.Lerp(0.65f, 1.4f, traits.Sociability) * elapsedSeconds);
            NeedsChanged?.Invoke();
        }
        public void SatisfyNeed(DragonetteNeed need, float amount) {
            // Negative amounts become zero. Energy is added while the other three are lowered,
            // since a lower value means that need is met.
            amount = Mathf.Max(0f, amount);
            switch (need) { case DragonetteNeed.Energy: energy = Mathf.Clamp01(energy + amount); break; case DragonetteNeed.Hunger: hunger = Mathf.Clamp01(hunger - amount); break; case DragonetteNeed.Play: playNeed = Mathf.Clamp01(playNeed - amount); break; case DragonetteNeed.Companionship: companionshipNeed = Mathf.Clamp01(companionshipNeed - amount); break; }
            NeedsChanged?.Invoke();
        }
        public void SatisfyActivity(DragonetteActivityTags tags) {
            // Each matching tag applies a fixed amount. Play and Explore both lower playNeed, with
            // Play taking precedence at 0.5 over Explore's 0.25. Social and Observe share
            // companionship the same way, at 0.45 and 0.2.
            if ((tags & DragonetteActivityTags.Rest) != 0) { energy = Mathf.Clamp01(energy + 0.45f); } if ((tags & DragonetteActivityTags.Food) != 0) { hunger = Mathf.Clamp01(hunger - 0.55f); } if ((tags & (DragonetteActivityTags.Play | DragonetteActivityTags.Explore)) != 0) { playNeed = Mathf.Clamp01(playNeed - ((tags & DragonetteActivityTags.Play) != 0 ? 0.5f : 0.25f)); } if ((tags & (DragonetteActivityTags.Social | DragonetteActivityTags.Observe)) != 0) { companionshipNeed = Mathf.Clamp01(companionshipNeed - ((tags & DragonetteActivityTags.Social) != 0 ? 0.45f : 0.2f)); }
            NeedsChanged?.Invoke();
        }
        public float ScoreActivity(DragonetteActivityTags tags) {
            // Only tags present in the request contribute, and the result is their average plus
            // any favourite bonus. For Rest and Food with energy 0.75, hunger 0.15 and traits of
            // 0.5, Rest gives 0.25 x 0.95 = 0.2375 and Food 0.15 x 1.0 = 0.15, averaging about
            // 0.194.
            var t = ResolveTraits(); float score = 0f; int factors = 0;
            AddScore(tags, DragonetteActivityTags.Rest, (1f-energy) * Mathf.Lerp(0.7f, 1.2f, t.Patience), ref score, ref factors);
            AddScore(tags, DragonetteActivityTags.Food, hunger * Mathf.Lerp(0.75f, 1.25f, t.Appetite), ref score, ref factors);
            AddScore(tags, DragonetteActivityTags.Play, playNeed * Mathf.Lerp(0.65f, 1.35f, t.Playfulness), ref score, ref factors);
            AddScore(tags, DragonetteActivityTags.Social, companionshipNeed * Mathf.Lerp(0.65f, 1.35f, t.Sociability), ref score, ref factors);
            AddScore(tags, DragonetteActivityTags.Explore, playNeed * Mathf.Lerp(0.55f, 1.25f, t.Curiosity), ref score, ref factors);
            // Observe scores higher as play need falls, so it favours calm dragonettes.
            AddScore(tags, DragonetteActivityTags.Observe, (1f-playNeed) * Mathf.Lerp(0.65f, 1.15f, t.Patience), ref score, ref factors);
            // With no matching tags, the score is 0 and no favourite bonus is added.
            if (factors == 0) { return 0f; } return Mathf.Clamp01(score / factors + (personality == null ? 0f : personality.GetFavouriteActivityBonus(tags)));
        }
        /// <summary>
        /// Without a personality profile, every friend affinity is 0.
        /// </summary>
        public float GetFriendAffinity(int recoveryOrder) { return personality == null ? 0f : personality.GetFriendAffinity(recoveryOrder); }
        /// <summary>
        /// Without an identity, the Curious temperament is used, which the switch below sends to
        /// its default trait set.
        /// </summary>
        private PersonalityTraits ResolveTraits() { return personality != null ? new PersonalityTraits(personality.Playfulness, personality.Sociability, personality.Curiosity, personality.Patience, personality.Independence, personality.Appetite) : PersonalityTraits.FromTemperament(identity == null ? DragonetteTemperament.Curious : identity.Temperament); }
        /// <summary>
        /// Absent tags are skipped rather than counted as zero so they do not dilute the average.
        /// </summary>
        private static void AddScore(DragonetteActivityTags tags, DragonetteActivityTags candidate, float value, ref float score, ref int factors) { if ((tags & candidate) == 0) { return; } score += Mathf.Clamp01(value); factors++; }
        /// <summary>
        /// Each listed temperament maps to a fixed set of six traits in constructor order. Any
        /// temperament not named, Curious included, gets the default set with curiosity at 0.9.
        /// </summary>
        private readonly struct PersonalityTraits { public PersonalityTraits(float playful,float social,float curious,float patient,float independent,float appetite){Playfulness=playful;Sociability=social;Curiosity=curious;Patience=patient;Independence=independent;Appetite=appetite;} public float Playfulness{get;} public float Sociability{get;} public float Curiosity{get;} public float Patience{get;} public float Independence{get;} public float Appetite{get;} public static PersonalityTraits FromTemperament(DragonetteTemperament temperament){switch(temperament){case DragonetteTemperament.Shy: return new PersonalityTraits(.3f,.35f,.45f,.8f,.65f,.45f); case DragonetteTemperament.Bold: return new PersonalityTraits(.65f,.60f,.8f,.35f,.8f,.6f); case DragonetteTemperament.Sleepy: return new PersonalityTraits(.25f,.45f,.35f,.85f,.55f,.55f); case DragonetteTemperament.Playful: return new PersonalityTraits(.95f,.75f,.7f,.25f,.55f,.65f); case DragonetteTemperament.Gentle: return new PersonalityTraits(.45f,.75f,.5f,.8f,.35f,.45f); case DragonetteTemperament.Watchful: return new PersonalityTraits(.35f,.5f,.7f,.85f,.7f,.45f); default: return new PersonalityTraits(.6f,.55f,.9f,.5f,.6f,.5f);} }
        }
    }
}
