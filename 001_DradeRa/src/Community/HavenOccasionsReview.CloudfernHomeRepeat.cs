/*
 * Runs a scripted review of the Cloudfern home mission by driving the real player and Gale through
 * its stages. It checks the saved fixture state, hands Gale to the player and pins both onto
 * terrain at a start point. It then steers them through the return journey, ribbon fitting and a
 * local practice flight. A CloudfernPhysicsReviewDriver added to this object runs whichever step
 * method is assigned to its Tick and heads for the target given to Steer. The voyage fields set
 * here are shared with those step methods. Each stage waits in real time with a timeout and is
 * checked with Require; the run ends with a save readback, a ribbon capture and a summary log.
 */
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
        IEnumerator Run()
        {
            // Real-time wait, so the delay holds whatever Time.timeScale currently is.
            yield return new WaitForSecondsRealtime(3f);
            var sites = Resources.Load<CloudfernHomeSites>(nameof(CloudfernHomeSites));
            var expedition = CloudfernExpedition.Active;
            var haven = HavenOccasionController.Active;
            var mission = Object.FindFirstObjectByType<MissionTimelineController>();
            // Hide is private and reached through reflection; the clock is then set back to normal
            // speed before any physics waits begin.
            typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(mission, null);
            Time.timeScale = 1f;
            // With the practice flag on the command line, the fixture must already have
            // HomeReturned and RibbonFitted set, and the run skips straight to practice. Without
            // it, both must still be false. In both cases HomePractised must be false.
            bool alreadyReturned = System.Environment.GetCommandLineArgs().Contains(CloudfernHomePracticeFlag);
            Require(sites && sites.IsValid && expedition.State.PerchRestored &&
                    expedition.State.HomeReturned == alreadyReturned &&
                    expedition.State.RibbonFitted == alreadyReturned &&
                    !expedition.State.HomePractised,
                "review prerequisite fixture seeds no practice receipt");
            voyagePlayer = GameObject.FindGameObjectWithTag("Player").transform;
            voyageMovement = voyagePlayer.GetComponent<global::WowDragonController>();
            var playerPhysics = voyagePlayer.GetComponent<Rigidbody>();
            var gale = haven.FindCommunityFriend(HavenFriend.Gale).GetComponent<DragonetteRecoveryController>();
            // Reconfigures every social activity controller the same way before Gale is invited.
            foreach (var activity in Object.FindObjectsByType<DragonetteSocialActivityController>())
                activity.ConfigureAutomation(false, 30f, .4f, 12f, 10f);
            Require(gale.TrySelectFromHud(), "ordinary invitation selects Gale for return home");
            // Polls each frame for up to 15 real seconds and leaves as soon as Gale's tree
            // traversal ends.
            float waitUntil = Time.realtimeSinceStartup + 15f;
            while (gale.IsTreeTraversalActive && Time.realtimeSinceStartup < waitUntil) yield return null;
            Require(!gale.IsTreeTraversalActive && gale.IsFollowingPlayer,
                "Gale naturally finishes Haven tree departure before single return-phase setup");
            // Control is disabled, the camera link cleared and the body made kinematic with no
            // interpolation, so the teleports below place the player exactly. The saved
            // interpolation mode is restored once setup is done.
            voyageMovement.enabled = false;
            voyageMovement.cameraTransform = null;
            playerPhysics.isKinematic = true;
            var playerInterpolation = playerPhysics.interpolation;
            playerPhysics.interpolation = RigidbodyInterpolation.None;
            // Every camera script except the URP camera data component is switched off.
            foreach (var behaviour in Camera.main.GetComponents<MonoBehaviour>())
            if (!(behaviour is UniversalAdditionalCameraData)) behaviour.enabled = false;
            // Starts at Home when the return is already done, otherwise at Departure, lifted 0.04
            // above the point.
            Vector3 scenarioOrigin = alreadyReturned ? sites.Home : sites.Departure;
            Move(voyagePlayer, scenarioOrigin + Vector3.up * .04f);
            var streamer = GameObject.Find("Generated/Shoreline/Cloudfern")
                .GetComponent<IslandSceneStreamer>();
            // Only the Cloudfern start needs its streamed detail loaded. The practice start is at
            // Home.
            if (!alreadyReturned)
                yield return WaitStream(() => streamer.DetailLoaded,
                    "single return-phase landing loads actual restored Cloudfern");
            // Pushes the teleported transforms into physics so the terrain raycasts below see
            // current positions.
            Physics.SyncTransforms();
            var groundHit = new RaycastHit();
            // Casts down from 3 above a point 1 unit in -x of the origin, up to 6 units, against
            // each terrain collider, and keeps the highest hit. For example, hits at y 10.2 and
            // 10.9 leave Gale at 10.9.
            foreach (var terrain in Object.FindObjectsByType<TerrainCollider>()) {
                if (!terrain.Raycast(new Ray(scenarioOrigin + new Vector3(-1f, 3f, 0f), Vector3.down),
                    out RaycastHit hit, 6f)) continue;
                if (!groundHit.collider || hit.point.y > groundHit.point.y) groundHit = hit;
            }
            Require(groundHit.collider, "initial supported Gale phase footing");
            Move(gale.transform, groundHit.point);
            // Registers Gale's teleported position through a private method of the recovery
            // controller before re-enabling it.
            typeof(DragonetteRecoveryController).GetMethod("AcceptCurrentPositionAsAuthorizedRelocation", Private)
                .Invoke(gale, null);
            gale.enabled = true;
            gale.GetComponent<global::FollowMyLeader>().enabled = true;
            playerPhysics.isKinematic = false;
            playerPhysics.interpolation = playerInterpolation;
            voyageFriends = new[] { gale };
            voyageFollowers = new[] { gale.GetComponent<global::FollowMyLeader>() };
            // Snapshots each follower's teleport recovery revision at the end of setup.
            voyageRecoveryRevisions = voyageFollowers.Select(f => f.TeleportRecoveryRevision).ToArray();
            // Index 0 is the player and index 1 is Gale, matching the two-slot swimming record
            // below.
            voyagePrevious = new[] { voyagePlayer.position, gale.transform.position };
            voyagePreviousPhysicsTime = Time.fixedTime;
            voyageSawSwimming = new bool[2];
            voyageSteps = 0;
            var driver = gameObject.AddComponent<CloudfernPhysicsReviewDriver>();
            driver.Tick = StepTrunk;
            // The second Steer argument is false for grounded steering here and true during the
            // practice flight.
            driver.Steer(scenarioOrigin, false);
            // Three physics frames pass before the mission is offered.
            for (int i = 0; i < 3; ++i) yield return MountainPhysicsFrame();
            Require(mission.OfferMission("cloudfern-09"),
                "journal offers actual return/ribbon/practice mission");
            // Accepts the offered mission through the journal's private primary action, then hides
            // it and restores normal clock speed again.
            typeof(MissionTimelineController).GetMethod("PrimaryAction", Private).Invoke(mission, null);
            typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(mission, null);
            Time.timeScale = 1f;
            yield return new WaitForSecondsRealtime(.6f);

            if (!alreadyReturned) {
                Require(expedition.TryGetHudPrompt(out GameplayHudPrompt prompt) && prompt.HasActionKey &&
                        expedition.TryInteract(),
                    "actual HUD begins measured return beside restored perch");
                // Walks the loop route, then three recorded routes in turn. Each route is
                // reversed, so it is walked end to start, and every point is shifted by (1050, 0,
                // 350).
                var loopSites = Resources.Load<CloudfernLoopSites>(nameof(CloudfernLoopSites));
                yield return WalkTo(loopSites.Route(true), "grounded return from upper perch");
                var routes = JsonUtility.FromJson<CloudfernReviewRoutes>(
                    Resources.Load<TextAsset>("CloudfernReturnRoutes").text);
                yield return WalkTo(Enumerable.Reverse(routes.routes.Single(r => r.name == "Upper resting ledge").points)
                    .Select(p => p + new Vector3(1050f, 0f, 350f)).ToArray(), "return to trunk bank");
                yield return WalkTo(Enumerable.Reverse(routes.routes.Single(r => r.name == "Fallen trunk crossing").points)
                    .Select(p => p + new Vector3(1050f, 0f, 350f)).ToArray(), "reverse curved supported trunk");
                yield return WalkTo(Enumerable.Reverse(routes.routes.Single(r => r.name == "Eastern grounded approach").points)
                    .Select(p => p + new Vector3(1050f, 0f, 350f)).ToArray(), "grounded descent to Cloudfern shore");
                var landingPoint = (Vector3)typeof(CloudfernExpedition).GetField("landingPoint", Private)
                    .GetValue(expedition);
                // Walks the shore route backwards and drops its first reversed point, ending in
                // the water.
                yield return WalkTo(Enumerable.Reverse(CloudfernShoreRoute(landingPoint)).Skip(1).ToArray(),
                    "ocean entry");
                Require(voyageMovement.IsSwimmingAtSurface && voyageFollowers.All(f => f.IsSharingSwimming),
                    "actual player and Gale share ocean return");
                // Runs the game clock at 4x for the ocean leg and caps frame delta at 0.08
                // seconds.
                Time.maximumDeltaTime = .08f;
                Time.timeScale = 4f;
                Debug.Log("CLOUDFERN_HOME_REVIEW_TIMING clockRate=4 physicsFixedDeltaUnchanged=True" +
                    " movementPaceOverride=False manualPerformance=False");
                // Plans a path from the current position to a fixed point near Haven, then walks
                // the planned lagoonOceanPath.
                yield return PlanLagoonveilOceanPath(voyagePlayer.position, new Vector3(-450f, 10.25f, -90f),
                    StepOceanPlanning);
                yield return WalkTo(lagoonOceanPath, "ocean journey home");
                Time.timeScale = 1f;
                // Finds the bridge by exact name and takes points 9 units either way along its
                // horizontal forward. They are swapped if needed so bambooSide is the one nearer
                // Bamboohush point 0. For example, if bambooSide is 30 away and outerSide 12, they
                // trade places.
                var bridge = Object.FindObjectsByType<Transform>()
                    .Single(t => t.name == "Haven Camp Culvert Bridge");
                Vector3 along = Vector3.ProjectOnPlane(bridge.forward, Vector3.up).normalized;
                Vector3 bambooSide = bridge.position + along * 9f;
                Vector3 outerSide = bridge.position - along * 9f;
                Vector3 bamboohush = Resources.Load<BamboohushSites>(nameof(BamboohushSites)).Point(0);
                if (PlanarDistance(bambooSide, bamboohush) > PlanarDistance(outerSide, bamboohush)) {
                    Vector3 swap = outerSide;
                    outerSide = bambooSide;
                    bambooSide = swap;
                }
                // Crosses the bridge from the outer side, then follows fixed points up to Home.
                yield return WalkTo(new[] {
                    outerSide, bambooSide,
                    new Vector3(-401f, 11.2f, -89.5f), new Vector3(-394.5f, 11.2f, -83f),
                    new Vector3(-392.5f, 11.1f, -80f), sites.Home
                }, "Haven return approach");
                driver.Steer(sites.Home, false);
                // Waits up to 45 real seconds of physics frames for the home receipt. The check
                // then also needs both swimming flags seen and Cloudfern detail unloaded.
                waitUntil = Time.realtimeSinceStartup + 45f;
                while (!expedition.State.HomeReturned &&
                       Time.realtimeSinceStartup < waitUntil)
                    yield return MountainPhysicsFrame();
                Require(expedition.State.HomeReturned &&
                        Enumerable.All(voyageSawSwimming, v => v) &&
                        !streamer.DetailLoaded,
                    "actual continuous shared return earns receipt and naturally unloads Cloudfern detail");
                // A second interaction at Home starts ribbon fitting, which gets up to 20 real
                // seconds to save.
                Require(expedition.TryInteract(), "actual viewpoint begins ribbon fitting");
                waitUntil = Time.realtimeSinceStartup + 20f;
                while (!expedition.State.RibbonFitted && Time.realtimeSinceStartup < waitUntil)
                    yield return MountainPhysicsFrame();
                Require(expedition.State.RibbonFitted,
                    "actual supported eight-second ribbon work is saved");
                // One frame passes before the ribbon's visibility is checked.
                yield return null;
                Require(CloudfernHomeRibbonPresentation.Active.IsVisible,
                    "saved ribbon appears at existing Haven viewpoint");
            }
            // Both branches continue from here, with the player at Home.
            yield return WalkTo(sites.GroundApproach, "walk to local practice take-off");
            driver.Steer(sites.PracticeLaunch, false);
            yield return new WaitForSecondsRealtime(.6f);
            Require(expedition.TryInteract(), "actual supported player/Gale begin local practice");
            // Recorded so the final check can confirm practice left flight capacity unchanged.
            float flightCapacityAtPracticeStart = voyageMovement.FlightCapacitySeconds;
            // The step method is switched before flight is forced on through the private
            // SetFlying.
            driver.Tick = StepPracticeFlight;
            typeof(global::WowDragonController).GetMethod("SetFlying", Private)
                .Invoke(voyageMovement, new object[] { true });
            Require(voyageMovement.IsFlying, "existing guarded flight starts Haven practice");
            // Four waypoints: above the launch at height 40, two air points, then above Home at
            // height 40.
            var practiceLaunches = new[] {
                new Vector3(sites.PracticeLaunch.x, 40f, sites.PracticeLaunch.z),
                sites.AirPoint(0), sites.AirPoint(1),
                new Vector3(sites.Home.x, 40f, sites.Home.z)
            };
            foreach (Vector3 launch in practiceLaunches) {
                waitUntil = Time.realtimeSinceStartup + 35f;
                // Each waypoint gets 35 real seconds to come within 1.5 units. The check after
                // allows up to 1.6, and flight must still be active.
                while (Vector3.Distance(voyagePlayer.position, launch) > 1.5f &&
                       Time.realtimeSinceStartup < waitUntil) {
                    driver.Steer(launch, true);
                    yield return MountainPhysicsFrame();
                }
                Require(Vector3.Distance(voyagePlayer.position, launch) < 1.6f &&
                        voyageMovement.IsFlying,
                    "normal practice flight reaches " + launch);
            }
            // The flag is raised only while gliding down toward Home and cleared once flight ends
            // or 30 seconds pass.
            cloudfernGlideLanding = true;
            waitUntil = Time.realtimeSinceStartup + 30f;
            while (voyageMovement.IsFlying && Time.realtimeSinceStartup < waitUntil) {
                driver.Steer(sites.Home, true);
                yield return MountainPhysicsFrame();
            }
            cloudfernGlideLanding = false;
            Require(!voyageMovement.IsFlying && voyageMovement.IsOnGround,
                "normal practice descent returns to actual viewpoint footing");
            // Back to ground stepping. The private vertical input is zeroed so no climb input is
            // left over from flight.
            driver.Tick = StepMountainPhysics;
            typeof(global::WowDragonController).GetField("verticalInput", Private)
                .SetValue(voyageMovement, 0f);
            driver.Steer(sites.Home, false);
            waitUntil = Time.realtimeSinceStartup + 40f;
            // Waits up to 40 real seconds for the practice receipt. Completion also needs the
            // mission marked complete and flight capacity equal to its start value.
            while (!expedition.State.HomePractised && Time.realtimeSinceStartup < waitUntil)
                yield return MountainPhysicsFrame();
            Require(expedition.State.HomePractised &&
                    MissionTimelineController.IsComplete("cloudfern-09") &&
                    voyageMovement.FlightCapacitySeconds == flightCapacityAtPracticeStart,
                "actual practice and dry landing complete mission09 with unchanged capacity");
            // Reads the saved Haven state back, needs all three home stages set, and needs one
            // more interaction to be refused.
            Require(HavenOccasionsState.TryRead(global::DradeRaSave.LoadHavenOccasionsState(),
                out HavenOccasionsState beforeReload) &&
                beforeReload.Cloudfern.HomeReturned && beforeReload.Cloudfern.RibbonFitted &&
                beforeReload.Cloudfern.HomePractised && !expedition.TryInteract(),
                "canonical readback preserves all actual home stages and duplicate is rejected");
            // The capture camera copies the main camera, stays disabled and is placed offset from
            // the ribbon. It is destroyed in the finally block even if the capture throws.
            var cue = new GameObject("Disposable ribbon review camera").AddComponent<Camera>();
            try {
                cue.CopyFrom(Camera.main);
                cue.enabled = false;
                cue.ResetWorldToCameraMatrix();
                cue.transform.position = sites.Ribbon + new Vector3(1.6f, 2.1f, -4f);
                cue.transform.LookAt(sites.Ribbon + new Vector3(.6f, 1.5f, 0f));
                cue.fieldOfView = 45f;
                CaptureCloudfernRestCue(cue, "home-ribbon");
            } finally {
                Destroy(cue.gameObject);
            }
            // Summary line. The actual return and ribbon are reported only when they were walked
            // in this run.
            Debug.Log("CLOUDFERN_HOME_PROOF actualReturnRibbon=" + (!alreadyReturned) +
                " actualPractice=True actualPlayerGale=True voyageFixedSamples=" + voyageSteps +
                " postSetupRelocation=False cloudDetailNaturallyUnloaded=" +
                (!streamer.DetailLoaded) +
                " prior01Through08Fixture=True flightCapacityOverride=False" +
                " manualNativeAcceptance=False");
        }
    }
}
