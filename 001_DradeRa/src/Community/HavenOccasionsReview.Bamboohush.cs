/*
 * Runs a scripted visual review of the Bamboohush island. It moves the main camera through fixed
 * poses, captures named frames and checks scene rules with Require. The long view routine sets
 * noon and a narrow field of view. It shoots distant and optional headwater views (with a swimming
 * check on the player), then pandas, swallows tracked live for 18 seconds, river optics and night
 * lights at two lunar days, and finally restores the clock and field of view. The shore setup
 * places the player and friends on the ocean surface, resets the shared voyage tracking fields and
 * can wait for island detail to stream in. The home-view helper searches for a camera spot with
 * clear sightlines to the whole party before capturing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using DradeRa.Atmosphere;
using DradeRa.Creatures.Birds;
using DradeRa.Creatures.Dragonettes;
using DradeRa.Environments;
using DradeRa.Water;
using UnityEngine.SceneManagement;

namespace DradeRa.Community
{
    public sealed partial class HavenOccasionsReview
    {
        /// <summary>
        /// Passes straight through to Capture; callers yield it as a nested coroutine so the
        /// capture finishes before they continue.
        /// </summary>
        private IEnumerator CaptureBamboohushFrame(string name)
        {
            yield return Capture(name);
        }

        /// <summary>
        /// Requires the production water shader first, so a device that cannot run it fails before
        /// any camera moves. Island poses are written in local numbers and shifted by offset.
        /// </summary>
        private IEnumerator BamboohushV23VisualViews(BamboohushSites sites)
        {
            Require(Shader.Find("AbstractOcclusion/WebGpuWater/WaterSurface").isSupported,
                "production ocean shader is supported on the actual graphics device");
            Camera review = Camera.main;
            FantasyDayNightController clock = FantasyDayNightController.Active;
            clock.SetTimeOfDay(12f);
            // Example: with the anchor at the origin, offset is (-256, -9.75, -256), so the
            // arrival-cliffs camera sits at (159, 98.25, -177).
            Vector3 offset = sites.Anchor + new Vector3(-256f, -9.75f, -256f);
            // Saved so the field of view can be restored before the panda shots and again at the
            // end.
            float fov = review.fieldOfView;
            review.fieldOfView = 35f;
            // Each tuple holds the capture name, then the camera position, then the look target,
            // both before offset is added.
            var distantPoses = new[]
            {
                ("arrival-cliffs", new Vector3(415f, 108f, 79f), new Vector3(352f, 29f, 191f)),
                ("lagoon", new Vector3(270f, 92f, 75f), new Vector3(220f, 20f, 164f)),
                ("coastal-arch", new Vector3(471f, 56f, 186f), new Vector3(421f, 25f, 244f)),
                ("upper-falls", new Vector3(308f, 91f, 250f), new Vector3(251f, 60f, 300f)),
                ("river-crossing", new Vector3(251f, 50f, 209f), new Vector3(251f, 35f, 235f)),
                ("clearing", new Vector3(396f, 67f, 204f), new Vector3(363f, 39f, 239f))
            };
            foreach (var pose in distantPoses)
            {
                review.transform.position = pose.Item2 + offset;
                review.transform.LookAt(pose.Item3 + offset);
                // One frame passes after the move so the capture shows the new pose.
                yield return null;
                yield return CaptureBamboohushFrame("Bamboohush-V23-" + pose.Item1);
            }
            // The headwater series and the swimming check run only when the process was launched
            // with this flag.
            if (System.Environment.GetCommandLineArgs().Contains("-bamboohushHeadwaterViews"))
            {
                var flowPoses = new[]
                {
                    ("headwater-aerial", new Vector3(280f, 101f, 367f), new Vector3(254f, 74f, 344f)),
                    ("headwater-source", new Vector3(270f, 80f, 331f), new Vector3(252f, 75f, 349f)),
                    ("headwater-bank", new Vector3(266f, 76f, 349f), new Vector3(253f, 74f, 343f)),
                    ("headwater-spring-close", new Vector3(260f, 78f, 347f), new Vector3(256f, 75.60f, 351.40f))
                };
                foreach (var pose in flowPoses)
                {
                    review.transform.position = pose.Item2 + offset;
                    review.transform.LookAt(pose.Item3 + offset);
                    yield return null;
                    yield return CaptureBamboohushFrame("Bamboohush-V23-" + pose.Item1);
                }
                var actor = GameObject.FindGameObjectWithTag("Player").transform;
                Vector3 previousPosition = actor.position;
                var motor = actor.GetComponent<WowDragonController>();
                // This basin point is an absolute world position, not shifted by offset; the
                // reported surface must lie within 0.1 of its y.
                Vector3 sourceBasin = new Vector3(-1218.36f, 64.3145f, 937.1348f);
                float sourceLevel;
                Require(LocalWaterSurface.TryGetSurfaceAt(sourceBasin, out sourceLevel) &&
                    Mathf.Abs(sourceLevel - sourceBasin.y) < 0.1f,
                    "curated source basin publishes its actual elevated water level");
                // Sinks the player 0.9 below the surface, then waits one real-time second,
                // unaffected by timeScale, before requiring swimming, not flying, and a surface
                // estimate within 0.35 of the basin level.
                Move(actor, new Vector3(sourceBasin.x, sourceLevel - 0.9f, sourceBasin.z));
                yield return new WaitForSecondsRealtime(1f);
                Require(motor.IsSwimming && !motor.IsFlying &&
                    Mathf.Abs(motor.waterSurfaceY - sourceLevel) < 0.35f,
                    "actual player swims in the source basin through production local-water contacts");
                review.transform.position = actor.position + new Vector3(3f, 2f, -4f);
                review.transform.LookAt(actor.position + Vector3.up * 0.6f);
                yield return null;
                yield return CaptureBamboohushFrame("Bamboohush-V23-headwater-swimming");
                // Returns the player to where the headwater check found it.
                Move(actor, previousPosition);
                yield return null;
            }

            // Close panda shot at normal field of view: 5 units ahead, 3 to the right, 1.6 up,
            // looking at a point 0.65 above the panda.
            BamboohushPandaMotion panda = BamboohushDetail.Active.Panda;
            review.fieldOfView = fov;
            review.transform.position = panda.transform.position + panda.transform.forward * 5f +
                panda.transform.right * 3f + Vector3.up * 1.6f;
            review.transform.LookAt(panda.transform.position + Vector3.up * 0.65f);
            yield return null;
            yield return Capture("Bamboohush-panda-close");
            yield return PandaSkinMotionProof(panda, false);

            // Searches every root object in the scene named Bamboohush; the call passes no
            // includeInactive flag, so only active pandas count toward the required four.
            BamboohushPandaMotion[] pandas = SceneManager.GetSceneByName("Bamboohush")
                .GetRootGameObjects()
                .SelectMany(g => g.GetComponentsInChildren<BamboohushPandaMotion>())
                .ToArray();
            Require(pandas.Length == 4,
                "native island retains exactly four active animated pandas");
            review.transform.position = offset + new Vector3(401f, 53f, 216f);
            review.transform.LookAt(offset + new Vector3(374f, 39f, 242f));
            yield return null;
            yield return CaptureBamboohushFrame("Bamboohush-V23-upper-panda-pair");

            // Sorting by name fixes the index order, so each group's representative is the same
            // bird on every frame.
            BirdBehaviour[] birds = SceneManager.GetSceneByName("Bamboohush")
                .GetRootGameObjects()
                .SelectMany(g => g.GetComponentsInChildren<BirdBehaviour>())
                .OrderBy(b => b.name)
                .ToArray();
            Require(birds.Length == 6 && birds.All(b =>
                    b.Profile && b.Profile.Species == BirdSpecies.Swallow &&
                    b.GetComponentInChildren<Animator>().runtimeAnimatorController),
                "six production swallows have their actual species profile and animated art");
            // Per-bird distance is summed frame by frame from the change in position, so a curved
            // route counts its full length.
            Vector3[] previous = birds.Select(b => b.transform.position).ToArray();
            float[] travelled = new float[birds.Length];
            float birdStart = Time.time;
            int shot = -1;
            while (Time.time - birdStart < 18f)
            {
                for (int i = 0; i < birds.Length; i++)
                {
                    Vector3 delta = birds[i].transform.position - previous[i];
                    travelled[i] += delta.magnitude;
                    previous[i] = birds[i].transform.position;
                    // A non-finite position or any activity other than Flight throws at once
                    // instead of waiting for the final check.
                    if (!float.IsFinite(previous[i].sqrMagnitude) ||
                        birds[i].CurrentActivity != BirdBehaviour.Activity.Flight)
                    {
                        throw new InvalidOperationException("Swallow lost finite live flight: " + birds[i].name);
                    }
                }
                // Example: 7 s after the start gives 7/6 = 1, so the camera follows birds[2]; 13 s
                // gives 2 and birds[4]. Min caps the group at 2, so there are three groups.
                int group = Mathf.Min(2, (int)((Time.time - birdStart) / 6f));
                BirdBehaviour representative = birds[group * 2];
                review.transform.position = representative.transform.position +
                    new Vector3(3f, 1.5f, -4f);
                review.transform.LookAt(representative.transform.position);
                // The camera follows the representative every frame, but a frame is captured only
                // when the group changes, which gives three captures.
                if (group != shot)
                {
                    shot = group;
                    yield return null;
                    yield return Capture("Bamboohush-V23-swallows-" + group);
                }
                yield return null;
            }
            // Every bird must have covered more than 100 units during the window.
            Require(travelled.All(d => d > 100f),
                "all six swallows continuously cover their curved flight routes during the observed interval");
            Debug.Log("BAMBOOHUSH_SWALLOWS_LIVE_PASS birds=6" +
                " groups=3 observedSeconds=" + (Time.time - birdStart) +
                " distances=" + string.Join(",", travelled));

            BamboohushRiverOptics optics = BamboohushRiverOptics.Active;
            // Pool first, then the waterfall curtain. Review must supply a pose, and TryOptics at
            // that point must return positive x and y; the returned colour is ignored.
            foreach (bool curtain in new[] { false, true })
            {
                Vector3 point, target;
                Require(optics.Review(curtain, out point, out target),
                    "native " + (curtain ? "waterfall" : "pool") + " supplies an actual immersion pose");
                review.transform.position = point;
                review.transform.LookAt(target);
                yield return null;
                yield return Capture(curtain ?
                    "Bamboohush-V23-waterfall-immersion" : "Bamboohush-V23-river-underwater");
                Vector4 application;
                Color ignoredEssence;
                Require(optics.TryOptics(point, out application, out ignoredEssence) &&
                    application.x > 0f && application.y > 0f,
                    "local submerged camera receives bounded river opacity");
            }

            review.transform.position = offset + new Vector3(378f, 19.3f, 119f);
            review.transform.LookAt(offset + new Vector3(365f, 18.2f, 137f));
            yield return null;
            yield return Capture("Bamboohush-V23-arrival-underwater");

            // The true flag includes lights on inactive objects. In daytime exactly six must exist
            // and every one must be disabled.
            Light[] lights = SceneManager.GetSceneByName("Bamboohush")
                .GetRootGameObjects()
                .SelectMany(g => g.GetComponentsInChildren<Light>(true))
                .ToArray();
            Require(lights.Length == 6 && lights.All(l => !l.enabled),
                "six existing practicals have no daytime light sources");
            review.fieldOfView = 35f;
            review.transform.position = offset + new Vector3(415f, 108f, 79f);
            review.transform.LookAt(offset + new Vector3(352f, 29f, 191f));
            // For new moon (0) and full moon (14) at midnight, waits two frames before requiring
            // every light to be enabled with range exactly 18, intensity above 11.9 and no
            // shadows.
            foreach (int lunar in new[] { 0, 14 })
            {
                clock.SetTimeOfDay(0f);
                clock.SetLunarDay(lunar);
                yield return null;
                yield return null;
                Require(lights.All(l => l.enabled && l.range == 18f &&
                    l.intensity > 11.9f && l.shadows == LightShadows.None),
                    "six retained practicals meet their night contract at lunar day " + lunar);
                yield return CaptureBamboohushFrame(lunar == 0 ?
                    "Bamboohush-new-moon" : "Bamboohush-full-moon");
                CloudfernGroundRoutes glowPath = SceneManager.GetSceneByName("Bamboohush")
                    .GetRootGameObjects()
                    .SelectMany(g => g.GetComponentsInChildren<CloudfernGroundRoutes>())
                    .Single();
                // Reads the private layout TextAsset of the single route component and parses it
                // as JSON. Single throws unless exactly one route has this name, and index 8 below
                // needs at least nine points.
                Vector3[] glowCourse = JsonUtility.FromJson<BambooCourseLayout>(
                        ((TextAsset)typeof(CloudfernGroundRoutes).GetField("layout", Private).GetValue(glowPath)).text)
                    .routes.Single(r => r.name == "Accepted arrival steps").points;

                review.fieldOfView = fov;
                // Path view at normal field of view: eye 1.7 above the first point, looking 0.5
                // above the ninth, both turned into world space by the route's transform.
                review.transform.position = glowPath.transform.TransformPoint(glowCourse[0]) +
                    Vector3.up * 1.7f;
                review.transform.LookAt(glowPath.transform.TransformPoint(glowCourse[8]) +
                    Vector3.up * 0.5f);
                yield return null;
                yield return CaptureBamboohushFrame(lunar == 0 ?
                    "Bamboohush-new-moon-path" : "Bamboohush-full-moon-path");

                // Puts back the wide arrival pose so the next lunar pass starts from the same
                // view.
                review.fieldOfView = 35f;
                review.transform.position = offset + new Vector3(415f, 108f, 79f);
                review.transform.LookAt(offset + new Vector3(352f, 29f, 191f));
            }
            clock.ClearLunarDayOverride();
            clock.SetTimeOfDay(12f);
            review.fieldOfView = fov;
        }

        /// <summary>
        /// Builds a diagnostic line only: name, position to three decimals, sharing flag, the
        /// result of the private HasShallowBed, and target. Bed depths come from a 4-unit downward
        /// ray cast from 0.2 above the voyage water surface, keeping terrain and mesh hits that are
        /// not character colliders, measured as surface height minus hit height.
        /// </summary>
        private string LessonContact(DragonetteRecoveryController friend, HavenJourneyPartyController party)
        {
            var state = friend.GetComponent<FollowMyLeader>();
            Vector3 p = friend.transform.position;
            bool shallow = (bool)typeof(HavenJourneyPartyController)
                .GetMethod("HasShallowBed", Private)
                .Invoke(party, new object[] { p });
            IEnumerable<RaycastHit> bedHits = Physics.RaycastAll(
                    new Vector3(p.x, voyageMovement.waterSurfaceY + 0.2f, p.z), Vector3.down, 4f, ~0,
                    QueryTriggerInteraction.Ignore)
                .Where(h => (h.collider is TerrainCollider || h.collider is MeshCollider) &&
                    !CharacterCollisionPolicy.IsCharacterCollider(h.collider));
            return friend.Identity.DisplayName + "=" + p.ToString("F3") +
                " sharing=" + state.IsSharingSwimming + " shallow=" + shallow +
                " bedDepths=" + string.Join(",", bedHits.Select(h =>
                    (voyageMovement.waterSurfaceY - h.point.y).ToString("F3"))) +
                " target=" + state.DesiredJourneyTarget.ToString("F3");
        }

        /// <summary>
        /// Clears the party formation through reflection, then places the player at start facing
        /// the destination. The voyage tracking fields are reset after every placement, so they
        /// start from the final positions.
        /// </summary>
        private IEnumerator PrepareBamboohushScopedShoreReview(Vector3 start, Vector3 destination,
            BamboohushSites sites, bool requireIslandDetail)
        {
            HavenJourneyPartyController party = HavenJourneyPartyController.Active;
            typeof(HavenJourneyPartyController).GetMethod("ClearJourneyFormation", Private).Invoke(party, null);
            // Flattened to the horizontal, so start and destination must differ in x or z;
            // otherwise direction is zero.
            Vector3 direction = Vector3.ProjectOnPlane(destination - start, Vector3.up).normalized;
            Move(voyagePlayer, start);
            voyagePlayer.rotation = Quaternion.LookRotation(direction);
            float level;
            Require(LocalWaterSurface.TryGetSurfaceAt(start, out level),
                "controlled scoped shore setup uses the real ocean surface");
            float sampleOffset = (float)typeof(WowDragonController).GetMethod("GetSwimSampleY", Private)
                .Invoke(voyageMovement, null);
            // Adds level + 0.01 minus the private swim sample offset to the current height.
            // Example: start y 0, level 10, offset 0.5 gives y 9.51.
            Move(voyagePlayer, voyagePlayer.position + Vector3.up * (level + 0.01f - sampleOffset));
            for (int i = 0; i < voyageFriends.Length; i++)
            {
                // Friend 0 goes 0.8 to the left and every other friend 0.8 to the right, all 1.5
                // behind the player. Each placement is then accepted through the private
                // relocation method.
                float side = i == 0 ? -0.8f : 0.8f;
                Move(voyageFriends[i].transform, voyagePlayer.position - direction * 1.5f +
                    Vector3.Cross(Vector3.up, direction) * side);
                typeof(DragonetteRecoveryController).GetMethod("AcceptCurrentPositionAsAuthorizedRelocation", Private)
                    .Invoke(voyageFriends[i], null);
            }
            // Player first, then friends, in the same order as the swimming flags sized for three
            // entries below.
            voyagePrevious = voyageFriends.Select(f => f.transform.position).Prepend(voyagePlayer.position).ToArray();
            voyageRecoveryRevisions = voyageFollowers.Select(f => f.TeleportRecoveryRevision).ToArray();
            voyagePreviousPhysicsTime = Time.fixedTime;
            voyageSawSwimming = new bool[3];
            voyageSteps = 0;
            if (requireIslandDetail)
            {
                // Single throws unless exactly one streamer sits exactly at the anchor. The loop
                // ticks the voyage with zero input for up to 40 seconds until detail is loaded and
                // the proxy is hidden.
                IslandSceneStreamer streamer = UnityEngine.Object.FindObjectsByType<IslandSceneStreamer>()
                    .Single(s => s.transform.position == sites.Anchor);
                float until = Time.time + 40f;
                while ((!streamer.DetailLoaded || streamer.ProxyVisible) && Time.time < until)
                {
                    TickBamboohushVoyage(voyagePlayer.position, 0f, 0f);
                    yield return MountainPhysicsFrame();
                }
                Require(streamer.DetailLoaded && !streamer.ProxyVisible,
                    "scoped landing starts with ready native island collision");
            }
            // The saved swimming mask must equal exactly 4 after setup.
            Require(global::DradeRaSave.CommunitySwimmingMask == 4,
                "scoped offshore setup retains only Rosie's actually earned shore lesson");
        }

        /// <summary>
        /// Ignores height: points (0,0,0) and (3,5,4) are 5 apart.
        /// </summary>
        private static float PlanarDistance(Vector3 a, Vector3 b)
        {
            return Vector3.ProjectOnPlane(a - b, Vector3.up).magnitude;
        }

        /// <summary>
        /// Aims at the mean of the party's capsule centres. It tries distances 12, 8 and 4, each
        /// with eight yaws, and takes the first candidate that passes all three tests.
        /// </summary>
        private IEnumerator CaptureBamboohushHomeView(string name)
        {
            Transform[] friends = voyageFriends.Select(f => f.transform).Prepend(voyagePlayer).ToArray();
            Vector3[] points = friends.Select(t => t.GetComponent<CapsuleCollider>().bounds.center).ToArray();
            Vector3 center = points.Aggregate(Vector3.zero, (sum, p) => sum + p) / points.Length;
            Camera camera = Camera.main;
            bool found = false;
            foreach (float distance in new[] { 12f, 8f, 4f })
            {
                foreach (float yaw in new[] { 0f, -45f, 45f, -90f, 90f, 180f, -135f, 135f })
                {
                    // Example: yaw 0 at distance 12 places the camera at center + (0, 1.4, -12).
                    Vector3 candidate = center + Quaternion.Euler(0f, yaw, 0f) * Vector3.back *
                        distance + Vector3.up * 1.4f;
                    // Skips spots whose 0.3 sphere overlaps anything other than a character
                    // collider.
                    if (Physics.OverlapSphere(candidate, 0.3f, ~0, QueryTriggerInteraction.Ignore)
                        .Any(c => !CharacterCollisionPolicy.IsCharacterCollider(c)))
                    {
                        continue;
                    }
                    // Each ray stops 0.2 short of its target point, and any non-character hit
                    // along the way rejects the spot.
                    bool clear = points.All(target => !Physics.RaycastAll(candidate,
                        (target - candidate).normalized, Vector3.Distance(candidate, target) - 0.2f,
                        ~0, QueryTriggerInteraction.Ignore).Any(hit =>
                            !CharacterCollisionPolicy.IsCharacterCollider(hit.collider)));
                    if (!clear)
                    {
                        continue;
                    }
                    camera.transform.position = candidate;
                    camera.transform.LookAt(center);
                    // A target counts as off-frame if it is behind the camera (z ≤ 0) or outside
                    // the central 8–92% of the viewport on either axis.
                    bool visible = !points.Any(target =>
                    {
                        Vector3 view = camera.WorldToViewportPoint(target);
                        return view.z <= 0f || view.x < 0.08f || view.x > 0.92f || view.y < 0.08f ||
                            view.y > 0.92f;
                    });
                    if (visible)
                    {
                        found = true;
                        break;
                    }
                }
                if (found)
                {
                    break;
                }
            }
            // Fails when none of the 24 candidates qualifies, so no capture is taken from a
            // blocked view.
            Require(found, "homecoming comparison camera has clear actual sightlines to the whole party");
            yield return null;
            yield return Capture(name);
        }
    }
}
