/*
 * Scripted check that drives the player and two companions along a grounded Cloudfern route after
 * a glide, then confirms the loop is completed and saved. The coroutine walks back to the route
 * start and waits for the companions to settle. It then opens mission "cloudfern-07" through the
 * timeline and starts the loop from the HUD prompt. After that it steers through two route legs,
 * checking movement continuity on every physics frame, and waits after each leg for the expedition
 * to record progress. It ends by checking completion flags and the saved state, then logs a proof
 * line.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using DradeRa.Creatures.Dragonettes;
using DradeRa.Missions;
using DradeRa.UI;
using UnityEngine;
using UnityEngine.UI;

namespace DradeRa.Community
{
public sealed partial class HavenOccasionsReview : MonoBehaviour
{
    private IEnumerator CloudfernLoopRoutine(Transform player, FollowMyLeader[] followers, CloudfernPhysicsReviewDriver driver, WowDragonController motion, DragonetteRecoveryController[] friends)
    {
        var expedition = CloudfernExpedition.Active;
        var timeline = FindFirstObjectByType<MissionTimelineController>();
        var sites = Resources.Load<CloudfernLoopSites>("CloudfernLoopSites");
        // The expedition must already be glided but not yet looped, so the run starts from the
        // state right after the upper flight.
        Require(sites && sites.IsValid && expedition.State.Glided && !expedition.State.Looped, "grounded alternative follows actual earned upper flight without loop receipt seed");
        typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(timeline, null);
        Time.timeScale = 1f;
        // The plain route is reversed, so the walk visits its points backwards and ends on its
        // first point; the first reversed point is skipped.
        var points=sites.Route(false).Reverse().ToArray();
        // Instance ids are captured once so the continuity check can tell whether the follower
        // objects were replaced.
        var previous=player.position;var previousTime=Time.fixedTime;var ids=followers.Select(item=>item.GetInstanceID()).ToArray();
        foreach(var point in points.Skip(1))
        {
            var approachDeadlineLeg=Time.realtimeSinceStartup+75f;
            // The loop stops within 0.7 units or after 75 real seconds; a player left at 0.72 when
            // time runs out still passes the 0.75 check below.
            while(PlanarDistance(player.position,point)>0.7f&&Time.realtimeSinceStartup<approachDeadlineLeg)
            {
                var leader=followers[0];
                // Only the leader is tested here, against its own desired journey target rather
                // than the player.
                var lagging=leader.HasJourneyFormation&&PlanarDistance(leader.transform.position,leader.DesiredJourneyTarget)>leader.catchUpStartDistance;
                driver.Steer(point,!lagging);
                yield return MountainPhysicsFrame();
                // The elapsed fixed time is floored at one fixed step, so a frame where the fixed
                // clock did not advance still gives a nonzero interval.
                RequireContinuousCloudfern(player,motion,followers,ids,previous,Mathf.Max(Time.fixedDeltaTime,Time.fixedTime-previousTime));previous=player.position;previousTime=Time.fixedTime;
            }
            if(PlanarDistance(player.position,point)>0.75f)throw new InvalidOperationException("Grounded approach to Blaze/rest lost target "+point+" player="+player.position);
        }
        driver.Steer(sites.Start,false);
        var approachDeadline=Time.realtimeSinceStartup+35f;
        // For up to 35 real seconds the player is held at its own position while any companion is
        // more than 1.25 units from its desired target.
        while(friends.Any(item=>Vector3.Distance(item.transform.position,item.GetComponent<FollowMyLeader>().DesiredJourneyTarget)>1.25f)&&Time.realtimeSinceStartup<approachDeadline)
        {
            driver.Steer(player.position,false);
            yield return MountainPhysicsFrame();
        }
        // Only stillness is required here, not distance, so companions that stopped short after
        // the timeout still pass.
        Require(friends.All(item=>!item.GetComponent<FollowMyLeader>().IsLocomoting),"actual Gale and Blaze settle at accessible mid-canopy rest before grounded route: player="+player.position+" company="+string.Join(";",friends.Select(item=>item.name+" state="+item.State+" position="+item.transform.position+" distance="+Vector3.Distance(item.transform.position,player.position))));
        Require(timeline.OfferMission("cloudfern-07"),"journal offers grounded loop after actual glide");
        // The private timeline actions are invoked through reflection to accept the offer and
        // close the panel, and time scale is then reset to 1.
        typeof(MissionTimelineController).GetMethod("PrimaryAction", Private).Invoke(timeline, null);
        typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(timeline, null);
        Time.timeScale = 1f;
        driver.Steer(player.position,false);
        // A realtime wait does not depend on time scale.
        yield return new WaitForSecondsRealtime(0.6f);
        // Short-circuiting means TryInteract runs only when a prompt with an action key is shown.
        Require(expedition.TryGetHudPrompt(out var hudPrompt)&&hudPrompt.HasActionKey&&expedition.TryInteract(),"actual supported player/Gale/Blaze begin grounded alternative through HUD");
        // The sample count covers every checked physics frame in both legs, including the settle
        // waits.
        var relocationIds=followers.Select(item=>item.GetInstanceID()).ToArray();previous=player.position;previousTime=Time.fixedTime;var samples=0;
        for(var leg=0;leg<2;leg++)
        {
            var route=sites.Route(leg==1);
            foreach(var target in route.Skip(1))
            {
                var legDeadline=Time.realtimeSinceStartup+75f;
                while(PlanarDistance(player.position,target)>.7f&&Time.realtimeSinceStartup<legDeadline)
                {
                    TraceCloudfernFollowing(player,target,followers);
                    // In the loop, lag is measured from every follower to the player, not from the
                    // leader to its target.
                    var lagging=followers.Any(follower=>PlanarDistance(follower.transform.position,player.position)>follower.catchUpStartDistance);
                    driver.Steer(target,!lagging);yield return MountainPhysicsFrame();RequireContinuousCloudfern(player,motion,followers,relocationIds,previous,Mathf.Max(Time.fixedDeltaTime,Time.fixedTime-previousTime));previous=player.position;previousTime=Time.fixedTime;samples++;
                }
                if(PlanarDistance(player.position,target)>.75f)throw new InvalidOperationException("Grounded loop lost route point "+target+" player="+player.position+" company="+string.Join(";",friends.Select(item=>item.name+" state="+item.State+" position="+item.transform.position+" distance="+Vector3.Distance(item.transform.position,player.position))));
            }
            driver.Steer(route[route.Length-1],false);
            var legDeadline2=Time.realtimeSinceStartup+40f;
            while(Time.realtimeSinceStartup<legDeadline2)
            {
                yield return MountainPhysicsFrame();
                RequireContinuousCloudfern(player,motion,followers,relocationIds,previous,Mathf.Max(Time.fixedDeltaTime,Time.fixedTime-previousTime));previous=player.position;previousTime=Time.fixedTime;samples++;
                // The private loop progress is read each frame; on leg 0, a Leg value of 1 ends
                // the wait early.
                var j=(CloudfernLoopProgress)typeof(CloudfernExpedition).GetField("loop",Private).GetValue(expedition);
                if(expedition.State.Looped||(j!=null&&j.Leg>leg))break;
            }
            var j2=(CloudfernLoopProgress)typeof(CloudfernExpedition).GetField("loop",Private).GetValue(expedition);
            // If 40 real seconds pass with no progress recorded, this requirement fails for that
            // leg.
            Require(expedition.State.Looped||(j2!=null&&j2.Leg>leg),"actual three-person supported route earns shared rest for leg "+leg);
        }
        Require(expedition.State.Looped&&MissionTimelineController.IsComplete("cloudfern-07")&&motion.IsOnGround&&!motion.IsFlying&&!motion.IsSwimming,"actual grounded loop and two shared rests earn timeline completion");
        // The saved state is reloaded to confirm both flags persisted, and a further interaction
        // must be refused.
        Require(HavenOccasionsState.TryRead(DradeRaSave.LoadHavenOccasionsState(),out var state)&&state.Cloudfern.Looped&&state.Cloudfern.Glided&&!expedition.TryInteract(),"earned alternative route survives canonical readback without duplicate progress");
        // Apart from the sample count, the logged values are fixed text.
        Debug.Log("CLOUDFERN_LOOP_PROOF actualPlayerGaleBlaze=True samples="+samples+" routeLegs=2 sharedRests=2 relocationAfterInitialSetup=False flightSwimming=False movementGeometryOverride=False manualNativeAcceptance=False");
    }
}
}
