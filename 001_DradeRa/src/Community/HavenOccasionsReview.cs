/*
 * Runs scripted review play-throughs in the shipping scene "CartoonDargonVerySmall". Each one
 * drives the real mission timeline, HUD and Haven occasion controllers, and checks every expected
 * outcome with a Require call. RunBirthdayConversations takes two belonging missions from journal
 * offer to completion, then reloads the scene to confirm the saved choices survive.
 * RunCommunityTraditions first runs that whole birthday coroutine, reloads, and goes on to a real
 * celebration, a cooked supper and a first tradition choice. The shared helpers place residents,
 * settle the player on supported ground, run the supper and close journal pages; they rely on the
 * player being tagged "Player" and carrying a WowDragonController.
 */
using System.Linq;

namespace DradeRa.Community {

    public sealed partial class HavenOccasionsReview : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// The public flag names the whole review. Each private flag string below names one
        /// narrower scenario within it.
        /// </summary>
        public const string Flag = "-havenOccasionsReview";
        private const string BirthdayFlag = "-havenBirthdayConversationsOnly";
        private const string GiftDisplaysFlag = "-havenGiftDisplaysOnly";
        private const string JourneyChoicesFlag = "-havenGiftJourneyChoicesOnly";
        private const string ShoreFlag = "-havenShoreFindsOnly";
        private const string IslandRestorationFlag = "-havenIslandRestorationOnly";
        private const string FernCareFlag = "-havenFernCareOnly";
        private const string VolcanoKeepsakeFlag = "-havenVolcanoKeepsakeOnly";
        private const string WarmMountainFlag = "-havenWarmMountainOnly";
        private const string PersonalTraditionFlag = "-havenPersonalTraditionOnly";
        private const string CommunityTraditionsFlag = "-havenCommunityTraditionsOnly";
        private const string FamilyGiftFlag = "-havenFamilyGiftOnly";
        private const string IslandPicnicFlag = "-havenIslandPicnicOnly";
        private const string FernPicnicFlag = "-havenFernPicnicOnly";
        private const string GatheringFlag = "-havenGaleGatheringOnly";
        private const string ThankYouFlightFlag = "-havenGaleThankYouFlightOnly";
        private const string ViewpointFlag = "-havenGaleViewpointOnly";
        private const string FlowersFlag = "-havenWindFlowersOnly";
        private const string MountainMarkerFlag = "-havenMountainMarkerOnly";
        private const string IslandMeetingFlag = "-havenIslandMeetingOnly";
        private const string TableGroundFlag = "-havenTableGroundOnly";
        private const float MeasuredTableUndersideY = 11.395f;
        private int mountainWalkingSamples;
        private UnityEngine.Collider[] mountainWalkingHazards;
        private string[] mountainActorNames;
        private string mountainRelocation;
        private float mountainNextWalkingTrace;
        private static string reviewSaveScope;
        private const string BamboohushFlag = "-bamboohushOnly";
        private DradeRa.Water.MarineAbsorptionRegion marineReviewRegion;
        private UnityEngine.GameObject temporaryMarineReview;
        private object originalOceanFog;
        private string originalOceanFogJson;
        private float originalMarineCount;
        private const string BamboohushVoyageFlag = "-bamboohushVoyageOnly";
        private const string BamboohushLandingFlag = "-bamboohushVoyageLandingOnly";
        private const string BamboohushHomecomingFlag = "-bamboohushVoyageHomecomingOnly";
        private UnityEngine.Transform voyagePlayer;
        private global::WowDragonController voyageMovement;
        private DradeRa.Creatures.Dragonettes.DragonetteRecoveryController[] voyageFriends;
        private global::FollowMyLeader[] voyageFollowers;
        private int[] voyageRecoveryRevisions;
        private UnityEngine.Vector3[] voyagePrevious;
        private bool[] voyageSawSwimming;
        private int voyageSteps;
        private float voyageNextTrace;
        private float voyagePreviousPhysicsTime;
        private string lagoonObservedRouteSteps;
        private const string CloudfernFoundationFlag = "-cloudfernFoundationOnly";
        private bool cloudfernGlideLanding;
        private const string CloudfernHomeFlag = "-cloudfernHomeMissionOnly";
        private const string CloudfernHomePracticeFlag = "-cloudfernHomePracticeOnly";
        private const string CloudfernPerchFlag = "-cloudfernPerchMissionOnly";
        private int cloudfernWalkingSamples;
        private float cloudfernNextTrace;
        private UnityEngine.Collider cloudfernTraceGround;
        private const string CloudfernWelcomeFlag = "-cloudfernWelcomeMissionOnly";
        private const string CloudfernWelcomeRestFlag = "-cloudfernWelcomeRestOnly";
        private const string LagoonveilFlag = "-lagoonveilOnly";
        private const string LagoonveilViewsFlag = "-lagoonveilViewsOnly";
        private UnityEngine.Vector3[] lagoonOceanPath;
        private LagoonveilRouteProgress nookContactProbe;
        private string nookContactScope;
        private int nookContactDay;
        private string nookContactFailure;

        /// <summary>
        /// Coroutine for the birthday stories. It needs the clock, occasion owner, timeline and HUD
        /// all present, and it needs the owner to own the current save, before any mission step
        /// runs.
        /// </summary>
        private System.Collections.IEnumerator RunBirthdayConversations()
        {
            // WaitForSecondsRealtime counts unscaled time, so the settle delay after loading still
            // elapses even when timeScale is zero.
            yield return UnityEngine.SceneManagement.SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
            yield return new UnityEngine.WaitForSecondsRealtime(3f);
            var clock = DradeRa.Atmosphere.FantasyDayNightController.Active;
            var owner = HavenOccasionController.Active;
            var timeline = UnityEngine.Object.FindFirstObjectByType<DradeRa.Missions.MissionTimelineController>();
            var hud = UnityEngine.Object.FindFirstObjectByType<DradeRa.UI.DradeRaplayHud>();
            Require(clock != null && owner != null && timeline != null && hud != null && owner.OwnsCurrentSave,
                "birthday story uses canonical owners in the shipping scene");
            // Invokes the timeline's Hide method through reflection so that no journal page is
            // showing before missions are offered.
            typeof(DradeRa.Missions.MissionTimelineController).GetMethod("Hide",
                Private).Invoke(timeline, null);

            // The review focuses only on Haven conversation. Keep the player still and uninterrupted
            // so travel between the two residents cannot manufacture an elder quest or adventure objective.
            UnityEngine.Time.timeScale = 1f;
            // Every social activity controller in the scene gets false as its first argument.
            // Paired with the player lock below, this keeps residents where the review places
            // them.
            foreach (var social in UnityEngine.Object.FindObjectsByType<
                         DradeRa.Creatures.Dragonettes.DragonetteSocialActivityController>(
                         UnityEngine.FindObjectsSortMode.None))
                social.ConfigureAutomation(false, 30f, 0.4f, 12f, 10f);
            // Turns off every WowDragonController on the player, not just the first one.
            var player = UnityEngine.GameObject.FindGameObjectWithTag("Player").transform;
            foreach (var controller in player.GetComponents<global::WowDragonController>())
                controller.enabled = false;
            var body = player.GetComponent<UnityEngine.Rigidbody>();
            // A kinematic body is not moved by physics, so later teleports of the player stay
            // where they are put.
            if (body != null) body.isKinematic = true;

            // Precondition: the birthday mission must be unlocked while both camp missions are
            // still incomplete. This shows that the birthday path does not depend on camp
            // progress.
            Require(!DradeRa.Missions.MissionTimelineController.IsComplete(
                        "moonlight-communal-camp") &&
                    !DradeRa.Missions.MissionTimelineController.IsComplete(
                        "haven-first-night-away") &&
                    DradeRa.Missions.MissionTimelineController.IsMissionUnlocked(
                        "haven-something-worth-celebrating"),
                "birthday opening is available while camp construction and overnight remain incomplete");
            // Offering and then invoking PrimaryAction accepts the mission the same way the
            // journal's main button would, before any conversation happens.
            Require(timeline.OfferMission("haven-something-worth-celebrating"),
                "real birthday journal briefing is available");
            typeof(DradeRa.Missions.MissionTimelineController).GetMethod("PrimaryAction",
                Private).Invoke(timeline, null);
            Require(DradeRa.Missions.MissionTimelineController.ActiveMissionId ==
                        "haven-something-worth-celebrating" &&
                    !HavenJourneyPartyController.HasActiveStory(),
                "tracked birthday invitation preserves leisure-party access");
            // CompleteMission must refuse at this point, because no conversation has happened and
            // no day has been chosen yet.
            Require(!timeline.CompleteMission("haven-something-worth-celebrating"),
                "journal rejects birthday completion without lived conversations and chosen day");
            UnityEngine.Transform targetTransform;
            string targetName;
            // The compass has to point at Fern's actual scene transform, not just a label. Its
            // display name must also contain "Fern".
            Require(DradeRa.Missions.MissionTimelineController.TryGetCompassTarget(
                        out targetTransform, out targetName) &&
                    targetTransform == owner.FindCommunityFriend(HavenFriend.Fern).transform &&
                    targetName.Contains("Fern"),
                "birthday compass starts at Fern");

            var hearth = UnityEngine.Object.FindFirstObjectByType<DradeRa.Missions.HavenHearthProject>();
            // The conversation spot is 5 units along +x from the legacy hearth. The ray starts 10
            // units above that spot and reaches 30 units down, so it covers from 10 above to 20
            // below. All layers are tested (~0) and triggers are ignored.
            var hearthBase = hearth.LegacyHearthTransform.position + UnityEngine.Vector3.right * 5f;
            UnityEngine.RaycastHit ground;
            if (UnityEngine.Physics.Raycast(hearthBase + UnityEngine.Vector3.up * 10f,
                    UnityEngine.Vector3.down, out ground, 30f, ~0,
                    UnityEngine.QueryTriggerInteraction.Ignore))
                hearthBase = ground.point + UnityEngine.Vector3.up * 0.005f;
            PrepareConversationFriend(owner, HavenFriend.Fern, player, hearthBase);
            // The false argument pairs with the reload check at the end, which reads Fern's
            // conversation as a belonging conversation.
            Require(owner.TryBirthdayConversation(HavenFriend.Fern, false),
                "nearby free Fern shares and saves her belonging conversation");
            Require(DradeRa.Missions.MissionTimelineController.TryGetCompassTarget(
                        out targetTransform, out targetName) &&
                    targetTransform == owner.FindCommunityFriend(HavenFriend.Gale).transform,
                "birthday compass advances from Fern to Gale");
            // Gale is placed 6 units along +z from Fern's spot. The player therefore ends up 2
            // units to Gale's +x side.
            PrepareConversationFriend(owner, HavenFriend.Gale, player,
                hearthBase + UnityEngine.Vector3.forward * 6f);
            Require(owner.TryBirthdayConversation(HavenFriend.Gale, false),
                "nearby Gale shares a chosen-day conversation");
            // Two conversations are not enough on their own; the mission also needs a date chosen
            // in Gale's state.
            Require(!HavenBirthdayMissions.Satisfied("haven-something-worth-celebrating",
                        owner.State),
                "two conversations do not manufacture a chosen birthday date");
            // The HUD's occasion fields are set through reflection so the capture shows Gale's
            // page scrolled to 680. The yield null in between lets one frame draw it.
            hud.SetCalendarOpen(true);
            typeof(DradeRa.UI.DradeRaplayHud).GetField("occasionsOpen", Private)
                .SetValue(hud, true);
            typeof(DradeRa.UI.DradeRaplayHud).GetField("occasionFriend", Private)
                .SetValue(hud, HavenFriend.Gale);
            typeof(DradeRa.UI.DradeRaplayHud).GetField("occasionScroll", Private)
                .SetValue(hud, new UnityEngine.Vector2(0f, 680f));
            yield return null;
            yield return Capture("Birthday-Conversation-Choices");
            var date = clock.CalendarDate;
            // Today's calendar date is recorded as Gale's WelcomeDay, using the clock's season
            // length.
            owner.State.ChooseDate(HavenFriend.Gale, HavenOccasionKind.WelcomeDay,
                date.Season, date.Day, date.TotalDays, clock.DaysPerSeason);
            // SaveChanges has to return true here. The mission check below depends on the saved
            // choice.
            Require(owner.SaveChanges(),
                "actual chosen welcome day persists without a forced birthday history");
            hud.SetCalendarOpen(false);
            // Two frames pass so the timeline can notice the saved state before completion is
            // checked.
            yield return null;
            yield return null;
            Require(DradeRa.Missions.MissionTimelineController.IsComplete(
                        "haven-something-worth-celebrating"),
                "accepted belonging mission completes from actual saved conversations and chosen day");
            typeof(DradeRa.Missions.MissionTimelineController).GetMethod("Hide",
                Private).Invoke(timeline, null);

            // The second mission is offered straight after the first completes, with the camp
            // missions still unfinished.
            Require(timeline.OfferMission("haven-secret-for-gale"),
                "secret-for-Gale journal follows calendar independently of camp");
            typeof(DradeRa.Missions.MissionTimelineController).GetMethod("PrimaryAction",
                Private).Invoke(timeline, null);
            // This call passes true. The reload check later reads the true-argument conversation
            // with Rosie as a gift conversation.
            Require(owner.TryBirthdayConversation(HavenFriend.Gale, true),
                "Gale shares an outing preference without receiving a fabricated gift");
            Require(!HavenBirthdayMissions.Satisfied("haven-secret-for-gale", owner.State),
                "Gale alone does not replace asking a friend");
            // Once Gale's preference is known, the compass suggests Tide.
            Require(DradeRa.Missions.MissionTimelineController.TryGetCompassTarget(
                        out targetTransform, out targetName) &&
                    targetTransform == owner.FindCommunityFriend(HavenFriend.Tide).transform,
                "secret compass suggests Tide after Gale's preference");
            // Rosie is used deliberately instead of the suggested Tide. She stands 6 units along
            // -z from the first spot, which shows that any other friend's idea completes the
            // secret.
            PrepareConversationFriend(owner, HavenFriend.Rosie, player,
                hearthBase + UnityEngine.Vector3.back * 6f);
            Require(owner.TryBirthdayConversation(HavenFriend.Rosie, true),
                "Rosie's alternative gift idea satisfies the suggested-Tide choice");
            yield return null;
            yield return null;
            // Completion must not produce a present or any Shell material.
            Require(DradeRa.Missions.MissionTimelineController.IsComplete(
                        "haven-secret-for-gale") &&
                    !owner.State.Workshop.HasPresent &&
                    owner.State.Workshop.MaterialCount(HavenGiftMaterial.Shell) == 0,
                "secret story completes without awarding materials, gift or annual celebration");

            // Permit the conversation-triggered autosave, then prove ordinary save/reload recovery.
            // The concurrent camp unlock must remain independent; this test never fabricates that event.
            typeof(DradeRa.Missions.MissionTimelineController).GetMethod("Hide",
                Private).Invoke(timeline, null);
            // The clock is saved before reloading so the day is carried over. After the reload,
            // owner is fetched again because the earlier reference belonged to the unloaded scene.
            global::DradeRaSave.SaveWorldClock(clock.NormalizedTime, date.TotalDays, true);
            yield return UnityEngine.SceneManagement.SceneManager.LoadSceneAsync(
                "CartoonDargonVerySmall");
            yield return new UnityEngine.WaitForSecondsRealtime(2f);
            owner = HavenOccasionController.Active;
            // After reload, Fern's belonging conversation, Rosie's gift conversation and Gale's
            // chosen date must all be present. Camp progress must still be incomplete.
            Require(owner.State.Workshop.HasBelongingConversation(HavenFriend.Fern) &&
                    owner.State.Workshop.HasGiftConversation(HavenFriend.Rosie) &&
                    owner.State.HasChosenDate(HavenFriend.Gale) &&
                    !DradeRa.Missions.MissionTimelineController.IsComplete(
                        "moonlight-communal-camp"),
                "scene reload preserves story choices while unrelated camp progression remains incomplete");
        }

        /// <summary>
        /// Makes a friend available for a conversation. Its recovery controller is disabled and its
        /// state field is overwritten with ResidentResting through reflection. The friend moves to
        /// the point and the player to 2 units along +x from it.
        /// </summary>
        private static void PrepareConversationFriend(
            HavenOccasionController owner, HavenFriend friend, UnityEngine.Transform player,
            UnityEngine.Vector3 point)
        {
            var recovery = owner.FindCommunityFriend(friend)
                .GetComponent<DradeRa.Creatures.Dragonettes.DragonetteRecoveryController>();
            // The controller is disabled first, so it is not running while its state is written
            // directly.
            recovery.enabled = false;
            typeof(DradeRa.Creatures.Dragonettes.DragonetteRecoveryController)
                .GetField("state", Private).SetValue(recovery,
                    DradeRa.Creatures.Dragonettes.DragonetteRecoveryState.ResidentResting);
            Move(recovery.transform, point);
            Move(player, point + UnityEngine.Vector3.right * 2f);
        }

        /// <summary>
        /// Coroutine for community traditions. Yielding the nested birthday coroutine runs it to
        /// the end, including its own reload, before the scene here is loaded again.
        /// </summary>
        private System.Collections.IEnumerator RunCommunityTraditions()
        {
            yield return RunBirthdayConversations();
            yield return UnityEngine.SceneManagement.SceneManager.LoadSceneAsync(
                "CartoonDargonVerySmall");
            yield return new UnityEngine.WaitForSecondsRealtime(3f);
            var owner = HavenOccasionController.Active;
            var clock = DradeRa.Atmosphere.FantasyDayNightController.Active;
            var hud = UnityEngine.Object.FindFirstObjectByType<DradeRa.UI.DradeRaplayHud>();
            var timeline = UnityEngine.Object.FindFirstObjectByType<
                DradeRa.Missions.MissionTimelineController>();
            var player = UnityEngine.GameObject.FindGameObjectWithTag("Player").transform;
            // Loads the HavenFamilyGiftSites asset from Resources; only its PlayerPoint is used
            // here.
            var sites = UnityEngine.Resources.Load<HavenFamilyGiftSites>("HavenFamilyGiftSites");
            typeof(DradeRa.Missions.MissionTimelineController).GetMethod("Hide",
                Private).Invoke(timeline, null);
            UnityEngine.Time.timeScale = 1f;
            foreach (var social in UnityEngine.Object.FindObjectsByType<
                         DradeRa.Creatures.Dragonettes.DragonetteSocialActivityController>(
                         UnityEngine.FindObjectsSortMode.None))
                social.ConfigureAutomation(false, 30f, 0.4f, 12f, 10f);

            // Baseline check: chosen dates alone must not unlock or choose a tradition.
            Require(!HavenIslandMissions.Unlocked("haven-our-own-traditions") &&
                    !owner.State.CommunityTraditions.Chosen,
                "dates alone do not unlock or choose a community tradition");
            // The player is settled on real ground at PlayerPoint before the friend is placed.
            yield return FamilyPlayerOnGround(sites.PlayerPoint);
            // Glimmer is placed at PlayerPoint + (2,0,0), and this call puts the player at
            // PlayerPoint + (4,0,0). The next line moves the player back to PlayerPoint, which
            // leaves them 2 units from Glimmer.
            PrepareConversationFriend(owner, HavenFriend.Glimmer, player,
                sites.PlayerPoint + UnityEngine.Vector3.right * 2f);
            Move(player, sites.PlayerPoint);
            var birthday = clock.CalendarDate;
            // Glimmer's birthday is set to today, so a celebration can start right away. The
            // result of this SaveChanges call is not checked.
            owner.State.ChooseDate(HavenFriend.Glimmer, HavenOccasionKind.Birthday,
                birthday.Season, birthday.Day, birthday.TotalDays, clock.DaysPerSeason);
            owner.SaveChanges();
            Require(owner.TryBeginQuietCelebration(HavenFriend.Glimmer),
                "nearby Glimmer begins a real earlier birthday celebration");
            // Waits up to 15 real seconds for the quiet company to end. If it runs out, the check
            // below still runs on whatever state was reached.
            float celebrationDeadline = UnityEngine.Time.realtimeSinceStartup + 15f;
            while (owner.IsSharingQuietCompany &&
                   UnityEngine.Time.realtimeSinceStartup < celebrationDeadline)
                yield return null;
            Require(owner.State.HasActualBirthday &&
                    HavenIslandMissions.Unlocked("haven-our-own-traditions"),
                "actual celebration opens traditions in parallel with the unfinished family gift");
            // The recalled text must not mention a camp night or a mountain trip, because neither
            // happened in this run.
            Require(!owner.CommunityTraditionsText.Contains("our night away") &&
                    !owner.CommunityTraditionsText.Contains("our warm mountain adventure"),
                "recalls do not invent camps or mountain journeys that never happened");
            Require(timeline.OfferMission("haven-our-own-traditions"),
                "normal journal offers our own traditions independently");
            typeof(DradeRa.Missions.MissionTimelineController).GetMethod("PrimaryAction",
                Private).Invoke(timeline, null);
            // Closes the accepted page and restores timeScale to 1, so the refusal checks below
            // run with the world moving.
            CloseFamilyReviewPage();
            // Neither journal completion nor a HavenMeal choice may succeed before an actual
            // shared supper.
            Require(!timeline.CompleteMission("haven-our-own-traditions") &&
                    !owner.TryChooseCommunityTradition(HavenCommunityTradition.HavenMeal),
                "acceptance and stored food cannot substitute for a shared supper");

            // The canonical hearth is an occupied circular table; walk to a detected ground point beside
            // its surface furnishing instead of approaching through the furnishing's horizontal collider.
            var table = owner.CommunityTraditionMealTarget;
            Require(table != null,
                "controlled prior hearth construction enables the real household dining service without recording this supper");
            // Tide's recovery controller is used only for its home-collider and activity-ground
            // queries while surveying.
            var tide = owner.FindCommunityFriend(HavenFriend.Tide)
                .GetComponent<DradeRa.Creatures.Dragonettes.DragonetteRecoveryController>();
            var approach = default(UnityEngine.Vector3);
            bool supported = false;
            if (table != null)
            {
                // Samples 24 points on a circle of radius 3.5 around the table, 15° apart. Sample
                // 0 is at +x, and sample 6 is at 90°, which is +z. The loop stops at the first
                // supported point.
                const int groundSamples = 24;
                for (int sample = 0; sample < groundSamples && !supported; ++sample)
                {
                    float angle = sample * UnityEngine.Mathf.PI * 2f / groundSamples;
                    var point = table.position + new UnityEngine.Vector3(
                        UnityEngine.Mathf.Cos(angle), 0f, UnityEngine.Mathf.Sin(angle)) * 3.5f;
                    // Only the first sample logs every downward hit, including whether each
                    // collider is a home structure. This shows what stands around the table.
                    if (sample == 0)
                    {
                        UnityEngine.Debug.Log("COMMUNITY_DINING_GROUND_DIAGNOSTIC table=" +
                                              table.position +
                                              " active=" + table.gameObject.activeInHierarchy +
                                              " hits=" + string.Join(";",
                            UnityEngine.Physics.RaycastAll(point + UnityEngine.Vector3.up * 20f,
                                UnityEngine.Vector3.down, 40f, ~0,
                                UnityEngine.QueryTriggerInteraction.Ignore)
                                .Select(h => h.collider.name + ":" +
                                             h.collider.GetType().Name + ":" + h.point +
                                             ":normal=" + h.normal + ":home=" +
                                             tide.IsHomeStructureCollider(h.collider))));
                    }
                    // Each ray starts 20 units above the sample and reaches 40 down. Only terrain
                    // colliders are kept, with a normal.y of at least 0.94 (within about 20° of
                    // flat) and a hit point at or above 10.4. Hits are taken nearest first, which
                    // means highest first.
                    foreach (var hit in UnityEngine.Physics.RaycastAll(
                                 point + UnityEngine.Vector3.up * 20f,
                                 UnityEngine.Vector3.down, 40f, ~0,
                                 UnityEngine.QueryTriggerInteraction.Ignore)
                                 .Where(h => h.collider is UnityEngine.TerrainCollider &&
                                             h.normal.y >= 0.94f && h.point.y >= 10.4f)
                                 .OrderBy(h => h.distance))
                    {
                        // Each attempt overwrites approach. The break makes sure the value that
                        // passed is the one kept. A missing table leaves supported false.
                        if (!tide.TryGetActivityGround(hit.point, out approach, 0.15f))
                            continue;
                        supported = true;
                        break;
                    }
                }
            }
            Require(supported,
                "the dining approach is surveyed on actual dry terrain, separate from furniture and roof surfaces");
            yield return FamilyPlayerOnGround(approach);
            // Tide and Rosie are the real guests, so the meal service must cook for and serve
            // both.
            yield return CommunityReviewSupper(owner, new[] { HavenFriend.Tide, HavenFriend.Rosie });

            var date = clock.CalendarDate;
            int day = date.TotalDays;
            int company = owner.State.CommunityTraditions.MealCompany;
            // MealDay has to equal today's total day count, so the receipt belongs to this supper
            // and not an earlier one.
            Require(company == 37 &&
                    owner.State.CommunityTraditions.MealDay == day,
                "actual finished supper records Midnight and the two real guests");

            // More than one present at the table is needed, so at least one guest must still be
            // there.
            Require(owner.PresentCommunityMealCompany > 1 && owner.CanOpenCommunityTraditionsChoices,
                "at least one meal guest is still at the table for our choice");
            // The reflected call returns the HUD's bool result. Opening the page must also set
            // timeScale to 0.
            Require((bool)typeof(DradeRa.UI.DradeRaplayHud).GetMethod(
                        "TryOpenCommunityTraditionsChoices", Private).Invoke(hud, null) &&
                        UnityEngine.Time.timeScale == 0f,
                "the real first-choice page pauses the world");
            // Snapshots the fish stock and the serialized state. Comparing whole JSON strings
            // catches any change at all made while the page is paused.
            int food = global::DradeRaSave.CookedFishInventory;
            var unchosen = owner.State.ToJson();
            yield return Capture("Community-traditions-first-choice");
            Require(!owner.TryChooseCommunityTradition(HavenCommunityTradition.HavenMeal) &&
                    owner.State.ToJson() == unchosen,
                "paused page cannot award a choice or occurrence");
            // The calendar is closed before choosing, because a choice made on the paused page is
            // refused.
            hud.SetCalendarOpen(false);

            Require(owner.TryChooseCommunityTradition(HavenCommunityTradition.HavenMeal),
                "actual same-day table company chooses one first tradition");
            // Exactly one tradition is established with a count of one. Only the HavenMeal memory
            // exists.
            Require(owner.State.CommunityTraditions.Chosen &&
                    owner.State.CommunityTraditions.EstablishedCount == 1 &&
                    owner.State.CommunityTraditions.Count(HavenCommunityTradition.HavenMeal) == 1 &&
                    owner.State.HasMemory(HavenMemoryKind.HavenMealTradition) &&
                    !owner.State.HasMemory(HavenMemoryKind.StoryNightTradition) &&
                    !owner.State.HasMemory(HavenMemoryKind.DawnBreakfastTradition),
                "one actual Haven supper completes the choice without inventing future outings");
            // The fish stock must equal the earlier snapshot, so completing the mission uses up no
            // meal.
            Require(DradeRa.Missions.MissionTimelineController.IsComplete(
                        "haven-our-own-traditions") &&
                    global::DradeRaSave.CookedFishInventory == food,
                "normal journal completes after one choice without charging another meal");
            CloseFamilyReviewPage();
            // This snapshot is the reference for every later no-change check, including the one
            // after reload.
            string completeJson = owner.State.ToJson();
            Require(!owner.TryChooseCommunityTradition(HavenCommunityTradition.StoryNight) &&
                    owner.State.ToJson() == completeJson,
                "first choice cannot be overwritten or repeated");

            // Haven allows repetition, while a journal invitation is transient selection/guidance only.
            Require(owner.TryPlanCommunityInvitation(HavenCommunityTradition.HavenMeal) &&
                    HavenOccasionController.TryGetCommunityInvitationCompassTarget(
                        out var invitationTarget, out var invitationLabel) &&
                    invitationTarget == table && invitationLabel.Contains("meal"),
                "later invitation guides the actual Haven table");
            // Planning leaves the serialized state and the food count exactly as they were.
            Require(owner.State.ToJson() == completeJson &&
                    global::DradeRaSave.CookedFishInventory == food,
                "planning spends no food and invents no additional occurrence");
            Require((bool)typeof(DradeRa.UI.DradeRaplayHud).GetMethod(
                        "TryOpenCommunityTraditionsChoices", Private).Invoke(hud, null),
                "ongoing invitation page remains available after journal completion");
            yield return Capture("Community-traditions-ongoing-invitations");
            hud.SetCalendarOpen(false);
            // Clearing the invitation has to release the compass target while leaving the stored
            // tradition alone.
            owner.ClearCommunityInvitation();
            Require(!HavenOccasionController.TryGetCommunityInvitationCompassTarget(
                        out _, out _),
                "leaving an invitation releases its compass without erasing traditions");

            // The clock is saved with the supper's day before reloading. The reloaded state must
            // match the snapshot exactly, with no invitation target.
            global::DradeRaSave.SaveWorldClock(clock.NormalizedTime, day, true);
            yield return UnityEngine.SceneManagement.SceneManager.LoadSceneAsync(
                "CartoonDargonVerySmall");
            yield return new UnityEngine.WaitForSecondsRealtime(3f);
            owner = HavenOccasionController.Active;
            Require(owner.State.ToJson() == completeJson &&
                    !HavenOccasionController.TryGetCommunityInvitationCompassTarget(
                        out _, out _),
                "scene reload retains the first tradition and actual company without transient guidance or duplicate memories");
        }

        /// <summary>
        /// Runs a real household supper for the given friends. It enables them, supplies one Guppy
        /// per guest (two for Tide and Rosie) and asks the meal service for today's meal. It then
        /// waits until the recorded MealDay changes.
        /// </summary>
        private System.Collections.IEnumerator CommunityReviewSupper(
            HavenOccasionController owner, HavenFriend[] friends)
        {
            var meals = UnityEngine.Object.FindFirstObjectByType<
                DradeRa.Missions.HavenHouseholdMealService>();
            var guests = friends.Select(friend => owner.FindCommunityFriend(friend)
                .GetComponent<DradeRa.Creatures.Dragonettes.DragonetteRecoveryController>())
                .ToArray();
            foreach (var guest in guests) guest.enabled = true;
            global::DradeRaSave.AddFishSpecies(global::FantasyFishSpecies.Guppy, guests.Length);
            // The MealDay from before the request is the baseline. A change to it is taken as the
            // sign that eating has finished.
            int priorMealDay = owner.State.CommunityTraditions.MealDay;
            Require(meals.RequestDailyMeal(
                        DradeRa.Atmosphere.FantasyDayNightController.Active.CalendarDate.TotalDays,
                        guests),
                "existing production meal service accepts supplied fish and actual guests");
            // Polls each frame for up to 180 real seconds. The Require after the loop fails if
            // MealDay never changed.
            float deadline = UnityEngine.Time.realtimeSinceStartup + 180f;
            while (owner.State.CommunityTraditions.MealDay == priorMealDay &&
                   UnityEngine.Time.realtimeSinceStartup < deadline)
                yield return null;
            Require(owner.State.CommunityTraditions.MealDay != priorMealDay,
                "actual cooking, serving and eating finish before the shared-meal receipt");
        }

        /// <summary>
        /// Points the main camera at a chosen target. In the editor it returns immediately and
        /// touches nothing.
        /// </summary>
        private static void FrameFamilyReview(
            UnityEngine.Vector3 position, UnityEngine.Vector3 target)
        {
            if (UnityEngine.Application.isEditor) return;
            var camera = UnityEngine.Camera.main;
            UnityEngine.GameObject.FindGameObjectWithTag("Player")
                .GetComponent<global::WowDragonController>().enabled = false;
            // Every MonoBehaviour on the camera is disabled except URP's per-camera data, which
            // holds the camera's render settings.
            foreach (var behaviour in camera.GetComponents<UnityEngine.MonoBehaviour>())
                if (behaviour is not UnityEngine.Rendering.Universal.UniversalAdditionalCameraData)
                    behaviour.enabled = false;
            // Unparenting with worldPositionStays true keeps the camera where it is in the world.
            // The fixed position and LookAt then apply without inherited motion.
            camera.transform.SetParent(null, true);
            camera.fieldOfView = 45f;
            camera.transform.position = position;
            camera.transform.LookAt(target);
        }

        /// <summary>
        /// Closes the journal and the calendar, then forces timeScale back to 1. This undoes the
        /// pause that the traditions page causes.
        /// </summary>
        private static void CloseFamilyReviewPage()
        {
            var timeline = UnityEngine.Object.FindFirstObjectByType<
                DradeRa.Missions.MissionTimelineController>();
            typeof(DradeRa.Missions.MissionTimelineController).GetMethod("Hide", Private)
                .Invoke(timeline, null);
            UnityEngine.Object.FindFirstObjectByType<
                DradeRa.UI.DradeRaplayHud>().SetCalendarOpen(false);
            UnityEngine.Time.timeScale = 1f;
        }

        /// <summary>
        /// Drops the player 0.1 above the point with physics and the controller turned on. It waits
        /// 1.5 real seconds and requires a grounded state that is neither flying nor swimming.
        /// After that it locks the player again and snaps them to the exact point.
        /// </summary>
        private System.Collections.IEnumerator FamilyPlayerOnGround(UnityEngine.Vector3 point)
        {
            var player = UnityEngine.GameObject.FindGameObjectWithTag("Player").transform;
            var motion = player.GetComponent<global::WowDragonController>();
            var body = player.GetComponent<UnityEngine.Rigidbody>();
            Move(player, point + UnityEngine.Vector3.up * 0.1f);
            if (body != null) body.isKinematic = false;
            motion.enabled = true;
            yield return new UnityEngine.WaitForSecondsRealtime(1.5f);
            Require(motion.IsOnGround && !motion.IsFlying && !motion.IsSwimming,
                "family scene uses real supported player ground physics");
            motion.enabled = false;
            if (body != null)
            {
                // The body is made kinematic with no interpolation, so the final placement is not
                // blended with its last simulated position.
                body.isKinematic = true;
                body.interpolation = UnityEngine.RigidbodyInterpolation.None;
            }
            Move(player, point);
        }
    }
}
