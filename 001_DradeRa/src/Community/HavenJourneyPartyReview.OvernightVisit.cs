/*
 * Drives the overnight camp visit end to end against live scene objects. It snapshots the
 * first-camp memory, tracks the journal mission through reflection, grounds the player beside
 * Gale's home and invites three named dragonettes. It then runs up to three camping nights, each
 * going through invitation, camp entry, arrival, meal, evening, rest, dawn and homecoming.
 * Command-line switches pick narrower variants, and many of them end the coroutine early with
 * yield break; timed stages poll one frame at a time against Time.time deadlines and are then
 * checked with Require. After the loop it tries a save record the controller does not own,
 * switches save scope and back, and reloads the scene to confirm the visit count and first memory
 * persist.
 */
using System.Collections;
using System.Linq;
using DradeRa.Atmosphere;
using DradeRa.CharacterReview;
using DradeRa.Creatures.Dragonettes;
using DradeRa.Missions;
using DradeRa.UI;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace DradeRa.Community
{
    public sealed partial class HavenJourneyPartyReview : MonoBehaviour
    {
        /// <summary>
        /// Runs as a coroutine because it waits on frames, fixed updates and timed delays. It
        /// expects the active camp visit controller to own the current save, its stage to be Idle
        /// and the communal camp project to be complete; the first Require checks exactly these
        /// conditions before anything else happens.
        /// </summary>
        private IEnumerator VerifyOvernightVisit()
        {
            // The first-camp memory day and party are read before any camp is entered, so the
            // first night can later prove that settling alone neither writes a new memory nor
            // changes an earlier one.
            var occasionBeforeHavenJourney = HavenOccasionController.Active.State;
            long firstCampDayBeforeHavenJourney =
                occasionBeforeHavenJourney.LastMemoryDay(
                    HavenMemoryKind.FirstCamp);
            int firstCampPartyBeforeHavenJourney =
                occasionBeforeHavenJourney.LastMemoryParty(
                    HavenMemoryKind.FirstCamp);
            // Each flag is true only when that exact switch appears among the process arguments.
            // Several can be combined, and together they decide which branches of the night loop
            // run and where the coroutine ends.
            bool relaxedCampFlowOnly =
                System.Environment.GetCommandLineArgs().Contains(
                    "-havenRelaxedCampFlowOnly");
            bool campfireStoriesOnly =
                System.Environment.GetCommandLineArgs().Contains(
                    "-havenCampfireStoriesOnly");
            bool outsideArrival =
                System.Environment.GetCommandLineArgs().Contains(
                    "-havenCampOutsideArrivalOnly");
            bool mixedAgeCampOnly =
                System.Environment.GetCommandLineArgs().Contains(
                    "-havenMixedAgeCampOnly");
            bool physicalCampJourneyOnly =
                System.Environment.GetCommandLineArgs().Contains(
                    "-havenPhysicalCampJourneyOnly");
            // The same reference is reassigned from Active at the top of every night and again
            // after the scene reload, so later checks always act on the controller that is current
            // at that point.
            HavenCampVisitController visit = HavenCampVisitController.Active;
            Require(visit &&
                    visit.OwnsCurrentSave &&
                    visit.State.Stage == HavenCampVisitStage.Idle &&
                    MoonlightCommunalCampProject.Active.IsComplete,
                    "older completed camp offers a saved but unstarted overnight visit");
            // Single requires exactly one mission definition with the chosen id in the Missions
            // resources; zero or several matches throw. The campfire-stories switch swaps in a
            // different mission id.
            var timeline = FindFirstObjectByType<MissionTimelineController>();
            var firstNight = Resources.LoadAll<MissionDefinition>("Missions").Single(d => d.MissionId == (campfireStoriesOnly ? "haven-around-the-campfire" : "haven-first-night-away"));
            // The private TrackMission method is invoked by reflection with the mission and a
            // source label. Its returned object is unboxed to bool, and that result must be true
            // together with the mission being unlocked.
            Require(MissionTimelineController.IsMissionUnlocked(firstNight.MissionId) &&
                    (bool)typeof(MissionTimelineController).GetMethod("TrackMission", Private)
                        .Invoke(timeline, new object[] { firstNight, "overnight contract review" }),
                    campfireStoriesOnly
                        ? "completed construction unlocks the independent campfire journal invitation"
                        : "completed construction unlocks the actual first-night journal invitation");
            // The timeline is hidden and the time scale is forced back to 1. With a scale of zero,
            // Time.time would stand still and none of the deadline loops below could ever expire.
            typeof(MissionTimelineController).GetMethod("Hide", Private)
                .Invoke(timeline, null);
            Time.timeScale = 1f;

            // Waiting for a physics step and then syncing transforms makes the raycasts below see
            // current collider positions rather than stale ones.
            yield return new WaitForFixedUpdate();
            Physics.SyncTransforms();
            var player = GameObject.FindGameObjectWithTag("Player");
            // Single throws unless exactly one recovery controller has the display name Gale; her
            // home's arrival point is the anchor for the player's start.
            var gale = FindObjectsByType<DragonetteRecoveryController>(
                FindObjectsSortMode.None).Single(r => r.Identity.DisplayName == "Gale");
            var homeForSeat = gale.GetComponent<DragonetteHomeAssignment>();
            Vector3 seat = homeForSeat.Domicile.ArrivalPoint.position;
            // The ray starts 4 units above the anchor and reaches 30 units down, hitting every
            // layer but ignoring triggers. A hit is kept only if its normal is within 34 degrees
            // of vertical (normal.y at least about 0.829) and its collider is not a character. For
            // example, a floor with normal.y 0.95 passes and a wall with 0.2 is dropped. Sorting
            // by height puts the lowest walkable surface first.
            var seatHits = Physics.RaycastAll(seat + Vector3.up * 4f, Vector3.down, 30f,
                                              ~0, QueryTriggerInteraction.Ignore)
                .Where(h => h.normal.y >= Mathf.Cos(34f * Mathf.Deg2Rad) &&
                            !CharacterCollisionPolicy.IsCharacterCollider(h.collider))
                .OrderBy(h => h.point.y)
                .ToArray();
            // The diagnostic line records the anchor, the player's current position and every
            // accepted hit with its collider name, point and normal, so a failed grounding check
            // can be read from the log.
            Debug.Log("OVERNIGHT_HOME_SUPPORT anchor=" + seat + " player=" +
                      player.transform.position + " hits=" +
                      string.Join(";", seatHits.Select(h => h.collider.name + "=" +
                          h.point + " normal=" + h.normal)));
            Require(seatHits.Length > 0,
                "controlled Haven start has actual floor support");
            // From here on, seat is the lowest accepted floor point rather than the authored
            // anchor. Every later reset to Haven and every return teleport reuses it.
            seat = seatHits[0].point;
            // The player is dropped 0.1 units above the floor and given up to 5 seconds, polled
            // each frame, for the movement controller to report ground contact.
            Move(player.transform, seat + Vector3.up * 0.1f);
            float landingDeadline = Time.time + 5f;
            while (!player.GetComponent<WowDragonController>().IsOnGround &&
                   Time.time < landingDeadline)
                yield return null;
            Require(player.GetComponent<WowDragonController>().IsOnGround,
                    "Midnight lands on actual Haven ground before adult selection");
            // Input-driven movement is switched off and the rigidbody made kinematic, so later
            // direct teleports are not undone by physics or the controller. The pilot's
            // adult-stage selection must then succeed.
            player.GetComponent<WowDragonController>().enabled = false;
            player.GetComponent<Rigidbody>().isKinematic = true;
            Require(player.GetComponent<MidnightMovementPilot>()
                        .SelectStage(DragonetteDevelopmentStage.Adult),
                    "overnight review uses accepted adult Midnight");

            // The three companions are found by display name and sorted by RecoveryOrder. The
            // index-based offsets used later (index minus one, giving -1, 0 and +1) follow that
            // order. The count check fails if any name is missing or duplicated.
            var friends = FindObjectsByType<DragonetteRecoveryController>(
                    FindObjectsSortMode.None)
                .Where(r => new[] { "Violet", "Fern", "Tide" }.Contains(r.Identity.DisplayName))
                .OrderBy(r => r.RecoveryOrder)
                .ToArray();
            Require(friends.Length == 3,
                    "overnight invitation retains the supported three-companion limit");
            // In the mixed-age variant, every companion other than Fern must be at the newborn
            // stage and Fern must be young.
            if (mixedAgeCampOnly)
            {
                Require((friends.Where(f => f.Identity.DisplayName != "Fern").All(
                            f => f.GetComponent<DragonetteActivityBrain>().Stage ==
                                 DragonetteDevelopmentStage.Newborn)) &&
                        friends.Single(f => f.Identity.DisplayName == "Fern")
                            .GetComponent<DragonetteActivityBrain>().Stage ==
                            DragonetteDevelopmentStage.Young,
                        "reported company uses newborn Violet and Tide plus young Fern");
            }
            // Each friend gets up to 25 seconds to finish tree traversal, resident activity or an
            // assignment before the HUD selection is tried. Running out of time is not checked
            // here; only the selection's result is.
            foreach (var friend in friends)
            {
                float ready = Time.time + 25f;
                while ((friend.IsTreeTraversalActive ||
                        friend.IsPerformingResidentActivity ||
                        friend.HasActiveAssignment) &&
                       Time.time < ready)
                    yield return null;
                Require(friend.TrySelectFromHud(),
                        "real overnight invitation accepts ready " +
                        friend.Identity.DisplayName);
            }
            // All three get a shared 25-second window to finish traversal. Afterwards each must be
            // following the player and no longer traversing.
            float invitationDeadline = Time.time + 25f;
            while (friends.Any(f => f.IsTreeTraversalActive) &&
                   Time.time < invitationDeadline)
                yield return null;
            Require(friends.All(f => f.IsFollowingPlayer &&
                                     !f.IsTreeTraversalActive),
                    "invited companions finish actual home departure");
            Transform campRoot = MoonlightCommunalCampProject.Active.CampRoot;
            Camera audibilityCamera = Camera.main;
            // Every MonoBehaviour on the main camera is stopped and disabled except the URP
            // additional camera data, which URP reads per camera. The camera is then detached
            // while keeping its world pose, so the fixed overhead pose set each night is not
            // overridden.
            foreach (var behaviour in audibilityCamera.GetComponents<MonoBehaviour>())
                if (!(behaviour is UniversalAdditionalCameraData))
                {
                    behaviour.StopAllCoroutines();
                    behaviour.enabled = false;
                }
            audibilityCamera.transform.SetParent(null, true);
            string status;
            // Nights are indexed 0, 1 and 2. Nights 0 and 1 run through to homecoming. Night 2
            // reloads the scene after the meal and leaves the loop with break, which is why two
            // completed visits are expected once the loop is over.
            for (int campingNights = 0; campingNights < 3; campingNights++)
            {
                visit = HavenCampVisitController.Active;
                // The physical-journey variant does not teleport. It waits up to 45 seconds for
                // the party controller to allow swimming to the island, and the status text is
                // appended to the message if that check fails.
                if (physicalCampJourneyOnly)
                {
                    float countdown = Time.time + 45f;
                    while (!HavenJourneyPartyController.Active
                               .CanSwimToIsland(out status) && Time.time < countdown)
                        yield return null;
                    Require(HavenJourneyPartyController.Active
                                .CanSwimToIsland(out status),
                            "older earned swimming save permits the actual " +
                            "regrouped journey: " + status);
                }
                else
                {
                    // Otherwise the player is put back on the grounded seat. The friends go in a
                    // row 3 units behind it, at x offsets of -3, 0 and +3 for indices 0, 1 and 2.
                    Move(player.transform, seat + Vector3.up * 0.025f);
                    for (int index = 0; index < 3; index++)
                        Move(friends[index].transform,
                             seat + Vector3.right * ((index - 1) * 3f) +
                             Vector3.back * 3f);
                }
                yield return null;

                // Trace for a run with no switches: on night 0 the invitation happens on the
                // island; on night 1 the party settles first and is then invited; on night 2 the
                // invitation happens at Haven before travelling. The physical and outside-arrival
                // variants always invite at Haven.
                bool inviteOnIsland = campingNights < 2 && !physicalCampJourneyOnly && !outsideArrival;
                bool settledStart = campingNights == 1 && !physicalCampJourneyOnly;
                // When the invitation is not made on the island, it is claimed here at Haven, and
                // the visit must be at the Invited stage before anyone travels.
                if (!inviteOnIsland)
                {
                    ClaimOvernightAction(visit, "Haven invitation uses the real overnight HUD action");
                    Require(visit.State.Stage == HavenCampVisitStage.Invited,
                            "repeat invitation preserves its actual company");
                }
                // The camera is placed at local (28, 22, 28) relative to the camp root and aimed 3
                // units above the root. This is repeated each night so captures share one framing.
                audibilityCamera.transform.position = campRoot.TransformPoint(new Vector3(28f, 22f, 28f));
                audibilityCamera.transform.LookAt(campRoot.position + Vector3.up * 3f);
                if (physicalCampJourneyOnly)
                {
                    // For the ramp probe, the player is put 5 world units behind the ramp foot and
                    // turned to face the camp entry using only the yaw angle. The controller's
                    // private yaw field is set to the same angle. Friends are staggered 5, 7 and 9
                    // units back at lateral offsets of -2, 0 and +2, and then there is a 2-second
                    // wait.
                    if (System.Environment.GetCommandLineArgs().Contains("-havenCampRampProbeOnly"))
                    {
                        Vector3 rampFoot = campRoot.Find("Ramp foot").position;
                        Move(player.transform, Sit(rampFoot - Vector3.forward * 5f));
                        Quaternion facing = Quaternion.LookRotation(
                            campRoot.Find("Camp entry").position - rampFoot);
                        player.transform.rotation = Quaternion.Euler(0f, facing.eulerAngles.y, 0f);
                        typeof(WowDragonController).GetField("yaw", Private)
                            .SetValue(player.GetComponent<WowDragonController>(), facing.eulerAngles.y);
                        for (int index = 0; index < friends.Length; index++)
                            Move(friends[index].transform,
                                 Sit(rampFoot - Vector3.forward * (5f + index * 2f) +
                                             Vector3.right * ((index - 1) * 2f)));
                        yield return new WaitForSeconds(2f);
                    }
                    // The final false argument is the same call that the return leg later makes
                    // with true.
                    yield return TravelCampIsland(player, friends, seat, campRoot, false);
                }
                else
                {
                    // Without the physical journey, the party is teleported. For an outside
                    // arrival, Midnight goes to the ramp foot and friends go 2 units up the ramp
                    // at lateral offsets of -2, 0 and +2. Otherwise, Midnight goes to the camp
                    // place and friends go to local points (-7, 0.025, -10.5), (0, 0.025, -10.5)
                    // and (7, 0.025, -10.5).
                    Move(player.transform,
                         outsideArrival ?
                             campRoot.Find("Ramp foot").position :
                             campRoot.Find("Midnight camp place").position);
                    for (int index = 0; index < 3; index++)
                    {
                        Vector3 arrival = outsideArrival ?
                            campRoot.Find("Ramp foot").position +
                            campRoot.right * ((index - 1) * 2f) +
                            campRoot.forward * 2f :
                            campRoot.TransformPoint(new Vector3((index - 1) * 7f, 0.025f,
                                                                -10.5f));
                        // For an outside arrival, each friend's point must resolve to activity
                        // ground. The resolved dry point then replaces the raw ramp offset before
                        // the teleport.
                        if (outsideArrival)
                        {
                            Require(friends[index].TryGetActivityGround(arrival, out var dryArrival),
                                    "outside arrival friend starts on authored dry approach");
                            arrival = dryArrival;
                        }
                        Move(friends[index].transform, arrival);
                    }
                }
                yield return null;

                // This block runs only for a plain island invitation, that is night 0 in a run
                // with no switches. The visit must still be Idle, and the compass target must be
                // the camp project's own transform. After the prompt is claimed, the visit's party
                // mask must equal the travelling party's participant mask.
                if (inviteOnIsland && !settledStart)
                {
                    Require(visit.State.Stage == HavenCampVisitStage.Idle,
                            "travelling with friends alone has not fabricated an overnight visit");
                    Require(HavenCampVisitController.TryGetCompassTarget(out Transform compassTarget, out _) &&
                            compassTarget == visit.CampProject.transform,
                            "island invitation compass stays at the actual camp");
                    yield return Capture("Island-night-invitation");
                    ClaimOvernightAction(visit,
                        "already assembled island party begins the night through its real HUD prompt");
                    Require(visit.State.Stage == HavenCampVisitStage.Invited &&
                            visit.State.PartyMask ==
                                HavenJourneyPartyController.Active.State.ParticipantMask,
                            "island invitation registers Violet Fern and Tide without a second Haven trip");
                    yield return null;
                }

                // For a settled start, camp entry goes through the party controller first, with up
                // to 240 seconds to settle. The visit must still be Idle afterwards, so settling
                // grants nothing until the overnight action is claimed.
                if (settledStart)
                {
                    Require(HavenJourneyPartyController.Active
                                .TryBeginNearbyCamp(out status),
                            "settled-start fixture uses actual camp entry: " + status);
                    float settlementDeadline = Time.time + 240f;
                    while (!HavenJourneyPartyController.Active.IsSettledAtCamp &&
                           Time.time < settlementDeadline)
                        yield return null;
                    Require(HavenJourneyPartyController.Active.IsSettledAtCamp &&
                            visit.State.Stage == HavenCampVisitStage.Idle,
                            "settling before invitation awards no overnight progress");
                    ClaimOvernightAction(visit, "already settled company can explicitly " +
                                                "begin another camping night");
                }
                else if (!HavenJourneyPartyController.Active.IsCampActivityActive)
                {
                    ClaimOvernightAction(visit, "camp HUD begins actual group entry");
                }
                // This timestamp is measured against the Arrived stage later to time the relaxed
                // variant's entry.
                float entryRequestedAt = Time.time;
                // Each friend's position is recorded before a 1-second wait. Afterwards each must
                // have moved more than 0.1 units, which shows all three were moving during the
                // same second.
                if (relaxedCampFlowOnly)
                {
                    Vector3[] mixedAgeEntryStart = friends.Select(f => f.transform.position)
                        .ToArray();
                    yield return new WaitForSeconds(1f);
                    Require(friends.Select((f, index) =>
                                Vector3.Distance(mixedAgeEntryStart[index],
                                                 f.transform.position)).All(d => d > 0.1f),
                            "all three small guests move concurrently instead of waiting for a doorway queue");
                }

                if (physicalCampJourneyOnly)
                    yield return WalkCampLeg(player, campRoot.Find("Midnight camp place").position, "Midnight enters after the continuous island crossing");

                // The variable named outsidePrompt holds the party controller. Midnight first
                // stands on the ramp foot, so the visit's prompt detail must mention stepping
                // aside. After 35 seconds the camp must still be active and not leaving, with all
                // three companions kept.
                if (outsideArrival)
                {
                    var outsidePrompt =
                        HavenJourneyPartyController.Active;
                    Require(visit.TryGetHudPrompt(out var waitingPrompt) &&
                                waitingPrompt.Detail.Contains("step aside"),
                            "arrival prompt identifies the player blocking the fitted camp route");
                    yield return new WaitForSeconds(35f);
                    Require(outsidePrompt.IsCampActivityActive &&
                            !outsidePrompt.IsLeavingCamp &&
                            outsidePrompt.State.Companions.Count == 3,
                            "player-blocked entry beyond approach timeout preserves all three invitations and the camp lease");
                    // Midnight then walks 5 units sideways off the ramp, and the friends get up to
                    // 240 seconds to settle.
                    yield return WalkCampLeg(player,
                        campRoot.Find("Ramp foot").position + campRoot.right * 5f,
                        "Midnight clears the ramp without relocation");
                    float settlementDeadline = Time.time + 240f;
                    // Starting nextDiagnostic at the current time makes the first loop iteration
                    // log straight away; each later status line comes 10 seconds after the
                    // previous one.
                    float nextDiagnostic = Time.time;
                    while (!outsidePrompt.IsSettledAtCamp &&
                           Time.time < settlementDeadline)
                    {
                        if (Time.time >= nextDiagnostic)
                        {
                            Debug.Log("CAMP_OUTSIDE_ENTRY_STATUS time=" + Time.time +
                                      " active=" +
                                      outsidePrompt.IsCampActivityActive +
                                      " leaving=" + outsidePrompt.IsLeavingCamp +
                                      " prompt=" + outsidePrompt.CampArrivalMessage +
                                      " actors=" + string.Join(";", friends.Select(f =>
                                          f.Identity.DisplayName + "=" +
                                          f.transform.position + "/" + f.State)));
                            nextDiagnostic = Time.time + 10f;
                        }
                        yield return null;
                    }
                    yield return null;
                    // After one more frame, the friends must be settled while the visit stays
                    // Invited, because Midnight is still outside. The prompt detail must say the
                    // friends are inside, with an empty action, before Midnight walks to the entry
                    // and the camp place.
                    Require(outsidePrompt.IsSettledAtCamp &&
                            visit.State.Stage == HavenCampVisitStage.Invited,
                            "all three friends settle while Midnight waits outside without awarding arrival");
                    Require(visit.TryGetHudPrompt(out var settledPrompt) &&
                            settledPrompt.Detail.Contains("Your friends are settled inside") &&
                            settledPrompt.Action == "",
                            "outside player sees explicit ramp and doorway instructions rather than a stalled company message");
                    yield return Capture("Camp-arrival-player-outside");
                    yield return WalkCampLeg(player, campRoot.Find("Camp entry").position,
                        "Midnight walks up the actual ramp");
                    yield return WalkCampLeg(player, campRoot.Find("Midnight camp place").position,
                        "Midnight joins the central floor");
                }

                // Every path joins here. Up to 240 seconds are allowed for the visit to reach
                // Arrived, and the party must also be settled at camp.
                float arrivalDeadline = Time.time + 240f;
                while (visit.State.Stage != HavenCampVisitStage.Arrived &&
                       Time.time < arrivalDeadline)
                    yield return null;
                Require(visit.State.Stage == HavenCampVisitStage.Arrived &&
                        HavenJourneyPartyController.Active.IsSettledAtCamp,
                        "actual three-companion doorway routes establish overnight arrival");
                // The relaxed variant requires fewer than 45 seconds from the entry request to
                // arrival. For example, if entry was requested at 100 and arrival came at 138, the
                // logged timing is 38 and passes.
                if (relaxedCampFlowOnly)
                {
                    float timing = Time.time - entryRequestedAt;
                    Debug.Log("CAMP_RUSH_TIMING actualConcurrentEntrySeconds=" + timing);
                    Require(timing < 45f,
                            "small guests physically settle through the doorway within 45 seconds");
                }

                if (System.Environment.GetCommandLineArgs().Contains("-havenCampDismissRejoinOnly"))
                {
                    // Fern is dismissed through HUD selection while camped. The party must then
                    // drop her, keep exactly two companions, and leave the other two in resident
                    // activity.
                    var owner = HavenJourneyPartyController.Active;
                    var dismissed = friends.Single(f => f.Identity.DisplayName == "Fern");
                    var retained = friends.Where(f => f != dismissed).ToArray();
                    Require(dismissed.TrySelectFromHudWithSource("camp-dismiss-rejoin-review"),
                            "the real companion selection dismisses Fern while camp owns her seat");
                    Require(!owner.State.Contains(HavenFriend.Fern) &&
                            owner.State.Companions.Count == 2 &&
                            retained.All(f => f != dismissed && f.IsPerformingResidentActivity),
                            "individual camp dismissal preserves the two other saved invitations");
                    // Up to 180 seconds are allowed for the camp activity to end. The two retained
                    // friends must then follow, and Fern must be on her way home.
                    float exitDeadline = Time.time + 180f;
                    while (owner.IsCampActivityActive && Time.time < exitDeadline)
                        yield return null;
                    Require(!owner.IsCampActivityActive &&
                            retained.All(f => f.IsFollowingPlayer),
                            "owned reverse doorway exit releases the camp and resumes retained company");
                    Require(dismissed.State == DragonetteRecoveryState.ReturningHome &&
                            !dismissed.IsPerformingResidentActivity,
                            "dismissed camper begins the real home return instead of resting on the island");
                    // The player is teleported 2 units to Fern's side and given one frame. She
                    // must then be able to rejoin, and selecting her must restore three
                    // companions. The zero AudioListener volume is checked as well, and yield
                    // break ends the whole coroutine.
                    Move(player.transform, dismissed.transform.position + campRoot.right * 2f);
                    yield return null;
                    Require(dismissed.CanRejoinReturningParty &&
                            dismissed.TrySelectFromHudWithSource("camp-fetch-rejoin-review"),
                            "nearby player can fetch the dismissed returning camper through the actual HUD selection");
                    Require(owner.State.Companions.Count == 3 &&
                            owner.State.Contains(HavenFriend.Fern) &&
                            friends.All(f => f.IsFollowingPlayer) &&
                            AudioListener.volume == 0f,
                            "fetched camper restores three invitations without changing the other followers or test mute");
                    yield return Capture("Camp-dismissed-Fern-fetched");
                    yield break;
                }

                if (System.Environment.GetCommandLineArgs().Contains("-havenCampFishingMealOnly"))
                {
                    // The save is marked with canonical activity, and the saved party string and
                    // both fish counts are snapshotted.
                    var company = HavenJourneyPartyController.Active;
                    var mealService = FindFirstObjectByType<HavenHouseholdMealService>();
                    Require(mealService,
                            "completed hearth exposes the real background meal service during camp");
                    global::DradeRaSave.MarkCanonicalActivity(10);
                    string savedParty = global::DradeRaSave.LoadHavenJourneyPartyState();
                    int cookedFish = global::DradeRaSave.CookedFishInventory;
                    int rawFish = global::DradeRaSave.FishInventory;
                    // Three separate meal requests must each be refused. After every refusal, the
                    // party string saved on disk must match the snapshot exactly and every friend
                    // must still be in resident activity.
                    for (int attempt = 0; attempt < 3; attempt++)
                    {
                        Require(!mealService.RequestFishingMissionMeal(
                                    FindObjectsByType<DragonetteRecoveryController>(
                                        FindObjectsSortMode.None)),
                                "unfinished household meal defers while Tide belongs to the camping party");
                        yield return null;
                        Require(company.IsSettledAtCamp &&
                                company.State.Companions.Count == 3 &&
                                global::DradeRaSave.LoadHavenJourneyPartyState() == savedParty &&
                                friends.All(f => f.IsPerformingResidentActivity),
                                "competing household meal preserves all camp leases and saved invitations");
                    }
                    // After the three refusals, the visit still has a meal cost of 4 and is still
                    // Arrived, with neither fish count changed. Ending the camp activity must then
                    // return all three friends to following within 180 seconds.
                    Require(visit.State.MealCost == 4 &&
                            visit.State.Stage == HavenCampVisitStage.Arrived &&
                            global::DradeRaSave.CookedFishInventory == cookedFish &&
                            global::DradeRaSave.FishInventory == rawFish,
                            "four campers retain their unpaid overnight meal without background food charges");
                    company.EndCampActivity(true);
                    float departureDeadline = Time.time + 180f;
                    while (company.IsCampActivityActive && Time.time < departureDeadline)
                        yield return null;
                    Require(!company.IsCampActivityActive &&
                            company.State.Companions.Count == 3 &&
                            friends.All(f => f.IsFollowingPlayer),
                            "camp departure physically resumes all three protected invitations");
                    yield break;
                }

                // The ramp probe and assigned-envelope variants stop here. The probe logs a fixed
                // PASS line after confirming audio is still muted.
                if (System.Environment.GetCommandLineArgs().Contains("-havenCampRampProbeOnly"))
                {
                    Require(AudioListener.volume == 0f, "isolated ramp review remains silent");
                    Debug.Log("CAMP_RAMP_PROBE PASS initialPlacementControlled=True continuousOceanJourneyProven=False actualRampAndGroupEntry=True");
                    yield break;
                }
                if (System.Environment.GetCommandLineArgs().Contains("-havenAssignedCampEnvelopesOnly"))
                {
                    yield return VerifyAssignedCampEnvelopes(player, friends, campRoot);
                    yield break;
                }
                // The meal-ready capture is taken only on the first night.
                if (campingNights == 0)
                    yield return Capture("Island-night-meal-ready");

                // The header check runs when the header switch is present, or when the mixed-age
                // switch is present without the relaxed one. The HUD's private travelling list is
                // read by reflection; sorting its names must give exactly Fern, Tide and Violet.
                if (System.Environment.GetCommandLineArgs().Contains("-havenCampHeaderOnly") ||
                    mixedAgeCampOnly && !relaxedCampFlowOnly)
                {
                    var hud = FindFirstObjectByType<DradeRaplayHud>();
                    var hudHavens = (DragonetteRecoveryController[])typeof(DradeRaplayHud)
                        .GetMethod("GetTravellingDragonettes", Private)
                        .Invoke(hud, null);
                    Require(hudHavens.Length == 3 &&
                            hudHavens.Select(c =>
                                c.Identity.DisplayName).OrderBy(n => n)
                                .SequenceEqual(new[] { "Fern", "Tide", "Violet" }),
                        "actual settled camp company remains in the HUD rather than appearing home");
                    Require(AudioListener.volume == 0f, "camp header review stays muted");
                    // A meal cost of 4 matches three companions plus Midnight. The saved party
                    // state must parse, and its participant mask must equal the live one.
                    if (mixedAgeCampOnly)
                    {
                        var readyCompany = HavenJourneyPartyController.Active;
                        Require(readyCompany.State.Companions.Count == 3 && visit.State.MealCost == 4 &&
                                HavenJourneyPartyState.TryRead(global::DradeRaSave.LoadHavenJourneyPartyState(),
                                    out var savedCompany) && savedCompany.ParticipantMask ==
                                    readyCompany.State.ParticipantMask,
                            "arrival preserves all three saved invitations and counts Midnight as the fourth participant");
                        // The nearby chooser is opened through the HUD's private method before the
                        // capture. After a 12-second wait, the company must still be settled and
                        // in resident activity.
                        typeof(DradeRaplayHud).GetMethod("SetNearbyChooserOpen", Private)
                            .Invoke(hud, new object[] { true });
                        yield return Capture("Mixed-age-camp-four-participants");
                        yield return new WaitForSeconds(12f);
                        Require(readyCompany.IsSettledAtCamp &&
                                readyCompany.State.Companions.Count == 3 &&
                                friends.All(f => f.IsPerformingResidentActivity),
                            "mixed-age company remains owned and settled after arrival");
                        if (outsideArrival)
                        {
                            // The first friend is pushed 1.2 units along the camp's right axis,
                            // and the move is accepted through a private relocation method. The
                            // party must stop reporting settled straight away, then settle again
                            // within 20 seconds to within 0.65 units of the original seat.
                            var displacedFriend = friends[0];
                            Vector3 displacedSeat = displacedFriend.transform.position;
                            Move(displacedFriend.transform, displacedSeat + campRoot.right * 1.2f);
                            typeof(DragonetteRecoveryController)
                                .GetMethod("AcceptCurrentPositionAsAuthorizedRelocation", Private)
                                .Invoke(displacedFriend, null);
                            Require(!readyCompany.IsSettledAtCamp,
                                "displaced finished place cannot falsely claim company settled");
                            yield return null;
                            float resettleDeadline = Time.time + 20f;
                            while (!readyCompany.IsSettledAtCamp &&
                                   Time.time < resettleDeadline)
                                yield return null;
                            Require(readyCompany.IsSettledAtCamp &&
                                    readyCompany.State.Companions.Count == 3 &&
                                    Vector3.Distance(displacedFriend.transform.position,
                                                     displacedSeat) < 0.65f,
                                "a finished route displaced from its seat physically re-settles without losing an invitation");
                            yield return CaptureCampGroundSurfaces(campRoot);
                        }

                        // The departure counter is compared with != rather than >, so any change,
                        // including wraparound of the uint, counts as a completed departure. The
                        // visit stage is captured so the return can be checked against it.
                        uint completedDeparturesBeforeFinal = readyCompany.CompletedCampDepartures;
                        HavenCampVisitStage stageBeforeDeparture = visit.State.Stage;
                        readyCompany.EndCampActivity(true);
                        float departureDeadlineActual = Time.time + 180f;
                        while (readyCompany.IsCampActivityActive &&
                               Time.time < departureDeadlineActual)
                            yield return null;
                        Require(!readyCompany.IsCampActivityActive &&
                                readyCompany.State.Companions.Count == 3 &&
                                friends.All(f => f.IsFollowingPlayer) &&
                                readyCompany.CompletedCampDepartures !=
                                completedDeparturesBeforeFinal,
                            "physical departure resumes all three invitations without disbanding");
                        // Ten seconds after the party leaves, the activity must still be inactive,
                        // so nothing pulls everyone back on its own. TryInteract must then start
                        // the return, and the party gets up to 90 seconds to settle with the stage
                        // unchanged.
                        yield return new WaitForSeconds(10f);
                        Require(!readyCompany.IsCampActivityActive &&
                                friends.All(f => f.IsFollowingPlayer) &&
                                visit.State.Stage == stageBeforeDeparture,
                            "Resume travelling stays active with Midnight inside instead of automatically calling everyone back");
                        Require(visit.TryInteract(),
                            "explicit contextual settling can resume the retained outing without leaving the floor");
                        float doorwayEscapeUntil = Time.time + 90f;
                        while (!readyCompany.IsSettledAtCamp && Time.time < doorwayEscapeUntil)
                            yield return null;
                        Require(readyCompany.IsSettledAtCamp &&
                                readyCompany.State.Companions.Count == 3 &&
                                visit.State.Stage == stageBeforeDeparture,
                            "explicit return physically re-settles the same three friends and preserves overnight progress");
                    }
                    yield break;
                }

                // The condition groups as campingNights > 0 || (same day && same party). Only
                // night 0 must leave the first-camp memory exactly as it was snapshotted at the
                // start.
                Require(campingNights > 0 ||
                        HavenOccasionController.Active.State.LastMemoryDay(
                            HavenMemoryKind.FirstCamp) == firstCampDayBeforeHavenJourney &&
                        HavenOccasionController.Active.State.LastMemoryParty(
                            HavenMemoryKind.FirstCamp) ==
                            firstCampPartyBeforeHavenJourney,
                        "settling alone awards no new first-night memory and preserves any actual prior receipt");
                // If fewer than 4 cooked fish are held, interacting must fail first. Four fish are
                // then cooked regardless. For example, starting with 1 gives 5, and paying for the
                // meal must leave 1.
                int sharedMealsFed = global::DradeRaSave.CookedFishInventory;
                if (sharedMealsFed < 4)
                    Require(!visit.TryInteract(), "insufficient shared meal cannot advance the visit");
                for (int fish = 0; fish < 4; fish++)
                    global::DradeRaSave.CompleteCookingFish();
                sharedMealsFed = global::DradeRaSave.CookedFishInventory;
                yield return null;

                // The cooked-fish count is re-read just before the claim, so the meal must charge
                // exactly 4. An immediate second interaction must be refused, so the meal cannot
                // be charged twice.
                ClaimOvernightAction(visit, "shared meal uses its actual HUD action");
                Require(visit.State.Stage == HavenCampVisitStage.MealShared &&
                        global::DradeRaSave.CookedFishInventory == sharedMealsFed - 4,
                        "one cooked fish per participant is charged exactly once");
                Require(!visit.TryInteract(),
                        "daylight cannot substitute for the shared evening or repeat meal payment");
                if (relaxedCampFlowOnly)
                {
                    // The relaxed variant dismisses Fern after the meal is paid. Both the live
                    // visit JSON and the saved visit string must equal the snapshot one frame
                    // later.
                    var readyCompany = HavenJourneyPartyController.Active;
                    var departedFriend = friends.Single(f => f.Identity.DisplayName == "Fern");
                    string companyBeforeDeparture = visit.State.ToJson();
                    int meals = global::DradeRaSave.CookedFishInventory;
                    Require(departedFriend.TrySelectFromHudWithSource(
                                "paid-camp-dismiss-review"),
                            "real HUD temporarily dismisses the paid camper");
                    yield return null;
                    Require(visit.State.ToJson() == companyBeforeDeparture &&
                            global::DradeRaSave.LoadHavenCampVisitState() ==
                                companyBeforeDeparture,
                        "changing the party pauses rather than erases the earned meal");
                    // Up to 180 seconds are allowed for the camp to empty with Fern heading home.
                    // The player is then teleported beside her to rejoin her, and moved back to
                    // the camp place.
                    float departureDeadline = Time.time + 180f;
                    while (readyCompany.IsCampActivityActive &&
                           Time.time < departureDeadline)
                        yield return null;
                    Require(!readyCompany.IsCampActivityActive &&
                            departedFriend.State == DragonetteRecoveryState.ReturningHome,
                            "dismissed small guest completes owned exit and remains available for collection");
                    Move(player.transform, departedFriend.transform.position + campRoot.right * 2f);
                    yield return null;
                    Require(departedFriend.CanRejoinReturningParty &&
                            departedFriend.TrySelectFromHudWithSource(
                                "paid-camp-rejoin-review"),
                            "normal HUD fetches the paid camper again");
                    Move(player.transform, campRoot.Find("Midnight camp place").position);
                    float returnDeadline = Time.time + 90f;
                    // Progress is logged at most every 10 seconds while the company settles again,
                    // for up to 90 seconds. The stage must still be MealShared and the cooked-fish
                    // count unchanged, so the return involves no second charge.
                    float lastReturnStatus = Time.time;
                    while (!readyCompany.IsSettledAtCamp && Time.time < returnDeadline)
                    {
                        if (Time.time >= lastReturnStatus)
                        {
                            Debug.Log("CAMP_PAID_REJOIN_STATUS active=" +
                                      readyCompany.IsCampActivityActive +
                                      " leaving=" + readyCompany.IsLeavingCamp +
                                      " stage=" + visit.State.Stage +
                                      " feedback=" + visit.CampEntryFeedback +
                                      " actors=" + string.Join(";", friends.Select(f =>
                                          f.Identity.DisplayName + "=" +
                                          f.transform.position + "/" + f.State)));
                            lastReturnStatus = Time.time + 10f;
                        }
                        yield return null;
                    }
                    Require(readyCompany.IsSettledAtCamp &&
                            visit.State.Stage == HavenCampVisitStage.MealShared &&
                            global::DradeRaSave.CookedFishInventory == meals,
                        "walking back inside resumes the same company and paid meal without a second charge");
                    yield return Capture("Camp-rush-paid-rejoin");
                }
                // On the third night, the scene is reloaded with the meal paid but the night
                // unfinished. Yielding on the load operation waits for it to complete, and the
                // 2-second wait uses real time, so a time scale other than 1 does not stretch it.
                if (campingNights == 2)
                {
                    int meals = global::DradeRaSave.CookedFishInventory;
                    yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
                    yield return new WaitForSecondsRealtime(2f);
                    // The controller is fetched again after the load. The reload must keep
                    // MealShared and the two completed visits, must not count as a departure, and
                    // must refuse interaction.
                    visit = HavenCampVisitController.Active;
                    Require(visit.State.Stage == HavenCampVisitStage.MealShared &&
                            visit.State.CompletedVisits == 2 &&
                            global::DradeRaSave.CookedFishInventory == meals,
                        "actual paid partial reload retains its meal and incomplete night without another charge");
                    Require(!visit.HasPhysicalDeparture && !visit.TryInteract() &&
                            visit.State.CompletedVisits == 2,
                        "authored Haven reload spawn cannot substitute for the camp departure or finish a partial visit");
                    // Cancelling returns the visit to Idle but keeps the two completed visits and
                    // does not refund the fish; break then leaves the loop.
                    Require(visit.CancelVisit() &&
                            visit.State.Stage == HavenCampVisitStage.Idle &&
                            visit.State.CompletedVisits == 2 &&
                            global::DradeRaSave.CookedFishInventory == meals,
                        "cancelling the interrupted paid visit preserves earlier nights and does not refund a shared meal");
                    break;
                }
                var clock = FantasyDayNightController.Active;
                // The clock is set to hour 20 and saved. The campfire-stories variant hands off at
                // this point and ends.
                clock.SetTimeOfDay(20f);
                clock.SaveCurrentState();
                yield return null;
                if (campfireStoriesOnly)
                {
                    yield return VerifyCampfireStories(visit, clock, player,
                                                       friends);
                    yield break;
                }
                Require(visit.IsSharingEvening,
                        "settled paid company enjoys dusk without another confirmation");
                // The calendar is opened and the visit JSON snapshotted. The wait uses real time
                // so it completes even if the open calendar stops scaled time, and the state must
                // then be unchanged.
                var elapsedHud = FindFirstObjectByType<DradeRaplayHud>();
                elapsedHud.SetCalendarOpen(true);
                string calendarBefore = visit.State.ToJson();
                yield return new WaitForSecondsRealtime(1f);
                Require(visit.State.ToJson() == calendarBefore &&
                        visit.IsSharingEvening,
                        "calendar pause holds the shared evening");
                elapsedHud.SetCalendarOpen(false);
                // After the calendar closes, 8.5 scaled seconds must be enough for the evening to
                // finish.
                yield return new WaitForSeconds(8.5f);
                Require(visit.State.Stage == HavenCampVisitStage.EveningShared,
                        "actual unpaused evening finishes before rest is offered");
                // The rest target is the current calendar day plus one. Resting must record that
                // day before the sleep service moves the clock.
                var restTargetDay = clock.CalendarDate.TotalDays + 1;
                ClaimOvernightAction(visit,
                    "rest begins through the actual overnight HUD action");
                Require(visit.State.Stage == HavenCampVisitStage.Resting &&
                        visit.State.RestUntilDay == restTargetDay,
                        "rest target is saved before the existing dawn service advances the clock");
                // Up to 12 seconds are allowed for the tree sleep interaction to stop resting. The
                // clock must then be on the target day with the hour within 0.2 of 5.6, meaning
                // between 5.4 and 5.8.
                float morningDeadline = Time.time + 12f;
                while (FindFirstObjectByType<HavenTreeSleepInteraction>().IsResting &&
                       Time.time < morningDeadline)
                    yield return null;
                Require(visit.State.Stage == HavenCampVisitStage.Morning &&
                        clock.CalendarDate.TotalDays == restTargetDay &&
                        Mathf.Abs(clock.CurrentHour - 5.6f) < 0.2f,
                        "shared real dawn service establishes morning exactly once");
                // The completed-visit count still equals the night index at this point, so
                // reaching morning adds nothing.
                Require(visit.State.CompletedVisits == campingNights,
                        "resting itself grants no completed visit");
                yield return null;
                if (relaxedCampFlowOnly)
                {
                    yield return WalkCampLeg(player, campRoot.Find("Camp entry").position, "Midnight walks to the doorway after dawn");
                    yield return WalkCampLeg(player, campRoot.Find("Ramp foot").position, "Midnight walks out instead of confirming a departure");
                }
                else
                {
                    ClaimOvernightAction(visit, "morning HUD starts the physical departure");
                }
                // The condition groups as Returning && (IsLeavingCamp || (relaxed &&
                // HasPhysicalDeparture)). A relaxed walk-out may already have completed the exit
                // movement.
                Require(visit.State.Stage == HavenCampVisitStage.Returning &&
                        (HavenJourneyPartyController.Active.IsLeavingCamp ||
                         relaxedCampFlowOnly && visit.HasPhysicalDeparture),
                    "returning retains actual exit movement before following resumes");
                // Up to 180 seconds are allowed for the camp activity to end, plus one extra frame
                // before each friend must be in the ResidentFollowing state. Interacting outside
                // the tent must still be refused.
                float campDepartureDeadline = Time.time + 180f;
                while (HavenJourneyPartyController.Active.IsCampActivityActive &&
                       Time.time < campDepartureDeadline)
                    yield return null;
                yield return null;
                Require(visit.HasPhysicalDeparture &&
                        friends.All(f => f.State ==
                                         DragonetteRecoveryState.ResidentFollowing),
                        "actual reverse doorway/ramp exit establishes the return leg");
                Require(!visit.TryInteract() &&
                        visit.State.CompletedVisits == campingNights,
                        "being outside the tent cannot award homecoming");
                // The physical variant walks out and travels back with the return argument set to
                // true. It then waits up to 45 seconds for the party to regroup; that wait is not
                // followed by its own Require.
                if (physicalCampJourneyOnly)
                {
                    yield return WalkCampLeg(player,
                        campRoot.Find("Ramp foot").position,
                        "Midnight leaves the communal tent");
                    yield return TravelCampIsland(player, friends, seat,
                                                  campRoot, true);
                    float outsideArrivalDeadline = Time.time + 45f;
                    while (!HavenJourneyPartyController.Active.IsPartyRegrouped(out status) &&
                           Time.time < outsideArrivalDeadline)
                        yield return null;
                }
                else
                {
                    // Otherwise everyone is teleported back beside the seat in the same row layout
                    // used at the start of each night.
                    Move(player.transform, seat + Vector3.up * 0.025f);
                    for (int index = 0; index < 3; index++)
                        Move(friends[index].transform,
                             seat + Vector3.right * ((index - 1) * 3f) +
                             Vector3.back * 3f);
                }
                // Two frames are given for the homecoming to commit. The visit must then be Idle,
                // with the completed count one higher than the night index and a first-camp memory
                // present.
                yield return null;
                yield return null;
                Require(visit.State.Stage == HavenCampVisitStage.Idle &&
                        visit.State.CompletedVisits == campingNights + 1 &&
                        HavenOccasionController.Active.State.HasMemory(HavenMemoryKind.FirstCamp),
                        "homecoming commits visit and refreshed remembered company together");
                // The first memory day stays 41 while the latest memory moves with the night
                // index. For example, night 0 expects 41 and night 1 expects 42.
                Require(HavenOccasionController.Active.State.FirstMemoryDay(
                            HavenMemoryKind.FirstCamp) == 41 &&
                        HavenOccasionController.Active.State.LastMemoryDay(
                            HavenMemoryKind.FirstCamp) == 41 + campingNights,
                        "repeat camping preserves the first day and updates the latest memory");
                Require(MissionTimelineController.IsComplete("haven-first-night-away"),
                        "first homecoming completes the actual journal mission");

                // Before the next night, the timeline is hidden again, the time scale is reset to
                // 1 and the clock is set to noon and saved. The physical and relaxed variants end
                // after their first night.
                typeof(MissionTimelineController).GetMethod("Hide", Private)
                    .Invoke(timeline, null);
                Time.timeScale = 1f;
                clock.SetTimeOfDay(12f);
                clock.SaveCurrentState();
                yield return null;
                if (physicalCampJourneyOnly || relaxedCampFlowOnly)
                    yield break;
            }

            // The current visit record is kept so it can be restored after the foreign-record and
            // foreign-scope checks.
            string reviewVisitBeforeScopeDestruction =
                global::DradeRaSave.LoadHavenCampVisitState();
            {
                // A raw record with a different version is written and reloaded. The controller
                // must not claim it, must refuse to interact, and must leave the saved string
                // exactly as written.
                string unsupportedUnrelated =
                    "{\"version\":99,\"stage\":7}";
                global::DradeRaSave.SaveHavenCampVisitState(
                    unsupportedUnrelated);
                visit.ReloadCurrentSave();
                yield return null;
                Require(!visit.OwnsCurrentSave && !visit.TryInteract() &&
                        global::DradeRaSave.LoadHavenCampVisitState() ==
                        unsupportedUnrelated,
                        "unsupported visit record is preserved without food or memory writes");
            }
            // Exercise the actual ownership-loss branch too: switch to another
            // save scope; the running controller must refuse progress calls.
            global::DradeRaSave.SaveHavenCampVisitState(reviewVisitBeforeScopeDestruction);
            // The earlier record is restored and reloaded before the scope switch, so that the
            // later check fails only because of the change of scope.
            visit.ReloadCurrentSave();
            global::DradeRaSave.BeginIsolatedContractTest("OvernightOtherScope");
            global::DradeRaSave.ClearKnownProgress();
            yield return null;
            Require(!visit.OwnsCurrentSave && !visit.TryInteract(),
                    "save ownership loss refuses overnight actions");
            // Progress is cleared again before returning to the original scope. After reloading,
            // the visit count must be 2, matching the two nights that reached homecoming.
            global::DradeRaSave.ClearKnownProgress();
            global::DradeRaSave.BeginIsolatedContractTest(reviewSaveScope);
            visit.ReloadCurrentSave();
            yield return null;
            Require(visit.State.CompletedVisits == 2,
                    "restoring the original scope preserves repeat visit history");

            // A final scene reload, followed by 2 real-time seconds, must keep the two visits and
            // the first memory day of 41.
            yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
            yield return new WaitForSecondsRealtime(2f);
            Require(HavenCampVisitController.Active.State.CompletedVisits == 2 &&
                    HavenOccasionController.Active.State.FirstMemoryDay(
                        HavenMemoryKind.FirstCamp) == 41,
                    "actual scene reload preserves visits and first memory without another dawn advance");
        }
    }
}
