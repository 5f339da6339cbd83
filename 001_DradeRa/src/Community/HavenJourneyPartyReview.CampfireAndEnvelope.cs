#if UNITY_EDITOR || DEVELOPMENT_BUILD
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DradeRa.Atmosphere;
using DradeRa.CharacterReview;
using DradeRa.Creatures.Dragonettes;
using DradeRa.Missions;
using DradeRa.UI;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DradeRa.Community
{
    // Remote throwaway gate for isolated inviting dragonette journeys. It uses
    // the actual adult Midnight, live island companion records, fabric,
    // fishing/cooking inventory, native map label and saved island
    // transactions.
    public sealed partial class HavenJourneyPartyReview : MonoBehaviour
    {
        private IEnumerator VerifyCampfireStories(HavenCampVisitController visit,
            FantasyDayNightController clock, GameObject player, DragonetteRecoveryController[] friends)
        {
            float eveningDeadline = Time.realtimeSinceStartup + 12f;
            while (visit.IsSharingEvening && Time.realtimeSinceStartup < eveningDeadline) yield return null;
            Require(!visit.IsSharingEvening,
                "the existing automatic evening finishes before the story choice");
            var hud = Object.FindFirstObjectByType<DradeRaplayHud>();
            var timeline = Object.FindFirstObjectByType<MissionTimelineController>();
            var storyMission = UnityEngine.Resources.LoadAll<MissionDefinition>("Missions")
                .Single(d => d.MissionId == "haven-around-the-campfire");
            Require(MissionTimelineController.IsMissionUnlocked(storyMission.MissionId) &&
                    !MissionTimelineController.IsComplete(storyMission.MissionId) &&
                    (bool)typeof(MissionTimelineController).GetMethod("TrackMission", Private)
                        .Invoke(timeline, new object[] { storyMission, "campfire contract review" }),
                "completed camp independently unlocks and accepts the actual campfire journal invitation");
            typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(timeline, null);
            Time.timeScale = 1f;
            Require(!HavenBirthdayMissions.Satisfied(storyMission.MissionId,
                    HavenOccasionController.Active.State),
                "paid meal and camp arrival alone cannot satisfy the new story journal");
            Require(!MissionTimelineController.IsAccepted("haven-first-night-away"),
                "the actual story-only invitation entered camp and paid its meal without forcing the first-night journal");
            Require(!visit.State.HasCampfireStory && visit.CanChooseCampfireStory,
                "actual paid settled island company can choose a first campfire story after dusk");
            int inventory = DradeRaSave.CookedFishInventory;
            string unpaidStory = visit.State.ToJson();
            Require(!visit.TryBeginCampfireStory(HavenFriend.Gale),
                "uninvited Gale cannot supply this party's campfire choice");
            Require((bool)typeof(DradeRaplayHud)
                    .GetMethod("TryOpenCampfireChoices", Private).Invoke(hud, null) &&
                    Time.timeScale == 0f &&
                    (bool)typeof(DradeRaplayHud)
                        .GetField("campfireChoicesOpen", Private).GetValue(hud),
                "actual K context method opens the paused companion choice page");
            Require(visit.CanFollowCampfireFriend(HavenFriend.Tide) &&
                    !visit.TryBeginCampfireStory(HavenFriend.Tide) &&
                    visit.State.ToJson() == unpaidStory,
                "paused choices remain available but cannot start or write a story until the calendar closes");
            yield return Capture("Campfire-Companion-Choices");
            hud.SetCalendarOpen(false);
            Require(visit.TryBeginCampfireStory(HavenFriend.Tide),
                "real settled Tide choice begins the shared campfire sequence");
            yield return new WaitForSeconds(1f);
            Require(!visit.TryInteract(), "active story cannot be skipped by starting rest or another evening");
            Require((bool)typeof(DradeRaplayHud)
                        .GetMethod("TryOpenCampfireChoices", Private).Invoke(hud, null) &&
                    Time.timeScale == 0f,
                "K can pause the current conversation and offer a way to leave it");
            Require((bool)typeof(DradeRaplayHud)
                        .GetMethod("TryStopCampfireFromHud", Private).Invoke(hud, null) &&
                    Time.timeScale == 1f,
                "the actual menu stop action closes the pause and releases the unfinished conversation");
            Require(!visit.State.HasCampfireStory && visit.State.ToJson() == unpaidStory,
                "explicitly interrupted conversation preserves the paid meal without inventing a story");
            Require(visit.TryBeginCampfireStory(HavenFriend.Tide),
                "interrupted story can be chosen again with the actual company");
            var lifted = player.transform;
            Vector3 feet = lifted.position;
            Move(lifted, feet + Vector3.up);
            yield return null; yield return null;
            Require(!visit.IsSharingCampfireStory && !visit.State.HasCampfireStory,
                "Midnight leaving the supported floor cancels the story without a remembered completion");
            Move(lifted, feet);
            yield return null; yield return null;
            Require(visit.TryBeginCampfireStory(HavenFriend.Tide),
                "restored physical company allows a fresh conversation");
            hud.SetCalendarOpen(true);
            float elapsed = visit.CampfireStoryElapsed;
            yield return new WaitForSecondsRealtime(0.6f);
            Require(visit.IsSharingCampfireStory && visit.CampfireStoryElapsed == elapsed &&
                    visit.State.ToJson() == unpaidStory,
                "calendar pause holds campfire voices and elapsed time without losing the night window");
            hud.SetCalendarOpen(false);
            var voices = new HashSet<string>();
            float deadline = Time.realtimeSinceStartup + 18f;
            while (visit.IsSharingCampfireStory && Time.realtimeSinceStartup < deadline)
            {
                voices.Add(visit.CampfireStoryText.Split(':')[0]);
                yield return null;
            }
            Require(!visit.IsSharingCampfireStory &&
                    voices.SetEquals(new[] { "Violet", "Tide", "Fern" }),
                "every actual invited companion contributes before the chosen Tide follow-up finishes");
            Require(visit.State.HasCampfireStory &&
                    visit.State.Stage == HavenCampVisitStage.EveningShared &&
                    visit.State.FirstStoryFriend == HavenFriend.Tide &&
                    visit.State.LatestStoryTopic == HavenCampfireTopic.ShoreTreasures &&
                    visit.State.LatestStoryParty ==
                        HavenJourneyPartyController.Active.State.ParticipantMask &&
                    DradeRaSave.CookedFishInventory == inventory && visit.State.CompletedVisits == 0,
                "actual evening records Tide's curiosity and exact company without more food, homecoming or discovery awards");
            VerifyCommunityActivityReceipt(HavenCommunityTradition.StoryNight,
                HavenMemoryKind.StoryNightTradition, visit.State.LatestStoryDay,
                visit.State.LatestStoryParty, 1);
            yield return null; yield return null;
            Require(MissionTimelineController.IsComplete(storyMission.MissionId) &&
                    HavenBirthdayMissions.Satisfied(storyMission.MissionId,
                        HavenOccasionController.Active.State),
                "actual completed Tide conversation satisfies and reconciles its accepted journal mission");
            typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(timeline, null);
            Time.timeScale = 1f;
            Require(!visit.TryBeginCampfireStory(HavenFriend.Fern),
                "another choice cannot farm the same camping night");
            string before = visit.State.ToJson();
            visit.ReloadCurrentSave();
            Require(visit.State.ToJson() == before && !visit.IsSharingCampfireStory,
                "actual owner reload preserves the chosen memory with no transient story activity");
            string firstTide = HavenCampfireConversation.Contribution(
                HavenFriend.Tide, false);
            clock.AdvanceCalendarDays(1);
            clock.SetTimeOfDay(20f);
            clock.SaveCurrentState();
            yield return null;
            Require(visit.CanChooseCampfireStory &&
                    HavenCampfireConversation.Contribution(HavenFriend.Tide, true) != firstTide &&
                    visit.State.HasHeardStory(HavenCampfireTopic.ShoreTreasures),
                "a later actual calendar night offers a continued Tide contribution");
            Require(visit.TryBeginCampfireStory(HavenFriend.Fern),
                "the later night can follow another present friend's curiosity");
            deadline = Time.realtimeSinceStartup + 18f;
            while (visit.IsSharingCampfireStory && Time.realtimeSinceStartup < deadline)
                yield return null;
            Require(visit.State.FirstStoryFriend == HavenFriend.Tide &&
                    visit.State.LatestStoryFriend == HavenFriend.Fern &&
                    visit.State.FirstStoryDay < visit.State.LatestStoryDay &&
                    visit.State.HasHeardStory(HavenCampfireTopic.HomeStories),
                "actual second evening preserves the first shore story and remembers Fern's different home story");
            VerifyCommunityActivityReceipt(HavenCommunityTradition.StoryNight,
                HavenMemoryKind.StoryNightTradition, visit.State.LatestStoryDay,
                visit.State.LatestStoryParty, 2);
            clock.SetTimeOfDay(12f);
            yield return null;
            Require(!visit.CanChooseCampfireStory &&
                    !visit.TryBeginCampfireStory(HavenFriend.Violet),
                "daylight cannot start another campfire evening");
            Require(AudioListener.volume == 0f, "actual campfire fixture remains silent");
        }

        private void VerifyCommunityActivityReceipt(HavenCommunityTradition kind,
            HavenMemoryKind memory, int day, int company, int count)
        {
            if (!System.Environment.GetCommandLineArgs()
                .Contains("-havenCommunityActivityReceipts")) return;
            Require(HavenOccasionsState.TryRead(
                        DradeRaSave.LoadHavenOccasionsState(), out var state),
                "actual island transaction retains a readable community history");
            Require(state.CommunityTraditions.FirstTradition ==
                        HavenCommunityTradition.HavenMeal &&
                    state.CommunityTraditions.Count(
                        HavenCommunityTradition.HavenMeal) == 1 &&
                    state.CommunityTraditions.Count(kind) == count &&
                    state.CommunityTraditions.LatestDay(kind) == day &&
                    state.CommunityTraditions.LatestCompany(kind) == company &&
                    state.LastMemoryDay(memory) == day &&
                    state.LastMemoryParty(memory) == company,
                "actual " + kind + " establishes or repeats independently with its exact paid company/date receipt");
            string before = state.ToJson();
            Require(HavenOccasionController.Active.ReloadMemoriesFromCurrentSave() &&
                    HavenOccasionController.Active.State.ToJson() == before,
                "community owner reload preserves the actual " + kind + " receipt without replaying history");
        }

        // One actual roster body at a time traverses the installed inviting
        // place, friendly ground route, small ramp, low threshold and remains
        // within its assigned interior bay. Names and places are kept together.
        private IEnumerator VerifyCommunalCampEnvelope()
        {
            var camp = MoonlightCommunalCampProject.Active;
            Require(camp && camp.IsComplete && camp.CampRoot,
                "isolated completed record restores the actual communal tent");
            var campTransform = camp.CampRoot;
            var player = GameObject.FindGameObjectWithTag("Player");
            player.GetComponent<WowDragonController>().enabled = false;
            Require(player.GetComponent<MidnightMovementPilot>()
                .SelectStage(DragonetteDevelopmentStage.Adult),
                "communal camp fixture uses accepted adult Midnight");
            var visuals = Object.FindObjectsByType<DragonetteRecoveryController>(
                FindObjectsSortMode.None);
            var names = new[] { "Violet", "Midnight", "Rosie", "Fern", "Blaze", "Tide", "Gale", "Glimmer" };
            var actors = new GameObject[8];
            var targets = new Vector3[8];
            var occupied = new List<Bounds>();
            for (int i = 0; i < 8; i++)
            {
                if (names[i] == "Midnight") actors[i] = player;
                else
                {
                    var visual = visuals.Single(r => r.Identity.DisplayName == names[i]);
                    DradeRaSave.TryAdvanceDragonetteDevelopmentStage(
                        visual.RecoveryOrder, DragonetteDevelopmentStage.Adult);
                    typeof(DragonetteRecoveryController).GetMethod(
                        "CancelTreeTraversal", Private).Invoke(visual, null);
                    visual.GetComponent<DragonetteLifeStageVisuals>().ApplyCurrentStage();
                    visual.enabled = false;
                    visual.GetComponent<FollowMyLeader>().enabled = false;
                    actors[i] = visual.gameObject;
                }
                actors[i].GetComponent<Rigidbody>().isKinematic = true;
                actors[i].transform.rotation = campTransform.rotation *
                    Quaternion.Euler(0f, i < 4 ? 0f : 180f, 0f);
            }
            yield return null;
            // The camp uses authored collider backfaces as invisible safety
            // shells, so include those actual hits instead of reducing the
            // requirement to a rendered-mesh proxy.
            bool oldBackfaces = Physics.queriesHitBackfaces;
            Physics.queriesHitBackfaces = true;
            try
            {
                for (int i = 0; i < 8; i++)
                {
                    var place = campTransform.Find(names[i] + " camp place");
                    Require(place, "separate communal camp has an authored place for " + names[i]);
                    Bounds skin = PavilionVisualBounds(actors[i], null);
                    Move(actors[i].transform, actors[i].transform.position +
                        place.position - new Vector3(skin.center.x, skin.min.y, skin.center.z));
                    targets[i] = actors[i].transform.position;
                    skin = PavilionVisualBounds(actors[i], campTransform);
                    occupied.Add(skin);
                    Require(skin.min.x >= -8f && skin.max.x <= 8f && skin.min.z >= -6f && skin.max.z <= 6f, names[i] + " actual adult idle skin fits the communal floor");
                    foreach (float x in new[] { skin.min.x, skin.center.x, skin.max.x })
                        foreach (float z in new[] { skin.min.z, skin.center.z, skin.max.z })
                        {
                            var world = campTransform.TransformPoint(
                                new Vector3(x, skin.max.y + 0.02f, z));
                            Require(Physics.RaycastAll(world, Vector3.up, 12f,
                                    ~0, QueryTriggerInteraction.Ignore)
                                .Any(h => h.collider.transform.IsChildOf(
                                    campTransform.Find("Moonlight Communal Tent"))),
                                names[i] + " adult envelope remains below the real canvas");
                        }
                    Debug.Log("COMMUNAL_CAMP_ADULT name=" + names[i] +
                        " evaluatedBounds=" + skin);
                }
                for (int i = 0; i < 8; i++)
                    for (int j = i + 1; j < 8; j++)
                        Require(!occupied[i].Intersects(occupied[j]),
                            names[i] + " and " + names[j] + " adult skins have separate camp places");
            }
            finally { Physics.queriesHitBackfaces = oldBackfaces; }
            yield return Capture("CommunalCampEightAdults");
            var threshold = campTransform.Find("Ramp foot").position;
            for (int i = 0; i < 8; i++)
                Move(actors[i].transform, threshold + campTransform.right * (25f + i * 4f));
            for (int i = 0; i < 8; i++)
            {
                Move(actors[i].transform, threshold);
                Vector3 inner = campTransform.TransformPoint(new Vector3(0f, 0.025f, 4f));
                Vector3 aisle = campTransform.TransformPoint(new Vector3(0f, 0.025f, campTransform.InverseTransformPoint(targets[i]).z));
                foreach (var point in new[] { inner, aisle, targets[i] })
                    yield return WalkCampLeg(actors[i], point, names[i] + " entry");
                foreach (var point in new[] { aisle, inner, threshold })
                    yield return WalkCampLeg(actors[i], point, names[i] + " exit");
                Move(actors[i].transform, threshold + campTransform.right * (25f + i * 4f));
            }
            Require(actors.Length == 8, "eight individual adult ramp and doorway entry/exits; no eight-member journey claim");
        }

        private IEnumerator WalkCampLeg(GameObject actor, Vector3 target, string label)
        {
            var body = actor.GetComponent<Rigidbody>(); body.isKinematic = false;
            float deadline = Time.time + 40f;
            var movement = actor.GetComponent<WowDragonController>();
            if (!movement)
            {
                // Throwaway isolated-structure proof used the native companion
                // path precisely because its tent is fixture-local, not a
                // production expedition cohort. Existing engine/save state for
                // this visual remains untouched.
                var guide = new GameObject("Isolated communal camp route target");
                guide.transform.position = target;
                var follower = actor.GetComponent<FollowMyLeader>();
                follower.enabled = true; follower.allowFlight = false; follower.allowSwimming = false;
                follower.BeginFollowing(guide.transform, true);
                Require(follower.TrySetJourneyFormation(this, Vector3.zero, 0.2f),
                    label + " owns grounded route target");
                while (Time.time < deadline && Vector3.ProjectOnPlane(actor.transform.position - target, Vector3.up).magnitude > 0.3f) yield return null;
                follower.ClearJourneyFormation(this);
                follower.StopFollowing(actor.transform.position);
                follower.enabled = false; Destroy(guide);
            }
            else
            {
                typeof(WowDragonController).GetField("forwardInput", Private).SetValue(movement, 1f);
                typeof(WowDragonController).GetField("strafeInput", Private).SetValue(movement, 0f);
                typeof(WowDragonController).GetField("turnInput", Private).SetValue(movement, 0f);
                typeof(WowDragonController).GetField("rightMouseHeld", Private).SetValue(movement, true);
                var step = typeof(WowDragonController).GetMethod("FixedUpdate", Private);
                while (Time.time < deadline && Vector3.ProjectOnPlane(actor.transform.position - target, Vector3.up).magnitude > 0.5f)
                {
                    var toward = Vector3.ProjectOnPlane(target - actor.transform.position, Vector3.up);
                    typeof(WowDragonController).GetField("yaw", Private).SetValue(movement, Quaternion.LookRotation(toward).eulerAngles.y);
                    step.Invoke(movement, null); yield return new WaitForFixedUpdate();
                }
                typeof(WowDragonController).GetField("forwardInput", Private).SetValue(movement, 0f);
                typeof(WowDragonController).GetField("rightMouseHeld", Private).SetValue(movement, false);
            }
            Debug.Log("COMMUNAL_CAMP_ACCESS label=" + label + " actual=" + actor.transform.position + " target=" + target);
            Require(Vector3.ProjectOnPlane(actor.transform.position - target, Vector3.up).magnitude <= 0.6f && Mathf.Abs(actor.transform.position.y - target.y) < 0.75f, label + " reaches the grounded route point through actual colliders");
            body.isKinematic = true;
        }
    }
}
#endif
