/*
 * Flies Gale around a closed waypoint loop that starts and ends at a grounded landing point, and
 * then brings Gale back to ground. The loop is either a birthday thank-you route loaded from a
 * resource or a caller-supplied guide route. TryBegin and TryBeginGuideRoute check their
 * conditions and fill the route, then BeginOwnedRoute claims a journey activity on the recovery
 * controller and starts per-frame movement. Update steps toward route[next] and casts for
 * obstacles. It turns back through RequestReturn when the path is blocked or ownership of the
 * occasion lapses. Finish restores the body, animator poses and recovery state, and for successful
 * guide routes records GuideEvidence.
 */
using System.Linq;
using DradeRa.Atmosphere;
using DradeRa.Creatures.Dragonettes;
using DradeRa.Water;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DradeRa.Community
{
    [DisallowMultipleComponent]
    public sealed class HavenGaleThankYouFlight : MonoBehaviour
    {
        HavenOccasionController occasion;
        DragonetteRecoveryController recovery;
        FollowMyLeader follower;
        DragonetteStageResolver stageResolver;
        DragonetteDevelopmentStage stage;
        HatchlingLocomotionAnimator[] animators;
        Rigidbody body;
        GameObject activityAnchor;
        /// <summary>
        /// Fixed buffer for the obstacle cast; a cast that fills all 24 slots is treated as
        /// blocked, because further hits may have gone unreported.
        /// </summary>
        readonly RaycastHit[] collisionHits = new RaycastHit[24];
        /// <summary>
        /// year is 0 for guide routes; partyMask, slot and saveKey are snapshots taken at start and
        /// compared every frame to detect a changed save or party.
        /// </summary>
        Vector3[] route; int next, year, partyMask, slot; string saveKey;
        /// <summary>
        /// finishing stops OnDisable from turning Finish's own disable into a return;
        /// previousKinematic is restored when the flight ends.
        /// </summary>
        bool flying, returning, finishing, previousKinematic;
        [SerializeField, Min(0.1f)] float flightSpeed = 3.2f;
        bool guideRoute; Behaviour guideAuthority; System.Func<bool> guideEligibility;
        /// <summary>
        /// Per-flight statistics for GuideEvidence: frames with real movement, waypoints reached
        /// (outbound and returning alike), and distance moved.
        /// </summary>
        int samples, reached; float travelled;
        public OwnedGuideFlightEvidence GuideEvidence { get; private set; }
        // The flight now under way; cleared when it finishes or is destroyed.
        public static HavenGaleThankYouFlight Active { get; private set; }
        public bool IsFlyingRoute => flying;
        public bool IsReturning => flying && returning;
        public bool Succeeded { get; private set; } public bool IsBlocked { get; private set; }
        public int NextWaypoint => next; public int BirthdayYear => year;
        /// <summary>
        /// Clamping keeps the index valid even before a route exists or at either end of the loop.
        /// </summary>
        public Vector3 Target => route != null ? route[Mathf.Clamp(next, 0, route.Length - 1)] : transform.position;

        void Awake()
        {
            recovery = GetComponent<DragonetteRecoveryController>();
            follower = GetComponent<FollowMyLeader>();
            stageResolver = GetComponent<DragonetteStageResolver>();
            body = GetComponent<Rigidbody>();
            animators = GetComponentsInChildren<HatchlingLocomotionAnimator>(true);
            // Stays disabled so Update does nothing until BeginOwnedRoute enables it.
            enabled = false;
        }

        public bool TryBegin(HavenOccasionController owner, HavenBirthdayPlace place)
        {
            if (flying || Time.timeScale <= 0f || !owner || !owner.isActiveAndEnabled || !owner.OwnsCurrentSave || !recovery
                || !recovery.Identity || recovery.Identity.DisplayName != "Gale"
                || recovery.State != DragonetteRecoveryState.ResidentFollowing
                || recovery.IsPerformingResidentActivity || recovery.IsTreeTraversalActive || recovery.HasActiveAssignment
                || !follower || !follower.allowFlight || follower.IsSharingFlight || follower.IsSharingSwimming
                || !GetComponent<GaleLearningController>() || !GetComponent<GaleLearningController>().HasLearnedFlight
                || !owner.State.HasPersonalGiftForGaleGathering
                || owner.State.Workshop.BirthdayPhase != GaleBirthdayPhase.ThankYouOffered
                || owner.State.Workshop.BirthdayPlace != place) return false;
            // Gale must stand within 0.45 of seat 1 of the place, and the ground found there must
            // lie more than 0.05 above any local water surface.
            var sites = Resources.Load<HavenBirthdayThankYouSites>("HavenBirthdayThankYouSites");
            var party = HavenJourneyPartyController.Active; Vector3 landing; float surface;
            if (!sites || !sites.IsValid || !party || !party.OwnsCurrentSave || party.State.ParticipantMask != owner.State.Workshop.BirthdayParty
                || Vector3.Distance(transform.position, sites.Seat(place, 1)) > 0.45f
                || !recovery.TryGetActivityGround(sites.Seat(place, 1), out landing, 0.35f)
                || !LocalWaterSurface.TryGetSurfaceAt(landing, out surface) || landing.y <= surface + 0.05f) return false;
            guideRoute = false; guideAuthority = null; guideEligibility = null; GuideEvidence = null;
            occasion = owner; year = owner.State.Workshop.BirthdayYear; partyMask = party.State.ParticipantMask;
            slot = DradeRaSave.ActiveSlotIndex; saveKey = DradeRaSave.HavenOccasionsStateKey;
            // Both ends are overwritten with the grounded landing point, so the loop leaves from
            // and returns to solid ground.
            route = sites.Flight(place); route[0] = landing; route[route.Length - 1] = landing;
            return BeginOwnedRoute(landing);
        }

        /// <summary>
        /// Accepts 6 to 10 finite points forming a closed loop (ends within 0.1), all within 70 of
        /// the start and 40 to 120 long in total; on any failed check it returns false with no
        /// state changed.
        /// </summary>
        internal bool TryBeginGuideRoute(HavenOccasionController owner, Behaviour authority, Vector3[] points, System.Func<bool> eligible)
        {
            if (flying || Time.timeScale <= 0f || !owner || !owner.OwnsCurrentSave || !authority || !authority.isActiveAndEnabled
                || eligible == null || !eligible() || !recovery || !recovery.Identity
                || recovery.Identity.DisplayName != "Gale" || !recovery.IsFollowingPlayer
                || recovery.IsPerformingResidentActivity || recovery.IsTreeTraversalActive || recovery.HasActiveAssignment
                || !follower || !follower.allowFlight || follower.IsSharingFlight || follower.IsSharingSwimming
                || !GetComponent<GaleLearningController>() || !GetComponent<GaleLearningController>().HasLearnedFlight
                || !stageResolver || stageResolver.CurrentStage < DragonetteDevelopmentStage.Adolescent
                || points == null || points.Length < 6 || points.Length > 10
                || points.Any(p => !float.IsFinite(p.x) || !float.IsFinite(p.y) || !float.IsFinite(p.z))
                || Vector3.Distance(points[0], points[points.Length - 1]) > 0.1f
                || Vector3.Distance(transform.position, points[0]) > 0.45f
                || points.Any(p => Vector3.Distance(p, points[0]) > 70f)) return false;
            Vector3 landing; float surface;
            // The ground found must sit within 0.25 vertically of the first point, so a point
            // hovering high above the ground is rejected.
            if (!recovery.TryGetActivityGround(points[0], out landing, 0.35f) || Mathf.Abs(landing.y - points[0].y) > 0.25f
                || !LocalWaterSurface.TryGetSurfaceAt(landing, out surface) || landing.y <= surface + 0.05f) return false;
            // Sums the segment lengths; for example, six points with five 10 m segments give 50
            // and pass, while five 7 m segments give 35 and are rejected.
            float length = points.Zip(points.Skip(1), (a, b) => Vector3.Distance(a, b)).Sum();
            if (length < 40f || length > 120f) return false;
            var party = HavenJourneyPartyController.Active;
            if (!party || !party.OwnsCurrentSave || !party.State.Contains(HavenFriend.Gale)) return false;
            // year 0 marks a route that is not tied to a birthday; OwnsBirthday checks guide
            // routes through the authority and eligibility instead.
            occasion = owner; partyMask = party.State.ParticipantMask; year = 0;
            slot = DradeRaSave.ActiveSlotIndex; saveKey = DradeRaSave.HavenOccasionsStateKey;
            guideRoute = true; guideAuthority = authority; guideEligibility = eligible; GuideEvidence = null;
            // Works on a clone, so replacing the ends with the landing point leaves the caller's
            // array unchanged.
            route = (Vector3[])points.Clone(); route[0] = landing; route[route.Length - 1] = landing;
            return BeginOwnedRoute(landing);
        }

        /// <summary>
        /// Creates the anchor first because the recovery controller needs it to accept the
        /// activity; if the claim fails, the anchor is destroyed and no flight state has been
        /// touched.
        /// </summary>
        bool BeginOwnedRoute(Vector3 landing)
        {
            samples = 0; reached = 0; travelled = 0f;
            activityAnchor = new GameObject("Gale's owned flight and safe return");
            SceneManager.MoveGameObjectToScene(activityAnchor, gameObject.scene);
            // Parents the anchor under Generated/Sanctuary when the first root named Generated has
            // that child; otherwise it stays a scene root.
            foreach (var root in gameObject.scene.GetRootGameObjects()) if (root.name == "Generated") { var sanctuary=root.transform.Find("Sanctuary"); if (!sanctuary) break; activityAnchor.transform.SetParent(sanctuary,false); break; }
            activityAnchor.transform.position = route[0];
            if (!recovery.TryBeginJourneyActivity(this, activityAnchor.transform)) { Destroy(activityAnchor); activityAnchor = null; return false; }
            previousKinematic = body && body.isKinematic; if (body) body.isKinematic = true;
            stage = stageResolver ? stageResolver.CurrentStage : DragonetteDevelopmentStage.Hatchling;
            // Starts at index 1 because Gale already stands at route[0], the landing point.
            next = 1; returning = false; Succeeded = false; IsBlocked = false; flying = true; enabled = true; Active = this;
            foreach (HatchlingLocomotionAnimator animator in animators)
                if (animator) animator.TrySetJourneyFlightPose(this, true);
            return true;
        }

        /// <summary>
        /// Reverses direction toward the waypoint just passed; for example, heading to 4 becomes
        /// heading to 3. Once returning, further calls do nothing, and the return ends at index 0
        /// as a failure.
        /// </summary>
        public void RequestReturn() { if (!flying || returning) return; returning = true; Succeeded = false; next = Mathf.Max(0, next - 1); }

        /// <summary>
        /// Both route kinds require the occasion, the party snapshot and flight permission to be
        /// unchanged. Guide routes also recheck the authority, the eligibility callback and the
        /// save slot and key, while birthday routes recheck the year and ThankYouOffered phase.
        /// </summary>
        bool OwnsBirthday()
        {
            var party = HavenJourneyPartyController.Active;
            if (guideRoute)
                return occasion
                    && occasion.isActiveAndEnabled && occasion.OwnsCurrentSave && guideAuthority && guideAuthority.isActiveAndEnabled && guideEligibility != null && guideEligibility()
                    && slot == DradeRaSave.ActiveSlotIndex && saveKey == DradeRaSave.HavenOccasionsStateKey
                    && party && party.OwnsCurrentSave && party.State.ParticipantMask == partyMask && follower && follower.allowFlight;
            return occasion
                && occasion.isActiveAndEnabled && occasion.OwnsCurrentSave && party && party.OwnsCurrentSave
                && party.State.ParticipantMask == partyMask
                && occasion.State.Workshop.BirthdayYear == year
                && occasion.State.Workshop.BirthdayPhase == GaleBirthdayPhase.ThankYouOffered
                && follower && follower.allowFlight;
        }

        void Update()
        {
            if (!flying || Time.timeScale <= 0f) return;
            // Lost ownership does not halt Gale in the air; the flight turns back and lands at the
            // start.
            if (!OwnsBirthday()) RequestReturn();
            // Pauses movement while the recovery controller is not running the activity, without
            // ending the flight.
            if (!recovery || !recovery.IsPerformingResidentActivity) return;
            // A stage change can bring different animators, so they are collected again and set to
            // the flight pose.
            if (stageResolver && stage != stageResolver.CurrentStage) {
                stage = stageResolver.CurrentStage;
                animators = GetComponentsInChildren<HatchlingLocomotionAnimator>(true);
                foreach (HatchlingLocomotionAnimator animator in animators)
                    if (animator) animator.TrySetJourneyFlightPose(this, true);
            }
            Vector3 from = transform.position;
            Vector3 to = route[next];
            // Frame time is capped at 0.1 s, so one long frame moves at most 0.32 at the default
            // speed of 3.2.
            Vector3 desired = Vector3.MoveTowards(from, to, flightSpeed * Mathf.Min(Time.deltaTime, 0.1f));
            Vector3 move = desired - from; float step = move.magnitude;
            IsBlocked = false;
            if (step > 0.00001f) {
                // Casts a capsule of radius 0.9 spanning 1.05 to 2.9 above the pivot, along this
                // frame's move only.
                int hits = Physics.CapsuleCastNonAlloc(from + Vector3.up * 1.05f, from + Vector3.up * 2.9f, 0.9f, move.normalized, collisionHits, step, ~0, QueryTriggerInteraction.Ignore);
                IsBlocked = hits == collisionHits.Length;
                // Only hits that are neither character colliders nor part of a water surface count
                // as obstacles.
                for (int i = 0; i < hits && !IsBlocked; i++)
                    IsBlocked = !CharacterCollisionPolicy.IsCharacterCollider(collisionHits[i].collider)
                        && !collisionHits[i].collider.GetComponentInParent<LocalWaterSurface>();
            }
            // A blocked frame does not move; the next frames head back toward the previous
            // waypoint.
            if (IsBlocked) { RequestReturn(); return; }
            transform.position = desired;
            if (body) body.position = desired;
            if (step > 0.00001f) { samples++; travelled += step; }
            // Yaw follows only the horizontal part of the move, so climbing or descending never
            // pitches the model.
            Vector3 flat = Vector3.ProjectOnPlane(move, Vector3.up);
            if (flat.sqrMagnitude > 0.000001f)
                transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(flat), 7f * Mathf.Min(Time.deltaTime, .1f));
            if (Vector3.Distance(desired, to) > 0.035f) return;
            reached++;
            // On the way back, reaching index 0 ends the flight as a failure; on the way out,
            // reaching the last index ends it as a success.
            if (returning) { if (next == 0) Finish(false); else next--; }
            else if (next == route.Length - 1) Finish(true); else next++;
        }

        void Finish(bool success)
        {
            finishing = true;
            // Reaching the end only counts as success if ownership still holds at that moment.
            Succeeded = success && OwnsBirthday();
            flying = false;
            if (Active == this) Active = null;
            // Evidence is produced only for successful guide routes while a day-night controller
            // exists, and records the calendar's total day count.
            if (guideRoute && Succeeded && FantasyDayNightController.Active)
                GuideEvidence = new OwnedGuideFlightEvidence(saveKey, slot, partyMask,
                    FantasyDayNightController.Active.CalendarDate.TotalDays,
                    samples, reached, travelled);
            foreach (HatchlingLocomotionAnimator animator in animators)
                if (animator) animator.TrySetJourneyFlightPose(this, false);
            if (body) body.isKinematic = previousKinematic;
            var party = HavenJourneyPartyController.Active;
            bool partyOwns = slot == DradeRaSave.ActiveSlotIndex && saveKey == DradeRaSave.HavenOccasionsStateKey
                && party && party.OwnsCurrentSave && party.State.Contains(HavenFriend.Gale);
            // Lets the recovery controller resume party following only when the party still
            // belongs to the same slot and key, includes Gale, and no story is running.
            if (recovery) recovery.EndJourneyActivity(this, partyOwns && !HavenJourneyPartyController.HasActiveStory());
            if (activityAnchor) { activityAnchor.SetActive(false); Destroy(activityAnchor); }
            activityAnchor = null;
            enabled = false;
            finishing = false;
            guideAuthority = null; guideEligibility = null;
        }
        /// <summary>
        /// Disabling mid-flight from outside becomes a return and re-enables the component, so the
        /// flight still ends through Finish.
        /// </summary>
        void OnDisable() { if (flying && !finishing && Application.isPlaying && gameObject.activeInHierarchy) { RequestReturn(); enabled = true; } }
        /// <summary>
        /// Releases the flight pose, kinematic state, activity and anchor if the object is
        /// destroyed before Finish runs.
        /// </summary>
        void OnDestroy() { if (Active == this) Active = null; foreach (HatchlingLocomotionAnimator animator in animators ?? System.Array.Empty<HatchlingLocomotionAnimator>()) if (animator) animator.TrySetJourneyFlightPose(this, false); if (flying && body) body.isKinematic = previousKinematic; if (flying && recovery && gameObject.activeInHierarchy) recovery.EndJourneyActivity(this, false); if (activityAnchor) Destroy(activityAnchor); }
    }
}
