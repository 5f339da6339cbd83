/*
 * Batch-mode review coroutines that move the real player and dragonette companions through
 * Cloudfern with physics frames, and stop at the first broken rule by throwing or failing a
 * Require. WalkCloudfernInstalledRoute steers the player through waypoints, calls
 * RequireContinuousCloudfern after every physics frame, and calls TraceCloudfernFollowing for
 * throttled logs. It then waits for the party to regroup. RunCloudfernV46River places the player
 * and Gale in a river reach and lets the current carry them with no movement input. It asserts
 * swimming, downstream drift, local surface height and unchanged Cloudfern state, then captures a
 * frame through CaptureCloudfernInstalledFrame. The methods share the cloudfernNextTrace,
 * cloudfernTraceGround and cloudfernWalkingSamples fields, and the voyage fields read by the
 * driver tick.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using DradeRa.Community;
using DradeRa.Creatures.Dragonettes;
using DradeRa.Environments;
using DradeRa.Missions;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering.Universal;
using DradeRa.Water;

namespace DradeRa.Community
{
    // Batch-mode proof for authored island relationships. It never writes scenes, prefabs, terrain, or chapter data.
    public sealed partial class HavenOccasionsReview : MonoBehaviour
    {
        /// <summary>
        /// Steers toward each point until the player is within arrivalTolerance or 75 real seconds
        /// pass, then requires arrival within tolerance plus 0.05. With the default 0.7, the loop
        /// stops at 0.7 m and the check accepts anything under 0.75 m. After the last point it
        /// keeps running checked frames for up to 35 seconds until the party regroups. points must
        /// not be empty, because the last element is indexed directly. revisions must line up with
        /// followers by index.
        /// </summary>
        IEnumerator WalkCloudfernInstalledRoute(
            Transform player,
            WowDragonController motion,
            FollowMyLeader[] followers,
            int[] revisions,
            CloudfernPhysicsReviewDriver driver,
            Vector3[] points,
            string phase,
            float arrivalTolerance = 0.7f
        )
        {
            // This baseline position and physics time feed the first continuity check, so elapsed
            // time is measured in physics time, not real time.
            Vector3 previous = player.position;
            float previousTime = Time.fixedTime;
            foreach (Vector3 target in points)
            {
                // Each waypoint gets its own real-time budget. A timeout ends the loop, and the
                // Require below then fails instead of the coroutine hanging.
                float deadline = Time.realtimeSinceStartup + 75f;
                while (PlanarDistance(player.position, target) > arrivalTolerance && Time.realtimeSinceStartup < deadline)
                {
                    // True when the player is not gathering and any follower lags. A follower with
                    // a formation lags when it is beyond catchUpStartDistance from its journey
                    // target. Without one, it lags when it is farther than half its
                    // TeleportDistance from the player; a TeleportDistance of 20 means more than
                    // 10 m.
                    bool gatheringRecovery = !CloudfernGroundRoutes.IsGathering(player)
                        && followers.Any(f =>
                            f.HasJourneyFormation
                                ? PlanarDistance(f.transform.position, f.CurrentJourneyTarget) > f.catchUpStartDistance
                                : PlanarDistance(f.transform.position, player.position) > f.TeleportDistance * 0.5f);
                    TraceCloudfernFollowing(player, target, followers);
                    driver.Steer(target, !gatheringRecovery);
                    // Failures the driver records during the physics frame come out through
                    // ThrowIfFailed only after the frame has run.
                    yield return MountainPhysicsFrame();
                    driver.ThrowIfFailed();
                    // Elapsed time is floored at one fixed step. A frame with no fixed update
                    // therefore still allows 8 m/s times that step plus 0.3 m, not just 0.3 m.
                    RequireContinuousCloudfern(
                        player,
                        motion,
                        followers,
                        revisions,
                        previous,
                        Mathf.Max(Time.fixedDeltaTime, Time.fixedTime - previousTime)
                    );
                    // The baseline moves only after the check, so each check compares two
                    // consecutive frames.
                    previous = player.position;
                    previousTime = Time.fixedTime;
                    // Counts checked frames across every call and phase, not per route.
                    cloudfernWalkingSamples++;
                }
                Require(
                    PlanarDistance(player.position, target) < arrivalTolerance + 0.05f,
                    "continuous installed " + phase + " reaches " + target + " actual=" + player.position
                );
            }
            // Keeps steering at the final point, with false, while the company settles during the
            // regroup wait.
            driver.Steer(points[points.Length - 1], false);
            float regroup = Time.realtimeSinceStartup + 35f;
            // The regroup wait runs the same per-frame continuity checks, so a companion
            // relocation while regrouping still fails the route.
            while (!HavenJourneyPartyController.Active.IsPartyRegrouped(out string blocker) && Time.realtimeSinceStartup < regroup)
            {
                yield return MountainPhysicsFrame();
                driver.ThrowIfFailed();
                RequireContinuousCloudfern(
                    player,
                    motion,
                    followers,
                    revisions,
                    previous,
                    Mathf.Max(Time.fixedDeltaTime, Time.fixedTime - previousTime)
                );
                previous = player.position;
                previousTime = Time.fixedTime;
                cloudfernWalkingSamples++;
            }
            // Queries regroup again so the blocker text reflects the final state, and lists every
            // follower position to three decimals.
            Require(
                HavenJourneyPartyController.Active.IsPartyRegrouped(out string finalBlocker),
                "installed " + phase + " regroups actual company through the production contract without recovery: " + finalBlocker + " company=" + string.Join(";", followers.Select(f => f.transform.position.ToString("F3")))
            );
        }

        /// <summary>
        /// Logs one line per follower, at most once every 3 real seconds, using the shared
        /// cloudfernNextTrace time. It probes a walking step 0.15 m toward each follower's current
        /// journey target and tests the capsule for penetration against cloudfernTraceGround. It
        /// also casts down onto that ground. Overlap and ground hit stay false when the capsule or
        /// the ground collider is missing.
        /// </summary>
        void TraceCloudfernFollowing(Transform player, Vector3 target, FollowMyLeader[] followers)
        {
            if (Time.realtimeSinceStartup < cloudfernNextTrace) return;
            cloudfernNextTrace = Time.realtimeSinceStartup + 3f;
            foreach (FollowMyLeader follower in followers)
            {
                Vector3 position = follower.transform.position;
                // The direction is flattened onto the horizontal plane. When the journey target
                // equals the position it normalizes to zero, and the probe point is then the
                // follower's own position.
                Vector3 direction = Vector3.ProjectOnPlane(follower.CurrentJourneyTarget - position, Vector3.up).normalized;
                bool supportedNext = follower.TryResolveWalkingStep(position, position + direction * 0.15f, out RaycastHit step);
                CapsuleCollider capsule = follower.GetComponent<CapsuleCollider>();
                Rigidbody body = follower.GetComponent<Rigidbody>();
                bool overlap = capsule && cloudfernTraceGround
                    && Physics.ComputePenetration(
                        capsule,
                        capsule.transform.position,
                        capsule.transform.rotation,
                        cloudfernTraceGround,
                        cloudfernTraceGround.transform.position,
                        cloudfernTraceGround.transform.rotation,
                        out Vector3 separation,
                        out float depth
                    );
                // The ray starts 15 m above the follower and reaches 60 m, so it finds ground up
                // to 45 m below.
                bool hitGround = cloudfernTraceGround && cloudfernTraceGround.Raycast(
                    new Ray(position + Vector3.up * 15f, Vector3.down),
                    out RaycastHit groundHit,
                    60f
                );
                // Every follower needs a DragonetteRecoveryController, because its State is read
                // without a null check.
                Debug.Log(
                    "CLOUDFERN_FOLLOW_TRACE actor=" + follower.name
                    + " position=" + position.ToString("F3")
                    + " leader=" + player.position.ToString("F3")
                    + " destination=" + target.ToString("F3")
                    + " formation=" + follower.HasJourneyFormation
                    + " step=" + follower.CurrentJourneyTarget.ToString("F3")
                    + " desired=" + follower.DesiredJourneyTarget.ToString("F3")
                    + " enabled=" + follower.enabled
                    + " recoveryState=" + follower.GetComponent<DragonetteRecoveryController>().State
                    + " kinematic=" + (body && body.isKinematic)
                    + " supportedNext=" + supportedNext
                    + " support=" + step.point.ToString("F3")
                    + " normal=" + step.normal.ToString("F3")
                    + " headingError=" + Vector3.Angle(follower.transform.forward, direction).ToString("F2")
                    + " velocity=" + (body != null ? body.linearVelocity.ToString("F3") : "none")
                    + " terrainOverlap=" + overlap
                    + " terrainHit=" + hitGround
                );
            }
        }

        /// <summary>
        /// Runs four checks in order, each throwing InvalidOperationException: the player is not
        /// below native ground, it is neither flying nor swimming and stays above a height floor,
        /// its planar travel since the last frame is plausible, and no follower's relocation
        /// revision has changed.
        /// </summary>
        void RequireContinuousCloudfern(
            Transform player,
            WowDragonController motion,
            FollowMyLeader[] followers,
            int[] revisions,
            Vector3 previous,
            float elapsed)
        {
            // Ground counts as native only when it is a TerrainCollider with a heightmap
            // resolution of 2049. That choice selects the lower floor, 10.95 instead of 11.5.
            bool nativeGround = cloudfernTraceGround is TerrainCollider terrain
                && terrain.terrainData.heightmapResolution == 2049;
            float minimumGroundedY = nativeGround ? 10.95f : 11.5f;
            // On native ground, a ray from 2 m above the player reaching down 150 m finds the
            // surface. Sinking more than 0.15 m below that point fails.
            if (nativeGround && cloudfernTraceGround.Raycast(
                new Ray(player.position + Vector3.up * 2f, Vector3.down),
                out RaycastHit ground,
                150f)
                && player.position.y < ground.point.y - 0.15f)
            {
                throw new InvalidOperationException(
                    "Cloudfern route passed below actual native ground at " + player.position
                );
            }
            if (motion.IsFlying || motion.IsSwimming || player.position.y < minimumGroundedY)
            {
                throw new InvalidOperationException(
                    "Cloudfern grounded route lost dry support at " + player.position
                );
            }
            // Allows 8 m/s plus 0.3 m of slack. For elapsed 0.02 s that is 0.16 + 0.30 = 0.46 m of
            // planar travel.
            float allowedTravel = 8f * elapsed + 0.30f;
            if (PlanarDistance(player.position, previous) > allowedTravel)
            {
                throw new InvalidOperationException(
                    "Cloudfern player movement was discontinuous: from=" + previous.ToString("F3")
                        + " to=" + player.position.ToString("F3")
                        + " physicsSeconds=" + elapsed.ToString("F4")
                        + " velocity=" + player.GetComponent<Rigidbody>().linearVelocity
                );
            }
            // Followers and revisions are paired by index. Any change in TeleportRecoveryRevision
            // since the baseline counts as a relocation.
            for (int i = 0; i < followers.Length; i++)
            {
                if (followers[i].TeleportRecoveryRevision != revisions[i])
                {
                    throw new InvalidOperationException(
                        "Cloudfern companion used relocation: " + followers[i].name
                    );
                }
            }
        }

        /// <summary>
        /// Spends 16 frames closing any open mission modal through its private Hide method and
        /// forcing timeScale back to 1. In the editor it hands off to CaptureCloudfernRestCue. In a
        /// player build it writes a PNG into output and polls up to 10 real seconds for the file.
        /// </summary>
        IEnumerator CaptureCloudfernInstalledFrame(Camera camera, string name)
        {
            for (int i = 0; i < 16; i++)
            {
                if (MissionTimelineController.IsModalOpen)
                {
                    MissionTimelineController modal = FindAnyObjectByType<MissionTimelineController>();
                    // Hide is called by reflection with the Private binding flags because it is
                    // not public. The modal is looked up fresh on each frame it is open.
                    typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(modal, null);
                }
                Time.timeScale = 1f;
                yield return null;
            }
            if (Application.isEditor)
            {
                CaptureCloudfernRestCue(camera, "installed-" + name);
                yield break;
            }
            string screenshot = Path.Combine(output, "Cloudfern-installed-" + name + ".png");
            // Waiting for end of frame makes ScreenCapture grab a fully rendered frame.
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(screenshot);
            // The screenshot file appears some time after the call, so its existence is polled
            // until it is saved or the 10 second limit passes.
            float untilSaved = Time.realtimeSinceStartup + 10f;
            while (!File.Exists(screenshot) && Time.realtimeSinceStartup < untilSaved) yield return null;
            Require(File.Exists(screenshot), "presented standalone frame saved for " + name);
        }

        IEnumerator RunCloudfernV46InstalledViews()
        {
            // This legacy v4.5 part-11 acceptance is superseded. v4.6 physics review
            // calls RunCloudfernV46River directly after loading Haven setup and does
            // not invoke this old impossible platform relationship.
            yield break;
        }
        /// <summary>
        /// Stages the invited Gale and the player at a river reach, then checks entry into surface
        /// swimming within 8 seconds. It then checks 1.2 physics seconds of passive drift: both
        /// keep swimming, Gale is not relocated, drift goes downstream, and the swim height follows
        /// the local plane. The current's mesh must share vertices with the visual river strip, and
        /// Cloudfern state must be unchanged. It ends with a capture and a pass log.
        /// </summary>
        IEnumerator RunCloudfernV46River()
        {
            // Waits 3 real seconds before looking up the scene objects used below.
            yield return new WaitForSecondsRealtime(3f);
            HavenOccasionController owner = HavenOccasionController.Active;
            Transform player = GameObject.FindGameObjectWithTag("Player").transform;
            WowDragonController motion = player.GetComponent<WowDragonController>();
            Rigidbody body = player.GetComponent<Rigidbody>();
            MissionTimelineController messageSender = FindFirstObjectByType<MissionTimelineController>();
            typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(messageSender, null);
            Time.timeScale = 1f;
            // JSON snapshot of Cloudfern state, compared at the end to prove the river physics
            // changed nothing.
            string before = JsonUtility.ToJson(owner.State.Cloudfern);
            // Every social activity controller gets the same ConfigureAutomation call before Gale
            // is selected.
            foreach (DragonetteSocialActivityController eye in FindObjectsByType<DragonetteSocialActivityController>())
            {
                eye.ConfigureAutomation(false, 30f, 0.4f, 12f, 10f);
            }
            DragonetteRecoveryController gale = owner.FindCommunityFriend(HavenFriend.Gale)
                .GetComponent<DragonetteRecoveryController>();
            Require(gale.TrySelectFromHud(), "river review uses ordinary invited Gale");
            float deadline = Time.realtimeSinceStartup + 30f;
            // Waits up to 30 real seconds for Gale to finish tree traversal and for the party to
            // regroup. The Require below then checks swimming eligibility.
            while ((gale.IsTreeTraversalActive || !HavenJourneyPartyController.Active.IsPartyRegrouped(out _)) && Time.realtimeSinceStartup < deadline)
                yield return null;
            bool canSwim = HavenJourneyPartyController.Active.CanSwimToIsland(out string learnedRouteBlocker);
            Require(
                !gale.IsTreeTraversalActive && canSwim,
                "river review retains actual learned swimming eligibility: " + learnedRouteBlocker
            );
            // The player is placed by hand. Movement is disabled, the camera link is cleared, the
            // body is made kinematic and interpolation is turned off. The saved interpolation is
            // restored after physics resumes.
            motion.enabled = false;
            motion.cameraTransform = null;
            body.isKinematic = true;
            RigidbodyInterpolation interpolation = body.interpolation;
            body.interpolation = RigidbodyInterpolation.None;
            Camera camera = Camera.main;
            // This IL2CPP authoring scene no longer contains an authoritative
            // UniversalRenderPipeline.Render callback.  Suppress every non-URP
            // camera renderer so the blocking URP capture writes this frame.
            foreach (MonoBehaviour behaviour in camera.GetComponents<MonoBehaviour>())
            {
                if (behaviour is UniversalAdditionalCameraData) continue;
                behaviour.enabled = false;
            }
            // Default pool point, with the camera 12 m back on x and z and 8 m up. On a board the
            // point is replaced by an authored reach.
            Vector3 pool = new Vector3(1030.388f, 54.895f, 384.066f);
            camera.transform.position = pool + new Vector3(-12f, 8f, -12f);
            camera.transform.LookAt(pool);
            Move(player, pool);
            IslandSceneStreamer streamer = GameObject.Find("Generated/Shoreline/Cloudfern")
                .GetComponent<IslandSceneStreamer>();
            // Continues only once the streamer reports detail loaded and the proxy hidden.
            yield return WaitStream(
                () => streamer.DetailLoaded && !streamer.ProxyVisible,
                "actual pool presence loads native river detail"
            );
            // Single throws if the Cloudfern scene has no Generated root or more than one. The
            // same holds for the current field below.
            GameObject root = SceneManager.GetSceneByName("Cloudfern").GetRootGameObjects()
                .Single(g => g.name == "Generated");
            Terrain terrain = root.GetComponentInChildren<Terrain>();
            RiverCurrentField current = root.GetComponentsInChildren<RiverCurrentField>().Single();
            // The board layout is detected by its generator version string.
            bool board = root.GetComponentsInChildren<GeneratedEnvironmentObject>()
                .Any(m => m.generatorVersion == "cloudfern-board-v4");
            // The native v4 board has a 46-metre main-channel reach which this
            // shared empty relationship scene (120 x 60 metres) cannot fully
            // contain. Use its actual authored water query rather than a symmetric
            // two-metre offset that places a swimmer against the land shoulder.
            if (board)
            {
                (Vector3 Point, BoxCollider Swim)[] swimReaches = root.GetComponentsInChildren<LocalWaterSurface>()
                    .Where(s => s.transform.parent.name == "Authored swimming reaches")
                    .Select(s =>
                    {
                        // Each candidate point is the reach box's centre raised to that reach's
                        // water surface.
                        BoxCollider swim = s.GetComponent<BoxCollider>();
                        Vector3 reachPoint = swim.bounds.center;
                        s.TryGetSurfaceY(reachPoint, out float reachSurface);
                        reachPoint.y = reachSurface;
                        return (Point: reachPoint, Swim: swim);
                    })
                    .Where(a =>
                    {
                        // Keeps reaches whose surface lies between 20 and 50, whose box is longer
                        // than 7 on z, whose current exceeds 1 m/s and which are more than 1.2 m
                        // deep over terrain. Sorting by z size puts the longest reach first.
                        Vector3 reachCurrent;
                        return a.Point.y > 20 && a.Point.y < 50
                            && a.Swim.size.z > 7
                            && current.TrySample(a.Point, out reachCurrent) && reachCurrent.magnitude > 1
                            && a.Point.y - terrain.SampleHeight(a.Point) - terrain.transform.position.y > 1.2f;
                    })
                    .OrderByDescending(a => a.Swim.size.z)
                    .ToArray();
                Require(swimReaches.Length > 0, "native board has a supported deep main-channel reach with room for both swimmers");
                // The selected reach replaces the pool, and the camera is placed again relative to
                // it.
                pool = swimReaches[0].Point;
                camera.transform.position = pool + new Vector3(-12f, 8f, -12f);
                camera.transform.LookAt(pool);
            }
            // The thresholds depend on the layout. A board needs a surface above 20 and more than
            // 1.2 m of depth. Otherwise the surface must be above 50 with more than 2.5 m of
            // depth.
            Require(
                LocalWaterSurface.TryGetSurfaceAt(pool, out float poolSurface)
                    && poolSurface > (board ? 20f : 50f)
                    && poolSurface - terrain.SampleHeight(pool) - terrain.transform.position.y > (board ? 1.2f : 2.5f),
                "native river has its visible elevated surface and actual swimming depth"
            );
            Require(
                current.TrySample(pool, out Vector3 poolCurrent) && poolCurrent.magnitude > 1f,
                "existing current samples the actual main strip"
            );
            // The downstream direction comes from the sampled current. The start point lies 2 m
            // upstream on a board, or 6 m otherwise, and must have its own water surface.
            Vector3 direction = poolCurrent.normalized;
            Vector3 channelStart = pool - direction * (board ? 2f : 6f);
            Require(
                LocalWaterSurface.TryGetSurfaceAt(channelStart, out float freeChannelSurface),
                "native free channel has local swimming coverage"
            );
            // Both the controller's private yaw and the transform rotation are set to face
            // downstream, so the two agree when movement resumes.
            FieldInfo yaw = typeof(WowDragonController).GetField("yaw", Private);
            float forwardYaw = Quaternion.LookRotation(direction).eulerAngles.y;
            yaw.SetValue(motion, forwardYaw);
            player.rotation = Quaternion.LookRotation(direction);
            Move(player, channelStart);
            // Large relocation arms a 5.5s ground rescan. Surface that disposable
            // arming before staging the additional 0.7m of intended immersion;
            // otherwise no-jump-close clears it a few frames after Space and swimming merely falls.
            MethodInfo sampleSwimSurface = typeof(WowDragonController).GetMethod("GetSwimSampleY", Private);
            // Moves the player so the controller's own swim sample lands 0.01 above the channel
            // surface. With a surface of 30.00 and a sample of 29.40, the player rises 0.61 m.
            float sampledSwimSurface = (float)sampleSwimSurface.Invoke(motion, null);
            Move(player, player.position + Vector3.up * (freeChannelSurface + 0.01f - sampledSwimSurface));
            // Gale is placed 1.1 m upstream, behind the player along the current.
            Move(gale.transform, player.position - direction * 1.1f);
            // Forward yaw is 180 degrees from naive regroup formation, so the
            // companion is behind the leader rather than both in the primary
            // detection cone. A river relocation is supported only after the
            // actual swimming surface query has resolved it to water.
            typeof(DragonetteRecoveryController).GetMethod("AcceptCurrentPositionAsAuthorizedRelocation", Private).Invoke(gale, null);
            // The recovery and follow components are enabled only after Gale's position has been
            // accepted.
            gale.enabled = true;
            gale.GetComponent<FollowMyLeader>().enabled = true;
            // Checks the visual river mesh, treating each 13 consecutive vertices as one column. A
            // triangle spanning exactly two adjacent columns links them. For example, vertices 26,
            // 39 and 27 fall in columns 2, 3 and 2, which sets links[2].
            MeshFilter currentMesh = current.transform.parent.parent.GetComponent<MeshFilter>();
            Vector3[] sourceVertices = currentMesh.sharedMesh.vertices;
            int columns = sourceVertices.Length / 13;
            bool[] links = new bool[columns - 1];
            int[] sourceTriangles = currentMesh.sharedMesh.triangles;
            for (int triangle = 0; triangle < sourceTriangles.Length; triangle += 3)
            {
                int smallest = Mathf.Min(sourceTriangles[triangle] / 13, Mathf.Min(sourceTriangles[triangle + 1] / 13, sourceTriangles[triangle + 2] / 13));
                int largest = Mathf.Max(sourceTriangles[triangle] / 13, Mathf.Max(sourceTriangles[triangle + 1] / 13, sourceTriangles[triangle + 2] / 13));
                if (largest - smallest == 1) links[smallest] = true;
            }
            // stripEnd is the first column with no link to the next one. FindIndex returns -1 when
            // every column is linked, and the Require then fails.
            int stripEnd = Array.FindIndex(links, link => !link);
            Require(stripEnd > 0 && stripEnd + 1 < columns, "river proof retains two native visual topology strips");
            Vector3[] currentVertices = current.GetComponent<MeshFilter>().sharedMesh.vertices;
            // The current mesh must cover exactly the first strip. With stripEnd 4, it needs 5
            // columns, or 65 vertices.
            Require(currentVertices.Length == (stripEnd + 1) * 13, "main drainage current ends at the native strip boundary");
            // Each current vertex must lie within 1 mm of the visual vertex with the same index in
            // world space. &= checks every vertex rather than stopping at the first mismatch.
            bool sharedGeometry = true;
            for (int i = 0; i < currentVertices.Length; i++)
                sharedGeometry &= Vector3.Distance(
                    current.transform.TransformPoint(currentVertices[i]),
                    currentMesh.transform.TransformPoint(sourceVertices[i])
                ) < 0.001f;
            Require(sharedGeometry, "every main-current sample follows the native visual world vertex");
            FollowMyLeader follower = gale.GetComponent<FollowMyLeader>();
            // This is not an allow-list for island geometry. It is an exact
            // retry budget proving the actual contact remained within reach of
            // the existing recoverer rather than being relocated.
            int recovery = follower.TeleportRecoveryRevision;
            // Sets the shared voyage fields before the driver starts ticking. Previous positions
            // and swimming flags are ordered player first, then Gale.
            voyagePlayer = player;
            voyageMovement = motion;
            voyageFriends = new[] { gale };
            voyageFollowers = new[] { follower };
            voyageRecoveryRevisions = new[] { recovery };
            voyagePrevious = new[] { player.position, gale.transform.position };
            voyagePreviousPhysicsTime = Time.fixedTime;
            voyageSawSwimming = new bool[2];
            voyageSteps = 0;
            // The lambda captures entering. While it is true on a board and the player is not yet
            // swimming at the surface, the tick's third argument is 1, otherwise 0.
            bool entering = true;
            CloudfernPhysicsReviewDriver driver = gameObject.AddComponent<CloudfernPhysicsReviewDriver>();
            // The tick ignores the move argument and always passes zero as the second value, which
            // keeps movement input at zero. It also counts voyage steps.
            driver.Tick = (target, move) =>
            {
                TickBamboohushVoyage(target, 0f, board && entering && !motion.IsSwimmingAtSurface ? 1 : 0);
                voyageSteps++;
            };
            // Preserve the installed render interpolation. Record the exact arrival
            // local surface, then apply the real existing journey just after it.
            body.isKinematic = false;
            // Holds steering at the current position for three physics frames with the body
            // dynamic, then restores the saved interpolation.
            driver.Steer(player.position, false);
            for (int i = 0; i < 3; i++) yield return MountainPhysicsFrame();
            body.interpolation = interpolation;
            // Both the player's surface swimming and Gale's shared swimming must start within 8
            // real seconds.
            deadline = Time.realtimeSinceStartup + 8f;
            while ((!motion.IsSwimmingAtSurface || !follower.IsSharingSwimming)
                && Time.realtimeSinceStartup < deadline)
            {
                yield return MountainPhysicsFrame();
                driver.ThrowIfFailed();
            }
            // Captures a diagnostic frame before the Require below fails, while the failing layout
            // is still in place.
            if (!motion.IsSwimmingAtSurface || !follower.IsSharingSwimming)
            {
                // Preserve the actual failing native geometry for diagnosis.
                // The physics journey has already failed at this point.
                CaptureCloudfernRestCue(camera, "river-entry-diagnostic");
            }
            // The failure message reads the private waterTriggerContacts field by reflection.
            Require(
                motion.IsSwimmingAtSurface && follower.IsSharingSwimming,
                "actual player and Gale enter elevated river swimming through production water queries: "
                    + "player=" + player.position.ToString("F4")
                    + " swimming=" + motion.IsSwimming
                    + " surface=" + motion.IsSwimmingAtSurface
                    + " Gale=" + gale.transform.position.ToString("F4")
                    + " sharing=" + follower.IsSharingSwimming
                    + " resolvedWater=" + motion.waterSurfaceY
                    + " contacts="
                    + typeof(WowDragonController).GetField("waterTriggerContacts", Private).GetValue(motion)
            );
            // Clearing entering drops the tick's third argument to 0 for the drift phase.
            entering = false;
            Vector3 start = body.position;
            float started = Time.fixedTime;
            int ticks = driver.FixedTicks;
            // Drift runs for 1.2 physics seconds. Every frame requires surface swimming, shared
            // swimming and an unchanged recovery revision.
            while (Time.fixedTime - started < 1.2f)
            {
                yield return MountainPhysicsFrame();
                driver.ThrowIfFailed();
                Require(
                    motion.IsSwimmingAtSurface
                        && follower.IsSharingSwimming
                        && follower.TeleportRecoveryRevision == recovery,
                    "river drift retains both swimmers without recovery: "
                        + "player=" + player.position.ToString("F4")
                        + " playerSwimming=" + motion.IsSwimming
                        + " playerSurface=" + motion.IsSwimmingAtSurface
                        + " playerBounds=" + player.GetComponent<CapsuleCollider>().bounds
                        + " chest=" + motion.SwimSupportY.ToString("F4")
                        + " ground=" + (terrain.SampleHeight(player.position) + terrain.transform.position.y).ToString("F4")
                        + " Gale=" + gale.transform.position.ToString("F4")
                        + " galeSwimming=" + follower.IsSharingSwimming
                        + " recovery=" + follower.TeleportRecoveryRevision + "/" + recovery
                        + " localSurface=" + LocalWaterSurface.TryGetSurfaceAt(player.position, out float drifting)
                        + "/" + drifting.ToString("F4")
                );
            }
            // Drift is the horizontal displacement projected onto the current direction. It must
            // exceed 0.3 m over at least 30 fixed ticks; at a 0.02 s step, 1.2 s gives 60 ticks.
            float downstream = Vector3.Dot(Vector3.ProjectOnPlane(body.position - start, Vector3.up), direction);
            Require(
                downstream > 0.3f && driver.FixedTicks - ticks >= 30,
                "production player current creates actual downstream drift with zero movement input"
            );
            // The controller's swim sample must lie within 0.4 m of the local water surface at the
            // player.
            Require(
                LocalWaterSurface.TryGetSurfaceAt(player.position, out float measured)
                    && Mathf.Abs((float)sampleSwimSurface.Invoke(motion, null) - measured) < 0.4f,
                "swimmer follows the local river plane instead of the global ocean height"
            );
            // Cloudfern state must serialize exactly as it did before staging.
            Require(
                JsonUtility.ToJson(owner.State.Cloudfern) == before,
                "river physics invents no island mission receipt"
            );
            // The camera sits 6 m upstream and 3 m up, aimed 0.6 m above the player.
            camera.transform.position = player.position - direction * 6f + Vector3.up * 3f;
            camera.transform.LookAt(player.position + Vector3.up * 0.6f);
            yield return CaptureCloudfernInstalledFrame(camera, "elevated-river-swimming");
            // The driver is disabled only after the capture. The pass log reuses the measured
            // surface and the drift values from the checks above.
            driver.enabled = false;
            Debug.Log(
                "CLOUDFERN_V46_RIVER_PLAY_PASS elevatedSurface=" + measured.ToString("F3")
                    + " passiveDownstreamMetres=" + downstream.ToString("F3")
                    + " fixedSamples=" + driver.FixedTicks
                    + " actualPlayerAndGale=true zeroMovementInput=true"
                    + " sourceTopologyPreserved=true recovery=false"
                    + " postSetupRelocation=false missionAwards=false standalone=" + !Application.isEditor
            );
        }
    }
}
