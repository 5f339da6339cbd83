/*
 * A test coroutine loads a scene, waits for the streamed Bamboohush island, and takes control of
 * the player and the main camera. It then drives the island's panda motion components through
 * several timed phases: heading continuity at normal speed, long walking and feeding at higher
 * time scales, a pause, and a mission-triggered crossing. A probe component gathers paw-support
 * samples during all phases and is read and destroyed at the end. Static and instance helpers
 * cover several other checks: measuring ground under standing points, steering a movement
 * component, sampling a canopy mesh, a sharpness filter over a 128×128 frame, route JSON data, and
 * probing water depth around a point.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using DradeRa.Atmosphere;
using DradeRa.Environments;
using DradeRa.Missions;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace DradeRa.Community
{
    public sealed partial class HavenOccasionsReview : MonoBehaviour
    {
        /// <summary>
        /// Instance plus NonPublic is what lets GetMethod find the private Hide method on the
        /// timeline controller.
        /// </summary>
        static readonly BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
        readonly List<string> checks = new();
        /// <summary>
        /// Screenshots are written into this directory with Path.Combine; it is only read in player
        /// builds, never in the editor.
        /// </summary>
        private string output;

        /// <summary>
        /// Each phase starts only after the earlier one's checks pass. Time.timeScale is changed
        /// several times and set back to 1 after each phase, so a later phase starts at normal
        /// speed.
        /// </summary>
        IEnumerator RunPandaAmbient()
        {
            yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
            // A realtime wait still runs its full ten seconds whatever time scale the loaded scene
            // has set.
            yield return new WaitForSecondsRealtime(10f);
            MissionTimelineController timeline =
                FindFirstObjectByType<MissionTimelineController>();
            // Hide is called by reflection before the controller is disabled, so its presentation
            // is cleared instead of frozen on screen.
            typeof(MissionTimelineController).GetMethod("Hide", Private)
                .Invoke(timeline, null);
            timeline.enabled = false;
            Time.timeScale = 1f;
            Transform player = GameObject.FindGameObjectWithTag("Player").transform;
            // Disabling the controller and making the body kinematic stops input and physics from
            // moving the player away from the point it is placed at.
            player.GetComponent<WowDragonController>().enabled = false;
            player.GetComponent<Rigidbody>().isKinematic = true;
            BamboohushSites sites =
                Resources.Load<BamboohushSites>("BamboohushSites");
            Move(player, sites.Point(3));
            // Single throws unless exactly one streamer sits at the anchor, compared with Unity's
            // approximate Vector3 equality.
            IslandSceneStreamer streamer = FindObjectsByType<IslandSceneStreamer>(
                    FindObjectsSortMode.None)
                .Single(s => s.transform.position == sites.Anchor);
            // The panda lookup that follows needs the detail scene loaded and the proxy hidden;
            // otherwise it would find no residents or the wrong ones.
            yield return WaitStream(
                () => streamer.DetailLoaded && !streamer.ProxyVisible,
                "ambient pandas use actual streamed island");
            Scene scene = SceneManager.GetSceneByName("Bamboohush");
            BamboohushPandaMotion[] animals = scene.GetRootGameObjects()
                .SelectMany(g =>
                    g.GetComponentsInChildren<BamboohushPandaMotion>())
                .ToArray();
            // The expected resident count depends on the ground type: 4 on a TerrainCollider, 2 on
            // any other collider.
            Require(animals.Length ==
                (BamboohushDetail.Active.Ground is TerrainCollider ? 4 : 2),
                "every accepted panda resident has an authored ambient routine");
            // The probe is fed every animal and the active ground collider. Its Failure is read
            // each sample in the long phase, and its Samples and Failure are read again after the
            // crossing.
            PandaGroundingReviewProbe supportProbe =
                gameObject.AddComponent<PandaGroundingReviewProbe>();
            supportProbe.Initialize(animals, BamboohushDetail.Active.Ground);
            BamboohushState state =
                HavenOccasionController.Active.State.Bamboohush;
            Require(state.CompletedCount == 0 && !state.CorridorOpen,
                "ambient proof begins with no island mission receipts and closed crossing");
            // All stops at the first animal whose RequestCrossing returns true. Making the call is
            // itself the test, since the corridor was just required to be closed.
            Require(animals.All(a => !a.RequestCrossing()),
                "closed mission corridor cannot be requested by ambient wildlife");
            Camera camera = Camera.main;
            // Every camera behaviour except the URP camera data is turned off, so nothing else
            // overrides the camera poses set by hand below.
            foreach (MonoBehaviour behaviour in
                     camera.GetComponents<MonoBehaviour>())
                if (!(behaviour is UniversalAdditionalCameraData))
                    behaviour.enabled = false;
            FantasyDayNightController.Active.SetTimeOfDay(12f);

            // The start positions feed the per-animal maximum travel distance later. The rotations
            // are refreshed every frame to measure yaw change.
            Vector3[] starts = animals
                .Select(a => a.transform.position).ToArray();
            Quaternion[] lastRotations = animals
                .Select(a => a.transform.rotation).ToArray();
            float headingStarted = Time.time;
            float previousHeadingTime = Time.time;
            float maximumTurnRate = 0f;
            int walkFrames = 0;
            while (Time.time - headingStarted < 45f)
            {
                yield return null;
                // step is scaled time between frames. A zero step, such as on a paused frame, is
                // skipped so the division below cannot be by zero.
                float step = Time.time - previousHeadingTime;
                previousHeadingTime = Time.time;
                for (int i = 0; i < animals.Length; i++)
                {
                    BamboohushPandaMotion animal = animals[i];
                    if (step > 0f)
                    {
                        // DeltaAngle gives the shortest signed yaw change, so 350° to 10° counts
                        // as 20°, not 340°. Over a 0.5 s step that is 40°/s, under the 61°/s
                        // limit.
                        float rate = Mathf.Abs(Mathf.DeltaAngle(
                            lastRotations[i].eulerAngles.y,
                            animal.transform.eulerAngles.y)) / step;
                        maximumTurnRate = Mathf.Max(maximumTurnRate, rate);
                        if (rate > 61f)
                            throw new InvalidOperationException(
                                "Panda heading snapped: " + rate);
                    }
                    lastRotations[i] = animal.transform.rotation;
                    if (animal.IsAmbientWalking)
                    {
                        // walkFrames counts animal-frames, so two pandas walking on the same frame
                        // add 2.
                        walkFrames++;
                        if (!animal.GetComponentInChildren<Animator>()
                                .GetBool("Moving"))
                            throw new InvalidOperationException(
                                "Panda transit interrupted walk animation");
                    }
                }
                camera.transform.position = animals[0].transform.position +
                    new Vector3(3f, 2f, -4f);
                camera.transform.LookAt(animals[0].transform.position +
                    Vector3.up * 0.7f);
                if (!Application.isEditor)
                {
                    // Each shot is taken once: after the 15 s or 30 s mark, File.Exists skips it
                    // on later frames. Waiting for end of frame makes sure the captured image is
                    // fully rendered.
                    foreach ((float at, string file) in new[]
                             {
                                 (15f, "Panda-walking.png"),
                                 (30f, "Panda-walking-slope.png")
                             })
                    {
                        if (Time.time - headingStarted >= at &&
                            !File.Exists(Path.Combine(output, file)))
                        {
                            yield return new WaitForEndOfFrame();
                            Texture2D shot =
                                ScreenCapture.CaptureScreenshotAsTexture();
                            try
                            {
                                File.WriteAllBytes(Path.Combine(output, file),
                                    shot.EncodeToPNG());
                            }
                            finally
                            {
                                // The texture is destroyed in finally, so a failed write does not
                                // leak it.
                                Destroy(shot);
                            }
                        }
                    }
                }
            }
            Require(walkFrames > 100 && maximumTurnRate <= 61f,
                "normal-speed walking and feeding turns stay within 60 degrees per second with continuous walk intent");
            Debug.Log(string.Format(
                "PANDA_TURN_CONTINUITY_PASS maximumDegreesPerSecond={0} walkingFrames={1} normalSpeedSeconds={2}",
                maximumTurnRate, walkFrames, Time.time - headingStarted));

            float[] walk = new float[animals.Length];
            float[] feed = new float[animals.Length];
            float[] maximum = new float[animals.Length];
            float started = Time.time;
            float last = started;
            // At 8× scale, 480 game seconds is about 60 real seconds. The 240 s realtime deadline
            // caps slow frame rates, and the check after the loop fails if the game-time interval
            // was cut short.
            float deadline = Time.realtimeSinceStartup + 240f;
            Time.timeScale = 8f;
            while (Time.time - started < 480f &&
                   Time.realtimeSinceStartup < deadline)
            {
                // Samples arrive about every 0.5 scaled seconds. The first pass adds 0 because
                // last starts equal to started.
                float elapsed = Time.time - last;
                last = Time.time;
                for (int i = 0; i < animals.Length; i++)
                {
                    BamboohushPandaMotion animal = animals[i];
                    if (animal.IsAmbientWalking) walk[i] += elapsed;
                    if (animal.IsFeeding) feed[i] += elapsed;
                    maximum[i] = Mathf.Max(maximum[i], Vector3.Distance(
                        starts[i], animal.transform.position));
                    if (animal.FeedingBundleVisible != animal.IsFeeding)
                        throw new InvalidOperationException(
                            "Cut bamboo bundle visibility does not match feeding");
                    // No ambient animal may ever be in crossing motion or hold a crossing serial
                    // while it is only wandering.
                    if (animal.IsMoving || animal.CrossingSerial != 0)
                        throw new InvalidOperationException(
                            "Ambient walk claimed a crossing");
                    if (supportProbe.Failure != null)
                        throw new InvalidOperationException(
                            supportProbe.Failure);
                }
                camera.transform.position = animals[0].transform.position +
                    new Vector3(3f, 2f, -4f);
                camera.transform.LookAt(animals[0].transform.position +
                    Vector3.up * 0.7f);
                yield return new WaitForSeconds(0.5f);
            }
            Time.timeScale = 1f;
            Require(Time.time - started >= 480f,
                "complete bounded ambient observation interval");
            for (int i = 0; i < animals.Length; i++)
            {
                Debug.Log(string.Format(
                    "PANDA_AMBIENT_ACTOR actor={0} maximumFromInitialHabitat={1} walkingSeconds={2} feedingSeconds={3}",
                    animals[i].name, maximum[i], walk[i], feed[i]));
                // The thresholds are checked per panda: more than 8 m from its start, more than 10
                // s walking, and more than 240 of the 480 s feeding, which is half the interval.
                Require(maximum[i] > 8f && walk[i] > 10f && feed[i] > 240f,
                    "each panda walks into actual bamboo and spends most of its interval feeding: " +
                    animals[i].name);
            }
            Require(state.CompletedCount == 0,
                "default wildlife life awards no mission receipts");

            foreach (BamboohushPandaMotion animal in animals)
            {
                // Time runs at 8× until this panda starts feeding, for at most 120 real seconds.
                // If it never feeds, the Require after the 2.2 s settle wait fails.
                float limit = Time.realtimeSinceStartup + 120f;
                Time.timeScale = 8f;
                while (!animal.IsFeeding &&
                       Time.realtimeSinceStartup < limit)
                    yield return null;
                Time.timeScale = 1f;
                yield return new WaitForSeconds(2.2f);
                Require(animal.IsFeeding && animal.IsSettled,
                    "feeding remains available as quiet observation");
                // The camera sits 3 m in front, 2 m to the right and 1.2 m up, so the bundle in
                // front of the panda is in view.
                camera.transform.position = animal.transform.position +
                    animal.transform.forward * 3f +
                    animal.transform.right * 2f + Vector3.up * 1.2f;
                camera.transform.LookAt(animal.transform.position +
                    Vector3.up * 0.65f);
                Require(animal.FeedingBundleVisible,
                    "cut bamboo is visible in front of a feeding panda");
                yield return PandaSkinMotionProof(animal, false);
                if (!Application.isEditor)
                {
                    yield return new WaitForEndOfFrame();
                    Texture2D capture =
                        ScreenCapture.CaptureScreenshotAsTexture();
                    try
                    {
                        Require(capture && capture.width == Screen.width,
                            "feeding capture is presented primary frame");
                        // Files are named by the panda's index in animals, for example
                        // Panda-feeding-0.png.
                        File.WriteAllBytes(Path.Combine(output,
                                "Panda-feeding-" +
                                Array.IndexOf(animals, animal) + ".png"),
                            capture.EncodeToPNG());
                    }
                    finally
                    {
                        Destroy(capture);
                    }
                }
            }

            Vector3[] paused = animals
                .Select(a => a.transform.position).ToArray();
            // With timeScale at 0, scaled waits never finish, so the wait uses realtime. Each
            // panda must stay within 1 mm of its position from before the pause.
            Time.timeScale = 0f;
            yield return new WaitForSecondsRealtime(0.6f);
            Require(animals.Select((a, i) => Vector3.Distance(
                    a.transform.position, paused[i]) < 0.001f)
                    .All(x => x),
                "pause stops all ambient routes");
            Time.timeScale = 1f;

            // Indices 0 to 5 are cast to experiences. Index 2 first needs three finds and index 4
            // two; then each is recorded, which brings CompletedCount to the 6 checked after the
            // crossing.
            for (int index = 0; index < 6; index++)
            {
                BamboohushExperience experience =
                    (BamboohushExperience)index;
                if (index == 2)
                    for (int find = 0; find < 3; find++)
                        Require(state.RecordFind(experience, find, 40, 5),
                            "controlled feeding-find prerequisite");
                if (index == 4)
                    for (int find = 0; find < 2; find++)
                        Require(state.RecordFind(experience, find, 40, 5),
                            "controlled crossing-survey prerequisite");
                Require(state.Record(experience, 40, 5),
                    "controlled restored-corridor prerequisite");
            }

            BamboohushPandaMotion panda = BamboohushDetail.Active.Panda;
            // Only the island's own panda is asked to cross, now that its corridor prerequisites
            // are recorded. The other animals must keep a serial of 0.
            Require(panda.RequestCrossing(),
                "mission request yields ambient feeding to supported home return");
            Time.timeScale = 6f;
            float crossDeadline = Time.realtimeSinceStartup + 180f;
            bool observed = false;
            // observed latches true if the panda moves on any frame before its serial changes. The
            // bundle must never be visible while it moves.
            while (panda.CrossingSerial == 0 &&
                   Time.realtimeSinceStartup < crossDeadline)
            {
                observed |= panda.IsMoving;
                if (panda.IsMoving && panda.FeedingBundleVisible)
                    throw new InvalidOperationException(
                        "Panda carried feeding bamboo into crossing");
                yield return null;
            }
            Time.timeScale = 1f;
            Require(observed && panda.CrossingSerial == 1,
                "actual full restored crossing follows the ambient home return");
            Require(state.CompletedCount == 6 &&
                animals.Where(a => a != panda)
                    .All(a => a.CrossingSerial == 0),
                "wildlife crossing cannot grant PandaCrossed or neighbour receipts");
            Require(supportProbe.Samples > 100 &&
                supportProbe.Failure == null,
                "actual deformed paw surfaces retain ground support within the 8 cm contact tolerance throughout walking, feeding and crossing");
            // The collider must share its data with what is rendered: the same terrainData for
            // terrain, or the same sharedMesh for a mesh. Any other collider type fails.
            bool displayed = BamboohushDetail.Active.Ground switch
            {
                TerrainCollider terrain => terrain.terrainData ==
                    terrain.GetComponent<Terrain>().terrainData,
                MeshCollider mesh => mesh.sharedMesh ==
                    mesh.GetComponent<MeshFilter>().sharedMesh,
                _ => false
            };
            Require(displayed,
                "panda support uses the displayed native terrain or mesh");
            Debug.Log(string.Format(
                "PANDA_PAW_SUPPORT_PASS samples={0} minimumClearance={1} maximumPawGap={2} visibleMeshMatchesCollider={3}",
                supportProbe.Samples, supportProbe.MinimumClearance,
                supportProbe.MaximumPawGap, displayed));
            Destroy(supportProbe);
            // Per-animal arrays are joined with commas in animal order, so entry i matches
            // animals[i].
            Debug.Log(string.Format(
                "PANDA_AMBIENT_PASS native={0} maximumTravel={1} feedingSeconds={2} walkingSeconds={3} beforeMissions=True crossingSerial={4} controlledCamera=True acceleratedObservation=True",
                !Application.isEditor, string.Join(",", maximum),
                string.Join(",", feed), string.Join(",", walk),
                panda.CrossingSerial));
        }

        /// <summary>
        /// This is the world origin for LagoonLocal offsets.
        /// </summary>
        static readonly Vector3 LagoonveilAnchor = new(1050f, 0f, 1350f);
        /// <summary>
        /// Collider.Raycast tests only the authored ground collider, from 100 m above the candidate
        /// down 150 m, so ground up to 50 m below is found. The result is the glimmer's own
        /// recovered support, which must lie within 4 cm of that hit.
        /// </summary>
        Vector3 Grounded(Vector3 candidate,
            ref PandaOrchard r)
        {
            Require(
                r.actualGround.Raycast(new Ray(
                    candidate + Vector3.up * 100f,
                    Vector3.down), out RaycastHit hit,
                    150f),
                "controlled standing point is measured from actual authored ground");
            Require(
                r.glimmer.TryGetActivityGround(
                    hit.point, out Vector3 recovered,
                    0.35f) &&
                Mathf.Abs(recovered.y - hit.point.y) <
                0.04f,
                "independent recovery support matches the measured ground");
            return recovered;
        }

        /// <summary>
        /// Forward is +z and left is −x. The player stands 2 m ahead of the centre, lifted 4 cm;
        /// the glimmer stands 3 m ahead and 1.5 m left; violet, if asked for, stands 3 m ahead and
        /// 2 m right.
        /// </summary>
        void PlaceHelpers(Vector3 centre, bool bringViolet,
            ref PandaOrchard r)
        {
            Vector3 start = Grounded(
                centre + Vector3.forward * 2f, ref r);
            Vector3 helper = Grounded(
                centre + Vector3.forward * 3f +
                Vector3.left * 1.5f, ref r);
            Move(r.player, start + Vector3.up * 0.04f);
            Move(r.glimmer.transform, helper);
            if (bringViolet)
            {
                Vector3 third = Grounded(
                    centre + Vector3.forward * 3f +
                    Vector3.right * 2f, ref r);
                Move(r.violet.transform, third);
            }
        }

        /// <summary>
        /// Height is ignored: (0,5,0) to (3,0,4) gives 5.
        /// </summary>
        internal static float HorizontalDistance(
            Vector3 a, Vector3 b)
        {
            return Vector2.Distance(
                new Vector2(a.x, a.z),
                new Vector2(b.x, b.z));
        }

        /// <summary>
        /// Yaw, forward and vertical input are written into c.movement through c's setters. Yaw is
        /// left alone when the target is within about 3 cm horizontally, because LookRotation needs
        /// a non-zero direction.
        /// </summary>
        static void TurnToward(Vector3 target,
            ref Controls c)
        {
            Vector3 delta = target - c.body.position;
            Vector3 flat = Vector3.ProjectOnPlane(
                delta, Vector3.up);
            if (flat.sqrMagnitude > 0.001f)
                c.yaw.SetValue(c.movement,
                    Quaternion.LookRotation(flat).eulerAngles.y);
            // Forward input is the horizontal distance over the current speed, clamped to 0–1. For
            // example, 2 m at walkSpeed 4 gives 0.5. The 0.1 floor prevents dividing by zero.
            float limit = c.movement.IsFlying
                ? c.movement.flySpeed : c.movement.walkSpeed;
            c.forward.SetValue(c.movement, Mathf.Clamp01(
                flat.magnitude / Mathf.Max(0.1f, limit)));
            // Vertical input is the height difference over flyVerticalSpeed, clamped to −1..1, so
            // the climb slows as the height difference shrinks.
            c.vertical.SetValue(c.movement, Mathf.Clamp(
                delta.y / Mathf.Max(0.1f,
                    c.movement.flyVerticalSpeed),
                -1f, 1f));
        }

        /// <summary>
        /// This matches Grounded but checks support with violet on a BambooCourse: a 150 m downward
        /// ray from 100 m up, then a recovered point within 4 cm.
        /// </summary>
        Vector3 GroundedPoint(Vector3 candidate,ref BambooCourse r)
        {
            Require(
                r.actualGround.Raycast(
                    new Ray(candidate + Vector3.up * 100f,
                            Vector3.down),
                    out RaycastHit hit, 150f),
                "collection standing point measured from actual terrain");
            Require(
                r.violet.TryGetActivityGround(hit.point,
                    out Vector3 recovered, 0.35f) &&
                Mathf.Abs(recovered.y - hit.point.y) < 0.04f,
                "independent support agrees with authored terrain");
            return recovered;
        }

        /// <summary>
        /// The player stands 1.6 m beyond the site point, lifted 4 cm; violet stands 2.6 m beyond
        /// and 1 m right. Its FollowMyLeader is turned off so it stays where it was placed.
        /// </summary>
        void Collect(int place, ref BambooCourse r)
        {
            Move(r.player, GroundedPoint(
                r.sites.Point(place) + Vector3.forward * 1.6f,
                ref r) +
                Vector3.up * 0.04f);
            Move(r.violet.transform, GroundedPoint(
                r.sites.Point(place) + Vector3.forward * 2.6f +
                Vector3.right, ref r));
            r.violet.GetComponent<FollowMyLeader>()
                .enabled = false;
        }

        /// <summary>
        /// Vertices are laid out 13 per row, and column 6 is the middle one. Row 2 reads v[32],
        /// converted to world space by the visual's transform.
        /// </summary>
        static Vector3 CanopyPoint(int row, ref CanopyMesh c)
        {
            return c.visual.transform.TransformPoint(
                c.v[row * 13 + 6]);
        }

        /// <summary>
        /// The last row has no next row and an unlinked row has no segment; both count as not
        /// steep. Only descents count: a 1 m drop over a 1 m run gives 1 &gt; 0.8, while a rising
        /// segment gives a negative ratio. The 0.001 floor guards against a purely vertical step.
        /// </summary>
        static bool Steep(int row,
            ref CanopyMesh c)
        {
            if (row >= c.rows - 1 || !c.links[row]) return false;
            Vector3 delta = CanopyPoint(row + 1, ref c) -
                CanopyPoint(row, ref c);
            return -delta.y / Mathf.Max(0.001f,
                Vector3.ProjectOnPlane(delta,
                    Vector3.up).magnitude) > 0.8f;
        }

        /// <summary>
        /// Plain serializable route data: a name, a width, and a list of ordered points.
        /// </summary>
        [Serializable]
        sealed class BambooCourseRoute
        {
            public string name;
            public float width;
            public Vector3[] points;
        }

        /// <summary>
        /// These groups of routes, feeding marks and two observation points are plain public
        /// fields.
        /// </summary>
        [Serializable]
        sealed class BambooCourseLayout
        {
            public BambooCourseRoute[] routes;
            public Vector3[] feedingMarks;
            public Vector3 observation;
            public Vector3 crossObservation;
        }

        /// <summary>
        /// The frame must be 128×128: the row stride is 128, and ±256 is two rows. The green
        /// channel stands in for luminance. Taps sit 2 pixels apart, and a 2-pixel border stays 0.
        /// For example, a centre of 100 with four neighbours of 120 gives 80; a flat area gives 0.
        /// </summary>
        internal static float[] LuminanceLaplacian(
            Color32[] frame)
        {
            float[] l = new float[frame.Length];
            for (int y = 2; y < 126; y++)
                for (int x = 2; x < 126; x++)
                {
                    int i = y * 128 + x;
                    l[i] = frame[i - 2].g + frame[i + 2].g
                        + frame[i - 256].g + frame[i + 256].g
                        - 4 * frame[i].g;
                }
            return l;
        }

        [Serializable]
        sealed class CloudfernGuideCandidate
        {
            public Vector3[] points;
        }

        [Serializable]
        sealed class CloudfernReviewRoute
        {
            public string name;
            public Vector3[] points;
        }

        [Serializable]
        sealed class CloudfernReviewRoutes
        {
            public CloudfernReviewRoute[] routes;
        }

        /// <summary>
        /// Every match of a comma followed by "cloudfern" and an object containing no closing brace
        /// is removed. A cloudfern entry with no leading comma is not matched.
        /// </summary>
        internal static string RemoveCloudfernGuide(string json)
        {
            return System.Text.RegularExpressions.Regex.Replace(
                json,
                ",\\\"cloudfern\\\":\\{[^}]*\\}", "");
        }

        /// <summary>
        /// Height is fixed at 10.25, so (10,20) maps to (1060, 10.25, 1370). PuddleRimRejected
        /// measures depth from the same 10.25.
        /// </summary>
        internal static Vector3 LagoonLocal(float x, float z)
        {
            return LagoonveilAnchor +
                new Vector3(x, 10.25f, z);
        }

        internal static bool TryRecover()
        {
            // Because && short-circuits, TryInteract is never called while the timeline blocks
            // context input.
            return !MissionTimelineController.BlocksContextInput &&
                LagoonveilExpedition.Active.TryInteract();
        }

        /// <summary>
        /// The point passes only if all 13 probes find water and solid ground at the right depth
        /// below 10.25. Any missing surface or hit returns false at once.
        /// </summary>
        internal static bool PuddleRimRejected(
            Vector3 point)
        {
            for (int i = 0; i < 5; i++)
            {
                // These are the centre plus four points 0.4 m away at 0°, 90°, 180° and 270°, each
                // needing a depth between 0.85 and 1.15 m.
                Vector3 p = point + (i == 0 ?
                    Vector3.zero : Quaternion.Euler(
                        0f, (i - 1) * 90f, 0f) * Vector3.forward *
                        0.4f);
                if (!Water.LocalWaterSurface.TryGetSurfaceAt(
                        p, out float surface)) return false;
                // The ray starts 0.2 m above the water surface. The nearest terrain or mesh hit
                // that is not a character collider is kept. With no hit, FirstOrDefault yields a
                // hit with a null collider, which the next check rejects.
                RaycastHit hit = Physics.RaycastAll(
                        new Vector3(p.x, surface + 0.2f, p.z),
                        Vector3.down, 2.2f, ~0,
                        QueryTriggerInteraction.Ignore)
                    .Where(h => (h.collider is TerrainCollider ||
                            h.collider is MeshCollider) &&
                        !CharacterCollisionPolicy.IsCharacterCollider(
                            h.collider))
                    .OrderBy(h => h.distance).FirstOrDefault();
                if (!hit.collider ||
                    10.25f - hit.point.y < 0.85f ||
                    10.25f - hit.point.y > 1.15f) return false;
            }
            // There is a single ring of eight points at 45° steps on a 1.2 m radius, with the
            // wider depth range of 0.35 to 1.3 m.
            foreach (float radius in new[] { 1.2f })
                for (int i = 0; i < 8; i++)
                {
                    Vector3 p = point + Quaternion.Euler(
                        0f, i * 45f, 0f) *
                        Vector3.forward * radius;
                    if (!Water.LocalWaterSurface.TryGetSurfaceAt(
                            p, out float surface)) return false;
                    RaycastHit hit = Physics.RaycastAll(
                            new Vector3(p.x, surface + 0.2f, p.z),
                            Vector3.down, 2.2f, ~0,
                            QueryTriggerInteraction.Ignore)
                        .Where(h => (h.collider is TerrainCollider ||
                                h.collider is MeshCollider) &&
                            !CharacterCollisionPolicy
                                .IsCharacterCollider(h.collider))
                        .OrderBy(h => h.distance).FirstOrDefault();
                    if (!hit.collider ||
                        10.25f - hit.point.y < 0.35f ||
                        10.25f - hit.point.y > 1.3f) return false;
                }
            return true;
        }
    }
}
