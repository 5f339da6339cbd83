/*
 * Runs in-scene review coroutines that load the CartoonDargonVerySmall scene and check its
 * behaviour through Require. One routine checks that the canonical meal table sits on raised
 * terrain whose collider matches the visible heights, then photographs it from three views.
 * Another runs Gale's thank-you flight at Haven and Pinewatch, checking location and lease rules,
 * calendar pause, interruption, obstacle blocking and that the saved occasion JSON stays
 * unchanged. A third runs a second-year birthday through the owner controller and checks the first
 * and latest birthday records. Every routine turns off player input and hides the mission timeline
 * through reflection before moving actors with Move.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DradeRa.Community
{
    public sealed partial class HavenOccasionsReview : MonoBehaviour
    {
        /// <summary>
        /// Checks that activity 16's table rests on terrain whose sampled height and collider both
        /// meet the measured table underside, then captures one image per camera offset.
        /// </summary>
        private IEnumerator RunTableGround()
        {
            // The wait uses real time so it holds even when timeScale is zero, and timeScale is
            // restored afterwards so later frames advance.
            yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
            yield return new WaitForSecondsRealtime(3f);
            Time.timeScale = 1f;
            // Single throws unless exactly one canonical activity has id 16.
            var table = FindObjectsByType<DradeRa.Missions.CanonicalMissionActivity>(FindObjectsSortMode.None)
                .Single(a => a.ActivityId == 16);
            Require(table.IsComplete && table.ObjectiveTarget.gameObject.activeInHierarchy,
                "native isolated completed save shows the canonical meal platform");
            Vector3 centre = table.transform.position;
            // Allows 1 cm of drift from the authored world position.
            Require(Vector3.Distance(
                centre, new Vector3(-397.1266f, 11.061086f, -93.777534f)) < .01f,
                "native table retains its original authored world position");
            // Chooses the terrain tile in the table's scene whose XZ footprint contains the table
            // centre. The bounds are inclusive, so a centre on a shared tile edge matches two
            // tiles and makes Single throw.
            Terrain terrain = Terrain.activeTerrains.Single(t =>
            {
                Vector3 relative = centre - t.transform.position;
                return t.gameObject.scene == table.gameObject.scene &&
                    relative.x >= 0 && relative.z >= 0 &&
                    relative.x <= t.terrainData.size.x && relative.z <= t.terrainData.size.z;
            });
            // Samples a 3 by 3 grid spaced 0.6 m around the centre, nine points in all.
            foreach (float x in new[] { -.6f, 0f, .6f })
                foreach (float z in new[] { -.6f, 0f, .6f })
                {
                    Vector3 point = centre + new Vector3(x, 0f, z);
                    // SampleHeight is relative to the terrain's own origin, so the terrain's world
                    // y is added to get a world height.
                    float sampled = terrain.SampleHeight(point) + terrain.transform.position.y;
                    // The visible surface must lie within 6.5 cm of the measured underside.
                    Require(Mathf.Abs(sampled - MeasuredTableUndersideY) < .065f,
                        "native raised floor reaches independently measured table underside at " + point);
                    // The ray starts 5 m above the point and is 8 m long, so it reaches 3 m below.
                    // The collider hit must agree with the sampled height within 2.5 cm.
                    Require(terrain.GetComponent<TerrainCollider>().Raycast(
                        new Ray(point + Vector3.up * 5f, Vector3.down), out RaycastHit hit, 8f) &&
                        Mathf.Abs(hit.point.y - sampled) < .025f,
                        "native ground collision matches the raised visible heightfield at " + point);
                }

            GameObject player = GameObject.FindGameObjectWithTag("Player");
            // Disables every controller component and makes the body kinematic, so the player
            // stays where Move puts it.
            foreach (WowDragonController input in player.GetComponents<WowDragonController>())
                input.enabled = false;
            player.GetComponent<Rigidbody>().isKinematic = true;
            // Places the player 10 m along both x and z, about 14.1 m diagonally from the table.
            Move(player.transform, centre + new Vector3(10f, 0f, 10f));
            var timeline = FindFirstObjectByType<DradeRa.Missions.MissionTimelineController>();
            // Hide is non-public, so it is invoked through reflection using the Private binding
            // flags.
            typeof(DradeRa.Missions.MissionTimelineController).GetMethod("Hide", Private).Invoke(timeline, null);
            Time.timeScale = 1f;
            Camera camera = Camera.main;
            // Each view is an offset from the table centre, and the camera aims 0.7 m above that
            // centre.
            foreach ((string view, Vector3 offset) in new[]
            {
                ("west", new Vector3(-6f, 1.6f, -2f)),
                ("east", new Vector3(6f, 1.6f, 2f)),
                ("aerial", new Vector3(-10f, 12f, 10f))
            })
            {
                camera.transform.position = centre + offset;
                camera.transform.LookAt(centre + Vector3.up * .7f);
                // Two frames pass after the camera moves so the capture shows the new placement.
                yield return null;
                yield return null;
                yield return Capture("Table-Ground-Native-" + view);
            }
            Require(AudioListener.volume == 0f, "native table inspection remains silent");
        }

        /// <summary>
        /// Drives a real HavenGaleThankYouFlight on Gale at Haven and at Pinewatch. Each pass
        /// checks completion, a calendar pause, an interruption and an obstacle abort, and each
        /// must leave the saved occasion JSON unchanged.
        /// </summary>
        private IEnumerator RunGaleThankYouFlight()
        {
            yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
            yield return new WaitForSecondsRealtime(3f);
            var owner = HavenOccasionController.Active;
            var party = HavenJourneyPartyController.Active;
            var clock = Atmosphere.FantasyDayNightController.Active;
            // Unity's object truth test fails for a missing or destroyed controller as well as for
            // a failed ownership check.
            Require(owner && party && clock && owner.OwnsCurrentSave && party.OwnsCurrentSave,
                "flight fixture uses the actual scene and isolated owners");
            typeof(DradeRa.Missions.MissionTimelineController).GetMethod("Hide", Private)
                .Invoke(FindFirstObjectByType<DradeRa.Missions.MissionTimelineController>(), null);
            Time.timeScale = 1f;
            // Gives every dragonette social controller in the scene the same ConfigureAutomation
            // arguments before the flight starts.
            foreach (Creatures.Dragonettes.DragonetteSocialActivityController conversation in
                FindObjectsByType<Creatures.Dragonettes.DragonetteSocialActivityController>(FindObjectsSortMode.None))
                conversation.ConfigureAutomation(false, 30f, .4f, 12f, 10f);
            Transform player = GameObject.FindGameObjectWithTag("Player").transform;
            foreach (WowDragonController input in player.GetComponents<WowDragonController>()) input.enabled = false;
            // Unlike the table routine, this one tolerates a player without a Rigidbody.
            if (player.GetComponent<Rigidbody>()) player.GetComponent<Rigidbody>().isKinematic = true;
            var sites = Resources.Load<HavenBirthdayThankYouSites>("HavenBirthdayThankYouSites");
            Require(sites && sites.IsValid,
                "flight fixture uses the measured dry standing sites and bounded loop resource");
            // Guest order matters: guest i stands at seat i + 1, seat 0 is the player's, and Gale
            // is first, so her seat is 1.
            var guests = new[] { HavenFriend.Gale, HavenFriend.Tide, HavenFriend.Fern };
            foreach (HavenFriend friend in guests)
            {
                // Each friend is prepared at the Haven player seat and joins through the HUD
                // selection. FollowMyLeader is then disabled so the friend does not trail the
                // player.
                PrepareConversationFriend(owner, friend, player, sites.Seat(
                    HavenBirthdayPlace.Haven, 0));
                var recovery = owner.FindCommunityFriend(friend)
                    .GetComponent<Creatures.Dragonettes.DragonetteRecoveryController>();
                Require(recovery.TrySelectFromHud(), friend + " joins through the real invitation API");
                recovery.GetComponent<global::FollowMyLeader>().enabled = false;
            }
            var gale = owner.FindCommunityFriend(HavenFriend.Gale);
            var galeRecovery = gale.GetComponent<Creatures.Dragonettes.DragonetteRecoveryController>();
            var follower = gale.GetComponent<global::FollowMyLeader>();
            var flight = gale.gameObject.AddComponent<HavenGaleThankYouFlight>();
            var body = gale.GetComponent<Rigidbody>();
            // With no paid birthday in the save yet, TryBegin must refuse.
            Require(!flight.TryBegin(owner, HavenBirthdayPlace.Haven),
                "actual flight rejects an absent paid birthday and personal receipt");
            // The whole sequence runs twice, once for each place, using the same flight component.
            foreach (HavenBirthdayPlace place in new[] { HavenBirthdayPlace.Haven, HavenBirthdayPlace.Pinewatch })
            {
                // Establish the same invited company and fully settled paid meal/present
                // state used by the physical animation.
                var date = clock.CalendarDate;
                // Builds a fresh state for today's date and collects two Shell and one Driftwood,
                // which the ShellChime craft uses. The && chain stops at the first step that
                // fails, so the Require fails from that step on.
                var controlled = HavenOccasionsState.Create();
                controlled.ChooseDate(HavenFriend.Gale, HavenOccasionKind.Birthday,
                    date.Season, date.Day, date.TotalDays, clock.DaysPerSeason);
                controlled.Workshop.Collect(HavenGiftMaterial.Shell);
                controlled.Workshop.Collect(HavenGiftMaterial.Shell);
                controlled.Workshop.Collect(HavenGiftMaterial.Driftwood);
                Require(controlled.Workshop.Craft(HavenFriend.Gale,
                        HavenGiftDesign.ShellChime, HavenGiftReason.MusicInTheWind) &&
                    controlled.BeginGaleGathering(party.State.ParticipantMask, place,
                        date.TotalDays, clock.DaysPerSeason) &&
                    controlled.Workshop.ShareGaleBirthdayMeal() &&
                    controlled.ShareGaleGatheringPresent(date.TotalDays, clock.DaysPerSeason) &&
                    controlled.Workshop.OfferGaleBirthdayThankYou(),
                    place + " controlled baseline has a canonical paid meal/personal present and offered thank-you");
                // The controlled state is written to the save before the owner is configured, and
                // the owner's JSON one frame later becomes the baseline that each later check
                // compares against.
                global::DradeRaSave.SaveHavenOccasionsState(controlled.ToJson());
                owner.Configure(clock);
                // Seats the player at seat 0 and each guest at seat index + 1 of the thank-you
                // sites for the current place.
                Move(player, sites.Seat(place, 0));
                for (int submittedIndex = 0; submittedIndex < guests.Length; submittedIndex++)
                    Move(owner.FindCommunityFriend(guests[submittedIndex]).transform,
                        sites.Seat(place, submittedIndex + 1));
                // The follower is kept off so it cannot move Gale while positions are measured.
                follower.enabled = false;
                yield return null;
                string saved = owner.State.ToJson();
                // Records the body's kinematic flag so the landing check can confirm it is
                // restored.
                bool kinematic = body && body.isKinematic;
                Require(follower.allowFlight && gale.GetComponent<Creatures.Dragonettes.GaleLearningController>().HasLearnedFlight,
                    "Gale's existing earned learning and native stage allow flight");
                // Starting at the other place must fail while this place's thank-you is pending.
                Require(!flight.TryBegin(owner, place == HavenBirthdayPlace.Haven
                        ? HavenBirthdayPlace.Pinewatch : HavenBirthdayPlace.Haven),
                    "a paid thank-you cannot change its location");
                Require(flight.TryBegin(owner, place) && galeRecovery.IsPerformingResidentActivity,
                    "actual Gale owns her take-off activity at " + place);
                // A second TryBegin during a live flight must return false.
                Require(!flight.TryBegin(owner, place), "a live flight cannot acquire a second activity lease");

                var hud = FindFirstObjectByType<DradeRa.UI.DradeRaplayHud>();
                // Opening the calendar must freeze Gale exactly in place for half a real second
                // while the route stays active.
                hud.SetCalendarOpen(true);
                Vector3 paused = gale.transform.position;
                yield return new WaitForSecondsRealtime(.5f);
                Require(gale.transform.position == paused && flight.IsFlyingRoute,
                    "calendar pause holds take-off without ending its lease");
                hud.SetCalendarOpen(false);

                // Watches the flight for up to 40 real seconds, tracking the largest per-frame
                // move, the highest y reached and whether any active Animator reports Flying.
                float deadline = Time.realtimeSinceStartup + 40f;
                Vector3 before = gale.transform.position;
                float peak = before.y;
                bool animated = false;
                float largestStep = 0f;
                int steps = 0;
                while (flight.IsFlyingRoute && Time.realtimeSinceStartup < deadline)
                {
                    yield return null;
                    Vector3 position = gale.transform.position;
                    largestStep = Mathf.Max(largestStep, Vector3.Distance(position, before));
                    steps++;
                    before = position;
                    peak = Mathf.Max(peak, position.y);
                    // Only animators that declare a Flying parameter are queried with GetBool.
                    animated |= gale.GetComponentsInChildren<Animator>(false).Any(animator =>
                        animator.parameters.Any(p => p.name == "Flying") &&
                        animator.GetBool("Flying"));
                }
                // steps > 0 proves at least one frame was observed, and no single frame may move
                // Gale more than 0.321 m.
                Require(steps > 0 && largestStep <= .321f, "actual flight has bounded frame movement at " + place);
                // The loop must rise more than 5 m above Gale's seat, finish with Succeeded set,
                // and have shown the Flying pose at least once.
                Require(!flight.IsFlyingRoute && flight.Succeeded && peak > sites.Seat(place, 1).y + 5f && animated,
                    place + " actual Gale completes the high loop using the existing Flying animation parameter");
                // Gale must land within 0.5 m of seat 1 with her kinematic flag restored and her
                // recovery state back to resident following.
                Require(Vector3.Distance(gale.transform.position, sites.Seat(place, 1)) < .5f &&
                    (!body || body.isKinematic == kinematic) && !galeRecovery.IsPerformingResidentActivity &&
                    galeRecovery.State == Creatures.Dragonettes.DragonetteRecoveryState.ResidentFollowing,
                    place + " dry landing restores physics and the canonical invitation");
                follower.enabled = false;
                yield return null;
                yield return null;
                // After two frames, every active animator must either lack Flying or have it
                // false.
                Require(gale.GetComponentsInChildren<Animator>(false).All(animator =>
                    !animator.parameters.Any(p => p.name == "Flying") || !animator.GetBool("Flying")),
                "landing releases the owned flight pose");
                // A completed flight alone must not change the saved JSON or set a latest birthday
                // year.
                Require(owner.State.ToJson() == saved && owner.State.Workshop.LatestBirthdayYear == 0,
                    "motion alone awards no birthday history or meal charge");

                // Interruption occurs after a real take-off.
                Move(gale.transform, sites.Seat(place, 1));
                // Gale is returned to her seat so the same unfinished thank-you can start again.
                Require(flight.TryBegin(owner, place), "same unfinished thank-you can restart after a safe landing");
                // Waits up to 12 s for Gale to climb 3 m, then requires that she is still flying
                // and more than 2 m up.
                deadline = Time.realtimeSinceStartup + 12f;
                while (flight.IsFlyingRoute && gale.transform.position.y < sites.Seat(place, 1).y + 3f &&
                    Time.realtimeSinceStartup < deadline) yield return null;
                Require(flight.IsFlyingRoute && gale.transform.position.y > sites.Seat(place, 1).y + 2f,
                    "interruption occurs after a real take-off");
                // Haven tests disabling the owner and Pinewatch tests disabling the flight
                // component, so both shutdown paths are covered.
                if (place == HavenBirthdayPlace.Haven) owner.enabled = false;
                else flight.enabled = false;
                yield return null;
                yield return null;
                // Two frames later, the flight must have switched to a return and its component
                // must still be enabled.
                Require(flight.IsReturning && flight.enabled,
                    "owner/component disable requests a visible return before shutdown");
                deadline = Time.realtimeSinceStartup + 20f;
                while (flight.IsFlyingRoute && Time.realtimeSinceStartup < deadline) yield return null;
                // The return must land Gale at her seat without Succeeded and must release her
                // resident activity.
                Require(!flight.IsFlyingRoute && !flight.Succeeded &&
                    Vector3.Distance(gale.transform.position, sites.Seat(place, 1)) < .5f &&
                    !galeRecovery.IsPerformingResidentActivity,
                    "interrupted actual flight lands and releases without a completion");
                // Re-enables the owner that the Haven pass disabled before the JSON comparison and
                // the next phase.
                owner.enabled = true;
                follower.enabled = false;
                Require(owner.State.ToJson() == saved,
                    "interrupted flight preserves the paid occasion exactly");

                // An apparently clear long take-off path still uses the real
                // independent collider query and aborts without consuming work.
                Move(gale.transform, sites.Seat(place, 1));
                // A 1 m cube placed 6 m above Gale sits in her take-off path. SyncTransforms makes
                // physics queries see it at once, without waiting for the next simulation step.
                var obstacle = GameObject.CreatePrimitive(PrimitiveType.Cube);
                obstacle.name = "Disposable take-off obstruction";
                obstacle.transform.position = gale.transform.position + Vector3.up * 6f;
                obstacle.transform.localScale = Vector3.one;
                Physics.SyncTransforms();
                Require(flight.TryBegin(owner, place), "an independent obstacle check starts from dry ground");
                bool sawBlocked = false;
                deadline = Time.realtimeSinceStartup + 20f;
                while (flight.IsFlyingRoute && Time.realtimeSinceStartup < deadline)
                {
                    yield return null;
                    // IsBlocked is sampled every frame and remembered, because the blocked state
                    // may last only part of the flight.
                    sawBlocked |= flight.IsBlocked;
                }
                // The cube is destroyed once the flight ends, before the next place's pass begins.
                Destroy(obstacle);
                // The blocked flight must end unsuccessful, release Gale's activity and land her
                // within 0.5 m of her seat.
                Require(sawBlocked && !flight.IsFlyingRoute && !flight.Succeeded &&
                    !galeRecovery.IsPerformingResidentActivity &&
                    Vector3.Distance(gale.transform.position, sites.Seat(place, 1)) < .5f,
                    place + " actual collision blocks take-off and returns along the clear visited path");
                follower.enabled = false;
                Require(owner.State.ToJson() == saved,
                    "collision does not charge inventory or award a birthday");
            }
        }

        /// <summary>
        /// Points the player's follow camera at a target by writing WowDragonController's
        /// non-public yaw and pitch fields, then stepping its non-public UpdateCamera.
        /// </summary>
        private static void ShowReviewPlayerCamera(Transform player, Transform focus)
        {
            var movement = player.GetComponent<WowDragonController>();
            // Removing the vertical part of the direction means only the horizontal heading sets
            // the yaw.
            Vector3 heading = Vector3.ProjectOnPlane(focus.position - player.position, Vector3.up);
            typeof(WowDragonController).GetField("yaw", Private)
                .SetValue(movement, Quaternion.LookRotation(heading).eulerAngles.y);
            typeof(WowDragonController).GetField("pitch", Private).SetValue(movement, 18f);
            movement.cameraDistance = 8f;
            MethodInfo updateCamera = typeof(WowDragonController).GetMethod("UpdateCamera", Private);
            // Calls UpdateCamera twenty times with 0.2 each, so the camera moves toward the new
            // yaw, pitch and 8 m distance within one call.
            for (int step = 0; step < 20; step++)
                updateCamera.Invoke(movement, new object[] { .2f });
        }

        /// <summary>
        /// Runs a second-year Gale birthday through the owner's public flow. The final check
        /// expects the first birthday to have been recorded at Pinewatch with the ground viewpoint,
        /// so an earlier celebration of that kind must already exist.
        /// </summary>
        private IEnumerator RunBirthdayViewpoint(HavenOccasionController owner, HavenJourneyPartyController party,
            Atmosphere.FantasyDayNightController clock, Transform player, HavenFriend[] guests)
        {
            int firstYear = owner.State.Workshop.FirstBirthdayYear;
            // Four seasons advance the calendar one year, which the final check reads as firstYear
            // + 1.
            clock.AdvanceCalendarDays(clock.DaysPerSeason * 4);
            // Two Driftwood are collected for the CarvedOrnament. SaveChanges must succeed as well
            // as the craft.
            owner.State.Workshop.Collect(HavenGiftMaterial.Driftwood);
            owner.State.Workshop.Collect(HavenGiftMaterial.Driftwood);
            Require(owner.State.Workshop.Craft(HavenFriend.Gale,
                    HavenGiftDesign.CarvedOrnament, HavenGiftReason.SharedAdventure) && owner.SaveChanges(),
                "next year's controlled preparation makes a different personal keepsake without clearing earlier birthday history");
            // Gathering seats are used for the meal, and the separate thank-you seats are used for
            // the flight phase further down.
            var sites = Resources.Load<HavenBirthdayGatheringSites>("HavenBirthdayGatheringSites");
            Move(player, sites.Seat(HavenBirthdayPlace.Haven, 0));
            for (int submittedIndex = 0; submittedIndex < guests.Length; submittedIndex++)
            {
                var friend = owner.FindCommunityFriend(guests[submittedIndex]);
                friend.GetComponent<global::FollowMyLeader>().enabled = false;
                Move(friend.transform, sites.Seat(HavenBirthdayPlace.Haven, submittedIndex + 1));
            }
            Require(owner.TryBeginGaleGathering(HavenBirthdayPlace.Haven),
                "a new calendar year permits an actual new Haven birthday gathering");
            yield return null;
            yield return null;

            // Provide a real fresh preparation, not an old cooking requirement.
            for (int count = 0; count < 4; count++)
                DradeRaSave.CompleteCookingFishSpecies(FantasyFishSpecies.Clownfish);
            Require(owner.TryShareGaleGatheringMeal(),
                "next year's actual company shares a newly prepared meal");
            // Waits up to 12 real seconds for the meal sharing to finish.
            float deadline = Time.realtimeSinceStartup + 12f;
            while (owner.IsSharingGaleMeal && Time.realtimeSinceStartup < deadline) yield return null;
            Require(owner.State.Workshop.BirthdayPhase == GaleBirthdayPhase.MealShared &&
                DradeRaSave.CookedFishInventory == 0 && owner.TryGiveGaleGatheringPresent() &&
                owner.TryOfferGaleThankYou(),
                "annual controller flow pays a fresh meal and receives the new personal present before offering flight");
            var flightSites = Resources.Load<HavenBirthdayThankYouSites>("HavenBirthdayThankYouSites");
            Move(player, flightSites.Seat(HavenBirthdayPlace.Haven, 0));
            for (int submittedIndex = 0; submittedIndex < guests.Length; submittedIndex++)
            {
                var friend = owner.FindCommunityFriend(guests[submittedIndex]);
                friend.GetComponent<global::FollowMyLeader>().enabled = false;
                Move(friend.transform, flightSites.Seat(HavenBirthdayPlace.Haven, submittedIndex + 1));
            }
            Require(owner.TryBeginGaleViewpoint(),
                "annual Haven viewpoint uses the same current invited company");
            yield return null;
            yield return null;
            // FlyTogether is chosen while the player is not flying, which sets up the
            // solo-completion check below.
            Require(owner.TryStartGaleThankYou(GaleBirthdayRouteChoice.FlyTogether),
                "actual Haven flight can be chosen separately from the ground-view choice");
            deadline = Time.realtimeSinceStartup + 40f;
            while (owner.IsGaleThankYouFlying && Time.realtimeSinceStartup < deadline) yield return null;
            yield return null;
            yield return null;
            // Gale flying alone must earn no air points and no new birthday, and the latest year
            // must stay at firstYear.
            Require(owner.IsGaleGatheringSettled && owner.GaleThankYouAirPoints == 0 &&
                !owner.TryRememberGaleBirthday() &&
                owner.State.Workshop.LatestBirthdayYear == firstYear,
                "Gale completing her route without Midnight cannot award the flying birthday choice");
            string completedAlone = owner.State.ToJson();

            // Ending the gathering must keep the paid preparation byte for byte, so the viewpoint
            // can be opened again. Followers are turned off again before the retry.
            owner.EndGaleGathering();
            foreach (HavenFriend friend in guests)
                owner.FindCommunityFriend(friend).GetComponent<global::FollowMyLeader>().enabled = false;
            Require(owner.State.ToJson() == completedAlone && owner.TryBeginGaleViewpoint(),
                "missed participation keeps paid preparation and allows another actual shared attempt");
            yield return null;
            yield return null;
            Require(owner.TryStartGaleThankYou(GaleBirthdayRouteChoice.FlyTogether),
                "shared flying attempt starts only after the company settles again");
            var movement = player.GetComponent<WowDragonController>();
            // SetFlying is non-public and is invoked through reflection to put the player into the
            // native flight state.
            typeof(WowDragonController).GetMethod("SetFlying", Private)
                .Invoke(movement, new object[] { true });
            Require(movement.IsFlying,
                "controlled participation enters the existing guarded native flight state");
            var gale = owner.FindCommunityFriend(HavenFriend.Gale);
            deadline = Time.realtimeSinceStartup + 40f;

            // The -havenPhysicalBirthdayFlight argument switches to following the flight
            // physically. Without it, the player is teleported 2 m along +x from Gale on every
            // frame until the flight ends or 40 s pass.
            bool physical = System.Environment.GetCommandLineArgs()
                .Contains("-havenPhysicalBirthdayFlight");
            if (physical)
                yield return FollowBirthdayFlightPhysically(movement, gale.transform, owner,
                    flightSites.Seat(HavenBirthdayPlace.Haven, 0));
            while (!physical && owner.IsGaleThankYouFlying && Time.realtimeSinceStartup < deadline)
            {
                Move(player, gale.transform.position + Vector3.right * 2f);
                yield return null;
            }
            // The air point count is read before flight is turned off and the player is returned
            // to seat 0.
            int seen = owner.GaleThankYouAirPoints;
            typeof(WowDragonController).GetMethod("SetFlying", Private)
                .Invoke(movement, new object[] { false });
            if (!physical) Move(player, flightSites.Seat(HavenBirthdayPlace.Haven, 0));
            yield return null;
            yield return null;
            // The count must equal exactly 62, and the gathering must be settled.
            Require(seen == 62 && owner.IsGaleGatheringSettled,
                "actual Gale loop and controlled flying Midnight proximity register all five shared turns");
            // The first birthday's year, place and route must stay unchanged, while the latest
            // fields record firstYear + 1 at Haven with FlyTogether, and both years must show as
            // celebrated.
            Require(owner.TryRememberGaleBirthday() &&
                owner.State.Workshop.FirstBirthdayYear == firstYear &&
                owner.State.Workshop.FirstBirthdayPlace == HavenBirthdayPlace.Pinewatch &&
                owner.State.Workshop.FirstBirthdayRoute == GaleBirthdayRouteChoice.GroundViewpoint &&
                owner.State.Workshop.LatestBirthdayYear == firstYear + 1 &&
                owner.State.Workshop.LatestBirthdayPlace == HavenBirthdayPlace.Haven &&
                owner.State.Workshop.LatestBirthdayRoute == GaleBirthdayRouteChoice.FlyTogether &&
                owner.State.HasCelebrated(HavenFriend.Gale, firstYear) &&
                owner.State.HasCelebrated(HavenFriend.Gale, firstYear + 1),
                "annual controller completion preserves first island ground birthday and records later Haven flying birthday/calendar status");
            // A second remember call must fail without charging more fish.
            Require(DradeRaSave.CookedFishInventory == 0 && !owner.TryRememberGaleBirthday(),
                "annual completion cannot duplicate food payment or history");
            string annual = owner.State.ToJson();
            // Reloading from the save must reproduce the same JSON exactly.
            Require(owner.ReloadMemoriesFromCurrentSave() && owner.State.ToJson() == annual,
                "actual annual reload retains both calendar celebrations and first/latest company/place/route context");
        }
    }
}
