/*
 * Drives a scripted review of the Lagoonveil cave as one coroutine. Command-line flags either hand
 * off to a separate scenario or run the default passage, which works like this: it loads the scene
 * and turns off manual movement and camera scripts. It builds a waypoint route relative to
 * LagoonveilAnchor and waits until the cave's streamer has loaded detail. It then invites Tide and
 * swims the route, checking each stage with Require and logging a pass line at the end. The voyage
 * fields set here (player, movement, friends, followers, previous positions, swim flags) are
 * shared with the class's other voyage helpers, so they must be filled before any leg is
 * travelled.
 */
using System.Collections;
using System.Linq;
using AbstractOcclusion.WebGpuWater;
using DradeRa.Atmosphere;
using DradeRa.Creatures.Dragonettes;
using DradeRa.Environments;
using DradeRa.Missions;
using DradeRa.Water;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace DradeRa.Community
{
    public sealed partial class HavenOccasionsReview : MonoBehaviour
    {
        /// <summary>
        /// Flags are tested in a fixed order and only the first matching branch runs. If both
        /// -lagoonveilHavenVoyageOnly and -lagoonveilInvitationOnly are given, only the haven
        /// voyage runs.
        /// </summary>
        private IEnumerator RunLagoonveilCave()
        {
            string[] args = System.Environment.GetCommandLineArgs();
            if (args.Contains("-lagoonveilHavenVoyageOnly"))
            {
                yield return RunLagoonveilHavenVoyage();
                yield break;
            }
            if (args.Contains("-lagoonveilSaveContextOnly"))
            {
                yield return RunLagoonveilInvitation();
                yield return RunLagoonveilLandingPractice(false);
                yield break;
            }
            if (args.Contains("-lagoonveilNookShoreOnly"))
            {
                yield return RunLagoonveilNook(true);
                yield break;
            }
            if (args.Contains("-lagoonveilGlimmerLessonOnly"))
            {
                yield return RunBamboohushVoyage(HavenFriend.Glimmer, true, 0);
                yield break;
            }
            // One branch serves three flags, with early exits. -lagoonveilLandingPartyOnly stops
            // after landing practice. -lagoonveilFirstEightMissionsOnly stops after the travellers
            // step. Only -lagoonveilAllTenMissionsOnly goes on to the nook and the reloaded scene.
            if (args.Any(a => a == "-lagoonveilFirstEightMissionsOnly" || a == "-lagoonveilAllTenMissionsOnly" || a == "-lagoonveilLandingPartyOnly"))
            {
                yield return RunBamboohushVoyage(HavenFriend.Glimmer, true, 0);
                // Each friend from the Glimmer lesson must accept a HUD selection that dismisses
                // it; any refusal fails Require before the next setup starts.
                foreach (DragonetteRecoveryController friend in voyageFriends)
                    Require(friend.TrySelectFromHud(), "ordinary HUD dismisses lesson company before the next controlled setup");
                yield return RunLagoonveilInvitation();
                yield return RunLagoonveilLandingPractice(false);
                if (args.Contains("-lagoonveilLandingPartyOnly")) yield break;
                yield return RunLagoonveilCluesAndRest();
                yield return RunLagoonveilHiddenLagoon();
                yield return RunLagoonveilTravellersAndReturn();
                if (!args.Contains("-lagoonveilAllTenMissionsOnly")) yield break;
                yield return RunLagoonveilNook(false);
                foreach (DragonetteRecoveryController friend in voyageFriends)
                    Require(friend.TrySelectFromHud(), "ordinary HUD dismisses nook company before remembered journey setup");
                // The scene is loaded again and given ten real seconds before landing practice
                // runs with true.
                yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
                yield return new WaitForSecondsRealtime(10f);
                yield return RunLagoonveilLandingPractice(true);
                yield break;
            }
            if (args.Contains("-lagoonveilHiddenPartyBankOnly"))
            {
                yield return RunBamboohushVoyage(HavenFriend.Glimmer, true, 0);
                foreach (DragonetteRecoveryController friend in voyageFriends)
                    Require(friend.TrySelectFromHud(), "ordinary HUD dismisses lesson company before hidden-bank setup");
                yield return RunLagoonveilBankDiagnostics(true, true, false);
                yield break;
            }
            if (args.Contains("-lagoonveilPartyBankOnly"))
            {
                yield return RunBamboohushVoyage(HavenFriend.Glimmer, true, 0);
                foreach (DragonetteRecoveryController friend in voyageFriends)
                    Require(friend.TrySelectFromHud(), "ordinary HUD dismisses lesson company before scoped bank setup");
                yield return RunLagoonveilBankDiagnostics(true, false, false);
                yield break;
            }
            if (args.Contains("-lagoonveilSecondCluePartyOnly"))
            {
                yield return RunBamboohushVoyage(HavenFriend.Glimmer, true, 0);
                foreach (DragonetteRecoveryController friend in voyageFriends)
                    Require(friend.TrySelectFromHud(), "ordinary HUD dismisses lesson company before second-clue bank setup");
                yield return RunLagoonveilBankDiagnostics(true, false, true);
                yield break;
            }
            if (args.Contains("-lagoonveilBankDiagnosticsOnly"))
            {
                yield return RunLagoonveilBankDiagnostics(false, false, false);
                yield break;
            }
            if (args.Contains("-lagoonveilFirstSixMissionsOnly"))
            {
                yield return RunLagoonveilInvitation();
                yield return RunLagoonveilLandingPractice(false);
                if (args.Contains("-lagoonveilLandingPartyOnly")) yield break;
                yield return RunLagoonveilCluesAndRest();
                yield return RunLagoonveilHiddenLagoon();
                yield break;
            }
            if (args.Contains("-lagoonveilFirstFiveMissionsOnly"))
            {
                yield return RunLagoonveilInvitation();
                yield return RunLagoonveilLandingPractice(false);
                if (args.Contains("-lagoonveilLandingPartyOnly")) yield break;
                yield return RunLagoonveilCluesAndRest();
                yield break;
            }
            if (args.Contains("-lagoonveilLandingPracticeOnly"))
            {
                yield return RunLagoonveilInvitation();
                yield return RunLagoonveilLandingPractice(false);
                yield break;
            }
            if (args.Contains("-lagoonveilInvitationOnly"))
            {
                yield return RunLagoonveilInvitation();
                yield break;
            }

            // The default passage starts here. WaitForSecondsRealtime ignores timeScale, so the
            // ten-second settle still ends even if timeScale is zero before it is reset to 1.
            yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
            yield return new WaitForSecondsRealtime(10f);
            Time.timeScale = 1f;
            HavenOccasionController community = HavenOccasionController.Active;
            HavenJourneyPartyController party = HavenJourneyPartyController.Active;
            // Both the community and party controllers must exist and own the current save, or the
            // review stops here.
            Require(community && community.OwnsCurrentSave && party && party.OwnsCurrentSave, "Lagoonveil scoped passage uses isolated canonical community and party owners");
            FantasyDayNightController.Active.SetTimeOfDay(8f);
            MissionTimelineController timeline = FindFirstObjectByType<MissionTimelineController>();
            // The timeline's private Hide method is called through reflection, using the class's
            // Private binding flags.
            typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(timeline, null);
            foreach (DragonetteSocialActivityController social in FindObjectsByType<DragonetteSocialActivityController>(FindObjectsSortMode.None))
                social.ConfigureAutomation(false, 30f, 0.4f, 12f, 10f);
            voyagePlayer = GameObject.FindGameObjectWithTag("Player").transform;
            voyageMovement = voyagePlayer.GetComponent<WowDragonController>();
            // Input movement is disabled and the body is made kinematic, so Move can place the
            // player without physics or controls acting on it first.
            voyageMovement.enabled = false;
            voyageMovement.cameraTransform = null;
            Rigidbody body = voyagePlayer.GetComponent<Rigidbody>();
            body.isKinematic = true;
            // Every MonoBehaviour on the main camera is disabled except URP's
            // UniversalAdditionalCameraData, which keeps the camera's render settings while
            // stopping its scripts.
            foreach (MonoBehaviour behaviour in Camera.main.GetComponents<MonoBehaviour>())
                if (!(behaviour is UniversalAdditionalCameraData)) behaviour.enabled = false;

            bool naturalShore = args.Contains("-lagoonveilNaturalShoreLandingOnly");
            // Waypoints are written relative to LagoonveilAnchor, all at height 10.25, and shifted
            // into world space by adding the anchor.
            Vector3[] route = new[]
            {
                new Vector3(65f, 10.25f, -10f), new Vector3(58f, 10.25f, -4f), new Vector3(48f, 10.25f, 5f), new Vector3(36f, 10.25f, 17f),
                new Vector3(25f, 10.25f, 33f), new Vector3(15f, 10.25f, 52f), new Vector3(12f, 10.25f, 61f)
            }.Select(p => p + LagoonveilAnchor).ToArray();
            // The shore route replaces the default route. It is a straight line at x 40 whose last
            // three points rise from 10.7 to 12, leading up out of the water.
            if (naturalShore)
            {
                route = new[]
                {
                    new Vector3(40f, 10.25f, -171f), new Vector3(40f, 10.25f, -168f), new Vector3(40f, 10.25f, -165f),
                    new Vector3(40f, 10.7f, -162f), new Vector3(40f, 11.3f, -159f), new Vector3(40f, 12f, -156f)
                }.Select(p => p + LagoonveilAnchor).ToArray();
            }
            bool naturalNetwork = args.Contains("-lagoonveilNaturalNetworkOnly");
            bool naturalArch = args.Contains("-lagoonveilNaturalArchOnly");
            // The network points are appended to whatever route exists at this point. The arch
            // check comes after, so -lagoonveilNaturalArchOnly replaces the route even when the
            // other flags are set.
            if (naturalNetwork)
            {
                route = route.Concat(new[]
                {
                    new Vector3(-10f, 10.25f, 75f), new Vector3(-40f, 10.25f, 74f), new Vector3(-45f, 10.25f, 54f), new Vector3(-53f, 10.25f, 44f),
                    new Vector3(-57f, 10.25f, 37f), new Vector3(-61f, 10.25f, 29f), new Vector3(-64f, 10.25f, 20f), new Vector3(-70f, 10.25f, 12f),
                    new Vector3(-88f, 10.25f, -8f), new Vector3(-101f, 10.25f, -29f)
                }.Select(p => p + LagoonveilAnchor)).ToArray();
            }
            if (naturalArch)
            {
                route = new[]
                {
                    new Vector3(111f, 10.25f, -48f), new Vector3(126f, 10.25f, -40f), new Vector3(141f, 10.25f, -34f), new Vector3(164f, 10.25f, -28f)
                }.Select(p => p + LagoonveilAnchor).ToArray();
            }
            Move(voyagePlayer, route[0]);

            // Single throws unless exactly one streamer sits at LagoonveilAnchor, so a missing or
            // duplicated streamer stops the coroutine.
            IslandSceneStreamer streamer = FindObjectsByType<IslandSceneStreamer>(FindObjectsSortMode.None).Single(s => s.transform.position == LagoonveilAnchor);
            // The wait uses Time.time, which follows timeScale. Whether or not the 45-second limit
            // is reached, the Require below decides the outcome.
            float deadline = Time.time + 45f;
            while ((!streamer.DetailLoaded || streamer.ProxyVisible) && Time.time < deadline) yield return null;
            Require(streamer.DetailLoaded && !streamer.ProxyVisible, "actual approach loads ready cave collision before hiding the distant exterior");
            float sampledDepth = 0f, sampledHeight = 0f;
            // Depth is sampled at route[3]. Every route built above has at least four points, so
            // this index always exists.
            Require(WaterLocalDepthPatch.TrySample(route[3].x, route[3].z, ref sampledDepth, ref sampledHeight), "loaded detailed cave owns the production fine water-depth binding");

            if (args.Contains("-lagoonveilStreamingOnly"))
            {
                yield return VerifyLagoonveilStreaming(streamer);
                yield break;
            }
            if (args.Contains("-lagoonveilReefsOnly"))
            {
                yield return ReviewLagoonveilReefs();
                yield break;
            }
            if (args.Contains("-lagoonveilBankViewsOnly"))
            {
                yield return CapturePartyBankViews(Resources.Load<LagoonveilSites>("LagoonveilSites").Clue(0));
                Require(LagoonveilExpedition.Active.State.CompletedCount == 0, "bank camera views award no mission experiences");
                yield break;
            }
            if (args.Contains("-lagoonveilStoryViewsOnly"))
            {
                yield return CaptureLagoonveilStoryViews();
                yield break;
            }
            if (args.Contains(LagoonveilViewsFlag))
            {
                yield return CaptureLagoonveilOceanViews();
                yield break;
            }
            // Unlike the other capture flags, this one records the ocean views and then continues
            // into the cave voyage.
            if (args.Contains("-lagoonveilCaptureAndCave"))
                yield return CaptureLagoonveilOceanViews();

            // Tide is the only voyage friend, which matches the two-slot swim array below (player
            // plus one friend).
            voyageFriends = new[] { community.FindCommunityFriend(HavenFriend.Tide).GetComponent<DragonetteRecoveryController>() };
            DragonetteRecoveryController tide = voyageFriends[0];
            typeof(DragonetteRecoveryController).GetMethod("CancelTreeTraversal", Private).Invoke(tide, null);
            // The heading is the horizontal direction from route[0] to route[1]. Tide is placed
            // two units behind the player's start along it.
            Vector3 heading = Vector3.ProjectOnPlane(route[1] - route[0], Vector3.up).normalized;
            PrepareConversationFriend(community, HavenFriend.Tide, voyagePlayer, route[0] - heading * 2f);
            Move(voyagePlayer, route[0]);
            // The player is shifted vertically by surface + 0.01 − swimSampleY. For example, with
            // a surface of 10.0 and a sample Y of 9.6, the player moves up by 0.41.
            Require(LocalWaterSurface.TryGetSurfaceAt(route[0], out float surface), "cave mouth uses the actual ocean surface");
            float swimSampleY = (float)typeof(WowDragonController).GetMethod("GetSwimSampleY", Private).Invoke(voyageMovement, null);
            Move(voyagePlayer, voyagePlayer.position + Vector3.up * (surface + 0.01f - swimSampleY));
            voyagePlayer.rotation = Quaternion.LookRotation(heading);
            // Physics is handed back only after the position and rotation are final.
            body.isKinematic = false;
            Require(tide.TrySelectFromHud(), "Tide accepts the production journey invitation");
            // Tide's current position is accepted through a private reflection call after the
            // invitation succeeds, and only then is the component re-enabled.
            typeof(DragonetteRecoveryController).GetMethod("AcceptCurrentPositionAsAuthorizedRelocation", Private).Invoke(tide, null);
            tide.enabled = true;
            // These baselines must be captured after placement: follower teleport revisions,
            // previous positions (player at index 0, then friends), and the physics time.
            voyageFollowers = voyageFriends.Select(f => f.GetComponent<FollowMyLeader>()).ToArray();
            voyageRecoveryRevisions = voyageFollowers.Select(f => f.TeleportRecoveryRevision).ToArray();
            voyagePrevious = voyageFriends.Select(f => f.transform.position).Prepend(voyagePlayer.position).ToArray();
            voyagePreviousPhysicsTime = Time.fixedTime;
            voyageSawSwimming = new bool[2];

            // The loop runs for up to ten seconds, ticking the voyage each physics frame until the
            // player swims at the surface and Tide shares swimming. The third argument is 1 only
            // while the player is swimming below the surface.
            deadline = Time.time + 10f;
            while ((!voyageMovement.IsSwimmingAtSurface || !voyageFollowers[0].IsSharingSwimming) && Time.time < deadline)
            {
                TickBamboohushVoyage(voyagePlayer.position, 0f, voyageMovement.IsSwimming && !voyageMovement.IsSwimmingAtSurface ? 1 : 0);
                yield return MountainPhysicsFrame();
            }
            Require(voyageMovement.IsSwimmingAtSurface && voyageFollowers[0].IsSharingSwimming, "actual cave-mouth water contact supports both player and Tide swimming");

            if (naturalShore)
            {
                // The shore leg starts at route[1] because the player already stands at route[0].
                // It must end dry, with Tide still the one companion.
                yield return TravelBamboohushLeg(route.Skip(1).ToArray(), "natural southern rim landing", 0.5f, null);
                Require(voyageSawSwimming.All(s => s), "both actors reach the native shore through actual swimming");
                yield return RegroupBamboohushVoyage(null);
                Require(!voyageMovement.IsSwimming && party.State.Companions.Count == 1 && tide.IsFollowingPlayer, "native shore supports actual dry landing and retained company");
                Debug.Log("LAGOON_NATURAL_SHORE_LANDING_PASS controlledInitialOffshoreSetup=true continuousProductionSwimmingAndWalking=true dryRegroup=true physicsSamples=" + voyageSteps.ToString());
                yield break;
            }
            if (naturalArch)
            {
                yield return TravelBamboohushLeg(route.Skip(1).ToArray(), "natural sea arch outward", 0.6f, null);
                // The return leg drops the last point and reverses the rest. For the four-point
                // arch route, the outward leg visits points 1, 2, 3 and the return visits 2, 1, 0.
                yield return TravelBamboohushLeg(route.Take(route.Length - 1).Reverse().ToArray(), "natural sea arch return", 0.6f, null);
                Require(voyageSawSwimming.All(s => s) && party.State.Companions.Count == 1 && tide.IsFollowingPlayer, "sea arch retains continuous swimming and invited company in both directions");
                Debug.Log("LAGOON_NATURAL_ARCH_TRAVEL_PASS continuousProductionSwimming=true physicsSamples=" + voyageSteps.ToString());
                yield break;
            }

            yield return TravelBamboohushLeg(route.Skip(1).ToArray(), "Lagoonveil first cave", 0.6f, null);
            Require(voyageSawSwimming.All(s => s), "both actors traverse the real cave by swimming");
            // Skip(3).Take(Length−4) reversed, for the seven-point route, visits points 5, 4, 3.
            // For the seventeen-point network route, it visits points 15 down to 3. Either way the
            // leg ends at route[3].
            yield return TravelBamboohushLeg(route.Skip(3).Take(route.Length - 4).Reverse().ToArray(), "Lagoonveil breathing chamber return", 0.6f, null);
            // The ledge is found by moving sideways from route[3], across the chamber, relative to
            // the horizontal direction from route[2] to route[4].
            Vector3 along = Vector3.ProjectOnPlane(route[4] - route[2], Vector3.up).normalized;
            // The constants give about 13 × 0.988 + 8 × 0.985 ≈ 20.72.
            float chamberWidth = 13f * (1f + 0.065f * Mathf.Sin(6.1f)) + 8f * Mathf.Exp(-Mathf.Pow(0.12500007f, 2f));
            // Cross(along, up) points to the left of along, and the factor is negative. The ledge
            // therefore sits about 0.76 × 20.72 ≈ 15.75 units to the right of route[3].
            Vector3 ledge = route[3] + Vector3.Cross(along, Vector3.up) * (-0.76f * chamberWidth);
            yield return TravelBamboohushLeg(new[] { ledge }, "Lagoonveil integral dry breathing ledge", 0.4f, null);
            yield return RegroupBamboohushVoyage(null);
            // After the dry regroup, the party must still hold exactly one companion, with Tide
            // following the player.
            Require(party.State.Companions.Count == 1 && tide.IsFollowingPlayer, "continuous swimming and dry regrouping retain Tide's invitation");
            // The pass line reports whether the wet network was included and the number of physics
            // samples counted by the voyage helpers.
            Debug.Log("LAGOONVEIL_CAVE_VOYAGE_PROOF fullWetNetwork=" + naturalNetwork.ToString() + " controlledInitialPlacement=True continuousCaveAndDryExit=True manualInput=False fullHavenVoyage=False physicsSamples=" + voyageSteps.ToString());
        }
    }
}
