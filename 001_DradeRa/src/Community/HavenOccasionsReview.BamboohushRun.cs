/*
 * Scripts an end-to-end review of the Bamboohush island expedition and checks each expectation
 * with Require, saving screenshots through Capture. RunBamboohush loads the scene, gathers the
 * community owner, expedition, journal timeline, authored sites, player and Rosie, then uses
 * command-line flags to pick a path: ambient only, the V23 course, a visual-only pass (optionally
 * with the marine absorption comparison), or the full ten-mission walk. The full walk offers each
 * mission in order, places the player and companions on ground it has checked, starts each mission
 * by physical interaction and waits for the saved receipt count to rise. It then checks that
 * repeating the rest, reloading the owner and unloading the island leave the save unchanged.
 * BeginBamboohushMarineReview stores the shader region count, ocean fog and region in fields that
 * FinishBamboohushMarineReview later compares and cleans up.
 */
using System.Collections;
using System.Linq;
using System.Reflection;
using AbstractOcclusion.WebGpuWater;
using DradeRa.Atmosphere;
using DradeRa.Creatures.Dragonettes;
using DradeRa.Environments;
using DradeRa.UI;
using DradeRa.Water;
using DradeRa.Missions;
using UnityEngine;
using UnityEngine.SceneManagement;
using Vector3 = UnityEngine.Vector3;
using WaitForEndOfFrame = UnityEngine.WaitForEndOfFrame;
using GameObject = UnityEngine.GameObject;

namespace DradeRa.Community
{
    public sealed partial class HavenOccasionsReview : MonoBehaviour
    {
        /// <summary>
        /// Waits use WaitForSecondsRealtime, so they still finish while Time.timeScale is 0. Every
        /// branch runs inside one coroutine, so each step starts only after the previous yield
        /// completes.
        /// </summary>
        private IEnumerator RunBamboohush()
        {
            // The ambient-only flag returns before the scene load and every later check.
            if (System.Environment.GetCommandLineArgs().Contains("-bamboohushAmbientOnly"))
            {
                yield return RunPandaAmbient();
                yield break;
            }
            // Ten real seconds after the load give the scene time to settle; the time scale is
            // then forced to 1 so scaled-time systems run whatever the load left behind.
            yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
            yield return new WaitForSecondsRealtime(10f);
            Time.timeScale = 1f;

            HavenOccasionController owner = HavenOccasionController.Active;
            BamboohushExpedition expedition = BamboohushExpedition.Active;
            MissionTimelineController timeline = Object.FindAnyObjectByType<MissionTimelineController>();
            BamboohushSites sites = Resources.Load<BamboohushSites>("BamboohushSites");
            Transform player = GameObject.FindGameObjectWithTag("Player").transform;
            WowDragonController motion = player.GetComponent<WowDragonController>();
            Rigidbody body = player.GetComponent<Rigidbody>();
            // Without interpolation the rigidbody does not smooth between physics steps, so
            // positions set by Move are not blended toward the old pose.
            body.interpolation = RigidbodyInterpolation.None;
            motion.cameraTransform = null;
            foreach (DragonetteSocialActivityController activity in Object.FindObjectsByType<DragonetteSocialActivityController>())
                activity.ConfigureAutomation(false, 30f, 0.4f, 12f, 10f);
            // Both checks run before any mission. The ten-mission loop expects the receipt count
            // to equal step + 1 after each mission, so it must start at zero.
            Require(owner && owner.OwnsCurrentSave && expedition && sites && sites.IsValid,
                "Bamboohush uses the existing scoped community owner and authored world sites");
            Require(owner.State.Bamboohush.CompletedCount == 0,
                "fixture seeds existing campaign prerequisites but no Bamboohush receipts");

            DragonetteRecoveryController rosie =
                owner.FindCommunityFriend(HavenFriend.Rosie).GetComponent<DragonetteRecoveryController>();
            // Single throws unless exactly one streamer sits at the anchor. Unity's Vector3 ==
            // compares approximately, so tiny float differences still match.
            IslandSceneStreamer streamer = Object.FindObjectsByType<IslandSceneStreamer>()
                .Single(s => s.transform.position == sites.Anchor);
            Require(streamer.ProxyVisible && !streamer.DetailLoaded,
                "distant island begins as its collidable silhouette");

            // The V23 course runs only after the shared preconditions above have passed, and it
            // replaces the rest of the method.
            if (System.Environment.GetCommandLineArgs().Contains("-bamboohushV23Course"))
            {
                yield return TravelBamboohushV23(streamer, timeline, player, sites, rosie, owner);
                yield break;
            }
            // The visual-only pass hides the journal through its private Hide method and disables
            // it. It also switches off the HUD, game info and every camera script, so the camera
            // stays wherever this code puts it.
            if (System.Environment.GetCommandLineArgs().Contains("-bamboohushVisualOnly"))
            {
                typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(timeline, null);
                timeline.enabled = false;
                Time.timeScale = 1f;
                foreach (DradeRaplayHud hud in Object.FindObjectsByType<DradeRaplayHud>())
                    hud.enabled = false;
                foreach (GameInfo gameInfo in Object.FindObjectsByType<GameInfo>())
                    gameInfo.enabled = false;
                Move(player, sites.Point(3) + Vector3.up * 0.04f);
                Move(rosie.transform, sites.Point(3) + Vector3.right * 2f);
                foreach (MonoBehaviour script in Camera.main.GetComponents<MonoBehaviour>())
                    script.enabled = false;
                Camera.main.transform.position = sites.Point(3) + Vector3.up * 8f;
                // This waits up to 40 real seconds for the detailed island to load and the proxy
                // to hide. Either condition failing by the deadline fails the Require below.
                float visualLoadUntil = Time.realtimeSinceStartup + 40f;
                while ((!streamer.DetailLoaded || streamer.ProxyVisible) &&
                    Time.realtimeSinceStartup < visualLoadUntil)
                    yield return null;
                Require(streamer.DetailLoaded && !streamer.ProxyVisible,
                    "visual review uses ready additive island detail");
                // A fixed offset from the anchor is the fallback pool position. When river optics
                // exist, Review overwrites it through its out parameter and must return true.
                Vector3 waterfall = sites.Anchor + new Vector3(-28f, 23.1f, -6f);
                if (BamboohushRiverOptics.Active)
                    Require(BamboohushRiverOptics.Active.Review(false, out waterfall, out Vector3 _),
                        "native river supplies an actual submerged pool");
                // The player drops straight into the pool and gets one second to enter swimming
                // through the pool's trigger. It then moves back to the dry stop.
                Move(player, waterfall);
                yield return new WaitForSecondsRealtime(1f);
                Require(motion.IsSwimming && !motion.IsFlying,
                    "authored river pool enters production swimming through its real trigger");
                Move(player, sites.Point(3) + Vector3.up * 0.04f);
                yield return new WaitForSecondsRealtime(1f);
                // The local-absorption-only run also requires the review flag. It runs the marine
                // comparison's start and finish back to back and skips every other view.
                if (System.Environment.GetCommandLineArgs().Contains("-bamboohushLocalAbsorptionOnly"))
                {
                    Require(System.Environment.GetCommandLineArgs().Contains("-bamboohushLocalAbsorptionReview"),
                        "bounded marine review explicitly requests local absorption");
                    yield return BeginBamboohushMarineReview(sites);
                    yield return FinishBamboohushMarineReview();
                    yield break;
                }
                yield return BamboohushVisualViews(sites);
                if (System.Environment.GetCommandLineArgs().Contains("-bamboohushLocalAbsorptionReview"))
                    yield return FinishBamboohushMarineReview();
                // The field of view narrows to 24 for a distant shot and returns to its old value
                // once the proxy capture is done.
                float horizonPreviousFov = Camera.main.fieldOfView;
                Camera.main.fieldOfView = 24f;
                // The horizon camera sits 1100 units behind the anchor on z and looks at a point
                // 25 units above it.
                Vector3 horizon = sites.Anchor + new Vector3(0f, 14.25f, -1100f);
                Camera.main.transform.position = horizon;
                Camera.main.transform.LookAt(sites.Anchor + Vector3.up * 25f);
                yield return Capture("Bamboohush-reference-horizon-detail");
                // The player and Rosie move 30 units behind the camera along its view line, far
                // from the island, so the streamer can drop the detail. Up to 30 seconds are
                // allowed for the swap back to the proxy.
                Vector3 horizonProbe = horizon - Camera.main.transform.forward * 30f;
                Move(player, horizonProbe);
                Move(rosie.transform, horizonProbe + Vector3.right * 2f);
                float silhouetteUntil = Time.realtimeSinceStartup + 30f;
                while (streamer.DetailLoaded && Time.realtimeSinceStartup < silhouetteUntil)
                    yield return null;
                Require(!streamer.DetailLoaded && streamer.ProxyVisible,
                    "reference horizon swaps to the cheaper collidable silhouette");
                yield return Capture("Bamboohush-reference-horizon-proxy");
                Camera.main.fieldOfView = horizonPreviousFov;
                yield break;
            }

            // Missions run strictly in IslandExpeditionMissions.Order. Each pass offers the next
            // mission, invokes the private PrimaryAction to accept it, hides the journal and
            // restores normal time.
            for (int step = 0; step < 10; step++)
            {
                Require(timeline.OfferMission(IslandExpeditionMissions.Order[step]),
                    "journal offers sequential island mission " + (step + 1));
                typeof(MissionTimelineController).GetMethod("PrimaryAction", Private).Invoke(timeline, null);
                typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(timeline, null);
                Time.timeScale = 1f;
                Vector3 horizon = sites.Point(step);
                float silhouetteUntil;
                // "and" binds tighter than "or", so this matches steps 1 to 6 and step 9; steps 0,
                // 7 and 8 skip it. On matching steps Rosie joins through the HUD if she is not
                // already in the party. The player then approaches, and the detailed island has 35
                // seconds to replace the proxy.
                if (step is >= 1 and <= 6 or 9)
                {
                    if (!HavenJourneyPartyController.Active.State.Contains(HavenFriend.Rosie))
                        Require(rosie.TrySelectFromHud(), "Rosie joins through the production invitation");
                    Move(player, horizon + Vector3.up * 0.04f);
                    Camera.main.transform.position = horizon + new Vector3(0f, 5f, -7f);
                    Camera.main.transform.LookAt(horizon + Vector3.up);
                    foreach (MonoBehaviour script in Camera.main.GetComponents<MonoBehaviour>())
                        script.enabled = false;
                    silhouetteUntil = Time.realtimeSinceStartup + 35f;
                    while ((!streamer.DetailLoaded || streamer.ProxyVisible) &&
                        Time.realtimeSinceStartup < silhouetteUntil)
                        yield return null;
                    Require(streamer.DetailLoaded && !streamer.ProxyVisible,
                        "ready island detail replaces the silhouette on approach");
                }
                // Step 2 needs three finds and step 4 needs two; every other step needs one. Only
                // those two steps take separate per-find points from FindPoint, and all others
                // reuse Point(step).
                int finds = step == 2 ? 3 : step == 4 ? 2 : 1;
                for (int find = 0; find < finds; find++)
                {
                    horizon = step == 2 || step == 4 ?
                        sites.FindPoint((BamboohushExperience)step, find) : sites.Point(step);
                    // When the authored point cannot be projected onto ground, every hit of a
                    // 12-unit downward ray from 4 units above is logged with its surface, scene,
                    // slope and character flag. A capture is then taken before the Require fails.
                    bool supported = rosie.TryGetActivityGround(horizon, out Vector3 supportedPoint, 0.55f);
                    if (!supported)
                    {
                        foreach (RaycastHit hit in Physics.RaycastAll(horizon + Vector3.up * 4f, Vector3.down,
                            12f, ~0, QueryTriggerInteraction.Ignore))
                            Debug.LogError("BAMBOOHUSH_NATIVE_STOP_PROBE mission=" + (step + 1) +
                                " point=" + horizon + " surface=" + hit.collider.name +
                                " scene=" + hit.collider.gameObject.scene.name + " floor=" + hit.point +
                                " slope=" + Vector3.Angle(hit.normal, Vector3.up) +
                                " character=" + CharacterCollisionPolicy.IsCharacterCollider(hit.collider));
                        yield return Capture("Bamboohush-stop-probe-failure-" + step);
                    }
                    Require(supported,
                        "authored stop projects to actual dry ground at mission " + (step + 1));
                    // From here the checked ground point replaces the authored one for every later
                    // placement in this find.
                    horizon = supportedPoint;
                    // Rosie asks BamboohushNeighbourFloor for a neighbour point with 1, and the
                    // home companion at steps 7 and 8 asks with -1.
                    Require(BamboohushNeighbourFloor(rosie, horizon, 1, out Vector3 rosieNeighbour),
                        "Rosie has actual ground beside the stop");
                    PrepareConversationFriend(owner, HavenFriend.Rosie, player, rosieNeighbour);
                    rosie.enabled = true;
                    // On Rosie-accompanied steps her private state is forced to ResidentFollowing
                    // by reflection, and FollowMyLeader is disabled so she stays at her prepared
                    // point.
                    if (step is >= 1 and <= 6 or 9)
                    {
                        typeof(DragonetteRecoveryController).GetField("state", Private)
                            .SetValue(rosie, DragonetteRecoveryState.ResidentFollowing);
                        rosie.GetComponent<FollowMyLeader>().enabled = false;
                    }
                    // Step 7 brings Fern and step 8 brings Violet as home company beside the stop.
                    if (step is 7 or 8)
                    {
                        HavenFriend companion = step == 7 ? HavenFriend.Fern : HavenFriend.Violet;
                        DragonetteRecoveryController home =
                            owner.FindCommunityFriend(companion).GetComponent<DragonetteRecoveryController>();
                        Require(BamboohushNeighbourFloor(home, horizon, -1, out Vector3 homeNeighbour),
                            "home company has actual dry support");
                        PrepareConversationFriend(owner, companion, player, homeNeighbour);
                        owner.FindCommunityFriend(companion).GetComponent<DragonetteRecoveryController>().enabled = true;
                    }
                    // The player lands 0.04 above the checked point with physics and motion
                    // re-enabled. After one second the player must be grounded and neither flying
                    // nor swimming; a failure is logged and captured first.
                    Move(player, horizon + Vector3.up * 0.04f);
                    body.isKinematic = false;
                    motion.enabled = true;
                    yield return new WaitForSecondsRealtime(1f);
                    Debug.Log("BAMBOOHUSH_SUPPORT step=" + step + " site=" + horizon +
                        " actor=" + player.position + " grounded=" + motion.IsOnGround +
                        " flying=" + motion.IsFlying + " swimming=" + motion.IsSwimming +
                        " body=" + player.GetComponent<Collider>().bounds);
                    if (!motion.IsOnGround || motion.IsFlying || motion.IsSwimming)
                        yield return Capture("Bamboohush-support-failure-" + step);
                    Require(motion.IsOnGround && !motion.IsFlying && !motion.IsSwimming,
                        "controlled mission stop has actual dry support");
                    // Step 3 reuses silhouetteUntil as a 70-second deadline for the panda to
                    // settle. The camera then frames a point 0.7 above the panda.
                    if (step == 3)
                    {
                        silhouetteUntil = Time.realtimeSinceStartup + 70f;
                        while (!BamboohushDetail.Active.Panda.IsSettled &&
                            Time.realtimeSinceStartup < silhouetteUntil)
                            yield return null;
                        Require(BamboohushDetail.Active.Panda.IsSettled,
                            "observation waits for the actual resident to settle");
                        Vector3 eye = BamboohushDetail.Active.Panda.transform.position + Vector3.up * 0.7f;
                        Camera.main.transform.position = horizon + new Vector3(0f, 3f, -5f);
                        Camera.main.transform.LookAt(eye);
                        // On terrain ground, a linecast from the first camera position logs
                        // whether the view is blocked, and the camera moves to a second angle.
                        // When nothing is hit, sightHit keeps its default values.
                        if (BamboohushDetail.Active.Ground is TerrainCollider)
                        {
                            bool sightBlocked = Physics.Linecast(Camera.main.transform.position, eye,
                                out RaycastHit sightHit, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
                            Debug.Log("BAMBOOHUSH_ORIGINAL_OBSERVATION_SIGHT blocked=" + sightBlocked +
                                " collider=" + (sightBlocked ? sightHit.collider.name : "none") +
                                " hit=" + sightHit.point + " eye=" + eye + " player=" + player.position);
                            Camera.main.transform.position = horizon + new Vector3(5f, 4f, -5f);
                            Camera.main.transform.LookAt(eye);
                        }
                        foreach (MonoBehaviour script in Camera.main.GetComponents<MonoBehaviour>())
                            script.enabled = false;
                    }
                    // On terrain ground, step 6 gets its own wider camera angle on the panda.
                    if (step == 6 && BamboohushDetail.Active.Ground is TerrainCollider)
                    {
                        Camera.main.transform.position = horizon + new Vector3(6f, 6f, -7f);
                        Camera.main.transform.LookAt(BamboohushDetail.Active.Panda.transform.position +
                            Vector3.up * 0.7f);
                    }
                    // This is a negative check on step 0: with Rosie inactive, TryInteract must
                    // fail and award nothing. She is reactivated and one frame passes before the
                    // real interaction.
                    if (step == 0)
                    {
                        rosie.gameObject.SetActive(false);
                        Require(!expedition.TryInteract() && owner.State.Bamboohush.CompletedCount == 0,
                            "inactive Rosie cannot supply physical company or award an invitation");
                        rosie.gameObject.SetActive(true);
                        yield return null;
                    }
                    // If Company's second parameter is by reference, reflection Invoke writes its
                    // final value back into this array, which is why the log reads
                    // companyArguments[1] as the mask.
                    object[] companyArguments = { step, 0 };
                    bool companyDebugValue = (bool)typeof(BamboohushExpedition).GetMethod("Company", Private)
                        .Invoke(expedition, companyArguments);
                    bool groundedDebugValue = (bool)typeof(BamboohushExpedition).GetMethod("Grounded", Private)
                        .Invoke(expedition, new object[] { rosie.transform });
                    Debug.Log("BAMBOOHUSH_ELIGIBILITY step=" + step + " available=" + expedition.IsAvailable +
                        " accepted=" + MissionTimelineController.IsAccepted(IslandExpeditionMissions.Order[step]) +
                        " tracked=" + MissionTimelineController.IsTracked(IslandExpeditionMissions.Order[step]) +
                        " blocked=" + MissionTimelineController.BlocksContextInput +
                        " company=" + companyDebugValue + " mask=" + companyArguments[1] +
                        " RosiePosition=" + rosie.transform.position +
                        " RosieGround=" + groundedDebugValue + " RosieState=" + rosie.State +
                        " traversal=" + rosie.IsTreeTraversalActive +
                        " assignment=" + rosie.HasActiveAssignment);
                    // A failed start is captured before the Require so the failing scene is kept.
                    bool started = expedition.TryInteract();
                    if (!started)
                        yield return Capture("Bamboohush-interaction-failure-" + step);
                    Require(started, "physical interaction starts mission " + (step + 1) + " find " + find);
                    // For multi-find steps a second interaction at the same mark must fail, except
                    // after the last find. These steps have no receipt wait loop, so the count
                    // check after the find loop relies on the final interaction awarding the
                    // receipt at once.
                    if (step is 2 or 4)
                    {
                        if (find < finds - 1)
                            Require(!expedition.TryInteract(), "same habitat mark cannot award a second distinct find");
                    }
                    else
                    {
                        // At step 0, one real second with time paused must award nothing; normal
                        // time is restored before waiting for the receipt.
                        if (step == 0)
                        {
                            Time.timeScale = 0f;
                            yield return new WaitForSecondsRealtime(1f);
                            Require(owner.State.Bamboohush.CompletedCount == 0,
                                "paused time cannot award invitation company");
                            Time.timeScale = 1f;
                        }
                        // Step 6 gets 110 seconds and the rest get 15. The loop ends once the
                        // count passes step; for example, step 5 waits until the count reaches 6.
                        silhouetteUntil = Time.realtimeSinceStartup + (step == 6 ? 110 : 15);
                        bool capturedWalk = false;
                        while (owner.State.Bamboohush.CompletedCount <= step &&
                            Time.realtimeSinceStartup < silhouetteUntil)
                        {
                            // While the step 6 crossing is pending, the camera follows the panda.
                            // The first frame it moves triggers one pair of walking captures
                            // around the skin motion proof.
                            if (step == 6 && BamboohushDetail.Active)
                            {
                                Camera.main.transform.LookAt(BamboohushDetail.Active.Panda.transform.position +
                                    Vector3.up * 0.7f);
                                if (!capturedWalk && BamboohushDetail.Active.Panda.IsMoving)
                                {
                                    capturedWalk = true;
                                    yield return Capture("Bamboohush-panda-walking");
                                    yield return PandaSkinMotionProof(BamboohushDetail.Active.Panda, true);
                                    yield return Capture("Bamboohush-panda-walking-later");
                                }
                            }
                            yield return null;
                        }
                    }
                }
                // The receipt count and the journal's completion must agree. On a mismatch, pause,
                // input blocking and positions are logged and a capture is taken first.
                if (owner.State.Bamboohush.CompletedCount != step + 1)
                {
                    Debug.Log("BAMBOOHUSH_RECEIPT_WAIT_FAILED step=" + step +
                        " count=" + owner.State.Bamboohush.CompletedCount + " paused=" + (Time.timeScale <= 0f) +
                        " blocked=" + MissionTimelineController.BlocksContextInput +
                        " player=" + player.position + " Rosie=" + rosie.transform.position);
                    yield return Capture("Bamboohush-receipt-failure-" + step);
                }
                Require(owner.State.Bamboohush.CompletedCount == step + 1 &&
                    MissionTimelineController.IsComplete(IslandExpeditionMissions.Order[step]),
                    "actual experience receipt and journal agree at mission " + (step + 1));
                typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(timeline, null);
                Time.timeScale = 1f;
                if (step == 3)
                    yield return Capture("Bamboohush-panda-observation");
                if (step == 6)
                {
                    // A CrossingSerial above zero shows the panda actually used the crossing
                    // during step 6.
                    Require(BamboohushDetail.Active.Panda.CrossingSerial > 0,
                        "panda actually traversed the restored dry crossing");
                    yield return Capture("Bamboohush-restored-crossing");
                }
            }

            // After all ten missions the saved state is snapshotted. TryInteract is retried every
            // frame for up to 10 seconds, and 9 seconds after the rest starts the count must still
            // be 10 with an identical save string.
            yield return new WaitForSecondsRealtime(0.3f);
            string beforeRepeat = DradeRaSave.LoadHavenOccasionsState();
            float repeatUntil = Time.realtimeSinceStartup + 10f;
            bool restStarted = false;
            while (!restStarted && Time.realtimeSinceStartup < repeatUntil)
            {
                restStarted = expedition.TryInteract();
                if (!restStarted) yield return null;
            }
            Require(restStarted,
                "the completed island still offers its actual shared rest once physical company settles");
            yield return new WaitForSecondsRealtime(9f);
            Require(owner.State.Bamboohush.CompletedCount == 10 &&
                DradeRaSave.LoadHavenOccasionsState() == beforeRepeat,
                "repeating the rest awards no duplicate receipt");
            yield return BamboohushVisualViews(sites);
            string saved = DradeRaSave.LoadHavenOccasionsState();
            // Reconfiguring the owner reloads its state. Both the count and the saved string must
            // match the snapshot taken just before.
            owner.Configure(FantasyDayNightController.Active);
            Require(owner.State.Bamboohush.CompletedCount == 10 &&
                DradeRaSave.LoadHavenOccasionsState() == saved,
                "ten receipts survive owner reload unchanged");

            // The player moves 1100 units away while Rosie stays above the anchor. After one
            // second the detail must still be loaded, since a companion remains on the island.
            Vector3 far = sites.Anchor + new Vector3(0f, 16f, -1100f);
            Move(player, far);
            Move(rosie.transform, sites.Anchor + Vector3.up * 14f);
            Camera.main.transform.position = far;
            yield return new WaitForSecondsRealtime(1f);
            Require(streamer.DetailLoaded, "remaining companion protects loaded island collision");
            // Once Rosie joins the player, the streamer has 30 seconds to unload the detail and
            // show the proxy, and the save must be unchanged.
            Move(rosie.transform, far + Vector3.right * 2f);
            float unloadUntil = Time.realtimeSinceStartup + 30f;
            while (streamer.DetailLoaded && Time.realtimeSinceStartup < unloadUntil)
                yield return null;
            Require(!streamer.DetailLoaded && streamer.ProxyVisible,
                "departure restores silhouette and unloads detailed island");
            Require(DradeRaSave.LoadHavenOccasionsState() == saved,
                "island unload preserves all mission and ecology history");
            Camera.main.transform.LookAt(sites.Anchor + Vector3.up * 30f);
            yield return Capture("Bamboohush-distant-silhouette");
            yield return BamboohushProfile("distant");
        }

        /// <summary>
        /// Starts the marine comparison by recording the global region count and the ocean's fog
        /// settings. FinishBamboohushMarineReview compares against and restores these. The ocean is
        /// taken as the water volume with the largest private volumeExtent x; First throws if there
        /// are no volumes.
        /// </summary>
        private IEnumerator BeginBamboohushMarineReview(BamboohushSites sites)
        {
            originalMarineCount = Shader.GetGlobalFloat("_WaterAbsorptionRegionCount");
            System.Type volumeType = typeof(WaterVolume);
            FieldInfo extent = volumeType.GetField("volumeExtent", Private);
            WaterVolume ocean = System.Linq.Enumerable.First(
                System.Linq.Enumerable.OrderByDescending(Object.FindObjectsByType<WaterVolume>(),
                    volume => ((Vector3)extent.GetValue(volume)).x));
            originalOceanFog = volumeType.GetField("waterFogSettings", Private).GetValue(ocean);
            originalOceanFogJson = JsonUtility.ToJson(originalOceanFog);
            // SingleOrDefault returns null when no region name contains "Haven" and throws if
            // several do.
            marineReviewRegion = System.Linq.Enumerable.SingleOrDefault(
                Object.FindObjectsByType<MarineAbsorptionRegion>(), region => region.name.Contains("Haven"));
            if (!marineReviewRegion)
            {
                // The temporary object stays inactive while the region is added and configured, so
                // any OnEnable runs only at SetActive(true), after Configure.
                temporaryMarineReview = new GameObject("Isolated Bamboohush coastal absorption comparison");
                temporaryMarineReview.SetActive(false);
                temporaryMarineReview.transform.position = sites.Anchor;
                marineReviewRegion = temporaryMarineReview.AddComponent<MarineAbsorptionRegion>();
                marineReviewRegion.Configure(new Vector2(260f, 230f), 0.5f, 0.5f);
                temporaryMarineReview.SetActive(true);
            }
            // At the anchor, the effective density for 0.065 must come out as about 0.5.
            Require(Mathf.Approximately(
                MarineAbsorptionRegion.EffectiveDensityAt(sites.Anchor, 0.065f), 0.5f),
                "local marine appearance uses the bounded island region");
            // The open-ocean density is measured with the region disabled and again with it
            // enabled. Equal values show the region does not reach that point.
            Vector3 openOcean = new Vector3(-430f, 10.25f, -100f);
            marineReviewRegion.enabled = false;
            float haven = MarineAbsorptionRegion.EffectiveDensityAt(openOcean, 0.065f);
            marineReviewRegion.enabled = true;
            Require(Mathf.Approximately(
                MarineAbsorptionRegion.EffectiveDensityAt(openOcean, 0.065f), haven),
                "local marine appearance leaves Haven's absorption unchanged");
            yield return new WaitForSecondsRealtime(1f);
            yield return Capture("Bamboohush-local-absorption-aerial");
        }

        /// <summary>
        /// Finishes the marine comparison by capturing a fixed Haven coast view at noon with the
        /// region enabled, then disabled. It then checks the stored state and restores the camera
        /// pose saved at the start.
        /// </summary>
        private IEnumerator FinishBamboohushMarineReview()
        {
            Camera camera = Camera.main;
            Vector3 position = camera.transform.position;
            Quaternion rotation = camera.transform.rotation;
            FantasyDayNightController.Active.SetTimeOfDay(12f);
            camera.transform.position = new Vector3(-448f, 23f, -122f);
            camera.transform.LookAt(new Vector3(-414f, 10.25f, -106f));
            yield return new WaitForSecondsRealtime(1f);
            yield return Capture("Haven-local-absorption-region-enabled");
            marineReviewRegion.enabled = false;
            yield return new WaitForSecondsRealtime(1f);
            yield return Capture("Haven-local-absorption-region-disabled");
            marineReviewRegion.enabled = true;
            // The stored fog value is serialized again and must match the JSON taken when the
            // review began.
            Require(JsonUtility.ToJson(originalOceanFog) == originalOceanFogJson,
                "local marine region preserves the complete accepted ocean fog configuration");
            // Object.Destroy takes effect at the end of the frame, so one frame passes before the
            // shader region count is compared with its original value.
            if (temporaryMarineReview)
                Object.Destroy(temporaryMarineReview);
            yield return null;
            Require(Shader.GetGlobalFloat("_WaterAbsorptionRegionCount") == originalMarineCount,
                "isolated marine comparison cleans up its registration");
            camera.transform.SetPositionAndRotation(position, rotation);
        }
    }
}
