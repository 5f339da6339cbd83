/*
 * Runs an automated in-game review of the Cloudfern expedition, one scenario per run. Outside the
 * Editor, the entry coroutine first waits for the gameplay scene and the ocean scene, then runs
 * the scenario named by a command-line flag. The glide scenario flies the real player controller
 * through the glide waypoints and lands it. It does this by writing the controller's private input
 * fields through reflection and calling its update methods each physics frame; it then checks
 * mission completion, save readback and follower continuity. The guide-course scenario flies
 * Gale's guide route once to completion and once interrupted, checking that neither run changes
 * saved state. The field cloudfernGlideLanding is shared between the glide coroutine and the
 * per-step drive method.
 */
using System;
using System.Collections;
using System.Linq;
using DradeRa.Creatures.Dragonettes;
using DradeRa.Missions;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DradeRa.Community
{
    public sealed partial class HavenOccasionsReview : MonoBehaviour
    {
        /// <summary>
        /// Flags are tested in a fixed order and the first match wins, so passing several flags
        /// runs only the earliest one in this chain.
        /// </summary>
        private IEnumerator RunCloudfernFoundation()
        {
            string[] arguments = System.Environment.GetCommandLineArgs();
            // In the Editor, scene loading and readiness polling are skipped entirely and flag
            // dispatch starts at once.
            if (!Application.isEditor)
            {
                if (SceneManager.GetActiveScene().name != "CartoonDargonVerySmall")
                    yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
                // The deadline uses real time, so the 45-second budget holds even if
                // Time.timeScale has been changed or set to zero.
                float deadline = Time.realtimeSinceStartup + 45f;
                // Polls once per frame until the expedition is available, a main camera exists and
                // the ocean scene is loaded, or until the deadline passes.
                while ((CloudfernExpedition.Active == null ||
                    !CloudfernExpedition.Active.IsAvailable ||
                    Camera.main == null || !SceneManager.GetSceneByName(
                    "ShippingOcean").isLoaded) &&
                    Time.realtimeSinceStartup < deadline)
                    yield return null;
                // Repeats the same conditions so that a timeout fails here instead of letting
                // setup continue against a half-loaded world.
                Require(CloudfernExpedition.Active != null &&
                    CloudfernExpedition.Active.IsAvailable && Camera.main != null &&
                    SceneManager.GetSceneByName(
                    "ShippingOcean").isLoaded,
                    "isolated native mission review loads authoritative gameplay and ocean before phase setup");
            }
            // Each branch yields the nested coroutine, so this coroutine resumes only after that
            // scenario finishes, and then yield break ends the run.
            if (arguments.Contains("-cloudfernCollisionOnly"))
            {
                yield return RunCloudfernCollision();
                yield break;
            }
            if (arguments.Contains("-cloudfernV46RiverOnly"))
            {
                yield return RunCloudfernV46River();
                yield break;
            }
            if (arguments.Contains("-cloudfernV46InstalledViewsOnly"))
            {
                yield return RunCloudfernV46InstalledViews();
                yield break;
            }
            if (System.Environment.GetCommandLineArgs().Contains("-cloudfernViewsOnly"))
            {
                yield return RunCloudfernViews();
                yield break;
            }
            if (System.Environment.GetCommandLineArgs().Contains(CloudfernWelcomeFlag))
            {
                yield return RunCloudfernWelcome();
                yield break;
            }
            if (System.Environment.GetCommandLineArgs().Contains(CloudfernHomeFlag))
            {
                yield return RunCloudfernHomeMission();
                yield break;
            }
            if (System.Environment.GetCommandLineArgs().Contains(CloudfernPerchFlag))
            {
                yield return RunCloudfernPerchMission();
                yield break;
            }
            // Both flags enter the guide course; the course itself checks
            // -cloudfernGuideMissionOnly again to divert into the mission variant after shared
            // setup.
            if (System.Environment.GetCommandLineArgs().Contains("-cloudfernGuideCourseOnly") ||
                System.Environment.GetCommandLineArgs().Contains("-cloudfernGuideMissionOnly"))
            {
                yield return RunCloudfernGuideCourse();
                yield break;
            }
            if (arguments.Contains("-cloudfernArrivalOnly"))
            {
                yield return RunCloudfernArrival();
                yield break;
            }
            if (arguments.Contains("-cloudfernInvitationOnly"))
            {
                yield return RunCloudfernInvitation();
                yield break;
            }
            if (arguments.Contains("-cloudfernTraversalOnly") ||
                arguments.Contains("-cloudfernCrossingMissionOnly"))
            {
                yield return RunCloudfernTraversal();
                yield break;
            }
            // Reached only when no scenario flag matched, and it always fails the review.
            Require(false,
                "Cloudfern foundation fixture currently requires Editor-only presence configuration");
        }


        /// <summary>
        /// Performs one simulated controller step toward target by setting private input fields and
        /// then calling FixedUpdate, UpdateAnimator and LateUpdate in that order. The coroutine
        /// yields physics frames between calls to this step.
        /// </summary>
        private void DriveCloudfernGlide(WowDragonController motion, Vector3 target, bool move)
        {
            Vector3 delta = target - motion.transform.position;
            Vector3 horizontal = Vector3.ProjectOnPlane(delta, Vector3.up);
            // Yaw is only re-aimed when the horizontal distance exceeds 0.5 m (squared 0.25),
            // because a near-zero vector gives LookRotation no usable heading.
            if (horizontal.sqrMagnitude > 0.25f)
                typeof(WowDragonController).GetField("yaw", Private).SetValue(
                    motion, Quaternion.LookRotation(horizontal).eulerAngles.y);
            // Forward input is all or nothing: 1 while move is set and the target is more than 0.6
            // m away horizontally, otherwise 0.
            typeof(WowDragonController).GetField("forwardInput", Private).SetValue(
                motion, move && horizontal.magnitude > 0.6f ? 1f : 0f);
            typeof(WowDragonController).GetField("strafeInput", Private).SetValue(motion, 0f);
            typeof(WowDragonController).GetField("turnInput", Private).SetValue(motion, 0f);
            typeof(WowDragonController).GetField("rightMouseHeld", Private).SetValue(motion, true);
            // While landing, vertical input is always -1. Otherwise, a height gap under 0.6 m
            // gives 0 and a larger gap is clamped to ±1. For example, a target 3 m above gives 1,
            // and one 0.4 m below gives 0. On the ground the input is 0.
            float flightInput = motion.IsFlying
                ? cloudfernGlideLanding ? -1f
                    : Mathf.Abs(delta.y) < 0.6f ? 0f
                    : Mathf.Clamp(delta.y, -1f, 1f)
                : 0f;
            typeof(WowDragonController).GetField("verticalInput", Private).SetValue(
                motion, flightInput);
            typeof(WowDragonController).GetMethod("FixedUpdate", Private).Invoke(motion, null);
            typeof(WowDragonController).GetMethod("UpdateAnimator", Private).Invoke(motion, null);
            typeof(WowDragonController).GetMethod("LateUpdate", Private).Invoke(motion, null);
        }

        /// <summary>
        /// Expects rest already earned and glide not yet earned. It offers and accepts mission
        /// cloudfern-06, starts the glide through the HUD, flies three waypoints, descends to the
        /// finish perch, and then checks completion, save readback and that no follower was
        /// teleported.
        /// </summary>
        private IEnumerator RunCloudfernGlideMission(
            Transform player, WowDragonController motion,
            DragonetteRecoveryController[] friends, FollowMyLeader[] followers,
            CloudfernPhysicsReviewDriver driver)
        {
            var expedition = CloudfernExpedition.Active;
            var timeline = UnityEngine.Object.FindFirstObjectByType<MissionTimelineController>();
            var sites = Resources.Load<CloudfernGlideSites>("CloudfernGlideSites");
            Require(sites != null && sites.IsValid &&
                expedition.State.Rested && !expedition.State.Glided,
                "upper glide follows actual earned rest without glide receipt seed");
            // Time.timeScale is forced back to 1 after each journal call so the physics frames
            // awaited below advance at normal speed.
            typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(timeline, null);
            Time.timeScale = 1f;
            Require(timeline.OfferMission("cloudfern-06"),
                "journal offers upper glide after shared rest");
            typeof(MissionTimelineController).GetMethod("PrimaryAction", Private).Invoke(
                timeline, null);
            typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(timeline, null);
            Time.timeScale = 1f;
            // Steering with move false holds the player in place while the HUD prompt appears
            // during the 0.6-second wait.
            driver.Steer(player.position, false);
            yield return new WaitForSecondsRealtime(0.6f);
            Require(expedition.TryGetHudPrompt(out var glidePrompt) &&
                glidePrompt.HasActionKey && expedition.TryInteract(),
                "normal grounded company begins upper glide through HUD");
            // Capacity and both flight speeds are snapshotted here and compared exactly at the
            // end, proving the run never altered the controller's flight settings.
            float capacity = motion.FlightCapacitySeconds;
            float speed = motion.flySpeed;
            float verticalSpeed = motion.flyVerticalSpeed;
            Require(capacity > 0f && motion.IsOnGround && !motion.IsFlying,
                "accepted current player stage has existing flight capacity and real supported take-off footing");
            // Snapshots each follower's recovery revision; a changed revision later means that
            // follower was relocated by recovery, which fails the run.
            var revisions = followers.Select(follower => follower.TeleportRecoveryRevision).ToArray();
            // Routes the driver's per-step callback into the flight drive until landing, when it
            // is switched back to ground driving.
            driver.Tick = (target, move) => DriveCloudfernGlide(motion, target, move);
            typeof(WowDragonController).GetMethod("SetFlying", Private).Invoke(
                motion, new object[] { true });
            Require(motion.IsFlying,
                "existing guarded flight action initiates real take-off without airborne placement");
            // The first waypoint sits directly above the start at the first air point's height, so
            // take-off is a climb before any horizontal travel.
            var points = new[]
            {
                new Vector3(sites.Start.x, sites.AirPoint(0).y, sites.Start.z),
                sites.AirPoint(0), sites.AirPoint(1)
            };
            Vector3 previous = player.position;
            float previousPhysics = Time.fixedTime;
            int samples = 0;
            bool shared = false, animated = false;
            bool captured = false;
            foreach (var target in points)
            {
                // Each waypoint gets its own 35-second real-time budget.
                float deadline = Time.realtimeSinceStartup + 35f;
                while (Vector3.Distance(player.position, target) > 1.5f &&
                    Time.realtimeSinceStartup < deadline)
                {
                    driver.Steer(target, true);
                    yield return MountainPhysicsFrame();
                    // The step is at least fixedDeltaTime, so the jump allowance never collapses
                    // when no physics step ran. With fixedDeltaTime 0.02, a move beyond 60 × 0.02
                    // + 0.5 = 1.7 m counts as a teleport.
                    float step = Mathf.Max(Time.fixedDeltaTime, Time.fixedTime - previousPhysics);
                    if (Vector3.Distance(player.position, previous) > 60f * step + 0.5f ||
                        followers.Where((_, i) => _.TeleportRecoveryRevision != revisions[i])
                            .Any() || motion.IsSwimming)
                        throw new InvalidOperationException(
                            "Upper flight lost continuous normal player/Gale motion");
                    previous = player.position;
                    previousPhysics = Time.fixedTime;
                    ++samples;
                    shared |= followers[0].IsSharingFlight;
                    // The main camera is repositioned behind and above the player every frame so
                    // any capture frames the flight.
                    Camera.main.transform.position = player.position + new Vector3(-10, 5, -14);
                    Camera.main.transform.LookAt(player.position + Vector3.up * 1.5f);
                    // Captures at most once, and only after sharing has been seen, when the
                    // current waypoint lies more than 10 m horizontally from the start and
                    // vertical speed is under 0.6, which means near-level flight.
                    if (!captured && shared && Vector3.ProjectOnPlane(
                        target - sites.Start, Vector3.up).magnitude > 10f &&
                        Mathf.Abs(player.GetComponent<Rigidbody>().linearVelocity.y) < 0.6f)
                    {
                        CaptureCloudfernRestCue(Camera.main, "upper-flight");
                        captured = true;
                    }
                    // Checks that a Flying parameter exists before calling GetBool, so animators
                    // without that parameter simply do not count.
                    animated |= motion.visualAnimator &&
                        motion.visualAnimator.parameters.Any(p => p.name == "Flying") &&
                        motion.visualAnimator.GetBool("Flying");
                    if (!motion.IsFlying)
                        throw new InvalidOperationException(
                            "Normal flight ended before upper checkpoint: position=" +
                            player.position + " capacity=" + capacity);
                }
                // The inner loop can also end on timeout, so this check uses a slightly looser 1.6
                // m to confirm that the waypoint was really reached.
                Require(Vector3.Distance(player.position, target) <= 1.6f,
                    "actual guarded flight reaches upper waypoint " + target +
                    " player=" + player.position);
            }
            // Setting this flag makes DriveCloudfernGlide send full descent input until the
            // controller stops flying.
            cloudfernGlideLanding = true;
            float landingDeadline = Time.realtimeSinceStartup + 30f;
            while (motion.IsFlying && Time.realtimeSinceStartup < landingDeadline)
            {
                driver.Steer(sites.Finish, true);
                yield return MountainPhysicsFrame();
                ++samples;
            }
            Require(!motion.IsFlying && motion.IsOnGround && !motion.IsSwimming,
                "normal descent input lands on the actual upper perch");
            cloudfernGlideLanding = false;
            // Ground driving resumes, and verticalInput is zeroed so the last -1 descent value
            // does not linger in the controller.
            driver.Tick = (target, move) => DriveMountainPlayer(motion, target, move);
            typeof(WowDragonController).GetField("verticalInput", Private).SetValue(
                motion, 0f);
            driver.Steer(sites.Finish, false);
            float finishDeadline = Time.realtimeSinceStartup + 35f;
            // Waits up to 35 seconds for the expedition to record the glide after the landing.
            while (!expedition.State.Glided && Time.realtimeSinceStartup < finishDeadline)
            {
                yield return MountainPhysicsFrame();
                ++samples;
            }
            Require(shared && animated && motion.FlightCapacitySeconds == capacity &&
                motion.flySpeed == speed && motion.flyVerticalSpeed == verticalSpeed,
                "actual player and Gale share flight with existing animation and unchanged flight settings");
            Require(expedition.State.Glided && MissionTimelineController.IsComplete("cloudfern-06"),
                "actual shared level glide and supported landing earn mission completion");
            // Reads the persisted state back from the save and requires both flags there. A
            // further TryInteract must return false, showing the reward cannot be claimed twice.
            Require(HavenOccasionsState.TryRead(
                DradeRaSave.LoadHavenOccasionsState(), out var canonical) &&
                canonical.Cloudfern.Glided && canonical.Cloudfern.Rested &&
                !expedition.TryInteract(),
                "earned glide survives canonical readback without duplicate reward");
            Require(!followers.Where((follower, i) =>
                follower.TeleportRecoveryRevision != revisions[i]).Any(),
                "all invited companions retain continuous recovery revisions through flight, descent and landing rest");
            Debug.Log("CLOUDFERN_GLIDE_PROOF initialAirPlacement=False " +
                "relocationAfterInitialSetup=False " +
                "controls=ExistingGuardedTakeoffAndAscentLevelFlightDescent " +
                "actualPlayerAndGale=True samples=" + samples +
                " capacity=" + capacity +
                " energySpeedRigOverride=False nativeManualAcceptance=False");
            // With this flag set, the same player, controller, followers and driver continue
            // straight into the loop mission.
            if (System.Environment.GetCommandLineArgs().Contains("-cloudfernLoopMissionOnly"))
                yield return RunCloudfernLoopMission(
                    player, motion, friends, followers, driver);
        }

        /// <summary>
        /// Invites Gale, stages the player, camera and Gale at the guide launch, and then flies the
        /// guide route. The first run must complete; the second must be interrupted by revoking
        /// eligibility after take-off. Both runs must leave the owner's saved state unchanged.
        /// </summary>
        private IEnumerator RunCloudfernGuideCourse()
        {
            yield return new WaitForSecondsRealtime(3f);
            var owner = HavenOccasionController.Active;
            var party = HavenJourneyPartyController.Active;
            Require(owner != null && party != null && owner.OwnsCurrentSave &&
                party.OwnsCurrentSave, "guide review uses actual isolated owners");
            var timeline = UnityEngine.Object.FindFirstObjectByType<MissionTimelineController>();
            typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(timeline, null);
            Time.timeScale = 1f;
            // Resident social automation is reconfigured on every dragonette activity controller
            // before Gale is selected.
            foreach (var resident in UnityEngine.Object
                .FindObjectsByType<DradeRa.Creatures.Dragonettes.DragonetteSocialActivityController>())
                resident.ConfigureAutomation(false, 30f, 0.4f, 12f, 10f);
            var gale = owner.FindCommunityFriend(HavenFriend.Gale);
            var recovery = gale.GetComponent<DradeRa.Creatures.Dragonettes
                .DragonetteRecoveryController>();
            var follower = gale.GetComponent<FollowMyLeader>();
            Require(recovery.TrySelectFromHud(), "Gale joins through ordinary invitation API");
            float deadline = Time.realtimeSinceStartup + 20f;
            // Waits up to 20 seconds for Gale's tree descent to finish before requiring that Gale
            // now follows the player.
            while (recovery.IsTreeTraversalActive && Time.realtimeSinceStartup < deadline)
                yield return null;
            Require(!recovery.IsTreeTraversalActive && recovery.IsFollowingPlayer,
                "Gale finishes tree descent naturally");
            var sites = Resources.Load<CloudfernGuideSites>("CloudfernGuideSites");
            Require(sites != null && sites.IsValid, "guide course uses installed native sites");
            var points = sites.FromSupportedLaunch(sites.Launch);
            var player = GameObject.FindGameObjectWithTag("Player").transform;
            // The player's controller is disabled and its body made kinematic, so the player stays
            // exactly where Move places it.
            player.GetComponent<WowDragonController>().enabled = false;
            player.GetComponent<Rigidbody>().isKinematic = true;
            Move(player, points[0] + new Vector3(-3f, 0f, 0f));
            Camera.main.transform.position = points[0] + new Vector3(-12f, 10f, -16f);
            // Every camera behaviour except the URP camera data is disabled, so nothing overrides
            // the fixed position and LookAt set here.
            foreach (var behaviour in Camera.main.GetComponents<MonoBehaviour>())
                if (!(behaviour is
                    UnityEngine.Rendering.Universal.UniversalAdditionalCameraData))
                    behaviour.enabled = false;
            Camera.main.transform.LookAt(points[3]);
            var streamer = GameObject.Find("Generated/Shoreline/Cloudfern")
                .GetComponent<DradeRa.Environments.IslandSceneStreamer>();
            // Course setup waits until the island streamer shows full detail instead of the proxy.
            yield return WaitStream(() => streamer.DetailLoaded && !streamer.ProxyVisible,
                "actual observer activates Cloudfern detail");
            Move(gale.transform, points[0]);
            // The private call registers Gale's new position as an authorized relocation, so
            // moving Gale to the launch is not counted as a recovery jump.
            typeof(DragonetteRecoveryController).GetMethod(
                "AcceptCurrentPositionAsAuthorizedRelocation", Private)
                .Invoke(recovery, null);
            // Disabling the follower stops it from moving Gale while the guide route controls her.
            follower.enabled = false;
            Physics.SyncTransforms();
            Require((int)gale.GetComponent<DragonetteStageResolver>().CurrentStage >= 3 &&
                follower.allowFlight &&
                gale.GetComponent<DradeRa.Creatures.Dragonettes.GaleLearningController>()
                    .HasLearnedFlight,
                "existing prior-lesson fixture resolves canonical flight-capable Gale");
            var flight = gale.GetComponent<HavenGaleThankYouFlight>();
            // The thank-you flight component is added when missing, so both later paths can rely
            // on it.
            if (flight == null)
                flight = gale.gameObject.AddComponent<HavenGaleThankYouFlight>();
            if (System.Environment.GetCommandLineArgs().Contains("-cloudfernGuideMissionOnly"))
            {
                yield return RunCloudfernGuideMission(owner, player, gale.transform,
                    flight, points);
                yield break;
            }
            // This JSON snapshot is compared after both runs to prove that motion alone writes
            // nothing to saved state.
            string saved = owner.State.ToJson();
            var body = gale.GetComponent<Rigidbody>();
            bool priorKinematic = body.isKinematic;
            // The lambda captures this local variable, so setting eligible to false later
            // interrupts a route that is already running.
            bool eligible = true;
            Require(flight.TryBeginGuideRoute(
                owner, this, points, () => eligible),
                "actual Gale acquires owned guide route at supported launch");
            // While the first lease is held, a second start attempt must be refused.
            Require(!flight.TryBeginGuideRoute(owner, this, points, () => true),
                "guide route rejects duplicate lease");
            Vector3 previous = gale.transform.position;
            int samples = 0;
            bool animated = false;
            // Tracks the largest per-frame displacement; the course must stay within 0.321 m per
            // frame over more than 30 frames.
            float largestStep = 0f;
            deadline = Time.realtimeSinceStartup + 60f;
            while (flight.IsFlyingRoute && Time.realtimeSinceStartup < deadline)
            {
                yield return null;
                ++samples;
                largestStep = Mathf.Max(largestStep,
                    Vector3.Distance(previous, gale.transform.position));
                previous = gale.transform.position;
                animated |= gale.GetComponentsInChildren<Animator>().Any(animator =>
                    animator.parameters.Any(parameter => parameter.name == "Flying") &&
                    animator.GetBool("Flying"));
            }
            Require(!flight.IsFlyingRoute && flight.Succeeded && !flight.IsBlocked &&
                flight.GuideEvidence != null,
                "actual course finishes with owned motion evidence");
            Require(samples > 30 && largestStep <= 0.321f && animated,
                "course continuously uses existing flight animation and bounded motion");
            // A completed course must land Gale within 0.5 m of the launch and restore the body's
            // original kinematic setting.
            Require(Vector3.Distance(gale.transform.position, points[0]) < 0.5f &&
                body.isKinematic == priorKinematic && !recovery.IsPerformingResidentActivity &&
                recovery.IsFollowingPlayer,
                "guide landing restores physics and invited follow state");
            Require(owner.State.ToJson() == saved,
                "motion alone awards no island or birthday receipt");
            Debug.Log("CLOUDFERN_GUIDE_COURSE samples=" + samples + " ownedSamples=" +
                flight.GuideEvidence.Samples + " waypoints=" +
                flight.GuideEvidence.Waypoints + " metres=" +
                flight.GuideEvidence.Metres +
                " initialPlacementControlled=True subsequentRelocation=False missionReceipt=False");
            // The follower is disabled again before the second run so following cannot move Gale
            // during the interrupted course.
            follower.enabled = false;
            Require(flight.TryBeginGuideRoute(owner, this, points, () => eligible),
                "unfinished mission can start a fresh actual guide course");
            // Waits up to 10 seconds for Gale to climb 3 m above the launch, then requires at
            // least 2 m, so the interruption happens in the air.
            deadline = Time.realtimeSinceStartup + 10f;
            while (flight.IsFlyingRoute && gale.transform.position.y <
                    points[0].y + 3f &&
                Time.realtimeSinceStartup < deadline) yield return null;
            Require(flight.IsFlyingRoute && gale.transform.position.y > points[0].y + 2f,
                "eligibility interruption occurs after actual take-off");
            // Eligibility is revoked, and two frames are yielded so the route can notice the
            // change and switch to returning.
            eligible = false;
            yield return null; yield return null;
            Require(flight.IsReturning,
                "lost eligibility requests visible reverse-path return");
            deadline = Time.realtimeSinceStartup + 25f;
            while (flight.IsFlyingRoute && Time.realtimeSinceStartup < deadline)
                yield return null;
            // An interrupted run must end unsuccessful, without evidence, back within 0.5 m of the
            // launch.
            Require(!flight.IsFlyingRoute && !flight.Succeeded &&
                flight.GuideEvidence == null &&
                Vector3.Distance(gale.transform.position, points[0]) < 0.5f &&
                !recovery.IsPerformingResidentActivity,
                "interrupted guide returns safely without evidence");
            Require(owner.State.ToJson() == saved,
                "interrupted guide preserves saved history");
        }
    }
}
