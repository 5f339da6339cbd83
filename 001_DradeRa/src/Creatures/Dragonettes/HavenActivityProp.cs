/*
 * Describes one Haven amenity: its activity type, its participant count and development-stage
 * bounds, an optional mission gate, and its seats. TryReserveGroup claims seats for a whole group
 * all-or-nothing, rolling back partial claims, and returns a HavenActivityReservation. That
 * reservation holds each seat's token, so it can later refresh or release exactly the claims it
 * made. Disabling the prop force-releases every seat.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DradeRa.Missions;
using UnityEngine;

namespace DradeRa.Creatures.Dragonettes
{
    /// <summary>
    /// A scene-authored or generated Haven amenity.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class HavenActivityProp : MonoBehaviour
    {
        [SerializeField] private HavenActivityType activityType;
        [SerializeField] private DragonetteActivityTags activityTags;
        [SerializeField, Min(1)] private int minimumParticipants = 1;
        [SerializeField, Min(1)] private int maximumParticipants = 1;
        [SerializeField] private DragonetteDevelopmentStage minimumStage;
        [SerializeField] private DragonetteDevelopmentStage maximumStage = DragonetteDevelopmentStage.Adolescent;
        [SerializeField] private HavenActivitySlot[] slots = Array.Empty<HavenActivitySlot>();
        // A gated prop stays unavailable until its mission activity is complete.
        [SerializeField] private CanonicalMissionActivity requiredActivity;
        [SerializeField] private bool journeyOnly;
        /// <summary>
        /// Counter handed out by ClaimPlayRound.
        /// </summary>
        private int playRound;

        public bool JourneyOnly => journeyOnly;

        public void ConfigureJourneyOnly(bool value) => journeyOnly = value;

        /// <summary>
        /// Post-increment: the first call returns 0, and each later call returns one more.
        /// </summary>
        public int ClaimPlayRound() => playRound++;
        public HavenActivityType ActivityType => activityType;
        public DragonetteActivityTags ActivityTags => activityTags;
        public int MinimumParticipants => minimumParticipants;
        public int MaximumParticipants => maximumParticipants;
        public IReadOnlyList<HavenActivitySlot> Slots => slots;
        /// <summary>
        /// The length of the seat array. Inspector-authored arrays may contain null entries, which
        /// are counted here but skipped when reserving.
        /// </summary>
        public int Capacity => slots?.Length ?? 0;

        /// <summary>
        /// Meal fixtures are never offered for opportunistic use.
        /// </summary>
        public bool IsAvailable => activityType != HavenActivityType.Meal &&
            isActiveAndEnabled && gameObject.activeInHierarchy &&
            (requiredActivity == null || requiredActivity.IsComplete);

        /// <summary>
        /// Clamps the bounds: the minimum is at least 1 and the maximum at least the minimum. An
        /// inverted stage range collapses to the youngest stage; for example, youngest Adolescent
        /// with oldest below it admits only Adolescent.
        /// </summary>
        public void Configure(
            HavenActivityType type,
            DragonetteActivityTags tags,
            int minimum,
            int maximum,
            DragonetteDevelopmentStage youngest,
            DragonetteDevelopmentStage oldest,
            CanonicalMissionActivity missionGate = null)
        {
            activityType = type;
            activityTags = tags;
            minimumParticipants = Mathf.Max(1, minimum);
            maximumParticipants = Mathf.Max(minimumParticipants, maximum);
            minimumStage = youngest;
            maximumStage = oldest < youngest ? youngest : oldest;
            requiredActivity = missionGate;
        }

        /// <summary>
        /// Replaces the seats and clamps the participant bounds to the seat count.
        /// </summary>
        public void SetSlots(HavenActivitySlot[] authoredSlots)
        {
            // Null and duplicate seats are dropped. Then, for example, a maximum of 4 with 2 seats
            // becomes 2, and a minimum of 3 becomes 2. With no seats, the maximum becomes 1.
            slots = authoredSlots?.Where(slot => slot != null).Distinct().ToArray() ?? Array.Empty<HavenActivitySlot>();
            maximumParticipants = Mathf.Min(maximumParticipants, Mathf.Max(1, slots.Length));
            minimumParticipants = Mathf.Min(minimumParticipants, maximumParticipants);
        }

        public bool CanUse(DragonetteActivityBrain participant)
        {
            return participant != null &&
                   IsAvailable &&
                   participant.Stage >= minimumStage &&
                   participant.Stage <= maximumStage;
        }

        /// <summary>
        /// Atomically reserves one distinct prepared seat for each matching participant.
        /// </summary>
        public bool TryReserveGroup(
            IReadOnlyList<DragonetteActivityBrain> participants,
            float durationSeconds,
            out HavenActivityReservation reservation)
        {
            reservation = null;
            // Rejects an out-of-range group size, any participant that fails CanUse, and repeated
            // participants before touching any seat.
            if (participants == null || participants.Count < minimumParticipants ||
                participants.Count > maximumParticipants ||
                participants.Any(participant => !CanUse(participant)) ||
                participants.Distinct().Count() != participants.Count) return false;

            // Takes the first free seats in array order; participant i is paired with candidate i.
            HavenActivitySlot[] candidates = slots
                .Where(slot => slot != null && !slot.IsReserved)
                .Take(participants.Count)
                .ToArray();
            if (candidates.Length != participants.Count) return false;

            var acquired = new HavenActivityReservation.Entry[participants.Count];
            for (int index = 0; index < participants.Count; index++)
            {
                // A seat can still refuse, for example if it is claimed between the filter and
                // this call. Earlier claims are then released with their tokens, so a failure
                // leaves no seats held.
                if (!candidates[index].TryReserve(participants[index], durationSeconds, out int token))
                {
                    for (int rollback = 0; rollback < index; rollback++)
                        acquired[rollback].Slot.Release(acquired[rollback].Participant, acquired[rollback].Token);
                    return false;
                }

                acquired[index] = new HavenActivityReservation.Entry(
                    participants[index], candidates[index], token);
            }

            reservation = new HavenActivityReservation(this, acquired);
            return true;
        }

        public void ReleaseAllReservations()
        {
            // Ignores tokens and frees every seat, including seats held by reservations that were
            // handed out earlier.
            foreach (HavenActivitySlot slot in slots)
                if (slot != null) slot.ForceRelease();
        }

        private void OnDisable()
        {
            ReleaseAllReservations();
        }

        private void OnValidate()
        {
            // Applies the same bounds as Configure to inspector edits.
            minimumParticipants = Mathf.Max(1, minimumParticipants);
            maximumParticipants = Mathf.Max(minimumParticipants, maximumParticipants);
            slots ??= Array.Empty<HavenActivitySlot>();
        }
    }

    /// <summary>
    /// Atomically owns a prepared multi-seat group until disposed or explicitly released.
    /// </summary>
    public sealed class HavenActivityReservation : IDisposable
    {
        /// <summary>
        /// Set to null by Release, which makes repeated Release or Dispose calls do nothing.
        /// </summary>
        private Entry[] entries;

        internal HavenActivityReservation(HavenActivityProp prop, Entry[] reservedEntries)
        {
            Prop = prop;
            entries = reservedEntries;
        }

        public HavenActivityProp Prop { get; }
        public IReadOnlyList<Entry> Entries => entries;
        /// <summary>
        /// Requires every seat to still be occupied by its own participant, so a seat that was
        /// force-released or taken over invalidates the whole group.
        /// </summary>
        public bool IsValid =>
            Prop != null &&
            Prop.IsAvailable &&
            entries != null &&
            entries.Length > 0 &&
            entries.All(entry => entry.Participant != null &&
                entry.Slot != null &&
                entry.Slot.Occupant == entry.Participant);

        public bool Refresh(float durationSeconds)
        {
            if (!IsValid) return false;
            // All stops at the first seat that refuses, so later seats are not refreshed once one
            // fails.
            return entries.All(entry => entry.Slot.RefreshReservation(
                entry.Participant, entry.Token, durationSeconds));
        }

        public void Release()
        {
            if (entries == null) return;
            foreach (Entry entry in entries)
                if (entry.Slot != null) entry.Slot.Release(entry.Participant, entry.Token);
            entries = null;
        }

        public void Dispose() => Release();

        /// <summary>
        /// Pairs a participant with its seat and the token that seat issued; the token is needed to
        /// refresh or release that claim.
        /// </summary>
        public readonly struct Entry
        {
            public Entry(DragonetteActivityBrain participant, HavenActivitySlot slot, int token)
            {
                Participant = participant;
                Slot = slot;
                Token = token;
            }

            public DragonetteActivityBrain Participant { get; }
            public HavenActivitySlot Slot { get; }
            public int Token { get; }
        }
    }
}
