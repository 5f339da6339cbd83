/*
 * Runs two scripted review scenarios as Unity coroutines, driving the real game controllers and
 * checking each step with Require, which pairs a condition with a sentence describing the expected
 * behaviour. RunFernRepeat starts from an owner whose Fern outing has already been completed. It
 * changes the party, writes a camp save that permits Pinewatch, and runs, interrupts and resumes
 * the picnic while capturing moon-phase screenshots. It then reloads the scene on a later day to
 * finish the homecoming and check the stored history. RunWindFlowers loads the scene itself and
 * walks Rosie through discovery, gathering, interrupted and completed planting, home gathering and
 * a reload.
 */
using System.Collections;
using System.IO;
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
        /// The first outing's day is captured before anything changes, so the final check can prove
        /// the repeat left it intact.
        /// </summary>
        private IEnumerator RunFernRepeat(HavenOccasionController owner)
        {
            FantasyDayNightController clock = FantasyDayNightController.Active;
            MissionTimelineController timeline = FindFirstObjectByType<MissionTimelineController>();
            // The timeline's Hide method is private, so it is invoked through reflection with the
            // Private binding flags; timeScale is then set back to 1 so the scripted steps run in
            // normal time.
            typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(timeline, null);
            Time.timeScale = 1f;
            int firstDay = owner.State.FernOuting.FirstDay;
            Transform player = GameObject.FindGameObjectWithTag("Player").transform;
            DragonetteRecoveryController fern = owner.FindCommunityFriend(HavenFriend.Fern).GetComponent<DragonetteRecoveryController>();
            DragonetteRecoveryController tide = owner.FindCommunityFriend(HavenFriend.Tide).GetComponent<DragonetteRecoveryController>();
            // Asking for a destination on the same day as a completed outing must be refused,
            // which is why the calendar moves forward one day before the repeat is planned.
            Require(!owner.TryChooseFernDestination(HavenFernDestination.NearbyPicnic), "a completed outing cannot repeat on its homecoming day");

            clock.AdvanceCalendarDays(1);
            // Tide starts in the party, so selecting her from the HUD removes her; the second half
            // of the condition confirms she is gone.
            Require(tide.TrySelectFromHud() && !HavenJourneyPartyController.Active.State.Contains(HavenFriend.Tide), "the player explicitly changes company by dismissing Tide");
            Vector3 planned = owner.JourneyPlanningAnchor.position;
            // The supported floor near the planning anchor becomes the reference point: Fern is
            // placed 1.6 units to its left and Rosie 1.6 units to its right, so all three stand
            // apart on the same ground.
            Require(fern.TryGetActivityGround(planned, out Vector3 repeatFloor, 0.4f), "repeat planning uses the same authored home ground");
            Require(fern.TryGetActivityGround(repeatFloor + Vector3.left * 1.6f, out Vector3 changedFernSite, 0.4f), "Fern has her own repeat planning support");
            Move(fern.transform, changedFernSite);
            Require(fern.TryGetActivityGround(repeatFloor + Vector3.right * 1.6f, out Vector3 rosieSite, 0.4f), "Rosie has her own repeat planning support");
            PrepareConversationFriend(owner, HavenFriend.Rosie, player, rosieSite);
            DragonetteRecoveryController rosie = owner.FindCommunityFriend(HavenFriend.Rosie).GetComponent<DragonetteRecoveryController>();
            Require(rosie.TrySelectFromHud(), "Rosie joins the repeat outing through her real HUD invitation");
            // Following is turned off after Rosie joins so she stays where she was placed when the
            // player is moved.
            rosie.GetComponent<FollowMyLeader>().enabled = false;
            Move(player, repeatFloor);
            // Pinewatch must be refused until a camp save exists. The fixture then builds one
            // through the staged calls, and because the && chain short-circuits, any refused stage
            // fails the whole check.
            Require(!owner.TryChooseFernDestination(HavenFernDestination.PinewatchVisit), "Pinewatch choice requires the existing completed communal camp");
            MoonlightCommunalCampState camp = MoonlightCommunalCampState.Create();
            Require(camp.TryAdvance(MoonlightCampBuildStage.Unstarted) && camp.TryCollectTimberPack() && camp.TryDeliverTimberPack()
                && camp.TryAdvance(MoonlightCampBuildStage.SiteChosen) && camp.TryConfirmQuietSpace() && camp.TryAdvance(MoonlightCampBuildStage.TimberRaised),
                "repeat fixture supplies a validated pre-existing camp history");
            // The JSON is written first and the active project reloaded after, so the next
            // Pinewatch request sees the new camp history.
            DradeRaSave.SaveMoonlightCommunalCampState(camp.ToJson());
            MoonlightCommunalCampProject.Active.ReloadCurrentSave();
            // The expected company value 133 differs from the first-outing value 161 checked at
            // the end, which records that the party really changed.
            Require(owner.TryChooseFernDestination(HavenFernDestination.PinewatchVisit) && owner.State.FernOuting.Company == 133,
                "Fern chooses Pinewatch with changed real company on a later day");
            HavenBirthdayGatheringSites sites = Resources.Load<HavenBirthdayGatheringSites>("HavenBirthdayGatheringSites");
            Move(player, sites.Seat(HavenBirthdayPlace.Pinewatch, 0));
            // Fern and Rosie are placed 35% of the way from Pinewatch seats 1 and 2 toward the
            // site centre; the player takes seat 0.
            Move(fern.transform, Vector3.Lerp(sites.Seat(HavenBirthdayPlace.Pinewatch, 1), sites.Centre(HavenBirthdayPlace.Pinewatch), .35f));
            Move(rosie.transform, Vector3.Lerp(sites.Seat(HavenBirthdayPlace.Pinewatch, 2), sites.Centre(HavenBirthdayPlace.Pinewatch), .35f));
            // Cooked fish are drained to zero and then three are cooked, so the later checks can
            // expect exactly 3 before the meal and 0 after it.
            while (DradeRaSave.CookedFishInventory > 0)
            {
                DradeRaSave.TryConsumeCookedFish();
            }
            foreach (FantasyFishSpecies fish in new[] { FantasyFishSpecies.Clownfish, FantasyFishSpecies.Guppy, FantasyFishSpecies.Clownfish })
            {
                DradeRaSave.CompleteCookingFishSpecies(fish);
            }
            Require(owner.TryShareFernPicnic(), "the original Pinewatch ground supports the actual changed-company picnic");
            // Selecting Rosie while she is in the party removes her in the middle of the picnic.
            Require(rosie.TrySelectFromHud(), "the player can explicitly leave the picnic party");
            // Two frames give the owner time to react to the party change before the cancellation
            // is checked.
            yield return null;
            yield return null;
            Require(!owner.IsSharingFernPicnic && !owner.State.FernOuting.HasPaidMeal && DradeRaSave.CookedFishInventory == 3,
                "changed party cancels actual leases without spending food or recording a repeat");
            rosie.enabled = false;
            // After disabling Rosie, her private state field is forced to ResidentResting through
            // reflection, so the HUD invitation can be accepted again.
            typeof(DragonetteRecoveryController).GetField("state", Private).SetValue(rosie, DragonetteRecoveryState.ResidentResting);
            Require(rosie.TrySelectFromHud(), "Rosie can choose to rejoin after the interrupted picnic");
            rosie.GetComponent<FollowMyLeader>().enabled = false;
            // Positions are applied again before resuming, because the picnic check depends on the
            // friends standing near their Pinewatch seats.
            Move(rosie.transform, Vector3.Lerp(sites.Seat(HavenBirthdayPlace.Pinewatch, 2), sites.Centre(HavenBirthdayPlace.Pinewatch), .35f));
            Move(fern.transform, Vector3.Lerp(sites.Seat(HavenBirthdayPlace.Pinewatch, 1), sites.Centre(HavenBirthdayPlace.Pinewatch), .35f));
            Require(owner.TryShareFernPicnic(), "the changed company can resume their supported island picnic");
            FrameFernPicnic(sites.Centre(HavenBirthdayPlace.Pinewatch));
            // Each capture waits half a second first; lunar days 0 and 14 are captured as the
            // new-moon and full-moon frames.
            yield return new WaitForSeconds(.5f);
            yield return Capture("Fern-Pinewatch-picnic-day");
            clock.SetTimeOfDay(0f);
            clock.SetLunarDay(0);
            yield return new WaitForSeconds(.5f);
            yield return Capture("Fern-Pinewatch-picnic-new-moon");
            clock.SetLunarDay(14);
            yield return new WaitForSeconds(.5f);
            yield return Capture("Fern-Pinewatch-picnic-full-moon");
            // The lunar override is cleared and the time set to 11 so the picnic can finish on its
            // own; the wait is capped at 20 real seconds.
            clock.ClearLunarDayOverride();
            clock.SetTimeOfDay(11f);
            float deadlineTime = Time.realtimeSinceStartup + 20f;
            while (owner.IsSharingFernPicnic && Time.realtimeSinceStartup < deadlineTime)
            {
                yield return null;
            }
            // Inventory 0 means all three fish paid for the meal, while CompletedOutings stays at
            // 1 because the homecoming has not yet happened.
            Require(owner.State.FernOuting.HasPaidMeal && DradeRaSave.CookedFishInventory == 0 && owner.State.FernOuting.CompletedOutings == 1,
                "actual Pinewatch meal pays once without prematurely completing the repeat");

            // With this second calendar advance, the final check expects the outing memory day to
            // be firstDay + 2; the clock is saved so the reloaded scene starts on that day.
            clock.AdvanceCalendarDays(1);
            DradeRaSave.SaveWorldClock(clock.NormalizedTime, clock.CalendarDate.TotalDays, true);
            yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
            // References from before the load belong to the unloaded scene, so owner, clock and
            // timeline are fetched again after a real-time wait.
            yield return new WaitForSecondsRealtime(3f);
            owner = HavenOccasionController.Active;
            clock = FantasyDayNightController.Active;
            timeline = FindFirstObjectByType<MissionTimelineController>();
            typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(timeline, null);
            Time.timeScale = 1f;
            Require(owner.State.FernOuting.HasPaidMeal && owner.State.FernOuting.Destination == HavenFernDestination.PinewatchVisit
                && DradeRaSave.CookedFishInventory == 0, "later-day reload retains the paid island outing with no second charge");
            player = GameObject.FindGameObjectWithTag("Player").transform;
            fern = owner.FindCommunityFriend(HavenFriend.Fern).GetComponent<DragonetteRecoveryController>();
            Require(fern.TryGetActivityGround(owner.JourneyPlanningAnchor.position, out repeatFloor, .4f), "later homecoming has the same original ground support");
            // The player is raised 0.05 above the floor and made non-kinematic so normal physics
            // has to settle them; after 2 real seconds IsOnGround must be true.
            Move(player, repeatFloor + Vector3.up * .05f);
            Rigidbody playerBody = player.GetComponent<Rigidbody>();
            if (playerBody)
            {
                playerBody.isKinematic = false;
            }
            yield return new WaitForSecondsRealtime(2f);
            Require(player.GetComponent<WowDragonController>().IsOnGround, "normal player physics supports later-day homecoming");
            // Player control and physics are switched off again so the scripted moves that follow
            // are not disturbed.
            foreach (WowDragonController controller in player.GetComponents<WowDragonController>())
            {
                controller.enabled = false;
            }
            if (playerBody)
            {
                playerBody.isKinematic = true;
            }
            fern.enabled = false;
            // The same reflection reset as for Rosie puts Fern back in a resting state, so
            // TryBeginJourneyFollow can restore her saved invitation.
            typeof(DragonetteRecoveryController).GetField("state", Private).SetValue(fern, DragonetteRecoveryState.ResidentResting);
            Require(fern.TryBeginJourneyFollow(), "Fern resumes her saved invitation after the later-day reload");
            fern.GetComponent<FollowMyLeader>().enabled = false;
            Require(fern.TryGetActivityGround(repeatFloor + Vector3.left * 1.5f, out changedFernSite, .4f), "Fern has real separate support for the second homecoming");
            Move(fern.transform, changedFernSite);
            Require(owner.TryFinishFernHomecoming() && owner.State.FernOuting.CompletedOutings == 2, "actual later-day homecoming finishes the repeat outing");
            // A single check confirms that the repeat changed place, company and return day while
            // the first-outing fields and the zero fish inventory stayed as they were.
            Require(owner.State.FernOuting.FirstDay == firstDay && owner.State.FernOuting.FirstCompany == 161
                && owner.State.FernOuting.LastCompany == 133 && owner.State.FernOuting.LastDestination == HavenFernDestination.PinewatchVisit
                && owner.State.LastMemoryDay(HavenMemoryKind.FernDayOut) == firstDay + 2 && owner.State.FirstMemoryParty(HavenMemoryKind.FernDayOut) == 161
                && DradeRaSave.CookedFishInventory == 0, "repeat history varies place, company and return day while preserving the first outing and food payment");
            FrameFernPicnic(repeatFloor);
            // The journal is opened and its private current field set to the Fern mission by id,
            // so the capture shows that entry; if no definition matches, current is left
            // unchanged.
            timeline.OpenMissionJournal();
            foreach (MissionDefinition definition in Resources.LoadAll<MissionDefinition>("Missions"))
            {
                if (definition.MissionId == "haven-fern-deserves-day-out")
                {
                    typeof(MissionTimelineController).GetField("current", Private).SetValue(timeline, definition);
                }
            }
            yield return Capture("Fern-repeat-journal");
        }
        /// <summary>
        /// Loads the shipping scene itself and waits 3 real seconds before looking up the
        /// controllers it tests.
        /// </summary>
        private IEnumerator RunWindFlowers()
        {
            yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
            yield return new WaitForSecondsRealtime(3f);
            HavenOccasionController owner = HavenOccasionController.Active;
            HavenJourneyPartyController party = HavenJourneyPartyController.Active;
            FantasyDayNightController clock = FantasyDayNightController.Active;
            MissionTimelineController timeline = FindFirstObjectByType<MissionTimelineController>();
            DradeRaplayHud hud = FindFirstObjectByType<DradeRaplayHud>();
            // Unity object truthiness makes this fail if any owner or either flower anchor is
            // missing or destroyed.
            Require(owner && owner.OwnsCurrentSave && party && clock && owner.IslandFlowerAnchor && owner.HomeFlowerAnchor,
                "windflowers reconstruct under canonical shipping-scene owners");
            typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(timeline, null);
            Time.timeScale = 1f;
            // Each social activity controller in the scene is configured with false as its first
            // argument before the scripted steps run.
            foreach (DragonetteSocialActivityController passiveConversation in Object.FindObjectsByType<DragonetteSocialActivityController>(FindObjectsSortMode.None))
            {
                passiveConversation.ConfigureAutomation(false, 30f, .4f, 12f, 10f);
            }
            Transform player = GameObject.FindGameObjectWithTag("Player").transform;
            // With player control off and the body kinematic, Move places the player exactly where
            // the script puts them.
            foreach (WowDragonController controller in player.GetComponents<WowDragonController>())
            {
                controller.enabled = false;
            }
            Rigidbody body = player.GetComponent<Rigidbody>();
            if (body)
            {
                body.isKinematic = true;
            }
            GameObject visual = GameObject.Find("Haven Community Windflowers");
            // Passing false counts only active meshes, so eight means only the wild flowers are
            // shown; the first mesh's parent is the transform sampled for sway.
            Require(visual.GetComponentsInChildren<MeshFilter>(false).Length == 8,
                "eight wild guide/patch flowers are visible while unplanted Haven flowers stay absent");
            Transform first = visual.GetComponentsInChildren<MeshFilter>(false)[0].transform.parent;
            Quaternion before = first.rotation;
            yield return new WaitForSecondsRealtime(.7f);
            // A rotation change above 0.01 degrees over 0.7 real seconds shows the flowers move
            // while time runs.
            Require(Quaternion.Angle(before, first.rotation) > .01f, "actual wild flowers move in the unpaused breeze");
            hud.SetCalendarOpen(true);
            before = first.rotation;
            yield return new WaitForSecondsRealtime(.5f);
            // Quaternion.Equals compares components exactly, unlike the tolerant == operator, so
            // any drift while the calendar has timeScale at 0 would fail.
            Require(Time.timeScale == 0f && before.Equals(first.rotation), "real calendar pause preserves the flower's exact orientation");
            hud.SetCalendarOpen(false);

            Vector3 site = owner.IslandFlowerAnchor.position;
            PrepareConversationFriend(owner, HavenFriend.Rosie, player, site + Vector3.right * 2f);
            Move(player, site + Vector3.right);
            DragonetteRecoveryController rosie = owner.FindCommunityFriend(HavenFriend.Rosie).GetComponent<DragonetteRecoveryController>();
            // Rosie is nearby but not yet in the party, so discovery must be refused.
            Require(!owner.TryDiscoverWindFlowers(true), "nearby uninvited Rosie cannot grant discovery or planting knowledge");
            Require(party.TrySelect(rosie), "existing party owner accepts Rosie's actual invitation");
            yield return null;
            Require(timeline.OfferMission("haven-flowers-that-hear-the-wind"),
                "island flower journal unlocks while shore and camping stories remain unfinished");
            // The private PrimaryAction is invoked to act on the offered mission; the panel is
            // then hidden and normal time restored.
            typeof(MissionTimelineController).GetMethod("PrimaryAction", Private).Invoke(timeline, null);
            typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(timeline, null);
            Time.timeScale = 1f;
            // Passing true records the garden knowledge without adding material; the later calls
            // with false gather one bunch, and a second attempt on the same day is refused.
            Require(owner.TryDiscoverWindFlowers(true) && owner.State.Workshop.GardenLearned
                && owner.State.Workshop.MaterialCount(HavenGiftMaterial.WindFlower) == 0,
                "actual island learning remembers discovery without awarding flowers or preplanting Haven");
            // One frame is allowed for the mission to register as complete.
            yield return null;
            Require(MissionTimelineController.IsComplete("haven-flowers-that-hear-the-wind"),
                "accepted flower mission completes through actual shared discovery");
            typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(timeline, null);
            Time.timeScale = 1f;
            Require(owner.TryDiscoverWindFlowers(false) && owner.State.Workshop.MaterialCount(HavenGiftMaterial.WindFlower) == 1
                && !owner.TryDiscoverWindFlowers(false), "island gathering adds one small bunch and blocks a same-day repeated prompt");

            site = owner.HomeFlowerAnchor.position;
            Move(player, site + Vector3.right);
            Move(rosie.transform, site + Vector3.right * 2f);
            Require(owner.TryBeginGardenPlanting() && rosie.IsPerformingResidentActivity,
                "Haven planting reserves invited Rosie through her existing activity owner");
            // One unpaused second passes, then 6.5 paused seconds. That totals 7.5, more than the
            // six unpaused seconds planting needs, so the planting still running proves the pause
            // held the timer.
            yield return new WaitForSecondsRealtime(1f);
            hud.SetCalendarOpen(true);
            yield return new WaitForSecondsRealtime(6.5f);
            Require(owner.IsPlantingGarden && !owner.State.Workshop.GardenPlanted, "real world pause holds the planting lease without completing work");
            hud.SetCalendarOpen(false);
            // Cancelling must return Rosie to ResidentFollowing, which shows she was released back
            // to the party rather than dismissed.
            owner.CancelGardenPlanting();
            Require(!owner.IsPlantingGarden && !owner.State.Workshop.GardenPlanted
                && rosie.State == DragonetteRecoveryState.ResidentFollowing,
                "cancelling releases Rosie to the same invited party without planting");
            Move(player, site + Vector3.right);
            Move(rosie.transform, site + Vector3.right * 2f);
            Require(owner.TryBeginGardenPlanting(), "cancelled planting remains available");
            // Moving the player 20 units away and waiting one frame must end the planting without
            // saving it.
            Move(player, site + Vector3.right * 20f);
            yield return null;
            Require(!owner.IsPlantingGarden && !owner.State.Workshop.GardenPlanted, "leaving the real planting site cancels without a saved contribution");
            Move(player, site + Vector3.right);
            Move(rosie.transform, site + Vector3.right * 2f);
            Require(owner.TryBeginGardenPlanting(), "Rosie accepts planting again after returning");
            // Seven real seconds exceeds the six needed, so the planting should complete and
            // release Rosie.
            yield return new WaitForSecondsRealtime(7f);
            Require(owner.State.Workshop.GardenPlanted && !owner.IsPlantingGarden && rosie.State == DragonetteRecoveryState.ResidentFollowing,
                "six unpaused seconds creates one saved Haven planting and resumes Rosie's invitation");
            // Twelve active meshes are expected once the planted Haven flowers appear.
            Require(visual.GetComponentsInChildren<MeshFilter>(false).Length == 12,
                "five permanent Haven flowers appear alongside the seven remaining wild flowers");
            Move(player, site + Vector3.right);
            Move(rosie.transform, site + Vector3.right * 2f);
            // The planted patch raises the stock from 1 to 2, and a second gather on the same day
            // is refused.
            Require(owner.TryGatherHomeFlowers() && owner.State.Workshop.MaterialCount(HavenGiftMaterial.WindFlower) == 2
                && !owner.TryGatherHomeFlowers(), "planted patch provides one additional small daily bunch without prompt farming");
            // The clock is saved before the reload, and only owner and the flower object are
            // fetched again because nothing else is used afterwards.
            DradeRaSave.SaveWorldClock(clock.NormalizedTime, clock.CalendarDate.TotalDays, true);
            yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
            yield return new WaitForSecondsRealtime(3f);
            owner = HavenOccasionController.Active;
            visual = GameObject.Find("Haven Community Windflowers");
            // After the reload, the expected active mesh count is 11, one fewer than the count
            // checked right after planting.
            Require(owner.State.Workshop.GardenPlanted && owner.State.Workshop.GardenLearned
                && owner.State.Workshop.MaterialCount(HavenGiftMaterial.WindFlower) == 2
                && visual.GetComponentsInChildren<MeshFilter>(false).Length == 11,
                "reload reconstructs permanent garden and both small harvest choices without duplication");
            // The missions for Tide and the night away must still be incomplete, showing the
            // flower steps granted no unrelated progress.
            Require(!MissionTimelineController.IsComplete("haven-what-the-tide-leaves") && !MissionTimelineController.IsComplete("haven-first-night-away"),
                "Rosie's discovery and planting do not grant Tide or overnight progress");
        }
    }
}
