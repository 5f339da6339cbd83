/*
 * Runs the Cloudfern review steps. Each coroutine places or steers the player and the Dragonette
 * friends through the ordinary controller, interaction and journal paths, then checks expedition
 * state, mission flags and the saved Haven occasions state. Every wait is bounded by a
 * Time.realtimeSinceStartup deadline, so a stalled step stops and the check after it sees the
 * condition unmet. Private members of production types (yaw, landingPoint, Hide, PrimaryAction,
 * relocation acceptance) are reached through reflection. The arrival run fills the shared voyage
 * fields (player, friends, followers, recovery revisions, previous positions, swimming flags, step
 * count) that the Bamboohush leg, regroup and tick helpers then read and advance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DradeRa.Creatures.Dragonettes;
using DradeRa.Environments;
using DradeRa.Missions;
using DradeRa.UI;
using DradeRa.Water;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace DradeRa.Community
{
    public sealed partial class HavenOccasionsReview : MonoBehaviour
    {
        /// <summary>The Cloudfern return's Haven points: where the flight home departs, then home.</summary>
        static Vector3[] Haven
        {
            // Resources.Load runs on every read, and each read builds a new two-element array: the
            // departure point first, home second.
            get
            {
                var sites = Resources.Load<CloudfernHomeSites>("CloudfernHomeSites");
                return new[] { sites.Departure, sites.Home };
            }
        }

        /// <summary>One steered perch/home step: true while the player stays above floorY.</summary>
        static bool DrivePerch(CloudfernPhysicsReviewDriver driver, Transform player, Vector3 target, float floorY)
        {
            // Only the height check decides the result, so the caller ends the step. For example,
            // with floorY 2.5 a player at y 3.0 keeps going and a player at y 2.4 stops.
            driver.Steer(target, true);
            return player.position.y > floorY;
        }

        /// <summary>A friend is parked at a point while it stands within 2.5 m of it, still.</summary>
        static bool ParkedAt(DragonetteRecoveryController friend, Vector3 point) =>
            PlanarDistance(friend.transform.position, point) <= 2.5f
            && (!friend.GetComponent<Rigidbody>() || friend.GetComponent<Rigidbody>().linearVelocity.magnitude < 0.2f);

        /// <summary>Controlled placement of a friend on a point, accepted as an authorised relocation.</summary>
        static void PlaceFriend(DragonetteRecoveryController friend, Vector3 point)
        {
            // The move must come first, because the private acceptance call takes whatever
            // position the friend holds at that moment.
            Move(friend.transform, point);
            typeof(DragonetteRecoveryController).GetMethod("AcceptCurrentPositionAsAuthorizedRelocation", Private)
                .Invoke(friend, null);
        }

        /// <summary>Logs the HUD waypoint the expedition's compass currently shows.</summary>
        void CaptureWaypointHud()
        {
            var expedition = CloudfernExpedition.Active;
            // When no prompt is shown, the log prints "none" instead of formatting the out value;
            // the player position is printed to two decimals.
            bool shown = expedition.TryGetHudPrompt(out GameplayHudPrompt prompt);
            Debug.Log("CLOUDFERN_WAYPOINT_HUD shown=" + shown + " prompt=" + (shown ? prompt.ToString() : "none")
                + " player=" + GameObject.FindGameObjectWithTag("Player").transform.position.ToString("F2"));
        }

        /// <summary>
        /// Drives the player over the ground to target with the controller's own inputs. The run
        /// keeps going while airborne(controller) holds or the target is more than 0.7 m away,
        /// for at most 60 real seconds.
        /// </summary>
        IEnumerator DriveGrounded(Transform player, Transform gale, DragonetteRecoveryController[] friends,
            FollowMyLeader[] followers, CloudfernPhysicsReviewDriver driver, Vector3 target,
            Func<WowDragonController, bool> airborne, string label)
        {
            WowDragonController motion = player.GetComponent<WowDragonController>();
            // The deadline is in real seconds, so it does not depend on Time.timeScale.
            float deadline = Time.realtimeSinceStartup + 60f;
            // Both conditions must clear: being within 0.7 m while still airborne keeps the loop
            // ticking.
            while ((airborne(motion) || PlanarDistance(player.position, target) > 0.7f) && Time.realtimeSinceStartup < deadline)
            {
                // Forward drive is requested only while the planar gap is over 0.7 m, so a player
                // already on the spot but airborne gets no push while it settles.
                DriveMountainPlayer(motion, target, PlanarDistance(player.position, target) > 0.7f);
                yield return MountainPhysicsFrame();
            }
            // One last call with the flag false, made whether the loop ended by arrival or by
            // deadline.
            DriveMountainPlayer(motion, target, false);
            // The message counts followers whose planar distance to the player is within their own
            // TeleportDistance, shown against the friend count, for example "2/3".
            Require(!airborne(motion) && PlanarDistance(player.position, target) <= 0.7f,
                "player drives grounded to the " + label + " point with " + gale.name + " and "
                + followers.Count(f => PlanarDistance(f.transform.position, player.position) <= f.TeleportDistance) + "/"
                + friends.Length + " friends in reach");
        }

        /// <summary>
        /// The observer's own in-flight choice: facing the work point, the player interacts, and
        /// Gale's ordinary flight begins and completes the home return. Unless retry, a pause
        /// first shows that nothing completes without that choice.
        /// </summary>
        IEnumerator TakeOwnedCloudfernReturnFlight(CloudfernExpedition expedition, Vector3 work, Transform player,
            DragonetteRecoveryController gale, DragonetteRecoveryController[] friends, FollowMyLeader[] followers,
            CloudfernPhysicsReviewDriver driver, bool retry, string unchosen)
        {
            WowDragonController motion = player.GetComponent<WowDragonController>();
            // The player faces the work point before any interaction, so the later TryInteract is
            // made facing it.
            FaceCloudfernWork(motion, work);
            // On a first attempt, a 1 s real-time pause must pass with HomeReturned still false;
            // the unchosen message describes that check.
            if (!retry)
            {
                yield return new WaitForSecondsRealtime(1f);
                Require(!expedition.State.HomeReturned, unchosen);
            }
            // TryInteract must return true. This is the only call here that starts the return.
            Require(expedition.TryInteract(), "the observer's ordinary choice takes the return flight");
            float deadline = Time.realtimeSinceStartup + 15f;
            var flight = gale.GetComponent<HavenGaleThankYouFlight>();
            // The flight component is looked up once. A missing component keeps the loop waiting
            // until the 15 s deadline.
            while ((!flight || !flight.IsFlyingRoute || !expedition.State.HomeReturned) && Time.realtimeSinceStartup < deadline)
                yield return null;
            Require(flight && flight.IsFlyingRoute && expedition.State.HomeReturned,
                "Gale's ordinary flight carries the chosen return with "
                + friends.Length + " friends and " + followers.Length + " followers");
        }

        /// <summary>
        /// Carries one timber: the player walks to the timber point, interacts, walks back to the
        /// work point and interacts until the timber is recorded or the deadline passes.
        /// </summary>
        IEnumerator RunCloudfernPerchTimberTransfer(CloudfernPerchSites perch, int timber, float deadline)
        {
            var expedition = CloudfernExpedition.Active;
            WowDragonController motion = FindFirstObjectByType<WowDragonController>();
            Transform player = motion.transform;
            // Two stops in order: the timber's pickup point, then the shared work point.
            foreach (Vector3 stop in new[] { perch.TimberPoint(timber), perch.WorkPoint })
            {
                // Each stop uses the deadline passed in, so walking and recording share one time
                // budget.
                while (PlanarDistance(player.position, stop) > 0.7f && Time.realtimeSinceStartup < deadline)
                {
                    DriveMountainPlayer(motion, stop, true);
                    yield return MountainPhysicsFrame();
                }
                DriveMountainPlayer(motion, stop, false);
                // Vector3 == compares approximately. At the work point the player faces the perch
                // centre; at the timber point it faces the stop itself.
                FaceCloudfernWork(motion, stop == perch.WorkPoint ? perch.Centre : stop);
                // One interaction on arriving at each stop, then a frame passes before the next
                // stop.
                expedition.TryInteract();
                yield return null;
            }
            // timber is zero-based: timber 0 counts as recorded once PerchTimberCount reaches 1,
            // timber 2 once it reaches 3.
            while (expedition.State.PerchTimberCount <= timber && Time.realtimeSinceStartup < deadline)
            {
                expedition.TryInteract();
                yield return null;
            }
            Require(expedition.State.PerchTimberCount > timber,
                "actual carried timber " + timber + " is recorded at the perch work point");
        }

        /// <summary>
        /// The return from the loop's end: the player turns to the familiar work and interacts
        /// until the loop receipt is saved, which verifies the fourth (return) sample.
        /// </summary>
        IEnumerator RunCloudfernReturnSection(CloudfernPerchSites cradle, Vector3 work)
        {
            var expedition = CloudfernExpedition.Active;
            WowDragonController motion = FindFirstObjectByType<WowDragonController>();
            // 30 real seconds for the whole loop receipt.
            float deadline = Time.realtimeSinceStartup + 30f;
            while (!expedition.State.Looped && Time.realtimeSinceStartup < deadline)
            {
                // The facing is set again every frame before each interaction, so the player stays
                // aimed at the work.
                FaceCloudfernWork(motion, work);
                expedition.TryInteract();
                yield return null;
            }
            // Besides Looped, the player must end within 8 m planar of the cradle centre.
            Require(expedition.State.Looped && PlanarDistance(motion.transform.position, cradle.Centre) <= 8f,
                "return section from the loop end to familiar work saves the loop receipt");
        }

        /// <summary>
        /// Mission04: the actual trunk crossing with the party, then the regroup on the far
        /// bank, saved and read back. The rest mission follows with its own flag.
        /// </summary>
        IEnumerator RunCloudfernCrossingMission(Transform player, WowDragonController motion,
            DragonetteRecoveryController[] friends, FollowMyLeader[] followers, int[] revisions,
            CloudfernPhysicsReviewDriver driver, Vector3[] trunk)
        {
            CloudfernExpedition expedition = CloudfernExpedition.Active;
            MissionTimelineController timeline = FindFirstObjectByType<MissionTimelineController>();
            // The earned guide demonstration is a precondition, and a crossing already recorded
            // would void the proof.
            Require(expedition.State.GuideDemonstrated && !expedition.State.Crossed,
                "crossing follows an actual earned guide demonstration without crossing receipt seed");
            // After each journal call the time scale is set back to 1, so the waits below run at
            // normal speed.
            typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(timeline, null);
            Time.timeScale = 1f;
            Require(timeline.OfferMission("cloudfern-04"), "journal offers the fallen trunk crossing");
            // The private PrimaryAction is invoked on the offered mission; the check at 226 then
            // expects it accepted and tracked.
            typeof(MissionTimelineController).GetMethod("PrimaryAction", Private).Invoke(timeline, null);
            typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(timeline, null);
            Time.timeScale = 1f;
            // Before the 0.6 s real-time wait, the driver is aimed at the player's current
            // position with the flag false.
            driver.Steer(player.position, false);
            yield return new WaitForSecondsRealtime(0.6f);
            Require(MissionTimelineController.IsAccepted("cloudfern-04") && MissionTimelineController.IsTracked("cloudfern-04"),
                "journal accepts and tracks the crossing");
            // && short-circuits, so TryInteract runs only when the prompt exists and carries an
            // action key.
            Require(expedition.TryGetHudPrompt(out GameplayHudPrompt prompt) && prompt.HasActionKey && expedition.TryInteract(),
                "actual trunk-bank company starts the crossing through HUD");
            // Ticks are counted from here, so the logged sample count covers only the walk and the
            // settle.
            int initialTicks = driver.FixedTicks;
            yield return WalkCloudfernInstalledRoute(player, motion, followers, revisions, driver, trunk, "fallen trunk crossing", 0.7f);
            driver.Steer(player.position, false);
            float deadline = Time.realtimeSinceStartup + 20f;
            // Waits physics frames, not plain frames, for up to 20 real seconds.
            while (!expedition.State.Crossed && Time.realtimeSinceStartup < deadline)
                yield return MountainPhysicsFrame();
            Require(expedition.State.Crossed && MissionTimelineController.IsComplete("cloudfern-04"),
                "continuous trunk crossing and far-bank regroup earn the crossing receipt");
            // revisions is index-aligned with followers, so any follower whose
            // TeleportRecoveryRevision changed during the crossing fails this check.
            Require(followers.Select((f, i) => f.TeleportRecoveryRevision == revisions[i]).All(v => v),
                "trunk crossing has no companion recovery relocations");
            // Reads the save back through HavenOccasionsState.TryRead, so the receipt is checked
            // as stored, not as held in memory.
            Require(HavenOccasionsState.TryRead(DradeRaSave.LoadHavenOccasionsState(), out HavenOccasionsState saved) && saved.Cloudfern.Crossed,
                "crossing receipt survives canonical save readback");
            Debug.Log("CLOUDFERN_CROSSING_MISSION_PROOF actualPlayerAndFollowers=" + friends.Length
                + " samples=" + (driver.FixedTicks - initialTicks) + " relocationAfterInitialSetup=False manualInput=False");
            // The rest mission runs only when the process was started with
            // -cloudfernRestMissionOnly.
            if (System.Environment.GetCommandLineArgs().Contains("-cloudfernRestMissionOnly"))
                yield return RunCloudfernRestMission(player, motion, friends, followers, revisions, driver);
        }

        /// <summary>
        /// The invitation, then the continuous Haven-to-Cloudfern voyage with Gale: out of the
        /// camp bay, the planned ocean path and the shore route, earning the arrival receipt.
        /// </summary>
        IEnumerator RunCloudfernArrival()
        {
            yield return RunCloudfernInvitation();
            var owner = HavenOccasionController.Active;
            var expedition = CloudfernExpedition.Active;
            // TakeVoyageControl sets voyagePlayer and voyageMovement, which the voyage fields and
            // legs below read.
            TakeVoyageControl();
            var gale = owner.FindCommunityFriend(HavenFriend.Gale).GetComponent<DragonetteRecoveryController>();
            // Gale must accept through TrySelectFromHud before any voyage state is built.
            Require(gale.TrySelectFromHud(), "Gale joins the Cloudfern voyage through the ordinary invitation");
            // The shared voyage state is reset for two actors. voyagePrevious holds the player at
            // index 0 and Gale at index 1, matching the two swimming flags.
            voyageFriends = new[] { gale };
            voyageFollowers = new[] { gale.GetComponent<FollowMyLeader>() };
            // Revisions are snapshotted now so later checks can detect recovery relocations.
            voyageRecoveryRevisions = voyageFollowers.Select(f => f.TeleportRecoveryRevision).ToArray();
            voyagePrevious = new[] { voyagePlayer.position, gale.transform.position };
            voyagePreviousPhysicsTime = Time.fixedTime;
            voyageSawSwimming = new bool[2];
            voyageSteps = 0;
            yield return RegroupBamboohushVoyage();
            Vector3 bay = new Vector3(-450f, 10.25f, -90f);
            // Single throws unless exactly one transform carries this name.
            var bridge = FindObjectsByType<Transform>(FindObjectsSortMode.None).Single(t => t.name == "Haven Camp Culvert Bridge");
            Vector3 along = Vector3.ProjectOnPlane(bridge.forward, Vector3.up).normalized;
            // Two points 9 m either side of the bridge along its level forward axis.
            Vector3 near = bridge.position + along * 9f, far = bridge.position - along * 9f;
            // The nearer end comes first. For example, a player 5 m from far and 13 m from near
            // swaps them, so the leg crosses the bridge from the player's side.
            if (PlanarDistance(near, voyagePlayer.position) > PlanarDistance(far, voyagePlayer.position)) (near, far) = (far, near);
            yield return TravelBamboohushLeg(new[] { near, far, bay }, "Cloudfern Haven departure", 0.75f);
            // The private landingPoint field is read by reflection and unboxed to Vector3.
            var landingPoint = (Vector3)typeof(CloudfernExpedition).GetField("landingPoint", Private).GetValue(expedition);
            yield return PlanLagoonveilOceanRoute(voyagePlayer.position, CloudfernOceanApproach(landingPoint), null);
            yield return TravelBamboohushLeg(lagoonOceanPath, "Cloudfern continuous ocean outward", 1.5f);
            // Skip(1) drops the first shore-route point from this leg.
            yield return TravelBamboohushLeg(CloudfernShoreRoute(landingPoint).Skip(1).ToArray(), "Cloudfern shore landing", 0.6f);
            yield return RegroupBamboohushVoyage();
            float deadline = Time.realtimeSinceStartup + 20f;
            while (!expedition.State.Arrived && Time.realtimeSinceStartup < deadline)
            {
                // Zero inputs are sent each physics frame while the arrival is awaited, so only
                // settling, not steering, happens here.
                TickBamboohushVoyage(voyagePlayer.position, 0f, 0f);
                yield return MountainPhysicsFrame();
            }
            // Every voyage actor must have been seen swimming during the trip.
            Require(expedition.State.Arrived && MissionTimelineController.IsComplete("cloudfern-02") && voyageSawSwimming.All(s => s),
                "continuous Haven-to-Cloudfern voyage with Gale earns the arrival receipt");
            Require(HavenOccasionsState.TryRead(DradeRaSave.LoadHavenOccasionsState(), out HavenOccasionsState saved)
                    && saved.Cloudfern.Invited && saved.Cloudfern.Arrived,
                "earned invitation and arrival survive canonical save readback");
            Debug.Log("CLOUDFERN_ARRIVAL_PROOF continuousVoyage=True actualGale=True receiptSeeds=False manualInput=False physicsSamples=" + voyageSteps);
        }

        /// <summary>
        /// Cascade exits found on the native river ribbon (13 vertices a row; runs of steep rows)
        /// and rock landings on the visible rock collision, each from its own controlled start,
        /// moved only by the production controller's physics.
        /// </summary>
        IEnumerator RunCloudfernCollision()
        {
            // With -cloudfernRockContactOnly the cascade part is skipped and only the rock
            // landings run.
            bool rockOnly = System.Environment.GetCommandLineArgs().Contains("-cloudfernRockContactOnly");
            GameObject[] roots = SceneManager.GetSceneByName("Cloudfern").GetRootGameObjects();
            WowDragonController motion = GameObject.FindGameObjectWithTag("Player").GetComponent<WowDragonController>();
            // The controller is disabled and its camera reference cleared, so only the review
            // driver's ticks move the player.
            motion.enabled = false;
            motion.cameraTransform = null;
            Rigidbody body = motion.GetComponent<Rigidbody>();
            var scope = new MotionScope
            {
                review = this, motion = motion,
                streamer = GameObject.Find("Generated/Shoreline/Cloudfern").GetComponent<IslandSceneStreamer>()
            };
            // The player is placed 40 m above the streamer so the approach itself triggers the
            // detail load.
            Move(motion.transform, scope.streamer.transform.position + Vector3.up * 40f);
            yield return WaitStream(scope.DetailReady, "actual approach loads Cloudfern collision");
            var driver = gameObject.AddComponent<CloudfernPhysicsReviewDriver>();
            int exits = 0;
            if (!rockOnly)
            {
                MeshFilter river = roots.SelectMany(g => g.GetComponentsInChildren<MeshFilter>(true))
                    .Single(f => f.name == "Supported rivers and cascades");
                Vector3[] v = river.sharedMesh.vertices;
                // Rows are vertices divided by 13; for example, 260 vertices give 20 rows.
                var c = new CanopyMesh { visual = river.gameObject, v = v, rows = v.Length / 13 };
                // Every row except the last links to the next one.
                c.links = Enumerable.Range(0, c.rows).Select(r => r < c.rows - 1).ToArray();
                List<(int, int)> runs = new List<(int, int)>();
                // A run starts at a steep row whose predecessor is not steep and extends while the
                // next row is steep. It is stored as (first, last + 1), so steep rows 4, 5 and 6
                // give (4, 7), and the bottom is the first row after the run.
                for (int r = 0; r < c.rows; r++)
                    if (Steep(r, ref c) && (r == 0 || !Steep(r - 1, ref c))) { int end = r; while (end + 1 < c.rows && Steep(end + 1, ref c)) end++; runs.Add((r, end + 1)); }
                // At least four runs are required, and only the first four are exercised.
                Require(runs.Count >= 4, "native river ribbon holds four cascades");
                foreach (var (top, bottom) in runs.Take(4))
                {
                    Vector3 lip = CanopyPoint(top, ref c), foot = CanopyPoint(bottom, ref c);
                    Vector3 direction = Vector3.ProjectOnPlane(foot - lip, Vector3.up).normalized;
                    // The start is 3 m upstream of the lip along the flattened lip-to-foot
                    // direction.
                    Vector3 start = lip - direction * 3f;
                    // The current counts only if the field can be sampled there and the flow is
                    // stronger than 0.3.
                    bool current = RiverCurrentField.TrySampleActive(start, out Vector3 flow) && flow.magnitude > 0.3f;
                    // The tuple holds index, start, lip, direction, current and a 30 s time limit;
                    // Item6 is read as that limit below.
                    var cascade = new CascadeScope { motionScope = scope, cascade = (exits, start, lip, direction, current, 30f) };
                    Move(motion.transform, start);
                    motion.transform.rotation = Quaternion.LookRotation(direction);
                    // The private yaw is set to the new heading, so the controller keeps facing
                    // downstream instead of its earlier yaw.
                    typeof(WowDragonController).GetField("yaw", Private).SetValue(motion, motion.transform.eulerAngles.y);
                    // The body becomes non-kinematic so physics, not placement, carries the player
                    // over the lip.
                    body.isKinematic = false;
                    driver.Tick = cascade.Steer;
                    driver.enabled = true;
                    float deadline = Time.realtimeSinceStartup + cascade.cascade.Item6;
                    // Waits until the cascade reports it released the lip and the player is within
                    // 4 m planar of the foot.
                    while (!(cascade.releasedLip && PlanarDistance(motion.transform.position, foot) < 4f) && Time.realtimeSinceStartup < deadline)
                        yield return MountainPhysicsFrame();
                    // Requires the player to end more than 1 m below the lip.
                    Require(cascade.releasedLip && motion.transform.position.y < lip.y - 1f,
                        "actual cascade " + exits + " exit by " + (current ? "existing current" : "approach input") + " through production physics");
                    // The tick callback is cleared before the next cascade replaces it.
                    driver.Tick = null;
                    exits++;
                }
            }
            // Takes the two active rock colliders with the largest bounds diagonals.
            MeshCollider[] rocks = roots.SelectMany(g => g.GetComponentsInChildren<MeshCollider>()).Where(m => m.name == "Visible rock collision")
                .OrderByDescending(m => m.bounds.size.sqrMagnitude).Take(2).ToArray();
            Require(rocks.Length == 2, "Cloudfern has two visible rock collision landings");
            // The contact component is destroyed in the finally block even if a landing check
            // stops the loop.
            var contact = motion.gameObject.AddComponent<CloudfernRockLandingContact>();
            try
            {
                foreach (MeshCollider rock in rocks)
                {
                    contact.Expected = rock;
                    // Each drop starts 4 m above the collider's top at its centre.
                    Move(motion.transform, new Vector3(rock.bounds.center.x, rock.bounds.max.y + 4f, rock.bounds.center.z));
                    body.isKinematic = false;
                    driver.Tick = scope.IdleStep;
                    driver.enabled = true;
                    float deadline = Time.realtimeSinceStartup + 10f;
                    // Both contact with the expected rock and the controller's ground flag must
                    // hold within 10 real seconds.
                    while (!(contact.Touched && motion.IsOnGround) && Time.realtimeSinceStartup < deadline)
                        yield return MountainPhysicsFrame();
                    Require(contact.Touched && motion.IsOnGround, "player lands on the saved collision of " + rock.name + " " + Array.IndexOf(rocks, rock));
                    driver.Tick = null;
                }
            }
            finally { Destroy(contact); }
            Debug.Log("CLOUDFERN_COLLISION_PROOF cascadeExits=" + exits + " rockLandings=2 controlledStarts=True productionPhysics=True manualInput=False");
        }

        /// <summary>
        /// The fitted board's river ribbon must run downhill along its flow rows: each row centre
        /// no higher than the one before (5 cm slack). Renders the first and last flow rows.
        /// </summary>
        IEnumerator RunCloudfernDownstreamFlowProof(GameObject cloudfern)
        {
            var capture = new FlowCapture { review = this, camera = Camera.main };
            // Picks the first mesh with at least two 13-vertex rows, a vertex count that is a
            // multiple of 13, and one colour per vertex.
            capture.filter = cloudfern.GetComponentsInChildren<MeshFilter>(true).FirstOrDefault(f => f.sharedMesh
                && f.sharedMesh.vertexCount >= 26 && f.sharedMesh.vertexCount % 13 == 0
                && f.sharedMesh.colors.Length == f.sharedMesh.vertexCount);
            Require(capture.filter, "installed board carries a coloured native river ribbon");
            capture.vertices = capture.filter.sharedMesh.vertices;
            capture.colors = capture.filter.sharedMesh.colors;
            int[] rows = Enumerable.Range(0, capture.vertices.Length / 13).Where(capture.IsFlowRow).ToArray();
            Require(rows.Length >= 2, "river ribbon marks an actual flow channel");
            // Vertex 6 is the middle of a row's 13 vertices, indices 0 to 12, taken in world
            // space.
            float[] heights = rows.Select(r => capture.filter.transform.TransformPoint(capture.vertices[r * 13 + 6]).y).ToArray();
            // Each height is compared with the next: 10.00 then 10.04 passes, 10.00 then 10.06
            // fails.
            Require(heights.Zip(heights.Skip(1), (a, b) => b <= a + 0.05f).All(v => v), "flow channel runs downstream");
            // A 128 by 128 render target with a 24-bit depth buffer.
            capture.target = new RenderTexture(128, 128, 24);
            capture.pixels = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            try
            {
                // Two sites: the first and the last flow row.
                foreach (var site in new[] { ("upstream", rows[0]), ("downstream", rows[rows.Length - 1]) })
                {
                    var at = new FlowSite { capture = capture, site = (site.Item1, capture.filter.transform.TransformPoint(capture.vertices[site.Item2 * 13 + 6])) };
                    // The nearest flow row to the site must be the row the site was taken from.
                    int row = rows.OrderBy(at.DistanceToSite).First();
                    // The camera sits 6 m up and 4 m toward negative z from the site point.
                    capture.camera.transform.position = at.site.point + Vector3.up * 6f - Vector3.forward * 4f;
                    capture.camera.transform.LookAt(at.site.point);
                    // One frame passes so the moved camera renders before the capture.
                    yield return null;
                    // At least one captured pixel must have nonzero alpha.
                    Require(capture.Capture(site.Item1).Any(p => p.a > 0) && row == site.Item2,
                        "renders the " + site.Item1 + " flow row");
                }
            }
            finally { Destroy(capture.target); Destroy(capture.pixels); }
        }
    }
}
