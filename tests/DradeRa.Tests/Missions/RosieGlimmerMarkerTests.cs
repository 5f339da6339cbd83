/*
 * Plays Rosie and Glimmer's hatchling missions end to end in one test. The scene holds a player,
 * the HUD, a ground box at 11 m, the two friends assigned to Haven niches, and a family table with
 * two seats. Earlier missions are marked complete in the save before the timeline and the
 * hatchling arc bootstrap. The Walk helper moves the player onto each activity's compass marker
 * and waits for the save to record it. Mission panels are advanced with PrimaryAction by
 * reflection.
 */
using DradeRa.Creatures.Dragonettes;
using DradeRa.Missions;
using DradeRa.Persistence;
using DradeRa.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using Xunit;

namespace DradeRa.Tests.Missions
{
    [Collection("Engine")]
    public class RosieGlimmerMarkerTests : MissionsEngine
    {
        [Fact]
        public void WalkingRosieAndGlimmersShippedMarkersCompletesTheirPathAndStormNightAndUnlocksGalesFeast()
        {
            GameObject player = null;
            CanonicalMissionActivity table = null;
            LoadGameplayScene(scene =>
            {
                player = Player(new Vector3(0f, 11f, -20f));
                new GameObject("Gameplay HUD").AddComponent<DradeRaplayHud>();
                // The Haven stands on dry ground 11 m up.
                var ground = new GameObject("Haven ground").AddComponent<BoxCollider>();
                // A 1 m box centred at 10.5 m has its top at 11 m, where the player and the niches
                // stand.
                ground.transform.position = new Vector3(0f, 10.5f, 0f);
                ground.size = new Vector3(60f, 1f, 60f);
                // Rosie and Glimmer rest in their Haven niches; the family table has a seat for each.
                var home = new GameObject("Haven nests").AddComponent<DragonetteDomicile>();
                var niches = new[] { new GameObject("Niche 2").transform, new GameObject("Niche 3").transform };
                niches[0].position = new Vector3(-4f, 11f, 6f);
                niches[1].position = new Vector3(10f, 11f, 6f);
                home.Configure(niches[0], niches);
                for (int order = 1; order <= 2; order++)
                {
                    var friend = new GameObject(order == 1 ? "Rosie" : "Glimmer").AddComponent<DragonetteRecoveryController>();
                    friend.ConfigureProgressionGate(order, GaleRecoveryRequirement.None);
                    // Each friend takes niche order - 1, and its resident key is set so both
                    // already live at the Haven.
                    friend.GetComponent<DragonetteHomeAssignment>().Assign(home, order - 1);
                    SyncedPlayerPrefs.SetInt(DradeRaSave.DragonetteResidentKeyPrefix + (order - 1), 1);
                }
                table = new GameObject("Family table").AddComponent<CanonicalMissionActivity>();
                table.transform.position = new Vector3(3f, 11f, 5f);
                table.Configure(16, "rosie-glimmer-storm-night", "Family table", "Share the storm-night meal");
                var seats = new[] { new GameObject("Seat 1").AddComponent<HavenActivitySlot>(), new GameObject("Seat 2").AddComponent<HavenActivitySlot>() };
                seats[0].transform.position = new Vector3(2f, 11f, 5f);
                seats[1].transform.position = new Vector3(4f, 11f, 5f);
                table.gameObject.AddComponent<HavenActivityProp>().SetSlots(seats);
            });
            // Every mission before the first path is complete, and both friends grew into Hatchlings.
            for (string id = "gale-find"; id != "rosie-glimmer-first-path"; id = Resources.Load<MissionDefinition>("Missions/" + id).NextMissionId)
                SyncedPlayerPrefs.SetInt(DradeRaSave.Key("DradeRa.Mission.Complete." + id), 1);
            DradeRaSave.MarkFriendHatchling(1);
            DradeRaSave.MarkFriendHatchling(2);
            // The save is written before the bootstraps run, so the timeline opens straight on the
            // first path mission.
            RunBootstrap(typeof(MissionTimelineController), "Bootstrap");
            RunBootstrap(typeof(RosieGlimmerHatchlingArc), "Bootstrap");
            var timeline = Object.FindFirstObjectByType<MissionTimelineController>();
            PlayerLoopRunner.Step(3);

            Assert.Equal("rosie-glimmer-first-path", timeline.CurrentMission.MissionId);
            Call(timeline, "PrimaryAction");
            Assert.True(MissionTimelineController.TryGetMissionHudSummary(out string title, out _));
            Assert.Equal("Rosie Glimmer First Path", title);
            // Activities 22 to 24 make up the first path; walking all three completes it.
            foreach (int activity in new[] { 22, 23, 24 }) Walk(player, activity);
            Assert.True(MissionTimelineController.IsComplete("rosie-glimmer-first-path"));

            // One PrimaryAction moves from the completion panel to the storm-night briefing, and
            // the next accepts it.
            Call(timeline, "PrimaryAction");
            Assert.Equal("rosie-glimmer-storm-night", timeline.CurrentMission.MissionId);
            Call(timeline, "PrimaryAction");
            foreach (int activity in new[] { 25, 26 }) Walk(player, activity);
            // The player places the family table with the action button, then brings a cooked fish for each friend.
            player.transform.position = table.transform.position;
            var pad = InputSystem.AddDevice<Gamepad>();
            Assert.True(StepUntil(() =>
            {
                // Flips the west button each frame, so every other frame is a fresh press, until
                // the table is recorded as placed.
                InputState.Change(pad.buttonWest, pad.buttonWest.isPressed ? 0f : 1f);
                return DradeRaSave.IsRosieGlimmerStormMealTablePlaced;
            }));
            DradeRaSave.AddFish(2);
            // Two cooked fish, one for each friend at the table.
            Assert.True(DradeRaSave.TryCookFish() && DradeRaSave.TryCookFish());
            Assert.True(StepUntil(() => MissionTimelineController.IsComplete("rosie-glimmer-storm-night")));

            Call(timeline, "PrimaryAction");
            Assert.Equal("gale-feast", timeline.CurrentMission.MissionId);
            Assert.True(MissionTimelineController.IsMissionUnlocked("gale-feast"));
        }

        /// <summary>The player walks into the shown marker of <paramref name="activity"/>; the friends come to it.</summary>
        static void Walk(GameObject player, int activity)
        {
            PlayerLoopRunner.Step();
            // One step first so the marker is shown; the compass lookup for this single activity
            // must return it.
            Assert.True(RosieGlimmerHatchlingArc.TryGetCompassTarget(new[] { activity }, player.transform.position, out Transform marker, out _));
            player.transform.position = marker.position;
            // Standing on the marker, the activity must be saved within StepUntil's default 600
            // frames.
            Assert.True(StepUntil(() => DradeRaSave.HasCanonicalActivity(activity)), "activity " + activity);
        }
    }
}
