/*
 * Holds the per-run state objects that a Unity review behaviour uses to drive a player dragon and
 * its followers through scripted walks, voyages, perch visits and shore checks, and to sample
 * rendered flow and cliff meshes. Each scope class keeps the components one check needs, such as
 * the streamer, controller, driver and followers, so its methods can be passed as predicates or
 * steering callbacks. Several steer by invoking private WowDragonController members through
 * reflection. Route walks alternate a driver Steer call with yielding MountainPhysicsFrame, then
 * assert arrival through Require, so they must run as coroutines. Per-point deadlines turn a stuck
 * actor into a failed requirement instead of an endless wait.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DradeRa.CharacterReview;
using DradeRa.Creatures.Dragonettes;
using DradeRa.Environments;
using DradeRa.Missions;
using DradeRa.UI;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace DradeRa.Community
{
    public sealed partial class HavenOccasionsReview : MonoBehaviour
    {
        private sealed partial class LagoonveilWalkScope
        {
            internal sealed partial class PointWalk : IEnumerator<object>, System.Collections.IEnumerator, System.IDisposable
            {
                /// <summary>
                /// state 0 starts at the first point and 1 resumes after a yielded physics frame. Any
                /// other value ends enumeration, so a finished or running instance returns false.
                /// </summary>
                bool System.Collections.IEnumerator.MoveNext()
                {
                    LagoonveilWalkScope scope = outer;
                    switch (state)
                    {
                        case 0:
                            // State is cleared before any work, so if a later step throws, every
                            // further call falls to the default branch and returns false.
                            state = -1;
                            walked = points;
                            index = 0;
                            // An empty points array ends enumeration at once, without setting a
                            // deadline or steering.
                            if (index >= walked.Length)
                            {
                                walked = null;
                                return false;
                            }
                            point = walked[index];
                            // Each point gets its own deadline in scaled game time: 75 s when
                            // shoreOnly, otherwise 300 s. For example, at Time.time 10 with
                            // shoreOnly set, until becomes 85.
                            scope.until = Time.time + (scope.shoreOnly ? 75f : 300f);
                            break;
                        case 1:
                            state = -1;
                            // On resume, an open mission timeline modal is closed through its
                            // private Hide method, and timeScale is forced back to 1 so that
                            // scaled time keeps advancing toward the deadline.
                            if (MissionTimelineController.IsModalOpen)
                            {
                                typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(scope.timeline, null);
                                Time.timeScale = 1f;
                            }
                            break;
                        default:
                            return false;
                    }
                    // Arrival at a point is handled without yielding, so several points that are
                    // already reached can be consumed in one MoveNext call.
                    while (true)
                    {
                        // Steering continues only while the player is more than 0.8 planar units
                        // from the point and the deadline has not passed. Either condition failing
                        // finishes the point, whether it was reached or timed out.
                        if (PlanarDistance(scope.review.voyagePlayer.position, point) > 0.8f && Time.time < scope.until)
                        {
                            // The lag predicate is built once and cached on the scope, so later
                            // frames and any walk sharing this scope reuse it.
                            if (scope.isLagging == null)
                            {
                                // A follower in formation lags when it is farther than
                                // catchUpStartDistance from its journey target. Any other follower
                                // lags when it is farther than half its TeleportDistance from the
                                // player; for example, a TeleportDistance of 20 means beyond 10.
                                scope.isLagging = (FollowMyLeader f) => f.HasJourneyFormation
                                    ? PlanarDistance(f.transform.position, f.CurrentJourneyTarget) > f.catchUpStartDistance
                                    : PlanarDistance(f.transform.position, scope.review.voyagePlayer.position) > f.TeleportDistance * 0.5f;
                            }
                            bool lagging = Enumerable.Any(scope.review.voyageFollowers, scope.isLagging);
                            // While any follower lags, the player is steered toward the point with
                            // move false, so the group closes up before the player advances.
                            scope.driver.Steer(point, !lagging);
                            current = scope.review.MountainPhysicsFrame();
                            // Setting state 1 makes the next MoveNext resume in case 1 and
                            // re-enter this loop for the same point.
                            state = 1;
                            return true;
                        }
                        // An explicit stop comes before the arrival check, so the player is not
                        // left holding forward input when moving to the next point.
                        scope.driver.Steer(point, move: false);
                        // After a timeout this requirement fails, naming the phase and the point.
                        // It uses <= 0.8 to match the loop test, so a distance of exactly 0.8
                        // passes.
                        scope.review.Require(PlanarDistance(scope.review.voyagePlayer.position, point) <= 0.8f, "continuous " + phase + " reaches " + point);
                        point = default(Vector3);
                        index = index + 1;
                        if (index >= walked.Length)
                        {
                            walked = null;
                            return false;
                        }
                        point = walked[index];
                        scope.until = Time.time + (scope.shoreOnly ? 75f : 300f);
                    }
                }

                object IEnumerator<object>.Current
                {
                    [System.Diagnostics.DebuggerHidden]
                    get
                    {
                        return current;
                    }
                }

                [System.Diagnostics.DebuggerHidden]
                void System.Collections.IEnumerator.Reset()
                {
                    // Reset is unsupported. Walking the points again needs a new instance, because
                    // a finished walk stays in its ending state.
                    throw new System.NotSupportedException();
                }

                object System.Collections.IEnumerator.Current
                {
                    [System.Diagnostics.DebuggerHidden]
                    get
                    {
                        return current;
                    }
                }
            }
        }

        private sealed class MotionScope
        {
            public IslandSceneStreamer streamer;

            public WowDragonController motion;

            public HavenOccasionsReview review;

            public MotionScope()
            {
            }

            /// <summary>
            /// True only when detail geometry is loaded and the proxy is hidden; both must hold.
            /// </summary>
            internal bool DetailReady()
            {
                return streamer.DetailLoaded && !streamer.ProxyVisible;
            }

            /// <summary>
            /// Ignores target and moving. It zeroes four private input fields, refreshes water
            /// contact, sets swimming from ShouldSwim after that refresh, then runs one FixedUpdate
            /// and UpdateAnimator by hand, so the controller advances one step with no input.
            /// </summary>
            internal void IdleStep(Vector3 target, bool moving)
            {
                string[] axes = new string[4] { "forwardInput", "strafeInput", "turnInput", "verticalInput" };
                for (int i = 0; i < axes.Length; i++)
                {
                    typeof(WowDragonController).GetField(axes[i], Private).SetValue(motion, 0f);
                }
                typeof(WowDragonController).GetMethod("UpdateWaterContact", Private).Invoke(motion, null);
                typeof(WowDragonController).GetField("swimming", Private).SetValue(motion, typeof(WowDragonController).GetMethod("ShouldSwim", Private).Invoke(motion, null));
                typeof(WowDragonController).GetMethod("FixedUpdate", Private).Invoke(motion, null);
                typeof(WowDragonController).GetMethod("UpdateAnimator", Private).Invoke(motion, null);
            }
        }

        private sealed class CascadeScope
        {
            /// <summary>
            /// Item3 is used as a point and Item4 as a direction scaled by 8. Item5 switches
            /// straight to idle stepping.
            /// </summary>
            public (int, Vector3, Vector3, Vector3, bool, float) cascade;

            public bool releasedLip;

            public MotionScope motionScope;

            public CascadeScope()
            {
            }

            internal void Steer(Vector3 target, bool moving)
            {
                // The release latches through |=: once SwimSupportY drops more than 1 below
                // Item3.y it stays true. For example, with Item3.y at 20, a support of 18.9
                // releases it.
                releasedLip |= motionScope.motion.SwimSupportY < cascade.Item3.y - 1f;
                // Until release, and only while Item5 is false, the player is driven with move
                // true toward the point 8 units along Item4 from Item3, and the caller's target is
                // ignored. After that, IdleStep takes over.
                if (!cascade.Item5 && !releasedLip)
                {
                    typeof(WowDragonController).GetMethod("UpdateWaterContact", Private).Invoke(motionScope.motion, null);
                    typeof(WowDragonController).GetField("swimming", Private).SetValue(motionScope.motion, typeof(WowDragonController).GetMethod("ShouldSwim", Private).Invoke(motionScope.motion, null));
                    motionScope.review.DriveMountainPlayer(motionScope.motion, cascade.Item3 + cascade.Item4 * 8f, true);
                }
                else
                {
                    motionScope.IdleStep(target, moving);
                }
            }
        }

        private sealed class NameMatch
        {
            public string name;

            public NameMatch()
            {
            }

            internal bool HasName(Transform t)
            {
                // Exact, case-sensitive comparison of the transform's name.
                return t.name == name;
            }
        }

        private sealed class FlowCapture
        {
            public Camera camera;

            public RenderTexture target;

            public Texture2D pixels;

            public HavenOccasionsReview review;

            public Color[] colors;

            public Vector3[] vertices;

            public MeshFilter filter;

            public FlowCapture()
            {
            }

            /// <summary>
            /// Renders the camera once into target through a URP single-camera request and reads a
            /// 128x128 block from the active render texture. It saves that block as
            /// Cloudfern-flow-&lt;name&gt;.png under review.output and returns the pixels.
            /// RenderTexture.active must be set before ReadPixels, and it is left pointing at
            /// target afterwards.
            /// </summary>
            internal Color32[] Capture(string name)
            {
                UniversalRenderPipeline.SingleCameraRequest singleCameraRequest = new UniversalRenderPipeline.SingleCameraRequest
                {
                    destination = target
                };
                RenderPipeline.SubmitRenderRequest(camera, singleCameraRequest);
                RenderTexture.active = target;
                pixels.ReadPixels(new Rect(0f, 0f, 128f, 128f), 0, 0);
                pixels.Apply(updateMipmaps: false);
                System.IO.File.WriteAllBytes(System.IO.Path.Combine(review.output, "Cloudfern-flow-" + name + ".png"), pixels.EncodeToPNG());
                return pixels.GetPixels32();
            }

            /// <summary>
            /// Treats colors and vertices as rows of 13 entries and tests the middle entry of row
            /// r. A row counts when that colour's green is below 0.25 and its alpha is above 0.95,
            /// and the row's first and last vertices are more than 1.8 apart. For example, r = 2
            /// reads indices 26, 32 and 38.
            /// </summary>
            internal bool IsFlowRow(int r)
            {
                if (colors[r * 13 + 6].g < 0.25f && colors[r * 13 + 6].a > 0.95f)
                {
                    return Vector3.Distance(vertices[r * 13], vertices[r * 13 + 12]) > 1.8f;
                }
                return false;
            }
        }

        private sealed class FlowSite
        {
            public (string Label, Vector3 point) site;

            public FlowCapture capture;

            public FlowSite()
            {
            }

            internal float DistanceToSite(int r)
            {
                // Converts the row's middle vertex from mesh-local to world space and returns its
                // squared distance to the site point, which preserves ordering for a nearest-row
                // search without a square root.
                return (capture.filter.transform.TransformPoint(capture.vertices[r * 13 + 6]) - site.point).sqrMagnitude;
            }
        }

        private sealed class VoyageScope
        {
            public IslandSceneStreamer streamer;

            public HavenOccasionsReview review;

            public DragonetteRecoveryController gale;

            public CloudfernPhysicsReviewDriver driver;

            public VoyageScope()
            {
            }

            internal bool DetailReady()
            {
                return streamer.DetailLoaded && !streamer.ProxyVisible;
            }

            /// <summary>
            /// Input is 0.9 when moving. While the player swims, input is capped so the player
            /// moves at no more than 90% of the companion's swim pace, with targetSpeed floored at
            /// 0.1 to avoid dividing by zero. For example, a companion swim of 4 and a target speed
            /// of 6 give min(0.9, 3.6 / 6) = 0.6. The companion pace comes from a
            /// MidnightStageMotionProfile under gale if one exists, otherwise from the first
            /// follower, so voyageFollowers must not be empty then.
            /// </summary>
            internal void SteerVoyage(Vector3 point, bool move)
            {
                float input = (move ? 0.9f : 0f);
                if (move && review.voyageMovement.IsSwimming)
                {
                    float targetSpeed = (float)typeof(WowDragonController).GetMethod("GetTargetSpeed", Private).Invoke(review.voyageMovement, null);
                    MidnightStageMotionProfile profile = gale.GetComponentInChildren<MidnightStageMotionProfile>();
                    float companionSwim = (profile ? profile.Pace.swim : review.voyageFollowers[0].sharedSwimmingSpeed);
                    input = Mathf.Min(input, companionSwim * 0.9f / Mathf.Max(0.1f, targetSpeed));
                }
                review.TickBamboohushVoyage(point, input, 0f);
                review.voyageSteps++;
            }

            internal IEnumerator WalkRoute(Vector3[] points, string phase)
            {
                foreach (Vector3 point in points)
                {
                    // The deadline uses realtimeSinceStartup, which timeScale does not affect. It
                    // is 60 s for the local practice take-off phase and 300 s for every other
                    // phase.
                    float until = Time.realtimeSinceStartup + ((phase == "walk to local practice take-off") ? 60f : 300f);
                    while (PlanarDistance(review.voyagePlayer.position, point) > 0.7f && Time.realtimeSinceStartup < until)
                    {
                        // Lag is ignored while CloudfernGroundRoutes.IsGathering reports the
                        // player, so the player keeps moving through gathering areas.
                        bool lagging = !CloudfernGroundRoutes.IsGathering(review.voyagePlayer) && Enumerable.Any(review.voyageFollowers, IsLagging);
                        driver.Steer(point, !lagging);
                        yield return review.MountainPhysicsFrame();
                    }
                    driver.Steer(point, move: false);
                    // The loop stops within 0.7, and the requirement accepts anything under 0.8,
                    // leaving 0.1 of slack for drift after the stop.
                    review.Require(PlanarDistance(review.voyagePlayer.position, point) < 0.8f, "continuous " + phase + " reaches " + point);
                }
            }

            internal bool IsLagging(FollowMyLeader f)
            {
                if (!f.HasJourneyFormation)
                {
                    return PlanarDistance(f.transform.position, review.voyagePlayer.position) > f.TeleportDistance * 0.5f;
                }
                // Same rule as the walk's cached predicate, but followers in formation are
                // measured against DesiredJourneyTarget.
                return PlanarDistance(f.transform.position, f.DesiredJourneyTarget) > f.catchUpStartDistance;
            }

            internal void Hold()
            {
                // Holds the player in place by steering to its own position with move false.
                driver.Steer(review.voyagePlayer.position, move: false);
            }

            /// <summary>
            /// SteerGlide and SteerWalk share the (point, move) shape of the driver's steering
            /// calls and forward to the review's glide and ground drivers.
            /// </summary>
            internal void SteerGlide(Vector3 point, bool move)
            {
                review.DriveCloudfernGlide(review.voyageMovement, point, move);
            }

            internal void SteerWalk(Vector3 point, bool move)
            {
                review.DriveMountainPlayer(review.voyageMovement, point, move);
            }
        }

        private sealed class LoopScope
        {
            public CloudfernLoopSites sites;

            public Transform player;

            public LoopScope()
            {
            }

            /// <summary>
            /// Returns false only when the dragonette has activity ground within 0.55, stands
            /// within 1.1 vertically of it, and is within 9 planar units of the loop start. Missing
            /// ground, a vertical gap or distance each count as away.
            /// </summary>
            internal bool IsAwayFromStart(DragonetteRecoveryController f)
            {
                if (!f.TryGetActivityGround(f.transform.position, out var ground, 0.55f))
                {
                    return true;
                }
                if (!(Mathf.Abs(f.transform.position.y - ground.y) > 1.1f))
                {
                    return !(PlanarDistance(f.transform.position, sites.Start) <= 9f);
                }
                return true;
            }

            internal bool IsAtStart(DragonetteRecoveryController f)
            {
                // Uses the same 9-unit planar radius as IsAwayFromStart, but ignores ground and
                // height.
                return PlanarDistance(f.transform.position, sites.Start) <= 9f;
            }

            internal bool IsLagging(FollowMyLeader f)
            {
                if (!f.HasJourneyFormation)
                {
                    return PlanarDistance(f.transform.position, player.position) > f.TeleportDistance * 0.5f;
                }
                return PlanarDistance(f.transform.position, f.DesiredJourneyTarget) > f.catchUpStartDistance;
            }
        }

        private sealed class PerchScope
        {
            public HavenOccasionController owner;

            public IslandSceneStreamer streamer;

            public HavenOccasionsReview review;

            public WowDragonController motion;

            public Transform player;

            public FollowMyLeader[] followers;

            public CloudfernPhysicsReviewDriver driver;

            public int[] revisions;

            /// <summary>
            /// WalkToPerch and AwaitPerchPrompt both read and advance previous, previousPhysics and
            /// samples, so the second method continues the continuity chain that the first left
            /// behind.
            /// </summary>
            public Vector3 previous;

            public float previousPhysics;

            public int samples;

            public DragonetteRecoveryController[] friends;

            public CloudfernPerchSites sites;

            public CloudfernExpedition expedition;

            public PerchScope()
            {
            }

            internal DragonetteRecoveryController FindFriend(HavenFriend f)
            {
                // Looks up the community friend through the owner and returns its
                // DragonetteRecoveryController component.
                return owner.FindCommunityFriend(f).GetComponent<DragonetteRecoveryController>();
            }

            internal bool DetailReady()
            {
                return streamer.DetailLoaded && !streamer.ProxyVisible;
            }

            internal void SteerWalk(Vector3 target, bool move)
            {
                review.DriveMountainPlayer(motion, target, move);
            }

            internal IEnumerator WalkToPerch(Vector3 target)
            {
                // The target is kept in a PerchTarget so that its IsAway method can serve as the
                // settle predicate below.
                PerchTarget perch = new PerchTarget();
                perch.target = target;
                // The walk has a 45 s real-time limit. It stops within 0.65 and requires under
                // 0.75 afterwards.
                float until = Time.realtimeSinceStartup + 45f;
                while (PlanarDistance(player.position, perch.target) > 0.65f && Time.realtimeSinceStartup < until)
                {
                    review.TraceCloudfernFollowing(player, perch.target, followers);
                    // Unlike the voyage rule, only followers in formation can count as lagging
                    // here, and no check is made while the player is gathering.
                    bool lagging = !CloudfernGroundRoutes.IsGathering(player) && Enumerable.Any(followers, (FollowMyLeader f) => f.HasJourneyFormation && PlanarDistance(f.transform.position, f.DesiredJourneyTarget) > f.catchUpStartDistance);
                    driver.Steer(perch.target, !lagging);
                    yield return review.MountainPhysicsFrame();
                    // Continuity is checked after each physics frame. Elapsed time is fixed time
                    // since the last sample, floored at one fixedDeltaTime so a zero interval is
                    // never passed.
                    review.RequireContinuousCloudfern(player, motion, followers, revisions, previous, Mathf.Max(Time.fixedDeltaTime, Time.fixedTime - previousPhysics));
                    previous = player.position;
                    previousPhysics = Time.fixedTime;
                    samples++;
                }
                driver.Steer(perch.target, move: false);
                review.Require(PlanarDistance(player.position, perch.target) < 0.75f, "continuous supported perch walk reaches " + perch.target);
                // Afterwards, the walk waits up to 15 s of real time while any friend is more than
                // 10 planar units from the perch. It ends without a requirement if that wait times
                // out.
                float settle = Time.realtimeSinceStartup + 15f;
                while (Enumerable.Any(friends, perch.IsAway) && Time.realtimeSinceStartup < settle)
                {
                    yield return review.MountainPhysicsFrame();
                }
            }

            /// <summary>Let the companions complete their ordinary exchange around the occupied perch.</summary>
            internal IEnumerator AwaitPerchPrompt()
            {
                // Faces the work point, stops and lets one physics frame pass before polling. The
                // wait for the prompt then lasts at most 15 s of real time and checks continuity
                // on every frame.
                review.FaceCloudfernWork(motion, sites.WorkPoint);
                driver.Steer(player.position, move: false);
                yield return review.MountainPhysicsFrame();
                float until = Time.realtimeSinceStartup + 15f;
                while (!HasPerchPrompt() && Time.realtimeSinceStartup < until)
                {
                    driver.Steer(player.position, move: false);
                    yield return review.MountainPhysicsFrame();
                    review.RequireContinuousCloudfern(player, motion, followers, revisions, previous, Mathf.Max(Time.fixedDeltaTime, Time.fixedTime - previousPhysics));
                    previous = player.position;
                    previousPhysics = Time.fixedTime;
                    samples++;
                }
                // Logs the player first, then each friend, with positions, centre, work point,
                // clear-area status and planar distance to the centre, before the requirement, so
                // a failure can be read from the log.
                foreach (Transform transform in Enumerable.Concat(new Transform[1] { player }, Enumerable.Select(friends, (DragonetteRecoveryController f) => f.transform)))
                {
                    Debug.Log($"CLOUDFERN_PERCH_GATHER actor={transform.name} position={transform.position:F3} centre={sites.Centre:F3} work={sites.WorkPoint:F3} clearWork={CloudfernPerchPresentation.Active.KeepsWorkAreaClear(transform)} distance={PlanarDistance(transform.position, sites.Centre):F3}");
                }
                review.Require(HasPerchPrompt(), "ordinary perch HUD becomes ready after natural companion settling");
            }

            internal bool HasPerchPrompt()
            {
                // False when the expedition has no HUD prompt or the prompt lacks an action key.
                if (expedition.TryGetHudPrompt(out var prompt))
                {
                    return prompt.HasActionKey;
                }
                return false;
            }

            internal bool IsLevelUnderWork(MeshCollider c)
            {
                // Casts 4 units down from 3 above the work point, so only a surface between 3
                // above and 1 below that point can be hit. A normal.y above 0.9 means a slope
                // under about 25.8 degrees.
                return ((Collider)c).Raycast(new Ray(sites.WorkPoint + Vector3.up * 3f, Vector3.down), out var hitInfo, 4f) && hitInfo.normal.y > 0.9f;
            }
        }

        private sealed class PerchTarget
        {
            public Vector3 target;

            public PerchTarget()
            {
            }

            internal bool IsAway(DragonetteRecoveryController f)
            {
                // More than 10 planar units from the perch target counts as away.
                return PlanarDistance(f.transform.position, target) > 10f;
            }
        }

        private sealed class ShoreScope
        {
            public IslandSceneStreamer streamer;

            public bool board;

            public GameObject presence;

            public ShoreScope()
            {
            }

            internal bool DetailReady()
            {
                return streamer.DetailLoaded && !streamer.ProxyVisible;
            }

            internal bool ProxyReady()
            {
                // The opposite streamer state from DetailReady: detail unloaded and the proxy
                // visible.
                return !streamer.DetailLoaded && streamer.ProxyVisible;
            }

            internal bool HasShoreDepthRect()
            {
                // Only the first _LocalShoreDepthCount entries of the global vector array are
                // checked, with the float count truncated to int. A rect matches when it lies
                // within 0.001 of one of two expected vectors, and board chooses which one.
                return Enumerable.Take(Shader.GetGlobalVectorArray("_LocalShoreDepthRects"), (int)Shader.GetGlobalFloat("_LocalShoreDepthCount")).Any((Vector4 rect) => Vector4.Distance(rect, board ? new Vector4(793.875f, 93.875f, 512.25f, 512.25f) : new Vector4(794f, 94f, 512f, 512f)) < 0.001f);
            }

            internal bool HasLeftPresence()
            {
                // True only when the player is not within 6 of the presence and no matching shore
                // depth rect remains.
                if (!CloudfernGroundRoutes.IsNear(presence.transform, 6f))
                {
                    return !HasShoreDepthRect();
                }
                return false;
            }

            internal bool DetailReturned()
            {
                // Same test as DetailReady: loaded detail with the proxy hidden.
                return streamer.DetailLoaded && !streamer.ProxyVisible;
            }
        }

        private sealed class CliffBlend
        {
            public Color[] colours;

            public MeshFilter cliffs;

            public Vector3[] vertices;

            public CliffBlend()
            {
            }

            internal bool IsBlend(int i)
            {
                // True only for alpha strictly between 0.3 and 0.8.
                if (colours[i].a > 0.3f)
                {
                    return colours[i].a < 0.8f;
                }
                return false;
            }
        }

        private sealed class CliffSite
        {
            public (string Label, Vector3 point) site;

            public CliffBlend blend;

            public CliffSite()
            {
            }

            internal float DistanceToSite(int i)
            {
                // Squared world-space distance from vertex i of the cliff mesh to the site point.
                return (blend.cliffs.transform.TransformPoint(blend.vertices[i]) - site.point).sqrMagnitude;
            }
        }

        private sealed class ViewLights
        {
            public (string Label, Vector3 Position, Vector3 Target, float Distance, int Side) view;

            public ViewLights()
            {
            }

            internal bool MatchesSide(Light l)
            {
                // == binds more loosely than >=, so this compares enabled with whether Side is
                // non-negative. A Side of 0 or more expects the light enabled, and a negative Side
                // expects it disabled.
                return l.enabled == view.Side >= 0;
            }
        }

        private sealed partial class CloudfernWelcomeScope
        {
            public HavenOccasionController owner;

            public IslandSceneStreamer streamer;

            public HavenOccasionsReview review;

            public DragonetteRecoveryController[] friends;

            public CloudfernPhysicsReviewDriver driver;

            public CloudfernExpedition expedition;

            public System.Func<FollowMyLeader, int, bool> fno;

            public System.Func<FollowMyLeader, bool> fnp;

            public CloudfernWelcomeScope()
            {
            }

            internal DragonetteRecoveryController FindFriend(HavenFriend n)
            {
                return owner.FindCommunityFriend(n).GetComponent<DragonetteRecoveryController>();
            }

            internal bool DetailReady()
            {
                return streamer.DetailLoaded && !streamer.ProxyVisible;
            }

            /// <summary>
            /// Like the voyage steering, but the swim cap follows the slowest friend. Each friend's
            /// pace comes from its MidnightStageMotionProfile when present, else from its
            /// FollowMyLeader sharedSwimmingSpeed. Enumerable.Min needs at least one friend.
            /// </summary>
            internal void SteerVoyage(Vector3 point, bool move)
            {
                float input = (move ? 0.9f : 0f);
                if (move && review.voyageMovement.IsSwimming)
                {
                    float slowestSwim = Enumerable.Min(friends, delegate(DragonetteRecoveryController f)
                    {
                        MidnightStageMotionProfile profile = f.GetComponentInChildren<MidnightStageMotionProfile>();
                        return (!profile) ? f.GetComponent<FollowMyLeader>().sharedSwimmingSpeed : profile.Pace.swim;
                    });
                    float targetSpeed = (float)typeof(WowDragonController).GetMethod("GetTargetSpeed", Private).Invoke(review.voyageMovement, null);
                    input = Mathf.Min(input, slowestSwim * 0.9f / Mathf.Max(0.1f, targetSpeed));
                }
                review.TickBamboohushVoyage(point, input, 0f);
                review.voyageSteps++;
            }

            internal IEnumerator WalkRoute(Vector3[] points, string phase)
            {
                // Returns a WelcomeRouteWalk enumerator that carries this scope, the points and
                // the phase, in place of a yield-based loop.
                WelcomeRouteWalk route = new WelcomeRouteWalk(0);
                route.scope = this;
                route.points = points;
                route.phase = phase;
                return route;
            }
        }
    }
}
