/*
 * Runs a scripted review in which the player and two companion dragonettes take a swimming lesson
 * and then travel by water. The routine loads the scene, checks the saved swimming mask, turns off
 * player input and camera scripts, and places all three actors. It then moves the player by
 * ticking physics frames toward waypoint lists, with Require checks between stages. The stages run
 * in order: reaching surface swimming, the lesson until the learner's bit is saved, a shore
 * return, and then a homecoming, landing or full round trip. Command-line flags can end the run
 * after several of these stages. The voyage fields assigned here carry state into the tick, travel
 * and regroup helpers.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DradeRa.Atmosphere;
using DradeRa.Creatures.Dragonettes;
using DradeRa.Environments;
using DradeRa.Missions;
using DradeRa.UI;
using DradeRa.Water;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering.Universal;

namespace DradeRa.Community
{
    public sealed partial class HavenOccasionsReview : MonoBehaviour
    {
        /// <summary>
        /// learner is the friend being taught, and Tide is always the teacher. priorLessons is the
        /// exact swimming mask expected before the run. For example, with priorLessons 0 and a
        /// learner whose enum value is 2, the mask must be 0 at the start and exactly 4 once the
        /// lesson ends.
        /// </summary>
        IEnumerator RunBamboohushVoyage(HavenFriend learner, bool lessonOnly, int priorLessons)
        {
            var load = SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
            yield return load;
            // Waits ten real-time seconds after the load finishes, so the wait does not depend on
            // timeScale, which is reset just after.
            yield return new WaitForSecondsRealtime(10f);
            Time.timeScale = 1f;
            var owner = HavenOccasionController.Active;
            var party = HavenJourneyPartyController.Active;
            Require(owner && owner.OwnsCurrentSave &&
                    party && party.OwnsCurrentSave,
                    "continuous island review uses isolated canonical community and party owners");
            // The saved mask must equal priorLessons exactly, and the learner's bit must be clear.
            // The message is chosen by whether any earlier lesson exists.
            Require(DradeRaSave.CommunitySwimmingMask == priorLessons &&
                    (priorLessons & (1 << (int)learner)) == 0,
                    priorLessons == 0
                    ? "no swimming lesson or traversal capability is seeded"
                    : "previous actually earned swimming remains; this learner is untrained");
            FantasyDayNightController.Active.SetTimeOfDay(8f);
            var mission = UnityEngine.Object.FindFirstObjectByType<MissionTimelineController>();
            // Calls the timeline's private Hide method through reflection.
            typeof(MissionTimelineController).GetMethod("Hide",Private).Invoke(mission,null);
            Time.timeScale = 1f;
            foreach (DragonetteSocialActivityController social in
                     UnityEngine.Object.FindObjectsByType<DragonetteSocialActivityController>
                        (FindObjectsSortMode.None)) {
                // Calls ConfigureAutomation on every social activity controller in the scene, with
                // false as the first argument.
                social.ConfigureAutomation(false,30f,.4f,12f,10f);
            }
            voyagePlayer = GameObject.FindGameObjectWithTag("Player").transform;
            voyageMovement = voyagePlayer.GetComponent<WowDragonController>();
            voyageMovement.enabled = false; // physics use a deterministic path
            voyageMovement.cameraTransform = null;
            // A non-kinematic body lets the ticked physics frames move the player while its
            // controller stays disabled.
            voyagePlayer.GetComponent<Rigidbody>().isKinematic = false;
            // Disables every script on the main camera except the URP camera data component.
            foreach(MonoBehaviour part in Camera.main.GetComponents<MonoBehaviour>())
                if(!(part is UniversalAdditionalCameraData)) part.enabled = false;
            bool nativeLandingOnly =
                System.Environment.GetCommandLineArgs().Contains
                ("-bamboohushNativeLandingOnly");
            // With this flag, only the separate native landing routine runs, and everything below
            // is skipped.
            if(nativeLandingOnly) {
                yield return TravelBamboohushV23Tide(voyagePlayer,owner);
                yield break;
            }
            // Lesson mode starts at index 2 of its contour, and the other mode starts at index 0.
            // Either list needs at least start+2 points for the heading.
            Vector3[] circuit=lessonOnly?FindNaturalLessonContour():FindBamboohushPracticeCircuit();
            // Index 0 is always Tide and index 1 the learner, and the checks below rely on that
            // order.
            voyageFriends=new[]{HavenFriend.Tide,learner}
                .Select(friend=>owner.FindCommunityFriend(friend).GetComponent<DragonetteRecoveryController>()).ToArray();
            int start=lessonOnly?2:0;
            Vector3 heading=(circuit[start+1]-circuit[start]).normalized;
            for(int x=0;x<voyageFriends.Length;x++) {
                typeof(DragonetteRecoveryController).GetMethod("CancelTreeTraversal",Private)
                    .Invoke(voyageFriends[x],null);
                // In lesson mode, Tide is placed at circuit[1] and the learner at circuit[0].
                // Otherwise both stand 1.5 units behind circuit[0], and Cross(up, heading) gives a
                // flat sideways axis with Tide at -0.8 and the learner at +0.8.
                PrepareConversationFriend(owner,x==0?HavenFriend.Tide:learner,voyagePlayer,
                    lessonOnly?circuit[1-x]:circuit[0]-heading*1.5f+
                    Vector3.Cross(Vector3.up,heading)*(x==0?-.8f:.8f));
            }
            Move(voyagePlayer,circuit[start]);
            // The bool result is ignored, so surface keeps whatever TryGetSurfaceAt wrote.
            LocalWaterSurface.TryGetSurfaceAt(voyagePlayer.position,out float surface);
            float swimY=(float)typeof(WowDragonController).GetMethod("GetSwimSampleY",Private)
                .Invoke(voyageMovement,null);
            // Lifts the player so the swim sample point sits 0.25 below the surface in lesson mode
            // and 0.01 above it otherwise. For example, with surface 10.25, swimY 9.5 and lesson
            // mode, the player rises by 10.25-0.25-9.5 = 0.5.
            Move(voyagePlayer,voyagePlayer.position+
                 Vector3.up*(surface+(lessonOnly?-.25f:.01f)-swimY));
            voyagePlayer.rotation=Quaternion.LookRotation(heading);
            // Each friend must accept the HUD invitation before its current position is accepted
            // through the private relocation method.
            foreach(DragonetteRecoveryController friend in voyageFriends) {
                Require(friend.TrySelectFromHud(),
                        "production invitation selects "+friend.Identity.DisplayName);
                typeof(DragonetteRecoveryController).GetMethod
                    ("AcceptCurrentPositionAsAuthorizedRelocation",Private).Invoke(friend,null);
                friend.enabled=true;
            }
            voyageFollowers=voyageFriends.Select(friend=>friend.GetComponent<FollowMyLeader>()).ToArray();
            // Keeps each follower's teleport recovery revision, taken at this point.
            voyageRecoveryRevisions=voyageFollowers.Select(f=>f.TeleportRecoveryRevision).ToArray();
            // Holds three positions, the player first and then Tide and the learner. This matches
            // the three entries of voyageSawSwimming.
            voyagePrevious=voyageFriends.Select(f=>f.transform.position)
                .Prepend(voyagePlayer.position).ToArray();
            voyagePreviousPhysicsTime=Time.fixedTime;
            voyageSawSwimming=new bool[3];
            float until=Time.time+6f;
            // Gives up to 6 seconds for the player to reach surface swimming and for Tide to share
            // it, ticking toward the player's own position.
            while((!voyageMovement.IsSwimmingAtSurface || !voyageFollowers[0].IsSharingSwimming) &&
                  Time.time<until) {
                TickBamboohushVoyage(voyagePlayer.position,0f,lessonOnly?1:0);
                yield return MountainPhysicsFrame();
            }
            Require(voyageMovement.IsSwimmingAtSurface && voyageFollowers[0].IsSharingSwimming,
                    "actual natural water contact supports Midnight and Tide at the surface");
            // Before the lesson, the learner must not be allowed to swim and the party must refuse
            // island departure.
            Require(!voyageFollowers[1].allowSwimming && !party.CanSwimToIsland(out _),
                    "untrained "+learner+" correctly prevents a premature island departure");
            Require(party.TryBeginSwimmingPractice(),
                    "Tide begins "+learner+"'s actual natural-shore lesson");
            // The lesson gets a 90 second budget and steers toward the waypoint after start.
            until=Time.time+90f;
            int next=start+1;
            while(!DradeRaSave.HasLearnedCommunitySwimming((int)learner) && Time.time<until) {
                // If practice stops before the lesson is saved, the run fails with a dump of
                // swimming, position, teacher and actor state.
                if(!party.IsPractisingSwimming)
                    throw new System.InvalidOperationException(
                        "Natural swimming lesson stopped: "+party.SwimmingPracticeMessage+
                        " swimming="+voyageMovement.IsSwimming+
                        " surface="+voyageMovement.IsSwimmingAtSurface+
                        " story="+HavenJourneyPartyController.HasActiveStory()+
                        " player="+voyagePlayer.position+
                        " teacher="+voyageFriends[0].State+
                        " teacherDistance="+Vector3.Distance(voyagePlayer.position,
                                                             voyageFriends[0].transform.position)+
                        " playerShallow="+typeof(HavenJourneyPartyController).GetMethod
                            ("HasShallowBed",Private).Invoke(party,new object[]{voyagePlayer.position})+
                        " surfaceY="+voyageMovement.waterSurfaceY+
                        " actors="+string.Join(";",voyageFriends.Select(f=>
                            f.Identity.DisplayName+":"+f.State+":"+
                            PlanarDistance(voyagePlayer.position,f.transform.position))));
                // Within 0.5 planar units of the target, the loop advances to the next waypoint,
                // and the modulo wraps it back to 0 after the last.
                if(PlanarDistance(voyagePlayer.position,circuit[next])<.5f)
                    next=(next+1)%circuit.Length;
                TickBamboohushVoyage(circuit[next],.4f,lessonOnly?1:0);
                yield return MountainPhysicsFrame();
            }
            // The mask must gain only the learner's bit. With prior 4 and learner bit 1, it must
            // now equal 5.
            Require(DradeRaSave.CommunitySwimmingMask==(priorLessons|(1<<(int)learner)) &&
                    voyageFollowers[1].IsSharingSwimming && !party.IsPractisingSwimming,
                    "continuous natural-shore movement earns only "+learner+"'s saved swimming lesson");
            // Lesson-only runs stop here, before any capture.
            if(lessonOnly) yield break;
            yield return Capture("Bamboohush-natural-swimming-lesson");
            if(System.Environment.GetCommandLineArgs().Contains
                ("-bamboohushVoyageLessonOnly")) yield break;
            // Point(0) serves below as home, Point(1) as the island landing, and Anchor as the
            // island streamer's position.
            var sites=Resources.Load<BamboohushSites>("BamboohushSites");
            Vector3 nearBridgeDepth=new Vector3(-423.128f,11.049f,-109.807f);
            Vector3 bridgeDepth=new Vector3(-434.214f,10.250f,-114.399f);
            var newBridge=System.Linq.Enumerable.Single(
                UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None),
                t=>t.name=="Haven Camp Culvert Bridge");
            // The bridge's flattened forward axis gives two points 9 units to each side. They are
            // swapped so emergeBridge is the one nearer home. For example, if emerge is 20 units
            // from home and enter is 5, the two trade values.
            Vector3 acrossFlow=Vector3.ProjectOnPlane(newBridge.forward,Vector3.up).normalized;
            Vector3 emergeBridge=newBridge.position+acrossFlow*9f;
            Vector3 enterBridge=newBridge.position-acrossFlow*9f;
            if(Vector3.Distance(sites.Point(0),emergeBridge)>
               Vector3.Distance(sites.Point(0),enterBridge))
                (emergeBridge,enterBridge)=(enterBridge,emergeBridge);
            Vector3 naturalDepth=new Vector3(-410.500f,10.7542f,-71f);
            Vector3 eastShore=new Vector3(-406.000f,11.5433f,-74f);
            // The return leg ends on the east shore. The party then regroups, and island departure
            // must now be allowed.
            yield return TravelBamboohushLeg(new[]{
                new Vector3(-422f,10.25f,-82f), new Vector3(-414.5f,10.25f,-72.5f),
                naturalDepth, eastShore
            },"lesson eastern shore return",.25f);
            yield return RegroupBamboohushVoyage();
            Require(party.CanSwimToIsland(out string departureReason),
                    "earned, regrouped company permits island departure: "+departureReason);
            yield return Capture("Bamboohush-natural-lesson-dry-return");
            if(System.Environment.GetCommandLineArgs().Contains
               ("-bamboohushVoyageDepartureOnly")) yield break;
            // The homecoming runs through enterBridge and then emergeBridge, and ends at the home
            // point.
            Vector3[] homecoming={
                enterBridge,emergeBridge,new Vector3(-401.000f,11.2f,-89.5f),
                new Vector3(-394.5f,11.2f,-83f), new Vector3(-392.5f,11.1f,-80f),
                sites.Point(0)
            };
            // With the homecoming flag, the run starts from a prepared offshore point. It must
            // then end within 0.5 planar units of home, with all three actors having swum.
            if(System.Environment.GetCommandLineArgs().Contains(BamboohushHomecomingFlag)) {
                yield return PrepareBamboohushScopedShoreReview(
                    new Vector3(-450f,10.25f,-90f),enterBridge,sites,false);
                yield return TravelBamboohushLeg(homecoming,"isolated homecoming",.35f);
                yield return RegroupBamboohushVoyage();
                Require(HavenOccasionsReview.PlanarDistance(
                        voyagePlayer.position,sites.Point(0))<.5f &&
                        voyageSawSwimming.All(s=>s),
                        "scoped homecoming reaches the real home after actual swimming and dry regrouping");
                Require(party.State.Companions.Count==2 &&
                        voyageFriends.All(f=>f.IsFollowingPlayer),
                        "scoped homecoming preserves both production invitations");
                yield return CaptureBamboohushHomeView("Bamboohush-scoped-party-homecoming");
                Debug.Log("BAMBOOHUSH_HOMECOMING_PROOF controlledOffshorePlacement=True " +
                          $"abilityEarned=True continuousOceanTrip=False manualInput=False physicsSamples={voyageSteps}");
                yield break;
            }
            Vector3[] outward={
                emergeBridge,enterBridge,nearBridgeDepth,bridgeDepth,
                new Vector3(-550f,10.25f,-10f), new Vector3(-730f,10.25f,145f),
                new Vector3(-910f,10.25f,320f), new Vector3(-1120f,10.25f,510f),
                new Vector3(-1355f,10.25f,620f), new Vector3(-1410f,10.25f,705f),
                new Vector3(-1395f,10.25f,750f), sites.Point(1)
            };
            // Single throws unless exactly one streamer sits at the anchor. If that streamer has a
            // Terrain child, including an inactive one, the outward route keeps its first 8 points
            // and ends with two island-relative points and then Point(1).
            if(System.Linq.Enumerable.Single
                (UnityEngine.Object.FindObjectsByType<IslandSceneStreamer>(),i=>i.transform.position==sites.Anchor)
                .GetComponentInChildren<Terrain>(true)) {
                Vector3 islandCorner=sites.Anchor+new Vector3(-256f,-9.75f,-256f);
                outward=outward.Take(8).Concat(new[]{
                    islandCorner+new Vector3(343f,20f,116f),
                    islandCorner+new Vector3(343f,20f,120f),
                    sites.Point(1)
                }).ToArray();
            }
            bool scopedReview=System.Environment.GetCommandLineArgs().Contains(BamboohushLandingFlag);
            if(scopedReview) {
                if(System.Linq.Enumerable.Single
                    (UnityEngine.Object.FindObjectsByType<IslandSceneStreamer>(),i=>i.transform.position==sites.Anchor)
                    .GetComponentInChildren<Terrain>(true)) {
                    yield return PrepareBamboohushScopedShoreReview(
                        sites.Anchor+new Vector3(-256f,-9.75f,-256f)+new Vector3(343f,20f,116f),
                        sites.Point(1),sites,true);
                    // Reads the private layout TextAsset by reflection, parses it as JSON, and
                    // takes the single route with this name. Its local points are converted to
                    // world space.
                    var bay=SceneManager.GetSceneByName("Bamboohush");
                    var culvert=bay.GetRootGameObjects().SelectMany
                        (g=>g.GetComponentsInChildren<CloudfernGroundRoutes>()).Single();
                    var layout=JsonUtility.FromJson<BambooCourseLayout>(
                        ((TextAsset)typeof(CloudfernGroundRoutes).GetField
                        ("layout",Private).GetValue(culvert)).text);
                    var route=layout.routes.Single(r=>r.name=="Sandy shore approach").points;
                    yield return TravelBamboohushLeg(route.Select
                        (culvert.transform.TransformPoint).ToArray(),"native scoped landing",.6f);
                } else {
                    // Without island terrain, the run uses a short two-point landing from a fixed
                    // offset to the anchor.
                    yield return PrepareBamboohushScopedShoreReview
                        (sites.Anchor+new Vector3(-182f,10.25f,-106f),sites.Point(1),sites,true);
                    yield return TravelBamboohushLeg(new[]{sites.Anchor+
                        new Vector3(-175f,10.25f,-100f),sites.Point(1)},"isolated landing",1f);
                }
            } else {
                yield return TravelBamboohushLeg(outward,"outward",1f);
            }
            yield return RegroupBamboohushVoyage();
            var island=System.Linq.Enumerable.Single
                (UnityEngine.Object.FindObjectsByType<IslandSceneStreamer>(),i=>i.transform.position==sites.Anchor);
            // On arrival, the island's detailed content must be loaded and its proxy hidden.
            Require(island.DetailLoaded && !island.ProxyVisible,
                    "continuous approach loads ready island collision before the landing");
            Require(voyageSawSwimming.All(s=>s),
                    "Midnight, Tide and Rosie all swim through real water contacts");
            yield return Capture(scopedReview
                ?"Bamboohush-scoped-party-landing":"Bamboohush-continuous-party-landing");
            if(scopedReview) {
                Debug.Log("BAMBOOHUSH_LANDING_PROOF controlledOffshorePlacement=True " +
                          $"abilityEarned=True continuousOceanTrip=False manualInput=False physicsSamples={voyageSteps}");
                yield break;
            }
            // Skip(4) drops the two bridge points and the two depth points, and Take(Length-5)
            // drops the final landing point. The rest is reversed, then followed by a fixed point
            // and the homecoming list. For the 12-point outward route, this keeps indices 4 to 10
            // in reverse order.
            Vector3[] homeward=outward.Skip(4)
                .Take(outward.Length-5).Reverse().Concat(new[]{new Vector3(-450f,10.25f,-90f)})
                .Concat(homecoming).ToArray();
            yield return TravelBamboohushLeg(homeward,"homeward",1f);
            yield return RegroupBamboohushVoyage();
            // Holds position for up to 30 seconds while the island's detail is still loaded.
            float homeWalkUntil=Time.time+30f;
            while(island.DetailLoaded && Time.time<homeWalkUntil) {
                TickBamboohushVoyage(voyagePlayer.position,0f,0f);
                yield return MountainPhysicsFrame();
            }
            Require(!island.DetailLoaded && island.ProxyVisible,
                    "continuous departure restores the silhouette and releases detailed island collision");
            // Both invitations must survive the trip, and the trip must have taken more than 1000
            // physics steps.
            Require(party.State.Companions.Count==2 &&
                    voyageFriends.All(f=>f.IsFollowingPlayer) && voyageSteps>1000,
                    "unrelocated continuous outward and homeward travel retains both invitations");
            yield return CaptureBamboohushHomeView("Bamboohush-continuous-party-home");
            Debug.Log("BAMBOOHUSH_VOYAGE_PROOF physicsSamples="+voyageSteps+
                      " initialPlacementControlled=True abilitySeeded=False continuousTrip=True manualInput=False");
        }
    }
}
