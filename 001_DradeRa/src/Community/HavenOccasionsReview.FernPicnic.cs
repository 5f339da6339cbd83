/*
 * Drives a scripted in-game review of Fern's outing through coroutines that call the live scene
 * controllers and the static DradeRaSave store, checking every step with Require and reaching
 * private members by reflection. RunFernSharedCare loads the scene, records Fern's wish, picks
 * Glimmer as keeper and waits for a real household supper to prove shared care. If the picnic
 * command-line flag is present, it then continues into RunFernPicnic. That method accepts the
 * mission, invites Fern and Tide, stages the picnic, checks pause, departure, save-ownership loss,
 * payment, reload and homecoming, and then hands off to RunFernRepeat. Each scene reload destroys
 * the held objects, so every reference is fetched again afterwards.
 */
using System.Collections;
using System.Linq;
using System.Reflection;
using DradeRa.Atmosphere;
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
        /// Starts from an unaccepted mission in the current save. Its cooked-fish checks (4, then
        /// 1) assume that only this routine changes the inventory while it runs. The owner
        /// parameter is reassigned after the reload, so the later steps and RunFernRepeat use the
        /// reloaded controller.
        /// </summary>
        private IEnumerator RunFernPicnic(HavenOccasionController owner)
        {
            FantasyDayNightController clock = FantasyDayNightController.Active;
            DradeRaplayHud hud = FindFirstObjectByType<DradeRaplayHud>();
            MissionTimelineController journal = FindFirstObjectByType<MissionTimelineController>();
            // The journal is hidden through its private Hide method, and Time.timeScale is then
            // forced to 1, so the real-time waits and physics that follow run against unpaused
            // gameplay.
            typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(journal, null);
            Time.timeScale = 1f;
            // Turns social automation off on every resident, so no dragonette starts its own
            // activity while the script places them. The numeric arguments are passed through
            // unchanged.
            foreach (DragonetteSocialActivityController activities in FindObjectsByType<DragonetteSocialActivityController>(FindObjectsSortMode.None))
                activities.ConfigureAutomation(false, 30f, .4f, 12f, 10f);

            Require(journal.OfferMission("haven-fern-deserves-day-out"), "the actual journal offers Fern's independent leisure invitation");
            // Presses the journal's primary action through reflection, as the player's button
            // would. The check that follows confirms the mission is accepted but not complete.
            typeof(MissionTimelineController).GetMethod("PrimaryAction", Private).Invoke(journal, null);
            typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(journal, null);
            Time.timeScale = 1f;
            Require(MissionTimelineController.IsAccepted("haven-fern-deserves-day-out") && !MissionTimelineController.IsComplete("haven-fern-deserves-day-out"), "acceptance grants no picnic or homecoming completion");
            DragonetteRecoveryController fern = owner.FindCommunityFriend(HavenFriend.Fern).GetComponent<DragonetteRecoveryController>();
            DragonetteRecoveryController tide = owner.FindCommunityFriend(HavenFriend.Tide).GetComponent<DragonetteRecoveryController>();
            // The player is found by the "Player" tag. With no tagged object this throws before
            // any check can report.
            Transform player = GameObject.FindGameObjectWithTag("Player").transform;
            WowDragonController motion = player.GetComponent<WowDragonController>();
            Rigidbody body = player.GetComponent<Rigidbody>();
            Vector3 home = owner.JourneyPlanningAnchor.position;
            Require(fern.TryGetActivityGround(home, out Vector3 homeFloor, .4f), "existing Haven home approach supports picnic planning");
            // The player is dropped 0.05 above the sampled floor and made physical, and its
            // movement components are enabled. After two real seconds the grounded, not-flying,
            // not-swimming check proves that physics settled it on dry land.
            Move(player, homeFloor + Vector3.up * .05f);
            if (body) body.isKinematic = false;
            foreach (WowDragonController wings in player.GetComponents<WowDragonController>()) wings.enabled = true;
            yield return new WaitForSecondsRealtime(2f);
            Require(motion.IsOnGround && !motion.IsFlying && !motion.IsSwimming, "normal player physics establishes actual dry-ground footing for the outing");
            // Freezing the body again (kinematic, no interpolation) makes every later Move a
            // direct teleport that neither physics nor smoothing will undo.
            foreach (WowDragonController wings in player.GetComponents<WowDragonController>()) wings.enabled = false;
            if (body) { body.isKinematic = true; body.interpolation = RigidbodyInterpolation.None; }

            // Fern goes 1.6 units to the left of the home floor and Tide 1.6 to the right. Both
            // spots are sampled through Fern's ground query.
            foreach ((HavenFriend friend, Vector3 side) in new[] { (HavenFriend.Fern, Vector3.left), (HavenFriend.Tide, Vector3.right) })
            {
                Require(fern.TryGetActivityGround(homeFloor + side * 1.6f, out Vector3 companionFloor, .4f), "each invited friend has real planning support");
                PrepareConversationFriend(owner, friend, player, companionFloor);
                DragonetteRecoveryController actor = owner.FindCommunityFriend(friend).GetComponent<DragonetteRecoveryController>();
                Require(actor.TrySelectFromHud(), $"{friend} joins through the actual individual HUD invitation");
                // FollowMyLeader is turned off once the friend has joined, so the guest stays
                // where it was placed instead of trailing the player.
                actor.GetComponent<global::FollowMyLeader>().enabled = false;
            }
            Move(player, homeFloor);
            Require(owner.TryChooseFernDestination(HavenFernDestination.NearbyPicnic), "physically present invited Fern chooses the nearby picnic");
            Require(owner.State.FernOuting.Planned && !owner.State.FernOuting.HasPaidMeal, "choosing the nearby destination grants no paid meal");
            // The gathering-site asset is loaded from Resources by name. The player takes seat 0.
            // Fern and Tide take seats 1 and 2, pulled 35% toward the centre, so a seat 10 units
            // out ends 6.5 units from the centre.
            HavenBirthdayGatheringSites sites = Resources.Load<HavenBirthdayGatheringSites>("HavenBirthdayGatheringSites");
            Move(player, sites.Seat(HavenBirthdayPlace.Haven, 0));
            Move(fern.transform, Vector3.Lerp(sites.Seat(HavenBirthdayPlace.Haven, 1), sites.Centre(HavenBirthdayPlace.Haven), .35f));
            Move(tide.transform, Vector3.Lerp(sites.Seat(HavenBirthdayPlace.Haven, 2), sites.Centre(HavenBirthdayPlace.Haven), .35f));
            while (DradeRaSave.CookedFishInventory > 0) DradeRaSave.TryConsumeCookedFish();
            Require(!owner.TryShareFernPicnic(), "the actual picnic rejects missing cooked food");
            // Four cooking completions (Guppy, Clownfish, Guppy, Clownfish). The later checks
            // expect exactly 4 cooked fish from them.
            foreach (FantasyFishSpecies species in new[] { FantasyFishSpecies.Guppy, FantasyFishSpecies.Clownfish, FantasyFishSpecies.Guppy, FantasyFishSpecies.Clownfish })
                DradeRaSave.CompleteCookingFishSpecies(species);
            Require(owner.TryShareFernPicnic() && owner.IsSharingFernPicnic, "supported actual company reserves existing journey leases and prepared fish");
            // Finds the spawned meal by its exact object name. Its direct children whose names
            // contain " for " must number 3, one serving per diner.
            GameObject meal = GameObject.Find("Our prepared picnic with Fern");
            Require(meal.transform.Cast<Transform>().Count(t => t.name.Contains(" for ")) == 3, "three real species servings appear for Midnight, Fern and Tide");
            // The HUD's private GetTravellingDragonettes is invoked by reflection and cast to an
            // array. A length of 2 shows both guests are still listed while the picnic holds them.
            Require(owner.IsFernPicnicParticipant(fern) && owner.IsFernPicnicParticipant(tide)
                && ((DragonetteRecoveryController[])typeof(DradeRaplayHud).GetMethod("GetTravellingDragonettes", Private).Invoke(hud, null)).Length == 2,
                "the actual companion HUD retains both invited guests while their picnic leases are reserved");
            Light practical = meal.GetComponentInChildren<Light>();
            // The lantern values are compared exactly (range 18, intensity 12, no shadows). There
            // must be only one Light in the meal, and its StablePracticalLightPool must point back
            // at that same light.
            Require(practical && practical.enabled && practical.range == 18f && practical.intensity == 12f && practical.shadows == LightShadows.None
                && meal.GetComponentsInChildren<Light>().Length == 1 && meal.GetComponentInChildren<StablePracticalLightPool>().Source == practical,
                "the picnic has one real canonical lantern and its fitted stable ground pool");
            yield return new WaitForSecondsRealtime(1f);

            // Opens the calendar for 8.5 real seconds. The picnic must still be running, unpaid,
            // and the 4 fish untouched.
            hud.SetCalendarOpen(true);
            yield return new WaitForSecondsRealtime(8.5f);
            Require(owner.IsSharingFernPicnic && !owner.State.FernOuting.HasPaidMeal && DradeRaSave.CookedFishInventory == 4,
                "real calendar pause holds picnic time without charging food");
            hud.SetCalendarOpen(false);

            // Moves the player 20 units right of the centre. Two frames are then given for the
            // picnic to notice the departure.
            Move(player, sites.Centre(HavenBirthdayPlace.Haven) + Vector3.right * 20f);
            yield return null;
            yield return null;
            Require(!owner.IsSharingFernPicnic && !owner.State.FernOuting.HasPaidMeal && DradeRaSave.CookedFishInventory == 4,
                "physical departure releases the picnic without charging or completing it");
            // The lantern test passes whether the light was destroyed (Unity's null check on a
            // destroyed object) or only deactivated.
            Require(!owner.IsFernPicnicParticipant(fern) && !owner.IsFernPicnicParticipant(tide)
                && (!practical || !practical.gameObject.activeInHierarchy),
                "leaving the picnic releases its guest presentation and temporary lantern");
            // Restages the same seats, so a restart is tested with unchanged invitations.
            Move(player, sites.Seat(HavenBirthdayPlace.Haven, 0));
            Move(fern.transform, Vector3.Lerp(sites.Seat(HavenBirthdayPlace.Haven, 1), sites.Centre(HavenBirthdayPlace.Haven), .35f));
            Move(tide.transform, Vector3.Lerp(sites.Seat(HavenBirthdayPlace.Haven, 2), sites.Centre(HavenBirthdayPlace.Haven), .35f));
            Require(owner.TryShareFernPicnic(), "the interrupted picnic can begin again with the same invitations");
            // Runs the save-ownership round trip inline. It ends with the picnic sharing again
            // under the original save.
            yield return CheckFernSaveOwnership(owner, fern, tide, player, sites);
            FrameFernPicnic(sites.Centre(HavenBirthdayPlace.Haven));
            // This wait uses scaled time, unlike the real-time waits elsewhere, so it gives the
            // framed shot half a second of gameplay before the capture.
            yield return new WaitForSeconds(.5f);
            yield return Capture("Fern-picnic-served");
            // Polls for the picnic to finish for up to 20 real seconds. A timeout is not reported
            // here; the payment check that follows fails instead.
            float deadline = Time.realtimeSinceStartup + 20f;
            while (owner.IsSharingFernPicnic && Time.realtimeSinceStartup < deadline) yield return null;
            // Payment must take exactly three fish once, leaving 4 - 3 = 1. No FernDayOut memory
            // exists before homecoming.
            Require(owner.State.FernOuting.HasPaidMeal && DradeRaSave.CookedFishInventory == 4 - 3
                && !owner.State.HasMemory(HavenMemoryKind.FernDayOut), "actual shared time charges three fish once and awaits a real homecoming");
            Require(!owner.TryShareFernPicnic() && !owner.TryCancelFernOuting(), "the paid picnic cannot be served or cancelled twice");
            // The party mask is compared as the raw value 161. The same value is expected later as
            // the party recorded with the memory.
            Require(HavenJourneyPartyController.Active.State.ParticipantMask == 161
                && fern.State == DragonetteRecoveryState.ResidentFollowing && tide.State == DragonetteRecoveryState.ResidentFollowing,
                "picnic release retains Fern and Tide's actual invitations");

            // The world clock is saved before the reload, so the reloaded scene starts from the
            // same time and day.
            DradeRaSave.SaveWorldClock(clock.NormalizedTime, clock.CalendarDate.TotalDays, true);
            // Yielding the load operation waits until the scene has loaded. The extra three real
            // seconds let the new controllers settle before they are looked up.
            yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
            yield return new WaitForSecondsRealtime(3f);
            owner = HavenOccasionController.Active;
            clock = FantasyDayNightController.Active;
            journal = FindFirstObjectByType<MissionTimelineController>();
            typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(journal, null);
            Time.timeScale = 1f;
            // After the reload, the saved charge must still leave 1 fish, and no outing may count
            // as completed.
            Require(owner.State.FernOuting.HasPaidMeal && DradeRaSave.CookedFishInventory == 1
                && owner.State.FernOuting.CompletedOutings == 0, "paid reload keeps its exact charge and does not invent homecoming");
            fern = owner.FindCommunityFriend(HavenFriend.Fern).GetComponent<DragonetteRecoveryController>();
            player = GameObject.FindGameObjectWithTag("Player").transform;
            body = player.GetComponent<Rigidbody>();
            motion = player.GetComponent<WowDragonController>();
            Require(fern.TryGetActivityGround(owner.JourneyPlanningAnchor.position, out homeFloor, .4f), "return uses the existing Haven ground");
            Move(player, homeFloor + Vector3.up * .05f);
            // The body is made physical again so the grounded check reflects real physics. It is
            // frozen again once the check passes.
            if (body) body.isKinematic = false;
            yield return new WaitForSecondsRealtime(2f);
            Require(motion.IsOnGround, "normal physics supports the actual player at homecoming");
            foreach (WowDragonController wings in player.GetComponents<WowDragonController>()) wings.enabled = false;
            if (body) body.isKinematic = true;
            fern.enabled = false;
            // With Fern disabled, her private state field is set to ResidentResting by reflection.
            // TryBeginJourneyFollow then restarts her follow from that resting state.
            typeof(DragonetteRecoveryController).GetField("state", Private).SetValue(fern, DragonetteRecoveryState.ResidentResting);
            Require(fern.TryBeginJourneyFollow(), "Fern resumes her same saved invitation through the existing recovery API");
            fern.GetComponent<global::FollowMyLeader>().enabled = false;
            // Fern is placed 1.5 units to the left of the home floor, on ground sampled separately
            // from the player's.
            Require(fern.TryGetActivityGround(homeFloor + Vector3.left * 1.5f, out Vector3 presentedFloor, .4f), "Fern has separate physical support at homecoming");
            Move(fern.transform, presentedFloor);
            // Homecoming must record the memory and set completed outings to 1. A second call must
            // fail without moving the fish count from 1.
            Require(owner.TryFinishFernHomecoming() && owner.State.HasMemory(HavenMemoryKind.FernDayOut)
                && owner.State.FernOuting.CompletedOutings == 1, "actual present Fern returns to her waiting keeper and records the first outing");
            Require(owner.State.LastMemoryParty(HavenMemoryKind.FernDayOut) == 161
                && DradeRaSave.CookedFishInventory == 1 && !owner.TryFinishFernHomecoming(),
                "homecoming retains actual meal company and grants no duplicate payment or memory");
            Require(MissionTimelineController.IsComplete("haven-fern-deserves-day-out")
                && HavenIslandMissions.Satisfied("haven-fern-deserves-day-out", owner.State),
                "the journal completes only through the saved physical homecoming");
            // Continues into the repeat-outing review with the reloaded owner.
            yield return RunFernRepeat(owner);
        }

        /// <summary>
        /// Loads a fresh scene first, then proves that only a real supper, after Fern has spoken
        /// and a keeper has been chosen, marks shared care. The picnic part runs only when
        /// FernPicnicFlag appears among the process arguments.
        /// </summary>
        private IEnumerator RunFernSharedCare()
        {
            yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
            yield return new WaitForSecondsRealtime(3f);
            HavenOccasionController owner = HavenOccasionController.Active;
            FantasyDayNightController clock = FantasyDayNightController.Active;
            MissionTimelineController journal = FindFirstObjectByType<MissionTimelineController>();
            DradeRaplayHud hud = FindFirstObjectByType<DradeRaplayHud>();
            HavenHouseholdMealService service = FindFirstObjectByType<HavenHouseholdMealService>();
            HavenDomesticLifeController domestic = FindFirstObjectByType<HavenDomesticLifeController>();
            // Each reference is tested with Unity's implicit bool, so a missing or destroyed
            // component fails here with one message.
            Require(owner && owner.OwnsCurrentSave && clock && journal && hud && service && domestic, "actual clock, occasion owner, meal service and journal are present");
            typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(journal, null);
            Time.timeScale = 1f;
            foreach (DragonetteSocialActivityController activities in FindObjectsByType<DragonetteSocialActivityController>(FindObjectsSortMode.None))
                activities.ConfigureAutomation(false, 30f, .4f, 12f, 10f);

            Transform player = GameObject.FindGameObjectWithTag("Player").transform;
            foreach (WowDragonController wings in player.GetComponents<WowDragonController>()) wings.enabled = false;
            Rigidbody body = player.GetComponent<Rigidbody>();
            if (body) { body.isKinematic = true; body.interpolation = RigidbodyInterpolation.None; }
            DragonetteRecoveryController fern = owner.FindCommunityFriend(HavenFriend.Fern).GetComponent<DragonetteRecoveryController>();
            DragonetteRecoveryController glimmer = owner.FindCommunityFriend(HavenFriend.Glimmer).GetComponent<DragonetteRecoveryController>();
            Vector3 home = owner.JourneyPlanningAnchor.position;
            Require(fern.TryGetActivityGround(home, out Vector3 floor, .4f), "Fern's existing home approach has real ground");
            PrepareConversationFriend(owner, HavenFriend.Fern, player, floor);
            // Remembers the conversation spot, to prove later that the paused frames did not move
            // the player.
            Vector3 conversationPosition = player.position;
            Require(!owner.State.FernOuting.Asked && !MissionTimelineController.IsComplete("haven-fern-deserves-day-out"),
                "household completion invents neither an outing nor its journal completion");
            Require(owner.CanAskFernOuting, "actual nearby Fern can choose to speak");
            // The HUD's private TryOpenFernOutingChoices is invoked by reflection. It must return
            // true and leave Time.timeScale at 0.
            Require((bool)typeof(DradeRaplayHud).GetMethod("TryOpenFernOutingChoices", Private).Invoke(hud, null) && Time.timeScale == 0f,
                "the real contextual page opens and pauses");
            // Asking while the page is paused must fail, so opening the choices alone records
            // nothing.
            Require(!owner.TryAskFernOuting(), "paused choices grant no conversation receipt");
            yield return Capture("Fern-outing-choices");
            // Writes (0, 720) into the page's private scroll field and waits one frame, so the
            // second capture shows the lower part of the choices.
            typeof(DradeRaplayHud).GetField("fernOutingScroll", Private).SetValue(hud, new Vector2(0f, 720f));
            yield return null;
            yield return Capture("Fern-outing-choices-lower");
            // Closing through SetCalendarOpen(false) must also close this page, as the unpaused
            // check that follows requires.
            hud.SetCalendarOpen(false);
            Require(Time.timeScale > 0f, "closing the contextual page restores unpaused gameplay");
            Require(Vector3.Distance(player.position, conversationPosition) < .01f,
                $"controlled conversation position survives native paused frames: expected={conversationPosition} actual={player.position}");
            // The failure message dumps Fern's state, assignment, positions, save ownership and
            // social business, to show which condition blocked the conversation.
            Require(owner.CanAskFernOuting, $"conversation remains available after rendered choices: state={fern.State} assignment={fern.HasActiveAssignment} player={player.position} Fern={fern.transform.position} ownsSave={owner.OwnsCurrentSave} socialBusy={fern.GetComponent<DragonetteSocialActivityController>().IsBusy}");
            Require(owner.TryAskFernOuting(), "actual conversation records Fern's wish");
            Require(!fern.IsPerformingResidentActivity, "actual conversation releases Fern's lease");
            PrepareConversationFriend(owner, HavenFriend.Glimmer, player, floor + Vector3.right * 2f);
            Require(owner.TryChooseFernKeeper(HavenFriend.Glimmer) && !glimmer.IsPerformingResidentActivity,
                "nearby willing Glimmer offers company without being frozen in a keeper activity");
            Move(player, floor + Vector3.right * 2f);
            // A household meal is marked complete and cooked fish are added. Neither may set
            // CareProven, because only an eaten supper counts.
            domestic.CompletePreparedHouseholdMeal(clock.CalendarDate.TotalDays);
            Require(!owner.State.FernOuting.CareProven, "a domestic completion flag alone cannot demonstrate the shared-care meal");
            foreach (FantasyFishSpecies species in new[] { FantasyFishSpecies.Guppy, FantasyFishSpecies.Clownfish })
                DradeRaSave.CompleteCookingFishSpecies(species);
            yield return null;
            Require(!owner.State.FernOuting.CareProven, "stored cooked fish alone cannot grant care progress");

            fern.enabled = true;
            glimmer.enabled = true;
            // Residents are those with a saved residence, ordered by RecoveryOrder. Exactly seven
            // are required, and all are enabled before the meal request.
            DragonetteRecoveryController[] residents = FindObjectsByType<DragonetteRecoveryController>(FindObjectsSortMode.None)
                .Where(r => r.HasSavedResidence).OrderBy(r => r.RecoveryOrder).ToArray();
            Require(residents.Length == 7, "all seven real household residents are available for supper");
            foreach (DragonetteRecoveryController resident in residents) resident.enabled = true;
            // Adds seven guppies, matching the seven residents checked above, before requesting
            // the day's meal.
            DradeRaSave.AddFishSpecies(FantasyFishSpecies.Guppy, 7);
            Require(service.RequestDailyMeal(clock.CalendarDate.TotalDays, residents),
                "the production service accepts real household supper supplies");
            // Polls for up to 180 real seconds. sawEating is OR-ed across frames, so one frame
            // with any resident Animator in the "Eating" state on layer 0 is enough.
            bool sawEating = false;
            float deadline = Time.realtimeSinceStartup + 180f;
            float nextLog = Time.realtimeSinceStartup + 20f;
            while (!owner.State.FernOuting.CareProven && Time.realtimeSinceStartup < deadline)
            {
                sawEating |= residents.SelectMany(r => r.GetComponentsInChildren<Animator>())
                    .Any(a => a && a.GetCurrentAnimatorStateInfo(0).IsName("Eating"));
                if (Time.realtimeSinceStartup >= nextLog)
                {
                    // Adding 20 to nextLog, rather than resetting it from the current time, keeps
                    // the diagnostic on a fixed 20-second cadence.
                    nextLog += 20f;
                    // The private servedMeals and eatenMeals fields are read by reflection only
                    // for this log line.
                    Debug.Log("FERN_CARE_MEAL_DIAGNOSTIC served=" + typeof(HavenHouseholdMealService)
                        .GetField("servedMeals", Private).GetValue(service) + " eaten=" + typeof(HavenHouseholdMealService)
                        .GetField("eatenMeals", Private).GetValue(service) + " player=" + player.position + " home=" + home
                        + " residents=" + string.Join(";", residents.Select(r => r.Identity.DisplayName + ":" + r.State + ":" + r.transform.position)));
                }
                yield return null;
            }
            Require(sawEating, "real residents play their existing eating animation during supper");
            Require(owner.State.FernOuting.CareProven, "all real plates finish and the production daily-meal event records shared care");
            // The receipt is parsed from the saved string, not taken from memory, so persistence
            // is checked directly.
            Require(HavenOccasionsState.TryRead(DradeRaSave.LoadHavenOccasionsState(), out HavenOccasionsState savedState)
                && savedState.FernOuting.CareProven, "the actual shared-care receipt survives saved reload");
            Require(savedState.FernOuting.CompletedOutings == 0 && !savedState.HasMemory(HavenMemoryKind.FernDayOut)
                && !MissionTimelineController.IsComplete("haven-fern-deserves-day-out"),
                "supper does not manufacture a picnic, homecoming or mission completion");
            Require(!HavenJourneyPartyController.Active.State.Contains(HavenFriend.Glimmer) && !glimmer.IsPerformingResidentActivity,
                "Glimmer remains freely at Haven after actual supper");

            DradeRaSave.SaveWorldClock(clock.NormalizedTime, clock.CalendarDate.TotalDays, true);
            yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
            yield return new WaitForSecondsRealtime(3f);
            owner = HavenOccasionController.Active;
            // After the reload, care and the Glimmer keeper must persist, with no destination
            // planned.
            Require(owner.State.FernOuting.CareProven && owner.State.FernOuting.Keeper == HavenFriend.Glimmer
                && !owner.State.FernOuting.Planned, "scene reload retains shared care without inventing a destination");
            if (System.Environment.GetCommandLineArgs().Contains(FernPicnicFlag)) yield return RunFernPicnic(owner);
        }

        /// <summary>
        /// Switches to a separate isolated save and checks that the old owner goes inert and writes
        /// nothing there. It then returns to the review save and restores the unpaid picnic. The
        /// caller relies on the picnic sharing again when this ends.
        /// </summary>
        private IEnumerator CheckFernSaveOwnership(HavenOccasionController owner, DragonetteRecoveryController fern,
            DragonetteRecoveryController tide, Transform player, HavenBirthdayGatheringSites sites)
        {
            // The original occasions string is kept, so the return can be compared by exact string
            // equality.
            string original = DradeRaSave.LoadHavenOccasionsState();
            DradeRaSave.BeginIsolatedContractTest("HavenFernOwnershipReview");
            DradeRaSave.ClearKnownProgress();
            Require(!owner.OwnsCurrentSave && owner.State == null && !owner.TryShareFernPicnic()
                && !owner.TryFinishFernHomecoming() && !owner.TryCancelFernOuting(),
                "the previous occasion owner rejects every Fern action in a different isolated save");
            // Two frames let the owner notice the lost save and release the lantern, guests and
            // leases.
            yield return null;
            yield return null;
            Require(!owner.IsSharingFernPicnic && !fern.IsPerformingResidentActivity && !tide.IsPerformingResidentActivity
                && !owner.IsFernPicnicParticipant(fern) && !owner.IsFernPicnicParticipant(tide),
                "save ownership loss releases actual picnic art, guest presentation and journey leases");
            Require(DradeRaSave.CookedFishInventory == 0 && string.IsNullOrEmpty(DradeRaSave.LoadHavenOccasionsState()),
                "the former picnic writes no receipt or cooked food into the other save");
            // Returns to the review save, which must hold the same occasions string and all four
            // fish.
            DradeRaSave.BeginIsolatedContractTest(reviewSaveScope);
            Require(DradeRaSave.LoadHavenOccasionsState() == original && DradeRaSave.CookedFishInventory == 4,
                "the original isolated save retains its unpaid plan and all four actual fish");
            // Both controllers are configured again against the active clock after the save
            // switch, before any Fern action is tried.
            owner.Configure(FantasyDayNightController.Active);
            HavenJourneyPartyController.Active.Configure(FantasyDayNightController.Active);
            // Each guest is disabled, forced to ResidentResting by reflection and restarted on its
            // saved invitation, then kept in place with FollowMyLeader off.
            foreach (DragonetteRecoveryController actor in new[] { fern, tide })
            {
                actor.enabled = false;
                typeof(DragonetteRecoveryController).GetField("state", Private).SetValue(actor, DragonetteRecoveryState.ResidentResting);
                Require(actor.TryBeginJourneyFollow(), $"{actor.Identity.DisplayName} resumes the same original saved invitation after ownership interruption");
                actor.GetComponent<global::FollowMyLeader>().enabled = false;
            }
            // Restages the same seats as before, so the resumed picnic sees its guests present.
            Move(player, sites.Seat(HavenBirthdayPlace.Haven, 0));
            Move(fern.transform, Vector3.Lerp(sites.Seat(HavenBirthdayPlace.Haven, 1), sites.Centre(HavenBirthdayPlace.Haven), .35f));
            Move(tide.transform, Vector3.Lerp(sites.Seat(HavenBirthdayPlace.Haven, 2), sites.Centre(HavenBirthdayPlace.Haven), .35f));
            Require(owner.TryShareFernPicnic(), "the preserved unpaid plan resumes through its normal picnic API");
        }

        /// <summary>
        /// Disables every MonoBehaviour on the main camera except URP's
        /// UniversalAdditionalCameraData, which rendering still needs. It then detaches the camera,
        /// keeping its world pose, and sets a 50° view. The camera sits at offset (7, 4, -7), about
        /// 10.7 units from the centre, and looks at a point 0.6 above the centre.
        /// </summary>
        private static void FrameFernPicnic(Vector3 centre)
        {
            Camera camera = Camera.main;
            foreach (MonoBehaviour behaviour in camera.GetComponents<MonoBehaviour>())
                if (behaviour is not UnityEngine.Rendering.Universal.UniversalAdditionalCameraData) behaviour.enabled = false;
            camera.transform.SetParent(null, true);
            camera.fieldOfView = 50f;
            camera.transform.position = centre + new Vector3(7f, 4f, -7f);
            camera.transform.LookAt(centre + Vector3.up * .6f);
        }
    }
}
