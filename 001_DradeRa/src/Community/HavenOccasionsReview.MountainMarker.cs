/*
 * Runs a scripted walkthrough of the mountain marker story: it loads the game scene, checks the
 * save and mission preconditions, has Glimmer and Violet join, and reads the carvings first at the
 * marker point and then at the viewpoint. After each step it checks the saved occasion state, the
 * party, the HUD and the mission journal. It captures images under day, new-moon and full-moon
 * light, then reloads the scene to check that the receipts persist. The coroutine writes the
 * player, glimmer, violet and actualGround fields, which other parts of this partial class share.
 * The steps depend on order: the mission is offered before travel, and the viewpoint reading only
 * completes after the marker reading is saved.
 */
using System;
using System.Collections;
using System.Collections.Generic;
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
        IEnumerator RunMountainMarker()
        {
            // The waits use realtime so they still advance when timeScale is zero.
            yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
            yield return new WaitForSecondsRealtime(2f);
            // Restores normal time so physics and scaled timers advance after loading.
            Time.timeScale = 1f;
            var occasions = HavenOccasionController.Active;
            var party = HavenJourneyPartyController.Active;
            var hud = UnityEngine.Object.FindFirstObjectByType<DradeRaplayHud>();
            var mission = UnityEngine.Object.FindFirstObjectByType<MissionTimelineController>();
            // Every social activity controller in the scene gets the same automation settings
            // before any check runs, so each friend starts the walkthrough configured alike.
            foreach (var friend in UnityEngine.Object.FindObjectsByType<DragonetteSocialActivityController>(FindObjectsSortMode.None))
                friend.ConfigureAutomation(false, 30f, 0.4f, 12f, 10f);
            // The approach must already be learned and the marker not yet interpreted, and the
            // state must belong to the current save.
            Require(occasions && occasions.OwnsCurrentSave && party &&
                    occasions.State.WarmMountain.LearnedApproach &&
                    !occasions.State.MountainMarker.Interpreted,
                "known approach is the explicit controlled precondition; no marker discovery is invented");
            // The offer must succeed while both other missions are still incomplete, which shows
            // the invitation does not depend on them.
            Require(!MissionTimelineController.IsComplete("haven-something-worth-celebrating") &&
                    !MissionTimelineController.IsComplete("haven-other-islands-answer") &&
                    mission.OfferMission("haven-stone-with-story"),
                "Glimmer's invitation is independent of birthday and island mission completion");
            // Reflection calls the controller's non-public PrimaryAction and Hide methods to
            // accept the offer and close the page; timeScale is then forced back to 1 because an
            // open mission page goes with timeScale 0, as checked at completion.
            typeof(MissionTimelineController).GetMethod("PrimaryAction", Private).Invoke(mission, null);
            typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(mission, null);
            Time.timeScale = 1f;
            player = GameObject.FindGameObjectWithTag("Player").transform;
            var controller = player.GetComponent<WowDragonController>();
            var body = player.GetComponent<Rigidbody>();
            glimmer = occasions.FindCommunityFriend(HavenFriend.Glimmer).GetComponent<DragonetteRecoveryController>();
            violet = occasions.FindCommunityFriend(HavenFriend.Violet).GetComponent<DragonetteRecoveryController>();
            Vector3 ground;
            // Looks for ground near the journey planning anchor, passing 0.4 as the search
            // argument; the result anchors both friends and the player.
            Require(glimmer.TryGetActivityGround(occasions.JourneyPlanningAnchor.position, out ground, 0.4f),
                "actual Haven ground supports the invitation");
            // The friends stand 2 units left and right of that ground point, and the player stands
            // 0.04 above it.
            PrepareConversationFriend(occasions, HavenFriend.Glimmer, player, ground + Vector3.left * 2f);
            PrepareConversationFriend(occasions, HavenFriend.Violet, player, ground + Vector3.right * 2f);
            Move(player, ground + Vector3.up * 0.04f);
            yield return new WaitForSecondsRealtime(0.5f);
            Require(glimmer.TrySelectFromHud() && violet.TrySelectFromHud(),
                "Glimmer and Violet join using actual individual invitations");
            // FollowMyLeader is switched off on both friends before the player is moved far away.
            glimmer.GetComponent<FollowMyLeader>().enabled = false;
            violet.GetComponent<FollowMyLeader>().enabled = false;
            // A reading attempted at Haven must fail, since the party is not at the carvings.
            Require(!occasions.TryReadMountainMarker(),
                "an invitation at Haven cannot invent a mountain reading");
            var sites = Resources.Load<HavenMountainMarkerSites>("HavenMountainMarkerSites");
            Require(sites && sites.IsValid, "surveyed original mountain carvings load");
            // Physics and input are switched off during the teleport, while the Emberreach scene
            // may still be streaming in; they are turned back on only after its ground exists.
            body.isKinematic = true;
            controller.enabled = false;
            Move(player, sites.MarkerPoint + Vector3.up);
            Camera.main.transform.position = player.position + Vector3.up * 6f;
            // Polls once per frame for up to 30 realtime seconds; the Require that follows fails
            // if the scene never loaded.
            float deadline = Time.realtimeSinceStartup + 30f;
            while (!SceneManager.GetSceneByName("Emberreach").isLoaded &&
                   Time.realtimeSinceStartup < deadline) yield return null;
            Require(SceneManager.GetSceneByName("Emberreach").isLoaded,
                "canonical streamer supplies the actual carving ground");
            // Searches inactive children too, and Single throws unless exactly one collider has
            // this name.
            var walkable = SceneManager.GetSceneByName("Emberreach").GetRootGameObjects()
                .SelectMany(g => g.GetComponentsInChildren<Collider>(true))
                .Single(c => c.name == "Detailed Ground 193");
            actualGround = walkable;
            body.isKinematic = false;
            controller.enabled = true;
            Tap(sites.MarkerPoint, true);
            yield return new WaitForSecondsRealtime(0.8f);
            // The private HUD method returns an object, which is cast to bool to learn whether the
            // choices page opened.
            Require(occasions.CanReadMountainMarker &&
                    (bool)typeof(DradeRaplayHud).GetMethod("TryOpenMountainMarkerChoices", Private).Invoke(hud, null),
                "actual grounded company opens Glimmer's contextual story page");
            yield return Capture("Mountain-marker-choices");
            // The calendar is closed before reading and reopened afterwards to pause the reading
            // for 4.5 seconds.
            hud.SetCalendarOpen(false);
            Require(occasions.TryReadMountainMarker() && occasions.IsMountainMarkerParticipant(glimmer),
                "reading leases Glimmer without removing her invitation");
            // Exactly two travelling dragonettes must remain while Glimmer is leased to the
            // reading.
            Require(((DragonetteRecoveryController[])typeof(DradeRaplayHud).GetMethod(
                "GetTravellingDragonettes", Private).Invoke(hud, null)).Length == 2,
                "the actual companion HUD retains both friends during reading");
            hud.SetCalendarOpen(true);
            yield return new WaitForSecondsRealtime(4.5f);
            Require(occasions.IsReadingMountainMarker && !occasions.State.MountainMarker.Interpreted,
                "calendar pause cannot complete the reading");
            hud.SetCalendarOpen(false);
            // Moving the player 20 units forward from the marker and waiting two frames must stop
            // the reading without granting it.
            Move(player, sites.MarkerPoint + Vector3.forward * 20f);
            yield return null; yield return null;
            Require(!occasions.IsReadingMountainMarker && !occasions.State.MountainMarker.Interpreted &&
                    party.State.Contains(HavenFriend.Glimmer),
                "leaving interrupts without credit or disbanding Glimmer");
            Tap(sites.MarkerPoint, true);
            yield return new WaitForSecondsRealtime(0.5f);
            Require(occasions.TryReadMountainMarker(), "the shared reading can resume");
            // Waits until the reading ends or 10 realtime seconds pass.
            deadline = Time.realtimeSinceStartup + 10f;
            while (occasions.IsReadingMountainMarker && Time.realtimeSinceStartup < deadline)
                yield return null;
            // The first reading must record the expected company value while Completed stays false
            // until the viewpoint reading.
            Require(occasions.State.MountainMarker.Interpreted &&
                    occasions.State.MountainMarker.MarkerCompany == 25 &&
                    !occasions.State.MountainMarker.Completed,
                "actual first reading saves Midnight Glimmer Violet but no viewpoint memory");
            // Takes a snapshot of the saved state, reconfigures the controller and waits a frame;
            // the saved state must still equal the snapshot.
            var originalOccasions = DradeRaSave.LoadHavenOccasionsState();
            occasions.Configure(FantasyDayNightController.Active);
            yield return null;
            Require(occasions.State.MountainMarker.Interpreted &&
                    DradeRaSave.LoadHavenOccasionsState() == originalOccasions,
                "owner reload preserves the first discovery exactly");
            // Selecting Violet again must remove her from the party without clearing the marker
            // progress.
            Require(party.TrySelect(violet) && !party.State.Contains(HavenFriend.Violet),
                "Violet can leave between discoveries without resetting the story");
            // The viewpoint tap passes false, where the marker tap passed true.
            Tap(sites.ViewpointPoint, false);
            yield return new WaitForSecondsRealtime(0.8f);
            Require(occasions.CanReadMountainMarker && occasions.TryReadMountainMarker(),
                "Glimmer and Midnight read the actual distinct terrace carvings");
            deadline = Time.realtimeSinceStartup + 10f;
            while (occasions.IsReadingMountainMarker && Time.realtimeSinceStartup < deadline)
                yield return null;
            // The second reading must set Completed, record its own company value, satisfy the
            // mission rule and complete the journal entry.
            Require(occasions.State.MountainMarker.Completed &&
                    occasions.State.MountainMarker.ViewpointCompany == 9 &&
                    HavenIslandMissions.Satisfied("haven-stone-with-story", occasions.State) &&
                    MissionTimelineController.IsComplete("haven-stone-with-story"),
                "actual second company saves matching discovery memory and journal completion");
            // The completion page pauses time; it is dismissed the same way as the offer page.
            Require(Time.timeScale == 0 && MissionTimelineController.IsModalOpen,
                "production completion page acknowledges the discovery");
            typeof(MissionTimelineController).GetMethod("PrimaryAction", Private).Invoke(mission, null);
            typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(mission, null);
            Time.timeScale = 1f;
            controller.enabled = false;
            // The camera sits 2 units up and 5 back in the viewpoint's rotated frame and looks at
            // a point 0.8 above the viewpoint.
            Camera.main.transform.position = sites.ViewpointPoint + sites.ViewpointRotation * new Vector3(0f, 2f, -5f);
            Camera.main.transform.LookAt(sites.ViewpointPoint + Vector3.up * .8f);
            yield return Capture("Mountain-viewpoint-carvings-day");
            // Night is set with time 0, and lunar days 0 and 14 give the new-moon and full-moon
            // captures named below.
            foreach (int day in new[] { 0, 14 })
            {
                FantasyDayNightController.Active.SetTimeOfDay(0f);
                FantasyDayNightController.Active.SetLunarDay(day);
                yield return new WaitForSecondsRealtime(0.5f);
                yield return Capture(day == 0 ? "Mountain-viewpoint-carvings-new-moon" : "Mountain-viewpoint-carvings-full-moon");
            }
            // Clears the lunar override and takes a save snapshot before reloading the whole
            // scene.
            FantasyDayNightController.Active.ClearLunarDayOverride();
            var reloadedOccasions = DradeRaSave.LoadHavenOccasionsState();
            yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
            yield return new WaitForSecondsRealtime(2f);
            // After the reload, the fresh controller must show completion and an unchanged save,
            // and it must refuse a further reading.
            Require(HavenOccasionController.Active.State.MountainMarker.Completed &&
                    DradeRaSave.LoadHavenOccasionsState() == reloadedOccasions &&
                    !HavenOccasionController.Active.TryReadMountainMarker(),
                "whole scene reload preserves exact once-only receipts without another reading");
            Require(AudioListener.volume == 0f, "mountain marker review is silent and save-isolated");
        }
    }
}
