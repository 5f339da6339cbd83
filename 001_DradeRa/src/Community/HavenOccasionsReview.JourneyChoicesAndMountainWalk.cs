/*
 * Two coroutines run scripted end-to-end checks in the loaded shipping scene, and every
 * expectation goes through Require. RunJourneyChoices drives the community owner, the party owner
 * and the mission timeline through hearing friends' ideas, inviting and dismissing friends, and
 * choosing gift journeys. It then reloads the scene and swaps the saved record to confirm that the
 * choices persist. RunMountainWalkingParty builds a three-friend party, walks it along surveyed
 * mountain routes, and checks warning reading, rest choice, rest lighting and reload persistence.
 * ObserveMountainRecovery shares mountainActorNames and mountainRelocation with that coroutine and
 * is subscribed there, and OnDestroy removes it again.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using DradeRa.Atmosphere;
using DradeRa.Creatures.Dragonettes;
using DradeRa.Missions;
using DradeRa.Persistence;
using DradeRa.UI;

namespace DradeRa.Community
{
    public sealed partial class HavenOccasionsReview : MonoBehaviour
    {
        /// <summary>
        /// The scene is loaded fresh and given three seconds of unscaled time before the static
        /// Active instances are read, so every reference belongs to the newly loaded scene.
        /// WaitForSecondsRealtime still counts while timeScale is zero.
        /// </summary>
        System.Collections.IEnumerator RunJourneyChoices()
        {
            yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
            yield return new WaitForSecondsRealtime(3f);
            HavenOccasionController owner = HavenOccasionController.Active;
            HavenJourneyPartyController party = HavenJourneyPartyController.Active;
            FantasyDayNightController day = FantasyDayNightController.Active;
            MissionTimelineController timeline = Object.FindFirstObjectByType<MissionTimelineController>();
            // All four objects must exist, and both owners must own the current save, because
            // every later check reads or compares the saved state through them.
            Require(owner && party && day && timeline && owner.OwnsCurrentSave && party.OwnsCurrentSave,
                "gift journeys use the actual shipping scene and canonical save/party/clock owners");

            // Review control: participants stay and speak in the Haven instead of leaving to camp.
            foreach (DragonetteSocialActivityController s in Object.FindObjectsByType<DragonetteSocialActivityController>(
                         FindObjectsSortMode.None))
                s.ConfigureAutomation(false, 30f, 0.4f, 12f, 10f);

            // Every WowDragonController on the player is disabled and its Rigidbody made
            // kinematic, so the player stays wherever Move places it during the distance tests.
            Transform player = GameObject.FindGameObjectWithTag("Player").transform;
            foreach (WowDragonController m in player.GetComponents<WowDragonController>()) m.enabled = false;
            Rigidbody body = player.GetComponent<Rigidbody>();
            if (body) body.isKinematic = true;
            // Every proximity test offsets the player from this anchor. In the steps below, 30 or
            // 35 units to the right counts as too far and 2 units to the right counts as near.
            Vector3 home = owner.JourneyPlanningAnchor.position;
            Move(player, home);
            // The briefing is offered and then accepted through the panel's PrimaryAction, invoked
            // by reflection. After that, CompleteMission must still refuse, because no company or
            // destination has been chosen yet.
            Require(timeline.OfferMission("haven-whos-coming"),
                "real Who's Coming briefing is offered alongside unfinished camping");
            typeof(MissionTimelineController).GetMethod("PrimaryAction", Private).Invoke(timeline, null);
            Require(!timeline.CompleteMission("haven-whos-coming"),
                "the journal rejects invitations without a chosen company and destination");
            // After the panel is hidden, timeScale is forced back to 1 so the later waits and
            // movement run at normal speed whatever the panel did to it.
            typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(timeline, null);
            Time.timeScale = 1f;

            PrepareConversationFriend(owner, HavenFriend.Fern, player, home);
            // The same call is made twice, first with the player 30 units away and then 2 units
            // away. Only the near call may succeed and set KeeperOfferHeard.
            Move(player, home + Vector3.right * 30f);
            Require(!owner.TryDiscussGiftJourney(HavenFriend.Fern),
                "distant Fern cannot silently supply a keeper offer");
            Move(player, home + Vector3.right * 2f);
            Require(owner.TryDiscussGiftJourney(HavenFriend.Fern) &&
                    owner.State.Workshop.KeeperOfferHeard,
                "nearby Fern gives her offer through the existing resident activity lease");
            // Hearing an offer must leave the party empty and the shoreline destination
            // unavailable.
            Require(party.State.Companions.Count == 0 &&
                    !owner.CanChooseGiftJourney(HavenGiftJourneyDestination.HavenShoreline),
                "Fern's offer does not fabricate a party or destination");
            PrepareConversationFriend(owner, HavenFriend.Tide, player, home);
            Require(owner.TryDiscussGiftJourney(HavenFriend.Tide),
                "Tide shares a real shoreline idea before invitation");
            PrepareConversationFriend(owner, HavenFriend.Rosie, player, home);
            Require(owner.TryDiscussGiftJourney(HavenFriend.Rosie),
                "Rosie shares the alternative island flower idea");
            Move(player, home + Vector3.right * 2f);
            // TrySelectFromHud acts as a toggle. This first call adds Tide to the party, and the
            // later call on the same friend removes Tide again.
            DragonetteRecoveryController tide = owner.FindCommunityFriend(HavenFriend.Tide).GetComponent<DragonetteRecoveryController>();
            Require(tide.TrySelectFromHud() && party.State.Contains(HavenFriend.Tide),
                "actual TAB selection invites Tide into the canonical party");
            // Following is switched off on each newly invited friend so that it stays where the
            // check placed it.
            tide.GetComponent<FollowMyLeader>().enabled = false;
            // With only Tide invited, the shoreline can be chosen but the flower destination
            // cannot, since no friend tied to it is in the party.
            Require(owner.CanChooseGiftJourney(HavenGiftJourneyDestination.HavenShoreline) &&
                    !owner.CanChooseGiftJourney(HavenGiftJourneyDestination.PinewatchFlowers),
                "the chosen destination needs its actually invited guide");

            // The JSON snapshot lets the rejected choice be checked for writing nothing at all:
            // the state text must match exactly afterwards.
            string before = owner.State.ToJson();
            Move(player, home + Vector3.right * 35f);
            Require(!owner.TryChooseGiftJourney(HavenGiftJourneyDestination.HavenShoreline) &&
                    owner.State.ToJson() == before,
                "an absent party cannot be recorded as assembled at Haven");
            Move(player, home + Vector3.right * 2f);
            Require(owner.TryChooseGiftJourney(HavenGiftJourneyDestination.HavenShoreline),
                "actual nearby company explicitly chooses the shoreline outing");
            // The fixed value 33 is the company that FirstJourneyParty must hold after this first
            // choice. The two yielded frames let the mission completion settle before IsComplete
            // is read.
            int first = 33;
            yield return null; yield return null;
            Require(MissionTimelineController.IsComplete("haven-whos-coming") &&
                    owner.State.Workshop.FirstJourneyParty == first,
                "real choice completes the accepted journal and retains its first company");
            // Choosing a journey is only a plan, so no materials, discoveries, present or later
            // journal completions may appear from it.
            Require(!owner.State.Workshop.HasShoreOuting &&
                    !owner.State.Workshop.WindFlowersDiscovered &&
                    !owner.State.Workshop.HasPresent &&
                    !MissionTimelineController.IsComplete("haven-what-the-tide-leaves") &&
                    !MissionTimelineController.IsComplete("haven-flowers-that-hear-the-wind") &&
                    !MissionTimelineController.IsComplete("haven-first-night-away"),
                "choosing awards no materials, discovery, gift or camping completion");
            typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(timeline, null);
            Time.timeScale = 1f;

            PrepareConversationFriend(owner, HavenFriend.Glimmer, player, home);
            DragonetteRecoveryController glimmer =
                owner.FindCommunityFriend(HavenFriend.Glimmer).GetComponent<DragonetteRecoveryController>();
            // After Glimmer is invited, discussing a journey with an invited friend must keep the
            // invitation, leave the friend in ResidentFollowing and end any resident activity.
            Require(glimmer.TrySelectFromHud(), "another willing friend joins through the actual invitation API");
            glimmer.GetComponent<FollowMyLeader>().enabled = false;
            Require(owner.TryDiscussGiftJourney(HavenFriend.Glimmer) &&
                    party.State.Contains(HavenFriend.Glimmer) &&
                    glimmer.State == DragonetteRecoveryState.ResidentFollowing &&
                    !glimmer.IsPerformingResidentActivity,
                "an invited friend can share an idea and resume following without losing invitation");
            glimmer.GetComponent<FollowMyLeader>().enabled = false;

            PrepareConversationFriend(owner, HavenFriend.Rosie, player, home);
            DragonetteRecoveryController rosie = owner.FindCommunityFriend(HavenFriend.Rosie).GetComponent<DragonetteRecoveryController>();
            // Tide, Glimmer and Rosie now fill the party, so the count must be exactly 3.
            Require(rosie.TrySelectFromHud() && party.State.Companions.Count == 3,
                "the real three-companion limit includes Rosie");
            rosie.GetComponent<FollowMyLeader>().enabled = false;
            before = owner.State.ToJson();
            // Moving Rosie 30 units forward leaves the flower guide absent. The choice must fail
            // and leave the JSON unchanged, and then Rosie is moved back to the anchor.
            Move(rosie.transform, home + Vector3.forward * 30f);
            Require(!owner.TryChooseGiftJourney(HavenGiftJourneyDestination.PinewatchFlowers) &&
                    owner.State.ToJson() == before,
                "a missing invited guide blocks the choice without changing saved history");
            Move(rosie.transform, home);
            Require(owner.TryChooseGiftJourney(HavenGiftJourneyDestination.PinewatchFlowers),
                "a later actual party chooses the alternative destination");
            // Toggling Tide a second time removes Tide from today's party. The next check confirms
            // that FirstJourneyParty is not touched by this.
            Require(tide.TrySelectFromHud() && !party.State.Contains(HavenFriend.Tide),
                "individual dismissal changes today's invitations without erasing the first company");
            PrepareConversationFriend(owner, HavenFriend.Fern, player, home);
            DragonetteRecoveryController fern = owner.FindCommunityFriend(HavenFriend.Fern).GetComponent<DragonetteRecoveryController>();
            Require(fern.TrySelectFromHud() && party.State.Contains(HavenFriend.Fern),
                "Fern can voluntarily join after offering to stay home");
            fern.GetComponent<FollowMyLeader>().enabled = false;
            // The party is now Glimmer, Rosie and Fern. A repeat choice of the same destination is
            // accepted because the company changed, and an immediate identical repeat must be
            // rejected.
            Require(owner.TryChooseGiftJourney(HavenGiftJourneyDestination.PinewatchFlowers),
                "the changed company updates a repeat outing choice");
            // The expected latest company is read straight from the live participant mask rather
            // than fixed in advance.
            int latest = party.State.ParticipantMask;
            Require(owner.State.Workshop.FirstJourneyParty == first &&
                    owner.State.Workshop.LatestJourneyParty == latest &&
                    !owner.TryChooseGiftJourney(HavenGiftJourneyDestination.PinewatchFlowers),
                "repeat choices preserve first/latest company and reject an identical duplicate");

            // After the reload, both owners are fetched again because the earlier references came
            // from the unloaded scene instance.
            yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
            yield return new WaitForSecondsRealtime(3f);
            owner = HavenOccasionController.Active;
            party = HavenJourneyPartyController.Active;
            Require(owner.State.Workshop.FirstJourneyParty == first &&
                    owner.State.Workshop.LatestJourneyParty == latest &&
                    owner.State.Workshop.LatestJourneyDestination == HavenGiftJourneyDestination.PinewatchFlowers &&
                    party.State.ParticipantMask == latest,
                "actual scene reload restores chosen history and the separately saved real invitations");
            // The loop casts 0 through 3 to HavenGiftMaterial and requires a zero count for each.
            for (int i = 0; i < 4; i++)
                Require(owner.State.Workshop.MaterialCount((HavenGiftMaterial)i) == 0,
                    "planning and reload do not grant " + ((HavenGiftMaterial)i));
            // The saved JSON is copied with latestJourneyDestination changed from 2 to 99. The
            // inequality check proves the replacement actually matched text in the record.
            string validRecord = owner.State.ToJson();
            string key = DradeRaSave.HavenOccasionsStateKey;
            string unsupported = validRecord.Replace(
                "\"latestJourneyDestination\":2", "\"latestJourneyDestination\":99");
            Require(validRecord != unsupported, "unsupported journey fixture changes an actual saved destination");
            // The altered record is written to the save key and Configure reloads from it. The
            // owner must then give up ownership, refuse a new choice and leave the stored string
            // byte-for-byte unchanged.
            SyncedPlayerPrefs.SetString(key, unsupported);
            owner.Configure(FantasyDayNightController.Active);
            Require(!owner.OwnsCurrentSave &&
                    !owner.TryChooseGiftJourney(HavenGiftJourneyDestination.HavenShoreline) &&
                    SyncedPlayerPrefs.GetString(key, "") == unsupported,
                "unsupported journey history is preserved without an implicit repair or write");
            // Writing the original record back and configuring again must restore ownership and
            // the same latest company.
            SyncedPlayerPrefs.SetString(key, validRecord);
            owner.Configure(FantasyDayNightController.Active);
            Require(owner.OwnsCurrentSave && owner.State.Workshop.LatestJourneyParty == latest,
                "restoring a valid record restores the same chosen company");
        }

        /// <summary>
        /// The handler keeps a log message only when it starts with the follow-teleport tag and
        /// contains name='…' for one of the mountain actors. A later match overwrites an earlier
        /// one, so only the most recent is held.
        /// </summary>
        void ObserveMountainRecovery(string message, string stack, LogType kind)
        {
            if (message.StartsWith("DRAGONETTE_FOLLOW_TELEPORT") && System.Linq.Enumerable.Any(
                mountainActorNames, n => message.Contains("name='" + n + "'"))) mountainRelocation = message;
        }
        /// <summary>
        /// The handler is detached here because RunMountainWalkingParty subscribes it. Removing a
        /// delegate that was never added has no effect.
        /// </summary>
        void OnDestroy()
        {
            Application.logMessageReceived -= ObserveMountainRecovery;
        }

        System.Collections.IEnumerator RunMountainWalkingParty()
        {
            // After the fresh load, social automation is configured the same way as in the journey
            // run, and timeScale is reset before the owners are read.
            yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
            yield return new WaitForSecondsRealtime(2f);
            Time.timeScale = 1f;
            HavenOccasionController owner = HavenOccasionController.Active;
            HavenJourneyPartyController party = HavenJourneyPartyController.Active;
            DradeRaplayHud hud = Object.FindFirstObjectByType<DradeRaplayHud>();
            MissionTimelineController timeline = Object.FindFirstObjectByType<MissionTimelineController>();
            foreach (DragonetteSocialActivityController s in Object.FindObjectsByType<DragonetteSocialActivityController>(FindObjectsSortMode.None))
                s.ConfigureAutomation(false, 30f, 0.4f, 12f, 10f);
            Require(owner && owner.OwnsCurrentSave && party, "walking expedition uses the canonical community and party owners");
            // The mountain journal is offered and accepted through the panel, then the panel is
            // hidden before the party is built.
            Require(timeline.OfferMission("haven-warm-mountain"), "full party can accept the actual mountain journal invitation");
            typeof(MissionTimelineController).GetMethod("PrimaryAction", Private).Invoke(timeline, null);
            typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(timeline, null);
            Time.timeScale = 1f;

            Transform player = GameObject.FindGameObjectWithTag("Player").transform;
            WowDragonController motion = player.GetComponent<WowDragonController>();
            Rigidbody body = player.GetComponent<Rigidbody>();
            // The names and friends arrays share one order, so friends[0] is Blaze. Blaze's
            // controller also serves later as the ground probe for the lantern pools.
            HavenFriend[] names = { HavenFriend.Blaze, HavenFriend.Glimmer, HavenFriend.Tide };
            DragonetteRecoveryController[] friends = System.Linq.Enumerable
                .Select(names, f => owner.FindCommunityFriend(f).GetComponent<DragonetteRecoveryController>())
                .ToArray();
            // The hub is a supported ground point near the planning anchor. The friends are placed
            // behind it at 2, 4 and 6 units.
            Require(friends[0].TryGetActivityGround(owner.JourneyPlanningAnchor.position, out Vector3 hub, 0.4f), "invitation has authored Haven ground");
            for (int i = 0; i < friends.Length; i++)
                PrepareConversationFriend(owner, names[i], player, hub + Vector3.back * (2f + i * 2f));
            // The player is set 0.04 units above the hub, and its physics and motion are
            // re-enabled. One second of settling follows before Blaze is asked.
            Move(player, hub + Vector3.up * 0.04f);
            body.isKinematic = false;
            motion.enabled = true;
            yield return new WaitForSecondsRealtime(1f);
            Require(owner.TryAskWarmMountain(), "nearby Blaze shares the real saved mountain invitation");
            foreach (var f in friends) Require(f.TrySelectFromHud(), "production invitation selects " + f.Identity.DisplayName);
            // The party must have both three companions and the exact participant mask 105, which
            // the later receipts compare against.
            Require(party.State.Companions.Count == 3 && party.State.ParticipantMask == 105,
                "expedition contains Midnight, Blaze, Glimmer and Tide");

            HavenWarmMountainSites sites = Resources.Load<HavenWarmMountainSites>("HavenWarmMountainSites");
            Require(sites && sites.IsValid, "surveyed mountain routes are available");
            motion.enabled = false;
            body.isKinematic = true;
            // Motion is frozen again while the player is moved to the first point of the outbound
            // route, which is the route for HavenMountainRest.None. The camera is lifted 6 units
            // above the player.
            Move(player, sites.Route(HavenMountainRest.None)[0] + Vector3.up * 0.04f);
            Camera.main.transform.position = player.position + Vector3.up * 6f;
            // The coroutine polls for up to 30 real seconds until the Emberreach scene reports
            // isLoaded, and then requires that it did.
            float until = Time.realtimeSinceStartup + 30f;
            while (!SceneManager.GetSceneByName("Emberreach").isLoaded && Time.realtimeSinceStartup < until) yield return null;
            Scene emberreach = SceneManager.GetSceneByName("Emberreach");
            Require(emberreach.isLoaded, "canonical streamer supplies actual Emberreach collision");
            // Transforms are collected from every root, inactive ones included. Single throws
            // unless exactly one of them is named "Emberreach Detail".
            Transform root = System.Linq.Enumerable.SelectMany(emberreach.GetRootGameObjects(), g => g.GetComponentsInChildren<Transform>(true))
                .Single(t => t.name == "Emberreach Detail");
            // Each hazard collider is found by its child name under that root. The All check
            // relies on a missing component comparing false under Unity's null rules.
            mountainWalkingHazards = System.Linq.Enumerable
                .Select(new[] { "Lava River", "Broken Lava Banks", "Crater Lava" },
                    n => root.Find(n).GetComponent<Collider>())
                .ToArray();
            Require(System.Linq.Enumerable.All(mountainWalkingHazards, c => c),
                "walking probes use the three authored lava collision surfaces");
            for (int i = 0; i < friends.Length; i++)
            {
                // Each friend gets a spot behind and beside the player. For i = 0 that is 3 back
                // and 2 left, for i = 1 it is 4.5 back and centred, and for i = 2 it is 6 back and
                // 2 right. Each spot is then snapped to supported ground.
                Vector3 p = player.position + Vector3.back * (3f + i * 1.5f) + Vector3.right * ((i - 1) * 2);
                Require(friends[i].TryGetActivityGround(p, out Vector3 q, 0.35f), "initial controlled landing supports " + names[i]);
                Move(friends[i].transform, q);
                // This method runs right after the move, before the controller and FollowMyLeader
                // are re-enabled, so it sees the placed position first.
                typeof(DragonetteRecoveryController)
                    .GetMethod("AcceptCurrentPositionAsAuthorizedRelocation", Private)
                    .Invoke(friends[i], null);
                friends[i].enabled = true;
                friends[i].GetComponent<FollowMyLeader>().enabled = true;
            }
            // Actor names are stored before the log handler is subscribed, so the filter is ready
            // for the first message that arrives.
            mountainActorNames = System.Linq.Enumerable.Select(friends, f => f.name).ToArray();
            Application.logMessageReceived += ObserveMountainRecovery;
            body.isKinematic = false;
            // The party walks the outbound route with the final flag false, and the return legs
            // later pass true. The approach receipt must then record company 105.
            yield return WalkMountainParty(sites.Route(HavenMountainRest.None), player, motion, friends, false);
            Require(owner.State.WarmMountain.LearnedApproach && owner.State.WarmMountain.ApproachCompany == 105,
                "continuous full-party locomotion earns the actual approach receipt");
            // The choices page is opened by reflection. The call must return true and leave
            // timeScale at 0, which is captured before the calendar is closed.
            Require((bool)typeof(DradeRaplayHud).GetMethod("TryOpenWarmMountainChoices", Private).Invoke(hud, null) &&
                    Time.timeScale == 0f, "the actual full-party warning choice page opens and pauses");
            yield return Capture("Mountain-party-warning-choices");
            hud.SetCalendarOpen(false);
            Require(owner.TryReadMountainWarnings(), "Blaze reads warnings with all three physically present friends");
            // For up to 60 real seconds while the warnings are being read, the player is driven in
            // place, the party is observed, and one physics frame passes per loop.
            until = Time.realtimeSinceStartup + 60f;
            while (owner.IsReadingMountainWarnings && Time.realtimeSinceStartup < until)
            {
                DriveMountainPlayer(motion, player.position, false);
                ObserveMountainParty(player, motion, friends);
                yield return MountainPhysicsFrame();
            }
            Require(owner.State.WarmMountain.ReadWarnings && owner.State.WarmMountain.WarningCompany == 105,
                "the entire grounded company earns shared warning reading without disappearing from the party");
            // The -havenMountainTerraceChoice argument selects the warm terrace. Without it, the
            // tide pool rest is chosen.
            bool terraceChoice = System.Linq.Enumerable.Contains(System.Environment.GetCommandLineArgs(), "-havenMountainTerraceChoice");
            HavenMountainRest rest = terraceChoice ? HavenMountainRest.WarmTerrace : HavenMountainRest.TidePool;
            Require(owner.TryChooseMountainRest(rest), "the real outing accepts the chosen " + rest);
            // The chosen rest's route must finish the expedition. The rest receipt must record
            // company 105 and the journal must be complete.
            yield return WalkMountainParty(sites.Route(rest), player, motion, friends, false);
            Require(owner.State.WarmMountain.Completed && owner.State.WarmMountain.RestCompany == 105 &&
                    MissionTimelineController.IsComplete("haven-warm-mountain"),
                "the actual four-person expedition reaches its rest and completes the journal");
            typeof(MissionTimelineController).GetMethod("PrimaryAction", Private).Invoke(timeline, null);
            typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(timeline, null);
            Time.timeScale = 1f;
            // More than 100 walking samples are required, three remaining companions, and every
            // friend still following.
            Require(mountainWalkingSamples > 100 && party.State.Companions.Count == 3 &&
                    System.Linq.Enumerable.All(friends, f => f.IsFollowingPlayer),
                "continuous supported hazard-clear movement preserves all invitations without resident relocation");
            // The rest needs exactly four sources, and no Light under it may be enabled at this
            // point in the day.
            HavenMountainRestLighting restLighting = Object.FindFirstObjectByType<HavenMountainRestLighting>();
            Require(restLighting && restLighting.SourceCount == 4 &&
                    System.Linq.Enumerable.All(restLighting.GetComponentsInChildren<Light>(), l => !l.enabled),
                "two original lanterns per rest place use no daytime light sources");
            foreach (StablePracticalLightPool pool in restLighting.GetComponentsInChildren<StablePracticalLightPool>())
            {
                Mesh mesh = pool.GetComponent<MeshFilter>().sharedMesh;
                float err = 0f;
                bool grounded = true;
                // Blaze's ground clearance is clamped to between 0.005 and 0.035. Each pool vertex
                // should sit at the supported height minus that clearance plus 0.045. For example,
                // with ground 10 and clearance 0.02 the target is 10.025, so a vertex at 10.04
                // errs by 0.015 and passes the 0.025 limit.
                float clearance = Mathf.Clamp(friends[0].GetComponent<FollowMyLeader>().groundClearance, 0.005f, 0.035f);
                foreach (Vector3 local in mesh.vertices)
                {
                    Vector3 world = pool.transform.TransformPoint(local);
                    // The &= makes a single unsupported vertex fail the whole pool.
                    grounded &= friends[0].TryGetActivityGround(world, out Vector3 supported, 0.35f);
                    err = Mathf.Max(err, Mathf.Abs(world.y - (supported.y - clearance) - 0.045f));
                }
                Require(grounded && err < 0.025f, "all vertices of the stable rest pool follow actual authored ground; largest error=" + err);
            }
            yield return Capture("Mountain-party-rest-day");
            FantasyDayNightController clock = FantasyDayNightController.Active;
            // Lunar days 0 and 14 are each checked at time 0. Twenty driven physics frames let the
            // rest lighting react before every light is checked for point type, range 18,
            // intensity 12, no shadows, and a visible pool.
            foreach (int moon in new[] { 0, 14 })
            {
                clock.SetTimeOfDay(0f);
                clock.SetLunarDay(moon);
                for (int i = 0; i < 20; i++)
                {
                    DriveMountainPlayer(motion, player.position, false);
                    yield return MountainPhysicsFrame();
                }
                Require(System.Linq.Enumerable.All(restLighting.GetComponentsInChildren<Light>(),
                        l => l.enabled && l.type == LightType.Point && l.range == 18f &&
                             l.intensity == 12f && l.shadows == LightShadows.None) &&
                    System.Linq.Enumerable.All(restLighting.GetComponentsInChildren<StablePracticalLightPool>(),
                        p => p.PoolRenderer.enabled && p.Source.enabled),
                    "lunar rest uses four original visible canonical practical sources with fitted pools");
                yield return Capture(moon == 0 ? "Mountain-party-rest-new-moon" : "Mountain-party-rest-full-moon");
            }
            // The lunar override is cleared and the clock returned to midday before any return
            // walk.
            clock.ClearLunarDayOverride();
            clock.SetTimeOfDay(12f);
            // Only with -emberreachReturnToBeachReview, the party walks the rest route and then
            // the outbound route in reverse. The WarmMountain JSON must be identical before and
            // after.
            if (System.Linq.Enumerable.Contains(System.Environment.GetCommandLineArgs(),
                    "-emberreachReturnToBeachReview"))
            {
                string receipt = JsonUtility.ToJson(owner.State.WarmMountain);
                yield return WalkMountainParty(
                    System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Reverse(sites.Route(rest))),
                    player, motion, friends, true);
                yield return WalkMountainParty(
                    System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Reverse(sites.Route(HavenMountainRest.None))),
                    player, motion, friends, true);
                Require(JsonUtility.ToJson(owner.State.WarmMountain) == receipt,
                    "continuous return to the beach preserves the completed mountain receipt");
                yield return Capture("Mountain-party-beach-return");
                Debug.Log("EMBERREACH_BEACH_RETURN PASS continuousNormalController=true " +
                    "fullParty=true newReceipt=false oceanTripProven=false");
            }
            // The fitted pool meshes are collected before the reload so that their release can be
            // checked once the scene is gone.
            Mesh[] fittedRuntimeMeshes = System.Linq.Enumerable.ToArray(System.Linq.Enumerable
                .Select(restLighting.GetComponentsInChildren<StablePracticalLightPool>(),
                    p => p.GetComponent<MeshFilter>().sharedMesh));

            // Restart the same shipping scene: no duplicate or second expedition.
            string completed = DradeRaSave.LoadHavenOccasionsState();
            // The saved state string is taken just before the reload. After it, the state must
            // still be complete and exactly equal.
            yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
            yield return new WaitForSecondsRealtime(2f);
            Require(HavenOccasionController.Active.State.WarmMountain.Completed &&
                    DradeRaSave.LoadHavenOccasionsState() == completed,
                "whole shipping-scene reload preserves the real mountain receipts without another expedition");
            // After the unload, each collected mesh must compare false, meaning Unity has
            // destroyed it, and all four must be released.
            Require(fittedRuntimeMeshes.Length == 4 && System.Linq.Enumerable.All(
                    fittedRuntimeMeshes,
                    m => !m),
                "scene unload releases all owned fitted rest meshes instead of accumulating them");
            Require(AudioListener.volume == 0f, "full-party mountain review is silent");
            Debug.Log("MOUNTAIN_WALKING_PROOF samples=" + mountainWalkingSamples +
                " initialLandingControlled=True continuousOuterRoute=True oceanTripProven=False manualInput=False");
        }
    }
}
