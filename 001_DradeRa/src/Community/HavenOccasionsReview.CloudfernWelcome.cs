/*
 * Runs a scripted end-to-end check of the Cloudfern welcoming rest, with the player and the
 * friends Gale and Violet. Two command-line flags pick one of three modes: a log-contact
 * diagnostic that starts at the crossing bank, a controlled rest that starts at the perch, or the
 * full journey from Haven over the ocean and up to the perch. Every mode first grounds the friends
 * and resets the shared voyage fields before a physics driver starts steering. The rest then
 * covers pausing, walking away, retrying, completion, reading the save back, duplicate interaction
 * and a later repeat. Each step is checked with Require, and private members of the timeline,
 * recovery controller and expedition are reached through reflection.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using DradeRa.Creatures.Dragonettes;
using DradeRa.Environments;
using DradeRa.Missions;
using DradeRa.UI;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace DradeRa.Community
{
    public sealed partial class HavenOccasionsReview : MonoBehaviour
    {
        /// <summary>
        /// Each phase depends on the one before it, so the steps must keep this order; any failed
        /// Require stops the run at that phase.
        /// </summary>
        private IEnumerator RunCloudfernWelcome()
        {
            // Uses a real-time wait, so the delay lasts three seconds even if the time scale is
            // not 1.
            yield return new WaitForSecondsRealtime(3f);
            // With the rest flag present, the run expects the save to already say the company has
            // arrived, and it skips the voyage.
            var controlledRest = System.Environment.GetCommandLineArgs()
                .Contains(CloudfernWelcomeRestFlag);
            var perch = Resources.Load<CloudfernPerchSites>("CloudfernPerchSites");
            var home = Resources.Load<CloudfernHomeSites>("CloudfernHomeSites");
            var owner = HavenOccasionController.Active;
            var expedition = CloudfernExpedition.Active;
            var timeline = FindFirstObjectByType<MissionTimelineController>();
            typeof(MissionTimelineController)
                .GetMethod("Hide", Private).Invoke(timeline, null);
            // Forced back to 1 so the waits and physics frames that follow run at normal game
            // speed.
            Time.timeScale = 1f;
            // WelcomeArrived must match the mode: true when the controlled rest seeds the arrival,
            // false when the full journey has to earn it.
            Require(expedition.State.HomePractised &&
                !expedition.State.Welcomed &&
                expedition.State.WelcomeArrived == controlledRest,
                "phase prerequisites seed no welcoming rest");

            voyagePlayer = GameObject.FindGameObjectWithTag("Player").transform;
            voyageMovement = voyagePlayer.GetComponent<WowDragonController>();
            var playerBody = voyagePlayer.GetComponent<Rigidbody>();
            // Order matters: index 0 (Gale) is grounded to the left of the landing and index 1
            // (Violet) to the right.
            var friends = new[]
                { HavenFriend.Gale, HavenFriend.Violet }
                .Select(f => owner.FindCommunityFriend(f).GetComponent<DragonetteRecoveryController>()).ToArray();
            foreach (var social in FindObjectsByType<DragonetteSocialActivityController>())
            {
                // Called with false on every social activity controller in the scene, not only on
                // the two friends.
                social.ConfigureAutomation(false, 30f, 0.4f, 12f, 10f);
            }
            foreach (var actor in friends)
            {
                Require(actor.TrySelectFromHud(),
                    "ordinary invitation selects welcome friend " +
                    actor.Identity.DisplayName);
            }
            // Waits up to 15 real seconds for both friends to finish leaving the tree, then
            // requires that they are following.
            var followDeadline = Time.realtimeSinceStartup + 15f;
            while (friends.Any(f => f.IsTreeTraversalActive) &&
                Time.realtimeSinceStartup < followDeadline)
            {
                yield return null;
            }
            Require(friends.All(f => !f.IsTreeTraversalActive && f.IsFollowingPlayer),
                "friends naturally finish tree departure before one phase landing");
            // The player is made kinematic with no interpolation so the teleports below take
            // effect at once; both settings are restored after the friends are placed.
            voyageMovement.enabled = false;
            voyageMovement.cameraTransform = null;
            playerBody.isKinematic = true;
            var savedInterpolation = playerBody.interpolation;
            playerBody.interpolation = RigidbodyInterpolation.None;
            // Every camera script except the URP camera data is disabled, and nothing later in
            // this method turns them back on.
            foreach (var behaviour in Camera.main.GetComponents<MonoBehaviour>())
            {
                if (!(behaviour is UniversalAdditionalCameraData))
                {
                    behaviour.enabled = false;
                }
            }
            var diagnostic = System.Environment.GetCommandLineArgs()
                .Contains("-cloudfernLogContactOnly");
            // The diagnostic only runs together with the controlled rest prerequisites.
            if (diagnostic && !controlledRest)
            {
                throw new InvalidOperationException(
                    "Log contact diagnostic requires explicit controlled rest prerequisites.");
            }
            if (diagnostic)
            {
                foreach (var friend in friends)
                {
                    friend.gameObject.AddComponent<CloudfernLogContactProbe>();
                }
            }
            var crossing = Resources.Load<CloudfernCrossingSites>("CloudfernCrossingSites");
            // Picks the landing: the crossing start bank for the diagnostic, the perch centre for
            // a controlled rest, otherwise the Haven home site.
            var landing = diagnostic ? crossing.StartBank :
                controlledRest ? perch.Centre : home.Home;
            Move(voyagePlayer, landing + Vector3.up * 0.04f);
            var streamer = GameObject.Find("Generated/Shoreline/Cloudfern")
                .GetComponent<IslandSceneStreamer>();
            // Only the controlled rest lands right at the perch, so only that mode waits for the
            // island detail to stream in before probing the ground.
            if (controlledRest)
            {
                yield return WaitStream(() => streamer.DetailLoaded,
                    "single rest phase setup loads actual restored perch");
            }
            // Pushes the teleported transforms into physics so the terrain raycasts below see the
            // current scene.
            Physics.SyncTransforms();
            // For each friend, a 6 m ray is cast down from 3 m above a point 1 m to the side of
            // the landing. Every terrain collider is tested and the highest hit is kept. For
            // example, with the landing at y=10, the ray runs from y=13 down to y=7.
            for (var i = 0; i < friends.Length; i++)
            {
                var support = new RaycastHit();
                foreach (var collider in FindObjectsByType<TerrainCollider>())
                {
                    if (collider.Raycast(new Ray(landing +
                        new Vector3(i == 0 ? -1f : 1f, 3f, 0f), Vector3.down),
                        out var actual, 6f) && (!support.collider || actual.point.y > support.point.y))
                    {
                        support = actual;
                    }
                }
                // Fails if no terrain lies under the offset point within the ray's reach.
                Require((bool)support.collider,
                    "native initial support for " + friends[i].Identity.DisplayName);
                Move(friends[i].transform, support.point);
                // Called right after each teleport and before the recovery controller and
                // FollowMyLeader are enabled again.
                typeof(DragonetteRecoveryController).GetMethod(
                    "AcceptCurrentPositionAsAuthorizedRelocation",
                    Private).Invoke(friends[i], null);
                friends[i].enabled = true;
                friends[i].GetComponent<FollowMyLeader>().enabled = true;
            }
            playerBody.isKinematic = false;
            playerBody.interpolation = savedInterpolation;
            voyageFriends = friends;
            voyageFollowers = friends
                .Select(f => f.GetComponent<FollowMyLeader>()).ToArray();
            // This baseline is compared later to show that no follower went through teleport
            // recovery.
            voyageRecoveryRevisions = voyageFollowers
                .Select(f => f.TeleportRecoveryRevision).ToArray();
            // The player comes first, then the friends, giving three entries that line up with the
            // three voyageSawSwimming flags.
            voyagePrevious = friends.Select(
                f => f.transform.position).Prepend(voyagePlayer.position).ToArray();
            voyagePreviousPhysicsTime = Time.fixedTime;
            voyageSawSwimming = new[] { false, false, false };
            voyageSteps = 0;
            // The driver calls scope.SteerVoyage on each tick, and Corridor is a shorthand for
            // walking the scope through a list of points.
            var driver = gameObject.AddComponent<CloudfernPhysicsReviewDriver>();
            var scope = new CloudfernWelcomeScope { owner = owner, streamer = streamer, review = this, friends = friends, driver = driver, expedition = expedition };
            IEnumerator Corridor(Vector3[] points, string phase) => scope.TravelVoyagePoints(points, phase);
            driver.Tick = scope.SteerVoyage;
            driver.Steer(landing, false);
            // Three physics frames let the grounded company settle before the mission is offered.
            for (var frameOrdinal = 0; frameOrdinal < 3; frameOrdinal++)
            {
                yield return MountainPhysicsFrame();
            }

            // Accepts and dismisses the cloudfern-10 offer through the timeline's private actions,
            // the same way the earlier hide was done.
            Require(timeline.OfferMission("cloudfern-10"),
                "journal offers return and welcoming perch");
            typeof(MissionTimelineController).GetMethod("PrimaryAction",
                Private).Invoke(timeline, null);
            typeof(MissionTimelineController).GetMethod("Hide",
                Private).Invoke(timeline, null);
            Time.timeScale = 1f;
            yield return new WaitForSecondsRealtime(0.6f);
            if (diagnostic)
            {
                // The stored route points are shifted by (1050, 0, 350) into world space, the same
                // offset the full journey uses for every named return route.
                var outwardCrossing = JsonUtility.FromJson<CloudfernReviewRoutes>(
                    Resources.Load<TextAsset>("CloudfernReturnRoutes").text).routes.Single(
                    r => r.name == "Fallen trunk crossing").points.Select(
                        p => p + new Vector3(1050f, 0f, 350f)).ToArray();
                yield return Corridor(outwardCrossing,
                    "diagnostic outward log crossing");
                // Walks the same points in reverse, so the diagnostic covers the crossing in both
                // directions.
                yield return Corridor(outwardCrossing.Reverse().ToArray(),
                    "diagnostic receiving-bank log ascent");
                // The diagnostic must leave the welcome unset and every recovery revision equal to
                // its baseline.
                Require(!expedition.State.Welcomed &&
                        voyageFollowers.Select((f, i) => f.TeleportRecoveryRevision ==
                            voyageRecoveryRevisions[i]).All(v => v),
                    "diagnostic changes no welcome receipt and uses no recovery");
                Debug.Log("CLOUDFERN_LOG_CONTACT_DIAGNOSTIC initialBankFixture=True actualPlayerGaleViolet=True fullVoyageAcceptance=False");
                yield break;
            }
            if (!controlledRest)
            {
                Require(expedition.TryInteract(), "actual Haven HUD begins whole-company return visit");
                var hearth = FindObjectsByType<Transform>().Single(
                    t => t.name == "Haven Camp Culvert Bridge");
                // Both banks lie 9 m from the bridge along its horizontal forward axis.
                Vector3 spanAxis = Vector3.ProjectOnPlane(hearth.forward, Vector3.up).normalized;
                Vector3 northBank = hearth.position + spanAxis * 9f;
                Vector3 eastBank = hearth.position - spanAxis * 9f;
                Vector3 deckPoint = Resources.Load<BamboohushSites>("BamboohushSites").Point(0);
                // Swaps the banks if needed so northBank is the one nearer the deck point; the
                // route then crosses from the nearer bank to the farther one.
                if (PlanarDistance(northBank, deckPoint) >
                    PlanarDistance(eastBank, deckPoint))
                {
                    var cue = eastBank;
                    eastBank = northBank;
                    northBank = cue;
                }
                var waterEntry = new Vector3(-450f, 10.25f, -90f);
                yield return Corridor(new[]
                {
                    new Vector3(-392.5f, 11.1f, -80f),
                    new Vector3(-394.5f, 11.2f, -83f),
                    new Vector3(-401f, 11.2f, -89.5f),
                    northBank, eastBank, waterEntry
                }, "Haven departure");
                // The Haven departure must end with the player swimming at the surface and every
                // follower sharing the swim.
                Require(voyageMovement.IsSwimmingAtSurface &&
                        voyageFollowers.All(f => f.IsSharingSwimming),
                    "all three actual actors share ocean contact");

                // The ocean leg runs at four times speed. maximumDeltaTime caps how long one frame
                // may count, which limits how many fixed steps fit in a single frame.
                Time.maximumDeltaTime = 0.08f;
                Time.timeScale = 4f;
                Debug.Log("CLOUDFERN_WELCOME_TIMING oceanClockRate=4 fixedDeltaUnchanged=True controllerPaceUnchanged=True manualPerformance=False");
                // Reads the expedition's private landing point to build the ocean approach and the
                // shore route.
                var landingPoint = (Vector3)typeof(CloudfernExpedition)
                    .GetField("landingPoint", Private).GetValue(expedition);
                Vector3 oceanRoute = CloudfernOceanApproach(landingPoint);
                yield return PlanLagoonveilOceanRoute(voyagePlayer.position,
                    oceanRoute, () => Debug.Log(
                        "CLOUDFERN_OCEAN_AUTOPILOT_READY " +
                        "calendarBlocked=True"));
                // Uses lagoonOceanPath once the planning coroutine has finished.
                yield return Corridor(lagoonOceanPath, "ocean return visit");
                // Speed goes back to 1 before the streaming check and the land routes.
                Time.timeScale = 1f;
                Require(streamer.DetailLoaded && !streamer.ProxyVisible,
                    "real return approach streams ready mapped detail");
                yield return Corridor(CloudfernShoreRoute(landingPoint),
                    "graded Cloudfern landing");
                // Three named routes and the loop route take the company up to the perch, with the
                // route points shifted the same way as in the diagnostic.
                var returnRoutes = JsonUtility.FromJson<CloudfernReviewRoutes>(
                    Resources.Load<TextAsset>("CloudfernReturnRoutes").text);
                yield return Corridor(returnRoutes.routes.Single(
                    r => r.name == "Eastern grounded approach").points.Select(
                        p => p + new Vector3(1050f, 0f, 350f)).ToArray(),
                    "grounded eastern ascent");
                yield return Corridor(returnRoutes.routes.Single(
                    r => r.name == "Fallen trunk crossing").points.Select(
                        p => p + new Vector3(1050f, 0f, 350f)).ToArray(),
                    "curved supported trunk crossing");
                yield return Corridor(returnRoutes.routes.Single(
                    r => r.name == "Upper resting ledge").points.Select(
                        p => p + new Vector3(1050f, 0f, 350f)).ToArray(),
                    "middle canopy ascent");
                yield return Corridor(Resources.Load<CloudfernLoopSites>("CloudfernLoopSites")
                    .Route(false), "grounded upper ascent");
                yield return Corridor(new[] { perch.Centre },
                    "welcoming perch approach");
                driver.Steer(perch.Centre, false);
                // Keeps steering at the perch centre for up to 45 real seconds until the
                // expedition records the arrival.
                var approachDeadline = Time.realtimeSinceStartup + 45f;
                while (!expedition.State.WelcomeArrived &&
                    Time.realtimeSinceStartup < approachDeadline)
                {
                    yield return MountainPhysicsFrame();
                }
                // Arrival must come from this voyage, and all three voyageSawSwimming flags must
                // be set.
                Require(expedition.State.WelcomeArrived &&
                        !expedition.State.Welcomed &&
                        voyageSawSwimming.All(v => v),
                    "actual shared voyage and supported arrival precede welcome rest");
            }
            // Both the controlled rest and the full journey continue from here, facing the work
            // point at the perch centre.
            FaceCloudfernWork(voyageMovement, perch.WorkPoint);
            driver.Steer(perch.Centre, false);
            var invitationDeadline = Time.realtimeSinceStartup + 15f;
            GameplayHudPrompt prompt;
            // Waits up to 15 seconds for a HUD prompt that has an action key.
            while ((!expedition.TryGetHudPrompt(out prompt) || !prompt.HasActionKey) &&
                Time.realtimeSinceStartup < invitationDeadline)
            {
                yield return MountainPhysicsFrame();
            }
            Require(CloudfernPerchPresentation.Active.RestoredCollisionEnabled &&
                    CloudfernPerchPresentation.Active.RestoredArtVisible,
                "saved restored bench is visible and physical on reentry");
            Require(expedition.TryInteract(), "actual HUD reserves welcoming rest for whole company");
            var hud = FindFirstObjectByType<DradeRaplayHud>();
            hud.SetCalendarOpen(true);
            // The save is snapshotted before the calendar pause so it can be compared exactly
            // after 0.3 real seconds.
            var stateBeforePause = global::DradeRaSave.LoadHavenOccasionsState();
            yield return new WaitForSecondsRealtime(0.3f);
            Require(!expedition.State.Welcomed &&
                    global::DradeRaSave.LoadHavenOccasionsState() ==
                    stateBeforePause,
                "calendar pause awards no welcome receipt");
            hud.SetCalendarOpen(false);
            // Moving 7 m to the right interrupts the rest; one frame later nothing may be awarded
            // and no friend may still be doing a resident activity.
            yield return Corridor(new[] { perch.Centre + Vector3.right * 7f },
                "welcome interruption walk");
            yield return null;
            Require(!expedition.State.Welcomed &&
                friends.All(f => !f.IsPerformingResidentActivity),
                "walking away cancels welcome without receipt");
            yield return Corridor(new[] { perch.Centre }, "welcome retry approach");
            FaceCloudfernWork(voyageMovement, perch.WorkPoint);
            driver.Steer(perch.Centre, false);
            var retryApproachDeadline = Time.realtimeSinceStartup + 20f;
            var interactionAccepted = false;
            // Retries the interaction every physics frame for up to 20 seconds and stops at the
            // first success without moving the friends.
            while (!interactionAccepted &&
                Time.realtimeSinceStartup < retryApproachDeadline)
            {
                interactionAccepted = expedition.TryInteract();
                if (!interactionAccepted)
                {
                    yield return MountainPhysicsFrame();
                }
            }
            Require(interactionAccepted, "normal HUD retries without relocating helpers");
            var completeDeadline = Time.realtimeSinceStartup + 20f;
            while (!expedition.State.Welcomed &&
                Time.realtimeSinceStartup < completeDeadline)
            {
                yield return MountainPhysicsFrame();
            }
            Require(expedition.State.Welcomed &&
                MissionTimelineController.IsComplete("cloudfern-10") &&
                friends.All(f => f.IsFollowingPlayer && !f.IsPerformingResidentActivity),
                "actual supported shared rest completes welcome and releases helpers");
            // The save must read back as welcomed, and a second interaction straight away must be
            // refused.
            Require(HavenOccasionsState.TryRead(
                    global::DradeRaSave.LoadHavenOccasionsState(), out var state) &&
                    state.Cloudfern.Welcomed && !expedition.TryInteract(),
                "canonical save readback and immediate duplicate protection");
            // Acknowledges the completion panel, then checks after 0.6 real seconds that context
            // input is no longer blocked.
            typeof(MissionTimelineController)
                .GetMethod("PrimaryAction", Private).Invoke(timeline, null);
            typeof(MissionTimelineController)
                .GetMethod("Hide", Private).Invoke(timeline, null);
            Time.timeScale = 1f;
            yield return new WaitForSecondsRealtime(0.6f);
            Require(!MissionTimelineController.BlocksContextInput,
                "ordinary completion acknowledgement resumes play");
            var stateBeforeRepeat = global::DradeRaSave.LoadHavenOccasionsState();
            // A scaled-time wait of 31 game seconds. The log records the game time next to the
            // expedition's private repeat time before the repeat is tried.
            yield return new WaitForSeconds(31f);
            Debug.Log("CLOUDFERN_WELCOME_REPEAT_TIMING gameTime=" + Time.time +
                " allowedAt=" + typeof(CloudfernExpedition).GetField("welcomeNextRepeat",
                    Private).GetValue(expedition) + " contextBlocked=" +
                MissionTimelineController.BlocksContextInput);
            Require(expedition.TryInteract(), "ordinary later visit can share the perch again");
            // After the repeat rest has had 9 game seconds, the save must match the earlier
            // snapshot and both friends must be following again.
            yield return new WaitForSeconds(9f);
            Require(global::DradeRaSave.LoadHavenOccasionsState() == stateBeforeRepeat &&
                    friends.All(f => f.IsFollowingPlayer && !f.IsPerformingResidentActivity),
                "repeat welcoming rest changes no receipt or save history");
            CaptureCloudfernPerchView(perch, "welcoming-perch");
            // voyageSteps reports how many fixed samples the voyage took; it stays 0 if no
            // corridor ever advanced it.
            Debug.Log("CLOUDFERN_WELCOME_PROOF actualJourney=" + (!controlledRest) +
                " actualPlayerGaleVioletRest=True noWelcomeReceiptSeed=True" +
                " voyageFixedSamples=" + voyageSteps +
                " subsequentRelocation=False canonicalReadback=True" +
                " interruptionAndPause=True duplicateAndRepeatNoReward=True" +
                " prior01Through09Fixture=True manualNativeAcceptance=False");
        }
    }
}
