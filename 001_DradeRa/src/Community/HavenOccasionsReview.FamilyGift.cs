/*
 * Scripted walk-through of the family-gift story in the live scene. Each stage acts through the
 * real controllers, then checks save state, mission state and friend positions with Require.
 * Private MissionTimelineController and DradeRaplayHud methods are reached by reflection. Waits
 * use real time, because the calendar pauses the world through Time.timeScale. The scene is
 * reloaded twice and the serialized state is compared exactly, to show that progress survives a
 * reload. PrepareFamilyGathering idles and places all seven friends before each gathering attempt.
 */
using System.Collections;
using System.Linq;
using DradeRa.Atmosphere;
using DradeRa.Calendar;
using DradeRa.Creatures.Dragonettes;
using DradeRa.Missions;
using DradeRa.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace DradeRa.Community
{
    public sealed partial class HavenOccasionsReview : MonoBehaviour
    {
        /// <summary>
        /// Runs as a coroutine, so every yield hands control back to Unity for at least one frame.
        /// </summary>
        IEnumerator RunFamilyGift()
        {
            // The birthday conversations finish first, and then the scene is loaded fresh so the
            // family story starts from a newly built world.
            yield return RunBirthdayConversations();
            yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
            // Real-time wait, so it still elapses even if timeScale was left at zero.
            yield return new WaitForSecondsRealtime(3f);
            HavenOccasionController owner = HavenOccasionController.Active;
            FantasyDayNightController clock = FantasyDayNightController.Active;
            HavenJourneyPartyController party = HavenJourneyPartyController.Active;
            MissionTimelineController timeline = FindFirstObjectByType<MissionTimelineController>();
            DradeRaplayHud hud = FindFirstObjectByType<DradeRaplayHud>();
            var sites = Resources.Load<HavenFamilyGiftSites>("HavenFamilyGiftSites");
            // FindGameObjectWithTag returns null when nothing is tagged Player, and reading
            // .transform on that result then throws.
            Transform player = GameObject.FindGameObjectWithTag("Player").transform;
            // Unity's bool conversion treats destroyed or missing objects as false, so one Require
            // covers every lookup above.
            Require(owner && owner.OwnsCurrentSave && sites && sites.IsValid && party && timeline, "family story uses the existing scene/save/clock/party and measured original resources");
            // Hide is private and is invoked by reflection, then timeScale is forced back to 1 so
            // the following steps run unpaused.
            typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(timeline, null); Time.timeScale = 1f;
            // Every social-activity controller gets the same ConfigureAutomation arguments, with
            // the first one false.
            foreach (var unattended in FindObjectsByType<DragonetteSocialActivityController>(FindObjectsSortMode.None)) unattended.ConfigureAutomation(false, 30, 0.4f, 12, 10);

            // Precondition: the mission must still be locked and the family gift not started, so
            // every later unlock comes from this run.
            Require(!HavenIslandMissions.Unlocked("haven-family-gift-midnight") && !owner.State.FamilyGift.Started, "dates and residence alone do not invent an earlier shared experience");
            yield return FamilyPlayerOnGround(sites.PlayerPoint);
            PrepareConversationFriend(owner, HavenFriend.Glimmer, player, sites.PlayerPoint + Vector3.right * 2f);
            Move(player, sites.PlayerPoint);
            var first = clock.CalendarDate;
            // Picks today's calendar date (season, day, total days) as Glimmer's birthday.
            owner.State.ChooseDate(HavenFriend.Glimmer, HavenOccasionKind.Birthday, first.Season, first.Day, first.TotalDays, clock.DaysPerSeason);
            Require(owner.SaveChanges() && owner.State.HasChosenDate(HavenFriend.Glimmer), "controlled chosen calendar date alone grants no family progress");
            Require(!HavenIslandMissions.Unlocked("haven-family-gift-midnight"), "the chosen date is not a real celebration receipt");
            // This is the first step expected to unlock the mission. Saving a date alone must not
            // unlock it, as the checks above show.
            Require(owner.TryBeginQuietCelebration(HavenFriend.Glimmer), "real nearby Glimmer and Midnight begin an earlier quiet celebration");
            // Polls once per frame for up to 15 real seconds. If the time runs out, the loop
            // simply ends and the following Require decides the result.
            float deadline = Time.realtimeSinceStartup + 15f;
            while (owner.IsSharingQuietCompany && Time.realtimeSinceStartup < deadline) yield return null;
            Require(!owner.IsSharingQuietCompany && owner.State.FamilyGiftInvitationDay >= 0 && HavenIslandMissions.Unlocked("haven-family-gift-midnight"), "actual unpaused celebration opens the family invitation without other mission completion");
            Require(timeline.OfferMission("haven-family-gift-midnight"), "normal journal offers the independently unlocked family story");
            // Triggers the journal's primary action by reflection to accept the offered mission,
            // then hides the journal and resets timeScale again.
            typeof(MissionTimelineController).GetMethod("PrimaryAction", Private).Invoke(timeline, null);
            typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(timeline, null); Time.timeScale = 1f;
            // Once accepted, the presentation call must still be refused and no gift memory may
            // exist yet.
            Require(!owner.TryCallFamilyGiftPresentation() && !owner.State.HasMemory(HavenMemoryKind.MidnightFamilyGift), "acceptance alone cannot receive or reveal the gift");

            // Tide's recovery controller is fetched once and reused for party selection, journey
            // following and positioning below.
            var tide = owner.FindCommunityFriend(HavenFriend.Tide).GetComponent<DragonetteRecoveryController>();
            Require(owner.ShoreFindAnchor(1) && owner.ShoreFindAnchor(2), "earlier real conversations unlock the actual spare-find sources");
            Vector3 tidePoint = owner.ShoreFindAnchor(1).position;
            PrepareConversationFriend(owner, HavenFriend.Tide, player, tidePoint + Vector3.right * 2f);
            Move(player, tidePoint + Vector3.right);
            Require(party.TrySelect(tide), "Tide accepts its real invitation for collecting spare family finds");
            // FollowMyLeader is turned off after Tide joins, so Tide's position comes from the
            // script's own Move call at the second find.
            tide.GetComponent<FollowMyLeader>().enabled = false;
            Require(owner.TryChooseShoreFind(1, true), "one actual shoreline find supplies a real spare material");
            Vector3 violetPoint = owner.ShoreFindAnchor(2).position;
            Move(player, violetPoint + Vector3.right);
            Move(tide.transform, violetPoint + Vector3.right * 2f);
            // The two finds are expected to supply one Shell and one Driftwood between them, as
            // the next check requires.
            Require(owner.TryChooseShoreFind(2, true), "a second actual distinct shore find supplies the other contribution");
            Require(owner.State.Workshop.MaterialCount(HavenGiftMaterial.Shell) > 0 && owner.State.Workshop.MaterialCount(HavenGiftMaterial.Driftwood) > 0, "actual finds provide shell and driftwood without fixture-created contribution inventory");

            yield return FamilyPlayerOnGround(sites.PlayerPoint);
            // Tide goes first, then Violet. Each friend is asked, paused, cancelled and then
            // completed, in that order.
            foreach (HavenFriend friend in new[] { HavenFriend.Tide, HavenFriend.Violet })
            {
                PrepareConversationFriend(owner, friend, player, sites.PlayerPoint + Vector3.right * 2f);
                Move(player, sites.PlayerPoint);
                if (friend == HavenFriend.Tide)
                {
                    // Resume the same saved travelling invitation.
                    Require(tide.TryBeginJourneyFollow(), "Tide resumes the same saved invitation before its family favour");
                    tide.GetComponent<FollowMyLeader>().enabled = false;
                }
                // The reflected call returns object and is cast to bool. The choices must open and
                // set timeScale to exactly 0.
                Require((bool)typeof(DradeRaplayHud).GetMethod("TryOpenFamilyGiftChoices", Private).Invoke(hud, null) && Time.timeScale == 0f, "normal contextual family choices open and pause the world beside the actual friend");
                yield return Capture("Family-gift-choices-" + friend);
                hud.SetCalendarOpen(false);
                Require(owner.TryAskFamilyFavour(friend), friend + " makes a distinct contextual request beside Midnight");
                HavenGiftMaterial material = HavenOccasionsState.FamilyRequestedMaterial(friend);
                int before = owner.State.Workshop.MaterialCount(material);
                Require(owner.TryContributeFamilyFavour(friend), friend + " shows the original contribution under an owned activity lease");
                hud.SetCalendarOpen(true);
                // Waits 8.5 real seconds with the calendar open, longer than the eight seconds
                // named in the completion check, so a contribution that ignored the pause would
                // already have finished.
                yield return new WaitForSecondsRealtime(8.5f);
                Require(owner.IsSharingFamilyGift && !owner.State.FamilyGift.HasSharedFavour(friend) && owner.State.Workshop.MaterialCount(material) == before, "paused contribution spends nothing and grants no shared favour");
                // One frame is yielded after cancelling so the cancellation takes effect before
                // the counts are checked.
                hud.SetCalendarOpen(false); owner.CancelFamilyGiftActivity(); yield return null;
                Require(owner.State.Workshop.MaterialCount(material) == before && !owner.State.FamilyGift.HasSharedFavour(friend), "cancelled contribution retains the real find");
                Require(owner.TryContributeFamilyFavour(friend), friend + " resumes its own physical contribution");
                // Reuses the same deadline variable: 15 real seconds for the resumed contribution
                // to end on its own.
                deadline = Time.realtimeSinceStartup + 15f;
                while (owner.IsSharingFamilyGift && Time.realtimeSinceStartup < deadline) yield return null;
                // Exactly one requested material is spent; for example, a count of 2 before the
                // contribution must be 1 afterwards.
                Require(!owner.IsSharingFamilyGift && owner.State.FamilyGift.HasSharedFavour(friend) && owner.State.Workshop.MaterialCount(material) == before - 1, "eight actual shared seconds save one favour and spend exactly one requested find");
                if (friend == HavenFriend.Tide) Require(party.State.Contains(friend), "the family favour preserves Tide's original travelling invitation");
                // A second contribution from the same friend must be refused, so neither payment
                // nor favour can be doubled.
                Require(!owner.TryContributeFamilyFavour(friend), "a completed contribution cannot duplicate payment or progress");
            }
            // After Tide and Violet the count must be exactly 2, and the gift must not be revealed
            // yet.
            Require(owner.State.FamilyGift.SharedFavours == 2 && !owner.State.FamilyGift.Revealed, "any two chosen contributions suffice without a seven-errand checklist or premature reveal");

            yield return PrepareFamilyGathering();
            // The local references are refreshed from the Active properties once the nested
            // coroutine finishes.
            owner = HavenOccasionController.Active; party = HavenJourneyPartyController.Active;

            Require(owner.TryCallFamilyGiftPresentation(), "all seven real household friends begin their own physical gathering routes");
            // Records each friend's position after the controlled approach. Friend i (1..7) is
            // stored at index i-1.
            var starts = Enumerable.Range(1, 7).Select(i => owner.FindCommunityFriend((HavenFriend)i).transform.position).ToArray();
            deadline = Time.realtimeSinceStartup + 60f;
            while (owner.IsPresentingFamilyGift && !owner.State.FamilyGift.Revealed && Time.realtimeSinceStartup < deadline) yield return null;
            // The loop can stop on reveal, on the presentation ending, or on the 60-second
            // deadline, so this check requires the presentation still running with eight
            // participants and no receipt.
            Require(owner.IsPresentingFamilyGift && owner.State.FamilyGift.Revealed && owner.FamilyPresentationParticipants == 8 && !owner.State.FamilyGift.Received, "all eight actual participants settle before the retained reveal; receipt waits for their shared scene");
            // Each of the seven friends must have moved more than 0.2 units from its recorded
            // start.
            Require(Enumerable.Range(1, 7).All(i => Vector3.Distance(starts[i-1], owner.FindCommunityFriend((HavenFriend)i).transform.position) > 0.2f), "every actual friend walked from its controlled approach to its measured gathering place");
            FrameFamilyReview(sites.PlayerPoint + new Vector3(7, 2.5f, 7), sites.PlayerPoint + Vector3.up * 0.7f);
            yield return Capture("Family-gift-shared-reveal");
            // Keeping the calendar open for 15 real seconds checks that a paused presentation is
            // not completed by elapsed time.
            hud.SetCalendarOpen(true); yield return new WaitForSecondsRealtime(15f);
            Require(owner.IsPresentingFamilyGift && !owner.State.FamilyGift.Received, "calendar pause cannot receive the family gift through wall time");
            hud.SetCalendarOpen(false); owner.CancelFamilyGiftActivity();
            Require(owner.State.FamilyGift.Revealed && !owner.State.FamilyGift.Received, "interrupted reveal remains remembered without a premature keepsake or receipt");
            // The JSON is captured before saving the clock and reloading, so the comparison after
            // the reload is an exact string match against this moment.
            string saved = owner.State.ToJson();
            DradeRaSave.SaveWorldClock(clock.NormalizedTime, clock.CalendarDate.TotalDays, true);
            yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
            yield return new WaitForSecondsRealtime(3f);
            owner = HavenOccasionController.Active;
            // Exact JSON equality means any field changed by the reload fails the check. No
            // activity or kept anchor may exist yet.
            Require(owner.State.ToJson() == saved && !owner.IsSharingFamilyGift && !owner.KeptFamilyGiftAnchor, "reload retains both favours and reveal with no completed gift or stale lease");
            yield return PrepareFamilyGathering();
            // The clock reference is refreshed too, because the reload replaced the scene's
            // objects and it is used again below.
            owner = HavenOccasionController.Active; clock = FantasyDayNightController.Active;
            Require(owner.TryCallFamilyGiftPresentation(), "the family resumes its actual scene after an interrupted reveal");
            deadline = Time.realtimeSinceStartup + 60f;
            while (owner.IsPresentingFamilyGift && Time.realtimeSinceStartup < deadline) yield return null;
            // Compares the first-memory party value for the family gift against 255, alongside
            // receipt and the presentation having ended.
            Require(!owner.IsPresentingFamilyGift && owner.State.FamilyGift.Received && owner.State.FirstMemoryParty(HavenMemoryKind.MidnightFamilyGift) == 255, "the complete unpaused shared family scene receives one exact eight-person memory");
            // One extra frame before looking for the kept anchor and its child.
            yield return null;
            // The kept artwork's bounds centre must lie within 0.5 units of the point
            // KeptGiftPoint derives from the nest point and the nest's forward direction.
            Require(owner.KeptFamilyGiftAnchor && owner.KeptFamilyGiftAnchor.Find("Gift display support") && Vector3.Distance(HavenOccasionController.KeptArtworkBounds(owner.KeptFamilyGiftAnchor).center, HavenOccasionController.KeptGiftPoint(sites.NestPoint, sites.NestRotation * Vector3.forward)) < .5f, "one original permanent charm stands on the measured support beside Midnight's elevated nest");
            // After receipt, the journal must show completion and a further presentation call must
            // be refused.
            Require(MissionTimelineController.IsComplete("haven-family-gift-midnight") && !owner.TryCallFamilyGiftPresentation(), "journal follows actual receipt and the once-only family story cannot repeat");
            CloseFamilyReviewPage();
            FrameFamilyReview(sites.NestPoint + sites.NestRotation * new Vector3(0, 1, 3), HavenOccasionController.KeptArtworkBounds(owner.KeptFamilyGiftAnchor).center);
            yield return Capture("Family-gift-kept-at-nest");
            // A second save-and-reload round checks that the kept charm is rebuilt from state
            // without new payment or activity.
            saved = owner.State.ToJson(); DradeRaSave.SaveWorldClock(clock.NormalizedTime, clock.CalendarDate.TotalDays, true);
            yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall"); yield return new WaitForSecondsRealtime(3f);
            owner = HavenOccasionController.Active;
            Require(owner.State.ToJson() == saved && owner.KeptFamilyGiftAnchor && !owner.IsSharingFamilyGift, "scene reload reconstructs the one kept charm with no new payment, receipt or transient activity");
            // The lighting captures run only in a built player, not in the editor.
            if (!Application.isEditor)
            {
                CloseFamilyReviewPage(); clock = FantasyDayNightController.Active;
                // dry = -1 gives noon with no lunar override. dry = 0 and dry = 14 give midnight
                // with lunar day 0 or 14, and the captures are labelled day, new-moon and
                // full-moon.
                foreach (int dry in new[] { -1, 0, 14 })
                {
                    // The override is cleared first so each pass starts from the same state before
                    // the optional SetLunarDay.
                    clock.ClearLunarDayOverride(); clock.SetTimeOfDay(dry < 0 ? 12 : 0); if (dry >= 0) clock.SetLunarDay(dry);
                    FrameFamilyReview(sites.NestPoint + sites.NestRotation * new Vector3(0, 1, 3), HavenOccasionController.KeptArtworkBounds(owner.KeptFamilyGiftAnchor).center);
                    yield return new WaitForSecondsRealtime(.5f); yield return Capture("Family-gift-kept-" + (dry < 0 ? "day" : dry == 0 ? "new-moon" : "full-moon"));
                    FrameFamilyReview(sites.NestPoint + sites.NestRotation * new Vector3(0, 3, 8), HavenOccasionController.KeptArtworkBounds(owner.KeptFamilyGiftAnchor).center);
                    yield return Capture("Family-gift-nest-context-" + (dry < 0 ? "day" : dry == 0 ? "new-moon" : "full-moon"));
                }
                // Restores noon and clears the lunar override after the last capture.
                clock.ClearLunarDayOverride(); clock.SetTimeOfDay(12f);
            }
        }

        /// <summary>
        /// Used before each call to TryCallFamilyGiftPresentation. It hides the journal, applies
        /// the same automation settings, then waits for each of the seven friends to go idle and
        /// places it on ground near its gathering site.
        /// </summary>
        IEnumerator PrepareFamilyGathering()
        {
            HavenOccasionController owner = HavenOccasionController.Active; HavenJourneyPartyController party = HavenJourneyPartyController.Active;
            var timeline = FindFirstObjectByType<MissionTimelineController>(); typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(timeline, null); Time.timeScale = 1f;
            foreach (var unattended in FindObjectsByType<DragonetteSocialActivityController>(FindObjectsSortMode.None)) unattended.ConfigureAutomation(false, 30, 0.4f, 12, 10);
            var sites = Resources.Load<HavenFamilyGiftSites>("HavenFamilyGiftSites");
            Transform player = GameObject.FindGameObjectWithTag("Player").transform;
            yield return FamilyPlayerOnGround(sites.PlayerPoint);
            // Friends 1..7 are cast from ints, the same range used by the position checks in
            // RunFamilyGift.
            for (int i = 1; i <= 7; i++)
            {
                var friend = (HavenFriend)i; var resident = owner.FindCommunityFriend(friend).GetComponent<DragonetteRecoveryController>();
                // For a friend already in the party, TrySelect is called again, and the
                // requirement expects this to finish its travelling invitation before setup.
                if (party.State.Contains(friend)) Require(party.TrySelect(resident), friend + " finishes its explicit travelling invitation before household gathering setup");
                resident.enabled = true;
                float deadline = Time.realtimeSinceStartup + 60f;
                while ((resident.IsTreeTraversalActive || resident.HasActiveAssignment || resident.IsPerformingResidentActivity) && Time.realtimeSinceStartup < deadline) yield return null;
                // The private activeAssignment field is read by reflection only when an assignment
                // exists; otherwise null is logged for its owner.
                Debug.Log("FAMILY_PREPARE_RESIDENT friend=" + friend + " state=" + resident.State + " traversal=" + resident.IsTreeTraversalActive + " assignment=" + resident.HasActiveAssignment + " assignmentOwner=" + (resident.HasActiveAssignment ? (object)((DragonetteActivityAssignment)typeof(DragonetteRecoveryController).GetField("activeAssignment", Private).GetValue(resident)).Owner : null));
                Require(!resident.IsTreeTraversalActive && !resident.HasActiveAssignment && !resident.IsPerformingResidentActivity, friend + " finishes its real prior activity before the controlled approach");
                // The approach point lies 20% of the way from the friend's site toward the player
                // point. For example, a friend at (0,0,10) and the player at (0,0,0) give (0,0,8).
                Vector3 over = Vector3.Lerp(sites.FriendPoint(friend), sites.PlayerPoint, .2f), ground;
                Require(resident.TryGetActivityGround(over, out ground, .35f), friend + " has actual dry approach support");
                PrepareConversationFriend(owner, friend, player, ground);
                // Set again after PrepareConversationFriend, so the resident ends the step enabled
                // with FollowMyLeader off, whatever that call changed.
                resident.enabled = true; resident.GetComponent<FollowMyLeader>().enabled = false;
            }
            // The player is moved back to its point after all seven placements, and one frame is
            // yielded before returning.
            Move(player, sites.PlayerPoint);
            yield return null;
        }
    }
}
