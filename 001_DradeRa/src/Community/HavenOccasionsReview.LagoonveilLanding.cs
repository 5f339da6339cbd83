/*
 * Runs a scripted, input-free play-through of the Lagoonveil landing as a coroutine and fails
 * through Require at the first check that does not hold. It freezes player control and camera
 * behaviours, places the player offshore at the route start, and waits for the island's detailed
 * scene to stream in. It then prepares Tide, plus Glimmer when a command-line flag asks for it,
 * snaps the player onto the water and resets the shared voyage fields. For each mission step it
 * offers the mission, stages the company, travels the physical route and waits for the expedition
 * to count the completion. It ends by reading the saved record back and logging a summary line.
 */
using DradeRa.Creatures.Dragonettes;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace DradeRa.Community
{
    public sealed partial class HavenOccasionsReview : MonoBehaviour
    {
        private IEnumerator RunLagoonveilLandingPractice(bool rememberedOnly)
        {
            HavenOccasionController haven = HavenOccasionController.Active;
            LagoonveilExpedition expedition = LagoonveilExpedition.Active;
            LagoonveilSites routes = Resources.Load<LagoonveilSites>("LagoonveilSites");
            // Precondition on earned progress: remembered mode expects nine completed experiences,
            // the normal landing expects exactly one. This matches the step loop below, which runs
            // step 9 only or steps 1 and 2.
            Require(expedition.State.CompletedCount == (rememberedOnly ? 9 : 1),
                rememberedOnly ? "remembered journey retains nine actually earned experiences"
                               : "landing starts after the actually earned invitation");
            var timeline = FindFirstObjectByType<Missions.MissionTimelineController>();
            // The private Hide method is reached by reflection with the class's Private binding
            // flags; timeScale is then forced to 1 so the physics-driven waits below advance.
            typeof(Missions.MissionTimelineController).GetMethod("Hide", Private).Invoke(timeline, null);
            Time.timeScale = 1f;
            voyagePlayer = GameObject.FindGameObjectWithTag("Player").transform;
            voyageMovement = voyagePlayer.GetComponent<WowDragonController>();
            // Player input is switched off and its camera reference cleared so only the scripted
            // moves steer the dragon.
            voyageMovement.enabled = false;
            voyageMovement.cameraTransform = null;
            var body = voyagePlayer.GetComponent<Rigidbody>();
            // Kinematic while the player is teleported, so Move calls are not disturbed by physics
            // until the body is released after placement.
            body.isKinematic = true;
            // Every camera behaviour except the URP camera data is disabled, so render settings
            // stay but nothing else drives the camera.
            foreach (var behaviour in Camera.main.GetComponents<MonoBehaviour>())
                if (!(behaviour is UniversalAdditionalCameraData)) behaviour.enabled = false;
            foreach (var activity in FindObjectsByType<DragonetteSocialActivityController>(FindObjectsSortMode.None))
                activity.ConfigureAutomation(false, 30f, .4f, 12f, 10f);
            LagoonveilExperience experience = rememberedOnly ? LagoonveilExperience.RememberedRest : LagoonveilExperience.Landing;
            var route = routes.For(experience);
            // The first point of the chosen route is the controlled offshore start used for all
            // placement below.
            Vector3 offshore = route.points[0];
            if (rememberedOnly)
                Require(PlanarDistance(routes.Point(9), routes.Point(5)) < .01f &&
                        PlanarDistance(route.points.Last(), routes.Point(5)) < .01f,
                    "remembered physical route and shared rest target the actual hidden lagoon ledge");
            Move(voyagePlayer, offshore);
            // Single throws unless exactly one streamer sits at the anchor position.
            var stream = FindObjectsByType<DradeRa.Environments.IslandSceneStreamer>(FindObjectsSortMode.None).Single(s => s.transform.position == LagoonveilAnchor);
            // A 45 second real-time limit, unaffected by timeScale; on timeout the loop only
            // breaks, and the Require below reports the failure.
            float approachDeadline = Time.realtimeSinceStartup + 45f;
            while (!stream.DetailLoaded || stream.ProxyVisible)
            {
                if (Time.realtimeSinceStartup >= approachDeadline) break;
                yield return null;
            }
            Require(stream.DetailLoaded && !stream.ProxyVisible, "production approach loads ready detail before landing");
            var tide = haven.FindCommunityFriend(HavenFriend.Tide).GetComponent<DragonetteRecoveryController>();
            typeof(DragonetteRecoveryController).GetMethod("CancelTreeTraversal", Private).Invoke(tide, null);
            // Horizontal direction from the first to the second route point; the companions are
            // placed behind the player along it.
            Vector3 landingFacing = Vector3.ProjectOnPlane(route.points[1] - offshore, Vector3.up).normalized;
            // Tide is placed 2 m behind the offshore start, and the player is put back on the
            // exact start point afterwards.
            PrepareConversationFriend(haven, HavenFriend.Tide, voyagePlayer, offshore - landingFacing * 2f);
            Move(voyagePlayer, offshore);
            // Glimmer joins only when one of these three command-line flags is present; otherwise
            // glimmer stays null and the party is Tide alone.
            bool loadGlimmer = System.Environment.GetCommandLineArgs().Any(a =>
                a == "-lagoonveilFirstEightMissionsOnly" ||
                a == "-lagoonveilAllTenMissionsOnly" ||
                a == "-lagoonveilLandingPartyOnly");
            DragonetteRecoveryController glimmer = null;
            if (loadGlimmer)
            {
                glimmer = haven.FindCommunityFriend(HavenFriend.Glimmer).GetComponent<DragonetteRecoveryController>();
                Require(DradeRaSave.HasLearnedCommunitySwimming(3),
                    "Glimmer's actually earned shore lesson is retained before island setup");
                typeof(DragonetteRecoveryController).GetMethod("CancelTreeTraversal", Private).Invoke(glimmer, null);
                // Cross(up, facing) is a horizontal sideways vector; for a facing of +Z it is +X,
                // so Glimmer stands 2 m back and 1.5 m to one side of Tide's spot.
                PrepareConversationFriend(haven, HavenFriend.Glimmer, voyagePlayer, offshore - landingFacing * 2f +
                    Vector3.Cross(Vector3.up, landingFacing) * 1.5f);
                Move(voyagePlayer, offshore);
            }
            Require(Water.LocalWaterSurface.TryGetSurfaceAt(offshore, out float surface), "controlled offshore start has actual ocean contact");
            // The controller's private swim sample height is read so the player can be shifted
            // vertically until that sample sits 1 cm above the water surface. For example, a
            // surface at 0 and a sample at -0.3 gives a lift of 0.31.
            float currentSample = (float)typeof(WowDragonController).GetMethod("GetSwimSampleY", Private).Invoke(voyageMovement, null);
            Move(voyagePlayer, voyagePlayer.position + Vector3.up * (surface + .01f - currentSample));
            voyagePlayer.rotation = Quaternion.LookRotation(landingFacing);
            // Physics is released only after position and rotation are final.
            body.isKinematic = false;
            Require(tide.TrySelectFromHud(), "Tide accepts the production journey invitation for landing");
            // After selection, each companion's current position is accepted as an authorized
            // relocation and the companion is re-enabled.
            typeof(DragonetteRecoveryController).GetMethod("AcceptCurrentPositionAsAuthorizedRelocation", Private).Invoke(tide, null);
            tide.enabled = true;
            if (glimmer)
            {
                Require(glimmer.TrySelectFromHud(), "Glimmer joins through the ordinary journey invitation");
                typeof(DragonetteRecoveryController).GetMethod("AcceptCurrentPositionAsAuthorizedRelocation", Private).Invoke(glimmer, null);
                glimmer.enabled = true;
            }
            voyageFriends = glimmer
                ? new[] { tide, glimmer }
                : new[] { tide };
            voyageFollowers = voyageFriends.Select(f => f.GetComponent<FollowMyLeader>()).ToArray();
            voyageRecoveryRevisions = voyageFollowers.Select(f => f.TeleportRecoveryRevision).ToArray();
            // The player's position is prepended, so index 0 of the previous-position and
            // saw-swimming arrays is the player and index i+1 is friend i.
            voyagePrevious = voyageFriends.Select(f => f.transform.position).Prepend(voyagePlayer.position).ToArray();
            voyagePreviousPhysicsTime = Time.fixedTime;
            voyageSawSwimming = new bool[voyageFriends.Length + 1];
            voyageSteps = 0;
            typeof(Missions.MissionTimelineController).GetMethod("Hide", Private).Invoke(timeline, null);
            Time.timeScale = 1f;
            // This wait uses scaled time, 10 seconds, ticking the voyage with a last argument of 1
            // only while the player swims below the surface.
            float readinessDeadline = Time.time + 10f;
            while (!voyageMovement.IsSwimmingAtSurface || voyageFollowers.Any(f => !f.IsSharingSwimming))
            {
                if (Time.time >= readinessDeadline) break;
                TickBamboohushVoyage(voyagePlayer.position, 0f, (voyageMovement.IsSwimming && !voyageMovement.IsSwimmingAtSurface) ? 1f : 0f);
                yield return MountainPhysicsFrame();
            }
            Require(voyageMovement.IsSwimmingAtSurface && voyageFollowers.All(f => f.IsSharingSwimming),
                "all invited actors naturally swim at the offshore route start");
            // The normal landing runs steps 1 and 2; remembered mode runs step 9 alone. Messages
            // show step+1 as the mission number.
            for (int step = rememberedOnly ? 9 : 1; step <= (rememberedOnly ? 9 : 2); step++)
            {
                var expeditionMoment = LagoonveilMissions.Order[step];
                Require(timeline.OfferMission(expeditionMoment), "journal offers physical mission " + (step + 1));
                typeof(Missions.MissionTimelineController).GetMethod("PrimaryAction", Private).Invoke(timeline, null);
                typeof(Missions.MissionTimelineController).GetMethod("Hide", Private).Invoke(timeline, null);
                Time.timeScale = 1f;
                Require(Missions.MissionTimelineController.IsTracked(LagoonveilMissions.Order[step]), "journal tracks physical mission " + (step + 1));
                // The journal gets up to 2 real seconds to release context input before the
                // Require below checks it.
                float settledUntil = Time.realtimeSinceStartup + 2f;
                while (Missions.MissionTimelineController.BlocksContextInput && Time.realtimeSinceStartup < settledUntil)
                {
                    TickBamboohushVoyage(voyagePlayer.position, 0f, 0f);
                    yield return MountainPhysicsFrame();
                }
                Require(!Missions.MissionTimelineController.BlocksContextInput, "journal releases context input after closing");
                // The step number is cast to the experience enum to pick that step's route. The
                // company is staged 0.75 m past its first point, facing along the first segment.
                var nextRoute = routes.For((LagoonveilExperience)step);
                Vector3 routeEnd = nextRoute.points[0];
                Vector3 stagingFacing = Vector3.ProjectOnPlane(nextRoute.points[1] - routeEnd, Vector3.up).normalized;
                yield return TravelBamboohushLeg(
                    new[] { routeEnd + stagingFacing * .75f },
                    "Lagoonveil route-start company staging", .15f);
                // For up to 20 scaled seconds the expedition is polled each physics frame until
                // TryInteract starts the tracked route.
                float compassDeadline = Time.time + 20f;
                bool trackedJumpStarted = false;
                while (Time.time < compassDeadline)
                {
                    TickBamboohushVoyage(voyagePlayer.position, 0f, 0f);
                    yield return MountainPhysicsFrame();
                    trackedJumpStarted = expedition.TryInteract();
                    if (trackedJumpStarted) break;
                }
                Require(trackedJumpStarted, "live company naturally arrives and begins physical route " + (step + 1));
                // The expedition's private route object is captured so later checks can compare it
                // by reference.
                var priorRoute = typeof(LagoonveilExpedition).GetField("route", Private).GetValue(expedition);
                // With this flag the coroutine ends after the save-context check and skips the
                // rest of the route.
                if (System.Environment.GetCommandLineArgs().Contains("-lagoonveilSaveContextOnly"))
                {
                    yield return VerifySaveContextIsolation(haven, expedition, priorRoute, tide);
                    yield break;
                }
                // Opening the journal must set timeScale to 0 after one frame while leaving the
                // same route object in place.
                timeline.OpenMissionJournal();
                yield return null;
                Require(Time.timeScale == 0f && priorRoute == typeof(LagoonveilExpedition).GetField("route", Private).GetValue(expedition),
                    "opening journal pauses without abandoning the physical route");
                typeof(Missions.MissionTimelineController).GetMethod("Hide", Private).Invoke(timeline, null);
                Time.timeScale = 1f;
                // This wait has no deadline; it continues until the journal releases context
                // input.
                while (Missions.MissionTimelineController.BlocksContextInput)
                {
                    TickBamboohushVoyage(voyagePlayer.position, 0f, 0f);
                    yield return MountainPhysicsFrame();
                }
                Require(priorRoute == typeof(LagoonveilExpedition).GetField("route", Private).GetValue(expedition),
                    "closing journal preserves the same route through its input guard");
                // No company recorder is used, so null is passed to the travel and regroup calls.
                Action recordCompany = null;
                route = routes.For((LagoonveilExperience)step);
                // The first point is skipped because the company was already staged there.
                yield return TravelBamboohushLeg(route.points.Skip(1).ToArray(), "Lagoonveil mission " + (step + 1), .35f, recordCompany);
                Vector3 landingEnd = route.points[route.points.Length - 1];
                // A final leg carries the company 2 m beyond the landing end, along the direction
                // of the last route segment.
                Vector3 clearanceFacing = Vector3.ProjectOnPlane(landingEnd - route.points[route.points.Length - 2], Vector3.up).normalized;
                yield return TravelBamboohushLeg(new[] { landingEnd + clearanceFacing * 2f }, "Lagoonveil dry landing clearance", .2f, recordCompany);
                // Hide is called only if a modal is still open; timeScale is reset either way.
                if (Missions.MissionTimelineController.IsModalOpen)
                    typeof(Missions.MissionTimelineController).GetMethod("Hide", Private).Invoke(timeline, null);
                Time.timeScale = 1f;
                yield return RegroupBamboohushVoyage(recordCompany);
                // Remembered mode needs one more interaction to begin the shared rest before
                // completion can be counted.
                if (rememberedOnly)
                    Require(expedition.TryInteract(), "actual remembered journey ends in a sustained dry shared rest");
                // For up to 15 scaled seconds, the loop waits for the completed count to move past
                // the current step. The Require then demands exactly step+1.
                float completeUntil = Time.time + 15f;
                while (expedition.State.CompletedCount <= step && Time.time < completeUntil)
                {
                    TickBamboohushVoyage(voyagePlayer.position, 0f, 0f);
                    yield return MountainPhysicsFrame();
                }
                Require(expedition.State.CompletedCount == step + 1 && Missions.MissionTimelineController.IsComplete(LagoonveilMissions.Order[step]),
                    "actual ordered movement and dry company earn physical mission " + (step + 1));
                typeof(Missions.MissionTimelineController).GetMethod("Hide", Private).Invoke(timeline, null);
                Time.timeScale = 1f;
            }
            // Every tracked actor, the player and each companion including Glimmer when present,
            // must have been seen swimming at least once.
            Require(voyageSawSwimming.All(v => v), "player and Tide both used actual water traversal");
            // The saved record must read back 10 completions in remembered mode or 3 otherwise.
            Require(HavenOccasionsState.TryRead(DradeRaSave.LoadHavenOccasionsState(), out var saved) && saved.Lagoonveil.CompletedCount == (rememberedOnly ? 10 : 3),
                rememberedOnly ? "all ten actual experiences survive saved-record readback"
                               : "invitation, landing and practice survive the actual saved record");
            // Summary log line; physicsSamples reports the voyage step counter reset above.
            Debug.Log("LAGOONVEIL_LANDING_PRACTICE_PROOF controlledOffshoreSetup=True subsequentContinuousMovement=True actualMissionOwner=True fullHavenVoyage=False manualInput=False physicsSamples=" + voyageSteps);
        }
    }
}
