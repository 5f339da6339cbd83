/*
 * Lets a Dragonette start, and take part in, a shared activity at a Haven activity prop with other
 * Dragonettes. On its own timer, an idle controller scores every usable prop and ranks the
 * available companions for each one. It then reserves the best prop for the group and builds one
 * SocialActivitySession, which every participant's controller points to. Only the coordinator
 * ticks that session: first travel, then performing. When the session finishes, it reports back to
 * each participant through FinishSession, which records the result and starts that controller's
 * cooldown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DradeRa.Missions;
using UnityEngine;

namespace DradeRa.Creatures.Dragonettes
{
    /// <summary>
    /// Selects, reserves, and coordinates a shared furniture activity for this Dragonette and its companions.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(DragonetteActivityBrain))]
    [RequireComponent(typeof(DragonetteRecoveryController))]
    public sealed class DragonetteSocialActivityController : MonoBehaviour
    {
        /// <summary>
        /// One companion ranked for a prop, scored by its interest in the prop's activity tags plus
        /// the initiator's friendship bonus toward it.
        /// </summary>
        private sealed class ParticipantCandidate
        {
            public ParticipantCandidate(DragonetteSocialActivityController controller, float score)
            {
                Controller = controller;
                Score = score;
            }

            public DragonetteSocialActivityController Controller { get; }
            public float Score { get; }
        }

        /// <summary>
        /// One prop with its chosen group and a group score clamped to 0..1, compared against
        /// minimumActivityScore.
        /// </summary>
        private sealed class ActivityCandidate
        {
            public ActivityCandidate(HavenActivityProp prop, List<DragonetteSocialActivityController> participants, float score)
            {
                Prop = prop;
                Participants = participants;
                Score = score;
            }

            public HavenActivityProp Prop { get; }
            public List<DragonetteSocialActivityController> Participants { get; }
            public float Score { get; }
        }

        /// <summary>
        /// State shared by all participants of one activity, owned and ticked only by the
        /// coordinator. It runs two phases: Travelling until every participant has arrived and
        /// settled, then Performing until the timer or the play game ends. Finish runs at most
        /// once, guarded by terminating.
        /// </summary>
        private sealed class SocialActivitySession
        {
            /// <summary>
            /// Tokens for travel assignments still in flight, keyed by participant. An entry is
            /// removed when that participant's travel callback fires, and Finish cancels any that
            /// remain.
            /// </summary>
            private readonly Dictionary<DragonetteSocialActivityController, int> assignmentTokens = new Dictionary<DragonetteSocialActivityController, int>();
            private readonly HashSet<DragonetteSocialActivityController> arrived = new HashSet<DragonetteSocialActivityController>();
            private readonly List<DragonetteSocialActivityController> participants;
            private readonly HavenActivityReservation reservation;
            private readonly string[] participantNames;
            private readonly float duration;
            private readonly float lease;
            private readonly int priority;
            /// <summary>
            /// Set when the session is constructed, so the group has 50 seconds from creation to
            /// finish travelling before Tick aborts.
            /// </summary>
            private readonly float travelDeadline = Time.time + 50f;
            private float activityEndsAt;
            private bool terminating;
            private Vector3 playCenter;
            private float activityStartedAt;

            public DragonettePlaySession Play { get; private set; }

            public SocialActivitySession(DragonetteSocialActivityController coordinator,
                List<DragonetteSocialActivityController> sessionParticipants,
                HavenActivityReservation sessionReservation,
                float sessionDuration,
                float reservationLeaseSeconds,
                int assignmentPriorityValue)
            {
                Coordinator = coordinator;
                participants = sessionParticipants;
                reservation = sessionReservation;
                duration = sessionDuration;
                lease = reservationLeaseSeconds;
                priority = assignmentPriorityValue;
                // Participants without a DragonetteIdentity are skipped, so this array can be
                // shorter than the participant list.
                participantNames = participants
                    .Select(participant => participant.GetComponent<DragonetteIdentity>())
                    .Where(identity => identity != null)
                    .Select(identity => identity.DisplayName)
                    .ToArray();
            }

            public DragonetteSocialActivityController Coordinator { get; }
            public DragonetteSocialActivityPhase Phase { get; private set; } = DragonetteSocialActivityPhase.Travelling;
            public HavenActivityProp Prop => reservation.Prop;
            public IReadOnlyList<string> ParticipantNames => participantNames;

            /// <summary>
            /// Returns the pose of the first reservation entry for this brain that has a slot, or
            /// Stand if there is none.
            /// </summary>
            public HavenActivityPose GetPose(DragonetteActivityBrain participant)
            {
                foreach (var entry in reservation.Entries)
                {
                    if (entry.Participant == participant && entry.Slot != null)
                    {
                        return entry.Slot.Pose;
                    }
                }

                return HavenActivityPose.Stand;
            }

            /// <summary>
            /// Sends each reserved participant to its slot's approach anchor as a temporary
            /// assignment. It returns false at the first entry with no matching participant or a
            /// refused assignment. Tokens granted before that point stay in assignmentTokens, so
            /// the caller's Abort can cancel them.
            /// </summary>
            public bool BeginTravel()
            {
                foreach (var entry in reservation.Entries)
                {
                    var controller = participants.FirstOrDefault(item => item.brain == entry.Participant);
                    if (controller == null)
                    {
                        return false;
                    }

                    var assignment = new DragonetteActivityAssignment(
                        Coordinator,
                        entry.Slot.ApproachAnchor,
                        result => OnTravelCompleted(controller, entry.Slot, result),
                        0.45f,
                        35f,
                        7f,
                        0.12f,
                        false,
                        priority);

                    if (!controller.recovery.TryBeginTemporaryAssignment(
                        assignment,
                        out var token))
                    {
                        return false;
                    }

                    assignmentTokens.Add(controller, token);
                }

                return true;
            }

            /// <summary>
            /// Called once per frame by the coordinator's Update. A lapsed reservation lease, a
            /// destroyed or disabled participant, or a participant now expected at a meal aborts
            /// the session in either phase.
            /// </summary>
            public void Tick()
            {
                if (terminating)
                {
                    return;
                }

                if (!reservation.Refresh(lease) || participants.Any(participant => participant == null ||
                    !participant.isActiveAndEnabled ||
                    HavenHouseholdMealService.IsResidentExpectedForMeal(participant.recovery)))
                {
                    Abort();
                    return;
                }

                if (Phase == DragonetteSocialActivityPhase.Travelling)
                {
                    if (Time.time >= travelDeadline)
                    {
                        Abort();
                        return;
                    }

                    // An arrived participant that has dropped out of its resident activity breaks
                    // the group, so travel is aborted.
                    foreach (var participant in arrived)
                    {
                        if (!participant.recovery.IsPerformingResidentActivity)
                        {
                            Abort();
                            return;
                        }
                    }

                    // The &= operator does not short-circuit, so SettleIntoFurniture is called
                    // every tick for each arrived participant on furniture, even while others are
                    // still travelling. Performing starts only when all have arrived and every
                    // furniture settle reports true.
                    var allArrived = arrived.Count == participants.Count;
                    foreach (var participant in arrived)
                    {
                        if (participant.recovery.CurrentFurnitureSlot != null)
                        {
                            allArrived &= participant.recovery.SettleIntoFurniture(Coordinator);
                        }
                    }

                    if (allArrived)
                    {
                        BeginPerforming();
                    }

                    return;
                }

                // While performing, any participant leaving its resident activity ends the whole
                // session as interrupted.
                if (participants.Any(participant => !participant.recovery.IsPerformingResidentActivity))
                {
                    Abort();
                    return;
                }

                // Non-circle play games drive themselves, and their end comes from Play.Finished
                // rather than from activityEndsAt.
                if (Play != null && Play.Game != DragonettePlayGame.Circle)
                {
                    Play.Tick();
                    if (Play.Finished)
                    {
                        Finish(Play.Succeeded);
                    }

                    return;
                }

                // In the circle game, each participant orbits playCenter by rotating its slot
                // anchor's horizontal offset. For example, at 40 degrees per second, 4.5 seconds
                // after the start the offset has turned 180 degrees, which puts the participant on
                // the opposite side of the center.
                if (Prop.ActivityType == HavenActivityType.Play)
                {
                    var roundDegrees = (Time.time - activityStartedAt) * Coordinator.playDegreesPerSecond;
                    foreach (var entry in reservation.Entries)
                    {
                        var participant = participants.First(p => p.brain == entry.Participant);
                        var direction = entry.Slot.Anchor.position - playCenter;
                        direction.y = 0f;
                        var circlingTarget = playCenter + Quaternion.AngleAxis(roundDegrees, Vector3.up) * direction;
                        participant.recovery.MoveWithinResidentActivity(Coordinator, circlingTarget, 1f);
                    }
                }

                if (Time.time >= activityEndsAt)
                {
                    Complete();
                }
            }

            /// <summary>
            /// Runs when one participant's travel assignment ends. A result other than Completed,
            /// or a failure to enter the resident activity or the furniture rest, aborts the whole
            /// group.
            /// </summary>
            private void OnTravelCompleted(DragonetteSocialActivityController participant, HavenActivitySlot slot, DragonetteAssignmentResult result)
            {
                if (terminating)
                {
                    return;
                }

                assignmentTokens.Remove(participant);
                if (result != DragonetteAssignmentResult.Completed ||
                    !participant.recovery.TryBeginResidentActivity(Coordinator, slot.Anchor))
                {
                    Abort();
                    return;
                }

                if (slot.HasFurnitureApproach && !participant.recovery.BeginFurnitureRest(Coordinator, slot))
                {
                    Abort();
                    return;
                }

                arrived.Add(participant);
                // If nobody needs to settle into furniture, performing starts right away.
                // Otherwise Tick's settle loop starts it once settling succeeds.
                if (arrived.Count == participants.Count && participants.All(p => p.recovery.CurrentFurnitureSlot == null))
                {
                    BeginPerforming();
                }
            }

            /// <summary>
            /// The play center is the mean anchor position of all the prop's slots, not just the
            /// reserved ones. For example, anchors at (0,0,0) and (4,0,2) give (2,0,1).
            /// </summary>
            private void BeginPerforming()
            {
                Phase = DragonetteSocialActivityPhase.Performing;
                activityStartedAt = Time.time;
                playCenter = Vector3.zero;
                foreach (var slot in Prop.Slots)
                {
                    playCenter += slot.Anchor.position;
                }
                playCenter /= Prop.Slots.Count;
                activityEndsAt = Time.time + duration;
                if (Prop.ActivityType == HavenActivityType.Play)
                {
                    // A play session is created only for Play props. It is given the participants'
                    // recovery controllers, the center, the duration, and a round claimed from the
                    // prop.
                    Play = new DragonettePlaySession(
                        Coordinator,
                        participants.Select(p => p.recovery).ToArray(),
                        playCenter,
                        duration,
                        Prop.ClaimPlayRound());
                }
            }

            public void Abort()
            {
                Finish(false);
            }

            private void Complete()
            {
                Finish(true);
            }

            /// <summary>
            /// Shuts the session down in a fixed order: cancel pending travel, end every
            /// participant's resident activity (and satisfy their activity need on success),
            /// release the prop, then notify each controller. The terminating flag makes repeated
            /// calls, and late travel callbacks, do nothing.
            /// </summary>
            private void Finish(bool success)
            {
                if (terminating)
                {
                    return;
                }

                terminating = true;
                // Loops over a copied array of the pending tokens rather than the dictionary
                // itself.
                foreach (var assignment in assignmentTokens.ToArray())
                {
                    assignment.Key.recovery.CancelTemporaryAssignment(assignment.Value, DragonetteAssignmentCancelReason.Requested);
                }

                assignmentTokens.Clear();
                foreach (var participant in participants)
                {
                    participant.recovery.EndResidentActivity(Coordinator);
                    if (success)
                    {
                        participant.brain.SatisfyActivity(Prop.ActivityTags);
                    }
                }

                reservation.Release();
                foreach (var participant in participants)
                {
                    // Every participant has to be told so that its session reference is cleared. A
                    // participant whose reference already points elsewhere ignores the call.
                    participant.FinishSession(this, success);
                }
            }
        }

        /// <summary>
        /// These play readouts fall back to defaults when there is no session or no play game:
        /// Circle, GameStarting, zero counts, -1 for the it order, and fixed status text.
        /// </summary>
        public DragonettePlayGame CurrentPlayGame => session?.Play?.Game ?? DragonettePlayGame.Circle;
        public DragonettePlayPhase CurrentPlayPhase => session?.Play?.Phase ?? DragonettePlayPhase.GameStarting;
        public int CurrentTagCount => session?.Play?.Tags ?? 0;
        public int CurrentFoundCount => session?.Play?.Found ?? 0;
        public int CurrentHiddenCount => session?.Play?.HiddenCount ?? 0;
        public int CurrentItOrder => session?.Play?.ItOrder ?? -1;
        public string PlayStatus => session?.Play?.Status(recovery) ?? "Playing";
        public string PlayCue => session?.Play?.Cue(recovery) ?? "!";
        /// <summary>
        /// Snapshot of the most recent finished session, written in FinishSession.
        /// </summary>
        public DragonettePlayGame LastPlayGame { get; private set; }
        public int LastTagCount { get; private set; }
        public int LastFoundCount { get; private set; }

        [SerializeField]
        private bool autonomousActivitiesEnabled = true;
        [SerializeField, Min(0.25f)]
        private float selectionInterval = 4f;
        [SerializeField, Range(0f, 1f)]
        private float minimumActivityScore = 0.38f;
        [SerializeField, Min(1f)]
        private float activityDuration = 12f;
        [SerializeField, Min(0f)]
        private float activityCooldown = 8f;
        [SerializeField, Min(2f)]
        private float reservationLease = 45f;
        [SerializeField, Range(0, 100)]
        private int assignmentPriority = 45;
        [SerializeField, Range(10f, 90f)]
        private float playDegreesPerSecond = 40f;

        /// <summary>
        /// Sibling components fetched in Awake; both are guaranteed present by RequireComponent.
        /// </summary>
        private DragonetteActivityBrain brain;
        private DragonetteRecoveryController recovery;
        /// <summary>
        /// Shared with every other participant of the same activity; null means idle.
        /// </summary>
        private SocialActivitySession session;
        private float nextSelectionTime;

        public bool AutonomousActivitiesEnabled => autonomousActivitiesEnabled;
        public bool IsBusy => session != null;
        public DragonetteSocialActivityPhase Phase
            => session?.Phase ?? DragonetteSocialActivityPhase.Idle;
        public HavenActivityProp CurrentProp => session?.Prop;
        public HavenActivityPose CurrentPose
            => session?.GetPose(brain) ?? HavenActivityPose.Stand;
        public IReadOnlyList<string> CurrentParticipantNames
            => session?.ParticipantNames ?? Array.Empty<string>();
        public DragonetteSocialActivityOutcome LastOutcome { get; private set; }
        public HavenActivityType LastActivityType { get; private set; }
        public float LastActivityEndedAt { get; private set; }

        /// <summary>
        /// Clamps the incoming values at runtime. The duration floor here is 0.05 seconds, which is
        /// lower than the inspector minimum of 1.
        /// </summary>
        public void ConfigureAutomation(bool enabled, float interval, float minimumScore, float duration, float cooldown)
        {
            autonomousActivitiesEnabled = enabled;
            selectionInterval = Mathf.Max(0.25f, interval);
            minimumActivityScore = Mathf.Clamp01(minimumScore);
            activityDuration = Mathf.Max(0.05f, duration);
            activityCooldown = Mathf.Max(0f, cooldown);
        }

        private void Awake()
        {
            brain = GetComponent<DragonetteActivityBrain>();
            recovery = GetComponent<DragonetteRecoveryController>();
            // A random first delay in the range 0 to selectionInterval spreads out when different
            // controllers first try to select.
            nextSelectionTime = Time.time + UnityEngine.Random.Range(0f, selectionInterval);
        }

        /// <summary>
        /// Non-coordinating participants return without ticking, so a shared session advances
        /// exactly once per frame no matter how many controllers share it.
        /// </summary>
        private void Update()
        {
            if (session != null)
            {
                if (session.Coordinator == this)
                {
                    session.Tick();
                }

                return;
            }

            if (!autonomousActivitiesEnabled || Time.time < nextSelectionTime)
            {
                return;
            }

            nextSelectionTime = Time.time + selectionInterval;
            TryStartBestActivity();
        }

        /// <summary>
        /// Only idle, joinable controllers can start or join. Companions are put in a fixed order,
        /// by RecoveryOrder then name, and props are tried from best score down until one can be
        /// reserved and its travel starts.
        /// </summary>
        public bool TryStartBestActivity()
        {
            if (!CanJoinActivity())
            {
                return false;
            }

            var controllers = FindObjectsByType<DragonetteSocialActivityController>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)
                .Where(candidate => candidate != null && candidate.CanJoinActivity())
                .OrderBy(candidate => candidate.recovery.RecoveryOrder)
                .ThenBy(candidate => candidate.name, StringComparer.Ordinal)
                .ToArray();
            var candidates = FindObjectsByType<HavenActivityProp>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)
                .Where(prop => prop != null && !prop.JourneyOnly && prop.CanUse(brain))
                .Select(prop => BuildCandidate(prop, controllers))
                .Where(candidate => candidate != null && candidate.Score >= minimumActivityScore)
                .OrderByDescending(candidate => candidate.Score)
                .ThenBy(candidate => candidate.Prop.name, StringComparer.Ordinal)
                .ToArray();

            foreach (var candidate in candidates)
            {
                if (TryStart(candidate))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Ranks the companions who can use the prop and always places this initiator first. It
        /// fills up to MaximumParticipants: extra members are taken freely until the prop's minimum
        /// is met, and after that only if they score at least 75% of minimumActivityScore (0.285
        /// with the default 0.38). The group is rejected if it is below the minimum or above
        /// Capacity.
        /// </summary>
        private ActivityCandidate BuildCandidate(HavenActivityProp prop, DragonetteSocialActivityController[] available)
        {
            var ranked = available
                .Where(candidate => prop.CanUse(candidate.brain))
                .Select(candidate => new ParticipantCandidate(candidate, candidate.brain.ScoreActivity(prop.ActivityTags) + FriendBonus(candidate)))
                .OrderByDescending(candidate => candidate.Score)
                .ThenBy(candidate => candidate.Controller.recovery.RecoveryOrder)
                .ToList();
            // The initiator must itself pass prop.CanUse. Otherwise the prop gets no candidate
            // from this controller.
            var initiator = ranked.FirstOrDefault(candidate => candidate.Controller == this);
            if (initiator == null)
            {
                return null;
            }

            ranked.Remove(initiator);
            var participants = new List<DragonetteSocialActivityController> { this };
            foreach (var candidate in ranked)
            {
                if (participants.Count >= prop.MaximumParticipants)
                {
                    break;
                }

                if (participants.Count < prop.MinimumParticipants || candidate.Score >= minimumActivityScore * 0.75f)
                {
                    participants.Add(candidate.Controller);
                }
            }

            if (participants.Count < prop.MinimumParticipants || participants.Count > prop.Capacity)
            {
                return null;
            }

            // Score is the group's mean tag interest plus the mean friend bonus of the
            // non-initiators (0 for a solo group). For example, interests 0.5 and 0.3 with a 0.1
            // bonus give 0.4 + 0.1 = 0.5.
            var score = participants.Average(participant => participant.brain.ScoreActivity(prop.ActivityTags));
            score += participants.Skip(1).Select(participant => FriendBonus(participant)).DefaultIfEmpty(0f).Average();
            return new ActivityCandidate(prop, participants, Mathf.Clamp01(score));
        }

        /// <summary>
        /// Combines both directions of friend affinity, scales the sum by 0.05, and never goes
        /// below zero. For example, affinities 2 and 4 give 0.3.
        /// </summary>
        private float FriendBonus(DragonetteSocialActivityController other)
        {
            if (other == this)
            {
                return 0f;
            }

            var preference = brain.GetFriendAffinity(other.recovery.RecoveryOrder);
            var reciprocal = other.brain.GetFriendAffinity(recovery.RecoveryOrder);
            return Mathf.Max(0f, (preference + reciprocal) * 0.05f);
        }

        /// <summary>
        /// Reserves the prop for the group's brains first. If that fails, the next candidate is
        /// tried.
        /// </summary>
        private bool TryStart(ActivityCandidate candidate)
        {
            var participantBrains = candidate.Participants.Select(participant => participant.brain).ToArray();
            if (!candidate.Prop.TryReserveGroup(participantBrains, reservationLease, out var reservation))
            {
                return false;
            }

            var sharedSession = new SocialActivitySession(
                this,
                candidate.Participants,
                reservation,
                activityDuration,
                reservationLease,
                assignmentPriority);
            // Only the coordinator's LastOutcome is reset here. The other participants keep theirs
            // until FinishSession overwrites it.
            LastOutcome = DragonetteSocialActivityOutcome.None;
            // The session is assigned to every participant before travel begins, so that a failed
            // BeginTravel's Abort reaches them through FinishSession and clears each one.
            foreach (var participant in candidate.Participants)
            {
                participant.session = sharedSession;
            }

            if (sharedSession.BeginTravel())
            {
                return true;
            }

            sharedSession.Abort();
            return false;
        }

        /// <summary>
        /// A controller is joinable only if it is enabled, idle, has both sibling components, is
        /// allowed to start autonomous activity, is not leaving furniture, and is not expected at a
        /// meal.
        /// </summary>
        private bool CanJoinActivity()
        {
            return isActiveAndEnabled && session == null && brain != null && recovery != null &&
                   recovery.CanStartAutonomousActivity && !recovery.IsExitingFurniture &&
                   !HavenHouseholdMealService.IsResidentExpectedForMeal(recovery);
        }

        /// <summary>
        /// Disabling any participant, not just the coordinator, aborts the shared session for the
        /// whole group.
        /// </summary>
        private void OnDisable()
        {
            session?.Abort();
        }

        /// <summary>
        /// Ignores reports about a session this controller no longer belongs to. Otherwise it
        /// records the results, clears the session, and delays the next selection by
        /// activityCooldown.
        /// </summary>
        private void FinishSession(SocialActivitySession finished, bool success)
        {
            if (session != finished)
            {
                return;
            }

            LastActivityType = finished.Prop.ActivityType;
            LastPlayGame = finished.Play?.Game ?? DragonettePlayGame.Circle;
            LastTagCount = finished.Play?.Tags ?? 0;
            LastFoundCount = finished.Play?.Found ?? 0;
            LastOutcome = success ? DragonetteSocialActivityOutcome.Completed : DragonetteSocialActivityOutcome.Interrupted;
            LastActivityEndedAt = Time.time;
            session = null;
            nextSelectionTime = Time.time + activityCooldown;
        }
    }
}
