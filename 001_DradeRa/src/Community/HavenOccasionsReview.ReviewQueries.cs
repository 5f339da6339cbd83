/*
 * Small predicates, selectors and value readers, plus scope objects that carry captured state into
 * them, used by the Haven occasions review to filter and inspect scene objects such as followers,
 * dragonettes, island streamers, terrain, generated environment pieces and raycast hits.
 * ReviewQueries methods each evaluate one expression over a single argument, so they fit directly
 * into LINQ filters and projections. Each scope class exposes public fields that the enclosing
 * review must assign before any of its methods run, because the methods read those fields with no
 * null checks. FieldOverrides records original field values for later restoration, and
 * ReviewQueries.IsFieldRestored checks a saved entry against its live value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DradeRa.Aquatic;
using DradeRa.Creatures.Dragonettes;
using DradeRa.Environments;
using DradeRa.CharacterReview;
using DradeRa.Water;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using DradeRa.Missions;

namespace DradeRa.Community
{
    public sealed partial class HavenOccasionsReview : MonoBehaviour
    {
        private sealed partial class ReviewQueries
        {
            internal bool IsSet1(bool s)
            {
                return s;
            }

            internal bool IsFollowingPlayer1(DragonetteRecoveryController f)
            {
                return f.IsFollowingPlayer;
            }

            internal float FollowerSwimSpeed(FollowMyLeader f)
            {
                // Unity's implicit bool conversion below treats both a missing and a destroyed
                // profile as false, so the follower's shared swimming speed is used in either
                // case.
                MidnightStageMotionProfile motion = f.GetComponentInChildren<MidnightStageMotionProfile>();
                if (!motion)
                    return f.sharedSwimmingSpeed;
                return motion.Pace.swim;
            }

            internal float FollowerMovementSpeed(FollowMyLeader f)
            {
                // Calls GetMovementSpeed by reflection with the arguments true and false; the
                // boxed result is unboxed straight to float, so it must be exactly a float or the
                // cast throws.
                return (float)((MethodBase)typeof(FollowMyLeader).GetMethod("GetMovementSpeed", Private)).Invoke(f, new object[] { true, false });
            }

            internal float FollowerCatchUpDistance(FollowMyLeader f)
            {
                return f.catchUpStartDistance;
            }

            internal string DescribeFollower(FollowMyLeader f)
            {
                // Puts the follower name, its position, current journey target and formation flag
                // on one line for log output.
                return string.Format("{0} at={1:F3} target={2:F3} formation={3}", f.name, f.transform.position, f.CurrentJourneyTarget, f.HasJourneyFormation);
            }

            internal bool IsNonCharacterHit(RaycastHit h)
            {
                // Keeps any hit whose collider CharacterCollisionPolicy does not class as a
                // character collider, whatever the collider type.
                return !CharacterCollisionPolicy.IsCharacterCollider(h.collider);
            }

            internal float HitDistance(RaycastHit h)
            {
                return h.distance;
            }

            internal bool IsFieldRestored((object owner, FieldInfo field, object value) s)
            {
                // object.Equals handles null on either side and compares boxed value types by
                // value, so a restored struct or number matches its saved copy even though the
                // boxes differ.
                return object.Equals(s.field.GetValue(s.owner), s.value);
            }

            internal int RecoveryRevision1(FollowMyLeader f)
            {
                return f.TeleportRecoveryRevision;
            }

            internal int RecoveryRevision2(FollowMyLeader f)
            {
                return f.TeleportRecoveryRevision;
            }

            internal bool IsSharingSwimming1(FollowMyLeader f)
            {
                return f.IsSharingSwimming;
            }

            internal bool IsNotSharingSwimming1(FollowMyLeader f)
            {
                return !f.IsSharingSwimming;
            }

            internal bool IsCulvertBridge1(Transform t)
            {
                // Exact, case-sensitive name match on the transform's own name, not its hierarchy
                // path.
                return t.name == "Haven Camp Culvert Bridge";
            }

            internal bool IsSharingSwimming2(FollowMyLeader f)
            {
                return f.IsSharingSwimming;
            }

            internal bool IsFixedLagoonveilStreamer(IslandSceneStreamer s)
            {
                // Unity's Vector3 equality allows a very small tolerance, so the streamer must sit
                // at this fixed point to within floating-point noise.
                return s.transform.position == new Vector3(1050f, 0f, 350f);
            }

            internal bool IsSet2(bool v)
            {
                return v;
            }

            internal bool IsActiveNonCameraData1(MonoBehaviour script)
            {
                // Keeps enabled scripts and excludes UniversalAdditionalCameraData components even
                // when they are enabled.
                return script.enabled && !(script is UniversalAdditionalCameraData);
            }

            internal bool IsGenerated1(GameObject g)
            {
                return g.name == "Generated";
            }

            internal bool IsVisibleRockCollision(MeshCollider c)
            {
                return c.name == "Visible rock collision";
            }

            internal bool IsCloudfernBoard1(GeneratedEnvironmentObject m)
            {
                // Compares the generator version string exactly; any other version, including a
                // null one, is rejected.
                return m.generatorVersion == "cloudfern-board-v4";
            }

            internal bool IsSupportedRivers1(MeshFilter f)
            {
                return f.name == "Supported rivers and cascades";
            }

            internal bool IsSupportedRivers2(MeshFilter f)
            {
                return f.name == "Supported rivers and cascades";
            }

            internal int RecoveryRevision3(FollowMyLeader f)
            {
                return f.TeleportRecoveryRevision;
            }

            internal bool IsUpperRestingLedge1(CloudfernReviewRoute r)
            {
                return r.name == "Upper resting ledge";
            }

            internal Vector3 OffsetToFixedAnchor1(Vector3 p)
            {
                // Shifts a local offset by the fixed point; for example (2, 5, -1) becomes (1052,
                // 5, 349).
                return p + new Vector3(1050f, 0f, 350f);
            }

            internal bool IsFallenTrunkCrossing1(CloudfernReviewRoute r)
            {
                return r.name == "Fallen trunk crossing";
            }

            internal Vector3 OffsetToFixedAnchor2(Vector3 p)
            {
                return p + new Vector3(1050f, 0f, 350f);
            }

            internal bool IsEasternGroundedApproach1(CloudfernReviewRoute r)
            {
                return r.name == "Eastern grounded approach";
            }

            internal Vector3 OffsetToFixedAnchor3(Vector3 p)
            {
                return p + new Vector3(1050f, 0f, 350f);
            }

            internal bool IsSharingSwimming3(FollowMyLeader f)
            {
                return f.IsSharingSwimming;
            }

            internal bool IsCulvertBridge2(Transform t)
            {
                return t.name == "Haven Camp Culvert Bridge";
            }

            internal bool IsSet3(bool v)
            {
                return v;
            }

            internal int RecoveryRevision4(FollowMyLeader f)
            {
                return f.TeleportRecoveryRevision;
            }

            internal string DescribeDragonette1(DragonetteRecoveryController f)
            {
                // Joins the display name and Vector3's default position text with "=", giving text
                // like "Name=(x, y, z)".
                return f.Identity.DisplayName + "=" + f.transform.position.ToString();
            }

            internal int RecoveryRevision5(FollowMyLeader f)
            {
                return f.TeleportRecoveryRevision;
            }

            internal string DescribeDragonette2(DragonetteRecoveryController f)
            {
                return f.Identity.DisplayName + "=" + f.transform.position.ToString();
            }

            internal bool IsTreeTraversalActive1(DragonetteRecoveryController f)
            {
                return f.IsTreeTraversalActive;
            }

            internal bool IsFollowingOffTree1(DragonetteRecoveryController f)
            {
                // True only for a dragonette that is following the player and is not in tree
                // traversal at that moment.
                return !f.IsTreeTraversalActive && f.IsFollowingPlayer;
            }

            internal IEnumerable<TerrainCollider> TerrainColliders(GameObject g)
            {
                // Returns every TerrainCollider on the object and its children, including ones on
                // inactive children of the default call? No: the default overload skips inactive
                // children, so only active ones are returned.
                return g.GetComponentsInChildren<TerrainCollider>();
            }

            internal FollowMyLeader FollowerOf1(DragonetteRecoveryController f)
            {
                return f.GetComponent<FollowMyLeader>();
            }

            internal int RecoveryRevision6(FollowMyLeader f)
            {
                return f.TeleportRecoveryRevision;
            }

            internal bool IsBehindDesiredTarget(FollowMyLeader f)
            {
                // Without a journey formation this is always false. With one, for example
                // catchUpStartDistance 3 and a planar gap of 4 to the desired target, it returns
                // true.
                return f.HasJourneyFormation && PlanarDistance(f.transform.position, f.DesiredJourneyTarget) > f.catchUpStartDistance;
            }

            internal Transform TransformOf(DragonetteRecoveryController f)
            {
                return f.transform;
            }

            internal bool IsFollowingIdle1(DragonetteRecoveryController f)
            {
                // A dragonette counts as idle-following only when it follows the player and is not
                // busy with a resident activity.
                return f.IsFollowingPlayer && !f.IsPerformingResidentActivity;
            }

            internal bool IsActiveNonCameraData2(MonoBehaviour b)
            {
                return !(b is UniversalAdditionalCameraData) && b.enabled;
            }

            internal bool IsGenerated2(GameObject g)
            {
                return g.name == "Generated";
            }

            internal bool IsCloudfernBoard2(GeneratedEnvironmentObject m)
            {
                return m.generatorVersion == "cloudfern-board-v4";
            }

            internal bool IsCloudfernV46(GeneratedEnvironmentObject m)
            {
                return m.generatorVersion == "cloudfern-v46-v1";
            }

            /// <summary>
            /// Requires an enabled renderer with a shared material whose shader name contains the
            /// phrase; a null material is caught before the shader is read.
            /// </summary>
            internal bool IsShelteredRockFace(MeshRenderer r)
            {
                return r.enabled && r.sharedMaterial != null && r.sharedMaterial.shader.name.Contains("Sheltered rock face");
            }

            internal bool IsCliffSurface(MeshFilter f)
            {
                return f.name == "Island geology — world-space cliff surfaces";
            }

            internal IEnumerable<AbstractOcclusion.WebGpuWater.WaterLocalDepthPatch> DepthPatches(GameObject g)
            {
                // Collects every depth patch component on the object and on its active children.
                return g.GetComponentsInChildren<AbstractOcclusion.WebGpuWater.WaterLocalDepthPatch>();
            }

            internal bool IsTreeTraversalActive2(DragonetteRecoveryController f)
            {
                return f.IsTreeTraversalActive;
            }

            internal bool IsFollowingOffTree2(DragonetteRecoveryController f)
            {
                return !f.IsTreeTraversalActive && f.IsFollowingPlayer;
            }

            internal FollowMyLeader FollowerOf2(DragonetteRecoveryController f)
            {
                return f.GetComponent<FollowMyLeader>();
            }

            internal int RecoveryRevision7(FollowMyLeader f)
            {
                return f.TeleportRecoveryRevision;
            }

            internal Vector3 PositionOf1(DragonetteRecoveryController f)
            {
                return f.transform.position;
            }

            internal float DragonetteSwimSpeed(DragonetteRecoveryController f)
            {
                MidnightStageMotionProfile motion = f.GetComponentInChildren<MidnightStageMotionProfile>();
                if (!motion)
                    return f.GetComponent<FollowMyLeader>().sharedSwimmingSpeed;
                return motion.Pace.swim;
            }

            internal bool IsFallenTrunkCrossing2(CloudfernReviewRoute r)
            {
                return r.name == "Fallen trunk crossing";
            }

            internal Vector3 OffsetToFixedAnchor4(Vector3 p)
            {
                return p + new Vector3(1050f, 0f, 350f);
            }

            internal bool IsSet4(bool v)
            {
                return v;
            }

            internal bool IsCulvertBridge3(Transform t)
            {
                return t.name == "Haven Camp Culvert Bridge";
            }

            internal bool IsSharingSwimming4(FollowMyLeader f)
            {
                return f.IsSharingSwimming;
            }

            internal bool IsEasternGroundedApproach2(CloudfernReviewRoute r)
            {
                return r.name == "Eastern grounded approach";
            }

            internal Vector3 OffsetToFixedAnchor5(Vector3 p)
            {
                return p + new Vector3(1050f, 0f, 350f);
            }

            internal bool IsFallenTrunkCrossing3(CloudfernReviewRoute r)
            {
                return r.name == "Fallen trunk crossing";
            }

            internal Vector3 OffsetToFixedAnchor6(Vector3 p)
            {
                return p + new Vector3(1050f, 0f, 350f);
            }

            internal bool IsUpperRestingLedge2(CloudfernReviewRoute r)
            {
                return r.name == "Upper resting ledge";
            }

            internal Vector3 OffsetToFixedAnchor7(Vector3 p)
            {
                return p + new Vector3(1050f, 0f, 350f);
            }

            internal bool IsSet5(bool v)
            {
                return v;
            }

            internal bool IsNotPerformingResidentActivity(DragonetteRecoveryController f)
            {
                return !f.IsPerformingResidentActivity;
            }

            internal bool IsFollowingIdle2(DragonetteRecoveryController f)
            {
                return f.IsFollowingPlayer && !f.IsPerformingResidentActivity;
            }

            internal bool IsFollowingIdle3(DragonetteRecoveryController f)
            {
                return f.IsFollowingPlayer && !f.IsPerformingResidentActivity;
            }

            internal bool IsLagoonveilOnlyArgument1(string a)
            {
                // Matches the raw command-line token exactly and case-sensitively against three
                // flags; a value written as "-flag=x" does not match.
                return a == "-lagoonveilFirstEightMissionsOnly" || a == "-lagoonveilAllTenMissionsOnly" || a == "-lagoonveilLandingPartyOnly";
            }

            internal Vector3 OffsetToLagoonveil1(Vector3 p)
            {
                // Adds the shared LagoonveilAnchor to a position that is relative to that anchor,
                // giving a world position.
                return p + LagoonveilAnchor;
            }

            internal Vector3 OffsetToLagoonveil2(Vector3 p)
            {
                return p + LagoonveilAnchor;
            }

            internal Vector3 OffsetToLagoonveil3(Vector3 p)
            {
                return p + LagoonveilAnchor;
            }

            internal Vector3 OffsetToLagoonveil4(Vector3 p)
            {
                return p + LagoonveilAnchor;
            }

            internal bool IsLagoonveilStreamer1(IslandSceneStreamer s)
            {
                return s.transform.position == LagoonveilAnchor;
            }

            internal FollowMyLeader FollowerOf3(DragonetteRecoveryController f)
            {
                return f.GetComponent<FollowMyLeader>();
            }

            internal int RecoveryRevision8(FollowMyLeader f)
            {
                return f.TeleportRecoveryRevision;
            }

            internal Vector3 PositionOf2(DragonetteRecoveryController f)
            {
                return f.transform.position;
            }

            internal bool IsSet6(bool s)
            {
                return s;
            }

            internal bool IsSet7(bool s)
            {
                return s;
            }

            internal bool IsSet8(bool s)
            {
                return s;
            }

            internal int RecoveryRevision9(FollowMyLeader f)
            {
                return f.TeleportRecoveryRevision;
            }

            internal bool IsCulvertBridge4(Transform t)
            {
                return t.name == "Haven Camp Culvert Bridge";
            }

            internal bool IsSharingSwimming5(FollowMyLeader f)
            {
                return f.IsSharingSwimming;
            }

            internal bool IsLagoonveilStreamer2(IslandSceneStreamer s)
            {
                return s.transform.position == LagoonveilAnchor;
            }

            internal bool IsSet9(bool v)
            {
                return v;
            }

            internal bool IsDynamicOceanSurface(LocalWaterSurface s)
            {
                // Needs both the exact scene name and a non-null DynamicSurface; surfaces in any
                // other scene are rejected.
                return s.gameObject.scene.name == "ShippingOcean" && s.DynamicSurface != null;
            }

            internal bool IsDrawnTerrain(Terrain t)
            {
                // Keeps only terrains that are active and enabled, draw their heightmap, and have
                // terrain data.
                return t.isActiveAndEnabled && t.drawHeightmap && t.terrainData != null;
            }

            internal TerrainHoleReading<TerrainData, Vector3, Vector3, bool[,]> TerrainHoles(Terrain t)
            {
                // Reads the full hole map, starting at (0, 0) and spanning holesResolution samples
                // on both axes, together with the terrain's world origin and size. A terrain
                // without terrainData would throw here; IsDrawnTerrain rejects those.
                return new TerrainHoleReading<TerrainData, Vector3, Vector3, bool[,]>(t.terrainData, t.transform.position, t.terrainData.size, t.terrainData.GetHoles(0, 0, t.terrainData.holesResolution, t.terrainData.holesResolution));
            }

            internal bool IsGroundHit(RaycastHit h)
            {
                // Accepts only terrain and mesh colliders, so box, sphere and capsule hits are
                // ignored, and character colliders are excluded even when they are mesh colliders.
                return (h.collider is TerrainCollider || h.collider is MeshCollider) && !CharacterCollisionPolicy.IsCharacterCollider(h.collider);
            }

            internal float HitHeight(RaycastHit h)
            {
                return h.point.y;
            }

            internal string DescribeHit(RaycastHit h)
            {
                // Formats a hit as scene/collider:height with three decimals, for example
                // "Lagoonveil/Rock:12.345".
                return string.Format("{0}/{1}:{2:F3}", h.collider.gameObject.scene.name, h.collider.name, h.point.y);
            }

            internal float Planar(Vector3 a, Vector3 b)
            {
                return PlanarDistance(a, b);
            }

            internal bool IsLagoonveilStreamer3(IslandSceneStreamer s)
            {
                return s.transform.position == LagoonveilAnchor;
            }

            internal bool IsLagoonveilOnlyArgument2(string a)
            {
                return a == "-lagoonveilFirstEightMissionsOnly" || a == "-lagoonveilAllTenMissionsOnly" || a == "-lagoonveilLandingPartyOnly";
            }

            internal FollowMyLeader FollowerOf4(DragonetteRecoveryController f)
            {
                return f.GetComponent<FollowMyLeader>();
            }

            internal int RecoveryRevision10(FollowMyLeader f)
            {
                return f.TeleportRecoveryRevision;
            }

            internal Vector3 PositionOf3(DragonetteRecoveryController f)
            {
                return f.transform.position;
            }

            internal bool IsNotSharingSwimming2(FollowMyLeader f)
            {
                return !f.IsSharingSwimming;
            }

            internal bool IsSharingSwimming6(FollowMyLeader f)
            {
                return f.IsSharingSwimming;
            }

            internal bool IsSet10(bool v)
            {
                return v;
            }

            internal FollowMyLeader FollowerOf5(DragonetteRecoveryController f)
            {
                return f.GetComponent<FollowMyLeader>();
            }

            internal int RecoveryRevision11(FollowMyLeader f)
            {
                return f.TeleportRecoveryRevision;
            }

            internal Vector3 PositionOf4(DragonetteRecoveryController f)
            {
                return f.transform.position;
            }

            internal bool IsSet11(bool v)
            {
                return v;
            }

            internal bool IsReef(Transform t)
            {
                // Prefix match on the object's own name; culture-sensitive because no
                // StringComparison is given.
                return t.name.StartsWith("reef-");
            }

            internal AquaticNavigationMap NavigationOf(AquaticRoamingAgent t)
            {
                return t.Navigation;
            }

            internal Vector3 ReefCreaturePosition(ReefCreatureMotion t)
            {
                return t.transform.position;
            }

            internal bool IsMaterialSet(Material m)
            {
                // Uses Unity's overloaded null check, so a destroyed material also counts as not
                // set.
                return m != null;
            }

            internal float DistanceTravelled(AquaticRoamingAgent t)
            {
                return t.DistanceTravelled;
            }

            internal bool IsFollowingPlayer2(DragonetteRecoveryController f)
            {
                return f.IsFollowingPlayer;
            }

            internal bool IsLagoonveilLand(MeshRenderer r)
            {
                return r.name == "Lagoonveil Land";
            }

            internal bool IsLagoonveilTerrain1(Terrain t)
            {
                return t.gameObject.scene.name == "Lagoonveil";
            }

            internal bool IsNativeCanopy1(LODGroup g)
            {
                // && binds tighter than ||, so a group qualifies either by its name or by being a
                // native-habitat anchor asset; a missing GeneratedEnvironmentObject yields null
                // through ?. and fails both comparisons. Either way the group's scene path must
                // then end in "/Lagoonveil.unity", compared ordinally.
                if (g.name == "Supported sheltered canopy" || g.GetComponent<GeneratedEnvironmentObject>()?.generatorVersion == "lagoon-native-habitat-v1" && g.GetComponent<GeneratedEnvironmentObject>()?.placementRole == "AnchorAsset")
                    return g.gameObject.scene.path.EndsWith("/Lagoonveil.unity", StringComparison.Ordinal);
                return false;
            }

            internal float CanopyHeight(LODGroup g)
            {
                return g.transform.position.y;
            }

            internal bool IsRaisedCanopy(LODGroup g)
            {
                // Strictly above 20 world units, so a canopy at exactly y = 20 is not raised.
                return g.transform.position.y > 20f;
            }

            internal bool IsLagoonveilRiver(RiverCurrentField r)
            {
                return r.gameObject.scene.name == "Lagoonveil";
            }

            internal bool IsSeepPocket(MeshFilter f)
            {
                // Ordinal prefix match that includes the trailing space, so a name with no text
                // after the prefix's last word does not match.
                return f.name.StartsWith("Native bedrock seep pocket ", StringComparison.Ordinal);
            }

            internal bool IsLagoonveilTerrainCollider(TerrainCollider t)
            {
                return t.gameObject.scene.name == "Lagoonveil";
            }

            internal bool IsLagoonveilTerrain2(Terrain t)
            {
                return t.gameObject.scene.name == "Lagoonveil";
            }

            internal bool IsNativeHabitat(GeneratedEnvironmentObject m)
            {
                return m.generatorVersion == "lagoon-native-habitat-v1";
            }

            internal IEnumerable<Renderer> RenderersOf(GeneratedEnvironmentObject m)
            {
                return m.GetComponentsInChildren<Renderer>();
            }

            internal bool IsTerrace4Anchor(GeneratedEnvironmentObject m)
            {
                // Both the placement role and the story cluster id must match exactly.
                return m.placementRole == "AnchorAsset" && m.storyClusterId == "Lagoon channel terrace 4";
            }

            internal bool IsUpperLakeJoin((string, Vector3, Vector3, float, int) v)
            {
                // Selects the tuple whose first item is the join label; the other four items are
                // not inspected.
                return v.Item1 == "channel-upper-lake-join";
            }

            internal bool IsNativeCanopy2(LODGroup g)
            {
                if (g.name == "Supported sheltered canopy" || g.GetComponent<GeneratedEnvironmentObject>()?.generatorVersion == "lagoon-native-habitat-v1" && g.GetComponent<GeneratedEnvironmentObject>()?.placementRole == "AnchorAsset")
                    return g.gameObject.scene.path.EndsWith("/Lagoonveil.unity", StringComparison.Ordinal);
                return false;
            }

            internal float TransitionHeight(LOD l)
            {
                // The LOD's switch threshold as a fraction of screen height, from 0 to 1.
                return l.screenRelativeTransitionHeight;
            }
        }

        /// <summary>
        /// Carries the site set for the closure below, alongside a reflected extent field.
        /// </summary>
        private sealed class AbsorptionRegionScope
        {
            public FieldInfo extent;
            public BamboohushSites sites;

            internal bool IsAtSiteAnchor(MarineAbsorptionRegion r)
            {
                // Matches a region placed at the site anchor, within Vector3 equality's small
                // tolerance.
                return r.transform.position == sites.Anchor;
            }
        }

        /// <summary>
        /// Captures a streamer, a route set and the review so that route checks can run as
        /// closures.
        /// </summary>
        private sealed class StreamerRouteScope
        {
            public IslandSceneStreamer streamer;
            public CloudfernGroundRoutes routes;
            public HavenOccasionsReview review;

            internal bool IsDetailShown()
            {
                // Detail counts as shown only once detail is loaded and the proxy is hidden;
                // either condition alone is not enough.
                return streamer.DetailLoaded && !streamer.ProxyVisible;
            }

            internal Vector3 RouteToWorld(Vector3 p)
            {
                // Converts a route-local point into world space, applying the route object's
                // position, rotation and scale.
                return routes.transform.TransformPoint(p);
            }

            internal Vector3 ForwardRouteToWorld(Vector3 p)
            {
                // Moves the point 2.65 units along route-local +Z before converting it, so the
                // offset turns and scales with the route; local (0, 0, 0) becomes the world
                // position of local (0, 0, 2.65).
                return RouteToWorld(p + Vector3.forward * 2.65f);
            }

            internal bool HasRecoveryRevision(FollowMyLeader f, int n)
            {
                // True only when the follower's recovery revision equals the one recorded at index
                // n; n must be a valid index into voyageRecoveryRevisions.
                return f.TeleportRecoveryRevision == review.voyageRecoveryRevisions[n];
            }
        }

        private sealed class StreamerSiteScope
        {
            public BamboohushSites sites;

            internal bool IsSiteStreamer(IslandSceneStreamer s)
            {
                return s.transform.position == sites.Anchor;
            }
        }

        /// <summary>
        /// Gathers the occasion controller, review, journey party and sites for lesson checks.
        /// </summary>
        private sealed class LessonScope
        {
            public HavenOccasionController owner;
            public HavenOccasionsReview review;
            public HavenJourneyPartyController party;
            public BamboohushSites sites;

            internal DragonetteRecoveryController FriendDragonette(HavenFriend friend)
            {
                // Looks up the community friend through the occasion controller and takes the
                // DragonetteRecoveryController on the same object.
                return owner.FindCommunityFriend(friend).GetComponent<DragonetteRecoveryController>();
            }

            internal string Contact(DragonetteRecoveryController f)
            {
                // Passes the dragonette to the review's LessonContact together with the captured
                // party.
                return review.LessonContact(f, party);
            }

            internal bool IsSiteStreamer1(IslandSceneStreamer s)
            {
                return s.transform.position == sites.Anchor;
            }

            internal bool IsSiteStreamer2(IslandSceneStreamer s)
            {
                return s.transform.position == sites.Anchor;
            }

            internal bool IsSiteStreamer3(IslandSceneStreamer s)
            {
                return s.transform.position == sites.Anchor;
            }
        }

        /// <summary>
        /// Holds a phase label and the review so that a cancelled route can be reported with
        /// context.
        /// </summary>
        private sealed class RouteCancellationScope
        {
            public string phase;
            public HavenOccasionsReview review;

            internal void ThrowIfRouteCancelled(ref HavenOccasionsReview.WatchedRoute watched)
            {
                // Throws only when a monitored route exists, is not yet complete, and the active
                // expedition's "route" field, read by reflection, is null. A completed route or an
                // unmonitored one never throws. The ref parameter is only read here.
                if (watched.monitored != null && !watched.monitored.Complete && typeof(LagoonveilExpedition).GetField("route", HavenOccasionsReview.Private).GetValue(LagoonveilExpedition.Active) == null)
                    throw new InvalidOperationException("Actual Lagoonveil route cancelled during " + phase + " at " + review.voyagePlayer.position + "; inspect LAGOONVEIL_CANCEL. No later endpoint can substitute its lost evidence.");
            }
        }

        /// <summary>
        /// Holds a waypoint target and the cancellation scope used while heading toward it.
        /// </summary>
        private sealed class WaypointScope
        {
            public UnityEngine.Vector3 target;
            public HavenOccasionsReview.RouteCancellationScope cancellation;

            internal bool IsAtTarget(UnityEngine.Vector3 p)
            {
                // Full 3D distance under 0.01 units; for example a point 0.005 units from the
                // target counts as arrived.
                return UnityEngine.Vector3.Distance(p, target) < 0.01f;
            }

        }

        /// <summary>
        /// Holds the travel direction and the waypoint scope, through which the player's position
        /// is reached.
        /// </summary>
        private sealed class FormationScope
        {
            public Vector3 travelDirection;
            public HavenOccasionsReview.WaypointScope waypoint;

            internal bool IsLagging(FollowMyLeader f)
            {
                // The command-line arguments below are read again on every call.
                Vector3 player = waypoint.cancellation.review.voyagePlayer.position;
                // If the Lagoonveil flag is set and the follower is level with or ahead of the
                // player along travelDirection (dot product at most zero), it is never lagging.
                // Otherwise, with the flag and a formation, it lags only when farther than
                // catchUpStartDistance from both its journey target and the player. In every other
                // case it lags when farther than catchUpStartDistance from its target (with a
                // formation) or farther than half TeleportDistance from the player (without one).
                // Example: catchUp 3, target gap 4, player gap 2 gives false with the flag and
                // true without it.
                return !Enumerable.Contains(System.Environment.GetCommandLineArgs(), LagoonveilFlag) || !(Vector3.Dot(player - f.transform.position, travelDirection) <= 0f)
                    ? !Enumerable.Contains(System.Environment.GetCommandLineArgs(), LagoonveilFlag) || !f.HasJourneyFormation
                        ? f.HasJourneyFormation ? PlanarDistance(f.transform.position, f.CurrentJourneyTarget) > f.catchUpStartDistance : PlanarDistance(f.transform.position, player) > f.TeleportDistance * 0.5f
                        : PlanarDistance(f.transform.position, f.CurrentJourneyTarget) > f.catchUpStartDistance && PlanarDistance(f.transform.position, player) > f.catchUpStartDistance
                    : false;
            }
        }

        /// <summary>
        /// Sets public fields by reflection and remembers their first values so they can all be
        /// written back.
        /// </summary>
        private sealed class FieldOverrides
        {
            public FieldInfo extentField;
            /// <summary>
            /// Each entry pairs an owner object and field with the value it held before it was
            /// first overridden; this list must be assigned before Override is called.
            /// </summary>
            public List<(object owner, FieldInfo field, object restoredValue)> saved;

            internal void Override(object owner, string field, object value)
            {
                // GetField with a name only finds public fields.
                var info = owner.GetType().GetField(field);
                // Owners are compared by reference, so only the first override of an
                // owner-and-field pair is recorded; later overrides keep the original value as the
                // one to restore.
                if (!saved.Any(s => s.owner == owner && s.field == info)) saved.Add((owner, info, info.GetValue(owner)));
                info.SetValue(owner, value);
            }

            internal void RestoreAll()
            {
                // Writes every recorded value back in the order it was saved. The list is not
                // cleared, so a later override of the same pair still restores to the first value.
                foreach ((object owner, var field, object oldValue) in saved) field.SetValue(owner,oldValue);
            }

        }

        private sealed partial class LagoonveilHandlingScope
        {
            /// <summary>
            /// Captures the review, the Gale dragonette, the physics driver and the mission
            /// timeline for Lagoonveil handling steps.
            /// </summary>
            public HavenOccasionsReview review;
            public DradeRa.Creatures.Dragonettes.DragonetteRecoveryController gale;
            public CloudfernPhysicsReviewDriver driver;
            public float until;
            public bool shoreOnly;
            public DradeRa.Missions.MissionTimelineController timeline;

            internal void Step(Vector3 point, bool move)
            {
                // Moving uses 0.9 and standing still uses 0.
                var speed = move ? 0.9f : 0.0f;
                // While swimming, the speed is capped so that it times the handling target speed
                // stays at or below 0.9 times the swim pace.
                if (move && review.voyageMovement.IsSwimming)
                {
                    CharacterReview.MidnightStageMotionProfile motion = gale.GetComponentInChildren<CharacterReview.MidnightStageMotionProfile>();
                    // When Gale has no motion profile, the first voyage follower's shared swimming
                    // speed is used; voyageFollowers must then have at least one entry.
                    float swim = motion ? motion.Pace.swim : review.voyageFollowers[0].sharedSwimmingSpeed;
                    float handlingSpeed = (float)typeof(WowDragonController).GetMethod("GetTargetSpeed", Private).Invoke(review.voyageMovement, null);
                    // Example: swim 3 and handling speed 5 give 3 × 0.9 / 5 = 0.54, which replaces
                    // 0.9; with handling 2 the cap is 1.35, so 0.9 stays. Math.Max keeps the
                    // divisor at least 0.1, so a zero or negative handling speed cannot make the
                    // division blow up.
                    speed = Mathf.Min(speed, swim * 0.9f / Mathf.Max(0.1f, handlingSpeed));
                }
                review.TickBamboohushVoyage(point, speed, 0f);
                // Counts every step taken through this scope, whether moving or not.
                review.voyageSteps++;
            }

            internal void Steer()
            {
                // Steers the driver toward the player's current position, passing false as its
                // second argument.
                driver.Steer(review.voyagePlayer.position, false);
            }

            internal bool IsBehindFormation(FollowMyLeader f)
            {
                // With a formation a follower is behind when farther than catchUpStartDistance
                // from its current journey target; without one, when farther than half
                // TeleportDistance from the player, for example more than 5 for a TeleportDistance
                // of 10.
                return f.HasJourneyFormation
                    ? PlanarDistance(f.transform.position, f.CurrentJourneyTarget) > f.catchUpStartDistance
                    : PlanarDistance(f.transform.position, review.voyagePlayer.position) > f.TeleportDistance * 0.5f;
            }
        }
    }
}
