/*
 * Runs a gathering of the journey party's companions around a centre point at Haven or Pinewatch
 * for Gale's birthday, with a thank-you viewpoint variant, a timed shared fish meal and a present.
 * TryBeginGathering checks the party and saved state, builds a temporary root with three sitting
 * slots, reserves the companions through a group activity prop, plans a walkable route to each
 * slot and starts each guest's journey activity. UpdateGaleGathering walks guests along their
 * routes, sets their poses and completes the meal once the group has stayed settled long enough.
 * It ends the gathering whenever the party, reservation or saved birthday details drift.
 * EndGaleGathering is the shared teardown for every failure path and for a normal finish.
 * Saved-state edits are made on a copy read back from JSON, and the copy becomes `state` only
 * after its edit succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DradeRa.Calendar;
using DradeRa.Creatures.Dragonettes;
using DradeRa.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace DradeRa.Community
{
    public sealed partial class HavenOccasionController : MonoBehaviour, IGameplayHudSource
    {
        /// <summary>
        /// Builds one entry per guest with its state, position, current target, arrival flag and
        /// seconds since its last progress. The target index is clamped so a Next past the last
        /// route point still reads the final point. Guests whose identity or recovery object is
        /// gone appear as "released actor".
        /// </summary>
        string GatheringDiagnostic() => "time=" + Time.time.ToString("F2") + " " + string.Join("; ", gatheringGuests.Select(g => g.Identity && g.Recovery ? g.Identity.DisplayName + " state=" + g.Recovery.State + " position=" + g.Recovery.transform.position.ToString("F3") + " target=" + g.Route[Mathf.Min(g.Next, g.Route.Length - 1)].ToString("F3") + " arrived=" + g.Arrived + " sinceProgress=" + (Time.time - g.LastProgress).ToString("F2") : "released actor"));
        /// <summary>
        /// A held reservation is what marks a gathering as running; EndGaleGathering nulls it.
        /// </summary>
        public bool IsGaleGatheringActive => gatheringReservation != null;
        public bool IsGaleThankYouActive => IsGaleGatheringActive && gatheringThankYou;
        public bool IsGaleThankYouFlying => IsGaleThankYouActive && thankYouFlight && thankYouFlight.IsFlyingRoute;
        public bool IsSharingGaleMeal => IsGaleGatheringActive && gatheringMealSharing;
        /// <summary>
        /// Counts the prepared serving objects, or zero when no meal is laid out.
        /// </summary>
        internal int GaleMealServingCount => gatheringServings ? gatheringServings.transform.childCount : 0;
        public bool IsGaleGatheringParticipant(DragonetteRecoveryController resident) => OwnsCurrentSave && IsGaleGatheringActive && resident && resident.IsPerformingResidentActivity && gatheringGuests.Any(g => g.Recovery == resident);
        /// <summary>
        /// An empty guest list is never settled. Otherwise every guest must be flagged arrived and
        /// also be standing within arrival tolerance of its slot anchor.
        /// </summary>
        public bool IsGaleGatheringSettled => IsGaleGatheringActive && gatheringReservation.IsValid && gatheringGuests.Count > 0 && gatheringGuests.All(g => g.Arrived && g.Recovery && AtGatheringPoint(g.Recovery.transform.position, g.Slot.Anchor.position));
        /// <summary>
        /// Horizontal and vertical distances are tested separately. Example: feet at (1, 0.2, 0)
        /// and destination at the origin give a horizontal distance of 1 and a vertical gap of 0.2,
        /// and both must be within their limits.
        /// </summary>
        bool AtGatheringPoint(Vector3 feet, Vector3 destination) => Vector3.ProjectOnPlane(feet - destination, Vector3.up).magnitude <= gatheringArrivalDistance && Mathf.Abs(feet.y - destination.y) <= gatheringFootHeightTolerance;
        /// <summary>
        /// Loads the site assets from Resources on first use. The gathering sites are loaded even
        /// in thank-you mode because TryBeginGatheringCore checks both assets right after this
        /// call. Returns Vector3.zero when the needed asset is missing or invalid.
        /// </summary>
        public Vector3 GaleGatheringPoint(HavenBirthdayPlace place)
        {
            if (!gatheringSites) gatheringSites = Resources.Load<HavenBirthdayGatheringSites>("HavenBirthdayGatheringSites");
            if (gatheringThankYou)
            {
                if (!thankYouSites) thankYouSites = Resources.Load<HavenBirthdayThankYouSites>("HavenBirthdayThankYouSites");
                return thankYouSites && thankYouSites.IsValid ? thankYouSites.Centre(place) : Vector3.zero;
            }
            return gatheringSites && gatheringSites.IsValid ? gatheringSites.Centre(place) : Vector3.zero;
        }
        /// <summary>
        /// A point counts as dry only if a local water surface is found there and the point is more
        /// than 0.05 above it. With no surface found, the point is not dry.
        /// </summary>
        bool GatheringDry(Vector3 point) => DradeRa.Water.LocalWaterSurface.TryGetSurfaceAt(point, out var surface) && point.y > surface + 0.05f;

        /// <summary>
        /// The party must still have the participant mask captured at the start and must include
        /// Gale. The player must be within gatheringParticipationRadius of the centre, or 22 units
        /// while flying together during the thank-you. The player must not be swimming, and may fly
        /// only in that fly-together case. Finally, the player must stand on dry ground.
        /// </summary>
        bool GatheringPartyPresent(bool beginning)
        {
            var party = HavenJourneyPartyController.Active;
            if (!OwnsCurrentSave || !party || !party.OwnsCurrentSave || !gatheringPlayer || party.IsCampActivityActive || party.IsPractisingSwimming || party.IsReturningFromSwimmingPractice || HavenJourneyPartyController.HasActiveStory() || party.State.ParticipantMask != gatheringParty || !party.State.Contains(HavenFriend.Gale) || Vector3.Distance(gatheringPlayer.position, GaleGatheringPoint(gatheringPlace)) > ((IsGaleThankYouActive && thankYouFlight && thankYouChoice == GaleBirthdayRouteChoice.FlyTogether) ? 22 : gatheringParticipationRadius)) return false;
            if (gatheringPlayerMovement && (gatheringPlayerMovement.IsSwimming || (gatheringPlayerMovement.IsFlying && !(IsGaleThankYouActive && thankYouChoice == GaleBirthdayRouteChoice.FlyTogether)))) return false;
            // At the start, every party companion must be ready, following and not already in a
            // resident activity. Later, only the current guests are rechecked, and Gale is skipped
            // while away on the thank-you flight.
            if (beginning)
            {
                foreach (var companion in party.State.Companions)
                {
                    var identity = FindCommunityFriend(companion);
                    var recovery = identity ? identity.GetComponent<DragonetteRecoveryController>() : null;
                    var social = identity ? identity.GetComponent<DragonetteSocialActivityController>() : null;
                    var care = identity ? identity.GetComponent<DragonetteCareController>() : null;
                    var follower = identity ? identity.GetComponent<FollowMyLeader>() : null;
                    if (!GatheringGuestReady(identity, recovery, social, care, follower) || recovery.State != DragonetteRecoveryState.ResidentFollowing || recovery.IsPerformingResidentActivity) return false;
                }
            }
            else
                foreach (var guest in gatheringGuests)
                    if (!(IsGaleThankYouFlying && guest.Identity && guest.Identity.DisplayName == "Gale") && !GatheringGuestReady(guest.Identity, guest.Recovery, guest.Social, guest.Care, guest.Follower)) return false;
            return GatheringDry(gatheringPlayer.position);
        }
        /// <summary>
        /// Care completion matters only for residents with a non-zero recovery order. Guests may
        /// stand up to 2 units beyond the participation radius, and they must not be sharing a
        /// flight or a swim with a follower.
        /// </summary>
        bool GatheringGuestReady(DragonetteIdentity identity, DragonetteRecoveryController recovery, DragonetteSocialActivityController social, DragonetteCareController care, FollowMyLeader follower) => recovery && recovery.HasSavedResidence && identity && identity.gameObject.activeInHierarchy && !recovery.IsTreeTraversalActive && !recovery.HasActiveAssignment && (!social || !social.IsBusy) && (!care || recovery.RecoveryOrder == 0 || care.ArrivalCareComplete) && Vector3.Distance(identity.transform.position, GaleGatheringPoint(gatheringPlace)) <= gatheringParticipationRadius + 2 && GatheringDry(identity.transform.position) && (!follower || (!follower.IsSharingFlight && !follower.IsSharingSwimming));
        /// <summary>
        /// Samples the straight line from the resident to the destination every 0.75 units and
        /// fails beyond 24 samples, so destinations more than 18 units away are rejected. Example:
        /// 3 units gives 4 samples. Each sample must snap to ground within 0.5 of its height and
        /// within 0.45 of the previous point. It must also be more than 0.05 above water. A capsule
        /// of radius 0.85 between 0.9 and 2.8 above it must be free of colliders rising over 0.35
        /// above the ground, ignoring terrain, characters and water. The last route point is the
        /// snapped destination.
        /// </summary>
        static bool GatheringRoute(DragonetteRecoveryController resident, Vector3 destination, out Vector3[] route)
        {
            var points = new List<Vector3>();
            Vector3 start = resident.transform.position;
            int steps = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(start, destination) / .75f));
            if (steps > 24) { route = null; return false; }
            Vector3 previous = start;
            for (int i = 1; i <= steps; i++)
            {
                Vector3 sample = Vector3.Lerp(start, destination, i / (float)steps);
                if (!resident.TryGetActivityGround(sample, out Vector3 point, .35f) || Mathf.Abs(point.y - sample.y) > .5f || Mathf.Abs(point.y - previous.y) > .45f || !DradeRa.Water.LocalWaterSurface.TryGetSurfaceAt(point, out float surface) || point.y <= surface + .05f) { route = null; return false; }
                if (Physics.OverlapCapsule(point + Vector3.up * .9f, point + Vector3.up * 2.8f, .85f, ~0, QueryTriggerInteraction.Ignore).Any(c => !(c is TerrainCollider) && !CharacterCollisionPolicy.IsCharacterCollider(c) && !c.GetComponentInParent<DradeRa.Water.LocalWaterSurface>() && c.bounds.max.y > point.y + .35f)) { route = null; return false; }
                points.Add(point); previous = point;
            }
            route = points.ToArray(); return true;
        }
        /// <summary>
        /// Index 0 is the seat for the first meal serving; guest slots use indices 1 to 3.
        /// </summary>
        Vector3 GatheringSeat(HavenBirthdayPlace place, int index) => gatheringThankYou ? thankYouSites.Seat(place, index) : gatheringSites.Seat(place, index);
        public bool TryBeginGaleGathering(HavenBirthdayPlace place) => TryBeginGathering(place, false);
        /// <summary>
        /// Reuses the place already stored in the workshop state instead of taking one from the
        /// caller.
        /// </summary>
        public bool TryBeginGaleViewpoint() => OwnsCurrentSave && TryBeginGathering(state.Workshop.BirthdayPlace, true);
        /// <summary>
        /// The finally block clears thank-you mode whenever the attempt leaves no gathering
        /// running, so a failed viewpoint start cannot leave GaleGatheringPoint reading thank-you
        /// sites.
        /// </summary>
        bool TryBeginGathering(HavenBirthdayPlace place, bool viewpoint)
        {
            try { return TryBeginGatheringCore(place, viewpoint); }
            finally { if (!IsGaleGatheringActive) gatheringThankYou = false; }
        }
        bool TryBeginGatheringCore(HavenBirthdayPlace place, bool viewpoint)
        {
            // Refuses while another occasion activity is running, while paused, without the
            // unlocking mission, or for any place other than Haven or Pinewatch.
            if (IsSharingFamilyGift || IsSharingIslandPicnic || Time.timeScale <= 0 || IsGaleGatheringActive || IsCraftingGift || IsSharingQuietCompany || IsPlantingGarden || !OwnsCurrentSave || !HavenBirthdayMissions.Unlocked("haven-made-for-someone") || (place != HavenBirthdayPlace.Haven && place != HavenBirthdayPlace.Pinewatch)) return false;
            if (viewpoint && (state.Workshop.BirthdayPhase != GaleBirthdayPhase.ThankYouOffered || !state.HasPersonalGiftForGaleGathering)) return false;
            // Set before GaleGatheringPoint runs, so that viewpoint mode takes its centre from the
            // thank-you sites.
            gatheringThankYou = viewpoint;
            var party = HavenJourneyPartyController.Active;
            var player = GameObject.FindGameObjectWithTag("Player");
            var galeGathering = GaleGatheringPoint(place);
            if (!party || !party.OwnsCurrentSave || !player || !gatheringSites || !gatheringSites.IsValid || (viewpoint && (!thankYouSites || !thankYouSites.IsValid))) return false;
            // These fields are assigned before GatheringPartyPresent(true), which reads them.
            gatheringPlayer = player.transform;
            gatheringPlace = place;
            gatheringParty = party.State.ParticipantMask;
            gatheringPlayerMovement = player.GetComponent<WowDragonController>();
            // Round-tripping the state through JSON gives a separate copy to edit, so a failed
            // start leaves `state` untouched.
            if (!GatheringPartyPresent(true) || !HavenOccasionsState.TryRead(state.ToJson(), out var next)) return false;
            // A fresh event is begun on the copy. A birthday already in progress may resume only
            // for the same place and party, and not before its start day.
            if (next.Workshop.BirthdayPhase == GaleBirthdayPhase.None)
            {
                if (!next.BeginGaleGathering(gatheringParty, place, clock.CalendarDate.TotalDays, clock.DaysPerSeason)) return false;
            }
            else if (next.Workshop.BirthdayPlace != place || next.Workshop.BirthdayParty != gatheringParty || clock.CalendarDate.TotalDays < next.Workshop.BirthdayStartedDay) return false;
            // The root goes under the generated Sanctuary when one exists. Its world position is
            // set after parenting, so it ends at the gathering centre either way.
            gatheringRoot = new GameObject("Gale's gathering places");
            SceneManager.MoveGameObjectToScene(gatheringRoot, gameObject.scene);
            foreach (var root in gameObject.scene.GetRootGameObjects()) if (root.name == "Generated") { var sanctuary = root.transform.Find("Sanctuary"); if (sanctuary) gatheringRoot.transform.SetParent(sanctuary, false); break; }
            gatheringRoot.transform.position = galeGathering;
            var group = gatheringRoot.AddComponent<HavenActivityProp>();
            group.Configure(HavenActivityType.GroupRest, DragonetteActivityTags.Rest, 1, 3, DragonetteDevelopmentStage.Newborn, DragonetteDevelopmentStage.Adult, null);
            group.ConfigureJourneyOnly(true);
            var slots = new HavenActivitySlot[3];
            // Creates three anchors at seats 1 to 3, each turned to face the centre and configured
            // as a sitting participant slot.
            for (int i = 0; i < slots.Length; i++) { var anchor = new GameObject("Guest gathering place " + (i + 1)); anchor.transform.SetParent(gatheringRoot.transform, false); anchor.transform.position = GatheringSeat(place, i + 1); anchor.transform.LookAt(galeGathering); slots[i] = anchor.AddComponent<HavenActivitySlot>(); slots[i].Configure(HavenActivityPose.Sit, HavenActivityRole.Participant); }
            group.SetSlots(slots);
            var activityBrains = party.State.Companions.Select(f => FindCommunityFriend(f).GetComponent<DragonetteActivityBrain>()).ToArray();
            // From here on, every failure calls EndGaleGathering so that the root, the reservation
            // and any guests already started are released.
            if (!group.TryReserveGroup(activityBrains, 15, out gatheringReservation)) { EndGaleGathering(); return false; }
            foreach (var entry in gatheringReservation.Entries)
            {
                var recovery = entry.Participant.GetComponent<DragonetteRecoveryController>();
                if (!GatheringRoute(recovery, entry.Slot.Anchor.position, out var route)) { EndGaleGathering(); return false; }
                // Moves each anchor to the snapped end of its route, so arrival checks compare
                // against real ground.
                entry.Slot.Anchor.position = route[route.Length - 1];
                gatheringGuests.Add(new GatheringGuest { Recovery = recovery, Slot = entry.Slot, Route = route, LastProgress = Time.time, Identity = recovery.GetComponent<DragonetteIdentity>(), Care = recovery.GetComponent<DragonetteCareController>(), Social = recovery.GetComponent<DragonetteSocialActivityController>(), Follower = recovery.GetComponent<FollowMyLeader>(), Brain = entry.Participant, Stage = entry.Participant.Stage, Animators = recovery.GetComponentsInChildren<HatchlingLocomotionAnimator>(true) });
            }
            // If any one guest cannot start its journey activity, the whole gathering is torn
            // down.
            foreach (var guest in gatheringGuests) if (!guest.Recovery.TryBeginJourneyActivity(this, guest.Slot.Anchor)) { EndGaleGathering(); return false; }
            state = next;
            // A failed save tears the gathering down.
            if (!SaveChanges()) { EndGaleGathering(); return false; }
            return true;
        }
        public bool TryShareGaleGatheringMeal()
        {
            // Needs a settled group, a present party, no meal already running, the Invited phase
            // and at least the meal cost in cooked fish.
            if (Time.timeScale <= 0 || !IsGaleGatheringSettled || !GatheringPartyPresent(false) || gatheringMealSharing || state.Workshop.BirthdayPhase != GaleBirthdayPhase.Invited || DradeRaSave.CookedFishInventory < state.Workshop.BirthdayMealCost) return false;
            if (!PrepareGatheringServings()) return false;
            gatheringMealSharing = true; gatheringMealStarted = Time.time;
            foreach (var guest in gatheringGuests) guest.Recovery.GetComponent<DragonetteSocialActivityPresentation>()?.ShowOccasionResponse("A meal with our company.", gatheringMealSeconds);
            return true;
        }
        /// <summary>
        /// Lays out one serving per unit of meal cost. The first serving goes at seat 0 and each
        /// later one at the anchor of guest i-1, placed 0.8 units toward the centre and snapped to
        /// ground. The container stays hidden until every serving is placed. Any missing fish,
        /// missing ground or wet point clears everything and returns false. The species per index
        /// is recorded so later inventory changes can be detected.
        /// </summary>
        bool PrepareGatheringServings()
        {
            if (!gatheringClownfishArt) gatheringClownfishArt = Resources.Load<GameObject>("HavenGatheringMeal/Clownfish");
            if (!gatheringGuppyArt) gatheringGuppyArt = Resources.Load<GameObject>("HavenGatheringMeal/Guppy");
            if (!gatheringClownfishArt || !gatheringGuppyArt) return false;
            ClearGatheringServings();
            gatheringMealSpecies = new FantasyFishSpecies[state.Workshop.BirthdayMealCost];
            gatheringServings = new GameObject("Our prepared meal");
            gatheringServings.transform.SetParent(gatheringRoot.transform, false);
            gatheringServings.SetActive(false);
            for (int i = 0; i < gatheringMealSpecies.Length; i++)
            {
                Vector3 seat = i == 0 ? GatheringSeat(gatheringPlace, 0) : gatheringGuests[i - 1].Slot.Anchor.position;
                Vector3 inward = GaleGatheringPoint(gatheringPlace) - seat; inward.y = 0; inward.Normalize();
                if (!DradeRaSave.TryGetCookedFishSpeciesAt(i, out var species) || !gatheringGuests[0].Recovery.TryGetActivityGround(seat + inward * .8f, out Vector3 point, .35f) || !GatheringDry(point)) { ClearGatheringServings(); return false; }
                gatheringMealSpecies[i] = species;
                // Guppies use the guppy art; every other species uses the clownfish art.
                var serving = Instantiate(species == FantasyFishSpecies.Guppy ? gatheringGuppyArt : gatheringClownfishArt, gatheringServings.transform);
                serving.name = species + " for " + (i == 0 ? "Midnight" : gatheringGuests[i - 1].Identity.DisplayName);
                serving.transform.SetPositionAndRotation(point, Quaternion.LookRotation(inward, Vector3.up));
            }
            gatheringServings.SetActive(true);
            return true;
        }
        /// <summary>
        /// Compares the front of the cooked fish inventory with the species recorded when the meal
        /// was laid out. Without a recorded meal, this returns false.
        /// </summary>
        bool GatheringMealStillPrepared()
        {
            if (gatheringMealSpecies == null) return false;
            for (int i = 0; i < gatheringMealSpecies.Length; i++) if (!DradeRaSave.TryGetCookedFishSpeciesAt(i, out var species) || species != gatheringMealSpecies[i]) return false;
            return true;
        }
        void ClearGatheringServings()
        {
            // Deactivating first hides the servings at once, because Unity's Destroy takes effect
            // only at the end of the frame.
            if (gatheringServings) { gatheringServings.SetActive(false); Destroy(gatheringServings); }
            gatheringServings = null; gatheringMealSpecies = null;
        }
        public bool TryGiveGaleGatheringPresent()
        {
            // Not allowed during the meal, and it requires a settled group with the party present.
            // The present is recorded on a copy of the state.
            if (Time.timeScale <= 0 || gatheringMealSharing || !IsGaleGatheringSettled || !GatheringPartyPresent(false) || !HavenOccasionsState.TryRead(state.ToJson(), out var next) || !next.ShareGaleGatheringPresent(clock.CalendarDate.TotalDays, clock.DaysPerSeason)) return false;
            // The copy replaces `state` before saving, and the result of SaveChanges is not
            // checked here.
            state = next; SaveChanges(); FindCommunityFriend(HavenFriend.Gale).GetComponent<DragonetteSocialActivityPresentation>()?.ShowOccasionResponse("You remembered what we shared. Thank you.", 5); return true;
        }

        void UpdateGaleGathering()
        {
            if (!IsGaleGatheringActive) return;
            // These checks run even while paused, so a broken party or a changed saved place or
            // party ends the gathering at any time.
            if (!GatheringPartyPresent(false) || !gatheringReservation.IsValid || state.Workshop.BirthdayParty != gatheringParty || state.Workshop.BirthdayPlace != gatheringPlace) { EndGaleGathering(); return; }
            if (Time.timeScale <= 0) return;
            if (!gatheringReservation.Refresh(15)) { EndGaleGathering(); return; }
            // If the cooked fish inventory changed during the meal, the meal is cancelled and its
            // servings removed.
            if (gatheringMealSharing && !GatheringMealStillPrepared()) { gatheringMealSharing = false; ClearGatheringServings(); }
            foreach (var guest in gatheringGuests)
            {
                // While Gale flies the thank-you route, Gale is skipped. Once Gale is back to
                // following, Gale must re-enter the journey activity or the gathering ends.
                if (gatheringThankYou && thankYouFlight && guest.Identity && guest.Identity.DisplayName == "Gale")
                {
                    if (thankYouFlight.IsFlyingRoute) continue;
                    if (guest.Recovery.State == DragonetteRecoveryState.ResidentFollowing && !guest.Recovery.TryBeginJourneyActivity(this, guest.Slot.Anchor)) { EndGaleGathering(); return; }
                }
                if (!guest.Recovery || !guest.Recovery.HoldWithinResidentActivity(this, GaleGatheringPoint(gatheringPlace))) { EndGaleGathering(); return; }
                // An arrived guest that drifts off its slot gets Next pointed at the final route
                // point, so it walks back.
                if (guest.Arrived && !AtGatheringPoint(guest.Recovery.transform.position, guest.Slot.Anchor.position)) guest.Next = guest.Route.Length - 1;
                if (!guest.Arrived)
                {
                    Vector3 point = guest.Route[guest.Next];
                    float remaining = Vector3.Distance(guest.Recovery.transform.position, point);
                    // Reaching a waypoint advances to the next one and resets progress tracking.
                    if (AtGatheringPoint(guest.Recovery.transform.position, point)) { guest.Next++; guest.LastProgress = Time.time; guest.BestRemaining = float.PositiveInfinity; }
                    else
                    {
                        if (!guest.Recovery.MoveWithinResidentActivity(this, point, 1)) { EndGaleGathering(); return; }
                        // Only a gain of more than 0.03 over the best distance so far counts as
                        // progress. Example: with a best of 2.00, 1.98 is not progress but 1.96
                        // is. With no progress for gatheringApproachTimeout seconds, the gathering
                        // ends.
                        if (remaining < guest.BestRemaining - .03f) { guest.BestRemaining = remaining; guest.LastProgress = Time.time; }
                        else if (Time.time - guest.LastProgress > gatheringApproachTimeout) { EndGaleGathering(); return; }
                    }
                }
                // A stage change can swap the model, so the animators are collected again.
                if (guest.Stage != guest.Brain.Stage)
                {
                    guest.Stage = guest.Brain.Stage;
                    guest.Animators = guest.Recovery.GetComponentsInChildren<HatchlingLocomotionAnimator>(true);
                }
                // Guests stand gazing left during the meal and sit otherwise. The pose is applied
                // only once a guest has arrived.
                foreach (var animator in guest.Animators)
                    if (animator) animator.SetSocialActivityPose(guest.Arrived, gatheringMealSharing ? HavenActivityPose.StandGazeLeft : HavenActivityPose.Sit);
            }
            UpdateGaleThankYou();
            // UpdateGaleThankYou can end the gathering, so the active flag is checked again.
            if (!IsGaleGatheringActive) return;
            // Restarting the timer while unsettled means the meal needs gatheringMealSeconds of
            // unbroken settled time.
            if (gatheringMealSharing && !IsGaleGatheringSettled) gatheringMealStarted = Time.time;
            if (gatheringMealSharing && IsGaleGatheringSettled && Time.time - gatheringMealStarted >= gatheringMealSeconds)
            {
                gatheringMealSharing = false;
                // The meal is applied to a copy and committed through DradeRaSave, and the copy
                // replaces `state` only if both steps succeed. The servings are cleared either
                // way.
                if (HavenOccasionsState.TryRead(state.ToJson(), out var next) && next.Workshop.ShareGaleBirthdayMeal() && DradeRaSave.TryCommitGaleBirthdayMeal(next.ToJson())) state = next;
                ClearGatheringServings();
            }
        }
        /// <summary>
        /// Works on a partly built gathering, which is why every failure path in
        /// TryBeginGatheringCore calls it.
        /// </summary>
        public void EndGaleGathering()
        {
            if (thankYouFlight && thankYouFlight.IsFlyingRoute) thankYouFlight.RequestReturn();
            thankYouFlight = null; thankYouChoice = GaleBirthdayRouteChoice.None; thankYouGroundSeconds = 0; thankYouAirPoints = 0; thankYouPlayerRoute = null;
            // The diagnostic is captured before the guest list is cleared.
            if (gatheringGuests.Count > 0) lastGatheringDiagnostic = GatheringDiagnostic();
            var party = HavenJourneyPartyController.Active;
            // Resets each guest's pose before releasing it. The final argument is true only when
            // the guest's name parses as a friend still in the party, the save is owned and no
            // story is active.
            foreach (var guest in gatheringGuests) if (guest.Recovery) { foreach (var animator in guest.Recovery.GetComponentsInChildren<HatchlingLocomotionAnimator>(true)) animator.SetSocialActivityPose(false, HavenActivityPose.Sit); bool partyGuest = Enum.TryParse(guest.Recovery.GetComponent<DragonetteIdentity>().DisplayName, out HavenFriend identifiedCompanion) && party && party.OwnsCurrentSave && party.State.Contains(identifiedCompanion); guest.Recovery.EndJourneyActivity(this, OwnsCurrentSave && partyGuest && !HavenJourneyPartyController.HasActiveStory()); }
            gatheringGuests.Clear();
            gatheringReservation?.Release(); gatheringReservation = null;
            ClearGatheringServings();
            if (gatheringRoot) { gatheringRoot.SetActive(false); Destroy(gatheringRoot); }
            gatheringRoot = null; gatheringPlayer = null; gatheringPlayerMovement = null; gatheringMealSharing = false; gatheringThankYou = false;
        }
        /// <summary>
        /// Refused while a gathering is running; otherwise an unpaid birthday is cancelled on a
        /// copy and then saved.
        /// </summary>
        public bool TryCancelUnpaidGaleGathering()
        {
            if (IsGaleGatheringActive || !OwnsCurrentSave || !HavenOccasionsState.TryRead(state.ToJson(), out var next) || !next.Workshop.CancelUnpaidGaleBirthday()) return false;
            state = next; return SaveChanges();
        }
        /// <summary>
        /// Only friends from Midnight to Fern index the kept gift visuals. Out-of-range friends, or
        /// ones without a visual, get null.
        /// </summary>
        public Transform KeptGiftAnchor(HavenFriend friend) => friend >= HavenFriend.Midnight && friend <= HavenFriend.Fern && keptGiftVisuals[(int)friend] ? keptGiftVisuals[(int)friend].transform : null;
    }
}
