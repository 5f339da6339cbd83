/*
 * Drives the volcano keepsake feature end to end in a live scene and checks each result with
 * Require, saving screenshots through Capture at each HUD page. It uses public controller calls
 * and reflection into private members. RunVolcanoKeepsake covers the whole story: invite Violet,
 * collect stones at two sites, craft at Haven, give the gift to Glimmer, inspect the kept display,
 * then reload. It stores the player, Violet, the stone sites and the authored ground in fields for
 * the other review helpers. TravelBamboohushLeg walks the player through waypoints one physics
 * frame at a time. It holds still while followers are out of formation and caps speed to the
 * slowest follower. With the Lagoonveil flag, it also waits for the monitored route to register
 * each interior checkpoint.
 */
using System.Collections;
using System.Linq;
using DradeRa.Atmosphere;
using DradeRa.Missions;
using DradeRa.UI;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DradeRa.Community
{
    /// <summary>Isolated probe of the settled volcano-relationship account.</summary>
    public sealed partial class HavenOccasionsReview : MonoBehaviour
    {
        /// <summary>
        /// The steps run in a strict order, and each Require depends on state left by earlier
        /// steps. The order is: accept the mission, invite Violet, collect two stones, craft,
        /// pause, cancel and resume, reload the owner, give, view, make a second design, and reload
        /// the whole scene. Reordering or removing a step breaks the checks that follow it.
        /// </summary>
        private IEnumerator RunVolcanoKeepsake()
        {
            // The scene load replaces the previous state. The two-second real-time wait gives the
            // scene's Active controllers time to register before they are read, and it runs even
            // if timeScale is zero.
            yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
            yield return new WaitForSecondsRealtime(2f);
            // A normal timeScale is needed because the later 8.5-second crafting waits use scaled
            // time.
            Time.timeScale = 1f;
            HavenOccasionController controller = HavenOccasionController.Active;
            HavenJourneyPartyController party = HavenJourneyPartyController.Active;
            FantasyDayNightController clock = FantasyDayNightController.Active;
            DradeRaplayHud hud = Object.FindFirstObjectByType<DradeRaplayHud>();
            MissionTimelineController timeline =
                Object.FindFirstObjectByType<MissionTimelineController>();
            // Every dragonette social controller in the scene gets the same automation settings,
            // with automation switched off.
            foreach (DradeRa.Creatures.Dragonettes.DragonetteSocialActivityController idle in
                Object.FindObjectsByType<
                    DradeRa.Creatures.Dragonettes.DragonetteSocialActivityController>(
                        FindObjectsSortMode.None))
            {
                idle.ConfigureAutomation(false, 30f, 0.4f, 12f, 10f);
            }
            // Unity's implicit bool conversion makes the first two terms fail if either controller
            // is missing. The save must already know the mountain approach and hold zero given
            // gifts.
            Require(controller && party && controller.OwnsCurrentSave &&
                    controller.State.WarmMountain.LearnedApproach &&
                    controller.State.VolcanoKeepsake.DistinctGifts == 0,
                "known approach and fixture driftwood are explicit preconditions; no stone or gift is invented");
            // Both other Haven missions must still be incomplete, and offering the carry-warmth
            // mission must succeed anyway.
            Require(!MissionTimelineController.IsComplete(
                        "haven-something-worth-celebrating") &&
                    !MissionTimelineController.IsComplete("haven-stone-with-story") &&
                    timeline.OfferMission("haven-carry-warmth-home"),
                "Violet's invitation is independent of birthday and Glimmer-story completion");
            // The timeline's accept and dismiss handlers are private, so they are invoked through
            // reflection with the Private binding flags. timeScale is then set to 1 again, so
            // later scaled waits run at normal speed whatever the panel did to it.
            typeof(MissionTimelineController).GetMethod("PrimaryAction",
                Private).Invoke(timeline, null);
            typeof(MissionTimelineController).GetMethod("Hide",
                Private).Invoke(timeline, null);
            Time.timeScale = 1f;

            // The player field is assigned here, and the Move and PrepareGround calls below use
            // it.
            player = GameObject.FindGameObjectWithTag("Player").transform;
            WowDragonController playerMovement = player.GetComponent<WowDragonController>();
            Rigidbody playerBody = player.GetComponent<Rigidbody>();
            violet = controller.FindCommunityFriend(HavenFriend.Violet)
                .GetComponent<
                    DradeRa.Creatures.Dragonettes.DragonetteRecoveryController>();
            // inviteGround is found near the journey planning anchor. It is reused later as the
            // Haven return point for crafting, cancelling and the second making attempt.
            Require(violet.TryGetActivityGround(controller.JourneyPlanningAnchor.position,
                        out Vector3 inviteGround, 0.4f),
                "actual Haven ground supports Violet's invitation");
            // Violet stands 2 units along +x from the ground point, and the player stands just
            // 0.04 above it.
            PrepareConversationFriend(controller, HavenFriend.Violet, player,
                inviteGround + Vector3.right * 2f);
            Move(player, inviteGround + Vector3.up * 0.04f);
            yield return new WaitForSecondsRealtime(0.5f);
            Require(violet.TrySelectFromHud(),
                "Violet joins through her ordinary individual invitation");
            // After each invite or move, FollowMyLeader is turned off so Violet stays where she
            // was placed and does not trail the player. The same step repeats after every later
            // move.
            violet.GetComponent<FollowMyLeader>().enabled = false;
            // Before any stone site is prepared, choosing a stone near Haven must fail.
            Require(!controller.TryChooseFallenStone(true),
                "Haven proximity cannot award a mountain stone");
            // Only site indices 0 and 1 of this asset are used below.
            sites = Resources.Load<HavenVolcanoKeepsakeSites>(
                "HavenVolcanoKeepsakeSites");
            Require(sites && sites.IsValid,
                "surveyed original fallen-stone sites load");
            // Physics and player control are suspended while the player is teleported to site 0.
            // This keeps the player in place while the Emberreach scene streams in.
            playerBody.isKinematic = true;
            playerMovement.enabled = false;
            Move(player, sites.Point(0) + Vector3.up);
            Camera.main.transform.position = player.position + Vector3.up * 6f;
            // The loop polls each frame for up to 30 real-time seconds. If Emberreach never loads,
            // the Require below fails instead of the coroutine hanging.
            float deadline = Time.realtimeSinceStartup + 30f;
            while (SceneManager.GetSceneByName("Emberreach").isLoaded == false &&
                   Time.realtimeSinceStartup < deadline)
            {
                yield return null;
            }
            Require(SceneManager.GetSceneByName("Emberreach").isLoaded,
                "canonical streamer supplies the actual authored collection ground");
            // Single throws unless exactly one collider, inactive ones included, has this name in
            // the streamed scene's hierarchy.
            actualGround = SceneManager.GetSceneByName("Emberreach")
                .GetRootGameObjects()
                .SelectMany(g => g.GetComponentsInChildren<Collider>(true))
                .Single(c => c.name == "Detailed Ground 193");
            // Control is restored before PrepareGround(0), so the player can settle on the real
            // ground during the 0.8-second wait.
            playerBody.isKinematic = false;
            playerMovement.enabled = true;
            PrepareGround(0);
            yield return new WaitForSecondsRealtime(0.8f);
            // The controller must report stone 0 as the nearby stone. Opening the private HUD
            // choices must also succeed.
            Require(controller.NearbyFallenStone == 0 &&
                        (bool)typeof(DradeRaplayHud).GetMethod(
                            "TryOpenVolcanoKeepsakeChoices",
                            Private).Invoke(hud, null),
                "grounded Violet and player open the actual collection page");
            // Capture is yielded, so the steps below wait until the screenshot finishes.
            yield return Capture("Volcano-stone-choices");
            // While the choices page is open, choosing is refused. Closing the calendar lets the
            // next attempt succeed and record exactly one stone.
            Require(!controller.TryChooseFallenStone(true),
                "paused collection cannot write inventory");
            hud.SetCalendarOpen(false);
            Require(controller.TryChooseFallenStone(true) &&
                    party.State.Contains(HavenFriend.Violet) &&
                    controller.State.VolcanoKeepsake.AvailableStones == 1,
                "actual collection saves provenance without disbanding Violet");
            // A second attempt at the same site must fail, so the count stays at 1.
            Require(!controller.TryChooseFallenStone(true),
                "the same visible stone cannot be farmed");
            // Moving to site 1 must raise the stone count from 1 to 2.
            PrepareGround(1);
            yield return new WaitForSecondsRealtime(0.8f);
            Require(controller.TryChooseFallenStone(true) &&
                    controller.State.VolcanoKeepsake.AvailableStones == 2,
                "the distinct dry terrace offers a second real stone");
            // Making fails while the player is still at the mountain site.
            Require(!controller.TryMakeVolcanoKeepsake(HavenFriend.Glimmer,
                        HavenGiftDesign.WarmStone),
                "making is reserved for an actual return to Haven");
            // Violet and the player return to the same Haven positions used for the invitation.
            Move(violet.transform, inviteGround + Vector3.right * 2f);
            Move(player, inviteGround + Vector3.up * 0.04f);
            violet.GetComponent<FollowMyLeader>().enabled = false;
            yield return new WaitForSecondsRealtime(0.8f);
            Require((bool)typeof(DradeRaplayHud).GetMethod(
                        "TryOpenVolcanoKeepsakeChoices",
                        Private).Invoke(hud, null),
                "actual Haven crafting choices open without a birthday gate");
            yield return Capture("Volcano-making-choices");
            hud.SetCalendarOpen(false);
            // Crafting must start, and Violet must be registered as the crafting participant.
            Require(controller.TryMakeVolcanoKeepsake(
                        HavenFriend.Glimmer,
                        HavenGiftDesign.WarmStone) &&
                    controller.IsKeepsakeCraftingParticipant(violet),
                "still-invited Violet reserves the existing crafting lease at Haven");
            // The calendar stays open for two real-time seconds while crafting runs. Afterward
            // there is still no present and there are still 2 stones, which shows that a pause
            // neither finishes nor charges the craft.
            hud.SetCalendarOpen(true);
            yield return new WaitForSecondsRealtime(2f);
            Require(controller.IsCraftingGift &&
                    !controller.State.Workshop.HasPresent &&
                    controller.State.VolcanoKeepsake.AvailableStones == 2,
                "calendar pause neither completes nor charges crafting");
            hud.SetCalendarOpen(false);
            // Cancelling must put Violet back to following with the party intact. Both stones stay
            // available for the retry below.
            controller.CancelGiftCrafting();
            Require(party.State.Contains(HavenFriend.Violet) &&
                    violet.IsFollowingPlayer &&
                    controller.State.VolcanoKeepsake.AvailableStones == 2,
                "cancelling releases the lease and retains invitation and materials");
            violet.GetComponent<FollowMyLeader>().enabled = false;
            Require(controller.TryMakeVolcanoKeepsake(HavenFriend.Glimmer,
                        HavenGiftDesign.WarmStone),
                "Violet can resume crafting without dismissal");
            // This wait uses scaled time, so crafting only advances while the game is unpaused.
            // The craft must finish within 8.5 seconds.
            yield return new WaitForSeconds(8.5f);
            // After crafting, the gift is carried with the WarmStone design, but DistinctGifts is
            // still 0 because nothing has been handed over yet.
            Require(controller.State.VolcanoKeepsake.IsCarrying &&
                    controller.State.Workshop.Design ==
                        HavenGiftDesign.WarmStone &&
                    controller.State.VolcanoKeepsake.DistinctGifts == 0,
                "actual unpaused crafting charges once and carries the gift without giving it");
            Require(party.State.Contains(HavenFriend.Violet) &&
                    violet.IsFollowingPlayer,
                "finished crafting restores Violet's invitation");
            violet.GetComponent<FollowMyLeader>().enabled = false;
            // The save string is captured before Configure re-runs on the controller. One frame
            // later, the stored string must match exactly and the gift must still be carried.
            string carriedState = DradeRaSave.LoadHavenOccasionsState();
            controller.Configure(clock);
            yield return null;
            Require(controller.State.VolcanoKeepsake.IsCarrying &&
                    DradeRaSave.LoadHavenOccasionsState() == carriedState,
                "owner reload retains the exact carried gift");
            // Glimmer is placed 3 units along +z from the Haven ground, so she is the nearby
            // recipient.
            PrepareConversationFriend(
                controller,
                HavenFriend.Glimmer,
                player,
                inviteGround + Vector3.forward * 3f);
            yield return new WaitForSecondsRealtime(0.5f);
            Require((bool)typeof(DradeRaplayHud).GetMethod(
                        "TryOpenVolcanoKeepsakeChoices",
                        Private).Invoke(hud, null),
                "recipient context opens the actual carried-gift page");
            yield return Capture("Volcano-giving-choices");
            hud.SetCalendarOpen(false);
            // Giving requires CanGiveVolcanoKeepsake first. Two frames pass before the state
            // checks so that the handover and journal updates can land.
            Require(controller.CanGiveVolcanoKeepsake &&
                    controller.TryGivePersonalGift(HavenFriend.Glimmer),
                "actual nearby recipient receives the gift without a birthday date");
            yield return null;
            yield return null;
            // HasChosenDate must stay false for Glimmer, which proves that the gift did not create
            // a celebration date.
            Require(controller.State.VolcanoKeepsake.DistinctGifts == 1 &&
                    !controller.State.Workshop.HasPresent &&
                    !controller.State.HasChosenDate(HavenFriend.Glimmer) &&
                    MissionTimelineController.IsComplete(
                        "haven-carry-warmth-home"),
                "recipient receipt completes the journal without an annual celebration");
            // The completion panel is dismissed the same way as the acceptance panel, and
            // timeScale is restored again.
            typeof(MissionTimelineController).GetMethod("PrimaryAction",
                Private).Invoke(timeline, null);
            typeof(MissionTimelineController).GetMethod("Hide",
                Private).Invoke(timeline, null);
            Time.timeScale = 1f;
            yield return new WaitForSecondsRealtime(0.5f);
            // The kept display anchor must exist and contain at least one Renderer.
            Transform kept = controller.KeptGiftAnchor(HavenFriend.Glimmer);
            Require(kept && kept.GetComponentsInChildren<Renderer>().Length > 0,
                "actual home display reconstructs the original wrapped gift");
            playerMovement.enabled = false;
            Camera.main.transform.position =
                kept.position + new Vector3(1f, 1f, -2.5f);
            Camera.main.transform.LookAt(kept.position + Vector3.up * 0.1f);
            // Each pass sets a lighting state before capturing. For day -1: time 12, no lunar
            // override, suffix "day". For day 0: time 0, lunar day 0, suffix "new-moon". For day
            // 14: time 0, lunar day 14, suffix "full-moon".
            foreach (int day in new[] { -1, 0, 14 })
            {
                clock.SetTimeOfDay(day < 0 ? 12f : 0f);
                if (day >= 0)
                {
                    clock.SetLunarDay(day);
                }
                yield return new WaitForSecondsRealtime(0.5f);
                yield return Capture("Volcano-kept-wrapped-" +
                    (day < 0 ? "day" : day == 0 ? "new-moon" : "full-moon"));
            }
            // The lunar override is cleared and the clock returns to noon, so the next making
            // attempt does not run under the forced night.
            clock.ClearLunarDayOverride();
            clock.SetTimeOfDay(12f);
            playerMovement.enabled = true;
            Move(violet.transform, inviteGround + Vector3.right * 2f);
            Move(player, inviteGround + Vector3.up * 0.04f);
            violet.GetComponent<FollowMyLeader>().enabled = false;
            yield return new WaitForSecondsRealtime(0.8f);
            // Repeating WarmStone must fail, while StonePath must still succeed after the mission
            // is complete.
            Require(!controller.TryMakeVolcanoKeepsake(
                        HavenFriend.Glimmer,
                        HavenGiftDesign.WarmStone),
                "a duplicate design cannot charge materials or earn progress");
            Require(controller.TryMakeVolcanoKeepsake(
                        HavenFriend.Glimmer,
                        HavenGiftDesign.StonePath),
                "the other chosen form remains repeatable after mission completion");
            // This is the same scaled 8.5-second crafting wait as the first craft, followed by the
            // same recipient placement for Glimmer.
            yield return new WaitForSeconds(8.5f);
            PrepareConversationFriend(
                controller,
                HavenFriend.Glimmer,
                player,
                inviteGround + Vector3.forward * 3f);
            yield return new WaitForSecondsRealtime(0.5f);
            // The second handover must raise DistinctGifts from 1 to 2.
            Require(controller.TryGivePersonalGift(HavenFriend.Glimmer) &&
                    controller.State.VolcanoKeepsake.DistinctGifts == 2,
                "a distinct form has its own saved handover while earlier memory remains");
            yield return null;
            // The anchor is fetched again because the display is rebuilt after giving. The new one
            // must be named for the StonePath form.
            kept = controller.KeptGiftAnchor(HavenFriend.Glimmer);
            Require(kept && kept.name.Contains("StonePath"),
                "actual kept display changes to the carved-path form");
            playerMovement.enabled = false;
            Camera.main.transform.position =
                kept.position + new Vector3(1f, 1f, -2.5f);
            Camera.main.transform.LookAt(kept.position + Vector3.up * 0.1f);
            // This repeats the three lighting captures with the "carved" prefix, using the same
            // day-to-suffix mapping as the first loop.
            foreach (int day in new[] { -1, 0, 14 })
            {
                clock.SetTimeOfDay(day < 0 ? 12f : 0f);
                if (day >= 0)
                {
                    clock.SetLunarDay(day);
                }
                yield return new WaitForSecondsRealtime(0.5f);
                yield return Capture("Volcano-kept-carved-" +
                    (day < 0 ? "day" : day == 0 ? "new-moon" : "full-moon"));
            }
            clock.ClearLunarDayOverride();
            // The player stands one unit along -z from the kept gift. The controller must then
            // name Glimmer as the nearby kept gift, and its recall text must mention Violet.
            Move(player, kept.position + Vector3.back);
            Require(controller.NearbyKeptVolcanoGift == HavenFriend.Glimmer &&
                    controller.KeptVolcanoGiftRecall.Contains("Violet") &&
                    (bool)typeof(DradeRaplayHud).GetMethod(
                        "TryOpenVolcanoKeepsakeChoices",
                        Private).Invoke(hud, null),
                "inspecting the actual kept artifact recalls its expedition company");
            yield return Capture("Volcano-kept-memory-page");
            hud.SetCalendarOpen(false);
            // The saved string is compared after a full scene reload. Active is read again because
            // the earlier controller reference belongs to the scene that was just replaced.
            string persisted = DradeRaSave.LoadHavenOccasionsState();
            yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
            yield return new WaitForSecondsRealtime(2f);
            Require(HavenOccasionController.Active.State.VolcanoKeepsake
                        .DistinctGifts == 2 &&
                    DradeRaSave.LoadHavenOccasionsState() == persisted &&
                    (bool)HavenOccasionController.Active.KeptGiftAnchor(
                        HavenFriend.Glimmer),
                "whole-scene reload preserves both receipts and reconstructs the kept home gift");
            // The final check requires the global AudioListener volume to be exactly 0.
            Require(AudioListener.volume == 0f,
                "keepsake review is silent and save-isolated");
        }

        /// <summary>
        /// The points are visited in order, and each leg has its own 300-second scaled-time limit.
        /// arrivalDistance is measured on the horizontal plane. beforeTick runs before every
        /// movement tick, including inside the recursive clearance leg.
        /// </summary>
        private IEnumerator TravelBamboohushLeg(
            Vector3[] points,
            string phase,
            float arrivalDistance = 0.6f,
            System.Action beforeTick = null)
        {
            foreach (Vector3 target in points)
            {
                // The route is resolved again for each target. It is non-null only when the
                // command line contains LagoonveilFlag and an expedition is Active, in which case
                // it is read from the private route field. Otherwise every route-specific step
                // below is skipped.
                LagoonveilRouteProgress monitored = System.Array.Exists(
                    System.Environment.GetCommandLineArgs(),
                    argument => argument == LagoonveilFlag) &&
                    LagoonveilExpedition.Active
                        ? typeof(LagoonveilExpedition)
                            .GetField("route", Private)
                            .GetValue(LagoonveilExpedition.Active)
                            as LagoonveilRouteProgress
                        : null;
                // This local function invokes the route's private resume method. The
                // null-conditional makes it a no-op when no route is monitored. It runs every tick
                // and once more after arrival.
                void ResumeMonitoredRoute()
                {
                    monitored?
                        .GetType()
                        .GetMethod(
                            "ResumeRouteIfPartyWaits",
                            Private)
                        .Invoke(monitored, null);
                }
                // The leg deadline is in scaled time. nextMovementLog limits diagnostic lines to
                // one every five seconds.
                float voyageDeadline = Time.time + 300f;
                float nextMovementLog = Time.time + 5f;
                while (HavenOccasionsReview.PlanarDistance(
                        voyagePlayer.position, target) > arrivalDistance &&
                       Time.time < voyageDeadline)
                {
                    beforeTick?.Invoke();
                    ResumeMonitoredRoute();
                    Vector3 travelDirection = Vector3.ProjectOnPlane(
                        target - voyagePlayer.position, Vector3.up).normalized;
                    // Movement waits if any follower is not walking or running with the party, or
                    // faces more than about 23 degrees off the travel direction (cos 23° ≈ 0.92).
                    // Any over an empty follower set is false.
                    bool waitingForFormation = System.Linq.Enumerable.Any(
                        voyageFollowers, follower => !follower.IsLocomoting ||
                            Vector3.Dot(Vector3.ProjectOnPlane(
                                follower.transform.forward, Vector3.up).normalized,
                                travelDirection) < 0.92f);
                    // The input is 0.9 only when the whole formation is aligned. Otherwise the
                    // player stands still for this tick.
                    float normalizedInput = waitingForFormation ? 0f : 0.9f;
                    // While swimming, input is capped so the player does not outpace the slowest
                    // swimmer. A follower's MidnightStageMotionProfile swim pace is used when
                    // present, otherwise its shared swimming speed. For example, a slowest swimmer
                    // of 2 and a player target speed of 4 give min(0.9, 2 × 0.9 / 4) = 0.45.
                    if (voyageMovement.IsSwimming)
                    {
                        float slowestSwim = System.Linq.Enumerable.Min(voyageFollowers,
                            follower =>
                            {
                                DradeRa.CharacterReview.
                                    MidnightStageMotionProfile pace =
                                        follower.GetComponentInChildren<
                                            DradeRa.CharacterReview
                                                .MidnightStageMotionProfile>();
                                return pace
                                    ? pace.Pace.swim
                                    : follower.sharedSwimmingSpeed;
                            });
                        float playerSpeed = (float)typeof(WowDragonController)
                            .GetMethod("GetTargetSpeed", Private)
                            .Invoke(voyageMovement, null);
                        // Clamping the divisor to 0.1 avoids dividing by zero when the player's
                        // target speed is 0.
                        normalizedInput = Mathf.Min(normalizedInput,
                            slowestSwim * 0.9f /
                                Mathf.Max(0.1f, playerSpeed));
                    }
                    else if (System.Array.Exists(
                                System.Environment.GetCommandLineArgs(),
                                argument => argument == LagoonveilFlag) &&
                             voyageFollowers.Length > 0)
                    {
                        // On land, the cap applies only in Lagoonveil runs that have at least one
                        // follower. The slowest speed comes from each follower's private
                        // GetMovementSpeed, and the same 0.9 ratio formula is used.
                        float slowestLand = System.Linq.Enumerable.Min(
                            voyageFollowers,
                            follower => (float)typeof(FollowMyLeader)
                                .GetMethod("GetMovementSpeed", Private)
                                .Invoke(follower, new object[] { true, false }));
                        float playerSpeed = (float)typeof(WowDragonController)
                            .GetMethod("GetTargetSpeed", Private)
                            .Invoke(voyageMovement, null);
                        normalizedInput = Mathf.Min(normalizedInput,
                            slowestLand * 0.9f /
                                Mathf.Max(0.1f, playerSpeed));
                    }
                    // This slowdown applies when the monitored route's first contact is Either and
                    // the player is within 1.5 times the smallest follower catchUpStartDistance of
                    // the route's first point.
                    if (monitored != null &&
                        (LagoonveilContact[])typeof(LagoonveilRouteProgress)
                            .GetField("contacts", Private)
                            .GetValue(monitored) is LagoonveilContact[] contacts &&
                        contacts[0] == LagoonveilContact.Either &&
                        (Vector3[])typeof(LagoonveilRouteProgress)
                            .GetField("points", Private)
                            .GetValue(monitored) is Vector3[] monitoredPoints &&
                        PlanarDistance(voyagePlayer.position,
                            monitoredPoints[0]) <
                            System.Linq.Enumerable.Min(voyageFollowers,
                                follower => follower.catchUpStartDistance) * 1.5f)
                    {
                        // Moving input is scaled to 35% with a floor of 0.06, while zero input
                        // stays zero. For example, 0.9 becomes 0.315, and 0.1 becomes max(0.06,
                        // 0.035) = 0.06.
                        normalizedInput = normalizedInput > 0f
                            ? Mathf.Max(0.06f, normalizedInput * 0.35f)
                            : 0f;
                    }
                    if (System.Array.Exists(
                            System.Environment.GetCommandLineArgs(),
                            argument => argument == LagoonveilFlag) &&
                        Time.time >= nextMovementLog)
                    {
                        nextMovementLog = Time.time + 5f;
                        // The log line records the phase, player and follower positions, the input
                        // chosen this tick, and each follower's journey target and formation flag.
                        Debug.Log($"LAGOON_NATIVE_MOVEMENT phase={phase} target={target:F3} " +
                                  $"player={voyagePlayer.position:F3} input={normalizedInput:F4} " +
                                  $"waiting={waitingForFormation} swimming={voyageMovement.IsSwimming} " +
                                  $"ground={voyageMovement.IsOnGround} velocity={voyagePlayer.GetComponent<Rigidbody>().linearVelocity:F3} " +
                                  "friends=" + string.Join(";", System.Linq.Enumerable.Select(voyageFollowers,
                                      f => $"{f.name} at={f.transform.position:F3} target={f.CurrentJourneyTarget:F3} formation={f.HasJourneyFormation}")));
                    }
                    // The computed input drives one voyage tick, and then the coroutine yields a
                    // mountain physics frame.
                    TickBamboohushVoyage(target, normalizedInput, 0f);
                    yield return MountainPhysicsFrame();
                }
                // The route resume runs once more after arrival. The Require then fails if the leg
                // timed out before reaching arrivalDistance.
                ResumeMonitoredRoute();
                Require(HavenOccasionsReview.PlanarDistance(
                        voyagePlayer.position, target) <= arrivalDistance,
                    $"continuous {phase} production movement reaches {target}");
                if (System.Array.Exists(
                        System.Environment.GetCommandLineArgs(),
                        argument => argument == LagoonveilFlag) &&
                    LagoonveilExpedition.Active)
                {
                    // Checkpoint handling runs only for a live, non-failed route whose private
                    // points array can be read.
                    if (typeof(LagoonveilExpedition).GetField("route", Private)
                            .GetValue(LagoonveilExpedition.Active)
                        is LagoonveilRouteProgress route && !route.Failed &&
                        (Vector3[])typeof(LagoonveilRouteProgress)
                            .GetField("points", Private).GetValue(route) is Vector3[] routePoints)
                    {
                        // The target is matched to a route point with Unity's approximate Vector3
                        // equality. Only interior points that the route has not yet passed are
                        // handled, so the first point, the last point and unmatched targets (-1)
                        // skip this block.
                        int checkpoint = System.Array.FindIndex(routePoints,
                            point => point == target);
                        if (checkpoint > 0 && checkpoint < routePoints.Length - 1 &&
                            route.NextWaypoint <= checkpoint)
                        {
                            // The clearance target lies 2 units past the checkpoint along the
                            // incoming leg's horizontal direction. For example, a previous point
                            // of (0,0,0) and a target of (0,0,5) give a turn of (0,0,1) and a
                            // clearance point of (0,0,7), which is reached with a tighter 0.2
                            // arrival distance.
                            Vector3 turn = Vector3.ProjectOnPlane(
                                target - routePoints[checkpoint - 1], Vector3.up)
                                .normalized;
                            yield return TravelBamboohushLeg(
                                new[] { target + turn * 2f },
                                phase + " party checkpoint clearance",
                                0.2f, beforeTick);
                            // The player then idles in place with zero input for up to six scaled
                            // seconds. This continues until the route advances past the checkpoint
                            // or fails, and the Require reports which happened.
                            float passageDeadline = Time.time + 6f;
                            while (!route.Failed &&
                                   route.NextWaypoint <= checkpoint &&
                                   Time.time < passageDeadline)
                            {
                                beforeTick?.Invoke();
                                TickBamboohushVoyage(
                                    voyagePlayer.position, 0f, 0f);
                                yield return MountainPhysicsFrame();
                            }
                            Require(!route.Failed &&
                                    route.NextWaypoint > checkpoint,
                                $"actual Lagoonveil party passes ordered checkpoint {checkpoint} before the next turn");
                        }
                    }
                }
            }
        }
    }
}
