using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DradeRa.CharacterReview;
using DradeRa.Creatures.Dragonettes;
using DradeRa.Persistence;
using UnityEngine;

namespace DradeRa.Community
{
#if UNITY_EDITOR || DEVELOPMENT_BUILD
    public sealed partial class HavenJourneyPartyReview : MonoBehaviour
    {
        IEnumerator VerifySavedBusyParty()
        {
            var owner=HavenJourneyPartyController.Active;
            var friends=FindObjectsByType<DragonetteRecoveryController>(FindObjectsSortMode.None);
            var glimmer=friends.Single(r=>r.Identity.DisplayName=="Glimmer");
            var tide=friends.Single(r=>r.Identity.DisplayName=="Tide");
            var fern=friends.Single(r=>r.Identity.DisplayName=="Fern");
            foreach(var friend in new[]{glimmer,tide,fern})
            {
                float deadline=Time.time+30f;
                while((friend.IsTreeTraversalActive||friend.IsPerformingResidentActivity||friend.HasActiveAssignment)&&
                    Time.time<deadline)yield return null;
                Require(friend.TrySelectFromHud(),"saved-busy fixture invites "+friend.Identity.DisplayName+" through the HUD API");
                deadline=Time.time+30f;
                while(friend.IsTreeTraversalActive&&Time.time<deadline)yield return null;
            }
            Require(glimmer.TryBeginJourneyActivity(this,glimmer.transform)&&fern.TryBeginJourneyActivity(this,fern.transform),
                "two saved companions remain owned by real resident activities during startup restoration");
            Require(tide.TryBeginJourneyActivity(this,tide.transform)&&tide.EndResidentActivity(this),
                "a second saved friend becomes ready while the first remains busy");
            var pendingStart=typeof(HavenJourneyPartyController).GetMethod("Start",Private);
            owner.StartCoroutine((IEnumerator)pendingStart.Invoke(owner,null));
            float independentUntil=Time.time+2f;
            while(tide.State!=DragonetteRecoveryState.ResidentFollowing&&Time.time<independentUntil)yield return null;
            Require(tide.State==DragonetteRecoveryState.ResidentFollowing&&glimmer.IsPerformingResidentActivity,
                "a ready saved friend resumes independently of the earlier busy invitation");
            float waitUntil=Time.time+21f;
            while(Time.time<waitUntil)
            {
                glimmer.HoldWithinResidentActivity(this,glimmer.transform.position+glimmer.transform.forward);
                fern.HoldWithinResidentActivity(this,fern.transform.position+fern.transform.forward);
                yield return null;
            }
            Require(glimmer.IsPerformingResidentActivity&&fern.IsPerformingResidentActivity&&
                tide.State==DragonetteRecoveryState.ResidentFollowing&&owner.State.Companions.Count==3,
                "waiting beyond the old restore deadline neither steals busy activities nor drops other invitations");
            Require(owner.TrySelectWithSource(fern,"saved-invitation-review")&&!owner.State.Contains(HavenFriend.Fern),
                "explicit dismissal removes a queued invitation without dismissing the other friends");
            Time.timeScale=0f;
            Require(glimmer.EndResidentActivity(this)&&fern.EndResidentActivity(this),"busy residents finish through their activity owner");
            yield return new WaitForSecondsRealtime(1f);
            Require(glimmer.State!=DragonetteRecoveryState.ResidentFollowing&&owner.State.Contains(HavenFriend.Glimmer),
                "pause retains the pending invitation without beginning a departure");
            Time.timeScale=1f;
            float readyUntil=Time.time+3f;
            while(glimmer.State!=DragonetteRecoveryState.ResidentFollowing&&Time.time<readyUntil)yield return null;
            Require(glimmer.State==DragonetteRecoveryState.ResidentFollowing&&tide.State==DragonetteRecoveryState.ResidentFollowing&&
                fern.State!=DragonetteRecoveryState.ResidentFollowing,"a late-ready saved companion resumes while an explicitly dismissed companion stays out");
            Require(HavenJourneyPartyState.TryRead(DradeRaSave.LoadHavenJourneyPartyState(),out var restored)&&
                restored.Companions.SequenceEqual(new[]{HavenFriend.Glimmer,HavenFriend.Tide}),
                "delayed recovery preserves the actual ordered saved roster");
            Require(AudioListener.volume==0f,"saved invitation recovery test stays muted");
            yield return Capture("Saved-Busy-Party-Recovered");
        }

        IEnumerator VerifyStrandedReinvite()
        {
            var owner=HavenJourneyPartyController.Active;
            var player=GameObject.FindGameObjectWithTag("Player").transform;
            var friends=FindObjectsByType<DragonetteRecoveryController>(FindObjectsSortMode.None)
                .Where(r=>new[]{"Glimmer","Tide"}.Contains(r.Identity.DisplayName)).ToArray();
            foreach(var friend in friends)
            {
                float deadline=Time.time+25f;
                while((friend.IsTreeTraversalActive||friend.IsPerformingResidentActivity||friend.HasActiveAssignment)&&
                    Time.time<deadline)yield return null;
                Require(friend.TrySelectFromHud(),"invite established "+friend.Identity.DisplayName);
                deadline=Time.time+25f;
                while(friend.IsTreeTraversalActive&&Time.time<deadline)yield return null;
                Move(friend.transform,new Vector3(700f,20f,700f));
                Move(player,new Vector3(710f,20f,700f));
                Require(friend.TrySelectFromHud()&&friend.State==DragonetteRecoveryState.ReturningHome,
                    "dismissed friend is physically returning, not teleported home");
                Require(!friend.TrySelectFromHud(),"distant returning friend cannot be fetched remotely");
                Move(player,friend.transform.position+Vector3.right);
                var restoredPosition=friend.transform.position;
                var follower=friend.GetComponent<FollowMyLeader>();
                bool swimmingBefore=follower.allowSwimming,flightBefore=follower.allowFlight;
                var residentKey=DradeRaSave.DragonetteResidentKeyPrefix+friend.Assignment.NicheIndex;
                SyncedPlayerPrefs.DeleteKey(residentKey);
                Require(!friend.TrySelectFromHud(),"initial unsaved rescue return cannot bypass welcome");
                SyncedPlayerPrefs.SetInt(residentKey,1);
                Require(friend.CanRejoinReturningParty&&owner.InvitationLabel(friend)=="Rejoin party",
                    "nearby returning resident offers an actionable rejoin label");
                Require(friend.TrySelectFromHud()&&friend.State==DragonetteRecoveryState.ResidentFollowing&&
                    owner.State.Contains((HavenFriend)Enum.Parse(typeof(HavenFriend),friend.Identity.DisplayName)),
                    "nearby stranded resident rejoins the actual saved party");
                Require(Vector3.Distance(restoredPosition,friend.transform.position)<0.001f&&
                    swimmingBefore==follower.allowSwimming&&flightBefore==follower.allowFlight,
                    "rejoining neither relocates the friend nor grants travel skills");
                Require(friend.TrySelectFromHud(),"individual dismissal remains available after retrieval");
            }
            Require(AudioListener.volume==0f,"stranded retrieval test stays muted");
            yield return null;
        }

        IEnumerator VerifyAuthoredCamp()
        {
            var owner=HavenJourneyPartyController.Active;
            var camp=MoonlightCommunalCampProject.Active.CampRoot;
            Require(camp,"constructed communal camp is the current camping destination");
            var player=GameObject.FindGameObjectWithTag("Player");
            player.GetComponent<WowDragonController>().enabled=false;
            player.GetComponent<Rigidbody>().isKinematic=true;
            Require(player.GetComponent<MidnightMovementPilot>().SelectStage(DragonetteDevelopmentStage.Adult),
                "party camp uses accepted adult Midnight");
            var friends=FindObjectsByType<DragonetteRecoveryController>(FindObjectsSortMode.None)
                .Where(r=>r.State==DragonetteRecoveryState.ResidentFollowing).OrderBy(r=>r.RecoveryOrder).ToArray();
            Require(friends.Length==3&&owner.State.Companions.Count==3,"current journey capacity remains three invited companions");
            var camera=Camera.main;
            // Author a fixed scene composition that shows the full elevated
            // edge deck and its ramp, independent of avatar collider height.
            // The game camera's own behaviours are disabled for the review.
            foreach(var behaviour in camera.GetComponents<MonoBehaviour>())
            {
                if(behaviour is UnityEngine.Rendering.Universal.UniversalAdditionalCameraData)continue;
                behaviour.StopAllCoroutines();
                behaviour.enabled=false;
            }
            camera.transform.SetParent(null,true);
            camera.transform.position=camp.TransformPoint(new Vector3(28f,22f,28f));
            camera.transform.LookAt(camp.position+Vector3.up*3f);
            Move(player.transform,camp.Find("Midnight camp place").position);
            for(int i=0;i<friends.Length;i++)
            {
                // A nearby healthy friend is already awake; relying on the
                // timed first-greeting sequence can leave the courteous
                // ring and campfire place advancing at different tempos.
                var friend=friends[i];
                friend.enabled=true;
                DradeRaSave.TryAdvanceDragonetteDevelopmentStage(
                    friend.RecoveryOrder,DragonetteDevelopmentStage.Adult);
                typeof(DragonetteRecoveryController).GetMethod("CancelTreeTraversal",Private).Invoke(friend,null);
                friend.GetComponent<DragonetteLifeStageVisuals>().ApplyCurrentStage();
                Move(friend.transform,camp.TransformPoint(new Vector3((i-1)*7f,0.025f,-10.5f)));
                friend.GetComponent<FollowMyLeader>().BeginFollowing(player.transform,true);
            }
            yield return null;
            Require(friends.All(f=>camp.InverseTransformPoint(f.transform.position).z<-8f),
                "visible friends retain their actual rear approach positions without out-of-sight recovery");
            Require(owner.NearbyCamp==MoonlightCommunalCampProject.Active.CampActivity,
                "completed camp supplies the real nearby group action");
            Require(owner.TryBeginNearbyCamp(out var reservation),"three adults reserve the real camp routes: "+reservation);
            Time.timeScale=0f;
            yield return new WaitForSecondsRealtime(1f);
            Require(owner.IsCampActivityActive,"pause retains the group camp leases");
            Time.timeScale=1f;
            float deadline=Time.time+240f,nextDiagnostic=Time.time+10f;
            while(Time.time<deadline&&owner.IsCampActivityActive&&!owner.IsSettledAtCamp)
            {
                if(Time.time>=nextDiagnostic)
                {
                    Debug.Log("COMMUNAL_PARTY_ROUTE "+string.Join(";",friends.Select(f=>
                        f.Identity.DisplayName+"="+camp.InverseTransformPoint(f.transform.position)+
                        " state="+f.State)));
                    InspectCampRouteFooting(owner,camp);
                    nextDiagnostic=Time.time+10f;
                }
                yield return null;
            }
            Debug.Log("COMMUNAL_PARTY_CAMP approach="+string.Join(";",friends.Select(f=>
                f.Identity.DisplayName+"="+f.transform.position+" state="+f.State)));
            Require(owner.IsSettledAtCamp,"three accepted adults settle through the real canvas opening using owned grounded movement");
            Require(friends.All(f=>f.GetComponent<DragonetteLifeStageVisuals>().AppliedStage==DragonetteDevelopmentStage.Adult),
                "camp approach retains all actual adult production visuals");
            yield return Capture("ThreeAdultsSettledAtCommunalCamp");

            // Leave through the authored edge-deck ramp and require all
            // owned, lease-holding adults to finish their actual descent.
            Move(player.transform,camp.TransformPoint(new Vector3(0,-2.5f,22)));
            owner.EndCampActivity(true);
            Require(owner.IsLeavingCamp,
                "departure retains ownership for the reverse doorway route");
            deadline=Time.time+180f;
            while(Time.time<deadline&&owner.IsCampActivityActive)yield return null;
            Require(!owner.IsCampActivityActive&&friends.All(f=>f.State==DragonetteRecoveryState.ResidentFollowing),
                "three adults exit through the ramp before invited following resumes");
            yield return Capture("ThreeAdultsExitedCommunalCamp");

            var prop=MoonlightCommunalCampProject.Active.CampActivity;
            var slots=prop.GetComponentsInChildren<HavenActivitySlot>();
            Move(player.transform,camp.Find("Midnight camp place").position);
            for(int i=0;i<friends.Length;i++)
            {
                Move(friends[i].transform,camp.TransformPoint(new Vector3((i-1)*7f,0.025f,-10.5f)));
            }
            yield return null;
            Require(owner.TryBeginCampActivity(prop,out reservation),"the released constructed camp can be reserved again: "+reservation);
            Require(slots.Count(s=>s.IsReserved)==3,"exactly the invited three camp places are leased");
            prop.enabled=false; // The disabled instance/children remain ownership evidence.
            yield return null;
            Require(!owner.IsCampActivityActive&&slots.All(s=>!s.IsReserved)&&
                friends.All(f=>f.State==DragonetteRecoveryState.ResidentFollowing),
                "disabled camp safely releases all leases and resumes the invited party");
            prop.enabled=true;
            for(int i=0;i<friends.Length;i++)
            {
                Move(friends[i].transform,camp.TransformPoint(new Vector3((i-1)*7f,0.025f,-10.5f)));
            }
            yield return null;
            var held=friends.Select(f=>f.transform.position).ToArray();
            var timeoutField=typeof(HavenJourneyPartyController).GetField("campApproachTimeout",Private);
            float originalTimeout=(float)timeoutField.GetValue(owner);
            timeoutField.SetValue(owner,1f);
            try
            {
                Require(owner.TryBeginCampActivity(prop,out reservation),"actual constructed camp starts the isolated blocked-approach check: "+reservation);
                float stalledUntil=Time.time+4f;
                while(owner.IsCampActivityActive&&!owner.IsLeavingCamp&&Time.time<stalledUntil)
                {
                    // A blocked isolation check must neither hold the whole
                    // party indefinitely nor steal a friend's own forward ramp
                    // route; only the selected approach's timeout triggers the
                    // remaining-active departure path.
                    for(int i=0;i<friends.Length;i++)Move(friends[i].transform,held[i]);
                    yield return null;
                }
                Require(owner.IsLeavingCamp,"a stalled approach starts a safe departure instead of retaining friends indefinitely");
            }
            finally{timeoutField.SetValue(owner,originalTimeout);}
            deadline=Time.time+180f;
            while(Time.time<deadline&&owner.IsCampActivityActive)yield return null;
            Require(!owner.IsCampActivityActive&&slots.All(s=>!s.IsReserved),
                "stalled approach finishes its physical departure and releases every lease");
            var occasion=HavenOccasionController.Active;
            Require(occasion&&occasion.State!=null&&!occasion.State.HasMemory(HavenMemoryKind.FirstCamp),
                "construction and settling do not award an overnight memory");
        }

        void InspectCampRouteFooting(HavenJourneyPartyController owner,Transform camp)
        {
            var routes=(System.Collections.IList)typeof(HavenJourneyPartyController)
                .GetField("campRoutes",Private).GetValue(owner);
            int movingIndex=(int)typeof(HavenJourneyPartyController)
                .GetField("campMovingIndex",Private).GetValue(owner);
            if(movingIndex>=routes.Count)return;
            var route=routes[movingIndex];
            var binding=BindingFlags.Instance|BindingFlags.Public;
            var type=route.GetType();
            var resident=(DragonetteRecoveryController)type.GetField("Resident",binding).GetValue(route);
            var points=(Vector3[])type.GetField("Points",binding).GetValue(route);
            int next=(int)type.GetField("Next",binding).GetValue(route);
            if(next>=points.Length)return;
            var current=resident.transform.position;
            var profile=resident.GetComponentInChildren<MidnightStageMotionProfile>();
            float speed=profile?profile.WorldWalkSpeed:resident.Identity.ResidentMoveSpeed;
            var direction=Vector3.ProjectOnPlane(points[next]-current,Vector3.up).normalized;
            float travel=speed*Mathf.Min(Time.deltaTime,0.1f);
            var desired=current+direction*travel;
            var collision=CharacterCollisionPolicy.ResolveStep(resident.transform,current,desired);
            bool residentSupport=resident.TryGetActivityGround(collision,out var supportPoint,
                0.55f);
            bool followerSupport=resident.GetComponent<FollowMyLeader>()
                .TryResolveWalkingStep(current,collision,out var followerHit);
            var hits=Physics.RaycastAll(collision+Vector3.up*2f,Vector3.down,5f,-1,
                    QueryTriggerInteraction.Ignore)
                .Where(h=>!CharacterCollisionPolicy.IsCharacterCollider(h.collider))
                .OrderBy(h=>h.distance);
            var probes=new List<string>();
            foreach(float distance in new[]{0.05f,0.1f,0.2f,0.3f,0.4f})
            {
                var point=current+direction*distance;
                bool support=resident.GetComponent<FollowMyLeader>()
                    .TryResolveWalkingStep(current,point,out var hit);
                probes.Add(distance+"m="+support+" ground="+camp.InverseTransformPoint(hit.point)+
                    " normal="+hit.normal);
            }
            Debug.Log("COMMUNAL_ROUTE_SAMPLING speed="+speed+" delta="+Time.deltaTime+" travel="+travel+
                " probes="+string.Join(";",probes));
            Debug.Log("COMMUNAL_ROUTE_FOOTING next="+next+" target="+camp.InverseTransformPoint(points[next])+
                " desired="+camp.InverseTransformPoint(desired)+
                " contact="+camp.InverseTransformPoint(collision)+
                " residentSupport="+residentSupport+" point="+supportPoint+
                " followerFooting="+followerSupport+" supportPoint="+followerHit.point+
                " hits="+string.Join(";",hits.Select(h=>h.collider.name+
                    " point="+camp.InverseTransformPoint(h.point)+
                    " normal="+h.normal)));
        }
    }
#endif
}
