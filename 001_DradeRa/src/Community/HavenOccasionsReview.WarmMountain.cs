/*
 * Runs an automated review of the warm-mountain outing and, before any scene loads, decides from
 * command-line arguments whether a review runs at all. Bootstrap starts an isolated save scope,
 * rejects invalid combinations of scope flags, seeds saved progress for the chosen flags, and then
 * creates a persistent runner carrying this component and the output path. RunWarmMountain walks
 * the player and Blaze through the invitation, the warning reading and the rest choice, checking
 * saved state after each step and capturing two images. MountainReviewRoute moves both characters
 * along measured points and stops early once the outing has completed.
 */
namespace DradeRa.Community
{
    public sealed partial class HavenOccasionsReview : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Waits use real time because mission pages and the calendar set timeScale to 0, and
        /// scaled waits would never finish while paused. Each Require pairs a condition with a
        /// message naming the behaviour expected at that step.
        /// </summary>
        private System.Collections.IEnumerator RunWarmMountain()
        {
            // The controllers and HUD are looked up only after the scene has finished loading, so
            // they come from the new scene.
            yield return UnityEngine.SceneManagement.SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
            yield return new UnityEngine.WaitForSecondsRealtime(2f);
            // Resets timeScale in case a pause carried over from before the load.
            UnityEngine.Time.timeScale = 1f;
            var owner = HavenOccasionController.Active;
            var party = HavenJourneyPartyController.Active;
            var hud = UnityEngine.Object.FindFirstObjectByType<DradeRa.UI.DradeRaplayHud>();
            var timeline=UnityEngine.Object.FindFirstObjectByType<DradeRa.Missions.MissionTimelineController>();
            // Every dragonette social activity controller gets the same fixed arguments, with
            // false as the first one, before the outing starts.
            foreach(var agency in UnityEngine.Object.FindObjectsByType<DradeRa.Creatures.Dragonettes.DragonetteSocialActivityController>(UnityEngine.FindObjectsSortMode.None)) agency.ConfigureAutomation(false,30,.4f,12,10);
            // The owner's state, the party and the WarmMountain state are used without null checks
            // from here on, so this check guards all later steps.
            Require(owner != null && owner.OwnsCurrentSave && party != null && owner.State.WarmMountain != null,
                "mountain state belongs to the existing shipping-scene community owner");
            Require(timeline.OfferMission("haven-warm-mountain"),
                "Blaze's journal invitation is available without earlier birthday/island discoveries");
            // Reflection reaches the non-public PrimaryAction and Hide methods through the binding
            // flags in Private. Invoke passes no arguments, so both methods must take no
            // parameters.
            typeof(DradeRa.Missions.MissionTimelineController).GetMethod("PrimaryAction",Private).Invoke(timeline,null);
            typeof(DradeRa.Missions.MissionTimelineController).GetMethod("Hide",Private).Invoke(timeline,null);
            // Sets timeScale back to 1 because the offered mission page can leave time paused.
            UnityEngine.Time.timeScale=1f;
            var player = UnityEngine.GameObject.FindGameObjectWithTag("Player").transform;
            var motion = player.GetComponent<WowDragonController>();
            var body = player.GetComponent<UnityEngine.Rigidbody>();
            var blaze = owner.FindCommunityFriend(HavenFriend.Blaze)
                .GetComponent<DradeRa.Creatures.Dragonettes.DragonetteRecoveryController>();
            UnityEngine.Vector3 origin, blazePosition;
            // Finds ground for the player near the journey planning anchor, with a tolerance of
            // 0.4.
            Require(blaze.TryGetActivityGround(owner.JourneyPlanningAnchor.position,out origin,.4f),
                "Haven's actual ground supports Blaze's invitation");
            // Places the player 0.04 above the found ground point.
            Move(player, origin + UnityEngine.Vector3.up * .04f);
            // Physics and movement are switched on only after the player has been placed.
            body.isKinematic=false; motion.enabled=true;
            // Blaze's spot is searched 1.6 units to the left of the player's ground, so the two
            // characters stand apart.
            Require(blaze.TryGetActivityGround(origin+UnityEngine.Vector3.left*1.6f,out blazePosition,.4f),
                "Blaze has separate actual invitation support");
            PrepareConversationFriend(owner,HavenFriend.Blaze,player,blazePosition);
            yield return new UnityEngine.WaitForSecondsRealtime(1);
            // The private HUD method returns a bool through reflection. The check also needs
            // timeScale to be exactly 0, which shows the choice page paused the game.
            Require((bool)typeof(DradeRa.UI.DradeRaplayHud).GetMethod("TryOpenWarmMountainChoices",Private)
                .Invoke(hud,null) && UnityEngine.Time.timeScale==0,
                "the real contextual choice page pauses the invitation without granting progress");
            // Closes the calendar so that time can run again for the following steps.
            hud.SetCalendarOpen(false);
            Require(owner.TryAskWarmMountain() && owner.State.WarmMountain.Asked,
                "actual nearby Blaze shares and saves her invitation");
            Require(blaze.TrySelectFromHud(),"Blaze joins through her individual production HUD selection");
            // Gives Blaze up to 20 real seconds to finish tree traversal, polling once per frame.
            // The loop ends on timeout without failing.
            var until=UnityEngine.Time.realtimeSinceStartup+20;
            while(blaze.IsTreeTraversalActive && UnityEngine.Time.realtimeSinceStartup<until)yield return null;
            // Following is switched off so that MountainReviewRoute alone sets Blaze's position.
            blaze.GetComponent<FollowMyLeader>().enabled=false;
            // Each of these actions must be refused at this point, and no first-volcano-trip
            // memory may exist yet.
            Require(!owner.TryReadMountainWarnings() &&
                !owner.TryChooseMountainRest(HavenMountainRest.ShadedMeadow) &&
                !owner.State.HasMemory(HavenMemoryKind.FirstVolcanoTrip),
                "Haven invitation cannot invent mountain arrival, warnings, choice or memory");
            var sites = UnityEngine.Resources.Load<HavenWarmMountainSites>("HavenWarmMountainSites");
            Require(sites != null && sites.IsValid, "Unity-authored routes and original warning artwork load");
            // The player is made kinematic before teleporting to the first point of the route with
            // no rest chosen, so physics does not act on the player during the streaming wait.
            body.isKinematic=true; Move(player,sites.Route(HavenMountainRest.None)[0]);
            // Places the camera 6 units above the player.
            UnityEngine.Camera.main.transform.position = player.position+UnityEngine.Vector3.up*6;
            // Polls for up to 30 real seconds for the Emberreach scene. The loop can end on
            // timeout, so the Require below confirms that the scene actually loaded.
            until=UnityEngine.Time.realtimeSinceStartup+30;
            while(!UnityEngine.SceneManagement.SceneManager.GetSceneByName("Emberreach").isLoaded &&
                UnityEngine.Time.realtimeSinceStartup<until) yield return null;
            Require(UnityEngine.SceneManagement.SceneManager.GetSceneByName("Emberreach").isLoaded,
                "canonical streamer loads the actual mountain detail for the controlled landing");
            body.isKinematic=false;
            // Unity runs the yielded enumerator to its end before this coroutine continues.
            yield return MountainReviewRoute(sites.Route(HavenMountainRest.None),player,blaze);
            Require(owner.State.WarmMountain.LearnedApproach && !owner.State.WarmMountain.ReadWarnings,
                "actual supported shared route receipts stop before reading warnings");
            // GameObject.Find matches the exact object name, including the middle dot, and finds
            // only active objects.
            Require(UnityEngine.GameObject.Find("Outer path warnings · read together with Blaze")!=null,
                "the original warning sign is present in the streamed world");
            // Movement is off while the camera is posed and the capture runs, and it is switched
            // back on afterwards.
            motion.enabled=false;
            // Puts the camera at an offset of (-7, 4, -6) from the warning point and aims it 1.2
            // units above the sign.
            UnityEngine.Camera.main.transform.position=sites.WarningPoint+new UnityEngine.Vector3(-7,4,-6);
            UnityEngine.Camera.main.transform.LookAt(sites.WarningSignPoint+UnityEngine.Vector3.up*1.2f);
            yield return Capture("Mountain-warning-board");
            motion.enabled=true;
            // Choosing a rest before the warnings are read must be refused.
            Require(!owner.TryChooseMountainRest(HavenMountainRest.RockTerrace),
                "arrival at the sign cannot substitute for reading it");
            Require(owner.TryReadMountainWarnings() && owner.IsWarmMountainParticipant(blaze),
                "reading reserves Blaze's existing journey activity without losing membership");
            // GetTravellingDragonettes is reached by reflection and cast to an array, which must
            // hold exactly one dragonette.
            Require(((DradeRa.Creatures.Dragonettes.DragonetteRecoveryController[])typeof(
                DradeRa.UI.DradeRaplayHud).GetMethod("GetTravellingDragonettes",Private).Invoke(hud,null)).Length==1,
                "the production companion HUD retains Blaze while the warning-reading lease owns her");
            // With the calendar open for 8.5 real seconds, the reading must still be active and
            // must not yet be saved.
            hud.SetCalendarOpen(true);
            yield return new UnityEngine.WaitForSecondsRealtime(8.5f);
            Require(owner.IsReadingMountainWarnings && !owner.State.WarmMountain.ReadWarnings,
                "paused calendar time cannot complete the shared reading");
            hud.SetCalendarOpen(false);
            // Moves the player 20 units forward of the warning point. Two frames then pass so the
            // owner can notice the departure before the check.
            Move(player,sites.WarningPoint+UnityEngine.Vector3.forward*20);
            yield return null;
            yield return null;
            Require(!owner.IsReadingMountainWarnings && !owner.State.WarmMountain.ReadWarnings && blaze.IsFollowingPlayer &&
                party.State.Contains(HavenFriend.Blaze),
                "physical departure cancels the owned reading and restores the same invitation without credit");
            // A one-point route brings the player and Blaze back to the warning point.
            yield return MountainReviewRoute(new[]{sites.WarningPoint},player,blaze);
            Require(owner.TryReadMountainWarnings(),"the supported shared warning reading can resume");
            // Waits up to 12 real seconds for the reading to finish. The Require below catches a
            // timeout.
            until=UnityEngine.Time.realtimeSinceStartup+12;
            while(owner.IsReadingMountainWarnings && UnityEngine.Time.realtimeSinceStartup<until) yield return null;
            Require(owner.State.WarmMountain.ReadWarnings && !owner.State.WarmMountain.Completed,
                "eight real unpaused shared seconds save warnings but no rest");
            Require(owner.TryChooseMountainRest(HavenMountainRest.ShadedMeadow) &&
                !owner.State.HasMemory(HavenMemoryKind.FirstVolcanoTrip),
                "choosing the shaded meadow awards no invented shared visit");
            yield return MountainReviewRoute(sites.Route(HavenMountainRest.ShadedMeadow),player,blaze);
            // RestCompany must equal exactly 65, and the mission must be both satisfied and marked
            // complete in the timeline.
            Require(owner.State.WarmMountain.Completed && HavenIslandMissions.Satisfied("haven-warm-mountain",owner.State) &&
                owner.State.WarmMountain.RestCompany==65 &&
                DradeRa.Missions.MissionTimelineController.IsComplete("haven-warm-mountain"),
                "actual sequential supported company reaches the chosen rest and saves matching memory and journal completion");
            // The completion page must be open with time paused. This is why MountainReviewRoute
            // breaks out before its timeScale check once the outing has completed.
            Require(DradeRa.Missions.MissionTimelineController.IsModalOpen && UnityEngine.Time.timeScale==0,
                "the actual completion page pauses the completed outing");
            // Accepts and closes the completion page through the same reflected methods used for
            // the offer page.
            typeof(DradeRa.Missions.MissionTimelineController).GetMethod("PrimaryAction",Private).Invoke(timeline,null);
            typeof(DradeRa.Missions.MissionTimelineController).GetMethod("Hide",Private).Invoke(timeline,null);
            // Takes a snapshot of the saved occasions state before reconfiguring, to compare with
            // a later load.
            var completed=global::DradeRaSave.LoadHavenOccasionsState();
            // Configures the owner again with the active day-night controller, then waits one
            // frame before checking.
            owner.Configure(DradeRa.Atmosphere.FantasyDayNightController.Active);
            yield return null;
            // After the reload, the outing must stay completed, a second rest choice must be
            // refused, and the loaded save must still equal the snapshot under ==.
            Require(owner.State.WarmMountain.Completed && !owner.TryChooseMountainRest(HavenMountainRest.RockTerrace) &&
                global::DradeRaSave.LoadHavenOccasionsState()==completed,
                "owner reload preserves once-only mountain receipts without repeating the outing");
            // The audio listener volume must be exactly 0.
            Require(UnityEngine.AudioListener.volume==0,"mountain review stays muted and isolated");
            yield return Capture("Mountain-chosen-rest");
        }
        /// <summary>
        /// For each stop, moves the player 0.04 above the point and moves Blaze onto ground found 2
        /// units to the right, with a tolerance of 0.35, then waits 0.2 real seconds. For example,
        /// in a three-point route where completion happens at the second stop, the coroutine breaks
        /// there and never visits the third.
        /// </summary>
        private System.Collections.IEnumerator MountainReviewRoute(UnityEngine.Vector3[] points,
            UnityEngine.Transform player,DradeRa.Creatures.Dragonettes.DragonetteRecoveryController blaze)
        {
            foreach(var stop in points)
            {
                UnityEngine.Vector3 companion;
                Move(player,stop+UnityEngine.Vector3.up*.04f);
                Require(blaze.TryGetActivityGround(stop+UnityEngine.Vector3.right*2,out companion,.35f),
                    "Blaze has actual support beside the measured route stop");
                Move(blaze.transform,companion);
                yield return new UnityEngine.WaitForSecondsRealtime(.2f);
                // The break comes before the timeScale check because the completion page pauses
                // time, which would make that check fail.
                if(HavenOccasionController.Active.State.WarmMountain.Completed)yield break;
                Require(UnityEngine.Time.timeScale>0,"route review has no unexpected paused mission page");
            }
        }
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so each run gets its own save scope.
        /// </summary>
        private static string CreateReviewSaveScope()
        {
            return "HavenOccasionsReview." + System.Guid.NewGuid().ToString("N");
        }
        /// <summary>
        /// Runs before the first scene loads, so the save seeding below happens before any game
        /// code reads progress.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.BeforeSceneLoad)] private static void Bootstrap()
        {
            var args = System.Environment.GetCommandLineArgs();
            // When the review flag is absent, the method returns at once and nothing is changed.
            // Otherwise the argument that follows the flag is the output path.
            var i = System.Array.IndexOf(args, Flag); if (i<0)return;
            reviewSaveScope = CreateReviewSaveScope();
            // Isolation starts before validation and before every save write in this method.
            global::DradeRaSave.BeginIsolatedContractTest(reviewSaveScope);
            // A flag given as the last argument has no path after it, so the run is rejected.
            string error=i+1<args.Length?null:"Occasions review output required.";
            // Later failing checks overwrite error, so only the message of the last failing check
            // is logged. V46 scopes are accepted only when running in the Editor.
            if(System.Linq.Enumerable.Any(args,a=>a=="-cloudfernV46ViewsOnly"||a=="-cloudfernV46TraversalOnly"||a=="-cloudfernV46ShoreOnly") && !UnityEngine.Application.isEditor)
                error="V46 staged candidate review requires Editor; native integration is not yet installed.";
            // Any argument that starts with -cloudfern requires CloudfernFoundationFlag to be
            // present as well.
            if(System.Linq.Enumerable.Any(args,a=>a.StartsWith("-cloudfern",System.StringComparison.Ordinal)) &&
                !System.Linq.Enumerable.Contains(args,CloudfernFoundationFlag))
                error="Cloudfern review scopes require -cloudfernFoundationOnly.";
            if(System.Linq.Enumerable.Any(args,a=>a.StartsWith("-lagoonveil",System.StringComparison.Ordinal)) &&
                !System.Linq.Enumerable.Contains(args,LagoonveilFlag))
                error="Lagoonveil review scopes require -lagoonveilOnly.";
            // The voyage check is an else-if branch, so it runs only when the general Bamboohush
            // check has passed. Arguments starting with -bamboohushVoyage also start with
            // -bamboohush, so they need BamboohushFlag too.
            if(System.Linq.Enumerable.Any(args,a=>a.StartsWith("-bamboohush",System.StringComparison.Ordinal)) &&
                !System.Linq.Enumerable.Contains(args,BamboohushFlag))
                error="Bamboohush review scopes require -bamboohushOnly; incomplete flags cannot select the general fixture.";
            else if(System.Linq.Enumerable.Any(args,a=>a.StartsWith("-bamboohushVoyage",System.StringComparison.Ordinal)) &&
                !System.Linq.Enumerable.Contains(args,BamboohushVoyageFlag))
                error="Bamboohush voyage scopes require -bamboohushVoyageOnly.";
            // Each of these checks tests only the scope directly before it, so the whole chain
            // holds step by step. For example, loop with glide but without rest fails at the glide
            // check.
            if(System.Linq.Enumerable.Contains(args,"-cloudfernRockContactOnly") &&
               !System.Linq.Enumerable.Contains(args,"-cloudfernCollisionOnly"))
                error="Rock contact review requires the collision scope.";
            if(System.Linq.Enumerable.Contains(args,"-cloudfernRestMissionOnly") &&
               !System.Linq.Enumerable.Contains(args,"-cloudfernCrossingMissionOnly"))
                error="Rest review requires the actual preceding crossing scope.";
            if(System.Linq.Enumerable.Contains(args,"-cloudfernGlideMissionOnly") &&
               !System.Linq.Enumerable.Contains(args,"-cloudfernRestMissionOnly"))
                error="Glide review requires the actual preceding shared-rest scope.";
            if(System.Linq.Enumerable.Contains(args,"-cloudfernLoopMissionOnly") &&
               !System.Linq.Enumerable.Contains(args,"-cloudfernGlideMissionOnly"))
                error="Grounded loop review requires the actual preceding upper-glide scope.";
            // The perch scope must not be combined with any of the course mission scopes.
            if(System.Linq.Enumerable.Contains(args,CloudfernPerchFlag))
            {
                if(System.Linq.Enumerable.Any(args,a=>a=="-cloudfernCrossingMissionOnly"||a=="-cloudfernRestMissionOnly"||
                      a=="-cloudfernGlideMissionOnly"||a=="-cloudfernLoopMissionOnly"))
                    error="Perch review is an explicit isolated phase; do not combine it with the preceding actual-course scopes.";
            }
            // The welcome scope needs the foundation flag and must not appear with the home or
            // perch flags.
            if(System.Linq.Enumerable.Contains(args,CloudfernWelcomeFlag)
                && (!System.Linq.Enumerable.Contains(args,CloudfernFoundationFlag) ||
                    System.Linq.Enumerable.Contains(args,CloudfernHomeFlag) ||
                    System.Linq.Enumerable.Contains(args,CloudfernPerchFlag)))
            {
                    error="Welcome review requires its own explicit foundation phase.";
            }
            // The rest-only fixture is valid only together with the welcome flag.
            if(System.Linq.Enumerable.Contains(args,CloudfernWelcomeRestFlag) &&
                !System.Linq.Enumerable.Contains(args,CloudfernWelcomeFlag))
            {
                    error="Rest-only fixture requires the welcome review phase.";
            }
            // The practice scope needs both the home flag and the foundation flag.
            if(System.Linq.Enumerable.Contains(args,CloudfernHomePracticeFlag))
            {
                if(!System.Linq.Enumerable.Contains(args,CloudfernHomeFlag) ||
                   !System.Linq.Enumerable.Contains(args,CloudfernFoundationFlag))
                    error="Practice-only review requires the explicit Cloudfern home and foundation scope.";
            }
            // The home scope must not be combined with the perch flag or the course mission
            // scopes.
            if(System.Linq.Enumerable.Contains(args,CloudfernHomeFlag))
            {
                if(System.Linq.Enumerable.Any(args,a=>a==CloudfernPerchFlag||a=="-cloudfernCrossingMissionOnly"||
                      a=="-cloudfernRestMissionOnly"||a=="-cloudfernGlideMissionOnly"||a=="-cloudfernLoopMissionOnly"))
                    error="Home review is an explicit isolated phase; do not combine with preceding course/perch scopes.";
            }
            // A rejected run logs the error, quits with exit code 2 and returns before progress is
            // cleared or seeded, so no runner is created.
            if(error!=null)
            {
                UnityEngine.Debug.LogError("REVIEW_SCOPE_REJECTED isolated=True "+error);
                UnityEngine.Application.Quit(2);
                return;
            }
            // Clears known progress first, so only the seeding below decides the starting state.
            global::DradeRaSave.ClearKnownProgress();
            // These scopes begin with the first-family-empty-nests mission already marked
            // complete.
            if(System.Linq.Enumerable.Contains(args,"-cloudfernInvitationOnly") ||
                System.Linq.Enumerable.Contains(args,"-cloudfernArrivalOnly") ||
                System.Linq.Enumerable.Contains(args,"-cloudfernGuideMissionOnly") ||
                System.Linq.Enumerable.Contains(args,"-cloudfernCrossingMissionOnly") ||
                System.Linq.Enumerable.Contains(args,"-cloudfernV46ShoreOnly") ||
                System.Linq.Enumerable.Contains(args,"-cloudfernV46RiverOnly"))
                DradeRa.Persistence.SyncedPlayerPrefs.SetInt(global::DradeRaSave.Key(
                    "DradeRa.Mission.Complete.first-family-empty-nests"),1);
            // These scopes seed the three prior Gale lesson missions as complete and log which
            // fixture was applied.
            if(System.Linq.Enumerable.Contains(args,"-cloudfernCrossingMissionOnly") ||
                System.Linq.Enumerable.Contains(args,"-cloudfernArrivalOnly") ||
                System.Linq.Enumerable.Contains(args,"-cloudfernV46ShoreOnly") ||
                System.Linq.Enumerable.Contains(args,"-cloudfernV46RiverOnly") ||
                System.Linq.Enumerable.Contains(args,"-cloudfernGuideCourseOnly") ||
                System.Linq.Enumerable.Contains(args,"-cloudfernGuideMissionOnly"))
            {
                foreach(var galeId in new[]{"gale-first-flight","gale-fishing-friends","gale-young-friends"})
                    DradeRa.Persistence.SyncedPlayerPrefs.SetInt(global::DradeRaSave.Key(
                        "DradeRa.Mission.Complete."+galeId),1);
                UnityEngine.Debug.Log("CLOUDFERN_LESSON_FIXTURE priorGaleLessonsAndGrowth=True islandReceipts=False speedOverride=False");
            }
            // The second argument is 13 when TableGroundFlag is present and 40 otherwise.
            global::DradeRaSave.SaveWorldClock(0.5f, System.Linq.Enumerable.Contains(args,TableGroundFlag)?13:40, true);
            // CommunityTraditionsFlag meets both this condition and the next one, so it marks
            // activities 19 and 16.
            if(System.Linq.Enumerable.Contains(args,CommunityTraditionsFlag) ||
               System.Linq.Enumerable.Contains(args,PersonalTraditionFlag) ||
               System.Linq.Enumerable.Contains(args,FernCareFlag)||System.Linq.Enumerable.Contains(args,FernPicnicFlag))
                global::DradeRaSave.MarkCanonicalActivity(19);
            if(System.Linq.Enumerable.Contains(args,TableGroundFlag)||
               System.Linq.Enumerable.Contains(args,CommunityTraditionsFlag))
                global::DradeRaSave.MarkCanonicalActivity(16);
            // Each mission is marked complete unless a selected flag keeps it open. Every clause
            // reads "flag absent, or mission outside that flag's set", and all clauses must hold.
            // With only WarmMountainFlag present, haven-warm-mountain fails its clause and stays
            // open, while every other mission is marked complete. With CloudfernFoundationFlag
            // present, the first clause is false, so no mission is marked here. Since && binds
            // tighter than ||, the Bamboohush and Lagoonveil clause reads as "neither flag
            // present, or the mission is not an island expedition mission".
            foreach (var mission in UnityEngine.Resources.LoadAll<DradeRa.Missions.MissionDefinition>("Missions"))
            {
                if((!System.Linq.Enumerable.Contains(args,CloudfernFoundationFlag) &&
                   (!System.Linq.Enumerable.Contains(args,BamboohushFlag) &&
                    !System.Linq.Enumerable.Contains(args,LagoonveilFlag) ||
                    !IslandExpeditionMissions.Contains(mission.MissionId))) &&
                    (!System.Linq.Enumerable.Contains(args,PersonalTraditionFlag) && !System.Linq.Enumerable.Contains(args,MountainMarkerFlag) && !System.Linq.Enumerable.Contains(args,VolcanoKeepsakeFlag) ||
                        !HavenIslandMissions.Contains(mission.MissionId) && !HavenBirthdayMissions.Contains(mission.MissionId)) &&
                   (!System.Linq.Enumerable.Contains(args,WarmMountainFlag) ||
                    mission.MissionId != "haven-warm-mountain") &&
                    (!System.Linq.Enumerable.Contains(args,FernCareFlag)&&!System.Linq.Enumerable.Contains(args,FernPicnicFlag)||mission.MissionId!="haven-fern-deserves-day-out")&&
                    (!System.Linq.Enumerable.Contains(args,CommunityTraditionsFlag) && !System.Linq.Enumerable.Contains(args,FamilyGiftFlag) && !System.Linq.Enumerable.Contains(args,IslandPicnicFlag) && !System.Linq.Enumerable.Contains(args,IslandMeetingFlag) && !System.Linq.Enumerable.Contains(args,IslandRestorationFlag) ||
                    !HavenIslandMissions.Contains(mission.MissionId) && !HavenBirthdayMissions.Contains(mission.MissionId) &&
                    mission.MissionId != "moonlight-communal-camp" && mission.MissionId != "haven-first-night-away") &&
                    (!System.Linq.Enumerable.Contains(args,ViewpointFlag) ||
                    mission.MissionId != "haven-gales-kind-of-birthday")&&
                   (!System.Linq.Enumerable.Contains(args,GatheringFlag) ||
                    mission.MissionId != "moonlight-communal-camp"&&mission.MissionId != "haven-first-night-away")&&
                   (!System.Linq.Enumerable.Contains(args,GiftDisplaysFlag) ||
                    mission.MissionId != "haven-made-for-someone") &&
                    (!System.Linq.Enumerable.Contains(args,JourneyChoicesFlag) ||
                    mission.MissionId != "haven-whos-coming"&&mission.MissionId != "haven-what-the-tide-leaves"&&mission.MissionId != "haven-flowers-that-hear-the-wind"&& mission.MissionId != "moonlight-communal-camp" && mission.MissionId != "haven-first-night-away") &&
                    (!System.Linq.Enumerable.Contains(args,FlowersFlag) ||
                    mission.MissionId != "haven-flowers-that-hear-the-wind"&&mission.MissionId != "haven-what-the-tide-leaves"&&mission.MissionId != "moonlight-communal-camp"&& mission.MissionId != "haven-first-night-away") &&
                    (!System.Linq.Enumerable.Contains(args,ShoreFlag) || mission.MissionId != "haven-what-the-tide-leaves" && mission.MissionId != "moonlight-communal-camp" && mission.MissionId != "haven-first-night-away") &&
                    (!System.Linq.Enumerable.Contains(args,BirthdayFlag) ||!HavenBirthdayMissions.Contains(mission.MissionId) && mission.MissionId != "moonlight-communal-camp" && mission.MissionId != "haven-first-night-away"))
                    DradeRa.Persistence.SyncedPlayerPrefs.SetInt(global::DradeRaSave.Key("DradeRa.Mission.Complete." + mission.MissionId), 1);
            }
            // The marker and keepsake scopes start from a saved state in which the invitation was
            // asked at 39 and the approach was learned with 40 and 65. The keepsake scope also
            // collects three driftwood. The state is saved as JSON.
            if(System.Linq.Enumerable.Contains(args,MountainMarkerFlag) || System.Linq.Enumerable.Contains(args,VolcanoKeepsakeFlag))
            {
                var prior=HavenOccasionsState.Create();prior.WarmMountain.Ask(39);prior.WarmMountain.LearnApproach(40,65);
                if(System.Linq.Enumerable.Contains(args,VolcanoKeepsakeFlag))
                    for(int material=0;material<3;++material) prior.Workshop.Collect(HavenGiftMaterial.Driftwood);
                global::DradeRaSave.SaveHavenOccasionsState(prior.ToJson());
            }
            if(System.Linq.Enumerable.Contains(args,CloudfernWelcomeFlag))
                SeedCloudfernWelcomePrerequisites();
            if(System.Linq.Enumerable.Contains(args,CloudfernHomeFlag))
                SeedCloudfernHomePrerequisites();
            if(System.Linq.Enumerable.Contains(args,CloudfernPerchFlag))
                SeedCloudfernPerchPrerequisites();
            // Indices 0 to 6 are marked resident and hatched, while the arrival feed count is set
            // only for indices 1 to 6.
            for (int c = 0; c < 7; ++c)
            {
                DradeRa.Persistence.SyncedPlayerPrefs.SetInt(global::DradeRaSave.DragonetteResidentKeyPrefix + c, 1);
                DradeRa.Persistence.SyncedPlayerPrefs.SetInt(global::DradeRaSave.DragonetteHatchedKeyPrefix + c, 1);
                if(c>0)DradeRa.Persistence.SyncedPlayerPrefs.SetInt(global::DradeRaSave.Key("DradeRa.Dragonette.ArrivalFeedCount."+c),1);
            }
            if(System.Linq.Enumerable.Contains(args,CloudfernWelcomeFlag) ||
                System.Linq.Enumerable.Contains(args,CloudfernHomeFlag) ||
                System.Linq.Enumerable.Contains(args,CloudfernPerchFlag) ||
                System.Linq.Enumerable.Contains(args,ThankYouFlightFlag) ||
                System.Linq.Enumerable.Contains(args,ViewpointFlag) ||
                System.Linq.Enumerable.Contains(args,"-cloudfernGuideCourseOnly") ||
                System.Linq.Enumerable.Contains(args,"-cloudfernGuideMissionOnly") ||
                System.Linq.Enumerable.Contains(args,"-cloudfernCrossingMissionOnly"))
                DradeRa.Persistence.SyncedPlayerPrefs.SetInt(global::DradeRaSave.GaleYoungKey,1);
            if(System.Linq.Enumerable.Contains(args,FamilyGiftFlag))
                DradeRa.Persistence.SyncedPlayerPrefs.SetInt(global::DradeRaSave.GaleNestDeliveredKey,1);
            // The runner is kept across scene loads, because the single-mode LoadSceneAsync in
            // RunWarmMountain would otherwise destroy it along with its coroutine.
            var runner=new UnityEngine.GameObject("Haven Occasions Review"); UnityEngine.Object.DontDestroyOnLoad(runner);
            // A relative output path is resolved against the process's current directory.
            runner.AddComponent<HavenOccasionsReview>().output = System.IO.Path.GetFullPath(args[i+1]);
        }
    }
}
