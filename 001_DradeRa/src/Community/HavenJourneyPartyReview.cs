/*
 * Two coroutines drive the live haven scene through its real rest and dawn-breakfast flows and
 * assert the state after each step with Require. VerifyAwayRestService starts overnight and
 * early-wake rests on the scene's single rest service and checks several cases: a calendar pause,
 * lost ownership, a save-scope switch, disabling the service, and invalid wake hours.
 * VerifyDawnBreakfast invites Violet and Tide, settles them at camp, and gates the breakfast
 * choice on hour and save validity. It then carries the outing through early rest to the bank,
 * where it either cancels or finishes the meal. Both share the canonical clock, the player's
 * control flags and the save records, which are compared byte-for-byte.
 */
using DradeRa.Atmosphere;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DradeRa.Calendar;
using DradeRa.Creatures.Dragonettes;
using DradeRa.Missions;
using DradeRa.UI;
using UnityEngine;
using UnityEngine.UI;

namespace DradeRa.Community
{
    public sealed partial class HavenJourneyPartyReview : MonoBehaviour
    {
        private bool manualReady;
        private float nextManualTrace;
        private GameObject manualPlayer;
        private WowDragonController manualMovement;
        private Camera manualCamera;
        private int manualFrame;
        public const string Flag = "-havenJourneyPartyReview";
        private string output;
        /// <summary>
        /// Scope name handed back to BeginIsolatedContractTest after the away-rest check visits
        /// "AwayRestOtherScope", so the resumed rest writes its dawn into the review's own save.
        /// </summary>
        private static string reviewSaveScope;

        private IEnumerator VerifyAwayRestService()
        {
            // LINQ Single throws unless exactly one rest service is in the scene, so duplicates or
            // a missing service stop the check here.
            HavenTreeSleepInteraction rest = UnityEngine.Object.FindObjectsByType<HavenTreeSleepInteraction>(
                FindObjectsSortMode.None).Single();
            FantasyDayNightController clock = FantasyDayNightController.Active;
            GameObject player = GameObject.FindGameObjectWithTag("Player");
            WowDragonController control = player.GetComponent<WowDragonController>();
            Rigidbody body = player.GetComponent<Rigidbody>();
            Transform camp = MoonlightCommunalCampProject.Active.CampRoot;
            DradeRaplayHud hud = FindFirstObjectByType<DradeRaplayHud>();
            Require(camp != null && rest != null && clock != null && control != null && body != null,
                "away rest uses the existing authored service and canonical player/clock");
            // Places the player 0.15 units above the camp root's origin so the rest begins at the
            // camp.
            Move(player.transform, camp.TransformPoint(new Vector3(0f, 0.15f, 0f)));

            // Both flags are captured once so every later cancel, completion or rejection can be
            // compared against the exact original values.
            bool originalControl = control.enabled;
            bool originalKinematic = body.isKinematic;
            float hour;
            int date;
            HavenDate originalDate = clock.CalendarDate;
            // Baseline day count; later checks expect exactly day + 1 and day + 2 after the first
            // and second completed rests.
            int day = originalDate.TotalDays;
            int callbacks = 0;
            bool keepResting = true;
            // Every attempt starts from 21:00, so an ordinary rest has to cross midnight to reach
            // the next dawn.
            clock.SetTimeOfDay(21f);
            // The first delegate is the ownership test the service polls while resting; flipping
            // keepResting to false simulates losing the visit. The second delegate counts
            // completions, so callbacks equals the number of dawns granted.
            Require(rest.TryBeginAwayRest(this, () => keepResting, () => callbacks++),
                "owner-validated camp rest starts the existing dawn fade");
            Require(rest.IsResting && body.isKinematic && !control.enabled,
                "rest holds the real player controls during its fade");
            // Realtime waits are used because opening the calendar sets timeScale to 0, which
            // would stall a scaled WaitForSeconds.
            yield return new WaitForSecondsRealtime(0.25f);
            hud.SetCalendarOpen(true);
            yield return null;
            // Hour sampled one frame after the calendar opens. After a further real second it must
            // differ by under 0.001 hours, showing the paused clock did not move.
            float pausedHour = clock.CurrentHour;
            yield return new WaitForSecondsRealtime(1f);
            originalDate = clock.CalendarDate;
            Require(Time.timeScale == 0f && rest.IsResting && callbacks == 0 &&
                originalDate.TotalDays == day && Mathf.Abs(clock.CurrentHour - pausedHour) < 0.001f,
                "calendar pause cannot complete rest or advance the canonical date");
            hud.SetCalendarOpen(false);
            // Ownership is withdrawn while the calendar is closed, and one frame later the rest
            // must be gone with no callback and both flags restored.
            keepResting = false;
            yield return null;
            Require(!rest.IsResting && callbacks == 0 && control.enabled == originalControl &&
                body.isKinematic == originalKinematic,
                "lost visit ownership cancels rest and restores exact player-control flags");
            keepResting = true;
            clock.SetTimeOfDay(21f);
            Require(rest.TryBeginAwayRest(this, () => keepResting, () => callbacks++),
                "interrupted rest can restart without a duplicate dawn");
            yield return new WaitForSecondsRealtime(0.25f);
            // Switches to another save scope and clears it. One frame later the rest must have
            // cancelled, and the empty scope must hold no world clock, so no dawn leaked across.
            DradeRaSave.BeginIsolatedContractTest("AwayRestOtherScope");
            DradeRaSave.ClearKnownProgress();
            yield return null;
            Require(!rest.IsResting && callbacks == 0 && !DradeRaSave.TryLoadWorldClock(out hour, out date),
                "switching save scope cancels before writing dawn into the other save");
            // The other scope is cleared again before returning, so it is left empty.
            DradeRaSave.ClearKnownProgress();
            DradeRaSave.BeginIsolatedContractTest(reviewSaveScope);
            clock.SetTimeOfDay(21f);
            Require(rest.TryBeginAwayRest(this, () => keepResting, () => callbacks++),
                "original visit can resume its own rest service");
            // A 10-second real-time cap bounds each wait. If it expires, the loop exits and the
            // following Require reports the unfinished rest.
            float deadline = Time.realtimeSinceStartup + 10f;
            while (rest.IsResting && Time.realtimeSinceStartup < deadline) yield return null;
            HavenDate completedDate = clock.CalendarDate;
            // Completion must land in the window [DawnHour, DawnHour + 0.2) on the next day, with
            // exactly one callback.
            Require(!rest.IsResting && callbacks == 1 && completedDate.TotalDays == day + 1 &&
                clock.CurrentHour >= rest.DawnHour && clock.CurrentHour < rest.DawnHour + 0.2f,
                "one completed rest reaches real dawn and advances exactly one calendar date");
            // The saved hour is a fraction of the day, hence the multiplication by 24. For
            // example, a dawn of 6 would be stored as about 0.25.
            Require(DradeRaSave.TryLoadWorldClock(out hour, out date) && date == day + 1 &&
                Mathf.Abs(hour * 24f - rest.DawnHour) < 0.01f,
                "the same world clock persists its dawn before the completion callback");
            Require(control.enabled == originalControl && body.isKinematic == originalKinematic,
                "completed dawn restores original player controls");
            Require(UnityEngine.Object.FindObjectsByType<FantasyDayNightController>(FindObjectsSortMode.None).Length == 1,
                "away rest creates no competing world clock");
            clock.SetTimeOfDay(21f);
            // A second full rest from the same evening must give callbacks == 2 and day + 2,
            // showing no dawn is reused or doubled.
            Require(rest.TryBeginAwayRest(this, () => keepResting, () => callbacks++),
                "repeat visit can use the same rest service");
            deadline = Time.realtimeSinceStartup + 10f;
            while (rest.IsResting && Time.realtimeSinceStartup < deadline) yield return null;
            Require(!rest.IsResting && callbacks == 2 && clock.CalendarDate.TotalDays == day + 2,
                "repeat rest advances its own next morning exactly once");
            clock.SetTimeOfDay(21f);
            Require(rest.TryBeginAwayRest(this, () => keepResting, () => callbacks++),
                "disable interruption starts an owned rest");
            // Checked in the same frame with no yield, so disabling the component has to cancel
            // synchronously.
            rest.enabled = false;
            Require(!rest.IsResting && callbacks == 2 && control.enabled == originalControl &&
                body.isKinematic == originalKinematic,
                "disabling the rest service cancels and restores controls without granting a morning");
            rest.enabled = true;
            float ordinaryDawn = rest.DawnHour;
            // Each rejected wake is tried with an always-true owner, so ownership is never the
            // reason for refusal. The set covers NaN, infinity, a negative hour and 0.1 past the
            // ordinary dawn.
            float[] rejectedWakes = { float.NaN, float.PositiveInfinity, -0.1f, ordinaryDawn + 0.1f };
            for (int i = 0; i < rejectedWakes.Length; i++)
            {
                float invalid = rejectedWakes[i];
                Require(!rest.TryBeginAwayRestAtHour(this, invalid, () => true, () => callbacks++),
                    "invalid chosen wake is rejected before changing the clock or player control: " +
                    invalid.ToString());
            }
            Require(!rest.IsResting && callbacks == 2 && control.enabled == originalControl &&
                body.isKinematic == originalKinematic,
                "rejected earlier wakes leave player control and existing rest history intact");
            clock.SetTimeOfDay(21f);
            // The day is re-read because the two completed rests have already advanced the
            // calendar.
            day = clock.CalendarDate.TotalDays;
            Require(rest.TryBeginAwayRestAtHour(this, 3.8f, () => keepResting, () => callbacks++),
                "explicit pre-dawn choice starts the same owned fade and clock service");
            yield return new WaitForSecondsRealtime(0.25f);
            hud.SetCalendarOpen(true);
            yield return null;
            pausedHour = clock.CurrentHour;
            yield return new WaitForSecondsRealtime(0.6f);
            Require(rest.IsResting && callbacks == 2 && clock.CalendarDate.TotalDays == day &&
                Mathf.Abs(clock.CurrentHour - pausedHour) < 0.001f,
                "the chosen pre-dawn rest also pauses without granting tomorrow");
            hud.SetCalendarOpen(false);
            // Cancelling with this component as owner must restore controls and leave the date
            // unchanged.
            rest.CancelAwayRest(this);
            yield return null;
            Require(!rest.IsResting && callbacks == 2 && clock.CalendarDate.TotalDays == day &&
                control.enabled == originalControl && body.isKinematic == originalKinematic,
                "cancelling an earlier wake restores controls without advancing the date");
            bool savedBeforeCallback = false;
            clock.SetTimeOfDay(21f);
            // The callback checks the save from inside the completion itself. It must already hold
            // day + 1 and 3.8 hours, stored as about 0.1583 of a day, proving persistence happens
            // before the callback.
            Require(rest.TryBeginAwayRestAtHour(this, 3.8f, () => true, () =>
            {
                float saved;
                int saveDay;
                callbacks++;
                savedBeforeCallback = DradeRaSave.TryLoadWorldClock(out saved, out saveDay) &&
                    saveDay == day + 1 && Mathf.Abs(saved * 24f - 3.8f) < 0.001f;
            }), "a cancelled pre-dawn rest can be explicitly chosen again");
            deadline = Time.realtimeSinceStartup + 10f;
            while (rest.IsResting && Time.realtimeSinceStartup < deadline) yield return null;
            HavenDate earlyDate = clock.CalendarDate;
            // The early wake must finish in [3.8, 4) on the next day, with the callback count
            // rising from 2 to 3.
            Require(!rest.IsResting && callbacks == 3 && savedBeforeCallback && earlyDate.TotalDays == day + 1 &&
                clock.CurrentHour >= 3.8f && clock.CurrentHour < 4f,
                "the actual early wake is saved before its one callback and advances exactly one day");
            Require(rest.DawnHour == ordinaryDawn && control.enabled == originalControl &&
                body.isKinematic == originalKinematic,
                "early wake does not change the ordinary dawn or original player-control flags");
            // At 4.5 the chosen 3.8 has already passed today. The call must refuse rather than
            // wrap to tomorrow's 3.8.
            clock.SetTimeOfDay(4.5f);
            Require(!rest.TryBeginAwayRestAtHour(this, 3.8f, () => true, () => callbacks++) && callbacks == 3,
                "an already-passed early wake cannot silently skip to another day");
            // A final ordinary rest from 21:00 confirms the early wake left DawnHour untouched:
            // callbacks reach 4 and the date moves one day.
            clock.SetTimeOfDay(21f);
            day = clock.CalendarDate.TotalDays;
            Require(rest.TryBeginAwayRest(this, () => true, () => callbacks++),
                "ordinary overnight rest remains available after choosing an earlier wake");
            deadline = Time.realtimeSinceStartup + 10f;
            while (rest.IsResting && Time.realtimeSinceStartup < deadline) yield return null;
            Require(!rest.IsResting && callbacks == 4 && clock.CalendarDate.TotalDays == day + 1 &&
                clock.CurrentHour >= ordinaryDawn && clock.CurrentHour < ordinaryDawn + 0.2f,
                "the next ordinary rest still wakes at its unchanged authored dawn");
        }

        private IEnumerator VerifyDawnBreakfast()
        {
            HavenCampVisitController visit = HavenCampVisitController.Active;
            HavenJourneyPartyController party = HavenJourneyPartyController.Active;
            FantasyDayNightController clock = FantasyDayNightController.Active;
            GameObject player = GameObject.FindGameObjectWithTag("Player");
            WowDragonController control = player.GetComponent<WowDragonController>();
            MissionTimelineController missions = FindFirstObjectByType<MissionTimelineController>();
            // Closes the mission timeline through its non-public Hide method via reflection. A 0.6
            // s real wait then lets the close finish before the modal flag is read.
            typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(missions, null);
            yield return new WaitForSecondsRealtime(0.6f);
            Require(!MissionTimelineController.IsModalOpen,
                "normal mission close releases the unrelated offer before breakfast choices");
            Transform camp = MoonlightCommunalCampProject.Active.CampRoot;
            // Keeps only Violet and Tide and orders them by RecoveryOrder, so array indices, and
            // therefore their placement offsets and standing spots, stay stable.
            DragonetteRecoveryController[] friends = FindObjectsByType<DragonetteRecoveryController>(FindObjectsSortMode.None)
                .Where(r => new[] { "Violet", "Tide" }.Contains(r.Identity.DisplayName))
                .OrderBy(r => r.RecoveryOrder)
                .ToArray();
            // Raw saved visit text kept as the reference. Several later checks require the record
            // to equal it exactly, proving nothing was rewritten.
            string legacy = DradeRaSave.LoadHavenCampVisitState();
            // Expects a record with one completed visit and no "breakfasts" key, and the
            // controller must not report a breakfast for it.
            Require(visit != null && visit.State.CompletedVisits == 1 && !visit.State.HasDawnBreakfast &&
                !legacy.Contains("breakfasts"),
                "supported older first-camp record has no invented breakfast history or eager migration");
            Require(visit.BreakfastSites != null && visit.BreakfastBank != null && visit.BreakfastCookingFire != null &&
                visit.BreakfastCookingFire.HasBothSpeciesVisuals &&
                !visit.BreakfastCookingFire.RequiresColdHearthLit,
                "breakfast reuses the existing island fire and canonical two-species cooking visuals");
            Require(MissionTimelineController.IsMissionUnlocked("haven-breakfast-before-world-wakes") &&
                !HavenIslandMissions.Satisfied("haven-breakfast-before-world-wakes",
                    HavenOccasionController.Active.State),
                "first camp independently unlocks breakfast without completing an island discovery, birthday or meal");

            foreach (DragonetteRecoveryController friend in friends)
            {
                // Each friend gets up to 30 scaled seconds to finish traversal, resident activity
                // or an assignment before being invited, so the invitation is not refused for
                // being busy.
                float ready = Time.time + 30f;
                while ((friend.IsTreeTraversalActive || friend.IsPerformingResidentActivity ||
                        friend.HasActiveAssignment) && Time.time < ready)
                    yield return null;
                Require(friend.TrySelectFromHud(), "actual breakfast invitation accepts " + friend.Identity.DisplayName);
            }
            float deadline = Time.time + 30f;
            while (friends.Any(f => f.IsTreeTraversalActive) && Time.time < deadline) yield return null;
            Require(friends.All(f => f.IsFollowingPlayer && !f.IsTreeTraversalActive),
                "breakfast companions finish their actual home departure");
            // Controls are disabled and the body made kinematic so the teleports below are not
            // undone by player physics.
            control.enabled = false;
            player.GetComponent<Rigidbody>().isKinematic = true;
            Move(player.transform, camp.Find("Midnight camp place").position);
            for (int i = 0; i < friends.Length; i++)
                Move(friends[i].transform, camp.TransformPoint(new Vector3((i * 2 - 1) * 7, 0.025f, -10.5f)));
            yield return null;
            Require(party.TryBeginNearbyCamp(out string entryReason),
                "breakfast company begins actual doorway entry: " + entryReason);
            deadline = Time.time + 180f;
            // While waiting up to 180 s for settling, a diagnostic line is logged every 15 s with
            // party flags and each friend's position, following and activity state.
            float nextCampDiagnostic = Time.time + 15f;
            while (!party.IsSettledAtCamp && Time.time < deadline)
            {
                if (Time.time >= nextCampDiagnostic)
                {
                    Debug.Log("BREAKFAST_ENTRY_DIAGNOSTIC active=" + party.IsCampActivityActive +
                        " leaving=" + party.IsLeavingCamp + " player=" + player.transform.position +
                        " friends=" + string.Join(";", friends.Select(f => f.Identity.DisplayName +
                            " position=" + f.transform.position + " following=" + f.IsFollowingPlayer +
                            " activity=" + f.IsPerformingResidentActivity)));
                    nextCampDiagnostic = Time.time + 15f;
                }
                yield return null;
            }
            Require(party.IsSettledAtCamp, "actual breakfast company reaches its assigned tent floor before the choice");

            // At noon the choice must be unavailable. At 21:00, one frame later, it must open.
            clock.SetTimeOfDay(12f);
            yield return null;
            Require(!visit.CanChooseDawnBreakfast && !visit.TryBeginDawnBreakfast(),
                "daytime cannot substitute for the early breakfast choice");
            clock.SetTimeOfDay(21f);
            yield return null;
            Require(visit.CanChooseDawnBreakfast,
                "Tide and a non-swimming guest can choose an actual early outing from settled camp");
            string occasions = DradeRaSave.LoadHavenOccasionsState();
            // Swaps in an occasions record with an unsupported version. The attempt must refuse,
            // and both saved records must remain byte-identical. The original occasions text is
            // then restored.
            const string unsupportedOccasions = "{\"version\":99}";
            DradeRaSave.SaveHavenOccasionsState(unsupportedOccasions);
            Require(!visit.TryBeginDawnBreakfast() &&
                DradeRaSave.LoadHavenOccasionsState() == unsupportedOccasions &&
                DradeRaSave.LoadHavenCampVisitState() == legacy,
                "unsupported occasion history prevents a new breakfast trip without overwriting either record");
            DradeRaSave.SaveHavenOccasionsState(occasions);
            DradeRaplayHud choiceHud = FindFirstObjectByType<DradeRaplayHud>();
            // Invokes the HUD's non-public TryOpenDawnBreakfastChoices by reflection and casts its
            // boolean result. The page must open and pause time.
            Require((bool)typeof(DradeRaplayHud).GetMethod("TryOpenDawnBreakfastChoices", Private)
                .Invoke(choiceHud, null), "contextual breakfast choice opens the actual paused calendar page");
            Require(Time.timeScale == 0f, "the real breakfast choice pauses the world");
            yield return CaptureDawnBreakfast("DawnBreakfast-choice", control);
            choiceHud.SetCalendarOpen(false);

            DragonetteRecoveryController violet = friends.Single(f => f.Identity.DisplayName == "Violet");
            var violetMovement = violet.GetComponent<FollowMyLeader>();
            // Violet's swimming flag is recorded so the cancel path can confirm the outing
            // restored it unchanged.
            bool violetSwimming = violetMovement.allowSwimming;
            int day = clock.CalendarDate.TotalDays;
            Require(visit.TryBeginDawnBreakfast() && visit.BreakfastStage == HavenDawnBreakfastStage.Resting,
                "choice starts the existing owned early-rest service");
            DradeRaplayHud hud = FindFirstObjectByType<DradeRaplayHud>();
            hud.SetCalendarOpen(true);
            yield return null;
            // One frame to apply the calendar pause, then 0.6 real seconds. The rest must still be
            // in progress, the date unchanged and sharing a meal refused.
            yield return new WaitForSecondsRealtime(0.6f);
            Require(visit.BreakfastStage == HavenDawnBreakfastStage.Resting &&
                clock.CalendarDate.TotalDays == day && !visit.TryShareDawnBreakfast(),
                "calendar pause cannot complete early rest or share a meal");
            hud.SetCalendarOpen(false);
            visit.CancelDawnBreakfast();
            yield return null;
            Require(!visit.IsDawnBreakfastActive && clock.CalendarDate.TotalDays == day &&
                DradeRaSave.LoadHavenCampVisitState() == legacy,
                "cancelled early rest preserves the exact legacy record and date");
            Require(visit.TryBeginDawnBreakfast(), "cancelled trip can be explicitly chosen again");
            // Appending a space changes the saved visit text from outside the controller. One
            // frame later the rest must have cancelled and the altered text must still be in
            // place.
            DradeRaSave.SaveHavenCampVisitState(legacy + " ");
            yield return null;
            Require(!visit.IsDawnBreakfastActive && clock.CalendarDate.TotalDays == day &&
                DradeRaSave.LoadHavenCampVisitState() == legacy + " ",
                "external saved-source change cancels owned rest before advancing a date or overwriting the changed record");
            DradeRaSave.SaveHavenCampVisitState(legacy);
            // Restores the exact legacy text and reloads it, so the controller accepts a fresh
            // outing from the unchanged record.
            visit.ReloadCurrentSave();
            Require(visit.TryBeginDawnBreakfast(),
                "supported original record can explicitly choose a fresh outing after source interruption");
            deadline = Time.time + 12f;
            while (visit.BreakfastStage != HavenDawnBreakfastStage.ToBank && Time.time < deadline) yield return null;
            Require(visit.BreakfastStage == HavenDawnBreakfastStage.ToBank &&
                clock.CalendarDate.TotalDays == day + 1 && clock.CurrentHour < 4.1f,
                "owned early rest advances one actual date before physical departure");
            deadline = Time.time + 180f;
            while (party.IsCampActivityActive && Time.time < deadline) yield return null;
            Require(!party.IsCampActivityActive && friends.All(f => f.IsFollowingPlayer),
                "actual reverse doorway routes release every invited breakfast companion");

            // Standing(0) is the player's spot, and each friend takes Standing(i + 1), lifted
            // 0.025 so all bodies start grounded.
            Move(player.transform, visit.BreakfastSites.Standing(0) + Vector3.up * 0.025f);
            for (int i = 0; i < friends.Length; i++)
                Move(friends[i].transform, visit.BreakfastSites.Standing(i + 1) + Vector3.up * 0.025f);
            yield return null;
            Require(visit.TryGatherForDawnBreakfast() && visit.BreakfastStage == HavenDawnBreakfastStage.Watching,
                "measured bank accepts physically grounded company and reserves the dry watcher");
            yield return CaptureDawnBreakfast("DawnBreakfast-bank", control);
            // Violet, the non-swimmer, must be busy watching on the bank while Tide stays a
            // following companion.
            Require(violet.IsPerformingResidentActivity &&
                    friends.Single(f => f.Identity.DisplayName == "Tide").IsFollowingPlayer,
                "non-swimmer watches on dry ground while Tide retains the actual following invitation");
            // A test-only catch and a generic cooking completion must leave the breakfast caught
            // and cooked counts at zero and sharing still refused.
            player.GetComponent<DragonFishingController>().CatchFishImmediatelyForTests();
            DradeRaSave.CompleteCookingFish();
            yield return null;
            Require(visit.BreakfastCaught == 0 && visit.BreakfastCooked == 0 && !visit.TryShareDawnBreakfast(),
                "generic or test-only supply grants cannot substitute for fresh catches, cooking and return");
            hud.SetCalendarOpen(true);
            yield return new WaitForSecondsRealtime(0.6f);
            // With the calendar open, the outing stays in Watching and a repeat gather is refused.
            Require(visit.BreakfastStage == HavenDawnBreakfastStage.Watching && !visit.TryGatherForDawnBreakfast(),
                "paused bank outing cannot repeat gathering or advance breakfast");
            hud.SetCalendarOpen(false);
            // With the "-havenDawnBreakfastMealOnly" argument, the meal is carried to completion
            // and the coroutine ends. Without it, the outing is cancelled at the bank and the
            // checks below run.
            if (System.Environment.GetCommandLineArgs().Contains("-havenDawnBreakfastMealOnly"))
            {
                yield return FinishRealDawnBreakfast(visit, party, clock, player, friends, legacy);
                yield break;
            }
            visit.CancelDawnBreakfast();
            yield return null;
            // After cancelling, Violet is released to follow, both companions remain in the party,
            // and her swimming flag matches its value from before the outing.
            Require(!violet.IsPerformingResidentActivity && violet.IsFollowingPlayer &&
                party.State.Companions.Count == 2 && violetMovement.allowSwimming == violetSwimming,
                "cancelling bank activity releases its lease while preserving invitations and existing swimming ability");
            Require(DradeRaSave.LoadHavenCampVisitState() == legacy &&
                !HavenIslandMissions.Satisfied("haven-breakfast-before-world-wakes", HavenOccasionController.Active.State),
                "unfinished actual outing preserves the exact old record and grants no breakfast receipt");
            // Audio must still be fully muted at the end of the breakfast run.
            Require(AudioListener.volume == 0f, "breakfast scene review stays muted");
        }
    }
}
