/*
 * Two coroutines in this partial MonoBehaviour play scripted walks across the Bamboohush island
 * and assert on the outcome. Each one places the player and a companion dragonette, has the
 * companion join through its HUD selection, and reads route points from the private layout text of
 * the scene's CloudfernGroundRoutes. It then steps through legs with TravelBamboohushLeg and
 * RegroupBamboohushVoyage and checks the result with Require. Both fill the shared voyage fields
 * (friends, followers, recovery revisions, previous positions, swimming flags), which the leg
 * helpers presumably read. Of the two, only TravelBamboohushV23 assigns voyageMovement, and
 * TravelBamboohushV23Tide reads it without setting it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DradeRa.Atmosphere;
using DradeRa.Community;
using DradeRa.Creatures.Dragonettes;
using DradeRa.Environments;
using DradeRa.Missions;
using DradeRa.Water;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

namespace DradeRa.Community
{
    public sealed partial class HavenOccasionsReview : MonoBehaviour
    {
        IEnumerator TravelBamboohushV23(IslandSceneStreamer streamer, MissionTimelineController timeline, Transform player,
            BamboohushSites sites, DragonetteRecoveryController rosie, HavenOccasionController owner)
        {
            // The timeline is hidden through its private Hide method and then disabled. The time
            // scale goes back to 1 so the course runs at normal speed.
            typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(timeline, null);
            timeline.enabled = false;
            Time.timeScale = 1f;
            voyagePlayer = player;
            voyageMovement = player.GetComponent<WowDragonController>();
            // The player's movement controller is switched off, while its Rigidbody is left
            // non-kinematic so physics still acts on the body.
            voyageMovement.enabled = false;
            voyageMovement.cameraTransform = null;
            player.GetComponent<Rigidbody>().isKinematic = false;
            // Every MonoBehaviour on the main camera is disabled except the URP camera data
            // component, which is left running.
            foreach (MonoBehaviour behaviour in Camera.main.GetComponents<MonoBehaviour>())
                if (behaviour is not UniversalAdditionalCameraData) behaviour.enabled = false;
            Vector3 spawn = sites.Point(1) + Vector3.up * 0.04f;
            Move(player, spawn);
            // Holds the player at the spawn, standing on the highest loaded ground under it.
            void SyncHoverGround()
            {
                // The cast starts 2 units above the spawn and reaches 4 units down, so it covers
                // spawn.y±2 and skips character colliders. For hits at y 10.1 and 8.0, the player
                // goes to 10.14. With no hit the player stays at the raw spawn.
                RaycastHit[] ground = Physics.RaycastAll(spawn + Vector3.up * 2f, Vector3.down, 4f, -1, QueryTriggerInteraction.Ignore)
                    .Where(h => !CharacterCollisionPolicy.IsCharacterCollider(h.collider)).ToArray();
                Move(player, ground.Length > 0 ? ground.OrderByDescending(h => h.point.y).First().point + Vector3.up * 0.04f : spawn);
            }
            // Each poll snaps the player to the ground again, so they stay grounded while detail
            // colliders stream in. The wait ends once DetailLoaded is true.
            yield return WaitStream(() => { SyncHoverGround(); return streamer.DetailLoaded; }, "continuous native course uses ready detail");
            Vector3 arrivalFriend;
            Require(BamboohushNeighbourFloor(rosie, sites.Point(1), 1, out arrivalFriend),
                "initial arrival has native company support");
            // Rosie is placed at the neighbouring floor point found above, then joins through the
            // HUD invitation.
            PrepareConversationFriend(owner, HavenFriend.Rosie, player, arrivalFriend);
            Require(rosie.TrySelectFromHud(), "Rosie joins the native course through the production invitation");
            // Rosie's placed position is registered through the controller's private method before
            // she is re-enabled.
            typeof(DragonetteRecoveryController).GetMethod("AcceptCurrentPositionAsAuthorizedRelocation", Private).Invoke(rosie, null);
            rosie.enabled = true;
            voyageFriends = new[] { rosie };
            voyageFollowers = voyageFriends.Select(f => f.GetComponent<FollowMyLeader>()).ToArray();
            // These revisions are the baseline for the end check. Any companion recovery
            // relocation during the course changes a revision and fails that Require.
            voyageRecoveryRevisions = voyageFollowers.Select(f => f.TeleportRecoveryRevision).ToArray();
            // Index 0 is the player and index 1 is Rosie. voyageSawSwimming has the matching two
            // entries.
            voyagePrevious = new[] { player.position, rosie.transform.position };
            voyagePreviousPhysicsTime = Time.fixedTime;
            voyageSawSwimming = new bool[2];
            CloudfernGroundRoutes routes = SceneManager.GetSceneByName("Bamboohush").GetRootGameObjects()
                .SelectMany(g => g.GetComponentsInChildren<CloudfernGroundRoutes>()).Single();
            TextAsset text = (TextAsset)typeof(CloudfernGroundRoutes).GetField("layout", Private).GetValue(routes);
            var layout = JsonUtility.FromJson<BambooCourseLayout>(text.text);
            // Layout coordinates are local to the routes object, and L turns them into world
            // positions.
            Vector3 L(Vector3 p) => routes.transform.TransformPoint(p);
            yield return TravelBamboohushLeg(layout.routes.Single(r => r.name == "Accepted arrival steps").points.Select(L).ToArray(),
                "V23 arrival steps");
            yield return RegroupBamboohushVoyage();
            yield return Capture("Bamboohush-V23-course-clearing");
            // This leg ends on the first point of "Clearing to river", so the next leg starts
            // where this one stops.
            yield return TravelBamboohushLeg(new[] { L(layout.feedingMarks[0]), L(layout.feedingMarks[1]), L(layout.routes.Single(r => r.name == "Clearing to river").points[0]) },
                "V23 clearing feeding clues");
            Vector3[] clearing = layout.routes.Single(r => r.name == "Clearing to river").points;
            yield return TravelBamboohushLeg(clearing.Select(L).ToArray(), "V23 clearing to river");
            // The leg visits the feeding mark and the observation point, passes the fixed local
            // points (280,35,235) and (282,35.5,229), and finishes on the clearing route's last
            // point.
            yield return TravelBamboohushLeg(new[] { L(new Vector3(280f, 35f, 235f)), L(layout.feedingMarks[2]), L(layout.observation),
                L(new Vector3(282f, 35.5f, 229f)), L(new Vector3(280f, 35f, 235f)), L(clearing[clearing.Length - 1]) }, "V23 feeding clue and east observation");
            Vector3[] side = layout.routes.Single(r => r.name == "Restored limestone passage").points;
            Vector3[] sideWorld = side.Select(L).ToArray();
            yield return TravelBamboohushLeg(sideWorld, "V23 pre-clear side passage");
            yield return TravelBamboohushLeg(new[] { L(layout.crossObservation) }, "V23 west observation");
            yield return RegroupBamboohushVoyage();
            yield return Capture("Bamboohush-V23-course-west-bank");
            // The reversed arrays retrace the side passage and the clearing, bringing the voyage
            // back to the clearing.
            yield return TravelBamboohushLeg(sideWorld.Reverse().ToArray(), "V23 return side passage");
            yield return TravelBamboohushLeg(clearing.Reverse().Select(L).ToArray(), "V23 return to clearing");
            yield return RegroupBamboohushVoyage();
            // Walking the course must leave the mission untouched: no completions and the corridor
            // still closed.
            Require(owner.State.Bamboohush.CompletedCount == 0 && !owner.State.Bamboohush.CorridorOpen,
                "continuous traversal leaves mission receipts and the obstruction untouched");
            Require(voyageFollowers.Select((f, i) => f.TeleportRecoveryRevision == voyageRecoveryRevisions[i]).All(v => v),
                "native course has no companion recovery relocations");
            Debug.Log("BAMBOOHUSH_V23_CONTINUOUS_COURSE_PASS arrivalSteps=true clearing=true twoBanks=true sidePassage=true Rosie=true flight=false recoveryRelocation=false");
        }

        IEnumerator TravelBamboohushV23Tide(Transform player, HavenOccasionController owner)
        {
            BamboohushSites sites = Resources.Load<BamboohushSites>("BamboohushSites");
            // Single throws if no streamer, or more than one, sits exactly at the sites anchor.
            IslandSceneStreamer bamboohush = FindObjectsByType<IslandSceneStreamer>().Single(s => s.transform.position == sites.Anchor);
            Vector3 local = new Vector3(343f, 20f, 116f);
            // The two offsets combine to Anchor + (87, 10.25, -140).
            Vector3 spawn = sites.Anchor + new Vector3(-256f, -9.75f, -256f) + local;
            // The facing direction is flattened onto the horizontal plane, so the player looks
            // toward site point 1 without pitching.
            Vector3 forward = Vector3.ProjectOnPlane(sites.Point(1) - spawn, Vector3.up).normalized;
            Move(player, spawn);
            player.rotation = Quaternion.LookRotation(forward);
            Require(LocalWaterSurface.TryGetSurfaceAt(spawn, out float waterY), "native landing starts on the actual ocean");
            float rootOffset = (float)typeof(WowDragonController).GetMethod("GetSwimSampleY", Private).Invoke(voyageMovement, null);
            // The player is raised by the water height minus 0.2 and minus the controller's
            // private swim sample value.
            Move(player, player.position + Vector3.up * (waterY - 0.2f - rootOffset));
            DragonetteRecoveryController tidePet = owner.FindCommunityFriend(HavenFriend.Tide).GetComponent<DragonetteRecoveryController>();
            // Tide starts 1.5 units behind the player, against the facing direction.
            PrepareConversationFriend(owner, HavenFriend.Tide, player, player.position - forward * 1.5f);
            Require(tidePet.TrySelectFromHud(), "natural swimmer Tide joins through the production invitation");
            typeof(DragonetteRecoveryController).GetMethod("AcceptCurrentPositionAsAuthorizedRelocation", Private).Invoke(tidePet, null);
            tidePet.enabled = true;
            voyageFriends = new[] { tidePet };
            voyageFollowers = new[] { tidePet.GetComponent<FollowMyLeader>() };
            voyageRecoveryRevisions = voyageFollowers.Select(f => f.TeleportRecoveryRevision).ToArray();
            voyagePrevious = new[] { player.position, tidePet.transform.position };
            voyagePreviousPhysicsTime = Time.fixedTime;
            voyageSawSwimming = new bool[2];
            voyageSteps = 0;
            // The wait gives up after 40 seconds of game time. The Require after the loop then
            // reports which conditions were still unmet.
            float timeout = Time.time + 40f;
            while ((!bamboohush.DetailLoaded || bamboohush.ProxyVisible || !voyageMovement.IsSwimmingAtSurface
                    || !voyageFollowers[0].IsSharingSwimming) && Time.time < timeout)
            {
                // The voyage is ticked in place at the player's position. The last argument is 1
                // only while the player is swimming below the surface.
                TickBamboohushVoyage(player.position, 0f, voyageMovement.IsSwimming && !voyageMovement.IsSwimmingAtSurface ? 1 : 0);
                yield return MountainPhysicsFrame();
            }
            Require(bamboohush.DetailLoaded && !bamboohush.ProxyVisible && voyageMovement.IsSwimmingAtSurface && voyageFollowers[0].IsSharingSwimming,
                "native landing has ready collision and both actual swimming contacts");
            CloudfernGroundRoutes routes = SceneManager.GetSceneByName("Bamboohush").GetRootGameObjects()
                .SelectMany(g => g.GetComponentsInChildren<CloudfernGroundRoutes>()).Single();
            var layout = JsonUtility.FromJson<BambooCourseLayout>(
                ((TextAsset)typeof(CloudfernGroundRoutes).GetField("layout", Private).GetValue(routes)).text);
            yield return TravelBamboohushLeg(layout.routes.Single(r => r.name == "Sandy shore approach").points
                .Select(routes.transform.TransformPoint).ToArray(), "native Tide landing", 0.6f);
            yield return RegroupBamboohushVoyage();
            // Both swimming flags must have been set at some point. The player must have stopped
            // swimming, Tide must stand on activity ground, and the follower must no longer share
            // swimming.
            Require(voyageSawSwimming.All(v => v) && !voyageMovement.IsSwimming && tidePet.TryGetActivityGround(tidePet.transform.position, out _)
                && !voyageFollowers[0].IsSharingSwimming,
                "player and Tide swim then regroup on actual dry landing ground");
            // No recovery relocation may occur, the saved community swimming mask must still be
            // zero, and the mission must have no completions.
            Require(voyageFollowers[0].TeleportRecoveryRevision == voyageRecoveryRevisions[0]
                && DradeRaSave.CommunitySwimmingMask == 0 && owner.State.Bamboohush.CompletedCount == 0,
                "native landing uses no recovery, learned ability seeds or mission receipts");
            yield return Capture("Bamboohush-V23-Tide-dry-landing");
            // voyageSteps was reset to zero before the wait loop, so the logged count covers only
            // this landing.
            Debug.Log("BAMBOOHUSH_V23_TIDE_LANDING_PASS controlledOffshoreSetup=True actualSwimming=True dryRegroup=True continuousOceanTrip=False RosieLesson=False physicsSamples=" + voyageSteps);
        }
    }
}
