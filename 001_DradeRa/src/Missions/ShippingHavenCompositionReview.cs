/*
 * Runs a review pass in the Unity player that is turned on from the command line. Before the first
 * scene loads, it seeds an isolated save with completed campaign progress and any fixture
 * overrides. A host component that persists across scenes then waits for the main world scene,
 * captures screenshots and writes verdicts to the log. Start chooses a path from further switches:
 * it either hands off to another review routine or runs its own fixed settlement views, optional
 * dragonette traversal checks and per-activity preview checks. Coroutines steer the camera only
 * through requestedPosition and requestedRotation, which LateUpdate applies every frame while
 * reviewCamera is set.
 */
namespace DradeRa.Missions
{
    using System;
    using System.Collections;
    using System.IO;
    using System.Linq;
    using UnityEngine;
    using UnityEngine.SceneManagement;

    /// <summary>
    /// The very high execution order makes this LateUpdate run after that of most other scripts, so
    /// the camera pose it writes overrides poses set by other camera scripts in the same frame.
    /// </summary>
    [DefaultExecutionOrder(32000)]
    /// <summary>
    /// Deterministic authored-composition evidence: completed settlement and incomplete preview.
    /// </summary>
    public sealed class ShippingHavenCompositionReview : MonoBehaviour
    {
        /// <summary>
        /// Switch that turns on the whole review; when the next argument does not start with a
        /// dash, Start uses it as the screenshot and report directory.
        /// </summary>
        private const string Flag = "-havenCompositionReview";
        /// <summary>
        /// One save integer written by Install; its key must start with "DradeRa." or the whole
        /// fixture is rejected with an exception.
        /// </summary>
        [Serializable] private sealed class StateEntry { public string key; public int value; }
        /// <summary>
        /// Expected activity position on the layout's local XZ plane; Start fails when the live
        /// owner sits more than 0.15 units away from it.
        /// </summary>
        [Serializable] private sealed class ReviewLocation { public int id; public float x; public float z; }
        /// <summary>
        /// JSON fixture read from -havenCompositionState. Install writes entries and activeMission
        /// into the save, while activities, exerciseInteractions, inviteGale and expectedLocations
        /// steer the checks in Start.
        /// </summary>
        [Serializable] private sealed class ReviewState { public StateEntry[] entries; public string activeMission; public int[] activities; public bool exerciseInteractions; public bool inviteGale; public ReviewLocation[] expectedLocations; }
        /// <summary>
        /// One camera view from the -worldReviewViews JSON, with hour starting at 11 and lunarDay
        /// at 15; a negative hour leaves the day-night controller unchanged for that view.
        /// </summary>
        [Serializable] private sealed class WorldReviewView { public string name; public Vector3 position; public Vector3 target; public float hour = 11f; public int lunarDay = 15; }
        [Serializable] private sealed class WorldReviewViews { public WorldReviewView[] views; }
        /// <summary>
        /// Static because Install parses it before any instance exists; it stays null when no state
        /// file was given, which is why Start reads it through null checks.
        /// </summary>
        private static ReviewState fixture;
        /// <summary>
        /// Camera that LateUpdate pins each frame; setting it to null stops the override, as Start
        /// does before the cave roof review.
        /// </summary>
        private Camera reviewCamera;
        private Vector3 requestedPosition;
        private Quaternion requestedRotation;
        /// <summary>
        /// Lets another routine take over the pinned camera; the rotation looks from position
        /// toward target with world up, so the two points must differ to give a real look
        /// direction.
        /// </summary>
        public void SetCompassReviewView(Camera camera, Vector3 position, Vector3 target)
        {
            reviewCamera = camera;
            requestedPosition = position;
            requestedRotation = Quaternion.LookRotation(target - position, Vector3.up);
        }
        /// <summary>
        /// Re-enables the camera and reapplies the requested pose every frame, so coroutines only
        /// update the two requested fields and any earlier camera movement in the frame is
        /// overwritten.
        /// </summary>
        private void LateUpdate()
        {
            // Unity's bool conversion also treats a destroyed camera as absent, so the override
            // simply stops.
            if (!reviewCamera) return;
            reviewCamera.enabled = true;
            reviewCamera.transform.SetPositionAndRotation(requestedPosition, requestedRotation);
        }

        /// <summary>
        /// Runs once before the first scene loads, so the save is already seeded when scene objects
        /// first read progress.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Install()
        {
            // Without the switch nothing is written and no host is created, so no review runs.
            if (!Environment.GetCommandLineArgs().Contains(Flag)) return;
            Application.runInBackground = true;
            // Called before every save write below; Start pairs it with EndIsolatedContractTest on
            // its final exit path.
            DradeRaSave.BeginIsolatedContractTest("HavenCompositionReview");
            // Review is canonical: no optional narrative may remain before its canonical fixture.
            DradeRaSave.ClearKnownProgress();
            // Marks every mission found under Resources/Missions as accepted and complete; this is
            // the completed-settlement baseline that fixture entries may later overwrite.
            foreach (MissionDefinition mission in Resources.LoadAll<MissionDefinition>("Missions"))
            {
                DradeRa.Persistence.SyncedPlayerPrefs.SetInt(DradeRaSave.Key("DradeRa.Mission.Accepted." + mission.MissionId), 1);
                DradeRa.Persistence.SyncedPlayerPrefs.SetInt(DradeRaSave.Key("DradeRa.Mission.Complete." + mission.MissionId), 1);
            }
            // int.MaxValue sets every bit of the activity mask except the sign bit.
            DradeRa.Persistence.SyncedPlayerPrefs.SetInt(DradeRaSave.CanonicalActivityMaskKey, int.MaxValue);
            DradeRa.Persistence.SyncedPlayerPrefs.SetInt(DradeRaSave.AllDragonettesCelebratedKey, 1);
            DradeRa.Persistence.SyncedPlayerPrefs.SetInt(DradeRaSave.ColdHearthLitKey, 1);
            // The collected and delivered masks get their low eleven bits set and the observation
            // mask its low eight, and the carried item is written as -1.
            DradeRa.Persistence.SyncedPlayerPrefs.SetInt(DradeRaSave.HearthCollectedMaskKey, 0b11111111111);
            DradeRa.Persistence.SyncedPlayerPrefs.SetInt(DradeRaSave.HearthDeliveredMaskKey, 0b11111111111);
            DradeRa.Persistence.SyncedPlayerPrefs.SetInt(DradeRaSave.HearthObservationMaskKey, 0b11111111);
            DradeRa.Persistence.SyncedPlayerPrefs.SetInt(DradeRaSave.HearthCarriedItemKey, -1);
            const string domestic = "DradeRa.HavenDomestic.";
            // Three domestic prerequisite flags are set to 1 under the shared prefix.
            foreach (string prerequisite in new[] { "WoodRackBuilt", "WoodHarvestTaught", "WoodCollectedWithViolet" })
                DradeRa.Persistence.SyncedPlayerPrefs.SetInt(DradeRaSave.Key(domestic + prerequisite), 1);
            // Stock and delivered wood counts are both set to 12.
            DradeRa.Persistence.SyncedPlayerPrefs.SetInt(DradeRaSave.Key(domestic + "WoodStock"), 12);
            DradeRa.Persistence.SyncedPlayerPrefs.SetInt(DradeRaSave.Key(domestic + "WoodDelivered"), 12);
            // Ids 0 through 7 are each marked both resident and hatched.
            for (int id = 0; id < 8; id++)
            {
                DradeRa.Persistence.SyncedPlayerPrefs.SetInt(DradeRaSave.DragonetteResidentKeyPrefix + id, 1);
                DradeRa.Persistence.SyncedPlayerPrefs.SetInt(DradeRaSave.DragonetteHatchedKeyPrefix + id, 1);
            }
            // The fixture is applied after the baseline, so an entry with the same key overwrites
            // the baseline value.
            string[] args = Environment.GetCommandLineArgs();
            int stateArg = Array.IndexOf(args, "-havenCompositionState");
            // The switch must be followed by a path; a missing file or malformed JSON throws here,
            // before the host object exists.
            if (stateArg >= 0 && stateArg + 1 < args.Length)
            {
                fixture = JsonUtility.FromJson<ReviewState>(File.ReadAllText(args[stateArg + 1]));
                // A missing entries array is treated as empty.
                foreach (StateEntry entry in fixture.entries ?? Array.Empty<StateEntry>())
                {
                    // Entries are checked one at a time, so a bad key throws after the entries
                    // before it have already been written.
                    if (string.IsNullOrEmpty(entry.key) || !entry.key.StartsWith("DradeRa.", StringComparison.Ordinal))
                        throw new InvalidOperationException("Review fixture contains an invalid save key.");
                    DradeRa.Persistence.SyncedPlayerPrefs.SetInt(DradeRaSave.Key(entry.key), entry.value);
                }
                // Only a non-empty activeMission is written; otherwise the active mission key is
                // left as the earlier writes set it.
                if (!string.IsNullOrEmpty(fixture.activeMission))
                    DradeRa.Persistence.SyncedPlayerPrefs.SetString(DradeRaSave.Key("DradeRa.Mission.Active"), fixture.activeMission);
            }
            // The host survives the scene load that Start triggers, which keeps the review
            // coroutine alive.
            GameObject host = new("ShippingHavenCompositionReview");
            DontDestroyOnLoad(host);
            host.AddComponent<ShippingHavenCompositionReview>();
        }

        /// <summary>
        /// Drives the dragonette with recovery order 0 across three beach lanes, once in each
        /// direction, through its non-public movement step. It fails if the dragonette leaves a
        /// clearance band above the terrain or takes more than 15 real seconds. Example: lane 6.75
        /// forward runs from local x -13.6 to -18.5 at z 6.75, and reverse swaps the two ends.
        /// </summary>
        private IEnumerator ReviewBeachCrossings(Transform layout, string directory)
        {
            // Single throws unless exactly one controller has recovery order 0.
            var dragon = FindObjectsByType<DradeRa.Creatures.Dragonettes.DragonetteRecoveryController>(FindObjectsSortMode.None).Single(d => d.RecoveryOrder == 0);
            // The motion harness owns the root.
            foreach (var behaviour in dragon.GetComponents<MonoBehaviour>()) behaviour.enabled = false;
            // A kinematic body keeps gravity and collisions from moving the dragonette between the
            // steps this routine drives.
            var body = dragon.GetComponent<Rigidbody>();
            if (body) body.isKinematic = true;
            // Reflection reaches the resident's own movement step; each call passes the
            // destination and 1.5, the same arguments ReviewWorldCrossings uses.
            var move = typeof(DradeRa.Creatures.Dragonettes.DragonetteRecoveryController).GetMethod("MoveResidentTowards",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            if (move == null) throw new InvalidOperationException("Resident movement method missing.");
            // Only the terrain with this data name is sampled; Single throws if it is missing or
            // appears twice among the active terrains.
            var terrain = Terrain.activeTerrains.Single(t => t.terrainData.name == "HavenExactLayoutTerrain1025");
            var cycle = FindFirstObjectByType<DradeRa.Atmosphere.FantasyDayNightController>();
            // Lighting is fixed at 11 o'clock for every crossing capture.
            cycle?.SetTimeOfDay(11f);
            foreach (float lane in new[] { 4f, 6.75f, 9f })
            foreach (bool reverse in new[] { false, true })
            {
                // Endpoints are given in layout-local space, so the lanes follow the layout's
                // position and rotation in the world.
                Vector3 start = layout.TransformPoint(new Vector3(reverse ? -18.5f : -13.6f, 0f, lane));
                Vector3 end = layout.TransformPoint(new Vector3(reverse ? -13.6f : -18.5f, 0f, lane));
                // SampleHeight is relative to the terrain's origin, so the terrain Y is added,
                // plus 0.025 to start just above the ground.
                start.y = terrain.SampleHeight(start) + terrain.transform.position.y + .025f;
                end.y = terrain.SampleHeight(end) + terrain.transform.position.y + .025f;
                dragon.transform.position = start;
                if (body) body.position = start;
                // Pushes the teleport into the physics scene before the first move step queries
                // colliders.
                Physics.SyncTransforms();
                // Uses real time, so the 15 second limit does not depend on timeScale.
                float deadline = Time.realtimeSinceStartup + 15f;
                // Start values lie outside any accepted clearance, so the first sample replaces
                // both.
                float minClearance = 100f, maxClearance = -100f;
                bool captured = false;
                // Only horizontal distance counts, so terrain height cannot stop the loop from
                // ending; coming within 0.12 units counts as arrival.
                while (Vector2.Distance(new Vector2(dragon.transform.position.x, dragon.transform.position.z), new Vector2(end.x, end.z)) > .12f)
                {
                    if (Time.realtimeSinceStartup > deadline) throw new InvalidOperationException($"Dragon stalled at beach lane {lane} reverse={reverse} position={dragon.transform.position}");
                    // One movement step per frame toward end, followed by a physics sync so the
                    // next height sample sees the new position.
                    move.Invoke(dragon, new object[] { end, 1.5f }); Physics.SyncTransforms();
                    float terrainY = terrain.SampleHeight(dragon.transform.position) + terrain.transform.position.y;
                    float clearance = dragon.transform.position.y - terrainY;
                    minClearance = Mathf.Min(minClearance, clearance); maxClearance = Mathf.Max(maxClearance, clearance);
                    // The accepted clearance runs from -0.18 to 0.35. On failure the message lists
                    // every downward ray hit from 4 units above, leaving out the dragonette's own
                    // colliders, to show what it was standing on.
                    if (clearance < -.18f || clearance > .35f) throw new InvalidOperationException($"Dragon lost ground at lane {lane}: clearance={clearance} position={dragon.transform.position:F3} hits={string.Join(";", Physics.RaycastAll(dragon.transform.position + Vector3.up * 4f, Vector3.down, 12f, ~0, QueryTriggerInteraction.Ignore).Where(h => !h.transform.IsChildOf(dragon.transform)).Select(h => $"{h.collider.name}@{h.point.y:F3}"))}");
                    // Chase camera sits 3 right, 2.5 up and 4 back from the dragonette, aimed 0.6
                    // above its root.
                    requestedPosition = dragon.transform.position + new Vector3(3f, 2.5f, -4f);
                    requestedRotation = Quaternion.LookRotation(dragon.transform.position + Vector3.up * .6f - requestedPosition);
                    // Takes one screenshot per crossing, once the dragonette is more than 2 units
                    // from its start; this is skipped when no camera is pinned.
                    if (reviewCamera && !captured && Vector3.Distance(dragon.transform.position, start) > 2f)
                    {
                        // Waiting for the end of the frame captures the frame after the chase pose
                        // has been rendered.
                        yield return new WaitForEndOfFrame();
                        ScreenCapture.CaptureScreenshot(Path.Combine(directory, $"BeachCrossing-{lane}-{reverse}.png"));
                        captured = true;
                    }
                    yield return null;
                }
                // This is reached only when the loop ends normally, so each log line reports a
                // passing crossing with its observed clearance range.
                Debug.Log($"BEACH_DRAGON_CROSSING pass=True lane={lane} reverse={reverse} minClearance={minClearance:F3} maxClearance={maxClearance:F3}");
            }
        }

        /// <summary>
        /// Walks the same dragonette over three bridges, once in each direction, using pairs of
        /// route landings as endpoints. Clearance is measured against the nearest raycast surface
        /// below rather than terrain, so bridge decks count as ground. Each walk may take 180 real
        /// seconds, and clearance must stay between -0.2 and 0.4.
        /// </summary>
        private IEnumerator ReviewWorldCrossings(string directory)
        {
            var dragon = FindObjectsByType<DradeRa.Creatures.Dragonettes.DragonetteRecoveryController>(FindObjectsSortMode.None).Single(d => d.RecoveryOrder == 0);
            foreach (var behaviour in dragon.GetComponents<MonoBehaviour>()) behaviour.enabled = false;
            var body = dragon.GetComponent<Rigidbody>();
            if (body) body.isKinematic = true;
            var move = typeof(DradeRa.Creatures.Dragonettes.DragonetteRecoveryController).GetMethod("MoveResidentTowards", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            // Routes are read in pairs: entries 2b and 2b+1 are the two landings of bridge b, so
            // the loop below reads the first six.
            var routes = FindFirstObjectByType<DradeRa.Environments.RiverCrossingApproaches>().routes;
            FindFirstObjectByType<DradeRa.Atmosphere.FantasyDayNightController>()?.SetTimeOfDay(11f);
            for (int bridge = 0; bridge < 3; bridge++)
            foreach (bool reverse in new[] { false, true })
            {
                // Route references are a traversable origin-to-origin contract; the overlapping
                // river bodies do not extend beside the authored bridge surface.
                var from = routes[bridge * 2].landing;
                var to = routes[bridge * 2 + 1].landing;
                // Example: landings at (0,0,0) and (10,0,0) give outward (1,0,0), so the walk runs
                // from (-2,0,0) to (12,0,0), starting and ending 2 units off each landing.
                var outward = to - from; outward.y = 0f; outward.Normalize();
                from -= outward * 2f; to += outward * 2f;
                if (reverse) (from, to) = (to, from);
                // The start height comes from a ray cast from 2 units above, so the dragonette
                // starts 0.025 above the nearest surface there; only the horizontal end position
                // matters for arrival.
                from.y = WorldCrossingFloor(from + Vector3.up * 2f, dragon.transform) + .025f;
                dragon.transform.position = from;
                if (body) body.position = from;
                Physics.SyncTransforms();
                float watchdog = Time.realtimeSinceStartup + 180f, minimum = 100f, maximum = -100f;
                bool captured = false;
                while (Vector2.Distance(new Vector2(dragon.transform.position.x, dragon.transform.position.z), new Vector2(to.x, to.z)) > .12f)
                {
                    if (Time.realtimeSinceStartup > watchdog) throw new InvalidOperationException($"Dragon stalled on bridge {bridge} reverse={reverse} position={dragon.transform.position}");
                    move.Invoke(dragon, new object[] { to, 1.5f }); Physics.SyncTransforms();
                    // The floor ray starts 0.6 above the root, so the surface under the dragonette
                    // is still hit when the root dips slightly below it.
                    float floor = WorldCrossingFloor(dragon.transform.position + Vector3.up * .6f, dragon.transform);
                    float clearance = dragon.transform.position.y - floor;
                    minimum = Mathf.Min(minimum, clearance); maximum = Mathf.Max(maximum, clearance);
                    if (clearance < -.2f || clearance > .4f) throw new InvalidOperationException($"Dragon lost bridge contact {bridge} clearance={clearance}");
                    requestedPosition = dragon.transform.position + new Vector3(5f, 3f, -6f);
                    requestedRotation = Quaternion.LookRotation(dragon.transform.position + Vector3.up * .6f - requestedPosition);
                    // A single capture is taken once the dragonette has covered 45% of the
                    // straight-line start-to-end distance, around the middle of the walk.
                    if (!captured && Vector3.Distance(dragon.transform.position, from) > Vector3.Distance(from, to) * .45f)
                    {
                        yield return new WaitForEndOfFrame();
                        ScreenCapture.CaptureScreenshot(Path.Combine(directory, $"BridgeWalk-{bridge}-{reverse}.png")); captured = true;
                    }
                    yield return null;
                }
                Debug.Log($"WORLD_DRAGON_BRIDGE_WALK pass=True bridge={bridge} reverse={reverse} minimumClearance={minimum:F3} maximumClearance={maximum:F3}");
            }
        }

        /// <summary>
        /// Returns the Y of the nearest non-trigger hit within 150 units straight down, skipping
        /// colliders under the dragonette's own transform. RaycastAll results are unordered, hence
        /// the sort by distance. Throws when nothing lies below.
        /// </summary>
        private static float WorldCrossingFloor(Vector3 origin, Transform dragon)
        {
            var hits = Physics.RaycastAll(origin, Vector3.down, 150f, ~0, QueryTriggerInteraction.Ignore).Where(h => !h.transform.IsChildOf(dragon)).OrderBy(h => h.distance).ToArray();
            if (hits.Length == 0) throw new InvalidOperationException("No bridge ground below resident.");
            return hits[0].point.y;
        }

        /// <summary>
        /// Places the player in the moat feed current, lets it settle for one second, then measures
        /// horizontal drift over two seconds of fixed time. It passes if the player is still
        /// swimming, the speed is strictly between 1.35 and 1.7, and the drift is within about 26
        /// degrees of the sampled flow (dot above 0.9). Example: 3.06 units in 2.0 seconds gives
        /// 1.53.
        /// </summary>
        private IEnumerator ReviewMoatCurrent(string directory)
        {
            var source = GameObject.Find("Generated/Water/Stream Currents/Haven Moat Feed Water");
            var field = source.GetComponent<DradeRa.Water.RiverCurrentField>();
            var vertices = source.GetComponent<MeshFilter>().sharedMesh.vertices;
            var player = FindFirstObjectByType<WowDragonController>();
            var body = player.GetComponent<Rigidbody>();
            // The start is the midpoint of two fixed vertices of the water mesh, in world space,
            // lowered by 0.65.
            Vector3 start = source.transform.TransformPoint((vertices[405] + vertices[413]) * .5f);
            start.y -= .65f; body.position = start; player.transform.position = start; body.linearVelocity = Vector3.zero;
            Physics.SyncTransforms();
            yield return new WaitForSeconds(1f);
            // Measurement starts from where the body is after the settling second, not from the
            // teleport point.
            start = body.position;
            // fixedTime follows the physics steps that move the body, so elapsed matches the
            // simulated time.
            float started = Time.fixedTime;
            // Flow is sampled once at the settled position and serves as the reference direction
            // for the whole measurement.
            if (!player.IsSwimming || !field.TrySample(start, out Vector3 flow)) throw new InvalidOperationException("Moat review did not enter the current while swimming.");
            requestedPosition = start + new Vector3(7f, 6f, -8f); requestedRotation = Quaternion.LookRotation(start - requestedPosition);
            yield return new WaitForSeconds(2f);
            // Vertical motion is dropped, so bobbing in the water does not add to the speed.
            Vector3 delta = body.position - start; delta.y = 0f;
            float elapsed = Time.fixedTime - started;
            float speed = delta.magnitude / elapsed;
            bool pass = player.IsSwimming && speed > 1.35f && speed < 1.7f && Vector3.Dot(delta.normalized, flow.normalized) > .9f;
            string report = $"MOAT_FLOAT_REVIEW pass={pass} speed={speed:F3} expected=1.53 distance={delta.magnitude:F3} elapsed={elapsed:F3} swimming={player.IsSwimming} isolatedSave=True";
            // The report is written before the pass check, so a failing run still leaves
            // MoatFloat.txt behind.
            File.WriteAllText(Path.Combine(directory, "MoatFloat.txt"), report);
            Debug.Log(report);
            if (!pass) throw new InvalidOperationException(report);
        }

        /// <summary>
        /// Entry coroutine. It brings the world scene up, waits ten real seconds, then tests
        /// switches in a fixed order. Most branches end Start once their review is done. The
        /// headland, moat and cave switches instead fall through to the steps after them.
        /// </summary>
        private IEnumerator Start()
        {
            // Windowed 1920x1080, so all screenshots share one size.
            Screen.SetResolution(1920, 1080, false);
            var scene = SceneManager.GetActiveScene();
            if (scene.name != "CartoonDargonVerySmall")
            {
                // The live world cannot be framed or traversed from the boot scene.
                // Cross the same branded loading boundary that player Continue uses,
                // rather than switching through a pre-loaded visible bootstrap scene.
                if (Environment.GetCommandLineArgs().Contains("-worldReviewNormalLoading"))
                {
                    // Waits one frame before looking up the loading screen object.
                    yield return null;
                    var loading = FindFirstObjectByType<BrandedLoadingScreen>();
                    if (loading == null) throw new InvalidOperationException("Normal-loading review requires the branding scene.");
                    DradeRaSave.MarkProgress();
                    // Waits on the active scene name, so the branch ends whenever ResumeGame's
                    // route makes the world scene active.
                    loading.ResumeGame();
                    while (SceneManager.GetActiveScene().name != "CartoonDargonVerySmall") yield return null;
                }
                else
                {
                    // Loads the world scene directly, without going through the loading screen.
                    var load = SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
                    while (!load.isDone) yield return null;
                }
            }
            // Ten real seconds for the world to settle before any review step runs.
            yield return new WaitForSecondsRealtime(10f);
            string[] campaignArgs = Environment.GetCommandLineArgs();
            // The headland check runs first and then falls through to the remaining branches.
            if (Array.IndexOf(campaignArgs, "-flightHeadlandReview") >= 0) yield return FlightHeadlandReview.Verify();
            int campaignArg = Array.IndexOf(campaignArgs, "-campaignCompassReview");
            if (campaignArg >= 0)
            {
                // The argument after the switch is passed on as it is; the run quits with code 0
                // two seconds after the audit returns.
                yield return CampaignCompassAudit.Run(campaignArgs[campaignArg + 1], true);
                yield return new WaitForSecondsRealtime(2f);
                Application.Quit(0);
                yield break;
            }
            int aquaticArg = Array.IndexOf(campaignArgs, "-aquaticRoamingReview");
            // Each aquatic branch hands the rest of the run to its capture routine and ends Start
            // when that routine returns.
            if (aquaticArg >= 0 && aquaticArg + 1 < campaignArgs.Length)
            {
                yield return DradeRa.Aquatic.AquaticRoamingReview.Capture(campaignArgs[aquaticArg + 1], true, 2400f);
                yield break;
            }
            int turtleArg = Array.IndexOf(campaignArgs, "-turtleReview");
            if (turtleArg >= 0 && turtleArg + 1 < campaignArgs.Length)
            {
                yield return DradeRa.Aquatic.HavenTurtleReview.Capture(campaignArgs[turtleArg + 1], true);
                yield break;
            }
            // The Interactive form of each switch selects the same branch and passes true to its
            // capture routine.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-reefReview") >= 0 || Array.IndexOf(Environment.GetCommandLineArgs(), "-reefReviewInteractive") >= 0)
            {
                yield return DradeRa.Aquatic.HavenReefReview.Capture(Array.IndexOf(Environment.GetCommandLineArgs(), "-reefReviewInteractive") >= 0);
                yield break;
            }
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-crabReview") >= 0 || Array.IndexOf(Environment.GetCommandLineArgs(), "-crabReviewInteractive") >= 0)
            {
                yield return DradeRa.Aquatic.CrabShoreReview.Capture(Array.IndexOf(Environment.GetCommandLineArgs(), "-crabReviewInteractive") >= 0);
                yield break;
            }
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-dolphinReview") >= 0 || Array.IndexOf(Environment.GetCommandLineArgs(), "-dolphinReviewInteractive") >= 0)
            {
                yield return DradeRa.Aquatic.DolphinBayReview.Capture(Array.IndexOf(Environment.GetCommandLineArgs(), "-dolphinReviewInteractive") >= 0);
                yield break;
            }
            // Only runs when the fixture asks for it: invites the recovery-order-0 dragonette
            // through its HUD selection action and fails if the action is refused.
            if (fixture != null && fixture.inviteGale)
            {
                var gale = FindObjectsByType<DradeRa.Creatures.Dragonettes.DragonetteRecoveryController>(FindObjectsSortMode.None).Single(g => g.RecoveryOrder == 0);
                if (!gale.TrySelectFromHud()) throw new InvalidOperationException("Review could not invite Gale using the ordinary companion action.");
                Debug.Log("HAVEN_COMPANION_REVIEW invitedGale=True state=" + gale.State);
            }
            // A missing layout or main camera logs an error and quits with code 29.
            Transform layout = GameObject.Find("Generated/Sanctuary/Haven Exact Layout")?.transform;
            Camera camera = Camera.main;
            if (!layout || !camera) { Debug.LogError("HAVEN_COMPOSITION_REVIEW missing layout/camera"); Application.Quit(29); yield break; }
            // From here on, LateUpdate pins the main camera.
            reviewCamera = camera;
            string[] args = Environment.GetCommandLineArgs();
            // Install only creates this component when the flag is present, so argIndex is never
            // -1 here.
            int argIndex = Array.IndexOf(args, Flag);
            // A following argument that does not start with a dash is the output directory;
            // otherwise a folder under persistentDataPath is used.
            string directory = (argIndex + 1 < args.Length) && !args[argIndex + 1].StartsWith("-")
                ? Path.GetFullPath(args[argIndex + 1]) : Path.Combine(Application.persistentDataPath, "HavenCompositionReview");
            Directory.CreateDirectory(directory);
            if (args.Contains("-caveRoofReview"))
            {
                // Clears the pinned camera so LateUpdate stops overriding it during the cave roof
                // review.
                reviewCamera = null;
                yield return CaveRoofCollisionReview.Run(directory, true);
                yield return new WaitForSecondsRealtime(2f);
                Application.Quit(0);
                yield break;
            }
            if (args.Contains("-dragonPlayReview"))
            {
                yield return DradeRa.Creatures.Dragonettes.DragonettePlayReview.Run(directory, true);
                yield return new WaitForSecondsRealtime(2f);
                Application.Quit(0);
                yield break;
            }
            // The moat check then continues into the steps below it.
            if (args.Contains("-moatCurrentReview"))
                yield return ReviewMoatCurrent(directory);
            if (args.Contains("-worldReviewCave"))
            {
                // The cave scene is loaded additively. Then every child of each transform tagged
                // CaveLights is activated, and each tuner reapplies its atmosphere.
                yield return SceneManager.LoadSceneAsync("CrystalCave", LoadSceneMode.Additive);
                foreach (Transform lightRoot in FindObjectsByType<Transform>(FindObjectsSortMode.None))
                    if (lightRoot.CompareTag("CaveLights")) foreach (Transform lantern in lightRoot) lantern.gameObject.SetActive(true);
                foreach (var tuner in FindObjectsByType<CaveSceneTuner>(FindObjectsSortMode.None)) tuner.ApplyCaveAtmosphere();
            }
            // World views mode: optional bridge walks, then one capture per JSON view, then quit.
            // The fixed settlement views below are not reached.
            int worldViewsArg = Array.IndexOf(args, "-worldReviewViews");
            if (worldViewsArg >= 0 && worldViewsArg + 1 < args.Length)
            {
                if (Array.IndexOf(args, "-worldReviewTraversal") >= 0)
                    yield return ReviewWorldCrossings(directory);
                WorldReviewViews views = JsonUtility.FromJson<WorldReviewViews>(File.ReadAllText(args[worldViewsArg + 1]));
                foreach (WorldReviewView view in views.views)
                {
                    // The lunar day is set before the hour for each view.
                    if (view.hour >= 0f) { FindFirstObjectByType<DradeRa.Atmosphere.FantasyDayNightController>()?.SetLunarDay(view.lunarDay); FindFirstObjectByType<DradeRa.Atmosphere.FantasyDayNightController>()?.SetTimeOfDay(view.hour); }
                    camera.fieldOfView = 55f;
                    requestedPosition = view.position;
                    requestedRotation = Quaternion.LookRotation(view.target - view.position, Vector3.up);
                    // The pose is also applied directly, so the camera moves at once instead of
                    // waiting for LateUpdate.
                    camera.transform.SetPositionAndRotation(requestedPosition, requestedRotation);
                    // Each view gets three real seconds to settle before its capture.
                    yield return new WaitForSecondsRealtime(3f);
                    if (Array.IndexOf(args, "-missionCompassReview") >= 0)
                    {
                        // With -missionCompassReview, every view also requires the mission
                        // timeline to report a compass target, whose label and position are
                        // logged.
                        if (!MissionTimelineController.TryGetCompassTarget(out Transform compassTarget, out string compassLabel))
                            throw new InvalidOperationException("MISSION_COMPASS_REVIEW active fixture has no target.");
                        Debug.Log($"MISSION_COMPASS_REVIEW view={view.name} label='{compassLabel}' target='{compassTarget.name}' position={compassTarget.position:F3} catchCount={DradeRaSave.GaleFishingLessonCatchCount} isolatedSave=True");
                    }
                    yield return new WaitForEndOfFrame();
                    ScreenCapture.CaptureScreenshot(Path.Combine(directory, view.name + ".png"));
                    Debug.Log("WORLD_REVIEW captured=" + view.name);
                }
                yield return new WaitForSecondsRealtime(2f);
                Application.Quit(0);
                yield break;
            }
            // Fixed views as (name, camera position, look target, hour), with both points in
            // layout-local space; every view uses 11 except the dusk view at 20.5.
            var completedViews = new[]
            {
                ("Completed-Aerial", new Vector3(0f, 38f, -42f), new Vector3(0f, 1f, 0f), 11f),
                ("Completed-ComfortGarden", new Vector3(-26f, 5f, -13f), new Vector3(-13f, -3f, -1f), 11f),
                ("Completed-OuterBeach", new Vector3(-16f, 18f, -62f), new Vector3(-10f,-5f, -36f), 11f),
                ("Completed-SouthCoastStones", new Vector3(121f, 3f,-137f), new Vector3(124f,-1f,-132f), 11f),
                ("Completed-EastCoastStones", new Vector3(146f, 4f, 58f), new Vector3(150f, 0f, 63f), 11f),
                ("Completed-BeachStones", new Vector3(-4f,-1f,-43f), new Vector3(-1f,-4.7f,-38f), 11f),
                ("Completed-Shells", new Vector3(3f,-2.5f,-46f), new Vector3(3.5f,-4.7f,-41.8f), 11f),
                ("Completed-ChildrenBeach", new Vector3(-31f, 3f,-4f), new Vector3(-18f,-4.7f, 6f), 11f),
                ("Completed-BeachShallows", new Vector3(-24f,-3.5f,3f), new Vector3(-16f,-4.6f,7f), 11f),
                ("Completed-PoolInterior", new Vector3(20f, 5f,-7f), new Vector3(13.4f,-4f,-0.34f), 11f),
                ("Completed-Wharf", new Vector3(31f, 3f,-8f), new Vector3(23f,-3f, 3f), 11f),
                ("Completed-HearthTable", new Vector3(-2f, 4f,-24f), new Vector3(8f, -3f, -13f), 11f),
                ("Completed-Dusk", new Vector3(-2f, 7f,-28f), new Vector3(0f, 0f, 1f), 20.5f)
            };
            foreach (var view in completedViews)
            {
                FindFirstObjectByType<DradeRa.Atmosphere.FantasyDayNightController>()?.SetTimeOfDay(view.Item4);
                camera.fieldOfView = 52f;
                requestedPosition = layout.TransformPoint(view.Item2);
                requestedRotation = Quaternion.LookRotation(layout.TransformPoint(view.Item3) - requestedPosition, Vector3.up);
                camera.transform.SetPositionAndRotation(requestedPosition, requestedRotation);
                yield return new WaitForSecondsRealtime(2f);
                yield return new WaitForEndOfFrame();
                // After two seconds and a rendered frame, the camera must still be within 0.01 of
                // the requested point; anything further means it was moved before capture, and the
                // run fails.
                if (Vector3.Distance(camera.transform.position, requestedPosition) > .01f)
                    throw new InvalidOperationException("Review camera was displaced before capture.");
                ScreenCapture.CaptureScreenshot(Path.Combine(directory, view.Item1 + ".png"));
                Debug.Log("HAVEN_COMPOSITION_REVIEW captured=" + view.Item1 + " isolatedSave=True completedFixture=True");
            }
            // Beach crossings run only after all fixed settlement views are captured.
            if (args.Contains("-havenBeachCrossing"))
                yield return ReviewBeachCrossings(layout, directory);
            // Each listed id must match a mission activity or a fire target, inactive objects
            // included; SingleOrDefault throws when two objects of the same type share an id.
            foreach (int id in fixture?.activities ?? Array.Empty<int>())
            {
                FindFirstObjectByType<DradeRa.Atmosphere.FantasyDayNightController>()?.SetTimeOfDay(11f);
                var activity = FindObjectsByType<CanonicalMissionActivity>(FindObjectsInactive.Include, FindObjectsSortMode.None).SingleOrDefault(a => a.ActivityId == id);
                var fire = FindObjectsByType<DragonFireTarget>(FindObjectsInactive.Include, FindObjectsSortMode.None).SingleOrDefault(a => a.ActivityId == id);
                // When both types match the id, the activity takes precedence.
                Transform owner = activity ? activity.transform : fire ? fire.transform : null;
                Transform target = activity ? activity.ObjectiveTarget : fire ? fire.ObjectiveTarget : null;
                if (!owner || !target) throw new InvalidOperationException("Missing review activity " + id);
                // The location check is optional per id and compares only XZ in layout space
                // against the 0.15 limit.
                var expected = fixture.expectedLocations?.SingleOrDefault(p => p.id == id);
                if (expected != null)
                {
                    Vector3 localPosition = layout.InverseTransformPoint(owner.position);
                    float drift = Vector2.Distance(new Vector2(localPosition.x, localPosition.z), new Vector2(expected.x, expected.z));
                    Debug.Log($"HAVEN_AUTHORED_LOCATION_REVIEW id={id} drift={drift:F3}");
                    if (drift > .15f) throw new InvalidOperationException("Runtime relocated activity " + id + " away from its reviewed destination.");
                }
                // Framing uses enabled, not force-hidden mesh renderers under active objects of
                // the target, leaving out the renderer named Stable Ground Light Pool; their
                // combined bounds set the camera aim and the in-frame test.
                var renderers = target.GetComponentsInChildren<MeshRenderer>(false).Where(r => r.enabled && !r.forceRenderingOff && r.name != "Stable Ground Light Pool").ToArray();
                if (renderers.Length == 0) throw new InvalidOperationException("No active physical preview for " + id);
                Bounds bounds = renderers[0].bounds;
                foreach (var renderer in renderers.Skip(1)) bounds.Encapsulate(renderer.bounds);
                GameObject player = GameObject.FindGameObjectWithTag("Player");
                if (!player) throw new InvalidOperationException("No player for interaction review.");
                // All player scripts are turned off and the body made kinematic, so the player
                // stays 2 units behind the owner and 0.1 up during the checks.
                foreach (var behaviour in player.GetComponents<MonoBehaviour>()) behaviour.enabled = false;
                var body = player.GetComponent<Rigidbody>();
                if (body)
                {
                    // Velocities are cleared only while the body is still dynamic.
                    if (!body.isKinematic) { body.linearVelocity = Vector3.zero; body.angularVelocity = Vector3.zero; }
                    // With interpolation off, the rendered transform follows the teleported body
                    // position directly instead of blending from the old one.
                    body.interpolation = RigidbodyInterpolation.None;
                    body.isKinematic = true;
                    body.position = owner.position + new Vector3(0f, .1f, -2f);
                }
                player.transform.position = owner.position + new Vector3(0f, .1f, -2f);
                Physics.SyncTransforms();
                // The camera sits 5 right, 3 up and 5 back from the bounds centre, aimed at it.
                requestedPosition = bounds.center + new Vector3(5f, 3f, -5f);
                requestedRotation = Quaternion.LookRotation(bounds.center - requestedPosition);
                yield return new WaitForSecondsRealtime(2f);
                // Available means the mission allows the action and it is not already done, or for
                // a fire, not already lit.
                bool available = activity ? (activity.IsMissionAvailable && !activity.IsComplete) : (fire.IsMissionAvailable && !fire.IsLit);
                // The compass matches when its target is the objective target itself or any
                // transform under the owner.
                bool compassMatches = MissionTimelineController.TryGetCompassTarget(out Transform destination, out string label)
                    && destination && (destination == target || destination.IsChildOf(owner));
                // The bounds are tested against the main camera's current frustum planes.
                bool inFrame = GeometryUtility.TestPlanesAABB(GeometryUtility.CalculateFrustumPlanes(camera), bounds);
                // The HUD must have selected this exact activity or fire as its context source.
                bool hudMatches = DradeRa.UI.DradeRaplayHud.TryGetSelectedContext(out var hudSource, out var hudPrompt) && hudSource == (activity ? (DradeRa.UI.IGameplayHudSource)activity : fire);
                Debug.Log($"HAVEN_PREVIEW_REVIEW id={id} available={available} targetActive={target.gameObject.activeInHierarchy} meshes={renderers.Length} inFrame={inFrame} compassMatches={compassMatches} compass='{label}' hud={hudMatches} player={player.transform.position:F3} owner={owner.position:F3} target={target.position:F3} bounds={bounds}");
                // Any failed check throws only after the diagnostic line above has been logged.
                if (!available || !inFrame || !compassMatches || !hudMatches) throw new InvalidOperationException("Preview contract failed for " + id);
                yield return new WaitForEndOfFrame();
                ScreenCapture.CaptureScreenshot(Path.Combine(directory, "Preview-" + id + ".png"));
                // Optional interaction pass: claims the HUD action for activities, then completes
                // the activity or lights the fire. Both the call's result and the completed state
                // one second later must be true.
                if (fixture.exerciseInteractions)
                {
                    if (activity && !DradeRa.UI.DradeRaplayHud.TryClaimContextAction(activity)) throw new InvalidOperationException("Selected review action could not claim input for " + id);
                    bool accepted = activity ? activity.CompleteActivity() : fire.ReceiveDragonFire();
                    yield return new WaitForSecondsRealtime(1f);
                    bool isComplete = activity ? activity.IsComplete : fire.IsLit;
                    Debug.Log($"HAVEN_INTERACTION_REVIEW id={id} accepted={accepted} complete={isComplete}");
                    if (!accepted || !isComplete) throw new InvalidOperationException("Interaction failed for " + id);
                    yield return new WaitForEndOfFrame();
                    ScreenCapture.CaptureScreenshot(Path.Combine(directory, "Completed-" + id + ".png"));
                }
            }
            yield return new WaitForSecondsRealtime(2f);
            // Clears progress and then ends the isolated test before quitting with code 0.
            DradeRaSave.ClearKnownProgress(); DradeRaSave.EndIsolatedContractTest();
            Application.Quit(0);
        }
    }
}
