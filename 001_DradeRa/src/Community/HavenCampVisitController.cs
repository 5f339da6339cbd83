/*
 * Runs one overnight camp visit as a staged record (HavenCampVisitState). Each transition works on
 * a JSON copy of that record, and the copy is written back only when its Try-method and the save
 * call succeed. Update runs every frame: it advances the optional dawn-breakfast outing and the
 * campfire story, confirms the loaded save slot still matches, then moves the visit through
 * invite, arrival, meal, evening, rest, morning and return according to where the player and
 * companions stand. A context-action press reaches TryInteract, which acts on the breakfast stage
 * if one is running, otherwise on the visit stage. TryGetHudPrompt and TryGetCompassTarget read
 * the same state to show the matching message, action and waypoint.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DradeRa.Atmosphere;
using DradeRa.Creatures.Dragonettes;
using DradeRa.Missions;
using UnityEngine;
using DradeRa.UI;

namespace DradeRa.Community
{
    /// <summary>Owns the readable arrival, meal, rest, morning, and return of one overnight visit.</summary>
    [DisallowMultipleComponent]
    public sealed class HavenCampVisitController : MonoBehaviour, IGameplayHudSource
    {
        /// <summary>
        /// Breakfast state. breakfastSites comes from Resources in InitializeDawnBreakfast. While
        /// it, the school, bank or fire is missing, CanChooseDawnBreakfast stays false and no
        /// outing can start.
        /// </summary>
        private HavenDawnBreakfastSites breakfastSites;
        private Transform breakfastBank, breakfastSchool, breakfastCookingApproach;
        private DragonFishingController breakfastFishing;
        private DragonetteCookingFire breakfastCooking;
        /// <summary>
        /// Companions other than Tide that TryGatherForDawnBreakfast put into a journey activity;
        /// ReleaseBreakfastWatchers ends each of their activities and empties the list.
        /// </summary>
        private readonly List<DragonetteRecoveryController> breakfastWatchers = new List<DragonetteRecoveryController>();
        /// <summary>
        /// breakfastHooked records whether FishCaptured is subscribed, so the per-frame
        /// HookDawnBreakfast never subscribes twice. breakfastCookingWarning keeps the missing-fire
        /// warning to one log.
        /// </summary>
        private bool breakfastHooked, breakfastCookingWarning;
        /// <summary>
        /// EnsureBreakfastCooking scans the scene at most once per this many seconds of unscaled
        /// time, so the retry continues while the game is paused.
        /// </summary>
        private const float BreakfastCookingRetrySeconds = 1f;
        private float breakfastCookingRetryAt;
        private HavenDawnBreakfastStage breakfastStage;
        /// <summary>
        /// breakfastParty is the participant bit mask captured at start and breakfastDay the
        /// calendar day the outing counts for. caught and cooked count toward BreakfastCost.
        /// </summary>
        private int breakfastDay, breakfastParty, breakfastCaught, breakfastCooked;
        /// <summary>
        /// breakfastSource is the in-memory visit JSON and breakfastSavedSource the raw saved
        /// string, both taken at start. BreakfastValid compares both every frame, so any change to
        /// the visit record cancels the outing.
        /// </summary>
        private string breakfastSource, breakfastSavedSource;
        private float breakfastSharedSeconds;
        private HavenFriend storyChoice;
        /// <summary>
        /// storyDay and storyParty pin a campfire story to the day and party it began with.
        /// storyLine is -1 until the first line is shown.
        /// </summary>
        private int storyDay, storyParty, storyLine;
        private float storyElapsed;
        private bool storyActive;
        /// <summary>
        /// Speaking order for the story: each companion in turn gives one contribution, then
        /// storyChoice gives the follow-up.
        /// </summary>
        private readonly List<HavenFriend> storyVoices = new List<HavenFriend>();
        public const string MissionId = "haven-first-night-away";
        public HavenDawnBreakfastStage BreakfastStage => breakfastStage;
        public bool IsDawnBreakfastActive => breakfastStage != HavenDawnBreakfastStage.None;
        public int BreakfastCaught => breakfastCaught;
        public int BreakfastCooked => breakfastCooked;
        public Transform BreakfastBank => breakfastBank;
        public DragonetteCookingFire BreakfastCookingFire => breakfastCooking;
        public HavenDawnBreakfastSites BreakfastSites => breakfastSites;
        /// <summary>
        /// Counts set bits in the low eight bits of the captured mask, one fish per participant.
        /// For example, mask 0b1011 has three bits set, so the cost is 3. Bits above the eighth are
        /// not counted.
        /// </summary>
        private int BreakfastCost { get { int n = 0; for (int i = 0; i < 8; i++) if ((breakfastParty & (1 << i)) != 0) n++; return n; } }

        /// <summary>
        /// Called once from Start after ReloadCurrentSave. A missing or invalid sites asset, or a
        /// school path that finds nothing, leaves the breakfast references unset.
        /// </summary>
        private void InitializeDawnBreakfast()
        {
            breakfastSites = Resources.Load<HavenDawnBreakfastSites>("HavenDawnBreakfastSites");
            if (!breakfastSites || !breakfastSites.IsValid) { Debug.LogWarning("Dawn breakfast sites are unavailable; ordinary overnight visits remain available.", this); return; }
            breakfastSchool = GameObject.Find(breakfastSites.SchoolPath)?.transform;
            if (!breakfastSchool) return;
            // The bank and cooking-approach markers are parented to the camp without keeping world
            // position, then placed at the asset's world positions. Distance checks and the
            // compass use them, and OnDestroy destroys both.
            var bank = new GameObject("Pinewatch · dawn breakfast dry bank");
            bank.transform.SetParent(campProject.transform, false);
            bank.transform.position = breakfastSites.Bank;
            breakfastBank = bank.transform;
            var approach = new GameObject("Pinewatch · dawn breakfast cooking approach");
            approach.transform.SetParent(campProject.transform, false);
            approach.transform.position = breakfastSites.CookingApproach;
            breakfastCookingApproach = approach.transform;
            // Without a fishing controller on the player, HookDawnBreakfast does nothing, so no
            // catch can count toward breakfast.
            breakfastFishing = player ? player.GetComponent<DragonFishingController>() : null;
            HookDawnBreakfast();
        }
        /// <summary>
        /// Called at init and again every frame from UpdateDawnBreakfast. FishCooked is subscribed
        /// here only if the fire already exists; otherwise EnsureBreakfastCooking subscribes once
        /// it finds the fire.
        /// </summary>
        private void HookDawnBreakfast()
        {
            if (breakfastHooked || !breakfastFishing) return;
            breakfastFishing.FishCaptured += OnBreakfastFishCaptured;
            breakfastHooked = true;
            if (breakfastCooking) breakfastCooking.FishCooked += OnBreakfastFishCooked;
        }
        /// <summary>
        /// Finds the cooking fire lazily. It returns at once if the fire is already known, if there
        /// are no sites, if another save is loaded, before any visit has been completed, or inside
        /// the retry window.
        /// </summary>
        private void EnsureBreakfastCooking()
        {
            if (breakfastCooking || !breakfastSites || !OwnsCurrentSave || state.CompletedVisits == 0 || Time.unscaledTime < breakfastCookingRetryAt) return;
            breakfastCookingRetryAt = Time.unscaledTime + BreakfastCookingRetrySeconds;
            var fireObject = GameObject.Find(breakfastSites.FirePath);
            // Template fire: the first DragonetteCookingFire in the scene, inactive ones included,
            // named "Communal Hearth" and carrying both species visuals.
            var canonical = System.Linq.Enumerable.FirstOrDefault(
                gameObject.scene.GetRootGameObjects()
                    .SelectMany(r => r.GetComponentsInChildren<DragonetteCookingFire>(true)),
                f => f.name == "Communal Hearth" && f.HasBothSpeciesVisuals);
            // Both the fire object and the template must exist. Otherwise it warns once and tries
            // again after the retry interval.
            if (!fireObject || !canonical) { if (!breakfastCookingWarning) Debug.LogWarning("Dawn breakfast is waiting for its existing fire and canonical fish visuals.", this); breakfastCookingWarning = true; return; }
            breakfastCooking = fireObject.GetComponent<DragonetteCookingFire>();
            // If the fire object has no cooking component, one is added, given the template's fish
            // visuals and configured without the cold-hearth requirement.
            if (!breakfastCooking)
            {
                breakfastCooking = fireObject.AddComponent<DragonetteCookingFire>();
                breakfastCooking.ConfigureSpeciesVisualsFrom(canonical);
                breakfastCooking.ConfigureColdHearthRequirement(false);
            }
            // Subscribes only when capture is already hooked; if not, the next HookDawnBreakfast
            // subscribes FishCooked together with FishCaptured.
            if (breakfastHooked) breakfastCooking.FishCooked += OnBreakfastFishCooked;
        }
        /// <summary>
        /// Removes both handlers and clears the flag, so a later HookDawnBreakfast can subscribe
        /// again cleanly.
        /// </summary>
        private void UnhookDawnBreakfast()
        {
            if (!breakfastHooked) return;
            if (breakfastFishing) breakfastFishing.FishCaptured -= OnBreakfastFishCaptured;
            if (breakfastCooking) breakfastCooking.FishCooked -= OnBreakfastFishCooked;
            breakfastHooked = false;
        }
        /// <summary>
        /// Requires the party's current mask to equal the captured one exactly; adding or dropping
        /// any friend breaks the match.
        /// </summary>
        private bool BreakfastCompanyMatches => party && party.OwnsCurrentSave && party.State.ParticipantMask == breakfastParty;
        private bool BreakfastCompanySettled => party && party.OwnsCurrentSave && party.IsSettledAtCamp && HavenCampVisitState.ValidBreakfastParty(party.State.ParticipantMask);
        /// <summary>
        /// At or after the dawn hour, the outing belongs to the next calendar day. If DawnHour were
        /// 5, 22:00 on day 10 gives day 11, while 03:00 on day 10 gives day 10.
        /// </summary>
        private int ProposedBreakfastDay => clock.CalendarDate.TotalDays + (clock.CurrentHour >= dawnService.DawnHour ? 1 : 0);
        /// <summary>
        /// Hour window: at or after the dawn hour, or before LatestStartHour. The day int.MaxValue
        /// after dawn is excluded because ProposedBreakfastDay would add 1 to it and overflow.
        /// </summary>
        public bool CanChooseDawnBreakfast => isActiveAndEnabled && OwnsCurrentSave && HavenOccasionController.Active && HavenOccasionController.Active.OwnsCurrentSave &&
            breakfastSites && breakfastSites.IsValid && breakfastBank && breakfastSchool && breakfastCooking && !IsDawnBreakfastActive && !state.IsAway &&
            !storyActive && !sharingEvening && !HavenJourneyPartyController.HasActiveStory() && PlayerInside && BreakfastCompanySettled && dawnService.IsRestWindow && !dawnService.IsResting &&
            ((clock.CurrentHour >= dawnService.DawnHour || clock.CurrentHour < breakfastSites.LatestStartHour) && !(clock.CalendarDate.TotalDays == int.MaxValue && clock.CurrentHour >= dawnService.DawnHour)) &&
            state.CanRememberDawnBreakfast(ProposedBreakfastDay, party.State.ParticipantMask);
        /// <summary>
        /// Before snapshotting, re-reads both save records. The saved visit must parse and
        /// serialize identically to the in-memory state, so the outing starts only from a record
        /// that matches what is stored.
        /// </summary>
        public bool TryBeginDawnBreakfast()
        {
            string saved = DradeRaSave.LoadHavenCampVisitState();
            if (Time.timeScale <= 0 || !CanChooseDawnBreakfast || !HavenOccasionsState.TryRead(DradeRaSave.LoadHavenOccasionsState(), out _) ||
                !HavenCampVisitState.TryRead(saved, out var expected) || expected.ToJson() != state.ToJson()) return false;
            breakfastParty = party.State.ParticipantMask;
            breakfastDay = ProposedBreakfastDay;
            breakfastSource = state.ToJson();
            breakfastSavedSource = saved;
            breakfastCaught = breakfastCooked = 0;
            breakfastSharedSeconds = 0f;
            // Before the wake hour, or in the evening at or after the dawn hour, the party first
            // rests until WakeHour. The rest stays alive only while the outing is valid, and its
            // callback moves the stage to Waking. If WakeHour has already passed before dawn, the
            // party leaves for the bank at once. If rest cannot start, everything is undone.
            if (clock.CurrentHour >= dawnService.DawnHour || clock.CurrentHour < breakfastSites.WakeHour)
            {
                breakfastStage = HavenDawnBreakfastStage.Resting;
                if (!dawnService.TryBeginAwayRestAtHour(this, breakfastSites.WakeHour,
                    () => BreakfastValid() && PlayerInside && BreakfastCompanySettled && (breakfastStage == HavenDawnBreakfastStage.Resting || breakfastStage == HavenDawnBreakfastStage.Waking),
                    () => breakfastStage = HavenDawnBreakfastStage.Waking)) { CancelDawnBreakfast(); return false; }
            }
            else LeaveForBreakfastBank();
            return true;
        }
        /// <summary>
        /// Ends the camp activity so the party walks out of the tent; the stage becomes ToBank.
        /// </summary>
        private void LeaveForBreakfastBank()
        {
            breakfastStage = HavenDawnBreakfastStage.ToBank;
            party.EndCampActivity(true);
        }
        /// <summary>
        /// Every companion must be a found resident that is following, not on a tree path, grounded
        /// and within BankRadius of the bank on the ground plane. With no companions the check
        /// passes.
        /// </summary>
        private bool WatchersReady()
        {
            foreach (var friend in party.State.Companions)
                if (!residents.TryGetValue(friend, out var guest) || !guest || !guest.IsFollowingPlayer || guest.IsTreeTraversalActive || !Grounded(guest.transform) ||
                    PlanarDistance(guest.transform.position, breakfastBank.position) > breakfastSites.BankRadius) return false;
            return true;
        }
        /// <summary>
        /// Tide is not held as a watcher, so Tide keeps following the player into the water. If any
        /// other friend refuses the journey activity, the friends already held are released and the
        /// stage stays ToBank.
        /// </summary>
        public bool TryGatherForDawnBreakfast()
        {
            if (Time.timeScale <= 0 || breakfastStage != HavenDawnBreakfastStage.ToBank || !BreakfastValid() || !Grounded(player) ||
                PlanarDistance(player.position, breakfastBank.position) > breakfastSites.BankRadius || party.IsCampActivityActive || !WatchersReady()) return false;
            foreach (var friend in party.State.Companions)
            {
                var guest = residents[friend];
                if (friend != HavenFriend.Tide)
                {
                    if (!guest.TryBeginJourneyActivity(this, guest.transform)) { ReleaseBreakfastWatchers(); return false; }
                    breakfastWatchers.Add(guest);
                }
                // Each companion, Tide included, shows a stage line for four seconds.
                guest.GetComponent<DragonetteSocialActivityPresentation>()?.ShowOccasionResponse(BreakfastNotice(friend), 4f);
            }
            breakfastStage = HavenDawnBreakfastStage.Watching;
            return true;
        }
        /// <summary>
        /// One line per named friend; any other friend gets the default line.
        /// </summary>
        private static string BreakfastNotice(HavenFriend friend) => friend switch
        { HavenFriend.Tide => "The water\nis waking.", HavenFriend.Gale => "The sky\nis changing.", HavenFriend.Rosie => "The first\nbirds!",
            HavenFriend.Glimmer => "The old marks\nlook clearer.", HavenFriend.Violet => "I'll watch\nour way back.", HavenFriend.Blaze => "A little flash —\nlike a spark.",
            _ => "So quiet\nout here." };
        /// <summary>
        /// While Resting, the day and hour limits are skipped because the rest itself moves the
        /// clock. In later stages the clock must still be on breakfastDay and before
        /// LatestServeHour.
        /// </summary>
        private bool BreakfastValid() => isActiveAndEnabled && OwnsCurrentSave && BreakfastCompanyMatches && !state.IsAway && state.ToJson() == breakfastSource && DradeRaSave.LoadHavenCampVisitState() == breakfastSavedSource &&
            !HavenJourneyPartyController.HasActiveStory() && (breakfastStage == HavenDawnBreakfastStage.Resting || (clock.CalendarDate.TotalDays == breakfastDay && clock.CurrentHour < breakfastSites.LatestServeHour));
        /// <summary>
        /// The flag passed to EndJourneyActivity is true only while the guest is still a companion
        /// in the party of the current save.
        /// </summary>
        private void ReleaseBreakfastWatchers()
        {
            foreach (var guest in breakfastWatchers)
                if (guest) guest.EndJourneyActivity(this, OwnsCurrentSave && party && party.OwnsCurrentSave && party.State.Companions.Any(f => residents.TryGetValue(f, out var g) && g == guest));
            breakfastWatchers.Clear();
        }
        /// <summary>
        /// A catch counts only while Watching, before the dawn hour, for a fish under the breakfast
        /// school, with Tide following within companyRadius and sharing the swim. With a cost of 3,
        /// the third valid catch releases the watchers and moves the stage to Returning.
        /// </summary>
        private void OnBreakfastFishCaptured(RespawningCatchableFish fish)
        {
            if (Time.timeScale <= 0 || breakfastStage != HavenDawnBreakfastStage.Watching || !BreakfastValid() || clock.CurrentHour >= dawnService.DawnHour || !fish ||
                !fish.transform.IsChildOf(breakfastSchool) || !residents.TryGetValue(HavenFriend.Tide, out var tide) || !tide || !tide.IsFollowingPlayer || tide.IsTreeTraversalActive ||
                Vector3.Distance(tide.transform.position, player.position) > companyRadius || !tide.GetComponent<FollowMyLeader>() || !tide.GetComponent<FollowMyLeader>().IsSharingSwimming) return;
            // The pre-increment counts this catch before it is compared with the cost.
            if (++breakfastCaught < BreakfastCost) return;
            ReleaseBreakfastWatchers();
            breakfastStage = HavenDawnBreakfastStage.Returning;
        }
        /// <summary>
        /// A cooked fish counts only while Returning, with all fish caught, the company settled and
        /// the player grounded at the fire. The count is clamped to the cost, so extra cooking does
        /// not push it higher.
        /// </summary>
        private void OnBreakfastFishCooked(FantasyFishSpecies species)
        {
            if (Time.timeScale <= 0 || breakfastStage != HavenDawnBreakfastStage.Returning || !BreakfastValid() || !BreakfastCompanySettled || !Grounded(player) || !breakfastCooking.IsPlayerAtFire || breakfastCaught < BreakfastCost) return;
            breakfastCooked = Mathf.Min(BreakfastCost, breakfastCooked + 1);
        }
        /// <summary>
        /// Runs first in Update. It completes the breakfast mission if the occasion record already
        /// satisfies it, even when no outing is running.
        /// </summary>
        private void UpdateDawnBreakfast()
        {
            HookDawnBreakfast();
            EnsureBreakfastCooking();
            if (OwnsCurrentSave && HavenIslandMissions.Satisfied("haven-breakfast-before-world-wakes", HavenOccasionController.Active?.State) &&
                DradeRa.Missions.MissionTimelineController.IsAccepted("haven-breakfast-before-world-wakes") &&
                !DradeRa.Missions.MissionTimelineController.IsComplete("haven-breakfast-before-world-wakes"))
                DradeRa.Missions.MissionTimelineController.NotifyMissionCompleted("haven-breakfast-before-world-wakes");
            if (!IsDawnBreakfastActive) return;
            // Any broken validity condition, such as a save change, party change or missed serving
            // time, cancels the outing before stage logic runs.
            if (!BreakfastValid()) { CancelDawnBreakfast(); return; }
            if (Time.timeScale <= 0) return;
            // Waking lasts until the owned rest has really ended; then the party heads to the
            // bank.
            if (breakfastStage == HavenDawnBreakfastStage.Waking && !dawnService.IsResting) LeaveForBreakfastBank();
            // Watching is abandoned at the dawn hour, when the player strays beyond WatchRange, or
            // when any watcher is gone, off the ground, off the bank or cannot be held near the
            // player.
            if (breakfastStage == HavenDawnBreakfastStage.Watching && (clock.CurrentHour >= dawnService.DawnHour || PlanarDistance(player.position, breakfastBank.position) > breakfastSites.WatchRange ||
                breakfastWatchers.Any(g => !g || !Grounded(g.transform) || PlanarDistance(g.transform.position, breakfastBank.position) > breakfastSites.BankRadius || !g.HoldWithinResidentActivity(this, player.position)))) CancelDawnBreakfast();
            if (breakfastStage == HavenDawnBreakfastStage.Sharing)
            {
                // Sharing needs the player inside, the company settled and the hour at or after
                // dawn; otherwise the outing is cancelled.
                if (!PlayerInside || !BreakfastCompanySettled || clock.CurrentHour < dawnService.DawnHour) { CancelDawnBreakfast(); return; }
                if ((breakfastSharedSeconds += Time.deltaTime) < breakfastSites.SharingSeconds) return;
                var next = Copy();
                // The memory is committed only if both the record update and the dedicated save
                // call succeed. On failure the stage drops back to Returning and the sharing timer
                // restarts, so the player can try sharing again.
                if (next != null && next.TryRememberDawnBreakfast(breakfastDay, breakfastParty) && DradeRaSave.TryCommitDawnBreakfast(next.ToJson()))
                {
                    state = next;
                    HavenOccasionController.Active?.ReloadMemoriesFromCurrentSave();
                    if (DradeRa.Missions.MissionTimelineController.IsAccepted("haven-breakfast-before-world-wakes")) DradeRa.Missions.MissionTimelineController.NotifyMissionCompleted("haven-breakfast-before-world-wakes");
                    // Cancel doubles as the reset after success, clearing the counts and
                    // snapshots.
                    CancelDawnBreakfast();
                }
                else { breakfastStage = HavenDawnBreakfastStage.Returning; breakfastSharedSeconds = 0f; }
            }
        }
        /// <summary>
        /// Sharing needs dawn to have arrived, the full catch and cook counts, and enough cooked
        /// fish in the inventory for every participant.
        /// </summary>
        public bool TryShareDawnBreakfast()
        {
            if (Time.timeScale <= 0 || breakfastStage != HavenDawnBreakfastStage.Returning || !BreakfastValid() || !PlayerInside || !BreakfastCompanySettled || clock.CurrentHour < dawnService.DawnHour ||
                breakfastCaught < BreakfastCost || breakfastCooked < BreakfastCost || DradeRaSave.CookedFishInventory < BreakfastCost) return false;
            breakfastStage = HavenDawnBreakfastStage.Sharing;
            breakfastSharedSeconds = 0f;
            return true;
        }
        /// <summary>
        /// Does nothing when no outing is active. Otherwise it releases the rest hold this
        /// component owns and the held watchers, then resets every counter and snapshot.
        /// </summary>
        public void CancelDawnBreakfast()
        {
            if (!IsDawnBreakfastActive) return;
            dawnService?.CancelAwayRest(this);
            ReleaseBreakfastWatchers();
            breakfastStage = HavenDawnBreakfastStage.None;
            breakfastCaught = breakfastCooked = 0;
            breakfastSource = breakfastSavedSource = null;
            breakfastSharedSeconds = 0f;
        }
        /// <summary>
        /// Cooking is still needed if fewer than cost fish were cooked here, or if the shared
        /// inventory has dropped below the cost since.
        /// </summary>
        private bool NeedsBreakfastCooking => breakfastCooked < BreakfastCost || DradeRaSave.CookedFishInventory < BreakfastCost;
        /// <summary>
        /// While Returning, the order is: share first, then cook one fish, then re-enter camp. One
        /// press does the first of these that applies.
        /// </summary>
        private bool TryInteractDawnBreakfast()
        {
            if (breakfastStage == HavenDawnBreakfastStage.ToBank) return TryGatherForDawnBreakfast();
            if (breakfastStage == HavenDawnBreakfastStage.Returning)
            {
                if (TryShareDawnBreakfast()) return true;
                if (BreakfastValid() && BreakfastCompanySettled && Grounded(player) && breakfastCooking.IsPlayerAtFire && NeedsBreakfastCooking) return breakfastCooking.CookOneFish();
                if (NearCamp && !party.IsCampActivityActive) return party.TryBeginNearbyCamp(out campEntryFeedback);
            }
            return false;
        }
        private bool TryGetDawnBreakfastPrompt(out GameplayHudPrompt prompt)
        {
            prompt = default;
            if (!IsDawnBreakfastActive) return false;
            // The default case covers Returning.
            string action = "", message = breakfastStage switch
            {
                HavenDawnBreakfastStage.Resting or HavenDawnBreakfastStage.Waking => "Resting together until our chosen early wake.",
                HavenDawnBreakfastStage.ToBank => "Leave through the doorway together and meet Tide on the dry bank below camp.",
                HavenDawnBreakfastStage.Watching => $"Find breakfast with Tide before dawn: {breakfastCaught}/{BreakfastCost} fish. Swim beside a fish and click to catch it. Our friends are watching from dry ground.",
                HavenDawnBreakfastStage.Sharing => "Stay together while we share breakfast as the island wakes.",
                _ => $"Return and settle at camp. Cook our breakfast at the nearby fire: {breakfastCooked}/{BreakfastCost}. Share it after dawn. Cook more if our shared supplies have been used."
            };
            // The action label is offered only when the matching Try-method would pass its
            // position checks, so a press with no label shown does nothing.
            if (breakfastStage == HavenDawnBreakfastStage.ToBank && Grounded(player) && !party.IsCampActivityActive && WatchersReady() && PlanarDistance(player.position, breakfastBank.position) <= breakfastSites.BankRadius) action = "Gather on the dry bank";
            // Returning actions are ranked the same way as TryInteractDawnBreakfast: enter camp,
            // then cook, then share.
            if (breakfastStage == HavenDawnBreakfastStage.Returning)
            {
                if (NearCamp && !party.IsCampActivityActive) action = "Enter and settle at camp together";
                else if (BreakfastCompanySettled && breakfastCooking.IsPlayerAtFire && !breakfastCooking.IsCooking && NeedsBreakfastCooking) action = "Cook breakfast at the fire";
                else if (PlayerInside && BreakfastCompanySettled && breakfastCaught >= BreakfastCost && breakfastCooked >= BreakfastCost && clock.CurrentHour >= dawnService.DawnHour && DradeRaSave.CookedFishInventory >= BreakfastCost) action = "Share our dawn breakfast";
            }
            prompt = new GameplayHudPrompt("Breakfast Before the World Wakes", message, action.Length > 0 ? DradeRaControls.ContextActionLabel : "", action, 138, new Color(.6f, .9f, 1f));
            return true;
        }
        public bool IsSharingCampfireStory => storyActive;
        public float CampfireStoryElapsed => storyElapsed;
        public string CampfireStoryText { get; private set; } = "";
        /// <summary>
        /// Allows one story per calendar day: either no story has been heard yet, or today is later
        /// than LatestStoryDay. The visit must be in MealShared or EveningShared.
        /// </summary>
        public bool CanChooseCampfireStory => OwnsCurrentSave && !storyActive && !sharingEvening && Settled && dawnService && dawnService.IsRestWindow && !dawnService.IsResting &&
            !HavenJourneyPartyController.HasActiveStory() && (state.Stage == HavenCampVisitStage.MealShared || state.Stage == HavenCampVisitStage.EveningShared) &&
            (!state.HasCampfireStory || clock.CalendarDate.TotalDays > state.LatestStoryDay);
        public bool CanFollowCampfireFriend(HavenFriend friend) => CanChooseCampfireStory && state.CanRememberCampfireStory(friend, clock.CalendarDate.TotalDays);
        /// <summary>
        /// Requires the saved visit to equal the in-memory state. Companion order is fixed now, so
        /// later party changes do not reorder the lines.
        /// </summary>
        public bool TryBeginCampfireStory(HavenFriend friend)
        {
            if (Time.timeScale <= 0 || !CanFollowCampfireFriend(friend) || DradeRaSave.LoadHavenCampVisitState() != state.ToJson()) return false;
            storyVoices.Clear();
            storyVoices.AddRange(party.State.Companions);
            storyChoice = friend;
            storyDay = clock.CalendarDate.TotalDays;
            storyParty = state.PartyMask;
            storyElapsed = 0f;
            storyLine = -1;
            storyActive = true;
            ShowCampfireLine(0);
            return true;
        }
        private void ShowCampfireLine(int line)
        {
            storyLine = line;
            var speaker = line < storyVoices.Count ? storyVoices[line] : storyChoice;
            bool heard = state.HasHeardStory(HavenCampfireConversation.Topic(speaker));
            string words = line < storyVoices.Count ? HavenCampfireConversation.Contribution(speaker, heard) : HavenCampfireConversation.FollowUp(speaker, heard);
            CampfireStoryText = $"{speaker}: {words}";
            if (residents.TryGetValue(speaker, out var guest) && guest) guest.GetComponent<DragonetteSocialActivityPresentation>()?.ShowOccasionResponse(words, 3f);
        }
        private void UpdateCampfireStory()
        {
            if (!storyActive) return;
            // Stops without saving if ownership, settling, the rest window, party, day, story
            // eligibility or the saved record changes mid-story.
            if (!OwnsCurrentSave || !Settled || !dawnService || !dawnService.IsRestWindow || dawnService.IsResting || HavenJourneyPartyController.HasActiveStory() || state.PartyMask != storyParty ||
                clock.CalendarDate.TotalDays != storyDay || !state.CanRememberCampfireStory(storyChoice, storyDay) || DradeRaSave.LoadHavenCampVisitState() != state.ToJson()) { StopCampfireStory(); return; }
            if (Time.timeScale <= 0) return;
            storyElapsed += Time.deltaTime;
            // A new line every 2.5 seconds, capped at the follow-up. With three companions, lines
            // start at 0, 2.5 and 5 seconds, the follow-up at 7.5, and the story completes at 10.
            var line = Mathf.Min(storyVoices.Count, Mathf.FloorToInt(storyElapsed / 2.5f));
            if (line != storyLine) ShowCampfireLine(line);
            if (storyElapsed < (storyVoices.Count + 1) * 2.5f) return;
            var next = Copy();
            // A finished story from the MealShared stage also counts as the shared evening. If the
            // update or the commit fails, state is left unchanged and the story just stops.
            if (next != null && next.TryRememberCampfireStory(storyChoice, storyDay))
            {
                if (next.Stage == HavenCampVisitStage.MealShared) next.TryShareEvening();
                if (DradeRaSave.TryCommitCampfireStory(next.ToJson()))
                {
                    state = next;
                    HavenOccasionController.Active?.ReloadMemoriesFromCurrentSave();
                }
            }
            StopCampfireStory();
        }
        /// <summary>
        /// Also used as the abort path; only transient fields are reset and no memory is saved.
        /// </summary>
        public void StopCampfireStory()
        {
            storyActive = false;
            storyVoices.Clear();
            storyElapsed = 0f;
            storyLine = -1;
            CampfireStoryText = "";
        }

        /// <summary>
        /// Set at the end of Start's setup and cleared in OnDestroy only if it still points here.
        /// </summary>
        public static HavenCampVisitController Active { get; private set; }
        /// <summary>
        /// Manual entry attempts in TryInteract show their feedback for eight seconds. Automatic
        /// attempts overwrite the text without extending that time.
        /// </summary>
        public string CampEntryFeedback => Time.time < campEntryFeedbackUntil ? campEntryFeedback : string.Empty;
        public MoonlightCommunalCampProject CampProject => campProject;
        [SerializeField] private MoonlightCommunalCampProject campProject;
        [SerializeField] private HavenTreeSleepInteraction dawnService;
        [SerializeField] private Transform homeAnchor;
        [SerializeField, Min(2f)] private float homeRadius = 18f;
        [SerializeField, Min(2f)] private float companyRadius = 12f;
        [SerializeField, Min(1f)] private float eveningSeconds = 8f;

        /// <summary>
        /// Current visit record. The Try-methods work on copies of it, and it is replaced only
        /// after a successful save.
        /// </summary>
        private HavenCampVisitState state;
        /// <summary>
        /// Save key and slot recorded at load; OwnsCurrentSave compares them with the live save so
        /// a slot switch turns off all behaviour.
        /// </summary>
        private string loadedKey, campEntryFeedback = string.Empty;
        private int loadedSlot;
        private Transform player;
        private WowDragonController playerController;
        private FantasyDayNightController clock;
        private HavenJourneyPartyController party;
        private float campEntryFeedbackUntil, eveningStarted;
        private float nextAutomaticEntryAttempt;
        /// <summary>
        /// departureSequenceBefore holds the party's completed-departure count at BeginDeparture;
        /// any change means the walk-out finished. observedDepartureRequests is the last request
        /// count seen; a new request pauses automatic entry.
        /// </summary>
        private uint departureSequenceBefore, observedDepartureRequests;
        private bool automaticEntryPaused;
        /// <summary>
        /// Friend to dragonette lookup, filled in Start by parsing each resident's display name as
        /// a HavenFriend.
        /// </summary>
        private readonly Dictionary<HavenFriend, DragonetteRecoveryController> residents = new Dictionary<HavenFriend, DragonetteRecoveryController>();
        /// <summary>
        /// Reusable raycast buffer for Grounded; 32 hits at most per query.
        /// </summary>
        private readonly RaycastHit[] groundHits = new RaycastHit[32];
        private bool sharingEvening, waitingForDeparture, departedThisSession;

        public void Configure(MoonlightCommunalCampProject project, HavenTreeSleepInteraction service, Transform home)
        {
            campProject = project;
            dawnService = service;
            homeAnchor = home;
        }
        /// <summary>
        /// Waits one frame before reading the clock and party singletons. If any required reference
        /// is missing, it logs an error and disables the component.
        /// </summary>
        private IEnumerator Start()
        {
            yield return null;
            if (!campProject || !dawnService || !homeAnchor || !FantasyDayNightController.Active || !HavenJourneyPartyController.Active)
            { Debug.LogError("Overnight visits require the completed camp, existing dawn service, Haven home and canonical party/clock.", this); enabled = false; yield break; }
            clock = FantasyDayNightController.Active; party = HavenJourneyPartyController.Active;
            player = GameObject.FindGameObjectWithTag("Player")?.transform;
            playerController = player ? player.GetComponent<WowDragonController>() : null;
            // Only active residents are searched, and TryAdd keeps the first match for each
            // friend.
            foreach (var root in gameObject.scene.GetRootGameObjects())
                foreach (var guest in root.GetComponentsInChildren<DragonetteRecoveryController>(false))
                    if (guest.Identity && Enum.TryParse(guest.Identity.DisplayName, out HavenFriend friend)) residents.TryAdd(friend, guest);
            Active = this;
            ReloadCurrentSave();
            InitializeDawnBreakfast();
        }
        /// <summary>
        /// Drops every transient activity and any rest this component owns, then records the active
        /// save key and slot before reading the record.
        /// </summary>
        public void ReloadCurrentSave()
        {
            CancelDawnBreakfast(); StopCampfireStory();
            StopOwnedRest();
            sharingEvening = waitingForDeparture = departedThisSession = false;
            loadedKey = DradeRaSave.HavenCampVisitStateKey; loadedSlot = DradeRaSave.ActiveSlotIndex;
            // Starts from the party's current request count, so an earlier departure request does
            // not pause automatic entry.
            observedDepartureRequests = party ? party.RequestedCampDepartures : default;
            automaticEntryPaused = false;
            if (!HavenCampVisitState.TryRead(DradeRaSave.LoadHavenCampVisitState(), out state))
                Debug.LogWarning("Unsupported overnight visit; preserving its record without charging food or awarding memories.", this);
        }
        private bool PartyMatches => party && party.OwnsCurrentSave && party.State.ParticipantMask == state.PartyMask;
        private bool NearHome => player && homeAnchor && PlanarDistance(player.position, homeAnchor.position) <= homeRadius;
        private bool NearCamp => player && campProject && campProject.IsComplete && Vector3.Distance(player.position, campProject.transform.position) <= 20f;
        /// <summary>
        /// The interior floor is a box in the camp root's local space: half-widths 8 on x and 5 on
        /// z, within 0.65 vertically. The player must also be grounded.
        /// </summary>
        private bool PlayerInside => NearCamp && campProject.CampRoot && InsideFloor(campProject.CampRoot.InverseTransformPoint(player.position)) && Grounded(player);
        private static bool InsideFloor(Vector3 local) => Mathf.Abs(local.x) <= 8f && Mathf.Abs(local.z) <= 5f && Mathf.Abs(local.y) <= .65f;
        private bool Settled => PartyMatches && PlayerInside && party.IsSettledAtCamp;
        /// <summary>
        /// Distance on the horizontal plane only. For example, (0,10,0) and (3,0,4) are 5 apart.
        /// </summary>
        private static float PlanarDistance(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;
        /// <summary>
        /// A flying or swimming player is never grounded. The ray starts 0.35 above the actor and
        /// runs 1.05 down, reaching 0.7 below its origin. A full buffer counts as not grounded.
        /// Hits on the actor itself, any dragonette or any dragon controller are skipped. A hit
        /// counts if its slope is at most 34 degrees (normal.y at least about 0.83) and it lies
        /// within 0.65 of the actor's height.
        /// </summary>
        private bool Grounded(Transform actor)
        {
            if (!actor || (actor == player && playerController && (playerController.IsFlying || playerController.IsSwimming))) return false;
            int count = Physics.RaycastNonAlloc(actor.position + Vector3.up * .35f, Vector3.down, groundHits, 1.05f, ~0, QueryTriggerInteraction.Ignore);
            if (count == groundHits.Length) return false;
            for (int i = 0; i < count; i++)
            {
                var h = groundHits[i];
                if (h.collider.transform.IsChildOf(actor) || h.collider.GetComponentInParent<DragonetteRecoveryController>() || h.collider.GetComponentInParent<WowDragonController>()) continue;
                if (h.normal.y >= Mathf.Cos(34f * Mathf.Deg2Rad) && Mathf.Abs(actor.position.y - h.point.y) <= .65f) return true;
            }
            return false;
        }
        private bool CompanyAtHome()
        {
            if (!NearHome) return false;
            return CompanyReadyNearby();
        }
        /// <summary>
        /// Needs at least one companion, no active camp activity, a grounded player, and every
        /// companion following, off tree paths, grounded and within companyRadius.
        /// </summary>
        private bool CompanyReadyNearby()
        {
            if (!Grounded(player) || !party || !party.OwnsCurrentSave || party.State.Companions.Count == 0 || party.IsCampActivityActive) return false;
            foreach (var friend in party.State.Companions)
                if (!residents.TryGetValue(friend, out var guest) || !guest || !guest.IsFollowingPlayer || guest.IsTreeTraversalActive ||
                    PlanarDistance(guest.transform.position, player.position) > companyRadius || !Grounded(guest.transform)) return false;
            return true;
        }
        /// <summary>
        /// At home the whole company must stand nearby. At the camp either that holds, or the
        /// player is inside with a party already settled there.
        /// </summary>
        private bool CompanyForInvitation()
        {
            if (NearHome && CompanyAtHome()) return true;
            if (!NearCamp) return false;
            if (CompanyReadyNearby()) return true;
            return PlayerInside && party && party.OwnsCurrentSave && party.State.Companions.Count > 0 && party.IsSettledAtCamp;
        }
        /// <summary>
        /// Generic stage save that also marks progress. The meal, story, breakfast and homecoming
        /// steps use their own commit calls and assign state only when those succeed.
        /// </summary>
        private void Save(HavenCampVisitState next)
        {
            state = next;
            DradeRaSave.SaveHavenCampVisitState(state.ToJson());
            DradeRaSave.MarkProgress();
        }
        /// <summary>
        /// JSON round trip that gives a separate working copy; returns null if the record does not
        /// parse back.
        /// </summary>
        private HavenCampVisitState Copy() => HavenCampVisitState.TryRead(state.ToJson(), out var copy) ? copy : null;

        /// <summary>
        /// The breakfast and story updates run before the ownership check, so each can cancel
        /// itself when the save changes.
        /// </summary>
        private void Update()
        {
            UpdateDawnBreakfast();
            UpdateCampfireStory();
            if (!OwnsCurrentSave) { StopCampfireStory(); StopOwnedRest(); sharingEvening = false; return; }
            if (party && party.OwnsCurrentSave)
            {
                // A new departure request pauses automatic re-entry until the player leaves the
                // interior or the party stops matching.
                if (observedDepartureRequests != party.RequestedCampDepartures) { observedDepartureRequests = party.RequestedCampDepartures; automaticEntryPaused = true; }
                if (!PlayerInside || !PartyMatches) automaticEntryPaused = false;
            }
            // An away visit whose party no longer matches is held as it is: nothing advances until
            // the same friends return.
            if (state.IsAway && party && party.OwnsCurrentSave && !PartyMatches) { StopCampfireStory(); StopOwnedRest(); sharingEvening = false; return; }
            if (Time.timeScale <= 0 || HavenJourneyPartyController.HasActiveStory()) return;
            // Departure counts as done once the party's completed-departure count has moved past
            // the value recorded in BeginDeparture.
            if (waitingForDeparture && PartyMatches && !party.IsCampActivityActive && party.CompletedCampDepartures != departureSequenceBefore) { departedThisSession = true; waitingForDeparture = false; }
            if (state.Stage == HavenCampVisitStage.Invited && Settled) { var arrived = Copy(); if (arrived.TryArrive()) Save(arrived); }
            // The evening also starts on its own once the company is settled and rest is possible,
            // without a button press.
            if (state.Stage == HavenCampVisitStage.MealShared && Settled && dawnService.CanRestNow && !sharingEvening)
            { sharingEvening = true; eveningStarted = Time.time; ShowCompany("I'm glad we came together.", "I remember our first night here."); }
            if (sharingEvening)
            {
                if (!Settled || state.Stage != HavenCampVisitStage.MealShared) sharingEvening = false;
                else if (Time.time - eveningStarted >= eveningSeconds) { var eve = Copy(); if (eve.TryShareEvening()) Save(eve); sharingEvening = false; }
            }
            // Fallback wake for when the dawn callback did not run: still in Resting, no rest
            // running, and the target day reached.
            if (state.Stage == HavenCampVisitStage.Resting && !dawnService.IsResting && clock.CalendarDate.TotalDays >= state.RestUntilDay) OnDawn();
            // The interrupted camp party reformed away from the tent. Entry is safe only once it is
            // grounded and snapped back inside the foundation, so never try during a timed retreat.
            if (state.IsAway && PartyMatches && !automaticEntryPaused && !party.IsCampActivityActive && Time.time >= nextAutomaticEntryAttempt &&
                PlayerInside && party.State.Companions.Count > 0 && state.Stage != HavenCampVisitStage.Returning)
            {
                // Automatic entry is tried at most once per second while the party stands inside
                // without camp activity.
                nextAutomaticEntryAttempt = Time.time + 1f;
                party.TryBeginNearbyCamp(out campEntryFeedback);
            }
            // In the morning, walking out of the interior while the party is settled or leaving
            // starts the return home.
            if (state.Stage == HavenCampVisitStage.Morning && PartyMatches && NearCamp && !PlayerInside && (party.IsSettledAtCamp || party.IsLeavingCamp))
            { var leaving = Copy(); if (leaving.TryBeginReturn()) { Save(leaving); BeginDeparture(); } }
            if (state.Stage == HavenCampVisitStage.Returning && departedThisSession && PartyMatches && CompanyAtHome()) TryInteract();
            // The context press is acted on only when a prompt offers an action and the HUD grants
            // this component the press.
            if (!DradeRa.Missions.MissionTimelineController.BlocksContextInput && DradeRaControls.ContextActionPressed && TryGetHudPrompt(out var prompt) && prompt.Action.Length > 0 && DradeRa.UI.DradeRaplayHud.TryClaimContextAction(this)) TryInteract();
        }

        public bool TryInteract()
        {
            // While an outing is active, every press goes to the breakfast logic and the visit
            // stages are skipped.
            if (IsDawnBreakfastActive) return Time.timeScale > 0 && OwnsCurrentSave && TryInteractDawnBreakfast();
            if (IsSharingCampfireStory || !OwnsCurrentSave || Time.timeScale <= 0 || HavenJourneyPartyController.HasActiveStory() || !campProject.IsComplete ||
                dawnService.IsResting) return false;
            var next = Copy();
            if (state.Stage == HavenCampVisitStage.None)
            {
                // Invitation needs a past visit or one of the two missions accepted, a company
                // ready for invitation, and an accepted invite recorded with today's day.
                if ((HasFirstVisit || DradeRa.Missions.MissionTimelineController.IsAccepted(MissionId) || DradeRa.Missions.MissionTimelineController.IsAccepted("haven-around-the-campfire")) &&
                    CompanyForInvitation() && next.TryInvite(party.State.ParticipantMask, clock.CalendarDate.TotalDays)) { Save(next); return true; }
                return false;
            }
            if (!PartyMatches) return false;
            // Homecoming needs the physical departure to have happened this session and the whole
            // company at home. It commits through the homecoming save and then completes the
            // mission.
            if (state.Stage == HavenCampVisitStage.Returning && departedThisSession && CompanyAtHome())
            {
                if (!next.TryFinishAtHome(clock.CalendarDate.TotalDays) || !DradeRaSave.TryCommitCampHomecoming(next.ToJson())) return false;
                state = next; departedThisSession = false;
                HavenOccasionController.Active?.ReloadMemoriesFromCurrentSave();
                DradeRa.Missions.MissionTimelineController.NotifyMissionCompleted(MissionId);
                return true;
            }
            if (state.Stage == HavenCampVisitStage.Returning && departedThisSession) return false;
            if (!NearCamp) return false;
            // Outside a camp activity, a press first tries to settle the party. The feedback stays
            // visible for eight seconds either way.
            if (!party.IsCampActivityActive)
            {
                bool started = party.TryBeginNearbyCamp(out campEntryFeedback);
                if (started) { automaticEntryPaused = false; }
                campEntryFeedbackUntil = Time.time + 8f;
                return started;
            }
            if (!Settled || sharingEvening) return false;
            switch (state.Stage)
            {
                case HavenCampVisitStage.Arrived:
                    if (!next.TryShareMeal() || !DradeRaSave.TryCommitCampMeal(next.ToJson())) return false;
                    state = next; ShowCompany("The meal tastes better together.", "Another meal at our island camp."); return true;
                case HavenCampVisitStage.MealShared:
                    if (!dawnService.CanRestNow) return false; sharingEvening = true; eveningStarted = Time.time;
                    ShowCompany("I'm glad we came together.", "I remember our first night here."); return true;
                case HavenCampVisitStage.EveningShared:
                    if (!dawnService.CanRestNow) return false;
                    int day = clock.CalendarDate.TotalDays;
                    // The dawn hour is turned into a fraction of the day; with DawnHour 6 that is
                    // 0.25. At or past it, the rest runs until the next day.
                    bool late = clock.NormalizedTime >= dawnService.DawnHour / 24f;
                    // Refuses rest on the last representable day, because the target day would
                    // overflow.
                    if (late && day == int.MaxValue) return false;
                    if (!next.TryBeginRest(day + (late ? 1 : 0))) return false;
                    Save(next); return BeginRest();
                case HavenCampVisitStage.Resting: return BeginRest();
                case HavenCampVisitStage.Morning:
                    if (!next.TryBeginReturn()) return false; Save(next); BeginDeparture(); return true;
                case HavenCampVisitStage.Returning: BeginDeparture(); return true;
                default: return false;
            }
        }
        /// <summary>
        /// The rest holds while the component is enabled, the save is owned and the company is
        /// settled in the Resting or Morning stage. OnDawn runs when it completes.
        /// </summary>
        private bool BeginRest() => dawnService.TryBeginAwayRest(this,
            () => isActiveAndEnabled && OwnsCurrentSave && Settled && (state.Stage == HavenCampVisitStage.Resting || state.Stage == HavenCampVisitStage.Morning),
            OnDawn);
        /// <summary>
        /// Moves Resting to Morning for the current day; it does nothing in any other stage or for
        /// another save.
        /// </summary>
        private void OnDawn()
        {
            if (!OwnsCurrentSave || state.Stage != HavenCampVisitStage.Resting) return;
            var next = Copy(); if (next.TryWake(clock.CalendarDate.TotalDays)) Save(next);
        }
        private void BeginDeparture()
        {
            // Records the departure count before ending the activity, so Update can see when the
            // walk-out completes.
            departureSequenceBefore = party.CompletedCampDepartures;
            waitingForDeparture = true; departedThisSession = false;
            party.EndCampActivity(true);
        }
        /// <summary>
        /// Companions say the first-visit line until a visit has been completed, and the repeat
        /// line after that; each line stays up for eveningSeconds.
        /// </summary>
        private void ShowCompany(string first, string repeat)
        {
            foreach (var friend in party.State.Companions)
                if (residents.TryGetValue(friend, out var guest) && guest) guest.GetComponent<DragonetteSocialActivityPresentation>()?.ShowOccasionResponse(state.CompletedVisits == 0 ? first : repeat, eveningSeconds);
        }
        /// <summary>
        /// Only an away visit in the owned save can be cancelled. Transient activity and the camp
        /// activity end before the cancelled record is saved.
        /// </summary>
        public bool CancelVisit()
        {
            if (!OwnsCurrentSave || !state.IsAway) return false;
            StopCampfireStory();
            StopOwnedRest();
            sharingEvening = waitingForDeparture = departedThisSession = false;
            if (party && party.OwnsCurrentSave && party.IsCampActivityActive) party.EndCampActivity(true);
            var next = Copy(); if (!next.TryCancel()) return false; Save(next); return true;
        }
        private void StopOwnedRest()
        {
            if (dawnService) dawnService.CancelAwayRest(this);
        }
        /// <summary>
        /// Releases everything this component holds, and ends the party's camp activity if it
        /// belongs to this visit.
        /// </summary>
        private void OnDisable()
        {
            CancelDawnBreakfast();
            UnhookDawnBreakfast(); StopCampfireStory(); StopOwnedRest(); sharingEvening = false;
            if (OwnsCurrentSave && PartyMatches && party.IsCampActivityActive) party.EndCampActivity(true);
        }
        /// <summary>
        /// Also removes the two breakfast marker objects created at init and clears Active.
        /// </summary>
        private void OnDestroy()
        {
            CancelDawnBreakfast();
            UnhookDawnBreakfast(); StopCampfireStory(); StopOwnedRest();
            if (breakfastBank) Destroy(breakfastBank.gameObject);
            if (breakfastCookingApproach) Destroy(breakfastCookingApproach.gameObject);
            if (Active == this) Active = null;
        }
        /// <summary>
        /// An active breakfast prompt takes priority over every visit prompt.
        /// </summary>
        public bool TryGetHudPrompt(out GameplayHudPrompt prompt)
        {
            prompt = default;
            if (TryGetDawnBreakfastPrompt(out prompt)) return true;
            if (!OwnsCurrentSave || !campProject.IsComplete || dawnService.IsResting || HavenJourneyPartyController.HasActiveStory()) return false;
            string message, action = "";
            if (!state.IsAway)
            {
                if ((!NearHome && !NearCamp) || !(HasFirstVisit || DradeRa.Missions.MissionTimelineController.IsAccepted(MissionId) || DradeRa.Missions.MissionTimelineController.IsAccepted("haven-around-the-campfire"))) return false;
                message = NearCamp ? "Gather your invited friends on dry ground. Begin our night away here, then enter the tent together. Bring one cooked fish each." :
                    "Invite up to three willing friends. Bring one cooked fish for each of us to the completed Pinewatch camp.";
                if (CompanyForInvitation()) action = HasFirstVisit ? "Begin another camping night together" : "Begin our first night away together";
            }
            else if (state.Stage == HavenCampVisitStage.Returning && departedThisSession)
            {
                if (!NearHome && !NearCamp) return false;
                message = NearHome ? "We came home from the island together. Wait until everyone reaches dry ground." : "Follow the compass back to Haven together.";
                if (CompanyAtHome()) action = "Remember our camping night together";
            }
            else
            {
                if (!NearCamp) return false;
                message = "Wait for the same invited friends to reach the dry approach.";
                // With a different party, the prompt only explains how to continue; no action is
                // offered.
                if (!PartyMatches) { prompt = new GameplayHudPrompt("Our First Night Away", "Our camping progress is saved. Bring the same friends back into the party to continue.", "", "", 138, new Color(.65f,.82f,1f)); return true; }
                if (!party.IsCampActivityActive) { action = "Settle the party at our camp"; if (CampEntryFeedback.Length > 0) message = CampEntryFeedback; }
                else if (party.IsLeavingCamp) message = "Let everyone leave through the doorway before settling again.";
                else if (!party.IsSettledAtCamp) message = party.CampArrivalMessage;
                else if (!PlayerInside) message = "Your friends are settled inside. Walk up the ramp, through the doorway, and onto the central floor to join them.";
                else switch (state.Stage)
                {
                    case HavenCampVisitStage.Arrived:
                        message = $"Share {state.MealCost} cooked fish, one each. Supplies: {DradeRaSave.CookedFishInventory}.";
                        if (DradeRaSave.CookedFishInventory >= state.MealCost) action = "Share our camp meal";
                        break;
                    case HavenCampVisitStage.MealShared: message = sharingEvening ? "Stay together while we enjoy the evening." : "Our meal is shared. Spend the evening together after dusk."; break;
                    case HavenCampVisitStage.EveningShared:
                    case HavenCampVisitStage.Resting: message = "Rest together until first dawn."; if (dawnService.CanRestNow) action = "Rest until morning"; break;
                    case HavenCampVisitStage.Morning:
                    case HavenCampVisitStage.Returning: message = "Our night is remembered when we return to Haven together."; action = "Leave camp and head home together"; break;
                    default: break;
                }
            }
            // A running story replaces the message and removes the action. Otherwise a hint about
            // an available story or outing is appended.
            if (IsSharingCampfireStory) { message = CampfireStoryText; action = ""; }
            else if (CanChooseCampfireStory) message += " Open K to follow a friend's campfire curiosity.";
            else if (CanChooseDawnBreakfast) message += " Open K to choose Tide's before-dawn breakfast outing.";
            prompt = new GameplayHudPrompt(IsSharingCampfireStory ? "Around the Campfire" : "Our First Night Away", message,
                action.Length > 0 ? DradeRaControls.ContextActionLabel : "", action, 138, new Color(.65f, .82f, 1f));
            return true;
        }
        /// <summary>
        /// During an outing the target follows the stage: bank, then fish school, then the cooking
        /// approach while cooking is still needed, otherwise the camp.
        /// </summary>
        public static bool TryGetCompassTarget(out Transform target, out string label)
        {
            target = null; label = "";
            if (Active && Active.OwnsCurrentSave && Active.IsDawnBreakfastActive)
            {
                bool toBank = Active.breakfastStage == HavenDawnBreakfastStage.ToBank;
                bool watching = Active.breakfastStage == HavenDawnBreakfastStage.Watching;
                bool cooking = Active.breakfastStage == HavenDawnBreakfastStage.Returning && Active.BreakfastCompanySettled && Active.NeedsBreakfastCooking;
                target = toBank ? Active.breakfastBank : watching ? Active.breakfastSchool : cooking ? Active.breakfastCookingApproach : Active.campProject.transform;
                label = toBank ? "PINEWATCH · TIDE'S DRY BANK" : watching ? "PINEWATCH · FIND BREAKFAST WITH TIDE" :
                    cooking ? "PINEWATCH · COOK AT OUR ISLAND FIRE" : "PINEWATCH · OUR DAWN BREAKFAST";
                return target;
            }
            // With no visit under way, a target is shown only while one of the two camp missions
            // is active.
            if (!Active || !Active.OwnsCurrentSave || (!Active.state.IsAway && DradeRa.Missions.MissionTimelineController.ActiveMissionId != MissionId &&
                DradeRa.Missions.MissionTimelineController.ActiveMissionId != "haven-around-the-campfire")) return false;
            // Points home before reaching the camp, or after a physical departure during
            // Returning; otherwise it points at the camp.
            bool toHome = (!Active.state.IsAway && !Active.NearCamp) || (Active.state.Stage == HavenCampVisitStage.Returning && Active.departedThisSession);
            target = toHome ? Active.homeAnchor : Active.campProject.transform;
            label = toHome ? "HAVEN · OUR COMPANY" : "PINEWATCH · OUR NIGHT AWAY";
            return target;
        }
        /// <summary>
        /// Reads and parses the saved record on every access instead of using the in-memory state.
        /// </summary>
        public static bool HasFirstVisit => HavenCampVisitState.TryRead(DradeRaSave.LoadHavenCampVisitState(), out var saved) && saved.CompletedVisits > 0;
        /// <summary>
        /// State is exposed only while this matches the active save key, slot and the clock's
        /// ownership.
        /// </summary>
        public bool OwnsCurrentSave => state != null && loadedKey == DradeRaSave.HavenCampVisitStateKey && loadedSlot == DradeRaSave.ActiveSlotIndex && clock && clock.OwnsCurrentSave;
        public HavenCampVisitState State => OwnsCurrentSave ? state : null;
        public bool IsSharingEvening => sharingEvening;
        public bool HasPhysicalDeparture => departedThisSession;
    }
}
