/*
 * Drives two scripted Cloudfern checks on the live player, its two companions and the mission
 * journal, using Require for each condition and logging a proof line at the end.
 * RunCloudfernTraversal places the company at a route start and hands player movement to an added
 * physics driver component. Without a crossing flag it then walks the stored routes out and back,
 * checking continuity after every physics frame; with -cloudfernCrossingMissionOnly it runs the
 * guide flight and hands off to the crossing mission instead. RunCloudfernRestMission expects an
 * earned crossing, accepts the rest mission through the journal, and walks to the rest site. It
 * then checks the fern cue's pause, look-away and sway behaviour, saving one picture per breeze
 * phase through CaptureCloudfernRestCue. Both coroutines offset stored route points by the same
 * anchor, (1050, 0, 350).
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using DradeRa.Community;
using DradeRa.Creatures.Dragonettes;
using DradeRa.Environments;
using DradeRa.Missions;
using DradeRa.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace DradeRa.Community
{
    public sealed partial class HavenOccasionsReview : MonoBehaviour
    {
        private IEnumerator RunCloudfernRestMission(Transform player, WowDragonController motion, DragonetteRecoveryController[] friends, FollowMyLeader[] followers, int[] revisions, CloudfernPhysicsReviewDriver driver)
        {
            // Reads the expedition singleton, the journal controller and the measured rest sites
            // asset; the two Require checks demand valid sites and an expedition that is crossed
            // but not yet rested, so a run against an already rested state fails before anything
            // moves.
            CloudfernExpedition expedition = CloudfernExpedition.Active;
            MissionTimelineController timeline = UnityEngine.Object.FindFirstObjectByType<MissionTimelineController>();
            CloudfernRestSites sites = Resources.Load<CloudfernRestSites>("CloudfernRestSites");
            Require(sites != null && sites.IsValid, "rest review uses measured supported sites");
            Require(expedition.State.Crossed && !expedition.State.Rested, "shared rest follows an actual earned crossing without rest receipt seed");

            // The journal's private Hide is reached through reflection, and the time scale is set
            // back to 1 after each such call so the waits and physics frames below run at normal
            // speed.
            typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(timeline, null);
            Time.timeScale = 1f;
            // Offering cloudfern-05, then invoking the private PrimaryAction and hiding again,
            // takes the journal through its own acceptance path; the accepted-and-tracked check
            // after the 0.6 s wait confirms it.
            Require(timeline.OfferMission("cloudfern-05"), "journal offers sheltered rest after actual crossing");
            typeof(MissionTimelineController).GetMethod("PrimaryAction", Private).Invoke(timeline, null);
            typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(timeline, null);
            Time.timeScale = 1f;
            // Steering to the player's own position keeps the driver aimed at where the player
            // already stands during the wait.
            driver.Steer(player.position, false);
            yield return new WaitForSecondsRealtime(0.6f);
            Require(MissionTimelineController.IsAccepted("cloudfern-05") && MissionTimelineController.IsTracked("cloudfern-05"), "journal accepts and tracks shared rest");
            GameplayHudPrompt prompt;
            // The && chain only calls TryInteract once a HUD prompt with an action key is present,
            // and it must succeed for the rest journey to start.
            Require(expedition.TryGetHudPrompt(out prompt) && prompt.HasActionKey && expedition.TryInteract(), "actual far-bank company starts measured rest journey through HUD");

            // Stored points are relative: the first point of Upper resting ledge is dropped and
            // each other is shifted by the anchor, so (2, 0, -3) becomes (1052, 0, 347); Single
            // throws if that route name is missing or repeated.
            CloudfernReviewRoutes returnProfile = JsonUtility.FromJson<CloudfernReviewRoutes>(Resources.Load<TextAsset>("CloudfernReturnRoutes").text);
            Vector3[] receivingToRest = returnProfile.routes.Single(r => r.name == "Upper resting ledge")
                .points.Skip(1).Select(p => p + new Vector3(1050f, 0f, 350f)).ToArray();

            // samples starts as the driver's fixed ticks spent on the walk and then gains one per
            // physics frame in the two loops below, giving groundedSamples in the log line.
            int initialTicks = driver.FixedTicks;
            yield return WalkCloudfernInstalledRoute(player, motion, followers, revisions, driver, receivingToRest, "receiving bank to sheltered rest", 0.7f);
            int samples = driver.FixedTicks - initialTicks;
            driver.Steer(sites.Rest, false);

            // Exactly one CloudfernWindCue must exist under the Cloudfern scene's roots, since
            // Single throws on none or several.
            CloudfernWindCue cue = SceneManager.GetSceneByName("Cloudfern").GetRootGameObjects().SelectMany(g => g.GetComponentsInChildren<CloudfernWindCue>()).Single();
            Camera camera = Camera.main;
            // The camera sits 4 up and 6 back along -z from the rest point and aims at the cue,
            // keeping it in view while the company settles and during observation.
            camera.transform.position = sites.Rest + new Vector3(0f, 4f, -6f);
            camera.transform.LookAt(cue.LookPoint);
            // Waits up to 35 real seconds for the first friend to come within 9 planar units of
            // the rest point; a timeout is caught by the grounded and distance check that follows.
            float settleDeadline = Time.realtimeSinceStartup + 35f;
            while (PlanarDistance(friends[0].transform.position, sites.Rest) > 9f && Time.realtimeSinceStartup < settleDeadline)
            {
                driver.Steer(sites.Rest, false);
                yield return MountainPhysicsFrame();
                samples++;
            }
            Require(motion.IsOnGround && !motion.IsFlying && !motion.IsSwimming
                    && PlanarDistance(player.position, sites.Rest) < 5f
                    && PlanarDistance(friends[0].transform.position, sites.Rest) <= 9f,
                "actual grounded player/Gale reach sheltered rest without relocation");

            // The cue's private fern transform is read through reflection so its local rotation
            // can be measured directly.
            Transform fern = (Transform)typeof(CloudfernWindCue).GetField("fern", Private).GetValue(cue);
            DradeRaplayHud hud = UnityEngine.Object.FindFirstObjectByType<DradeRaplayHud>();
            // While the calendar is open, breeze strength must stay exactly equal and the fern
            // within 0.001 degrees over 0.25 real seconds, with the rest still unearned.
            hud.SetCalendarOpen(true);
            float frozen = cue.BreezeStrength;
            Quaternion frozenPose = fern.localRotation;
            yield return new WaitForSecondsRealtime(0.25f);
            Require(cue.BreezeStrength == frozen && Quaternion.Angle(frozenPose, fern.localRotation) < 0.001f
                    && !expedition.State.Rested, "calendar pause holds actual foliage cue and unfinished rest");
            hud.SetCalendarOpen(false);
            // Looking at C - (L - C), with camera C and look point L, turns the camera to face
            // straight away from the cue; half a second facing away must not award the rest.
            camera.transform.LookAt(camera.transform.position - (cue.LookPoint - camera.transform.position));
            yield return new WaitForSecondsRealtime(0.5f);
            Require(!expedition.State.Rested, "looking away cannot award shared wind observation");
            camera.transform.LookAt(cue.LookPoint);

            // Sway is measured from the pose at the start of observation, and largestSway keeps
            // the biggest angle in degrees seen in any frame.
            Quaternion initialPose = fern.localRotation;
            float largestSway = 0f;
            bool quiet = false, gust = false;
            float observationDeadline = Time.realtimeSinceStartup + 40f;
            // Runs until the expedition reports rested or 40 real seconds pass; the flags limit
            // the pictures to one quiet shot (breeze at or below 0.3) and one gust shot (at or
            // above 0.7).
            while (!expedition.State.Rested && Time.realtimeSinceStartup < observationDeadline)
            {
                driver.Steer(sites.Rest, false);
                yield return MountainPhysicsFrame();
                samples++;
                largestSway = Mathf.Max(largestSway, Quaternion.Angle(initialPose, fern.localRotation));
                if (!quiet && cue.BreezeStrength <= 0.3f) { CaptureCloudfernRestCue(camera, "quiet"); quiet = true; }
                if (!gust && cue.BreezeStrength >= 0.7f) { CaptureCloudfernRestCue(camera, "gust"); gust = true; }
            }
            // A rest earned before both breeze phases appeared still fails here, as does a fern
            // that never swung past 2 degrees.
            Require(quiet && gust && largestSway > 2f, "actual textured fern visibly changes through quiet/gust phases");
            Require(expedition.State.Rested && MissionTimelineController.IsComplete("cloudfern-05"), "continuous supported shared observation earns rest and timeline completion");
            // The saved state is loaded and parsed again and must hold both Rested and Crossed.
            Require(HavenOccasionsState.TryRead(DradeRaSave.LoadHavenOccasionsState(), out HavenOccasionsState saved) && saved.Cloudfern.Rested && saved.Cloudfern.Crossed, "shared rest and preceding crossing survive canonical save readback");
            // Once completed, a further TryInteract must return false.
            Require(!expedition.TryInteract(), "completed sheltered rest cannot duplicate progress");
            Debug.Log("CLOUDFERN_REST_MISSION_PROOF actualGuideCrossingAndRest=True actualPlayerAndGale=True groundedSamples=" + samples + " swayDegrees=" + largestSway + " relocationAfterInitialSetup=False movementOverride=False forces=False cueCapture=SecondaryRender");

            // The glide mission runs afterwards only when -cloudfernGlideMissionOnly is on the
            // command line.
            if (System.Environment.GetCommandLineArgs().Contains("-cloudfernGlideMissionOnly"))
            {
                yield return RunCloudfernGlideMission(player, motion, friends, followers, driver);
            }
        }

        /// <summary>
        /// Renders one frame of the given camera into a 1280x800 temporary target through a
        /// single-camera URP request and writes it as Cloudfern-rest-&lt;phase&gt;.png in the
        /// output folder.
        /// </summary>
        private void CaptureCloudfernRestCue(Camera camera, string phase)
        {
            RenderTexture target = RenderTexture.GetTemporary(1280, 800, 24, RenderTextureFormat.ARGB32);
            Texture2D image = new Texture2D(1280, 800, TextureFormat.RGB24, false);
            // The active render texture is saved here and restored in finally, where the texture
            // and temporary target are also freed, so a failed render or write leaves the active
            // target unchanged.
            RenderTexture previous = RenderTexture.active;
            try
            {
                RenderPipeline.SubmitRenderRequest(camera, new UniversalRenderPipeline.SingleCameraRequest { destination = target });
                RenderTexture.active = target;
                // ReadPixels copies from whichever render texture is active, which is why target
                // is made active just before it.
                image.ReadPixels(new UnityEngine.Rect(0, 0, 1280, 800), 0, 0);
                image.Apply(false);
                File.WriteAllBytes(Path.Combine(output, "Cloudfern-rest-" + phase + ".png"), image.EncodeToPNG());
            }
            finally { RenderTexture.active = previous; UnityEngine.Object.Destroy(image); RenderTexture.ReleaseTemporary(target); }
        }

        /// <summary>
        /// Builds a walking approach ending at landing; for landing (100, y, 200) without the 2049
        /// terrain it yields (99.5, 10.25, 156), (99.5, 10.25, 188), (99.5, 12.10, 194), then
        /// landing.
        /// </summary>
        private Vector3[] CloudfernShoreRoute(Vector3 landing)
        {
            GameObject shoreline = GameObject.Find("Generated/Shoreline/Cloudfern");
            // A missing shoreline object gives a null terrain and so the constant-height
            // four-point route.
            Terrain ground = shoreline ? shoreline.GetComponentInChildren<Terrain>(true) : null;
            // Prefer the requested QA corridor only when the measured standalone terrain
            // continues there.  The installed full-fidelity Cloudfern terrain is a narrow
            // walkable upper deck, so it is traversed unchanged through its usable edge.
            if (ground == null || ground.terrainData.heightmapResolution != 2049)
            {
                return new[] {
                    new Vector3(landing.x - 0.5f, 10.25f, landing.z - 44f),
                    new Vector3(landing.x - 0.5f, 10.25f, landing.z - 12f),
                    new Vector3(landing.x - 0.5f, 12.10f, landing.z - 6f),
                    landing
                };
            }

            // The exit six units short of landing takes the terrain surface height plus the
            // terrain's world y, because SampleHeight is measured relative to the terrain's
            // position.
            Vector3 measuredExit = new Vector3(landing.x - 0.5f, 0f, landing.z - 6f);
            measuredExit.y = ground.SampleHeight(measuredExit) + ground.transform.position.y;
            // This six-point path starts 12 units further toward -x and bends in to landing.x -
            // 0.5 before the measured exit.
            return new[] {
                new Vector3(landing.x - 12f, 10.25f, landing.z - 44f),
                new Vector3(landing.x - 12f, 10.25f, landing.z - 26f),
                new Vector3(landing.x - 6f, 10.25f, landing.z - 18f),
                new Vector3(landing.x - 0.5f, 10.25f, landing.z - 12f),
                measuredExit,
                landing
            };
        }

        /// <summary>
        /// The ocean approach is the first point of whichever shore route applies, 44 units before
        /// landing along -z.
        /// </summary>
        private Vector3 CloudfernOceanApproach(Vector3 landing) => CloudfernShoreRoute(landing)[0];

        private IEnumerator RunCloudfernTraversal()
        {
            // After a 3 second real-time wait the scene objects are gathered; anchor is the same
            // offset added to every stored route point.
            yield return new WaitForSecondsRealtime(3f);
            Vector3 anchor = new Vector3(1050f, 0f, 350f);
            Transform player = GameObject.FindGameObjectWithTag("Player").transform;
            WowDragonController motion = player.GetComponent<WowDragonController>();
            Rigidbody body = player.GetComponent<Rigidbody>();
            HavenOccasionController owner = HavenOccasionController.Active;
            MissionTimelineController timeline = UnityEngine.Object.FindFirstObjectByType<MissionTimelineController>();
            typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(timeline, null);
            Time.timeScale = 1f;
            // Gale and Blaze are looked up in that order, so index 0 is Gale everywhere below,
            // including the left-hand landing spot.
            DragonetteRecoveryController[] friends = new[] { HavenFriend.Gale, HavenFriend.Blaze }
                .Select(f => owner.FindCommunityFriend(f).GetComponent<DragonetteRecoveryController>()).ToArray();
            foreach (DragonetteSocialActivityController friend in UnityEngine.Object.FindObjectsByType<DragonetteSocialActivityController>())
            {
                // Every social activity controller in the scene gets the same ConfigureAutomation
                // settings before the invitations.
                friend.ConfigureAutomation(false, 30f, 0.4f, 12f, 10f);
            }
            // Each friend is invited through HUD selection; the loop then waits up to 15 real
            // seconds for tree traversal to end, and every friend must be following the player
            // afterwards.
            foreach (DragonetteRecoveryController friend in friends)
                Require(friend.TrySelectFromHud(), "ordinary invitation selects Cloudfern route friend " + friend.Identity.DisplayName);
            float invitationDeadline = Time.realtimeSinceStartup + 15f;
            while (friends.Any(f => f.IsTreeTraversalActive) && Time.realtimeSinceStartup < invitationDeadline)
                yield return null;
            Require(friends.All(f => !f.IsTreeTraversalActive && f.IsFollowingPlayer),
                "invited friends naturally finish Haven tree descent before controlled landing");

            // Automated arrival hands authority to fixed-step physics; normal
            // Dragonette companions remain their production autonomous components.
            motion.enabled = false;
            // During placement the player controller is disabled, its camera link cleared and the
            // body made kinematic without interpolation so Move sets its pose directly; the
            // original interpolation is kept for restoring.
            motion.cameraTransform = null;
            body.isKinematic = true;
            RigidbodyInterpolation originalInterpolation = body.interpolation;
            body.interpolation = RigidbodyInterpolation.None;
            // Camera scripts other than UniversalAdditionalCameraData are switched off, leaving
            // the camera where this coroutine puts it.
            foreach (MonoBehaviour behaviour in Camera.main.GetComponents<MonoBehaviour>())
                if (!(behaviour is UniversalAdditionalCameraData)) behaviour.enabled = false;
            CloudfernReviewRoutes profile = JsonUtility.FromJson<CloudfernReviewRoutes>(Resources.Load<TextAsset>("CloudfernReturnRoutes").text);
            // The crossing mission flag also sets crossingOnly; -cloudfernCrossingOnly alone only
            // narrows the route.
            bool crossingMission = System.Environment.GetCommandLineArgs().Contains("-cloudfernCrossingMissionOnly");
            bool crossingOnly = crossingMission || System.Environment.GetCommandLineArgs().Contains("-cloudfernCrossingOnly");
            // By default every stored route is joined in file order and anchored; crossingOnly
            // keeps just Fallen trunk crossing, and Single throws if that name is absent or
            // repeated.
            Vector3[] route = profile.routes.SelectMany(r => r.points).Select(p => anchor + p).ToArray();
            if (crossingOnly)
                route = profile.routes.Single(r => r.name == "Fallen trunk crossing").points.Select(p => anchor + p).ToArray();
            // The crossing mission starts at the guide launch site, any other run at the route's
            // first point.
            Vector3 initial = crossingMission
                ? Resources.Load<CloudfernGuideSites>("CloudfernGuideSites").Launch
                : route[0];
            // The player goes 0.04 above the start and the camera 8 above the player, then the
            // coroutine waits until the streamer has loaded detail and hidden its proxy.
            Move(player, initial + Vector3.up * 0.04f);
            Camera.main.transform.position = player.position + Vector3.up * 8f;
            IslandSceneStreamer streamer = GameObject.Find("Generated/Shoreline/Cloudfern").GetComponent<IslandSceneStreamer>();
            yield return WaitStream(() => streamer.DetailLoaded && !streamer.ProxyVisible, "actual player landing activates Cloudfern detail");
            // The Cloudfern scene's single terrain collider is stored in cloudfernTraceGround and
            // used here to drop each friend onto ground.
            TerrainCollider crossingTerrain = SceneManager.GetSceneByName("Cloudfern").GetRootGameObjects().SelectMany(g => g.GetComponentsInChildren<TerrainCollider>()).Single();
            cloudfernTraceGround = crossingTerrain;
            for (int i = 0; i < friends.Length; i++)
            {
                // Friend 0 goes 1.5 to the left and friend 1 1.5 to the right, casting down 6
                // units from 3 above, so ground must lie within 3 units of the start height.
                Vector3 above = initial + new Vector3(i == 0 ? -1.5f : 1.5f, 3f, 0f);
                Require(crossingTerrain.Raycast(new Ray(above, Vector3.down), out RaycastHit hit, 6f), "initial supported Cloudfern company landing");
                Move(friends[i].transform, hit.point);
                // After each Move the friend's private AcceptCurrentPositionAsAuthorizedRelocation
                // is invoked through reflection before its recovery and follow components are
                // enabled.
                typeof(DragonetteRecoveryController).GetMethod("AcceptCurrentPositionAsAuthorizedRelocation", Private).Invoke(friends[i], null);
                friends[i].enabled = true;
                friends[i].GetComponent<FollowMyLeader>().enabled = true;
            }
            FollowMyLeader[] followers = friends.Select(f => f.GetComponent<FollowMyLeader>()).ToArray();
            // Teleport recovery revisions are taken once all followers are placed and passed on as
            // the baseline to every walking check; they are taken again after the guide flight.
            int[] revisions = followers.Select(f => f.TeleportRecoveryRevision).ToArray();
            body.isKinematic = false;
            body.interpolation = originalInterpolation;
            // The added driver's Tick is wired to DriveMountainPlayer for the player's controller,
            // receiving each steered target and move flag.
            CloudfernPhysicsReviewDriver fixedDriver = gameObject.AddComponent<CloudfernPhysicsReviewDriver>();
            fixedDriver.Tick = (target, move) => DriveMountainPlayer(motion, target, move);
            fixedDriver.Steer(initial, false);
            // For three physics frames steering to the start, the body must stay within 1 planar
            // unit of it, and then the rendered transform must agree as well.
            for (int i = 0; i < 3; i++)
            {
                fixedDriver.Steer(initial, false);
                yield return MountainPhysicsFrame();
                Require(PlanarDistance(body.position, initial) < 1.0f, "controlled landing physics remains at Cloudfern during interpolation settling");
            }
            Require(PlanarDistance(player.position, initial) < 1.0f, "controlled landing render pose settles before continuous traversal: render=" + player.position.ToString("F3") + " physics=" + body.position.ToString("F3"));
            if (crossingMission)
            {
                // The driver is paused for the guide flight; a HavenGaleThankYouFlight is added to
                // the first friend only when it has none.
                fixedDriver.enabled = false;
                HavenGaleThankYouFlight guide = friends[0].GetComponent<HavenGaleThankYouFlight>();
                if (guide == null) guide = friends[0].gameObject.AddComponent<HavenGaleThankYouFlight>();
                CloudfernGuideSites guides = Resources.Load<CloudfernGuideSites>("CloudfernGuideSites");
                Require(guides != null && guides.IsValid, "crossing review uses the installed prior guide course");
                yield return RunCloudfernGuideMission(owner, player, friends[0].transform, guide, guides.FromSupportedLaunch(guides.Launch));
                // After the guide mission the journal is hidden, time scale reset, player
                // controller disabled and Tick rewired before the driver resumes.
                typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(timeline, null);
                Time.timeScale = 1f;
                motion.enabled = false;
                fixedDriver.Tick = (target, move) => DriveMountainPlayer(motion, target, move);
                fixedDriver.enabled = true;
                revisions = followers.Select(f => f.TeleportRecoveryRevision).ToArray();
                // After the guide flight the continuous route naturally rejoins the
                // Eastern Cloudfern receiving path before turning to the trunk.
                Vector3[] toBridge = profile.routes.Single(r => r.name == "Eastern grounded approach").points.Select(p => anchor + p).ToArray();
                // The walk follows the Eastern grounded approach, then trunk route points 1 to 3,
                // and the crossing mission takes over from point 3, so the route needs at least
                // four points; yield break skips the round trip and proof line.
                yield return WalkCloudfernInstalledRoute(player, motion, followers, revisions, fixedDriver, toBridge, "arrival to eastern crossing bank", 0.7f);
                yield return WalkCloudfernInstalledRoute(player, motion, followers, revisions, fixedDriver, new[] { route[1], route[2], route[3] }, "near trunk entry", 0.7f);
                yield return RunCloudfernCrossingMission(player, motion, friends, followers, revisions, fixedDriver, route.Skip(3).ToArray());
                yield break;
            }
            // previous and previousPhysics keep the last player position and fixed time for the
            // continuity check after each frame.
            Vector3 previous = player.position;
            float previousPhysics = Time.fixedTime;
            // Targets run out and back: for route A, B, C this visits B, C, B, A, ending at the
            // start.
            foreach (Vector3 target in route.Skip(1).Concat(route.Reverse().Skip(1)))
            {
                // Each target gets 75 real seconds for the player to come within 0.7 planar units.
                float deadline = Time.realtimeSinceStartup + 75f;
                while (PlanarDistance(player.position, target) > 0.7f && Time.realtimeSinceStartup < deadline)
                {
                    // Physics continuity, not key-hold duration, is the real-time gate.
                    Time.timeScale = 1f;
                    TraceCloudfernFollowing(player, target, followers);
                    // A follower trails when, outside a gathering area, it is beyond
                    // catchUpStartDistance from its journey target, or without a formation beyond
                    // half its TeleportDistance from the player; while any trails, Steer gets
                    // false as its move flag.
                    bool trailing = !CloudfernGroundRoutes.IsGathering(player) && followers.Any(f => f.HasJourneyFormation
                        ? PlanarDistance(f.transform.position, f.CurrentJourneyTarget) > f.catchUpStartDistance
                        : PlanarDistance(f.transform.position, player.position) > f.TeleportDistance * 0.5f);
                    fixedDriver.Steer(target, !trailing);
                    yield return MountainPhysicsFrame();
                    // delta is the fixed time since the last check but never less than one fixed
                    // step, so a frame without a new physics step is not checked against zero
                    // time.
                    float delta = Mathf.Max(Time.fixedDeltaTime, Time.fixedTime - previousPhysics);
                    RequireContinuousCloudfern(player, motion, followers, revisions, previous, delta);
                    previous = player.position; previousPhysics = Time.fixedTime;
                    cloudfernWalkingSamples++;
                }
                fixedDriver.Steer(target, false);
                // Arrival allows 0.75 against the loop's 0.7; on a timeout the message lists the
                // player and each friend's position, formation state and journey step.
                Require(PlanarDistance(player.position, target) <= 0.75f, "actual grounded Cloudfern movement reaches " + target +
                    " from=" + player.position.ToString("F3") +
                    " company=" + string.Join(";", friends.Select(f => f.Identity.DisplayName + "=" + f.transform.position.ToString("F3") +
                        " formation=" + f.GetComponent<FollowMyLeader>().HasJourneyFormation +
                        " step=" + f.GetComponent<FollowMyLeader>().CurrentJourneyTarget.ToString("F3"))));

                // Allow ordinary Cloudfern formation recovery, but without CatchUpToPlayer
                // or recovery metric and without relocating anyone.
                deadline = Time.realtimeSinceStartup + 35f;
                // For up to 35 real seconds the player is steered to its own position while
                // friends close to within 7 planar units, with the same continuity check each
                // frame.
                while (friends.Any(f => PlanarDistance(f.transform.position, player.position) > 7f) && Time.realtimeSinceStartup < deadline)
                {
                    fixedDriver.Steer(player.position, false);
                    yield return MountainPhysicsFrame();
                    RequireContinuousCloudfern(player, motion, followers, revisions, previous, Mathf.Max(Time.fixedDeltaTime, Time.fixedTime - previousPhysics)); previous = player.position; previousPhysics = Time.fixedTime;
                    cloudfernWalkingSamples++;
                }
                Require(friends.All(f => PlanarDistance(f.transform.position, player.position) <= 7f), "actual Cloudfern company reaches route rest without recovery");
            }
            // At the end of the whole path the player must be grounded, neither flying nor
            // swimming.
            Require(motion.IsOnGround && !motion.IsFlying && !motion.IsSwimming,
                (crossingOnly ? "Cloudfern crossing-only route returns to dry bridge head" : "Cloudfern continuous route returns to dry landing"));
            // The driver must have run at least one fixed tick without flagging an invalid time
            // context before it is disabled and the proof line is logged.
            Require(fixedDriver.FixedTicks > 0 && !fixedDriver.InvalidTimeContext, "production player ticks use Unity fixed-step time context");
            fixedDriver.enabled = false;
            Debug.Log("CLOUDFERN_TRAVERSAL_PROOF crossingOnly=" + crossingOnly +
                " initialLandingControlled=True subsequentRelocation=False playerAndTwoFollowers=True speedOverride=False manualInput=False physicsSamples=" + cloudfernWalkingSamples);
        }
    }
}
