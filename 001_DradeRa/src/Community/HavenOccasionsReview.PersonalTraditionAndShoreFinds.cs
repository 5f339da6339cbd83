/*
 * Drives two in-scene review coroutines on the HavenOccasionsReview component. Each coroutine
 * loads the CartoonDargonVerySmall scene, finds the active occasion, clock, party and timeline
 * owners, turns off dragonette social automation, and then moves the player and friends by hand
 * while Require checks saved state after every action. The calls must run in order: listen before
 * choosing, choose before the supper or shared company, and complete before the scene reload that
 * proves the result persisted. Timeline pages are opened and hidden through reflection, and
 * Time.timeScale is set back to 1 after each page because those pages can leave the world paused.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DradeRa.Atmosphere;
using DradeRa.Calendar;
using DradeRa.Creatures.Dragonettes;
using DradeRa.Missions;
using DradeRa.UI;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DradeRa.Community
{
    public sealed partial class HavenOccasionsReview : MonoBehaviour
    {
        /// <summary>
        /// Walks Glimmer's personal tradition from listening, through choosing and completing one
        /// form, to a repeat in the following year. A command-line flag picks the form. After the
        /// first completion the scene is reloaded, every reference is fetched again, and a full
        /// calendar year passes so that the second visit can be checked against the memory of the
        /// first.
        /// </summary>
        IEnumerator RunPersonalTradition()
        {
            yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
            // WaitForSecondsRealtime ignores timeScale, so this wait still ends if the freshly
            // loaded scene starts paused.
            yield return new WaitForSecondsRealtime(2f);
            Time.timeScale = 1f;
            var owner = HavenOccasionController.Active;
            var clock = FantasyDayNightController.Active;
            PlaceCandidateCookApproach(owner);
            // With the geometry-only flag, the run audits and probes the supper approach and then
            // ends. It never reaches the timeline, the HUD or the save preconditions below.
            if (System.Environment.GetCommandLineArgs().Contains("-havenPersonalMealGeometryOnly"))
            {
                // Free isolated gate: no mission timeline, fish or chosen outing is
                // required merely to audit the supper approach geometry.
                AuditPersonalMealApproach();
                yield return ProbePersonalCookApproach(owner);
                yield break;
            }

            var timeline = FindFirstObjectByType<MissionTimelineController>();
            var hud = FindFirstObjectByType<DradeRaplayHud>();
            // Every social controller is configured with automation off. The same arguments are
            // used again after the reload and in RunShoreFinds.
            foreach (var social in FindObjectsByType<DragonetteSocialActivityController>(FindObjectsSortMode.None))
                social.ConfigureAutomation(false, 30f, 0.4f, 12f, 10f);

            // The run needs a fresh save: the owner holds it, nothing has been listened to, and
            // Glimmer has no chosen date. Later checks compare against these empty starting
            // values.
            Require(owner && owner.OwnsCurrentSave && !owner.State.PersonalTradition.Listened &&
                    !owner.State.HasChosenDate(HavenFriend.Glimmer),
                "initial consent and date are empty in the isolated save");
            // OfferMission sits last in the && chain, so it only runs when neither earlier story
            // is complete.
            Require(!MissionTimelineController.IsComplete("haven-stone-with-story") &&
                    !MissionTimelineController.IsComplete("haven-something-worth-celebrating") &&
                    timeline.OfferMission("haven-birthday-we-didnt-know"),
                "actual independent journal invitation needs no earlier birthday or mountain story");
            // The offered mission is accepted through the timeline's PrimaryAction method, and the
            // page is then hidden. Both methods are reached by name through reflection.
            typeof(MissionTimelineController).GetMethod("PrimaryAction", Private).Invoke(timeline, null);
            typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(timeline, null);
            Time.timeScale = 1f;

            var player = GameObject.FindGameObjectWithTag("Player").transform;
            var glimmer = owner.FindCommunityFriend(HavenFriend.Glimmer).GetComponent<DragonetteRecoveryController>();
            Vector3 conversationFooting;
            // Both the conversation spot and the player's position come from the ground found near
            // the journey planning anchor.
            Require(glimmer.TryGetActivityGround(owner.JourneyPlanningAnchor.position,
                out conversationFooting, 0.35f),
                "actual Haven ground supports the conversation");
            // Glimmer is set up two units along +x from the footing, and the player stands on the
            // footing itself. The player is lifted 0.04 so it rests just above the ground.
            PrepareConversationFriend(owner, HavenFriend.Glimmer,
                player, conversationFooting + Vector3.right * 2f);
            Move(player, conversationFooting + Vector3.up * 0.04f);
            yield return new WaitForSecondsRealtime(0.8f);
            // Opening the choices page also opens the calendar. The next check relies on that open
            // page to reject listening.
            Require((bool)typeof(DradeRaplayHud).GetMethod("TryOpenPersonalTraditionChoices",
                Private).Invoke(hud, null), "real Glimmer context opens the listening page");
            yield return Capture("Glimmer-listening");
            // The order of these steps matters. Listening must fail while the page is open, and
            // succeed only after SetCalendarOpen(false). It must also leave Chosen and Completed
            // false.
            Require(!owner.TryListenPersonalTradition(),
                "a paused page cannot award listening");
            hud.SetCalendarOpen(false);
            Require(owner.TryListenPersonalTradition() &&
                    !owner.State.PersonalTradition.Chosen &&
                    !owner.State.PersonalTradition.Completed,
                "actual nearby conversation records listening without forcing a date or gathering");

            // A batch may choose one equally valid experience; without a choice flag the
            // remaining alternative is exercised.
            var args = System.Environment.GetCommandLineArgs();
            // Flag priority is: gathering, then quiet outing, then WeatherToSee by default.
            // WeatherToSee has the same enum value as TimeTogether (3). Both later branches treat
            // any form that is not a gathering as quiet shared time.
            var form = args.Contains("-havenPersonalGathering") ? HavenPersonalTradition.WelcomeGathering
                : args.Contains("-havenPersonalQuietOuting") ? HavenPersonalTradition.QuietOuting
                : HavenPersonalTradition.WeatherToSee;
            Require((bool)typeof(DradeRaplayHud).GetMethod("TryOpenPersonalTraditionChoices",
                Private).Invoke(hud, null), "real choice page offers all three equally valid experiences");
            yield return Capture("Glimmer-tradition-choices");
            // The same open-page-then-close pattern as listening is used here. The first attempt
            // must fail while the calendar is open, and the second must succeed.
            Require(!owner.TryChoosePersonalTradition(form), "calendar pause cannot commit the choice");
            hud.SetCalendarOpen(false);
            // Every form sets Glimmer's occasion kind to WelcomeDay. The forms differ only in the
            // recorded Choice and in how completion is earned later.
            Require(owner.TryChoosePersonalTradition(form) &&
                    owner.State.Kind(HavenFriend.Glimmer) == HavenOccasionKind.WelcomeDay &&
                    !owner.State.PersonalTradition.Completed,
                "the actual choice sets the existing welcome calendar without inventing the experience");
            // The saved string is captured before Configure reloads the owner from the clock. It
            // must be identical afterwards, so reconfiguring writes nothing new.
            var chosenSave = global::DradeRaSave.LoadHavenOccasionsState();
            owner.Configure(clock);
            Require(owner.State.PersonalTradition.Choice == form &&
                    global::DradeRaSave.LoadHavenOccasionsState() == chosenSave,
                "owner reload preserves the chosen form exactly");
            Require((bool)typeof(DradeRaplayHud).GetMethod("TryOpenPersonalTraditionChoices",
                Private).Invoke(hud, null), "the existing calendar reopens the chosen tradition without starting another celebration");
            // The page reopened on the line above has paused the calendar again. The generic
            // celebration call must therefore fail and leave the tradition incomplete.
            Require(!owner.TryBeginQuietCelebration(HavenFriend.Glimmer) &&
                    !owner.State.PersonalTradition.Completed,
                "a paused generic calendar action cannot bypass Glimmer's chosen experience");
            // Two frames pass before the capture of the reopened page.
            yield return null;
            yield return null;
            yield return Capture("Glimmer-chosen-tradition");
            // Single throws unless exactly one child TextMesh has this name.
            var glimmerMark = glimmer.GetComponentsInChildren<TextMesh>().Single(t => t.name == "Social Activity Cue");
            // The world width is the local bounds width times the absolute x scale. For example, a
            // local width of 4 at a scale of -0.5 gives 2.0, which passes the (0.02, 2.41] check.
            float worldWidth = glimmerMark.GetComponent<Renderer>().localBounds.size.x *
                Mathf.Abs(glimmerMark.transform.lossyScale.x);
            Require(worldWidth > .02f && worldWidth <= 2.41f,
                "actual Glimmer speech fits a bounded world width without changing her visual root");
            hud.SetCalendarOpen(false);

            if (form == HavenPersonalTradition.WelcomeGathering)
            {
                // Real Midnight geometry supplies the event's dry footing. The
                // observable supper itself remains the normal household service.
                Vector3 supperFooting = default;
                // The DiningAnchor check comes first in the && chain, so its position is only read
                // when the anchor exists. The footing is searched four units forward of the table.
                Require(HavenHouseholdMealService.DiningAnchor &&
                        glimmer.TryGetActivityGround(HavenHouseholdMealService.DiningAnchor.position +
                            Vector3.forward * 4f, out supperFooting, .35f),
                    "actual supper ground supports Midnight beside the family table");
                Move(player, supperFooting + Vector3.up * 0.04f);
                yield return new WaitForSecondsRealtime(.5f);

                var firstMeal = FindFirstObjectByType<HavenHouseholdMealService>();
                var firstDomesticLife = FindFirstObjectByType<HavenDomesticLifeController>();
                // The domestic meal is completed directly for today. One frame later the tradition
                // must still be incomplete, because only the household supper counts toward it.
                firstDomesticLife.CompletePreparedHouseholdMeal(clock.CalendarDate.TotalDays);
                yield return null;
                Require(!owner.State.PersonalTradition.Completed,
                    "a domestic completion flag cannot fabricate a shared welcome gathering");

                // Residents are the recovery controllers with a saved residence, ordered by
                // RecoveryOrder. Exactly seven are required, and all of them are enabled before
                // the meal request.
                var residents = FindObjectsByType<DragonetteRecoveryController>(FindObjectsSortMode.None)
                    .Where(g => g.HasSavedResidence).OrderBy(g => g.RecoveryOrder).ToArray();
                Require(residents.Length == 7, "all seven actual household friends are available without journey expansion");
                foreach (var resident in residents) resident.enabled = true;
                // Seven Guppy are added to the save, the same number as the residents required
                // above.
                global::DradeRaSave.AddFishSpecies(global::FantasyFishSpecies.Guppy, 7);
                Require(firstMeal.RequestDailyMeal(clock.CalendarDate.TotalDays, residents),
                    "the production supper service accepts actual fish supplies");
                AssertPersonalMealRetryKeepsAssignment(firstMeal, residents);
                bool ate = false;
                // The loop polls once per frame for up to 180 real seconds. A diagnostic is logged
                // every 20 seconds, which allows at most eight within one deadline.
                float deadline = Time.realtimeSinceStartup + 180f;
                float nextMealDiagnostic = Time.realtimeSinceStartup + 20f;
                while (!owner.State.PersonalTradition.Completed &&
                       Time.realtimeSinceStartup < deadline)
                {
                    if (Time.realtimeSinceStartup >= nextMealDiagnostic)
                    {
                        nextMealDiagnostic += 20f;
                        LogPersonalSupper(residents);
                    }
                    // ate latches true once any resident's base-layer animator state is "Eating".
                    // It is never cleared, so one observed frame is enough.
                    ate |= residents.SelectMany(g => g.GetComponentsInChildren<Animator>())
                        .Any(a => a.GetCurrentAnimatorStateInfo(0).IsName("Eating"));
                    yield return null;
                }

                // The loop can also exit at the deadline, so both the eating flag and completion
                // are checked here.
                Require(ate && owner.State.PersonalTradition.Completed,
                    "actual completed plates and visible eating establish the welcome-day gathering");
                // A completed gathering must store FirstCompany as 255. The quiet branch expects 9
                // instead.
                Require(owner.State.PersonalTradition.FirstCompany == 255,
                    "the real whole household is remembered rather than a synthetic travelling party");
            }
            else
            {
                // Glimmer is invited through the HUD, and her FollowMyLeader is then turned off.
                // It is turned off again after each move or cancellation in this branch.
                Require(glimmer.TrySelectFromHud(),
                    "Glimmer can keep her ordinary travelling invitation while sharing quiet time");
                glimmer.GetComponent<FollowMyLeader>().enabled = false;
                if (form == HavenPersonalTradition.QuietOuting)
                {
                    // Starting company has to fail before the outing moves to the shore. The
                    // conversation spot alone does not allow it.
                    Require(!owner.TryBeginPersonalCompany(),
                        "Haven conversation cannot substitute for arriving at the chosen quiet shore");
                    // The shore point is site 0 of the HavenShoreFindSites resource. The repeat
                    // visit next year uses the same site.
                    var site = Resources.Load<HavenShoreFindSites>("HavenShoreFindSites").Point(0);
                    Vector3 outingFooting;
                    Require(glimmer.TryGetActivityGround(site, out outingFooting, .35f),
                        "the existing quiet shore has actual dry support");
                    Move(glimmer.transform, outingFooting + Vector3.right * 2f);
                    glimmer.GetComponent<FollowMyLeader>().enabled = false;
                    Move(player, outingFooting + Vector3.up * 0.04f);
                    yield return new WaitForSecondsRealtime(.8f);
                    yield return Capture("Glimmer-quiet-shore");
                }
                // The cooked fish count is saved here so the end of the branch can show that quiet
                // forms use no food.
                int fish = global::DradeRaSave.CookedFishInventory;
                Require(owner.TryBeginPersonalCompany(),
                    "actual grounded Glimmer begins the chosen quiet experience");
                // The calendar stays open for two real seconds. Company must still be active
                // during that time, but no completion may be recorded.
                hud.SetCalendarOpen(true);
                yield return new WaitForSecondsRealtime(2f);
                Require(owner.IsSharingPersonalTradition && !owner.State.PersonalTradition.Completed,
                    "real calendar pause holds shared time and grants no receipt");
                hud.SetCalendarOpen(false);
                // Cancelling company must leave Glimmer following the player and still in the
                // journey party. Company can then restart without going through consent again.
                owner.CancelPersonalCompany();
                Require(glimmer.IsFollowingPlayer && HavenJourneyPartyController.Active.State.Contains(HavenFriend.Glimmer),
                    "cancellation releases the lease and retains Glimmer's invitation");
                glimmer.GetComponent<FollowMyLeader>().enabled = false;
                Require(owner.TryBeginPersonalCompany(), "the chosen experience resumes without redoing consent");
                // The wait of 8.5 real seconds is longer than the eight seconds of company the
                // completion needs.
                yield return new WaitForSecondsRealtime(8.5f);
                Require(owner.State.PersonalTradition.Completed &&
                        owner.State.PersonalTradition.FirstCompany == 9,
                    "actual eight-second shared company saves the chosen experience without extra guests");
                Require(global::DradeRaSave.CookedFishInventory == fish && glimmer.IsFollowingPlayer,
                    "quiet choices need no food and preserve the ordinary invitation");
            }

            // Completion may bring up a timeline page that pauses the world. It is hidden, time is
            // restored, and one frame passes before the journal is checked.
            typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(timeline, null);
            Time.timeScale = 1f;
            yield return null;

            Require(MissionTimelineController.IsComplete("haven-birthday-we-didnt-know") &&
                    owner.State.HasCelebrated(HavenFriend.Glimmer, clock.CalendarDate.Year),
                "actual receipt completes the journal and existing annual occasion together");
            // The celebration for this year is already recorded, so a second start in the same
            // year has to fail.
            Require(!owner.TryBeginPersonalCompany(), "the same year's memory cannot be earned twice");
            // The completed save string is captured and the world clock is saved before the
            // reload. The two-second real wait lets the new scene's owners appear.
            string completed = global::DradeRaSave.LoadHavenOccasionsState();
            global::DradeRaSave.SaveWorldClock(clock.NormalizedTime, clock.CalendarDate.TotalDays, true);
            yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
            yield return new WaitForSecondsRealtime(2f);
            Require(HavenOccasionController.Active.State.PersonalTradition.Completed &&
                    global::DradeRaSave.LoadHavenOccasionsState() == completed,
                "whole-scene reload preserves consent date and actual experience receipt exactly");

            // The scene load replaced every scene object, so the owners, player, Glimmer, timeline
            // and HUD are all fetched again before use.
            owner = HavenOccasionController.Active;
            clock = FantasyDayNightController.Active;
            PlaceCandidateCookApproach(owner);
            player = GameObject.FindGameObjectWithTag("Player").transform;
            glimmer = owner.FindCommunityFriend(HavenFriend.Glimmer).GetComponent<DragonetteRecoveryController>();
            timeline = FindFirstObjectByType<MissionTimelineController>();
            hud = FindFirstObjectByType<DradeRaplayHud>();
            typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(timeline, null);
            hud.SetCalendarOpen(false);
            Time.timeScale = 1f;

            // FirstDay and FirstCompany are copied here so the final check can show that the
            // second visit leaves them unchanged.
            int firstDay = owner.State.PersonalTradition.FirstDay;
            int firstCompany = owner.State.PersonalTradition.FirstCompany;
            // The clock is advanced to hour 0 once for each day in the year, and then to hour 12.
            // The date should then fall in the next year, where Glimmer's celebration is offered
            // again.
            for (int i = 0; i < clock.DaysPerYear; i++) clock.AdvanceToTimeOfDay(0f);
            clock.AdvanceToTimeOfDay(12f);
            Require(owner.State.AvailableCelebrationYear(HavenFriend.Glimmer,
                        clock.CalendarDate.TotalDays, clock.DaysPerSeason) > 0,
                "the existing clock offers the chosen welcome tradition in the following year");

            // The reload created new social controllers, so their automation has to be turned off
            // again.
            foreach (var social in FindObjectsByType<DragonetteSocialActivityController>(FindObjectsSortMode.None))
                social.ConfigureAutomation(false, 30f, 0.4f, 12f, 10f);

            if (form == HavenPersonalTradition.WelcomeGathering)
            {
                Vector3 supperFooting;
                Require(glimmer.TryGetActivityGround(HavenHouseholdMealService.DiningAnchor.position +
                        Vector3.forward * 4f, out supperFooting, .35f),
                    "the recurring supper retains actual ground support");
                Move(player, supperFooting + Vector3.up * 0.04f);
                var residents = FindObjectsByType<DragonetteRecoveryController>(FindObjectsSortMode.None)
                    .Where(g => g.HasSavedResidence).OrderBy(g => g.RecoveryOrder).ToArray();
                foreach (var resident in residents) resident.enabled = true;
                global::DradeRaSave.AddFishSpecies(global::FantasyFishSpecies.Guppy, 7);

                var secondMeal = FindFirstObjectByType<HavenHouseholdMealService>();
                Require(secondMeal.RequestDailyMeal(clock.CalendarDate.TotalDays, residents),
                    "the recurring welcome uses a second real household supper");
                AssertPersonalMealRetryKeepsAssignment(
                    FindFirstObjectByType<HavenHouseholdMealService>(), residents);
                // The repeat supper waits up to 180 real seconds for Visits to reach 2. A capture
                // is added at each 20-second diagnostic, named with the whole second it was taken.
                float deadline = Time.realtimeSinceStartup + 180f;
                float nextMealDiagnostic = Time.realtimeSinceStartup + 20f;
                while (owner.State.PersonalTradition.Visits < 2 &&
                       Time.realtimeSinceStartup < deadline)
                {
                    if (Time.realtimeSinceStartup >= nextMealDiagnostic)
                    {
                        nextMealDiagnostic += 20f;
                        LogPersonalSupper(residents);
                        yield return Capture("Glimmer-repeat-supper-" +
                            Mathf.FloorToInt(Time.realtimeSinceStartup));
                    }
                    // If a deferred completion page has paused the world, this step hides the
                    // timeline, closes the calendar and restores time. Without it the supper could
                    // not progress.
                    if (Time.timeScale <= 0f)
                    {
                        Debug.Log("PERSONAL_TRADITION_REVIEW closing deferred completion page before continuing the recurring supper");
                        typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(timeline, null);
                        hud.SetCalendarOpen(false);
                        Time.timeScale = 1f;
                    }
                    yield return null;
                }
            }
            else
            {
                Vector3 outingFooting;
                // QuietOuting goes back to shore site 0. The WeatherToSee form uses the journey
                // planning anchor, where the first conversation took place.
                Vector3 outingPoint = form == HavenPersonalTradition.QuietOuting
                    ? Resources.Load<HavenShoreFindSites>("HavenShoreFindSites").Point(0)
                    : owner.JourneyPlanningAnchor.position;
                Require(glimmer.TryGetActivityGround(outingPoint, out outingFooting, .35f),
                    "the recurring quiet experience retains actual dry support");
                // After the reload Glimmer may still be in the party. In that case she is selected
                // through the HUD first, which ends that invitation before
                // PrepareConversationFriend runs.
                if (HavenJourneyPartyController.Active.State.Contains(HavenFriend.Glimmer))
                    Require(glimmer.TrySelectFromHud(),
                        "controlled repeat setup first ends the restored invitation through ordinary controls");
                PrepareConversationFriend(owner, HavenFriend.Glimmer,
                    player, outingFooting + Vector3.right * 2f);
                Move(player, outingFooting + Vector3.up * 0.04f);
                yield return new WaitForSecondsRealtime(.8f);
                // She is invited again only if she is not already following. FollowMyLeader is
                // then turned off before company starts.
                if (!glimmer.IsFollowingPlayer)
                    Require(glimmer.TrySelectFromHud(),
                        "the recurring outing preserves the ordinary companion invitation");
                glimmer.GetComponent<FollowMyLeader>().enabled = false;
                Require(owner.TryBeginPersonalCompany(),
                    "the chosen quiet experience can actually begin next year without new consent");
                yield return new WaitForSecondsRealtime(8.5f);
            }

            // The second visit must raise Visits to 2 and LastYear above FirstYear. FirstDay and
            // FirstCompany must keep the values recorded before the year advanced.
            Require(owner.State.PersonalTradition.Visits == 2 &&
                    owner.State.PersonalTradition.LastYear > owner.State.PersonalTradition.FirstYear &&
                    owner.State.PersonalTradition.FirstDay == firstDay &&
                    owner.State.PersonalTradition.FirstCompany == firstCompany,
                "a second actual annual experience preserves the first memory and advances only the latest receipt");
            Require(AudioListener.volume == 0f, "the real scene review remains muted and save-isolated");
        }

        /// <summary>
        /// Walks the three shore finds: gating by invitation, distance, water and pause; leaving
        /// find 0; keeping find 1; and persistence across a scene reload. Tide has to be invited
        /// and nearby before any find can be chosen.
        /// </summary>
        IEnumerator RunShoreFinds()
        {
            yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
            yield return new WaitForSecondsRealtime(3f);
            var owner = HavenOccasionController.Active;
            var clock = FantasyDayNightController.Active;
            var party = HavenJourneyPartyController.Active;
            var timeline = FindFirstObjectByType<MissionTimelineController>();
            Require(owner && owner.OwnsCurrentSave && party && party.OwnsCurrentSave && clock && timeline,
                "shore uses actual canonical scene/save/party owners");
            typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(timeline, null);
            Time.timeScale = 1f;
            foreach (var social in FindObjectsByType<DragonetteSocialActivityController>(FindObjectsSortMode.None))
                social.ConfigureAutomation(false, 30f, .4f, 12f, 10f);
            var player = GameObject.FindGameObjectWithTag("Player").transform;
            // The player's WowDragonController components are turned off and its Rigidbody is made
            // kinematic before the player is placed directly with Move.
            foreach (var controller in player.GetComponents<global::WowDragonController>())
                controller.enabled = false;
            var controlledBody = player.GetComponent<Rigidbody>();
            if (controlledBody) controlledBody.isKinematic = true;
            Require(owner.ShoreFindAnchor(0) && owner.ShoreFindAnchor(1) && owner.ShoreFindAnchor(2),
                "three physical original findings reconstruct on measured beach sites");
            Vector3 site = owner.ShoreFindAnchor(0).position;
            PrepareConversationFriend(owner, HavenFriend.Tide,
                player, site + Vector3.right * 2f);
            Move(player, site + Vector3.right);
            var tide = owner.FindCommunityFriend(HavenFriend.Tide).GetComponent<DragonetteRecoveryController>();
            // Tide is placed nearby but not invited. At this point neither inspecting nor keeping
            // find 0 may succeed.
            Require(!owner.CanInspectShoreFind(0) && !owner.TryChooseShoreFind(0, true),
                "nearby uninvited Tide does not award a shoreline material");
            Require(party.TrySelect(tide), "actual Tide invitation is accepted by the existing party owner");
            // One frame passes after the invitation before inspection is expected to succeed.
            yield return null;
            Require(owner.CanInspectShoreFind(0), "invited following Tide and player can inspect the actual nearby find");

            // A temporary 3x4x3 trigger is centred on the find, with a local water surface set 0.5
            // above the site.
            var blocker = new GameObject("Isolated high-water footprint") { transform = { position = site } };
            var blockedFootprint = blocker.AddComponent<BoxCollider>();
            blockedFootprint.size = new Vector3(3f, 4f, 3f);
            blockedFootprint.isTrigger = true;
            blocker.AddComponent<global::DradeRa.Water.LocalWaterSurface>().Configure(site.y + .5f);
            // SyncTransforms makes the new collider visible to physics queries right away, without
            // waiting for the next simulation step.
            Physics.SyncTransforms();
            Require(!owner.CanInspectShoreFind(0) && !owner.TryChooseShoreFind(0, true),
                "highest current local water blocks an overtopped find without awarding materials");
            // Destroy takes effect at the end of the frame, so one frame passes before the find is
            // checked again.
            Destroy(blocker);
            yield return null;
            Require(owner.CanInspectShoreFind(0), "actual dry beach find becomes available when the temporary high-water footprint is gone");

            // Tide is moved 30 units away so the find is refused, and then moved back to two units
            // away.
            Move(tide.transform, site + Vector3.right * 30f);
            Require(!owner.TryChooseShoreFind(0, true), "remote invited companion cannot authorize gathering");
            Move(tide.transform, site + Vector3.right * 2f);

            Require(timeline.OfferMission("haven-what-the-tide-leaves"),
                "real shoreline journal briefing unlocks independently of unfinished camping");
            typeof(MissionTimelineController).GetMethod("PrimaryAction", Private).Invoke(timeline, null);
            typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(timeline, null);
            // With the timeline page hidden, the world is paused on purpose so that committing the
            // find can be shown to fail while paused.
            Time.timeScale = 0f;
            Require(!owner.TryChooseShoreFind(0, true), "paused world cannot commit gathering");
            Time.timeScale = 1f;
            // Passing false means leaving the find. The anchor must remain, and no Shell or
            // Driftwood may be added.
            Require(owner.TryChooseShoreFind(0, false) &&
                    owner.ShoreFindAnchor(0),
                "leaving records the choice while the physical object stays on the beach");
            Require(owner.State.Workshop.MaterialCount(global::DradeRa.Community.HavenGiftMaterial.Shell) == 0 &&
                    owner.State.Workshop.MaterialCount(global::DradeRa.Community.HavenGiftMaterial.Driftwood) == 0,
                "leaving gives no inventory or forced gift reward");
            // One frame passes after the choice before the shoreline mission is checked for
            // completion.
            yield return null;
            Require(MissionTimelineController.IsComplete("haven-what-the-tide-leaves"),
                "real accepted shoreline story remembers a shared leaving choice");
            typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(timeline, null);
            Time.timeScale = 1f;

            // Keeping the second find consumes one physical item and cannot be repeated.
            site = owner.ShoreFindAnchor(1).position;
            Move(player, site + Vector3.right);
            Move(tide.transform, site + Vector3.right * 2f);
            var kind = owner.ShoreFindMaterial(1);
            Require(owner.TryChooseShoreFind(1, true) && !owner.ShoreFindAnchor(1) &&
                    owner.State.Workshop.MaterialCount(kind) == 1,
                "keeping consumes one physical find and pays exactly its displayed material");
            Require(!owner.TryChooseShoreFind(1, true),
                "repeating the prompt cannot duplicate inventory");
            // After the clock is saved and the scene reloaded, find 0 is still present, find 1 is
            // gone, the material count is still 1, and the shore outing is remembered.
            global::DradeRaSave.SaveWorldClock(clock.NormalizedTime, clock.CalendarDate.TotalDays, true);
            yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
            yield return new WaitForSecondsRealtime(3f);
            owner = HavenOccasionController.Active;
            Require(owner.ShoreFindAnchor(0) && !owner.ShoreFindAnchor(1) &&
                    owner.State.Workshop.MaterialCount(kind) == 1 &&
                    owner.State.Workshop.HasShoreOuting,
                "scene/save reload retains left artwork, collected absence, exact material and outing memory");
            // The shore outing alone must not complete either the camp mission or the
            // first-night-away mission.
            Require(!MissionTimelineController.IsComplete("moonlight-communal-camp") &&
                    !MissionTimelineController.IsComplete("haven-first-night-away"),
                "shore outing does not grant construction or overnight progression");
        }
    }
}
