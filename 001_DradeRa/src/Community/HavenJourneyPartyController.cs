/*
 * Keeps a party of up to three dragonette companions moving with the player and runs three group
 * activities: settling at the communal camp, travelling in formation on foot, in flight or
 * swimming, and swimming lessons with Tide. Party membership is a HavenJourneyPartyState read from
 * the active save slot; OwnsCurrentSave compares the loaded key and slot with the live save and
 * gates almost every path, so a newly mounted save never receives the previous save's changes.
 * Update runs in a fixed order: restore saved invitations, drive the camp reservation, refresh the
 * formation, then do swimming bookkeeping. Camp and swimming practice refuse to start while the
 * other runs, and both stand the formation down. Companions are found once by parsing each
 * DragonetteIdentity display name in the scene into a HavenFriend.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using DradeRa.Atmosphere;
using DradeRa.Creatures.Dragonettes;
using DradeRa.Environments;
using DradeRa.Missions;
using DradeRa.Water;
using DradeRa.UI;

namespace DradeRa.Community
{
    /// <summary>
    /// Only one instance per GameObject is allowed; Configure also requires it to sit on the same
    /// GameObject as the FantasyDayNightController, and the static Active points at the last
    /// configured instance until it is destroyed.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class HavenJourneyPartyController : MonoBehaviour, IGameplayHudSource
    {
        /// <summary>
        /// Non-null exactly while a camp activity runs, which is what IsCampActivityActive reports;
        /// only ReleaseCampImmediately clears it, after releasing the reservation.
        /// </summary>
        private HavenActivityReservation campReservation;
        /// <summary>
        /// Residents whose journey activity actually began, so a failed start or a release ends
        /// only those and not residents that were never started.
        /// </summary>
        private readonly List<DragonetteRecoveryController> campResidents =
            new List<DragonetteRecoveryController>();
        /// <summary>
        /// One route per reservation entry, in reservation order; EndCampActivity replaces each
        /// route's points with an exit route without reordering.
        /// </summary>
        private readonly List<CampRoute> campRoutes = new List<CampRoute>();
        /// <summary>
        /// Set once exit routes are planned; while true the party is walking out, and further end
        /// requests can only narrow resumeAfterCamp.
        /// </summary>
        private bool campExiting;
        /// <summary>
        /// Whether residents resume following once the exit walk completes; later end requests are
        /// AND-ed in, so any request not to resume wins.
        /// </summary>
        private bool resumeAfterCamp;
        /// <summary>
        /// First unfinished route index, or the route count when every route is finished.
        /// </summary>
        private int campMovingIndex;
        [SerializeField, Min(1f)] private float campParticipationRadius = 20f;
        [SerializeField, Min(0.1f)] private float campArrivalDistance = 0.6f;
        [SerializeField, Min(1f)] private float campApproachTimeout = 30f;
        /// <summary>
        /// Speed factor passed to MoveWithinResidentActivity for every camp leg, entering or
        /// leaving.
        /// </summary>
        [SerializeField, Range(1f, 2f)] private float campRushSpeed = 1.5f;
        [SerializeField, Min(0.1f)] private float formationClearance = 0.8f;
        [SerializeField, Min(0.05f)] private float formationArrivalDistance = 0.2f;
        /// <summary>
        /// Slots, eligibility and orders are rebuilt at most once per this many seconds; trail
        /// recording and crossing steering still run every frame.
        /// </summary>
        [SerializeField, Min(0.1f)] private float formationRefreshSeconds = 0.5f;
        /// <summary>
        /// Slack used by regroup and company checks, and doubled as the tolerance before flight
        /// lead may rotate.
        /// </summary>
        [SerializeField, Min(0.2f)] private float regroupDistance = 1f;
        /// <summary>
        /// Followers that accepted a slot on the latest refresh; anyone dropped from this list gets
        /// ClearJourneyFormation on the next refresh.
        /// </summary>
        private readonly List<FollowMyLeader> formationFollowers = new List<FollowMyLeader>();
        /// <summary>
        /// Leader-relative slot offsets from the latest refresh, keyed by friend; IsPartyRegrouped
        /// treats a friend without an entry as not yet in the party.
        /// </summary>
        private readonly Dictionary<HavenFriend, Vector3> formationSlots =
            new Dictionary<HavenFriend, Vector3>();
        /// <summary>
        /// Found lazily by the "Player" tag in UpdateJourneyFormation; until then camp, regroup and
        /// company checks all fail.
        /// </summary>
        private Transform formationLeader;
        /// <summary>
        /// Time gate for the formation refresh; setting it to zero forces a rebuild on the next
        /// frame.
        /// </summary>
        private float nextFormationRefresh;
        [SerializeField, Min(1f)] private float crossingApproachRadius = 24f;
        [SerializeField, Min(0.5f)] private float mountainRouteCorridorRadius = 6f;
        /// <summary>
        /// Breadcrumb trail of leader positions; TryBehind gives a point a given distance back
        /// along where the leader actually went, so followers take the same line through narrow
        /// places.
        /// </summary>
        private readonly HavenJourneyTrail journeyTrail =
            new HavenJourneyTrail(128, 0.5f, 4f);

        /// <summary>
        /// The scene object named "Haven Camp Culvert Bridge", found by CacheResidents; null when
        /// the scene has none.
        /// </summary>
        private Transform narrowCrossing;

        /// <summary>
        /// Cache of the active camp root and its "Ramp foot" child, looked up again only when the
        /// camp root changes.
        /// </summary>
        private Transform campCrossingRoot;
        private Transform campCrossingFoot;
        /// <summary>
        /// Trail distance each path-following follower should keep behind the leader;
        /// UpdateCrossingSteering re-aims them every frame between refreshes.
        /// </summary>
        private readonly Dictionary<FollowMyLeader, float> crossingDistances =
            new Dictionary<FollowMyLeader, float>();
        /// <summary>
        /// Order of followers along the trail; kept across refreshes so places only change through
        /// UpdateCrossingOrder's margin.
        /// </summary>
        private readonly List<FollowMyLeader> crossingOrder = new List<FollowMyLeader>();
        /// <summary>
        /// Flight order; index 0 flies lead, and the list rotates so lead is shared.
        /// </summary>
        private readonly List<FollowMyLeader> flightOrder = new List<FollowMyLeader>();
        [SerializeField, Min(10f)] private float flightLeadTurnSeconds = 25f;
        private float nextFlightLeadTurn;
        /// <summary>
        /// Leader forward from the previous flight refresh, compared with the current one to tell
        /// whether the leader is flying straight.
        /// </summary>
        private Vector3 flightHeading;

        /// <summary>
        /// Progress through one resident's camp path; Next indexes Points, and
        /// BestRemainingDistance with LastProgressAt measure how long the current leg has gone
        /// without getting closer.
        /// </summary>
        private sealed class CampRoute
        {
            public DragonetteRecoveryController Resident;
            public HavenActivitySlot Slot;
            public Vector3[] Points;
            public int Next;
            public float LastProgressAt;
            /// <summary>
            /// Infinity makes the first distance measured on a new leg count as progress.
            /// </summary>
            public float BestRemainingDistance = float.PositiveInfinity;
            public bool Finished { get { return Next >= Points.Length; } }
        }

        /// <summary>
        /// Gives the active project's camp activity only when the save is owned, the leader is
        /// known, the camp reports itself available and the leader stands within
        /// campParticipationRadius of it; otherwise null.
        /// </summary>
        public HavenActivityProp NearbyCamp
        {
            get
            {
                if (!OwnsCurrentSave || !formationLeader)
                {
                    return null;
                }

                HavenActivityProp camp = MoonlightCommunalCampProject.Active
                    ? MoonlightCommunalCampProject.Active.CampActivity
                    : null;
                return camp && camp.IsAvailable &&
                    Vector3.Distance(
                        formationLeader.position,
                        camp.transform.position) <= campParticipationRadius
                    ? camp
                    : null;
            }
        }

        /// <summary>
        /// A null NearbyCamp gets its own build-and-travel message; otherwise the full checks of
        /// TryBeginCampActivity decide.
        /// </summary>
        public bool TryBeginNearbyCamp(out string reason)
        {
            HavenActivityProp camp = NearbyCamp;
            if (!camp)
            {
                reason = "Build the separate communal camp with Violet, then bring "
                    + "the party to Pinewatch";
                return false;
            }

            return TryBeginCampActivity(camp, out reason);
        }

        public bool IsCampActivityActive { get { return campReservation != null; } }
        public bool IsLeavingCamp { get { return IsCampActivityActive && campExiting; } }

        /// <summary>
        /// Describes the first unfinished route: if the player stands on that resident's current
        /// leg it names the resident and asks the player to move, otherwise it gives the general
        /// arrival message; "Everyone" covers a missing route or identity.
        /// </summary>
        public string CampArrivalMessage
        {
            get
            {
                CampRoute route = campRoutes.FirstOrDefault(r => !r.Finished);
                string who = route != null && route.Resident && route.Resident.Identity
                    ? route.Resident.Identity.DisplayName : "Everyone";
                if (route != null && PlayerBlocksCampRoute(route))
                {
                    return $"Please step aside from {who}'s route at the ramp or doorway "
                        + "so they can enter camp.";
                }

                return "Your friends are rushing into camp together. "
                    + "Come inside and join them.";
            }
        }
        /// <summary>
        /// Counts exit walks that reach their end; a release triggered by a failure or timeout
        /// during exit does not count.
        /// </summary>
        public uint CompletedCampDepartures { get; private set; }
        /// <summary>
        /// Counts end requests made while the party was not already leaving, so repeated requests
        /// during one exit count once.
        /// </summary>
        public uint RequestedCampDepartures { get; private set; }

        /// <summary>
        /// True only while entering is done and every resident has finished its route, is still in
        /// its activity and stands within campArrivalDistance of its slot anchor; false while
        /// leaving or with no routes.
        /// </summary>
        public bool IsSettledAtCamp
        {
            get
            {
                return campReservation != null && campReservation.IsValid &&
                    !campExiting && campRoutes.Count > 0 &&
                    campRoutes.All(r => r.Finished && r.Resident &&
                        r.Resident.IsPerformingResidentActivity &&
                        Vector3.Distance(r.Resident.transform.position, r.Slot.Anchor.position) <=
                            campArrivalDistance);
            }
        }

        /// <summary>
        /// Checks run cheapest first and nothing changes until the reservation succeeds; after that
        /// each failure releases the reservation and undoes any resident already started, so a
        /// false return leaves no camp state behind.
        /// </summary>
        public bool TryBeginCampActivity(HavenActivityProp prop, out string reason)
        {
            reason = string.Empty;
            if (!MoonlightCommunalCampProject.Active ||
                !MoonlightCommunalCampProject.Active.IsComplete ||
                prop !=
                    MoonlightCommunalCampProject.Active.CampActivity)
            {
                reason = "Build the separate communal camp with Violet first";
                return false;
            }

            // Only the companion check fills reason here; the other conditions return false with
            // reason still empty.
            if (!OwnsCurrentSave || HasActiveStory() || IsPractisingSwimming ||
                IsReturningFromSwimmingPractice ||
                IsCampActivityActive || !prop || !AreCampCompanionsNearbyAndGrounded(out reason))
            {
                return false;
            }

            if (!formationLeader ||
                Vector3.Distance(formationLeader.position, prop.transform.position) >
                    campParticipationRadius)
            {
                reason = "Bring the party closer to camp";
                return false;
            }

            // Every companion must map to a live resident with a DragonetteActivityBrain; one
            // missing brain refuses the whole party before anything is reserved.
            var brains = new List<DragonetteActivityBrain>();
            foreach (HavenFriend friend in state.Companions)
            {
                if (!residents.TryGetValue(friend, out DragonetteRecoveryController recovery) ||
                    !recovery || !recovery.TryGetComponent(out DragonetteActivityBrain brain))
                {
                    reason = "A companion cannot join this activity";
                    return false;
                }
                brains.Add(brain);
            }

            // The same 15f is passed to Refresh each frame while the activity runs.
            if (!prop.TryReserveGroup(
                    brains,
                    15f,
                    out HavenActivityReservation reservation))
            {
                reason = "There is not enough available space for the party";
                return false;
            }

            // Each resident gets its own route to its reserved slot; straight
            // lines between the anchors would pass through the walls.
            var routes = new List<CampRoute>();
            // All routes are planned before any resident starts, so a resident whose route cannot
            // be grounded aborts with nobody moved.
            foreach (HavenActivityReservation.Entry entry in reservation.Entries)
            {
                DragonetteRecoveryController resident = entry.Participant
                    .GetComponent<DragonetteRecoveryController>();
                if (!resident ||
                    !TryPlanCampRoute(
                        prop.transform, resident, entry.Slot, false, out Vector3[] points))
                {
                    reservation.Release();
                    reason = "Meet beside the camp approach before settling";
                    return false;
                }
                routes.Add(new CampRoute { Resident = resident, Slot = entry.Slot, Points = points });
            }

            // Starting is the first step with side effects on residents; if one refuses, everyone
            // in campResidents so far is ended with resume set and the list cleared.
            foreach (CampRoute route in routes)
            {
                if (!route.Resident.TryBeginJourneyActivity(this, route.Slot.Anchor))
                {
                    foreach (DragonetteRecoveryController r in campResidents)
                    {
                        if (r)
                        {
                            r.EndJourneyActivity(this, true);
                        }
                    }
                    campResidents.Clear();
                    reservation.Release();
                    reason = "Wait until everyone is ready to settle";
                    return false;
                }
                campResidents.Add(route.Resident);
            }

            // State is committed only after every resident started; the formation is cleared so
            // its steering does not compete with the camp routes.
            campRoutes.AddRange(routes);
            campReservation = reservation;
            campExiting = false;
            campMovingIndex = 0;
            ResetCampProgress();
            ClearJourneyFormation();
            return true;
        }

        /// <summary>
        /// Each companion must be in ResidentFollowing, not on a tree, within
        /// campParticipationRadius of the leader, and standing on ground found within 0.65
        /// vertically; a friend 0.8 above the found ground is treated as airborne. A follower still
        /// sharing flight or swimming is also refused.
        /// </summary>
        private bool AreCampCompanionsNearbyAndGrounded(out string reason)
        {
            reason = string.Empty;
            if (!formationLeader || state.Companions.Count == 0)
            {
                reason = "Invite friends to camp together";
                return false;
            }

            foreach (HavenFriend friend in state.Companions)
            {
                if (!residents.TryGetValue(friend, out DragonetteRecoveryController recovery) ||
                    !recovery ||
                    recovery.State !=
                        DragonetteRecoveryState.ResidentFollowing ||
                    recovery.IsTreeTraversalActive ||
                    Vector3.Distance(recovery.transform.position, formationLeader.position) >
                        campParticipationRadius ||
                    !recovery.TryGetActivityGround(recovery.transform.position, out Vector3 onGround, 0.35f) ||
                    Mathf.Abs(onGround.y - recovery.transform.position.y) > 0.65f)
                {
                    reason = $"Wait for {friend} to reach the dry camp approach";
                    return false;
                }

                FollowMyLeader follower = recovery.GetComponent<FollowMyLeader>();
                if (follower && (follower.IsSharingFlight || follower.IsSharingSwimming))
                {
                    reason = $"Let {friend} land before settling";
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Works in the camp's local frame, where the shown constants mark a deck around the origin
        /// (about |x|&lt;8, |z|&lt;5.2), a ramp on +z (|x|&lt;2.2, z 5.2 to 14.5) and side detours
        /// at x=±13. A resident at local (10, 0, 3) heading to a slot at x=3 gets lane 0.7 and the
        /// points (13,3), (13,10), foot lane, door lane, (0.7,0), (3,0), then the anchor. Needs the
        /// children "Ramp foot" and "Camp entry".
        /// </summary>
        private static bool TryPlanCampRoute(
            Transform camp,
            DragonetteRecoveryController resident,
            HavenActivitySlot slot,
            bool exiting,
            out Vector3[] points)
        {
            points = null;
            Transform foot = camp.Find("Ramp foot");
            Transform door = camp.Find("Camp entry");
            if (!foot || !door || !slot)
            {
                return false;
            }

            Vector3 actor = camp.InverseTransformPoint(resident.transform.position);
            Vector3 slotLocal = camp.InverseTransformPoint(slot.Anchor.position);
            var raw = new List<Vector3>();

            // Give each resident a short private lane at the doorway and ramp.
            float lane = Mathf.Clamp(slotLocal.x, -0.7f, 0.7f);
            // Door and foot lanes offset by a world distance along camp.right, while Local goes
            // through TransformPoint and so includes the camp's scale; points are 0.025 above
            // local ground level.
            Vector3 DoorLane() => door.position + camp.right * lane;
            Vector3 FootLane() => foot.position + camp.right * lane;
            Vector3 Local(float x, float z) =>
                camp.TransformPoint(new Vector3(x, 0.025f, z));

            if (exiting)
            {
                // Return to the deck, then a ground point outside the profile,
                // before joining whatever party order is current.
                if (actor.y > -0.4f && actor.z >= -6f && actor.z < 5.2f &&
                    Mathf.Abs(actor.x) < 9f)
                {
                    // Inside the deck box the resident first drops straight to the deck centre
                    // line z=0, moves along it to its lane, then heads to the doorway.
                    raw.Add(Local(actor.x, 0f));
                    raw.Add(Local(lane, 0f));
                    raw.Add(DoorLane());
                }
                else if (actor.z < 9f)
                {
                    // Off the deck with z below 9: a resident already on the ramp goes straight to
                    // the foot, others detour out to x=±13 on their own side and come round at
                    // z=10. Residents at z of 9 or more go directly to the foot.
                    bool onRamp = Mathf.Abs(actor.x) < 2.2f && actor.z >= 5.2f;
                    if (!onRamp)
                    {
                        float side = actor.x < 0f ? -13f : 13f;
                        raw.Add(Local(side, Mathf.Clamp(actor.z, -10f, 9f)));
                        raw.Add(Local(side, 10f));
                    }
                }
                // Every exit route ends at the foot lane; EndCampActivity appends a spread waiting
                // point after it.
                raw.Add(FootLane());
            }
            else
            {
                // Entry checks use a deck box (|x|<8) narrower than the exit box (|x|<9), and a
                // ramp bounded at z=14.5.
                bool onDeck = actor.y > -0.4f && Mathf.Abs(actor.x) < 8f &&
                    Mathf.Abs(actor.z) < 5.2f;
                bool onRamp = Mathf.Abs(actor.x) < 2.2f &&
                    actor.z >= 5.2f && actor.z <= 14.5f;
                // A resident on the deck skips straight to the final three points; one on the ramp
                // adds only the doorway.
                if (!onDeck)
                {
                    if (!onRamp)
                    {
                        // Only residents beside the camp (z<9, |x|<13) need the side detour; those
                        // further out approach the ramp foot directly.
                        if (actor.z < 9f && Mathf.Abs(actor.x) < 13f)
                        {
                            float side = actor.x < 0f ? -13f : 13f;
                            raw.Add(Local(side, Mathf.Clamp(actor.z, -10f, 9f)));
                            raw.Add(Local(side, 10f));
                        }
                        raw.Add(FootLane());
                    }
                    raw.Add(DoorLane());
                }
                // The last three points always move along z=0 to the lane, then sideways to the
                // slot's x, then onto the anchor itself.
                raw.Add(Local(lane, 0f));
                raw.Add(Local(slotLocal.x, 0f));
                raw.Add(slot.Anchor.position);
            }

            // Every point is replaced by the ground TryGetActivityGround finds; one point without
            // ground, or ground more than 4 from the planned height, fails the whole route.
            for (int i = 0; i < raw.Count; i++)
            {
                if (!resident.TryGetActivityGround(
                        raw[i], out Vector3 onGround, 0.35f) ||
                    Mathf.Abs(onGround.y - raw[i].y) > 4f)
                {
                    return false;
                }
                raw[i] = onGround;
            }

            points = raw.ToArray();
            return points.Length > 0;
        }

        /// <summary>
        /// Returns true when the player's body overlaps the resident's current leg: the player's
        /// centre is projected onto the flat segment from the resident's centre to the next point,
        /// then tested for vertical overlap of half heights and flat distance under the summed
        /// radii plus 0.1. Radii 0.4 and 0.5 count as blocking within 1.0.
        /// </summary>
        private bool PlayerBlocksCampRoute(CampRoute route)
        {
            if (route.Finished || !formationLeader || !route.Resident)
            {
                return false;
            }

            var avatar = formationLeader.GetComponent<CharacterBodyContact>();
            var actor = route.Resident.GetComponent<CharacterBodyContact>();
            if (!avatar || !actor || !avatar.Participates || !actor.Participates)
            {
                return false;
            }

            avatar.Shape(out Vector3 avatarCenter, out float avatarRadius, out float avatarHalf);
            actor.Shape(out Vector3 actorCenter, out float actorRadius, out float actorHalf);
            // The goal is lifted by the resident's own centre offset from its pivot, so the
            // segment runs centre to centre rather than from body centre to ground point.
            Vector3 goal = route.Points[route.Next] +
                (actorCenter - route.Resident.transform.position);
            Vector3 segment = goal - actorCenter;
            Vector3 flatSegment = Vector3.ProjectOnPlane(segment, Vector3.up);
            // A flat segment shorter than 0.01 (squared length 0.0001) is treated as a point and
            // tested at the resident's centre.
            float t = flatSegment.sqrMagnitude > 0.0001f
                ? Mathf.Clamp01(Vector3.Dot(
                    Vector3.ProjectOnPlane(avatarCenter - actorCenter, Vector3.up),
                    flatSegment) / flatSegment.sqrMagnitude)
                : 0f;
            Vector3 closest = Vector3.Lerp(actorCenter, goal, t);
            float overlapHeight = avatarHalf + actorHalf;
            bool verticalMatch = Mathf.Abs(closest.y - avatarCenter.y) < overlapHeight;
            float flatDistance = Vector3.ProjectOnPlane(
                closest - avatarCenter, Vector3.up).magnitude;
            return verticalMatch && flatDistance < avatarRadius + actorRadius + 0.1f;
        }

        /// <summary>
        /// Restarts the stall timer on every route; used whenever routes are replaced or
        /// re-targeted together.
        /// </summary>
        private void ResetCampProgress()
        {
            foreach (CampRoute route in campRoutes)
            {
                ResetCampProgress(route);
            }
        }

        private static void ResetCampProgress(CampRoute route)
        {
            route.BestRemainingDistance = float.PositiveInfinity;
            route.LastProgressAt = Time.time;
        }

        /// <summary>
        /// Called each frame from Update before the formation refresh. Order: losing the save
        /// releases with no resume; an invalid reservation or lost leader releases; on entry, a
        /// story starting or the leader leaving the radius begins the exit; pausing stops here; a
        /// failed Refresh or a resident leaving its activity releases; then settled residents
        /// pushed off their slot are sent back, and each unfinished route takes one step with a
        /// stall timeout.
        /// </summary>
        private void UpdateCampReservation()
        {
            if (!IsCampActivityActive)
            {
                return;
            }
            if (!OwnsCurrentSave)
            {
                ReleaseCampImmediately(false);
                return;
            }
            if (!campReservation.IsValid || !formationLeader)
            {
                // Residents resume following only when no story is running.
                ReleaseCampImmediately(!HasActiveStory());
                return;
            }

            if (!campExiting && (HasActiveStory() ||
                Vector3.Distance(formationLeader.position,
                    campReservation.Prop.transform.position) > campParticipationRadius))
            {
                // EndCampActivity can release at once, so activity and pause are rechecked before
                // anything else touches campReservation.
                EndCampActivity(!HasActiveStory());
            }
            if (!IsCampActivityActive || Time.timeScale <= 0f)
            {
                return;
            }

            if (!campReservation.Refresh(15f) || campRoutes.Any(r =>
                !r.Resident || !r.Resident.IsPerformingResidentActivity))
            {
                ReleaseCampImmediately(OwnsCurrentSave);
                return;
            }

            if (!campExiting)
            {
                // A finished resident pushed more than campArrivalDistance off its slot gets its
                // last point again, which on an entry route is the slot anchor, and every stall
                // timer restarts.
                bool separated = false;
                foreach (CampRoute route in campRoutes)
                {
                    if (route.Finished &&
                        Vector3.Distance(
                            route.Resident.transform.position,
                            route.Slot.Anchor.position) > campArrivalDistance)
                    {
                        route.Next = route.Points.Length - 1;
                        separated = true;
                    }
                }
                if (separated)
                {
                    campMovingIndex = 0;
                    ResetCampProgress();
                }
            }

            campMovingIndex =
                campRoutes.FindIndex(r => !r.Finished);

            // All routes finished: an exit counts as a completed departure and releases with the
            // remembered resume choice, while a finished entry holds every resident in its
            // activity each frame.
            if (campMovingIndex < 0)
            {
                campMovingIndex = campRoutes.Count;
                if (campExiting)
                {
                    CompletedCampDepartures += 1;
                    ReleaseCampImmediately(resumeAfterCamp);
                    return;
                }
                foreach (CampRoute route in campRoutes)
                {
                    route.Resident.HoldWithinResidentActivity(
                        this, formationLeader.position);
                }
                return;
            }

            // If a route makes no progress for a bounded period, the whole
            // party leaves camp.
            foreach (CampRoute route in campRoutes)
            {
                // Residents that already arrived are held in place while the others keep walking.
                if (route.Finished)
                {
                    route.Resident.HoldWithinResidentActivity(
                        this, formationLeader.position);
                    continue;
                }

                Vector3 target = route.Points[route.Next];
                float remainingDistance = Vector3.Distance(
                    route.Resident.transform.position, target);
                // Reaching a point within campArrivalDistance advances to the next point, and the
                // stall timer restarts for the new leg.
                if (remainingDistance <= campArrivalDistance)
                {
                    route.Next++;
                    ResetCampProgress(route);
                    continue;
                }

                // A refused move ends the whole activity at once rather than leaving one resident
                // stranded on its route.
                if (!route.Resident.MoveWithinResidentActivity(
                        this, target, campRushSpeed))
                {
                    ReleaseCampImmediately(OwnsCurrentSave);
                    return;
                }

                // Progress must beat the best distance by more than 0.05: going from 3.00 to 2.97
                // does not restart the timer, 3.00 to 2.90 does.
                if (remainingDistance < route.BestRemainingDistance - 0.05f)
                {
                    route.BestRemainingDistance = remainingDistance;
                    route.LastProgressAt = Time.time;
                }
                else if (!campExiting && PlayerBlocksCampRoute(route))
                {
                    // While entering, a player standing on the route pauses the stall timer so
                    // blocking does not trigger an exit; on the way out blocking is not excused.
                    ResetCampProgress(route);
                }
                else if (Time.time - route.LastProgressAt >= campApproachTimeout)
                {
                    // A stall on the way out releases immediately; a stall on the way in starts a
                    // normal exit that resumes following.
                    if (campExiting)
                    {
                        ReleaseCampImmediately(OwnsCurrentSave);
                        return;
                    }

                    EndCampActivity(true);
                    return;
                }
            }
        }

        /// <summary>
        /// Plans exit routes for everyone and sets campExiting; the walk itself is driven by
        /// UpdateCampReservation. Without ownership, when disabled, or with an invalid reservation
        /// it releases at once. A second call during an exit only narrows resumeAfterCamp.
        /// </summary>
        public void EndCampActivity(bool resumeFollowing = true)
        {
            if (!IsCampActivityActive)
            {
                return;
            }
            if (!campExiting)
            {
                RequestedCampDepartures += 1;
            }
            if (!OwnsCurrentSave || !isActiveAndEnabled ||
                !campReservation.IsValid)
            {
                ReleaseCampImmediately(OwnsCurrentSave && resumeFollowing);
                return;
            }
            if (campExiting)
            {
                resumeAfterCamp &= resumeFollowing;
                return;
            }

            // Walk out through the door and down the ramp, then wait at a spread
            // point beside the ramp foot.
            for (int i = 0; i < campRoutes.Count; i++)
            {
                // Any resident whose exit cannot be planned or grounded ends the activity for
                // everyone at once.
                CampRoute route = campRoutes[i];
                if (!route.Resident || !TryPlanCampRoute(
                        campReservation.Prop.transform,
                        route.Resident,
                        route.Slot,
                        true,
                        out Vector3[] points))
                {
                    ReleaseCampImmediately(OwnsCurrentSave && resumeFollowing);
                    return;
                }
                // Waiting points spread along camp.right around the ramp foot, 1.8 apart and
                // centred: with three residents the offsets are -1.8, 0 and 1.8, in route order.
                Vector3 origin = campReservation.Prop.transform.Find("Ramp foot").position +
                    campReservation.Prop.transform.right *
                    ((i - (campRoutes.Count - 1) * 0.5f) * 1.8f);
                if (!route.Resident.TryGetActivityGround(origin, out Vector3 start, 0.35f))
                {
                    ReleaseCampImmediately(OwnsCurrentSave && resumeFollowing);
                    return;
                }
                // The grounded spread point goes after the planned exit, and Next starts again at
                // the first point.
                route.Points = points.Concat(new[] { start }).ToArray();
                route.Next = 0;
            }

            campExiting = true;
            resumeAfterCamp = resumeFollowing;
            campMovingIndex = 0;
            ResetCampProgress();
        }

        /// <summary>
        /// Ends each started resident: without ownership only its resident activity is ended;
        /// otherwise its journey activity is ended and it resumes following only if asked and still
        /// in the party. Then all camp state is cleared and the formation is forced to rebuild next
        /// frame.
        /// </summary>
        private void ReleaseCampImmediately(bool resumeFollowing)
        {
            foreach (DragonetteRecoveryController recovery in campResidents)
            {
                if (!recovery)
                {
                    continue;
                }
                if (!OwnsCurrentSave)
                {
                    recovery.EndResidentActivity(this);
                    continue;
                }

                // Party membership is read by parsing the identity's display name, as
                // CacheResidents does.
                bool currentCompanion = recovery.Identity &&
                    Enum.TryParse(recovery.Identity.DisplayName,
                        out HavenFriend friend) &&
                    state.Contains(friend);
                recovery.EndJourneyActivity(
                    this, resumeFollowing && currentCompanion);
            }

            campResidents.Clear();
            campRoutes.Clear();
            // Null-conditional so a release without a reservation still resets the rest of the
            // camp state.
            campReservation?.Release();
            campReservation = null;
            campExiting = false;
            campMovingIndex = 0;
            nextFormationRefresh = 0f;
        }

        /// <summary>
        /// Steps in order: stand the formation down during stories, camp or swimming practice; find
        /// the leader; record the trail and re-steer path followers every frame; then, at most
        /// every formationRefreshSeconds, size the slots, decide whether the party is crossing,
        /// flying or swimming, assign each companion a slot and optional trail target, and drop
        /// followers no longer assigned.
        /// </summary>
        private void UpdateJourneyFormation()
        {
            if (!OwnsCurrentSave || HasActiveStory() ||
                IsCampActivityActive || IsPractisingSwimming ||
                IsReturningFromSwimmingPractice)
            {
                ClearJourneyFormation();
                return;
            }
            // While paused or with no residents the current formation is left as it is rather than
            // cleared.
            if (Time.timeScale <= 0f || residents.Count == 0)
            {
                return;
            }
            if (!formationLeader)
            {
                GameObject player = GameObject.FindGameObjectWithTag("Player");
                formationLeader = player ? player.transform : null;
            }
            if (!formationLeader)
            {
                ClearJourneyFormation();
                return;
            }

            // Record outside the normal refresh gate so small leader motion
            // is retained.
            journeyTrail.Record(formationLeader.position);
            // Runs every frame, between refreshes, so path followers keep chasing a trail point
            // that moves with the leader.
            UpdateCrossingSteering();
            if (Time.time < nextFormationRefresh)
            {
                return;
            }
            nextFormationRefresh = Time.time + formationRefreshSeconds;

            IReadOnlyList<HavenFriend> companions = state.Companions;
            if (companions.Count == 0)
            {
                ClearJourneyFormation();
                return;
            }

            // Per-axis maximum over all companions, so every slot is spaced for the widest and
            // longest body: envelopes (0.8, 1.5) and (1.2, 1.1) give (1.2, 1.5).
            Vector2 sharedFootprint = Vector2.zero;
            foreach (HavenFriend friend in companions)
            {
                if (residents.TryGetValue(friend, out DragonetteRecoveryController recovery) &&
                    recovery)
                {
                    sharedFootprint = Vector2.Max(
                        sharedFootprint,
                        MeasureBodyEnvelope(recovery.transform));
                }
            }
            // MeasureBodyEnvelope returns at least 0.1 on each axis, so a zero here means no
            // companion had a live resident.
            if (sharedFootprint.x <= 0f || sharedFootprint.y <= 0f)
            {
                ClearJourneyFormation();
                return;
            }

            Vector2 leaderFootprint = MeasureBodyEnvelope(formationLeader);
            float leaderLength = leaderFootprint.y;
            WowDragonController leaderFlight =
                formationLeader.GetComponent<WowDragonController>();
            // The camp's ramp foot counts as a narrow crossing, so the camp root's child is looked
            // up again only when a different camp becomes active.
            Transform campRoot = MoonlightCommunalCampProject.Active
                ? MoonlightCommunalCampProject.Active.CampRoot : null;
            if (campRoot != campCrossingRoot)
            {
                campCrossingRoot = campRoot;
                campCrossingFoot = campRoot ? campRoot.Find("Ramp foot") : null;
            }
            // Mountain routes apply only while the leader walks; any of the three route sources
            // within mountainRouteCorridorRadius of the leader is enough.
            bool mountainRoute = leaderFlight &&
                !leaderFlight.IsFlying && !leaderFlight.IsSwimming &&
                ((HavenOccasionController.Active != null &&
                     HavenOccasionController.Active.IsNearWarmMountainRoute(
                         formationLeader,
                         mountainRouteCorridorRadius)) ||
                 (CloudfernExpedition.Active != null &&
                     CloudfernExpedition.Active.IsNearHomePracticeApproach(
                         formationLeader,
                         mountainRouteCorridorRadius)) ||
                 CloudfernGroundRoutes.IsNear(
                     formationLeader,
                     mountainRouteCorridorRadius));
            // Crossing mode also needs the leader walking, and switches on when the leader or any
            // current follower nears a narrow crossing, or on a mountain route.
            bool crossing = leaderFlight &&
                !leaderFlight.IsFlying && !leaderFlight.IsSwimming &&
                (mountainRoute ||
                 IsNearNarrowCrossing(formationLeader) ||
                 formationFollowers.Exists(f => f &&
                     IsNearNarrowCrossing(f.transform)));
            // Only companions in ResidentFollowing, not on a tree and with a FollowMyLeader can
            // take part in crossing or flight order.
            var eligible = new List<FollowMyLeader>(companions.Count);
            foreach (HavenFriend friend in companions)
            {
                if (!residents.TryGetValue(friend, out DragonetteRecoveryController recovery) ||
                    !recovery || recovery.State !=
                        DragonetteRecoveryState.ResidentFollowing ||
                    recovery.IsTreeTraversalActive)
                {
                    continue;
                }
                FollowMyLeader follower = recovery.GetComponent<FollowMyLeader>();
                if (follower)
                {
                    eligible.Add(follower);
                }
            }
            UpdateCrossingOrder(eligible, crossing);
            bool flying = leaderFlight && leaderFlight.IsFlying;
            bool swimming = leaderFlight && leaderFlight.IsSwimming;
            UpdateFlightOrder(eligible, flying);

            var nextFollowers = new List<FollowMyLeader>(companions.Count);
            formationSlots.Clear();
            crossingDistances.Clear();
            // The loop index is the companion's position in the party, so skipped companions still
            // leave their ground and swimming slots empty rather than shifting the others.
            for (int i = 0; i < companions.Count; i++)
            {
                HavenFriend friend = companions[i];
                if (!residents.TryGetValue(friend, out DragonetteRecoveryController recovery) ||
                    !recovery ||
                    recovery.State !=
                        DragonetteRecoveryState.ResidentFollowing ||
                    recovery.IsTreeTraversalActive)
                {
                    continue;
                }
                FollowMyLeader follower = recovery.GetComponent<FollowMyLeader>();

                Vector3 slot = HavenJourneyFormation.Slot(
                    i,
                    companions.Count,
                    sharedFootprint,
                    leaderLength,
                    formationClearance);
                // Flight slots come from flightOrder position, so rotating the lead changes slots;
                // a flying companion not in flightOrder keeps its ground slot.
                int flightIndex = flightOrder.IndexOf(follower);
                if (flying && flightIndex >= 0)
                {
                    slot = HavenJourneyFormation.FlightSlot(
                        flightIndex,
                        flightOrder.Count,
                        sharedFootprint,
                        leaderLength,
                        formationClearance);
                }
                else if (swimming)
                {
                    slot = HavenJourneyFormation.SwimmingSlot(
                        i,
                        companions.Count,
                        sharedFootprint,
                        leaderLength,
                        formationClearance);
                }
                Vector3? pathPoint = null;
                // On a crossing, the trail distance follows crossing order; otherwise it follows
                // party position.
                int corridorIndex = crossing
                    ? crossingOrder.IndexOf(follower) : i;
                // Followers queue nose to tail behind the leader: leader length 2, body length
                // 1.5, clearance 0.8 and index 1 give (2+1.5)/2 + 0.8 + 1*(1.5+0.8) = 4.85 back
                // along the trail.
                float crossingDistance =
                    (leaderLength + sharedFootprint.y) * 0.5f +
                    formationClearance + corridorIndex * (sharedFootprint.y + formationClearance);
                Vector3 target = HavenJourneyFormation.WorldTarget(
                    formationLeader.position,
                    formationLeader.forward,
                    slot);
                // On open ground, the target may be moved onto a known ground route near the
                // leader.
                if (!crossing && !flying && !swimming &&
                    CloudfernGroundRoutes.TryProjectGatheringTarget(
                        formationLeader,
                        target,
                        out Vector3 routeTarget))
                {
                    target = routeTarget;
                }
                // During a crossing every follower walks the trail; otherwise only a walking
                // follower that reports no clear route to its target falls back to the trail.
                bool followsPath = crossing ||
                    (!flying && follower &&
                     !follower.HasClearJourneyRoute(target));
                Vector3 tail;
                if (followsPath &&
                    journeyTrail.TryBehind(
                        formationLeader.position, crossingDistance, out tail))
                {
                    pathPoint = tail;
                }

                // On a mountain route with no trail point, the follower's own position becomes its
                // path target, so it holds still instead of cutting across.
                if (mountainRoute && !pathPoint.HasValue
                    && follower)
                {
                    pathPoint = follower.transform.position;
                }

                // A follower that refuses its slot is skipped and not recorded, so the next
                // refresh will clear it if it was in the old list.
                if (!follower ||
                    !follower.TrySetJourneyFormation(
                        this, slot, formationArrivalDistance))
                {
                    continue;
                }

                // A follower behind the lead gets flight support only when the lead is ahead of it
                // along the leader's forward by more than half a body length and within five body
                // lengths of it.
                bool leadsFlight = flying && flightIndex > 0 &&
                    flightOrder[0] &&
                    Vector3.Dot(
                        flightOrder[0].transform.position -
                            follower.transform.position,
                        formationLeader.forward) > sharedFootprint.y * 0.5f &&
                    Vector3.Distance(
                        flightOrder[0].transform.position,
                        follower.transform.position) < sharedFootprint.y * 5f;
                follower.SetJourneyFlightSupport(this, leadsFlight);

                // With a trail point, the follower is sent to the next trail waypoint towards it;
                // on a mountain route without one, straight to the point itself.
                if (pathPoint.HasValue && journeyTrail.TryNext(
                        follower.transform.position, pathPoint.Value,
                        out Vector3 waypoint))
                {
                    follower.TrySetJourneyPathTarget(
                        this, waypoint, pathPoint.Value);
                }
                else if (mountainRoute && pathPoint.HasValue)
                {
                    follower.TrySetJourneyPathTarget(
                        this, pathPoint.Value, pathPoint.Value);
                }

                // When the flight lead is still less than half its slot's forward offset ahead of
                // the leader, it gets a passing slot on the side it already occupies; a follower
                // within 0.05 of the leader's centre line passes on the left.
                if (flying && flightIndex == 0 &&
                    Vector3.Dot(
                        follower.transform.position -
                            formationLeader.position,
                        formationLeader.forward) < slot.z * 0.5f)
                {
                    float side = Vector3.Dot(
                        follower.transform.position -
                            formationLeader.position,
                        formationLeader.right) > 0.05f ? 1f : -1f;
                    Vector3 passing = new Vector3(
                        side * ((sharedFootprint.x + leaderFootprint.x) * 0.5f +
                            formationClearance),
                        0f,
                        slot.z * 0.75f);
                    follower.TrySetJourneyFlightPassingSlot(this, passing);
                }
                // Only followers actually steered along the trail are recorded, so
                // UpdateCrossingSteering leaves the others alone.
                if (followsPath && pathPoint.HasValue)
                {
                    crossingDistances[follower] = crossingDistance;
                }
                nextFollowers.Add(follower);
                formationSlots.Add(friend, slot);
            }

            foreach (FollowMyLeader old in formationFollowers)
            {
                if (old && !nextFollowers.Contains(old))
                {
                    old.ClearJourneyFormation(this);
                }
            }
            formationFollowers.Clear();
            formationFollowers.AddRange(nextFollowers);
        }

        /// <summary>
        /// Keeps the existing order, drops followers that left or cannot fly, and appends newcomers
        /// most experienced first. Lead rotates only after flightLeadTurnSeconds, when the leader's
        /// heading changed by less than about 11.5 degrees (dot above 0.98) since the last refresh,
        /// and when every flyer is within twice regroupDistance of its target.
        /// </summary>
        private void UpdateFlightOrder(
            List<FollowMyLeader> eligible, bool flying)
        {
            if (!flying)
            {
                flightOrder.Clear();
                nextFlightLeadTurn = 0f;
                return;
            }

            flightOrder.RemoveAll(f => !f || !eligible.Contains(f) || !f.allowFlight);
            List<FollowMyLeader> additions = eligible.FindAll(f =>
                f && f.allowFlight && !flightOrder.Contains(f));
            additions.Sort((a, b) => FlightExperience(b).CompareTo(FlightExperience(a)));
            flightOrder.AddRange(additions);

            if (nextFlightLeadTurn <= 0f)
            {
                // The lead timer starts on the first flying refresh; landing resets it to zero.
                nextFlightLeadTurn = Time.time + flightLeadTurnSeconds;
            }
            Vector3 currentHeading = formationLeader.forward;
            // The stored heading is zero on the first flying refresh, so that refresh never counts
            // as straight.
            bool leaderStraight = flightHeading.sqrMagnitude > 0.1f &&
                Vector3.Dot(flightHeading, currentHeading) > 0.98f;
            flightHeading = currentHeading;
            bool regrouped = !flightOrder.Exists(f =>
                Vector3.Distance(f.transform.position,
                    f.DesiredJourneyTarget) > regroupDistance * 2f);
            if (flightOrder.Count < 2 || Time.time < nextFlightLeadTurn ||
                !leaderStraight || !regrouped)
            {
                return;
            }

            // Rotation moves the lead to the back: [A, B, C] becomes [B, C, A].
            FollowMyLeader former = flightOrder[0];
            flightOrder.RemoveAt(0);
            flightOrder.Add(former);
            nextFlightLeadTurn = Time.time + flightLeadTurnSeconds;
        }

        /// <summary>
        /// Uses the numeric stage of a MidnightStageMotionProfile found on the follower or its
        /// children; followers without one rank as 0.
        /// </summary>
        private static int FlightExperience(FollowMyLeader follower)
        {
            var profile = follower.GetComponentInChildren<
                CharacterReview.MidnightStageMotionProfile>();
            return profile ? (int)profile.Pace.stage : 0;
        }

        /// <summary>
        /// Keeps followers ordered by how far behind the leader they are along the trail. New
        /// followers are appended, then an insertion sort moves a follower forward only when it is
        /// clearly ahead of the one before it.
        /// </summary>
        private void UpdateCrossingOrder(
            List<FollowMyLeader> eligible, bool active)
        {
            if (!active)
            {
                crossingOrder.Clear();
                return;
            }

            crossingOrder.RemoveAll(f => !f || !eligible.Contains(f));
            foreach (FollowMyLeader follower in eligible)
            {
                if (!crossingOrder.Contains(follower))
                {
                    crossingOrder.Add(follower);
                }
            }

            // Uses trail distance when the trail can measure it, otherwise the flat straight-line
            // distance to the leader.
            float Distance(FollowMyLeader follower)
            {
                if (!journeyTrail.TryDistanceBehind(
                        follower.transform.position,
                        formationLeader.position,
                        out float distance))
                {
                    return Vector3.ProjectOnPlane(
                        follower.transform.position -
                            formationLeader.position,
                        Vector3.up).magnitude;
                }
                return distance;
            }

            // A one-sample margin keeps measurement noise from swapping places.
            for (int i = 1; i < crossingOrder.Count; i++)
            {
                // A follower moves forward only if it is ahead by more than one trail sample: with
                // a sample of 0.5, 3.0 against 3.3 keeps the order, 2.4 against 3.3 swaps.
                for (int j = i; j > 0 &&
                    Distance(crossingOrder[j]) + journeyTrail.SampleDistance <
                        Distance(crossingOrder[j - 1]); j--)
                {
                    (crossingOrder[j - 1], crossingOrder[j]) =
                        (crossingOrder[j], crossingOrder[j - 1]);
                }
            }
        }

        /// <summary>
        /// Horizontal distance only, so height differences at a bridge or ramp do not affect the
        /// test; either the culvert bridge or the camp ramp foot can trigger it.
        /// </summary>
        private bool IsNearNarrowCrossing(Transform actor)
        {
            return (narrowCrossing &&
                Vector3.ProjectOnPlane(
                    actor.position - narrowCrossing.position,
                    Vector3.up).magnitude <
                        crossingApproachRadius) ||
                (campCrossingFoot &&
                 Vector3.ProjectOnPlane(
                     actor.position - campCrossingFoot.position,
                     Vector3.up).magnitude < crossingApproachRadius);
        }

        /// <summary>
        /// Moves each recorded follower's trail target forward with the leader every frame, using
        /// the distance fixed at the last refresh.
        /// </summary>
        private void UpdateCrossingSteering()
        {
            foreach (KeyValuePair<FollowMyLeader, float> entry in crossingDistances)
            {
                if (entry.Key && journeyTrail.TryBehind(
                        formationLeader.position,
                        entry.Value,
                        out Vector3 target) &&
                    journeyTrail.TryNext(
                        entry.Key.transform.position, target, out Vector3 waypoint))
                {
                    entry.Key.TrySetJourneyPathTarget(
                        this, waypoint, target);
                }
            }
        }

        /// <summary>
        /// After a teleport the old trail would lead followers back across the gap, so formation
        /// and trail are both cleared and the next frame rebuilds.
        /// </summary>
        public void ResetAfterCrystalTravel()
        {
            ClearJourneyFormation();
            journeyTrail.Clear();
            nextFormationRefresh = 0f;
        }

        /// <summary>
        /// Releases every follower from the formation and clears all orders and the trail; the
        /// zeroed timers make the next allowed refresh rebuild at once.
        /// </summary>
        private void ClearJourneyFormation()
        {
            foreach (FollowMyLeader follower in formationFollowers)
            {
                if (follower)
                {
                    follower.ClearJourneyFormation(this);
                }
            }
            formationFollowers.Clear();
            formationSlots.Clear();
            journeyTrail.Clear();
            crossingDistances.Clear();
            crossingOrder.Clear();
            flightOrder.Clear();
            nextFlightLeadTurn = 0f;
            nextFormationRefresh = 0f;
        }

        /// <summary>
        /// Party membership plus distance: a friend in formation gets extra room for its slot or
        /// trail distance. With ordinaryRadius 3, a trail distance of 4.85, a target 6 from the
        /// leader and regroupDistance 1, the radius becomes max(3, min(6, 4.85) + 1) = 5.85.
        /// Non-positive or non-finite radii return false.
        /// </summary>
        public bool IsWithinJourneyCompany(
            HavenFriend friend, float ordinaryRadius)
        {
            if (!OwnsCurrentSave || !formationLeader || !state.Contains(friend) ||
                ordinaryRadius <= 0f || !float.IsFinite(ordinaryRadius) ||
                !residents.TryGetValue(friend, out DragonetteRecoveryController recovery) ||
                !recovery)
            {
                return false;
            }

            // A member in formation keeps its own current path/formation
            // allowance on top of the ordinary radius.
            float membershipRadius = ordinaryRadius;
            if (recovery.State ==
                    DragonetteRecoveryState.ResidentFollowing &&
                recovery.TryGetComponent(out FollowMyLeader follower) &&
                formationFollowers.Contains(follower) &&
                formationSlots.TryGetValue(friend, out Vector3 slot))
            {
                // A trail follower's reserved distance is its trail distance; anyone else uses the
                // length of its slot offset.
                float reservedDistance = crossingDistances.TryGetValue(
                        follower, out float crossingDistance)
                    ? crossingDistance : slot.magnitude;
                float allowance = Vector3.Distance(
                    formationLeader.position,
                    follower.DesiredJourneyTarget);
                membershipRadius = Mathf.Max(
                    membershipRadius,
                    Mathf.Min(allowance, reservedDistance) + regroupDistance);
            }

            return Vector3.Distance(
                formationLeader.position,
                recovery.transform.position) <= membershipRadius;
        }

        /// <summary>
        /// Each companion must have a slot from the latest refresh, be following and not on a tree,
        /// and be within regroupDistance horizontally of where its follower is being sent; the
        /// first failure names that friend.
        /// </summary>
        public bool IsPartyRegrouped(out string reason)
        {
            reason = string.Empty;
            if (!OwnsCurrentSave || !formationLeader || state.Companions.Count == 0)
            {
                reason = "Invite companions and wait for them to join";
                return false;
            }

            foreach (HavenFriend friend in state.Companions)
            {
                if (!formationSlots.TryGetValue(friend, out Vector3 slot) ||
                    !residents.TryGetValue(
                        friend, out DragonetteRecoveryController recovery) ||
                    !recovery ||
                    recovery.State != DragonetteRecoveryState.ResidentFollowing ||
                    recovery.IsTreeTraversalActive)
                {
                    reason = $"Wait for {friend} to join the party";
                    return false;
                }

                FollowMyLeader follower = recovery.GetComponent<FollowMyLeader>();
                // Uses the follower's own current target when present, so trail and passing
                // targets count; the bare slot is used only without a follower.
                Vector3 slotPosition = follower
                    ? follower.DesiredJourneyTarget
                    : HavenJourneyFormation.WorldTarget(
                        formationLeader.position, formationLeader.forward, slot);
                float positionError = Vector3.ProjectOnPlane(
                    recovery.transform.position - slotPosition, Vector3.up).magnitude;
                if (positionError > regroupDistance)
                {
                    reason = $"Pause to let {friend} regroup";
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns width (x) and length (z) of an actor's visible body in world units. Each mesh
        /// renderer's local bounds corners are taken into the actor's space, merged, then scaled by
        /// the actor's lossy scale with a floor of 0.1; without meshes the capsule collider's world
        /// bounds are used, and with neither (1, 1).
        /// </summary>
        private static Vector2 MeasureBodyEnvelope(Transform actor)
        {
            bool found = false;
            Bounds localBody = new Bounds();
            Renderer[] renderers = actor.GetComponentsInChildren<Renderer>(false);
            foreach (Renderer renderer in renderers)
            {
                // Only mesh and skinned mesh renderers count; particle, line and other renderers
                // would inflate the body size.
                if (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer))
                {
                    continue;
                }
                // Labels belong to the UI, not the body volume used by the
                // journey formation.
                if (renderer.GetComponent<TextMesh>())
                {
                    continue;
                }
                Bounds bounds = renderer.localBounds;
                // Maps renderer-local points into actor-local space, so rotated or offset child
                // meshes are measured in the actor's own axes.
                Matrix4x4 toActor = actor.worldToLocalMatrix * renderer.localToWorldMatrix;
                for (int corner = 0; corner < 8; corner++)
                {
                    // Bits 0, 1 and 2 of corner pick the sign on x, y and z, so the eight values
                    // visit all eight box corners.
                    Vector3 sign = new Vector3(
                        (corner & 1) == 0 ? -1f : 1f,
                        (corner & 2) == 0 ? -1f : 1f,
                        (corner & 4) == 0 ? -1f : 1f);
                    Vector3 point = toActor.MultiplyPoint3x4(
                        bounds.center + Vector3.Scale(bounds.extents, sign));
                    if (!found)
                    {
                        localBody = new Bounds(point, Vector3.zero);
                        found = true;
                    }
                    else
                    {
                        localBody.Encapsulate(point);
                    }
                }
            }

            if (found)
            {
                return new Vector2(
                    Mathf.Max(0.1f, localBody.size.x *
                        Mathf.Abs(actor.lossyScale.x)),
                    Mathf.Max(0.1f, localBody.size.z *
                        Mathf.Abs(actor.lossyScale.z)));
            }

            CapsuleCollider body = actor.GetComponent<CapsuleCollider>();
            return body
                ? new Vector2(
                    Mathf.Max(0.1f, body.bounds.size.x),
                    Mathf.Max(0.1f, body.bounds.size.z))
                : Vector2.one;
        }

        /// <summary>
        /// Friend to resident map built by CacheResidents; the first identity found for a friend is
        /// kept.
        /// </summary>
        private readonly Dictionary<
            HavenFriend,
            DragonetteRecoveryController> residents =
                new Dictionary<HavenFriend, DragonetteRecoveryController>();
        /// <summary>
        /// Saved companions whose follow has not started yet; retried by ResumeSavedInvitations.
        /// </summary>
        private readonly List<HavenFriend> pendingSavedInvitations = new List<HavenFriend>();
        /// <summary>
        /// Students currently in a lesson; a non-empty map is what IsPractisingSwimming reports.
        /// </summary>
        private readonly Dictionary<HavenFriend, SwimPractice> swimmingPractice =
            new Dictionary<HavenFriend, SwimPractice>();
        /// <summary>
        /// Each follower's allowSwimming value from before this controller first changed it, so
        /// RestoreOwnedSwimming and lesson cleanup can put it back.
        /// </summary>
        private readonly Dictionary<FollowMyLeader, bool> originalSwimming =
            new Dictionary<FollowMyLeader, bool>();
        /// <summary>
        /// Students whose lesson stopped while they were still swimming; they keep swimming
        /// permission until Update finds ground at the water line under them.
        /// </summary>
        private readonly Dictionary<HavenFriend, SwimPractice> returningSwimmers =
            new Dictionary<HavenFriend, SwimPractice>();
        /// <summary>
        /// A lesson needs both 12 seconds and 8 units of horizontal movement within bounds.
        /// </summary>
        private const float LessonSeconds = 12f;
        private const float LessonDistance = 8f;
        private const float TeacherDistance = 8f;
        private const float MaximumPracticeDepth = 2f;
        private WowDragonController swimmingPlayer;
        private string swimmingMessage = string.Empty;
        /// <summary>
        /// Per-student lesson counters; Started gives the grace period for joining the swim, and
        /// PreviousPosition gives per-frame movement.
        /// </summary>
        private sealed class SwimPractice
        {
            public DragonetteRecoveryController Recovery;
            public FollowMyLeader Follower;
            public Vector3 PreviousPosition;
            public float Seconds;
            public float Distance;
            public float Started;
        }
        public bool IsPractisingSwimming { get { return swimmingPractice.Count > 0; } }
        public bool IsReturningFromSwimmingPractice { get { return returningSwimmers.Count > 0; } }
        public string SwimmingPracticeMessage
        {
            get { return swimmingMessage; }
            // Each assignment keeps the message on the HUD for 8 seconds after practice ends.
            private set { swimmingMessage = value; swimmingMessageUntil = Time.time + 8f; }
        }
        private float swimmingMessageUntil;

        /// <summary>
        /// Needs the save owned, no story, camp or other lesson, and the player swimming at the
        /// surface over shallow ground with Tide nearby. Students are the companions other than
        /// Gale and Tide who have not learned swimming, are following within TeacherDistance of
        /// Tide and cannot swim yet. Also refused whenever the saved swimming mask has any bit
        /// outside 0xFE set.
        /// </summary>
        public bool TryBeginSwimmingPractice()
        {
            SwimmingPracticeMessage = string.Empty;
            if (!OwnsCurrentSave || HasActiveStory() || IsCampActivityActive ||
                IsPractisingSwimming || IsReturningFromSwimmingPractice ||
                (global::DradeRaSave.CommunitySwimmingMask & ~0xFE) != 0)
            {
                return false;
            }
            if (residents.Count == 0)
            {
                // Lazily fills residents when called before Start's deferred cache has run.
                CacheResidents();
            }

            GameObject player = GameObject.FindGameObjectWithTag("Player");
            swimmingPlayer = player ? player.GetComponent<WowDragonController>() : null;
            if (!SafePracticeWater() ||
                !TryGetSwimmingTeacher(out DragonetteRecoveryController teacher))
            {
                SwimmingPracticeMessage =
                    "Invite Tide and meet in shallow water near the shore";
                return false;
            }

            foreach (HavenFriend friend in state.Companions)
            {
                if (friend == HavenFriend.Gale || friend == HavenFriend.Tide ||
                    global::DradeRaSave.HasLearnedCommunitySwimming((int)friend) ||
                    !residents.TryGetValue(
                        friend, out DragonetteRecoveryController recovery) ||
                    !recovery ||
                    recovery.State !=
                        DragonetteRecoveryState.ResidentFollowing ||
                    recovery.IsTreeTraversalActive ||
                    Vector3.Distance(
                        recovery.transform.position,
                        teacher.transform.position) > TeacherDistance)
                {
                    continue;
                }
                // Followers that can already swim are left out, so their permission is never
                // recorded or changed here.
                FollowMyLeader follower = recovery.GetComponent<FollowMyLeader>();
                if (!follower || follower.allowSwimming)
                {
                    continue;
                }
                // The original value is stored before the first change and never overwritten, so
                // repeat lessons restore the true original.
                RememberSwimming(follower);
                follower.allowSwimming = true;
                swimmingPractice.Add(friend, new SwimPractice
                {
                    Recovery = recovery,
                    Follower = follower,
                    PreviousPosition = recovery.transform.position,
                    Started = Time.time
                });
            }
            // Returns true only when at least one student was enrolled; otherwise the message
            // explains that nearby companions already swim.
            SwimmingPracticeMessage = IsPractisingSwimming
                ? "Swim slowly together near Tide; stay close to the shore"
                : "Your nearby companions already know swimming";
            return IsPractisingSwimming;
        }

        private void RememberSwimming(FollowMyLeader follower)
        {
            if (!originalSwimming.ContainsKey(follower))
            {
                originalSwimming.Add(follower, follower.allowSwimming);
            }
        }

        /// <summary>
        /// Tide must be in the party, following, not on a tree and within TeacherDistance of the
        /// player, who must be known.
        /// </summary>
        private bool TryGetSwimmingTeacher(
            out DragonetteRecoveryController tide)
        {
            tide = null;
            return state != null && state.Contains(HavenFriend.Tide) &&
                residents.TryGetValue(HavenFriend.Tide, out tide) && tide &&
                tide.State == DragonetteRecoveryState.ResidentFollowing &&
                !tide.IsTreeTraversalActive && swimmingPlayer &&
                Vector3.Distance(
                    tide.transform.position,
                    swimmingPlayer.transform.position) <= TeacherDistance;
        }

        /// <summary>
        /// The player must be swimming at the surface over ground found by HasShallowBed.
        /// </summary>
        private bool SafePracticeWater()
        {
            if (!swimmingPlayer || !swimmingPlayer.IsSwimmingAtSurface)
            {
                return false;
            }
            return HasShallowBed(swimmingPlayer.transform.position);
        }

        /// <summary>
        /// Casts 2.2 down from 0.2 above the water surface, so it reaches 2.0 below the surface.
        /// With a surface at y=10, a terrain or mesh hit at 8.5 counts and one at 9.95 does not, as
        /// it is not 0.1 below the surface. Hits on dragonette bodies are ignored.
        /// </summary>
        private bool HasShallowBed(Vector3 position)
        {
            if (!swimmingPlayer || !LocalWaterSurface.TryGetSurfaceAt(
                    position, out float surface))
            {
                return false;
            }
            Vector3 origin = position;
            origin.y = surface + 0.2f;
            RaycastHit[] depth = Physics.RaycastAll(
                origin, Vector3.down, 2.2f, ~0, QueryTriggerInteraction.Ignore);
            foreach (RaycastHit hit in depth)
            {
                if ((hit.collider is TerrainCollider ||
                        hit.collider is MeshCollider) &&
                    !hit.collider.GetComponentInParent<DragonetteIdentity>() &&
                    hit.point.y < surface - 0.1f)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Camp and formation update before the swimming code, so the formation sees this frame's
        /// camp state. Losing ownership stops any lesson and restores every recorded swimming
        /// permission.
        /// </summary>
        private void Update()
        {
            ResumeSavedInvitations();
            UpdateCampReservation();
            UpdateJourneyFormation();
            if (!OwnsCurrentSave)
            {
                StopSwimmingPractice();
                RestoreOwnedSwimming();
                return;
            }

            if (residents.Count == 0)
            {
                return;
            }

            // A returning student is done once something at or above 0.1 below the water line lies
            // within 4 below a point 2 above it, meaning it stands on shore or shallows; its
            // original swimming permission is then restored. Students whose objects are gone are
            // dropped.
            var completed = new List<HavenFriend>();
            foreach (KeyValuePair<HavenFriend, SwimPractice> entry in returningSwimmers)
            {
                SwimPractice practice = entry.Value;
                if (!practice.Follower || !practice.Recovery)
                {
                    completed.Add(entry.Key);
                    continue;
                }
                if (!swimmingPlayer)
                {
                    continue;
                }
                RaycastHit[] hits = Physics.RaycastAll(
                    practice.Recovery.transform.position + Vector3.up * 2f,
                    Vector3.down,
                    4f,
                    ~0,
                    QueryTriggerInteraction.Ignore);
                bool bed = false;
                foreach (RaycastHit hit in hits)
                {
                    if ((hit.collider is TerrainCollider ||
                            hit.collider is MeshCollider) &&
                        !hit.collider.GetComponentInParent<
                            DragonetteIdentity>() &&
                        hit.point.y >= swimmingPlayer.waterSurfaceY - 0.1f)
                    {
                        bed = true;
                    }
                }
                if (bed)
                {
                    practice.Follower.allowSwimming = originalSwimming[practice.Follower];
                    completed.Add(entry.Key);
                }
            }
            foreach (HavenFriend friend in completed)
            {
                returningSwimmers.Remove(friend);
            }

            // Every frame, companions that learned swimming in this save, and Tide once it has a
            // saved residence, are given swimming permission; Gale is never changed here.
            foreach (KeyValuePair<
                HavenFriend, DragonetteRecoveryController> entry in residents)
            {
                if (entry.Key == HavenFriend.Gale || !entry.Value ||
                    !entry.Value.TryGetComponent(out FollowMyLeader follower))
                {
                    continue;
                }
                bool earned = global::DradeRaSave
                    .HasLearnedCommunitySwimming((int)entry.Key);
                bool owned = entry.Key == HavenFriend.Tide &&
                    entry.Value.HasSavedResidence;
                if (earned || owned)
                {
                    RememberSwimming(follower);
                    follower.allowSwimming = true;
                }
            }

            if (!IsPractisingSwimming || Time.timeScale <= 0f)
            {
                return;
            }
            // Practice stops when a story starts, the player leaves shallow surface water, or Tide
            // stops qualifying as teacher.
            if (HasActiveStory() || !SafePracticeWater() ||
                !TryGetSwimmingTeacher(out DragonetteRecoveryController teacher))
            {
                StopSwimmingPractice();
                SwimmingPracticeMessage = "We can practise again together in the shallows";
                return;
            }
            FollowMyLeader teacherLeader =
                teacher.GetComponent<FollowMyLeader>();
            // Tide must itself be swimming with the party over shallow ground.
            if (!teacherLeader || !teacherLeader.IsSharingSwimming ||
                !HasShallowBed(teacher.transform.position))
            {
                StopSwimmingPractice();
                SwimmingPracticeMessage =
                    "Meet Tide in shallow water to practise together";
                return;
            }
            var ready = new List<HavenFriend>();
            foreach (KeyValuePair<HavenFriend, SwimPractice> entry in swimmingPractice)
            {
                SwimPractice practice = entry.Value;
                // Any one student leaving the party, stopping following or straying beyond
                // TeacherDistance from Tide stops the lesson for everyone.
                if (!state.Contains(entry.Key) || !practice.Recovery ||
                    !practice.Follower ||
                    practice.Recovery.State !=
                        DragonetteRecoveryState.ResidentFollowing ||
                    Vector3.Distance(
                        practice.Recovery.transform.position,
                        teacher.transform.position) > TeacherDistance)
                {
                    StopSwimmingPractice();
                    SwimmingPracticeMessage = "Stay together near Tide to continue learning";
                    return;
                }
                if (!practice.Follower.IsSharingSwimming)
                {
                    // A student gets two seconds after enrolling to start swimming with the party
                    // before not swimming stops the lesson.
                    if (Time.time - practice.Started <= 2f)
                    {
                        // Give the student a moment to begin sharing; a
                        // sustained refusal is still a real interruption.
                        continue;
                    }
                    StopSwimmingPractice();
                    SwimmingPracticeMessage = "Meet Tide in the shallows to try again";
                    return;
                }
                if (!HasShallowBed(practice.Recovery.transform.position))
                {
                    StopSwimmingPractice();
                    SwimmingPracticeMessage =
                        "Return together to the shallows; no lesson progress was saved";
                    return;
                }
                Vector3 position = practice.Recovery.transform.position;
                Vector3 movement = position - practice.PreviousPosition;
                float distance = movement.magnitude;
                practice.PreviousPosition = position;
                // A frame's movement may be at most 8 units per second plus 0.25: about 0.38 at 60
                // frames per second. Anything larger resets both counters.
                bool followable = distance <= 8f * Time.deltaTime + 0.25f;
                if (!followable)
                {
                    // Resetting the counters refuses large jumps rather than
                    // clamping them into an imaginary slow traversal.
                    practice.Seconds = 0f;
                    practice.Distance = 0f;
                    continue;
                }
                practice.Seconds += Time.deltaTime;
                // Only horizontal movement counts towards distance, while time accumulates on
                // every accepted frame, even when still.
                practice.Distance += new Vector2(movement.x, movement.z).magnitude;
                if (practice.Seconds >= LessonSeconds && practice.Distance >= LessonDistance)
                {
                    ready.Add(entry.Key);
                }
            }
            // A finished student is removed from practice either way and keeps swimming
            // permission; the success message appears only when RecordCommunitySwimming returns
            // true.
            foreach (HavenFriend friend in ready)
            {
                if (global::DradeRaSave.RecordCommunitySwimming((int)friend))
                {
                    SwimmingPracticeMessage = $"{friend} learned swimming with Tide";
                }
                swimmingPractice.Remove(friend);
            }
        }

        /// <summary>
        /// Students who learned keep swimming permission. Those still swimming move to
        /// returningSwimmers so they are not left in the water without permission; the rest get
        /// their original value back at once.
        /// </summary>
        public void StopSwimmingPractice()
        {
            foreach (KeyValuePair<HavenFriend, SwimPractice> entry in swimmingPractice)
            {
                if (!entry.Value.Follower || global::DradeRaSave
                        .HasLearnedCommunitySwimming((int)entry.Key))
                {
                    continue;
                }
                if (entry.Value.Follower.IsSharingSwimming)
                {
                    returningSwimmers[entry.Key] = entry.Value;
                }
                else
                {
                    entry.Value.Follower.allowSwimming =
                        originalSwimming[entry.Value.Follower];
                }
            }
            swimmingPractice.Clear();
            if (IsReturningFromSwimmingPractice)
            {
                SwimmingPracticeMessage =
                    "Return together to the shore; the lesson has not been completed";
            }
        }

        /// <summary>
        /// Puts every recorded follower's original swimming permission back and forgets the
        /// records, including returning swimmers that have not reached shore.
        /// </summary>
        private void RestoreOwnedSwimming()
        {
            foreach (KeyValuePair<FollowMyLeader, bool> original in originalSwimming)
            {
                if (original.Key)
                {
                    original.Key.allowSwimming = original.Value;
                }
            }
            originalSwimming.Clear();
            returningSwimmers.Clear();
        }

        /// <summary>
        /// Camp residents resume following only when the save is owned and no story runs;
        /// formation, lessons and swimming permissions are all undone.
        /// </summary>
        private void OnDisable()
        {
            EndCampActivity(OwnsCurrentSave && !HasActiveStory());
            ClearJourneyFormation();
            StopSwimmingPractice();
            RestoreOwnedSwimming();
        }

        /// <summary>
        /// Shows the swimming message while a lesson runs, or for 8 seconds after the last message
        /// was set.
        /// </summary>
        public bool TryGetHudPrompt(out GameplayHudPrompt prompt)
        {
            if (OwnsCurrentSave && !string.IsNullOrEmpty(swimmingMessage) &&
                (IsPractisingSwimming || Time.time < swimmingMessageUntil))
            {
                prompt = new GameplayHudPrompt(
                    "Swimming with Tide",
                    swimmingMessage,
                    string.Empty,
                    "TAB · travelling companions",
                    53,
                    new Color(0.55f, 0.92f, 1f));
                return true;
            }
            prompt = default;
            return false;
        }

        /// <summary>
        /// The loaded party plus the save key and slot it came from; OwnsCurrentSave compares these
        /// with the live save.
        /// </summary>
        private HavenJourneyPartyState state;
        private string loadedKey;
        private int loadedSlot;

        public static HavenJourneyPartyController Active { get; private set; }
        /// <summary>
        /// False until Configure runs and whenever the active save key or slot differs from the one
        /// loaded.
        /// </summary>
        public bool OwnsCurrentSave
        {
            get
            {
                return state != null &&
                    loadedKey == global::DradeRaSave.HavenJourneyPartyStateKey &&
                    loadedSlot == global::DradeRaSave.ActiveSlotIndex;
            }
        }
        /// <summary>
        /// Hides the state from callers while another save is mounted.
        /// </summary>
        public HavenJourneyPartyState State { get { return OwnsCurrentSave ? state : null; } }

        /// <summary>
        /// Loads the party from the current slot and records which key and slot it came from.
        /// Throws unless the owner lives on this GameObject. Queued invitations are dropped first;
        /// Start queues the saved companions.
        /// </summary>
        public void Configure(FantasyDayNightController owner)
        {
            // A slot change on the same owner must not retain another save's
            // invitations.
            if (!owner || owner.gameObject != gameObject)
            {
                throw new ArgumentException(
                    "Journey invitations must share the canonical clock owner.",
                    nameof(owner));
            }
            pendingSavedInvitations.Clear();
            nextInvitationRestoreAt = 0f;
            loadedKey = global::DradeRaSave.HavenJourneyPartyStateKey;
            loadedSlot = global::DradeRaSave.ActiveSlotIndex;
            if (!HavenJourneyPartyState.TryRead(
                    global::DradeRaSave.LoadHavenJourneyPartyState(), out state))
            {
                // When TryRead fails, whatever it produced in state is kept and nothing is written
                // back here.
                Debug.LogWarning(
                    "Journey party record is unsupported or damaged; preserving it "
                    + "without changes.",
                    this);
            }
            Active = this;
        }

        /// <summary>
        /// Waits one frame so other components can finish setting up, then builds the resident map
        /// and queues the saved companions to begin following again.
        /// </summary>
        private System.Collections.IEnumerator Start()
        {
            yield return null;
            CacheResidents();
            if (!OwnsCurrentSave || HasActiveStory())
            {
                yield break;
            }
            pendingSavedInvitations.AddRange(state.Companions);
            ResumeSavedInvitations();
        }

        /// <summary>
        /// Throttled to once per InvitationRestoreInterval and held back during stories, camp and
        /// swimming. Friends no longer in the party are dropped, friends whose follow starts are
        /// removed, and the rest stay queued for the next attempt.
        /// </summary>
        private void ResumeSavedInvitations()
        {
            // A different save may have been mounted while the previous save's
            // invitations were still queued. Never replay them.
            if (!OwnsCurrentSave)
            {
                pendingSavedInvitations.Clear();
                return;
            }
            if (pendingSavedInvitations.Count == 0 || Time.timeScale <= 0f ||
                HasActiveStory() || IsCampActivityActive || IsPractisingSwimming ||
                IsReturningFromSwimmingPractice ||
                Time.time < nextInvitationRestoreAt)
            {
                return;
            }
            nextInvitationRestoreAt = Time.time + InvitationRestoreInterval;
            int index = 0;
            while (index < pendingSavedInvitations.Count)
            {
                HavenFriend friend = pendingSavedInvitations[index];
                if (!state.Contains(friend))
                {
                    pendingSavedInvitations.RemoveAt(index);
                    continue;
                }
                if (residents.TryGetValue(friend, out DragonetteRecoveryController recovery) &&
                    recovery &&
                    recovery.TryBeginJourneyFollow())
                {
                    pendingSavedInvitations.RemoveAt(index);
                    Debug.Log(
                        $"HAVEN_JOURNEY_PARTY restored friend={friend} "
                            + $"savedMask={state.ParticipantMask}.",
                        this);
                    continue;
                }
                index++;
            }
        }

        private const float InvitationRestoreInterval = 0.5f;
        private float nextInvitationRestoreAt;

        /// <summary>
        /// Scans every active object under the scene roots. The last object named "Haven Camp
        /// Culvert Bridge" wins as the narrow crossing; for friends, TryAdd keeps the first
        /// identity found. Midnight is excluded, and IsDefined rejects numeric names that parse to
        /// values outside HavenFriend.
        /// </summary>
        private void CacheResidents()
        {
            residents.Clear();
            narrowCrossing = null;
            foreach (GameObject root in gameObject.scene.GetRootGameObjects())
            {
                foreach (Transform candidateCrossing in root.GetComponentsInChildren<Transform>(false))
                {
                    if (candidateCrossing.name == "Haven Camp Culvert Bridge")
                    {
                        narrowCrossing = candidateCrossing;
                    }
                }
                foreach (DragonetteIdentity candidate in root.GetComponentsInChildren<DragonetteIdentity>(false))
                {
                    if (Enum.TryParse(candidate.DisplayName, out HavenFriend friend) &&
                        friend != HavenFriend.Midnight && Enum.IsDefined(typeof(HavenFriend), friend) &&
                        candidate.TryGetComponent(out DragonetteRecoveryController recovery))
                    {
                        residents.TryAdd(friend, recovery);
                    }
                }
            }
        }

        /// <summary>
        /// A story counts as active only when a mission recovery context exists and the mission is
        /// neither of the two named missions nor in the expedition, birthday or island mission
        /// lists; those missions allow party play.
        /// </summary>
        public static bool HasActiveStory()
        {
            return MissionTimelineController.TryGetActiveMissionRecoveryContext(
                       0, out _, out _, out _, out _) &&
                MissionTimelineController.ActiveMissionId != "moonlight-communal-camp" &&
                MissionTimelineController.ActiveMissionId != "haven-first-night-away" &&
                !IslandExpeditionMissions.Contains(
                    MissionTimelineController.ActiveMissionId) &&
                !HavenBirthdayMissions.Contains(
                    MissionTimelineController.ActiveMissionId) &&
                !HavenIslandMissions.Contains(
                    MissionTimelineController.ActiveMissionId);
        }

        /// <summary>
        /// A member gets "Leave party" while not following and "Send home" while following. A
        /// non-member gets "Party full" when three companions are already invited, otherwise
        /// "Rejoin party" if it can rejoin, else an empty label.
        /// </summary>
        public string InvitationLabel(
            DragonetteRecoveryController recovery)
        {
            if (!OwnsCurrentSave ||
                !recovery ||
                !recovery.Identity ||
                HasActiveStory() ||
                !Enum.TryParse(recovery.Identity.DisplayName,
                    out HavenFriend friend))
            {
                return string.Empty;
            }
            if (state.Contains(friend))
            {
                return recovery.State !=
                    DragonetteRecoveryState.ResidentFollowing
                        ? "Leave party" : "Send home";
            }
            if (state.Companions.Count >= 3)
            {
                return "Party full";
            }
            return recovery.CanRejoinReturningParty
                ? "Rejoin party" : string.Empty;
        }

        /// <summary>
        /// Each check returns its own reason in order: ownership, swimming practice, story, empty
        /// party, each companion following and able to swim, then IsPartyRegrouped for positions.
        /// </summary>
        public bool CanSwimToIsland(out string reason)
        {
            reason = string.Empty;
            if (!OwnsCurrentSave)
            {
                reason = "Journey invitations are unavailable";
                return false;
            }
            if (IsPractisingSwimming || IsReturningFromSwimmingPractice)
            {
                reason = "Finish swimming practice and return to shore first";
                return false;
            }
            if (HasActiveStory())
            {
                reason = "Finish the current Haven story first";
                return false;
            }
            if (state.Companions.Count == 0)
            {
                reason = "Invite a friend to travel together";
                return false;
            }
            if (residents.Count == 0)
            {
                CacheResidents();
            }
            foreach (HavenFriend friend in state.Companions)
            {
                if (!residents.TryGetValue(
                        friend,
                        out DragonetteRecoveryController recovery) ||
                    !recovery ||
                    recovery.State !=
                        DragonetteRecoveryState.ResidentFollowing ||
                    recovery.IsTreeTraversalActive)
                {
                    reason = $"Wait for {friend} to join you";
                    return false;
                }

                FollowMyLeader follower =
                    recovery.GetComponent<FollowMyLeader>();
                if (!follower || !follower.allowSwimming)
                {
                    reason =
                        $"{friend} needs to learn swimming before an island journey";
                    return false;
                }
            }
            return IsPartyRegrouped(out reason);
        }

        public bool TrySelect(DragonetteRecoveryController recovery)
        {
            return TrySelectWithSource(recovery, "companion-selection");
        }

        /// <summary>
        /// Selecting a member dismisses it: any camp activity ends, its follow stops, and the
        /// smaller party is saved. Selecting anyone else invites it on a JSON copy of the state,
        /// and the copy replaces the saved party only when every invitation and the follow start
        /// succeed.
        /// </summary>
        public bool TrySelectWithSource(
            DragonetteRecoveryController recovery,
            string selectionSource)
        {
            if (!OwnsCurrentSave ||
                !recovery ||
                !recovery.Identity ||
                HasActiveStory() ||
                !Enum.TryParse(recovery.Identity.DisplayName,
                    out HavenFriend selected) ||
                !Enum.IsDefined(typeof(HavenFriend), selected) ||
                selected == HavenFriend.Midnight)
            {
                return false;
            }
            if (residents.Count == 0)
            {
                CacheResidents();
            }
            if (state.Contains(selected))
            {
                Debug.Log(
                    $"HAVEN_JOURNEY_PARTY dismiss friend={selected} "
                        + $"source={selectionSource} beforeMask="
                        + $"{state.ParticipantMask} campActive="
                        + $"{IsCampActivityActive} residentState="
                        + $"{recovery.State}.",
                    this);
                if (IsCampActivityActive)
                {
                    EndCampActivity();
                }
                recovery.EndJourneyFollow();
                state.Dismiss(selected);
                pendingSavedInvitations.Remove(selected);
                SaveChanges();
                return true;
            }

            // Work on a copy so a failed invitation leaves the saved party unchanged.
            if (!HavenJourneyPartyState.TryRead(
                    state.ToJson(), out HavenJourneyPartyState transaction))
            {
                return false;
            }

            // Residents already following but missing from the party are invited into the copy
            // first; if any invitation fails, the whole selection is refused.
            foreach (KeyValuePair<HavenFriend, DragonetteRecoveryController> entry in residents)
            {
                if (entry.Value && entry.Value.State ==
                        DragonetteRecoveryState.ResidentFollowing &&
                    entry.Key != selected &&
                    !transaction.Contains(entry.Key) &&
                    !transaction.TryInvite(entry.Key))
                {
                    return false;
                }
            }

            // The copy must accept the new friend before its follow starts; a refused follow
            // discards the copy.
            if (!transaction.TryInvite(selected) || !recovery.TryBeginJourneyFollow())
            {
                return false;
            }
            // An invitation ends any running camp activity with the default resume before the new
            // party is committed.
            if (IsCampActivityActive)
            {
                EndCampActivity();
            }
            state = transaction;
            SaveChanges();
            return true;
        }

        /// <summary>
        /// Forces a formation rebuild on the next refresh and writes the party to the save; skipped
        /// when another save is mounted.
        /// </summary>
        private void SaveChanges()
        {
            if (!OwnsCurrentSave)
            {
                return;
            }
            nextFormationRefresh = 0f;
            global::DradeRaSave.SaveHavenJourneyPartyState(state.ToJson());
            global::DradeRaSave.MarkProgress();
        }

        /// <summary>
        /// Same cleanup as OnDisable except swimming permissions are not restored here, then Active
        /// is cleared only if it still points at this instance.
        /// </summary>
        private void OnDestroy()
        {
            EndCampActivity(OwnsCurrentSave && !HasActiveStory());
            ClearJourneyFormation();
            StopSwimmingPractice();
            if (Active == this)
            {
                Active = null;
            }
        }
    }
}
