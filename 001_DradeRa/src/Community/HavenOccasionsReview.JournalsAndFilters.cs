/*
 * Nested helper classes for HavenOccasionsReview that hold the captured state of a review run
 * through the Lagoonveil voyage: steering the player between points while followers catch up,
 * accepting journal missions, sampling a world grid for navigable water, flooding connected water
 * cells and filtering scene objects. Several classes close the mission journal by invoking
 * MissionTimelineController's private Hide method through reflection and then setting
 * Time.timeScale back to 1. Coroutines yield review.MountainPhysicsFrame each tick and bound their
 * waits with Time.realtimeSinceStartup deadlines, which Time.timeScale does not slow. Failed
 * expectations are reported through review.Require with a descriptive message.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using DradeRa.Aquatic;
using DradeRa.Creatures.Dragonettes;
using DradeRa.Environments;
using DradeRa.Missions;
using DradeRa.Water;

namespace DradeRa.Community
{
    public sealed partial class HavenOccasionsReview : MonoBehaviour
    {
        private sealed partial class CloudfernWelcomeScope
        {
            /// <summary>
            /// Shaped for the indexed Where overload used in TravelVoyagePoints: idleness is read
            /// from friends at the same index i, so friends must follow the order of
            /// review.voyageFollowers.
            /// </summary>
            internal bool IsFollowerIdle(FollowMyLeader f, int i)
            {
                return !friends[i].IsPerformingResidentActivity;
            }

            /// <summary>
            /// With a journey formation, a follower straggles only when it is farther than
            /// catchUpStartDistance from both the player and its own desired journey target.
            /// Without one, the limit is half of TeleportDistance, so a TeleportDistance of 20
            /// marks a follower as straggling beyond 10 units from the player.
            /// </summary>
            internal bool IsFollowerStraggling(FollowMyLeader f)
            {
                return f.HasJourneyFormation
                    ? PlanarDistance(f.transform.position, review.voyagePlayer.position) > f.catchUpStartDistance
                        && PlanarDistance(f.transform.position, f.DesiredJourneyTarget) > f.catchUpStartDistance
                    : PlanarDistance(f.transform.position, review.voyagePlayer.position) > f.TeleportDistance * 0.5f;
            }

            /// <summary>
            /// A follower counts as recovered when its TeleportRecoveryRevision equals the revision
            /// stored for the same index in review.voyageRecoveryRevisions.
            /// </summary>
            internal bool HasRecoveredFollower(FollowMyLeader f, int i)
            {
                return f.TeleportRecoveryRevision == review.voyageRecoveryRevisions[i];
            }

            internal void SteerToPlayer()
            {
                driver.Steer(review.voyagePlayer.position, false);
            }

            /// <summary>
            /// Visits the points in order, steering each tick until the player is within 0.7 units
            /// of the current point or 300 real seconds pass, then checks arrival before moving to
            /// the next point.
            /// </summary>
            internal IEnumerator TravelVoyagePoints(Vector3[] points, string phase)
            {
                foreach (Vector3 point in points)
                {
                    // Real time is used, so the 300 second limit holds even while Time.timeScale
                    // is changed.
                    float deadline = Time.realtimeSinceStartup + 300f;
                    while (PlanarDistance(review.voyagePlayer.position, point) > 0.7f && Time.realtimeSinceStartup < deadline)
                    {
                        // While the player's ground route is gathering, straggling stays false;
                        // otherwise it is true as soon as any idle follower is straggling, and
                        // that flips the second argument of Steer.
                        bool straggling = !CloudfernGroundRoutes.IsGathering(review.voyagePlayer)
                            && review.voyageFollowers.Where(IsFollowerIdle).Any(IsFollowerStraggling);
                        driver.Steer(point, !straggling);
                        yield return review.MountainPhysicsFrame();
                        // During the welcome interruption walk, the expedition becoming Welcomed
                        // before the walk ends aborts the coroutine with an exception.
                        if (phase == "welcome interruption walk" && expedition.State.Welcomed)
                        {
                            throw new InvalidOperationException("Welcome interruption must leave the activity before a rest receipt is earned.");
                        }
                    }
                    // Steering once more with false after the loop, whether the point was reached
                    // or the deadline passed.
                    driver.Steer(point, false);
                    // The check allows 0.8 units against the loop's 0.7, so a loop that stopped on
                    // distance always passes, while a loop that stopped on the deadline fails here
                    // unless the player ended close enough.
                    review.Require(PlanarDistance(review.voyagePlayer.position, point) < 0.8f, "continuous " + phase + " reaches " + point.ToString());
                }
            }
        }

        private sealed class JournalMissionFlow
        {
            public LagoonveilExpedition expedition;
            public MissionTimelineController timeline;
            public HavenOccasionsReview review;

            /// <summary>
            /// Used as the per-tick callback in WalkPastLanding, so the journal is closed whenever
            /// it opens after four or more missions are complete.
            /// </summary>
            internal void HideJournalAfterFourthMission()
            {
                if (MissionTimelineController.IsModalOpen && expedition.State.CompletedCount >= 4)
                {
                    typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(timeline, null);
                    Time.timeScale = 1f;
                }
            }

            /// <summary>
            /// Offers the mission at zero-based index step, presses the journal's primary action,
            /// closes the journal, then ticks the voyage with no movement until context input is
            /// unblocked or 2 real seconds pass, and finally requires that input is free and the
            /// mission is tracked.
            /// </summary>
            internal IEnumerator AcceptMission(int step)
            {
                // Messages use step + 1, so step 0 is reported as mission 1.
                review.Require(timeline.OfferMission(LagoonveilMissions.Order[step]), "journal offers Lagoonveil mission " + (step + 1).ToString());
                typeof(MissionTimelineController).GetMethod("PrimaryAction", Private).Invoke(timeline, null);
                typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(timeline, null);
                Time.timeScale = 1f;
                float deadline = Time.realtimeSinceStartup + 2f;
                while (MissionTimelineController.BlocksContextInput && Time.realtimeSinceStartup < deadline)
                {
                    // The player's own position and zero values keep the voyage ticking while the
                    // player stands still.
                    review.TickBamboohushVoyage(review.voyagePlayer.position, 0f, 0f);
                    yield return review.MountainPhysicsFrame();
                }
                review.Require(!MissionTimelineController.BlocksContextInput && MissionTimelineController.IsTracked(LagoonveilMissions.Order[step]),
                    "journal accepts and releases mission " + (step + 1).ToString());
            }

            internal IEnumerator WalkPastLanding(Vector3 water, Vector3 stop, string label)
            {
                // Horizontal direction from the water point to the stop. With water at (0,0,0) and
                // stop at (3,5,4) the heading is (0.6,0,0.8), so the leg ends at (4.2,5,5.6), two
                // units past the stop. If both points share x and z, the heading is zero and both
                // leg points coincide.
                Vector3 heading = Vector3.ProjectOnPlane(stop - water, Vector3.up).normalized;
                yield return review.TravelBamboohushLeg(new[] { stop, stop + heading * 2f }, label, 0.3f, new Action(HideJournalAfterFourthMission));
                yield return review.RegroupBamboohushVoyage(new Action(HideJournalAfterFourthMission));
            }
        }

        private sealed class SecondMissionJournal
        {
            public MissionTimelineController timeline;

            /// <summary>
            /// Unlike the other journal helpers, this one fires only when exactly two missions are
            /// complete and reads the expedition through LagoonveilExpedition.Active.
            /// </summary>
            internal void HideJournalAfterSecondMission()
            {
                if (LagoonveilExpedition.Active.State.CompletedCount == 2 && MissionTimelineController.IsModalOpen)
                {
                    typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(timeline, null);
                    Time.timeScale = 1f;
                }
            }
        }

        /// <summary>
        /// Grid search state over 25-unit cells anchored at origin (x and z), with per-cell
        /// navigability cached in wet and path costs and goal cells used by EstimatedCost.
        /// </summary>
        private sealed class WaterGridSearch
        {
            public Vector2 origin;
            public Collider footprint;
            public LocalWaterSurface ocean;
            public (TerrainData data, Vector3 position, Vector3 size, bool[,] holes)[] nativeFields;
            public int width;
            public int height;
            public Dictionary<Vector2Int, bool> wet;
            public Dictionary<Vector2Int, float> costs;
            public HashSet<Vector2Int> targets;

            internal Vector2Int ToCell(Vector3 p)
            {
                // Rounds to the nearest cell: with origin (100,200), p.x 137 gives 1.48 and cell x
                // 1, and p.z 240 gives 1.6 and cell y 2.
                return new Vector2Int(Mathf.RoundToInt((p.x - origin.x) / 25f), Mathf.RoundToInt((p.z - origin.y) / 25f));
            }

            internal Vector3 CellCenter(Vector2Int p)
            {
                // Cell centres are sampled at a fixed height of 10.25.
                return new Vector3(origin.x + p.x * 25f, 10.25f, origin.y + p.y * 25f);
            }

            /// <summary>
            /// A point is navigable only if it and four samples 2.3 units away along x and z each
            /// pass every test below; the first failing sample rejects the point.
            /// </summary>
            internal bool IsNavigableWater(Vector3 p)
            {
                foreach (Vector3 offset in new[] { Vector3.zero, Vector3.right * 2.3f, Vector3.left * 2.3f, Vector3.forward * 2.3f, Vector3.back * 2.3f })
                {
                    Vector3 sample = p + offset;
                    Bounds bounds = footprint.bounds;
                    // A ray from just above the footprint's bounds straight down, long enough to
                    // span them, must hit the footprint collider, and the ocean must report a
                    // finite surface height there.
                    if (!footprint.Raycast(new Ray(new Vector3(sample.x, bounds.max.y + 1f, sample.z), Vector3.down), out RaycastHit _, bounds.size.y + 2f)
                        || !ocean.TryGetSurfaceY(sample, out float surface) || !float.IsFinite(surface))
                    {
                        return false;
                    }
                    // A local water surface must exist and lie no more than 0.05 above the ocean
                    // surface.
                    if (!LocalWaterSurface.TryGetSurfaceAt(sample, out float localSurface) || localSurface > surface + 0.05f)
                    {
                        return false;
                    }
                    foreach (var field in nativeFields)
                    {
                        // Normalised position inside each terrain field; fields that do not cover
                        // the sample are skipped.
                        float u = (sample.x - field.position.x) / field.size.x;
                        float v = (sample.z - field.position.z) / field.size.z;
                        if (u < 0f || u > 1f || v < 0f || v > 1f)
                        {
                            continue;
                        }
                        // The holes array is indexed [row, column] with rows along z and columns
                        // along x; clamping maps u or v of exactly 1 to the last entry.
                        int column = Mathf.Clamp(Mathf.FloorToInt(u * field.holes.GetLength(1)), 0, field.holes.GetLength(1) - 1);
                        int row = Mathf.Clamp(Mathf.FloorToInt(v * field.holes.GetLength(0)), 0, field.holes.GetLength(0) - 1);
                        // Where the holes entry is true, the water depth, taken from the surface
                        // capped at 10.25 down to the interpolated terrain height, must be at
                        // least 0.55.
                        if (field.holes[row, column] && Mathf.Min(surface, 10.25f) - field.position.y - field.data.GetInterpolatedHeight(u, v) < 0.55f)
                        {
                            return false;
                        }
                    }
                    // Collects terrain and mesh collider hits from y 500 downwards over 600 units
                    // on all layers, ignoring triggers and character colliders.
                    IEnumerable<RaycastHit> ground = Physics.RaycastAll(new Vector3(sample.x, 500f, sample.z), Vector3.down, 600f, -1, QueryTriggerInteraction.Ignore)
                        .Where(h => (h.collider is TerrainCollider || h.collider is MeshCollider) && !CharacterCollisionPolicy.IsCharacterCollider(h.collider));
                    // Only the highest hit counts. A surface of 10.5 is capped to 10.25, so ground
                    // at 9.8 leaves 0.45 and rejects the sample; with no hits the test passes.
                    if (ground.Any() && Mathf.Min(surface, 10.25f) - ground.Max(h => h.point.y) < 0.55f)
                    {
                        return false;
                    }
                }
                return true;
            }

            internal bool IsWetCell(Vector2Int p)
            {
                // Bounds are inclusive, so valid cells run from 0 to width and from 0 to height.
                if (p.x < 0 || p.y < 0 || p.x > width || p.y > height)
                {
                    return false;
                }
                // Each cell is tested at most once; later calls reuse the cached result.
                if (!wet.TryGetValue(p, out bool isWet))
                {
                    isWet = IsNavigableWater(CellCenter(p));
                    wet.Add(p, isWet);
                }
                return isWet;
            }

            internal bool IsWetSegment(Vector3 a, Vector3 b)
            {
                // Samples at most 5 units apart, both ends included: a 12-unit segment gives 3
                // steps and samples at 0, 1/3, 2/3 and 1. For a zero-length segment, Max(1, steps)
                // avoids dividing by zero and only a is tested.
                int steps = Mathf.CeilToInt(PlanarDistance(a, b) / 5f);
                for (int i = 0; i <= steps; i++)
                {
                    if (!IsNavigableWater(Vector3.Lerp(a, b, i / (float)Mathf.Max(1, steps))))
                    {
                        return false;
                    }
                }
                return true;
            }

            internal float EstimatedCost(Vector2Int c)
            {
                // Path cost so far plus the straight cell distance to the nearest target; c must
                // already be in costs, and Min throws if targets is empty.
                return costs[c] + targets.Min(t => Vector2Int.Distance(c, t));
            }
        }

        private sealed class FifthMissionJournal
        {
            public LagoonveilExpedition expedition;
            public MissionTimelineController timeline;

            internal void HideJournalAfterFifthMission()
            {
                // Closes the journal once five or more missions are complete.
                if (MissionTimelineController.IsModalOpen && expedition.State.CompletedCount >= 5)
                {
                    typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(timeline, null);
                    Time.timeScale = 1f;
                }
            }
        }

        private sealed class MissionTraceState
        {
            public LagoonveilExpedition expedition;
            public MissionTimelineController timeline;
            public int step;
        }

        private sealed class RouteTraceWatcher
        {
            public string priorActorSteps;
            public MissionTraceState mission;

            /// <summary>
            /// Reads the expedition's private route through reflection, logs its actor waypoint
            /// progress when it changes, and closes the journal once the current mission has just
            /// been completed.
            /// </summary>
            internal void TraceRouteAndHideJournal()
            {
                object route = typeof(LagoonveilExpedition).GetField("route", Private).GetValue(mission.expedition);
                if (route != null)
                {
                    int[] actorWaypoints = (int[])route.GetType().GetField("actorWaypoints", Private).GetValue(route);
                    // A missing waypoint array is logged as unstarted; otherwise the waypoints are
                    // joined with slashes.
                    string actorSteps = actorWaypoints == null ? "unstarted" : string.Join<int>("/", actorWaypoints);
                    // The line is logged only when the joined waypoint text differs from the last
                    // value stored in priorActorSteps.
                    if (actorSteps != priorActorSteps)
                    {
                        priorActorSteps = actorSteps;
                        Vector3[] actors = (Vector3[])typeof(LagoonveilExpedition).GetField("actorPositions", Private).GetValue(mission.expedition);
                        bool[] wetActors = (bool[])typeof(LagoonveilExpedition).GetField("wet", Private).GetValue(mission.expedition);
                        // Null actor positions or wet flags are logged as empty lists.
                        UnityEngine.Debug.Log(string.Format("LAGOON_NATIVE_ROUTE_TRACE mission={0} actorCheckpoints={1} next={2} actors={3} wet={4}",
                            mission.step + 1, actorSteps, ((LagoonveilRouteProgress)route).NextWaypoint,
                            string.Join<Vector3>(";", actors ?? Array.Empty<Vector3>()),
                            string.Join<bool>("/", wetActors ?? Array.Empty<bool>())));
                    }
                }
                // Requires the completed count to equal step + 1 exactly and that mission to be
                // complete, so the journal is not closed for later missions.
                if (MissionTimelineController.IsModalOpen && mission.expedition.State.CompletedCount == mission.step + 1
                    && MissionTimelineController.IsComplete(LagoonveilMissions.Order[mission.step]))
                {
                    typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(mission.timeline, null);
                    Time.timeScale = 1f;
                }
            }
        }

        private sealed class WaterRouteSearch
        {
            public Vector2Int[] offsets;
            public Dictionary<Vector2Int, Vector3> water;
            public Vector3 preferred;

            /// <summary>
            /// Breadth-first flood from start over neighbour offsets, returning a parent map in
            /// which start maps to itself so paths can be walked back to it. start must be a key of
            /// water. farthest ends as the last cell dequeued, which lies at the greatest number of
            /// steps from start.
            /// </summary>
            internal Dictionary<Vector2Int, Vector2Int> FloodConnectedWater(Vector2Int start, out Vector2Int farthest)
            {
                Dictionary<Vector2Int, Vector2Int> parents = new Dictionary<Vector2Int, Vector2Int> { { start, start } };
                Queue<Vector2Int> frontier = new Queue<Vector2Int>();
                frontier.Enqueue(start);
                farthest = start;
                while (frontier.Count > 0)
                {
                    Vector2Int current = frontier.Dequeue();
                    farthest = current;
                    foreach (Vector2Int offset in offsets)
                    {
                        Vector2Int neighbour = current + offset;
                        // A neighbour joins only if it is known water, unvisited, and the midpoint
                        // of the two cell positions passes IsOpenWater.
                        if (water.ContainsKey(neighbour) && !parents.ContainsKey(neighbour) && IsOpenWater((water[current] + water[neighbour]) * 0.5f))
                        {
                            parents.Add(neighbour, current);
                            frontier.Enqueue(neighbour);
                        }
                    }
                }
                return parents;
            }

            /// <summary>
            /// Horizontal distance from a water cell's position to the preferred point; k must be a
            /// key of water.
            /// </summary>
            internal float DistanceToPreferred(Vector2Int k)
            {
                return PlanarDistance(water[k], preferred);
            }
        }

        private sealed class RouteShortcut
        {
            public List<Vector3> route;
            public int from;
            public WaterRouteSearch search;

            internal float DistanceToPreferred(int i)
            {
                // Distance from the route point at index i to the search's preferred point.
                return PlanarDistance(route[i], search.preferred);
            }
        }

        private sealed class RouteShortcutStep
        {
            public int next;
            public RouteShortcut shortcut;

            internal bool IsWetSample(int n)
            {
                // n runs over eighths of the span from route[from] to route[next], so n from 0 to
                // 8 covers both ends and n 4 is the midpoint.
                return IsOpenWater(Vector3.Lerp(shortcut.route[shortcut.from], shortcut.route[next], n / 8f));
            }
        }

        private sealed class CommunityFriendJournal
        {
            public HavenOccasionController owner;
            public LagoonveilExpedition expedition;
            public MissionTimelineController timeline;

            internal DragonetteRecoveryController RecoveryOf(HavenFriend f)
            {
                // Finds the controller's object for the friend and returns its recovery controller
                // component.
                return owner.FindCommunityFriend(f).GetComponent<DragonetteRecoveryController>();
            }

            internal void HideJournalAfterNinthMission()
            {
                // Closes the journal once nine or more missions are complete.
                if (MissionTimelineController.IsModalOpen && expedition.State.CompletedCount >= 9)
                {
                    typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(timeline, null);
                    Time.timeScale = 1f;
                }
            }
        }

        private sealed class TurtleNavigationFilter
        {
            public GameObject root;
            public AquaticRoamingAgent[] turtles;

            internal bool SharesNavigationOutsideRoot(AquaticRoamingAgent t)
            {
                // Picks turtles outside root that share the first turtle's navigation; turtles
                // must not be empty.
                return !t.transform.IsChildOf(root.transform) && t.Navigation == turtles[0].Navigation;
            }
        }

        private sealed class LiveMissionFlow
        {
            public LagoonveilExpedition owner;
            public MissionTimelineController timeline;
            public HavenOccasionsReview review;

            internal void HideJournalAfterSixthMission()
            {
                if (MissionTimelineController.IsModalOpen && owner.State.CompletedCount >= 6)
                {
                    typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(timeline, null);
                    Time.timeScale = 1f;
                }
            }

            /// <summary>
            /// Closes any journal left open after six missions first, then follows the same offer,
            /// accept, close and wait sequence as AcceptMission, with a 2 second real-time limit.
            /// </summary>
            internal IEnumerator AcceptLiveMission(int step)
            {
                HideJournalAfterSixthMission();
                review.Require(timeline.OfferMission(LagoonveilMissions.Order[step]), "journal offers live Lagoonveil mission " + (step + 1).ToString());
                typeof(MissionTimelineController).GetMethod("PrimaryAction", Private).Invoke(timeline, null);
                typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(timeline, null);
                Time.timeScale = 1f;
                float deadline = Time.realtimeSinceStartup + 2f;
                while (MissionTimelineController.BlocksContextInput && Time.realtimeSinceStartup < deadline)
                {
                    review.TickBamboohushVoyage(review.voyagePlayer.position, 0f, 0f);
                    yield return review.MountainPhysicsFrame();
                }
                review.Require(!MissionTimelineController.BlocksContextInput && MissionTimelineController.IsTracked(LagoonveilMissions.Order[step]),
                    "journal tracks live Lagoonveil mission " + (step + 1).ToString());
            }
        }

        private sealed class CameraLodOrder
        {
            public Camera camera;

            internal float DistanceToCamera(LODGroup t)
            {
                // Straight-line distance used to order LOD groups relative to the camera.
                return Vector3.Distance(t.transform.position, camera.transform.position);
            }
        }

        private sealed class RiverMeshFilter
        {
            public int number;

            internal bool IsLagoonRiverMesh(MeshFilter f)
            {
                // number picks one of six mesh-name prefixes, 0 to 5, matched by ordinal prefix;
                // number 1 selects meshes whose names start with Lower lagoon. Only meshes
                // carrying a RiverCurrentField qualify.
                if (f.GetComponent<RiverCurrentField>() && f.sharedMesh
                    && f.sharedMesh.name.StartsWith(new[] { "Upper lake", "Lower lagoon", "Northern catchment", "Northwest watershed", "East wetland", "Northeast stream" }[number], StringComparison.Ordinal))
                {
                    // Matching meshes count only when they belong to the Lagoonveil scene.
                    return f.gameObject.scene.name == "Lagoonveil";
                }
                return false;
            }
        }

        private sealed class EyeEnclosure
        {
            public Vector3 eye;

            internal bool EnclosesEye(Renderer r)
            {
                // Disabled renderers never count, even when their world bounds contain the eye.
                return r.enabled && r.bounds.Contains(eye);
            }
        }

        private sealed class HabitatCandidateFilter
        {
            public Vector3 candidate;

            internal bool ContainsCandidate(Renderer r)
            {
                // Without a GeneratedEnvironmentObject parent the null-conditional gives null,
                // which fails the version comparison and returns false.
                if (r.gameObject.scene.name == "Lagoonveil"
                    && r.GetComponentInParent<GeneratedEnvironmentObject>()?.generatorVersion == "lagoon-native-habitat-v1")
                {
                    return r.bounds.Contains(candidate);
                }
                return false;
            }
        }

        private sealed class UninvitedFilter
        {
            public HavenFriend[] invited;

            internal bool IsUninvited(HavenFriend f)
            {
                // Uninvited means absent from the invited array, compared with Contains.
                return !invited.Contains(f);
            }
        }

        private sealed class MealAssignmentFilter
        {
            public HavenHouseholdMealService service;

            internal bool IsAssignedToService(DragonetteRecoveryController friend)
            {
                // Reads the private activeAssignment by reflection only when an assignment is
                // active, and compares its owner with the service by reference.
                if (friend.HasActiveAssignment)
                {
                    return ((DragonetteActivityAssignment)typeof(DragonetteRecoveryController).GetField("activeAssignment", Private).GetValue(friend)).Owner == service;
                }
                return false;
            }
        }
    }
}
