/*
 * Two coroutines drive the live scene through Gale's birthday gathering and through gift making
 * and display, and check each expected outcome with Require, giving a message for each.
 * RunGaleGathering reloads the scene and takes the active occasion, party and day-night owners. It
 * invites three guests and walks them to reserved Haven seats, then runs, cancels, pauses and pays
 * a shared fish meal. It checks that the paid state survives a reload, runs an independent
 * Pinewatch picnic with a present, and checks what happens when the save slot changes.
 * RunGiftDisplays crafts and hands over one gift to each of seven friends, checks where the kept
 * art sits, then checks rebuilding after a reload and after a corrupt save record.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using DradeRa.Atmosphere;
using DradeRa.Calendar;
using DradeRa.Creatures.Dragonettes;
using DradeRa.Environment;
using DradeRa.Missions;
using DradeRa.Persistence;
using DradeRa.UI;

namespace DradeRa.Community
{
    public sealed partial class HavenOccasionsReview : MonoBehaviour
    {
        /// <summary>
        /// Each phase depends on the state left by the one before it: the meal depends on the
        /// settled seats, the fish counts are cumulative, and the paidHaven snapshot taken here is
        /// written back at the end.
        /// </summary>
        private IEnumerator RunGaleGathering()
        {
            // Loads the scene fresh and waits three unscaled seconds, so the checks see newly
            // created owners rather than objects left from an earlier run.
            yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
            yield return new WaitForSecondsRealtime(3f);
            var owner = HavenOccasionController.Active;
            var party = HavenJourneyPartyController.Active;
            var clock = FantasyDayNightController.Active;
            var timelineForGather = UnityEngine.Object.FindFirstObjectByType<MissionTimelineController>();
            // Every later step calls into these owners, so the run stops here unless all three
            // exist and both the occasion and party owners hold the current save.
            Require(owner && party && clock && owner.OwnsCurrentSave && party.OwnsCurrentSave,
                    "gathering uses the actual scene and save/calendar/party owners");
            // Uses reflection to call the timeline's non-public Hide method, and resets timeScale
            // to 1 so that scaled movement and meal timers can advance.
            typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(timelineForGather, null);
            Time.timeScale = 1f;
            // Reconfigures every dragonette social controller, passing false as the first argument
            // before the numeric settings.
            foreach (var social in UnityEngine.Object.FindObjectsByType<DragonetteSocialActivityController>(FindObjectsSortMode.None))
            {
                social.ConfigureAutomation(false, 30f, 0.4f, 12f, 10f);
            }
            // Switches off the player's flight controllers and makes the rigidbody kinematic, so
            // the player stays exactly where Move places it.
            var player = GameObject.FindGameObjectWithTag("Player").transform;
            foreach (var fly in player.GetComponents<WowDragonController>())
            {
                fly.enabled = false;
            }
            var playerBody = player.GetComponent<Rigidbody>();
            if (playerBody)
            {
                playerBody.isKinematic = true;
            }
            // The gathering sites asset supplies the seats and centre for each place; seat 0 is
            // used for the player and seats 1 to 3 for the guests.
            var seats = Resources.Load<HavenBirthdayGatheringSites>("HavenBirthdayGatheringSites");
            Require(seats && seats.IsValid, "measured gathering sites provide four distinct ground positions each");
            // Fixes Gale's birthday on today's calendar date and saves it, so the date rule is
            // already met before the invitation checks.
            var date = clock.CalendarDate;
            owner.State.ChooseDate(HavenFriend.Gale, HavenOccasionKind.Birthday, date.Season, date.Day,
                                    date.TotalDays, clock.DaysPerSeason);
            owner.SaveChanges();
            Move(player, seats.Seat(HavenBirthdayPlace.Haven, 0));
            // With the date chosen but no guests invited yet, starting the gathering must fail.
            Require(!owner.TryBeginGaleGathering(HavenBirthdayPlace.Haven),
                    "a chosen birthday cannot manufacture an invited party");
            // The three guests take seats 1, 2 and 3 in array order (Gale, Tide, Fern).
            var guests = new[] { HavenFriend.Gale, HavenFriend.Tide, HavenFriend.Fern };
            for (var index = 0; index < guests.Length; index++)
            {
                // Places each guest 35% of the way from their seat toward the site centre; for
                // example, a seat 10 units from the centre leaves the guest about 3.5 units short,
                // so they must walk to reach it.
                var referenced = Vector3.Lerp(seats.Seat(HavenBirthdayPlace.Haven, index + 1),
                                              seats.Centre(HavenBirthdayPlace.Haven), 0.35f);
                PrepareConversationFriend(owner, guests[index], player, referenced);
                var recovery = owner.FindCommunityFriend(guests[index])
                    .GetComponent<DragonetteRecoveryController>();
                // Invites each guest through their own recovery controller, then disables
                // FollowMyLeader so leader-following does not also move them.
                Require(recovery.TrySelectFromHud(),
                        guests[index] + " joins through the actual individual invitation API");
                recovery.GetComponent<FollowMyLeader>().enabled = false;
            }
            Move(player, seats.Seat(HavenBirthdayPlace.Haven, 0));
            Require(owner.TryBeginGaleGathering(HavenBirthdayPlace.Haven),
                    "actual invited company reserves real seats and owned walking leases at Haven");
            // Right after the gathering begins the guests are still away from their seats, so it
            // must not report settled and the meal must be refused.
            Require(!owner.IsGaleGatheringSettled && !owner.TryShareGaleGatheringMeal(),
                    "food cannot be shared before companions physically reach their places");
            var hudForGather = UnityEngine.Object.FindFirstObjectByType<DradeRaplayHud>();
            // Opening the calendar should pause the gathering; Gale's position is compared exactly
            // before and after 0.6 unscaled seconds.
            hudForGather.SetCalendarOpen(true);
            var beforePause = owner.FindCommunityFriend(HavenFriend.Gale).transform.position;
            yield return new WaitForSecondsRealtime(0.6f);
            Require(owner.IsGaleGatheringActive &&
                    owner.FindCommunityFriend(HavenFriend.Gale).transform.position == beforePause,
                    "actual calendar pause holds gathered movement and reservations");
            hudForGather.SetCalendarOpen(false);
            // Waits up to 35 unscaled seconds for the guests to walk to their seats; it exits
            // early if the gathering stops being active, and the settled check that follows
            // catches that case.
            var deadline = Time.realtimeSinceStartup + 35f;
            while (owner.IsGaleGatheringActive && !owner.IsGaleGatheringSettled &&
                   Time.realtimeSinceStartup < deadline)
            {
                yield return null;
            }
            Require(owner.IsGaleGatheringSettled,
                    "real grounded movement reaches all reserved Haven seats without repositioning the actors");
            // Calls the HUD's non-public travelling-dragonette list through reflection and expects
            // exactly the three seated guests.
            Require(((DragonetteRecoveryController[])typeof(DradeRaplayHud)
                .GetMethod("GetTravellingDragonettes", Private)
                .Invoke(hudForGather, null)).Length == 3,
                    "actual HUD company keeps all three physically settled birthday guests visible");
            Require(!owner.TryShareGaleGatheringMeal(), "assembled company cannot eat absent cooked fish");
            // Cooks five fish: two guppies and three clownfish. The four servings counted below
            // must be two of each.
            foreach (var fish in new[] { FantasyFishSpecies.Guppy, FantasyFishSpecies.Guppy,
                                         FantasyFishSpecies.Clownfish, FantasyFishSpecies.Clownfish,
                                         FantasyFishSpecies.Clownfish })
            {
                DradeRaSave.CompleteCookingFishSpecies(fish);
            }
            Require(owner.TryShareGaleGatheringMeal(), "prepared inventory starts the real shared meal activity");
            Require(owner.GaleMealServingCount == 4,
                    "four bounded visible servings match the prepared party meal");
            // Counts the servings under the meal object by name prefix, and requires that the meal
            // has no colliders or behaviours anywhere in its hierarchy.
            var mealGround = GameObject.Find("Our prepared meal");
            var guppyServings = 0;
            var clownfishServings = 0;
            foreach (Transform serving in mealGround.transform)
            {
                if (serving.name.StartsWith("Guppy"))
                {
                    guppyServings++;
                }
                if (serving.name.StartsWith("Clownfish"))
                {
                    clownfishServings++;
                }
            }
            Require(guppyServings == 2 && clownfishServings == 2 &&
                    mealGround.GetComponentsInChildren<Collider>().Length == 0 &&
                    mealGround.GetComponentsInChildren<MonoBehaviour>().Length == 0,
                    "visible servings use the real two-guppy two-clownfish queue without actors or collision");
            // Takes one cooked fish out of the inventory while the meal is running, so the queue
            // is now different from the one the meal was built from.
            Require(DradeRaSave.TryConsumeCookedFish(), "controlled competing food action changes the prepared queue");
            // Two frames give the owner time to notice the change. It must drop the meal without
            // charging, which leaves 5 − 1 = 4 fish and the phase still at Invited.
            yield return null;
            yield return null;
            Require(!owner.IsSharingGaleMeal && owner.GaleMealServingCount == 0 &&
                    DradeRaSave.CookedFishInventory == 4 &&
                    owner.State.Workshop.BirthdayPhase == GaleBirthdayPhase.Invited,
                    "changed inventory cancels visible meal without a gathering charge or saved advance");
            // One more guppy brings the inventory back to 5, so the meal can start again.
            DradeRaSave.CompleteCookingFishSpecies(FantasyFishSpecies.Guppy);
            Require(owner.TryShareGaleGatheringMeal(), "meal can begin again from the current prepared inventory");
            // Disabling the owner while the meal is unpaid must end the gathering, clear the
            // servings and leave all 5 fish in the inventory.
            owner.enabled = false;
            Require(!owner.IsGaleGatheringActive && owner.GaleMealServingCount == 0 &&
                    DradeRaSave.CookedFishInventory == 5 &&
                    owner.State.Workshop.BirthdayPhase == GaleBirthdayPhase.Invited,
                    "disabling an unpaid meal releases food and walking leases without a charge");
            owner.enabled = true;
            // After the owner is re-enabled, each guest's FollowMyLeader is switched off again
            // before the gathering resumes.
            foreach (var guest in guests)
            {
                owner.FindCommunityFriend(guest).GetComponent<FollowMyLeader>().enabled = false;
            }
            // The guests are still at the seats they walked to, so two frames are enough for the
            // resumed gathering to be settled and accept the meal.
            Require(owner.TryBeginGaleGathering(HavenBirthdayPlace.Haven),
                    "unpaid interrupted gathering resumes its real company and place");
            yield return null;
            yield return null;
            Require(owner.TryShareGaleGatheringMeal(), "resumed settled company restarts its prepared meal");
            // While the calendar is open the meal keeps running but must not charge fish or
            // advance the phase.
            hudForGather.SetCalendarOpen(true);
            yield return new WaitForSecondsRealtime(0.6f);
            Require(owner.IsSharingGaleMeal && DradeRaSave.CookedFishInventory == 5 &&
                    owner.State.Workshop.BirthdayPhase == GaleBirthdayPhase.Invited,
                    "paused meal cannot pay or advance its saved stage");
            hudForGather.SetCalendarOpen(false);
            // Waits up to 12 unscaled seconds for the meal to finish. Payment must take four fish,
            // 5 − 4 = 1, and move the phase to MealShared.
            deadline = Time.realtimeSinceStartup + 12f;
            while (owner.IsSharingGaleMeal && Time.realtimeSinceStartup < deadline)
            {
                yield return null;
            }
            Require(owner.State.Workshop.BirthdayPhase == GaleBirthdayPhase.MealShared &&
                    DradeRaSave.CookedFishInventory == 1,
                    "eight unpaused shared seconds consume exactly four prepared fish and save the paid stage");
            Require(owner.GaleMealServingCount == 0,
                    "paid servings are removed after the shared meal");
            // The single fish left over must be a guppy, so payment removes exactly the fish that
            // were served and keeps the rest of the queue in order.
            Require(DradeRaSave.TryPeekCookedFishSpecies(out var remaining) &&
                    remaining == FantasyFishSpecies.Guppy,
                    "meal payment preserves the exact unserved remaining species");
            Require(!owner.TryShareGaleGatheringMeal() && !owner.TryCancelUnpaidGaleGathering(),
                    "paid meal cannot repeat or be cancelled into another free invitation");
            Require(!owner.TryGiveGaleGatheringPresent(), "a meal does not fabricate a personal present");
            // Ends the gathering; each guest must then return to ResidentFollowing.
            owner.EndGaleGathering();
            foreach (var guest in guests)
            {
                Require(owner.FindCommunityFriend(guest).GetComponent<DragonetteRecoveryController>().State == DragonetteRecoveryState.ResidentFollowing,
                        guest + " resumes the same canonical invitation after leaving the gathering");
            }
            // Puts the player and guests exactly on the Pinewatch seats; after a paid Haven meal,
            // starting at Pinewatch must still be refused.
            Move(player, seats.Seat(HavenBirthdayPlace.Pinewatch, 0));
            for (var index = 0; index < guests.Length; index++)
            {
                Move(owner.FindCommunityFriend(guests[index]).transform,
                     seats.Seat(HavenBirthdayPlace.Pinewatch, index + 1));
            }
            Require(!owner.TryBeginGaleGathering(HavenBirthdayPlace.Pinewatch),
                    "a paid Haven occasion cannot change to another site on interruption");
            // Now moves everyone exactly onto the Haven seats instead of near them, so after two
            // frames the resumed paid gathering is already settled.
            Move(player, seats.Seat(HavenBirthdayPlace.Haven, 0));
            for (var index = 0; index < guests.Length; index++)
            {
                var body = owner.FindCommunityFriend(guests[index]).GetComponent<DragonetteRecoveryController>().transform;
                body.GetComponent<FollowMyLeader>().enabled = false;
                Move(body, seats.Seat(HavenBirthdayPlace.Haven, index + 1));
            }
            Require(owner.TryBeginGaleGathering(HavenBirthdayPlace.Haven),
                    "the same company can resume its paid gathering");
            yield return null;
            yield return null;
            // The meal has been paid, so a second share is refused and the one leftover fish
            // stays.
            Require(owner.IsGaleGatheringSettled && !owner.TryShareGaleGatheringMeal() &&
                    DradeRaSave.CookedFishInventory == 1,
                    "resuming leaves meal payment and inventory intact");
            // Disabling the owner clears the runtime gathering but must keep the saved MealShared
            // phase.
            owner.enabled = false;
            Require(!owner.IsGaleGatheringActive && owner.State.Workshop.BirthdayPhase == GaleBirthdayPhase.MealShared,
                    "disabling the owner releases leases without erasing paid context");
            owner.enabled = true;
            Require(!MissionTimelineController.IsComplete("haven-first-night-away"),
                    "birthday gathering mechanics award no camping night");
            // Snapshots the occasion JSON and saves the world clock before reloading. After the
            // reload the state must match the snapshot exactly and no gathering may be active.
            var paidHaven = owner.State.ToJson();
            DradeRaSave.SaveWorldClock(clock.NormalizedTime, date.TotalDays, true);
            // The scene reload replaces the owners, player and controllers, so every reference is
            // fetched again and the player setup below is repeated.
            yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
            yield return new WaitForSecondsRealtime(3f);
            owner = HavenOccasionController.Active;
            party = HavenJourneyPartyController.Active;
            clock = FantasyDayNightController.Active;
            Require(owner.State.ToJson() == paidHaven &&
                    owner.State.Workshop.BirthdayPhase == GaleBirthdayPhase.MealShared &&
                    DradeRaSave.CookedFishInventory == 1 && !owner.IsGaleGatheringActive,
                    "actual scene reload preserves the paid occasion without stale runtime reservations");
            // Builds a separate occasion state for the Pinewatch picnic. It dates Gale's birthday,
            // collects two shells and a driftwood, and crafts a ShellChime present ahead of time.
            var pinewatch = HavenOccasionsState.Create();
            date = clock.CalendarDate;
            pinewatch.ChooseDate(HavenFriend.Gale, HavenOccasionKind.Birthday, date.Season, date.Day,
                                 date.TotalDays, clock.DaysPerSeason);
            pinewatch.Workshop.Collect(HavenGiftMaterial.Shell);
            pinewatch.Workshop.Collect(HavenGiftMaterial.Shell);
            pinewatch.Workshop.Collect(HavenGiftMaterial.Driftwood);
            Require(pinewatch.Workshop.Craft(HavenFriend.Gale, HavenGiftDesign.ShellChime,
                                              HavenGiftReason.MusicInTheWind),
                    "controlled picnic baseline supplies a previously prepared personal present");
            // Writes the new state as the current save record, and Configure makes the owner take
            // it up in place of the reloaded Haven state.
            DradeRaSave.SaveHavenOccasionsState(pinewatch.ToJson());
            owner.Configure(clock);
            player = GameObject.FindGameObjectWithTag("Player").transform;
            foreach (var fly in player.GetComponents<WowDragonController>())
            {
                fly.enabled = false;
            }
            playerBody = player.GetComponent<Rigidbody>();
            if (playerBody)
            {
                playerBody.isKinematic = true;
            }
            foreach (var social in UnityEngine.Object.FindObjectsByType<DragonetteSocialActivityController>(
                     FindObjectsSortMode.None))
            {
                social.ConfigureAutomation(false, 30f, 0.4f, 12f, 10f);
            }
            // Disables each guest's recovery controller and FollowMyLeader, and requires that the
            // party still lists them after the reload.
            foreach (var guest in guests)
            {
                var recovery = owner.FindCommunityFriend(guest).GetComponent<DragonetteRecoveryController>();
                recovery.enabled = false;
                recovery.GetComponent<FollowMyLeader>().enabled = false;
                Require(party.State.Contains(guest), guest + " keeps the actual invitation across the scene reload");
            }
            // Moves the guests to the same 35% point between each Pinewatch seat and the centre,
            // so this site is also reached by walking.
            Move(player, seats.Seat(HavenBirthdayPlace.Pinewatch, 0));
            for (var index = 0; index < guests.Length; index++)
            {
                Move(owner.FindCommunityFriend(guests[index]).transform,
                     Vector3.Lerp(seats.Seat(HavenBirthdayPlace.Pinewatch, index + 1),
                                  seats.Centre(HavenBirthdayPlace.Pinewatch), 0.35f));
            }
            typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(
                UnityEngine.Object.FindFirstObjectByType<MissionTimelineController>(), null);
            Time.timeScale = 1f;
            // The timeline is hidden and time unpaused again, then the gathering must reserve the
            // Pinewatch seats.
            Require(owner.TryBeginGaleGathering(HavenBirthdayPlace.Pinewatch),
                    "independent picnic baseline reserves the actual eastern island ground places");
            deadline = Time.realtimeSinceStartup + 35f;
            while (owner.IsGaleGatheringActive && !owner.IsGaleGatheringSettled &&
                   Time.realtimeSinceStartup < deadline)
            {
                yield return null;
            }
            // If the guests do not settle, the message includes the owner's gathering diagnostic.
            Require(owner.IsGaleGatheringSettled,
                    "actual grounded movement reaches the irregular Pinewatch seats without altering ground or quiet space: " + owner.GaleGatheringDiagnostic);
            // The leftover guppy plus three clownfish makes four fish, and the meal must use all
            // of them, leaving 0.
            for (var prepared = 0; prepared < 3; prepared++)
            {
                DradeRaSave.CompleteCookingFishSpecies(FantasyFishSpecies.Clownfish);
            }
            Require(owner.TryShareGaleGatheringMeal(), "actual island company begins its prepared shared meal");
            deadline = Time.realtimeSinceStartup + 12f;
            while (owner.IsSharingGaleMeal && Time.realtimeSinceStartup < deadline)
            {
                yield return null;
            }
            Require(owner.State.Workshop.BirthdayPhase == GaleBirthdayPhase.MealShared &&
                    DradeRaSave.CookedFishInventory == 0,
                    "island meal pays exactly once after the real shared duration");
            // Handing over the present must move the phase to PresentShared, clear the carried
            // present and record a personal gift for the gathering; a second handover must fail
            // and LatestBirthdayYear must stay 0.
            Require(owner.TryGiveGaleGatheringPresent() &&
                    owner.State.Workshop.BirthdayPhase == GaleBirthdayPhase.PresentShared &&
                    !owner.State.Workshop.HasPresent && owner.State.HasPersonalGiftForGaleGathering,
                    "Gale receives the actual prepared personal present through the owned gathering and canonical receipt");
            Require(!owner.TryGiveGaleGatheringPresent() && owner.State.Workshop.LatestBirthdayYear == 0,
                    "a second handover and premature full birthday completion are rejected");
            // The viewpoint pass runs only when the process command line contains ViewpointFlag.
            if (System.Environment.GetCommandLineArgs().Contains(ViewpointFlag))
            {
                yield return RunBirthdayViewpoint(owner, party, clock, player, guests);
            }
            // A live save-ID change is a normal session-end boundary, not a
            // second defensive migration writing into a slot that may not own
            // this grouping.
            var savedPicnic = owner.State.ToJson();
            // Switches to another isolated save scope and clears known progress. The owner must
            // then lose ownership and end the gathering, and that scope's occasion record must be
            // empty.
            DradeRaSave.BeginIsolatedContractTest("GaleGatheringOtherSlot");
            DradeRaSave.ClearKnownProgress();
            yield return null;
            yield return null;
            Require(!owner.IsGaleGatheringActive && !owner.OwnsCurrentSave &&
                    DradeRaSave.LoadHavenOccasionsState() == string.Empty,
                    "losing the actual save namespace releases the group without writing into another save");
            // Back in reviewSaveScope the picnic record must equal its JSON before the switch; the
            // earlier paidHaven snapshot is then written as the current record.
            DradeRaSave.BeginIsolatedContractTest(reviewSaveScope);
            Require(DradeRaSave.LoadHavenOccasionsState() == savedPicnic,
                    "old occasion history remains intact after owner loss");
            DradeRaSave.SaveHavenOccasionsState(paidHaven);
        }

        /// <summary>
        /// Starts from a fresh scene load and repeats the same setup: the timeline is hidden,
        /// social automation is reconfigured and the player is frozen.
        /// </summary>
        private IEnumerator RunGiftDisplays()
        {
            yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
            yield return new WaitForSecondsRealtime(3f);
            var owner = HavenOccasionController.Active;
            var clock = FantasyDayNightController.Active;
            var timeline = UnityEngine.Object.FindFirstObjectByType<MissionTimelineController>();
            Require(owner && clock && timeline && owner.OwnsCurrentSave,
                    "giving uses canonical shipping-scene/save owners");
            typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(timeline, null);
            Time.timeScale = 1f;
            foreach (var social in UnityEngine.Object.FindObjectsByType<DragonetteSocialActivityController>(
                     FindObjectsSortMode.None))
            {
                social.ConfigureAutomation(false, 30f, 0.4f, 12f, 10f);
            }
            var player = GameObject.FindGameObjectWithTag("Player").transform;
            foreach (var fly in player.GetComponents<WowDragonController>())
            {
                fly.enabled = false;
            }
            var body = player.GetComponent<Rigidbody>();
            if (body)
            {
                body.isKinematic = true;
            }
            // Chooses a point 5 units along +x from the hearth transform. Violet is placed there
            // for each crafting pass.
            var home = UnityEngine.Object.FindFirstObjectByType<HavenHearthProject>()
                .LegacyHearthTransform;
            var safe = home.position + Vector3.right * 5f;
            // Casts down from 10 units above that point, across all layers and ignoring triggers,
            // for up to 30 units. On a hit it places the point 0.005 above the ground; otherwise
            // the unadjusted point is kept.
            if (UnityEngine.Physics.Raycast(safe + Vector3.up * 10f, Vector3.down, out var ground,
                                             30f, ~0, QueryTriggerInteraction.Ignore))
            {
                safe = ground.point + Vector3.up * 0.005f;
            }

            // Offers the giving mission and calls the timeline's non-public PrimaryAction.
            // Completing the mission must be refused while no gift has been handed over.
            Require(timeline.OfferMission("haven-made-for-someone"), "real Made for Someone briefing is offered");
            typeof(MissionTimelineController).GetMethod("PrimaryAction", Private).Invoke(timeline, null);
            Require(!timeline.CompleteMission("haven-made-for-someone"),
                    "journal refuses giving completion before a real handover");
            // Loops over the friend enum values 1 to 7, with one craft and one handover per
            // friend.
            for (var index = 1; index <= 7; index++)
            {
                var friend = (HavenFriend)index;
                // Picks the design: index 1 gives 0, even indices give 3 and other odd indices
                // give 1, so the seven passes use 0, 3, 1, 3, 1, 3, 1.
                var design = (HavenGiftDesign)(index == 1 ? 0 : index % 2 == 0 ? 3 : 1);
                var date = clock.CalendarDate;
                owner.State.ChooseDate(friend, HavenOccasionKind.WelcomeDay, date.Season, date.Day, date.TotalDays,
                                       clock.DaysPerSeason);
                // Each pass chooses a welcome day, discovers wind flowers and collects two each of
                // shell, driftwood and wind flower before saving.
                owner.State.Workshop.DiscoverWindFlowers();
                for (var prepared = 0; prepared < 2; prepared++)
                {
                    owner.State.Workshop.Collect(HavenGiftMaterial.Shell);
                    owner.State.Workshop.Collect(HavenGiftMaterial.Driftwood);
                    owner.State.Workshop.Collect(HavenGiftMaterial.WindFlower);
                }
                Require(owner.SaveChanges(), friend.ToString() + " fixture materials and chosen welcome day saved");
                // Violet stands at the safe point as the crafter. Crafting runs on scaled time, so
                // the 8.5 second wait relies on timeScale being 1.
                PrepareConversationFriend(owner, HavenFriend.Violet, player, safe);
                Require(owner.TryBeginGiftCrafting(friend, design, HavenGiftReason.SharedAdventure),
                        "actual Violet lease begins making for " + friend.ToString());
                yield return new WaitForSeconds(8.5f);
                Require(owner.State.Workshop.HasPresent && owner.State.Workshop.Recipient == friend,
                        "actual timed crafting retains intended recipient " + friend.ToString());
                // On the first pass only, crafting must not count as giving or complete the
                // journal, and the compass must point at the recipient with guidance containing
                // "give".
                if (index == 1)
                {
                    Require(!owner.State.HasPersonalGift &&
                            !MissionTimelineController.IsComplete("haven-made-for-someone"),
                            "crafting alone neither gives nor completes the journal");
                    Require(MissionTimelineController.TryGetCompassTarget(out var targetGuidance, out var guidance) &&
                            targetGuidance == owner.FindCommunityFriend(friend).transform &&
                            guidance.Contains("give"),
                            "carried gift compass points to its recipient");
                }
                // The recipient is placed 6 units along +z from the safe point; handing over there
                // must clear the carried present.
                var doorstep = safe + Vector3.forward * 6f;
                PrepareConversationFriend(owner, friend, player, doorstep);
                Require(owner.TryGivePersonalGift(friend) && !owner.State.Workshop.HasPresent,
                        "actual nearby handover removes carried present once for " + friend.ToString());
                yield return null;
                yield return null;
                // After two frames the friend must have a kept-gift anchor and the saved reason
                // for that design must be SharedAdventure.
                Require(owner.KeptGiftAnchor(friend) &&
                        owner.State.GiftReason(friend, design) == HavenGiftReason.SharedAdventure,
                        "saved gift becomes real home art with its reason for " + friend.ToString());
                var assignment = owner.FindCommunityFriend(friend)
                    .GetComponent<DragonetteHomeAssignment>();
                var supports = Resources.Load<HavenGiftDisplaySites>("HavenGiftDisplaySites");
                // Turns the support point for the recipient's niche into world space, and passes
                // its horizontal direction to KeptGiftPoint to get the reference point.
                var recipientPoint = assignment.Niche.TransformPoint(supports.Support(assignment.NicheIndex));
                var localSupport = supports.Support(assignment.NicheIndex);
                var referencePoint = HavenOccasionController.KeptGiftPoint(recipientPoint,
                    assignment.Niche.TransformDirection(new Vector3(localSupport.x, 0f, localSupport.z)));
                var displayedBounds = HavenOccasionController.KeptArtworkBounds(owner.KeptGiftAnchor(friend));
                // The largest side of the displayed bounds must not exceed 0.651. For ShellChime
                // the top of the bounds less 0.72 is measured, and for other designs the bottom.
                // That value less the reference height and 0.012 must be within 0.005. The art
                // must also have no colliders.
                Require(Mathf.Max(displayedBounds.size.x, displayedBounds.size.y,
                                  displayedBounds.size.z) <= 0.651f &&
                        Mathf.Abs(((int)design == (int)HavenGiftDesign.ShellChime
                            ? displayedBounds.max.y - 0.72f
                            : displayedBounds.min.y) - referencePoint.y - 0.012f) <
                        0.005f &&
                        owner.KeptGiftAnchor(friend).GetComponentsInChildren<Collider>().Length == 0,
                        "kept art uniformly fits measured support without changing movement/collision for " + friend.ToString());
                var recovery = owner.FindCommunityFriend(friend).GetComponent<DragonetteRecoveryController>();
                var bowlCenter = assignment.Niche.TransformPoint(
                    DragonetteEggHatchingController.CalculateHomeNestLocalPosition(recovery));
                // Clamps the bowl centre's x and z into the art's bounds to find the nearest point
                // of its footprint. For a bowl at x 2 and bounds spanning x 0 to 1, the nearest x
                // is 1. The distance to that point must exceed 0.914.
                var closestPedestal = new Vector2(Mathf.Clamp(bowlCenter.x, displayedBounds.min.x, displayedBounds.max.x),
                    Mathf.Clamp(bowlCenter.z, displayedBounds.min.z, displayedBounds.max.z));
                Require(Vector2.Distance(new Vector2(bowlCenter.x, bowlCenter.z), closestPedestal) >
                        0.914f,
                        "kept artwork leaves the maximum sleeping bowl footprint clear for " + friend.ToString());
                // Starts a journey follow and ends it; after two frames the resident must be
                // ReturningHome and the kept gift must still be there.
                Require(recovery.TryBeginJourneyFollow(), "resident can depart with a kept gift for " + friend.ToString());
                recovery.EndJourneyFollow();
                yield return null;
                yield return null;
                Require(recovery.State == DragonetteRecoveryState.ReturningHome &&
                        owner.KeptGiftAnchor(friend),
                        "permanent kept gift survives the resident's real return-home state for " + friend.ToString());
                Require(!owner.TryGivePersonalGift(friend), "same handover cannot repeat for " + friend.ToString());
                // Repeated on every pass, so the next pass starts with the timeline hidden and
                // timeScale at 1.
                typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(timeline, null);
                Time.timeScale = 1f;
            }
            // After all seven handovers the giving mission must be complete.
            Require(MissionTimelineController.IsComplete("haven-made-for-someone"),
                    "accepted giving mission completes from real personal handover");

            // After the reload, friends 1 to 7 must each have a restored anchor. Midnight and the
            // value -1 must have none, and the container must hold exactly 7 children.
            yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
            yield return new WaitForSecondsRealtime(3f);
            owner = HavenOccasionController.Active;
            clock = FantasyDayNightController.Active;
            for (var index = 1; index <= 7; index++)
            {
                Require(owner.KeptGiftAnchor((HavenFriend)index),
                        "actual scene reload restores kept gift for " + ((HavenFriend)index));
            }
            Require(owner.KeptGiftAnchor(HavenFriend.Midnight) == null && owner.KeptGiftAnchor((HavenFriend)(-1)) == null,
                    "recipient display excludes Midnight's future family-gift story and invalid identifiers");
            var gifts = GameObject.Find("Kept community gifts");
            Require(gifts.transform.childCount == 7, "reload reconstructs one bounded display per home without duplicates");
            // Keeps the current synced occasion record, then replaces it with text that is not a
            // supported record.
            var corruptionKey = DradeRaSave.HavenOccasionsStateKey;
            var ownedRecord = SyncedPlayerPrefs.GetString(corruptionKey, string.Empty);
            // Configure must drop ownership and remove the display container, and must leave the
            // unsupported record unchanged.
            SyncedPlayerPrefs.SetString(corruptionKey, "{unsupported");
            owner.Configure(clock);
            yield return null;
            yield return null;
            Require(!owner.OwnsCurrentSave && !GameObject.Find("Kept community gifts") &&
                    SyncedPlayerPrefs.GetString(corruptionKey, string.Empty) == "{unsupported",
                    "unsupported current record clears visuals without overwriting it");
            // Writing the original record back and configuring again must rebuild Fern's kept
            // gift.
            SyncedPlayerPrefs.SetString(corruptionKey, ownedRecord);
            owner.Configure(clock);
            yield return null;
            yield return null;
            Require(owner.KeptGiftAnchor(HavenFriend.Fern),
                    "restoring valid owned record reconstructs Fern's kept gift");
        }
    }
}
