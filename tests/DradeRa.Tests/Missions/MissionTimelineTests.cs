/*
 * Exercises the mission timeline controller: offering, accepting, completing and chaining campaign
 * missions, and the pause while a panel is open, plus a few mission props and the cabin cat.
 * StartTimeline loads the empty gameplay scene with a player and Gale's recovery controller, then
 * runs the controller's bootstrap as game start does. Save state is written straight through
 * SyncedPlayerPrefs with DradeRaSave keys, both to fake earlier progress and to meet objectives.
 * The tests then step frames until the controller notices. The Haven terrain helper gives the cat
 * tests ground at 11 m.
 */
using DradeRa.Creatures.Dragonettes;
using DradeRa.Missions;
using DradeRa.Persistence;
using UnityEngine;
using Xunit;

namespace DradeRa.Tests.Missions
{
    [Collection("Engine")]
    public class MissionTimelineTests : MissionsEngine
    {
        // The Haven terrain's flat surface stands 11 m up.
        static void HavenTerrain()
        {
            // A new TerrainData has every height at zero, so the surface sits at the transform's
            // y. Placing the corner at -50 makes the 100 m square span -50 to 50 on x and z,
            // covering the origin.
            var haven = new GameObject("Haven terrain");
            haven.transform.position = new Vector3(-50f, 11f, -50f);
            var heights = new TerrainData { size = new Vector3(100f, 40f, 100f) };
            haven.AddComponent<Terrain>().terrainData = heights;
            haven.AddComponent<TerrainCollider>().terrainData = heights;
        }

        MissionTimelineController StartTimeline()
        {
            LoadGameplayScene(scene =>
            {
                Player(Vector3.zero);
                // Gale is the dragonette at progression index 0 with no recovery requirement; her
                // resident save key, the prefix plus 0, is what meets gale-find's objective in the
                // tests below.
                new GameObject("Gale").AddComponent<DragonetteRecoveryController>().ConfigureProgressionGate(0, GaleRecoveryRequirement.None);
            });
            // The bootstrap leaves a controller in the scene, which FindFirstObjectByType then
            // picks up.
            RunBootstrap(typeof(MissionTimelineController), "Bootstrap");
            var timeline = Object.FindFirstObjectByType<MissionTimelineController>();
            PlayerLoopRunner.Step(2);
            return timeline;
        }

        [Fact]
        public void FirstMissionIsOfferedAcceptedCompletedByItsSaveRecordAndTheNextIsOffered()
        {
            var timeline = StartTimeline();
            // A fresh save looks around first; lighting the cold hearth ends the wait.
            Assert.Equal(MissionPanelMode.Hidden, timeline.Mode);
            var hearth = new GameObject("Cold hearth").AddComponent<DragonFireTarget>();
            hearth.Configure(-1, null, "Cold hearth", null, true);
            // On a fresh save, lighting the hearth opens the gale-find briefing at once instead of
            // after the look-around wait.
            Assert.True(hearth.ReceiveDragonFire());
            Assert.Equal(MissionPanelMode.Briefing, timeline.Mode);
            Assert.Equal("gale-find", timeline.CurrentMission.MissionId);

            // Called by reflection; on a briefing it accepts and tracks the shown mission, and on
            // the completion panel it moves on to the next mission's briefing.
            Call(timeline, "PrimaryAction");
            Assert.True(MissionTimelineController.IsAccepted("gale-find"));
            Assert.True(MissionTimelineController.IsTracked("gale-find"));
            PlayerLoopRunner.Step(5);
            Assert.False(MissionTimelineController.IsComplete("gale-find"));

            // Marking Gale resident meets the objective, and the completion panel must appear
            // within StepUntil's default 600 frames.
            SyncedPlayerPrefs.SetInt(DradeRaSave.DragonetteResidentKeyPrefix + 0, 1);
            Assert.True(StepUntil(() => timeline.Mode == MissionPanelMode.Complete));
            Assert.True(MissionTimelineController.IsComplete("gale-find"));
            // The completion panel draws its frames without an exception.
            var errors = new System.Collections.Generic.List<string>();
            Application.logMessageReceived += (message, _, type) => { if (type == LogType.Exception) errors.Add(message); };
            PlayerLoopRunner.Step(3);
            Assert.Empty(errors);

            Call(timeline, "PrimaryAction");
            Assert.Equal(MissionPanelMode.Briefing, timeline.Mode);
            Assert.Equal("midnight-nest", timeline.CurrentMission.MissionId);
        }

        [Fact]
        public void FernsWelcomeMealAndTwelveSecondRestCompleteHerFirstKeeperStage()
        {
            var timeline = StartTimeline();
            var fern = new GameObject("Fern").AddComponent<DragonetteRecoveryController>();
            fern.ConfigureProgressionGate(6, GaleRecoveryRequirement.None);
            fern.transform.position = new Vector3(2f, 0f, 0f);
            fern.GetComponent<DragonetteHomeAssignment>().Assign(null, 6);
            SyncedPlayerPrefs.SetInt(DradeRaSave.DragonetteResidentKeyPrefix + 6, 1);
            var arc = new GameObject("Fern keeper").AddComponent<FernKeeperArc>();
            // Every campaign mission before Fern's is done.
            for (string id = "gale-find"; id != "fern-safe-to-grow"; id = System.Linq.Enumerable.First(timeline.Missions, m => m.MissionId == id).NextMissionId)
                SyncedPlayerPrefs.SetInt(DradeRaSave.Key("DradeRa.Mission.Complete." + id), 1);
            SyncedPlayerPrefs.SetInt(DradeRaSave.Key("DradeRa.Mission.Accepted.fern-safe-to-grow"), 1);
            PlayerLoopRunner.Step();

            // Without a cooked fish the interaction is refused; once a fish is cooked, it serves
            // Fern's arrival feed, and the next interaction is accepted but cannot yet complete
            // the stage.
            Assert.False(arc.TryInteract());
            DradeRaSave.AddFish(1);
            Assert.True(DradeRaSave.TryCookFish());
            Assert.True(arc.TryInteract());
            Assert.True(DradeRaSave.HasCompletedArrivalFeeds(6));
            Assert.True(arc.TryInteract());
            Assert.False(FernKeeperArc.CanCompleteHatchling);
            // 660 steps is eleven seconds, short of the twelve-second rest; the next 120 steps,
            // two more seconds, must finish it.
            PlayerLoopRunner.Step(60 * 11);
            Assert.False(MissionTimelineController.IsComplete("fern-safe-to-grow"));
            Assert.True(StepUntil(() => MissionTimelineController.IsComplete("fern-safe-to-grow"), 120));
            Assert.True(FernKeeperArc.HasRested);
            Assert.True(DradeRaSave.IsFriendHatchling(6));
            // Clearing saved progress also resets the rested flag.
            MissionTimelineController.ClearSavedProgress();
            Assert.False(FernKeeperArc.HasRested);
        }

        [Fact]
        public void EveryCampaignMissionHasADefinitionChainedInCampaignOrder()
        {
            var timeline = StartTimeline();
            var byId = new System.Collections.Generic.Dictionary<string, MissionDefinition>();
            foreach (var mission in timeline.Missions) byId[mission.MissionId] = mission;
            // The walk must reach an empty next id after exactly 76 links; a link to an id with no
            // definition throws from the dictionary.
            Assert.Equal(76, byId.Count);
            string id = "gale-find";
            int steps = 0;
            while (!string.IsNullOrEmpty(id)) { id = byId[id].NextMissionId; steps++; }
            Assert.Equal(76, steps);
        }

        [Fact]
        public void WithoutTheHearthTheFirstOfferWaitsNinetySecondsOfLookingAround()
        {
            var timeline = StartTimeline();
            // 89 s of frames leave the panel hidden; the offer must then arrive within 120 more
            // frames, by about 91 s.
            PlayerLoopRunner.Step(60 * 89);
            Assert.Equal(MissionPanelMode.Hidden, timeline.Mode);
            Assert.True(StepUntil(() => timeline.Mode == MissionPanelMode.Briefing, 120));
            Assert.Equal("gale-find", timeline.CurrentMission.MissionId);
        }

        /// <summary>
        /// Rows: gale-find never accepted, midnight-nest accepted while gale-find ahead of it is
        /// unfinished, and an id with no definition. Gale is marked resident in each row, so only
        /// the named gate can refuse.
        /// </summary>
        [Theory]
        [InlineData("gale-find", false, "unaccepted")]
        [InlineData("midnight-nest", true, "out of order")]
        [InlineData("no-such-mission", true, "unknown")]
        public void CompletionIsRefusedUntilItsGatesPass(string missionId, bool accept, string gate)
        {
            var timeline = StartTimeline();
            if (accept) SyncedPlayerPrefs.SetInt(DradeRaSave.Key("DradeRa.Mission.Accepted." + missionId), 1);
            SyncedPlayerPrefs.SetInt(DradeRaSave.DragonetteResidentKeyPrefix + 0, 1);
            Assert.False(timeline.CompleteMission(missionId), gate);
            Assert.False(MissionTimelineController.IsComplete(missionId));
        }

        [Fact]
        public void AcceptedMissionWithUnmetObjectivesStaysOpen()
        {
            var timeline = StartTimeline();
            SyncedPlayerPrefs.SetInt(DradeRaSave.Key("DradeRa.Mission.Accepted.gale-find"), 1);
            // Accepted but Gale not resident is refused; once she is resident it completes, and
            // completing the same mission again is refused.
            Assert.False(timeline.CompleteMission("gale-find"));
            SyncedPlayerPrefs.SetInt(DradeRaSave.DragonetteResidentKeyPrefix + 0, 1);
            Assert.True(timeline.CompleteMission("gale-find"));
            Assert.False(timeline.CompleteMission("gale-find"));
        }

        [Fact]
        public void OffersSkipLockedAcceptedAndCompletedMissions()
        {
            var timeline = StartTimeline();
            // midnight-nest is locked behind the unfinished gale-find, and an already accepted
            // gale-find is not offered again; neither attempt opens the panel.
            Assert.False(timeline.OfferMission("midnight-nest"));
            SyncedPlayerPrefs.SetInt(DradeRaSave.Key("DradeRa.Mission.Accepted.gale-find"), 1);
            Assert.False(timeline.OfferMission("gale-find"));
            Assert.Equal(MissionPanelMode.Hidden, timeline.Mode);
        }

        [Fact]
        public void AnOpenPanelPausesTimeAndClosingRestoresIt()
        {
            var timeline = StartTimeline();
            Assert.True(timeline.OfferMission("gale-find"));
            // An open offer sets the time scale to 0 and blocks context input; deferring restores
            // 1 without accepting.
            Assert.Equal(0f, Time.timeScale);
            Assert.True(MissionTimelineController.BlocksContextInput);
            Call(timeline, "DeferMission");
            Assert.Equal(1f, Time.timeScale);
            Assert.False(MissionTimelineController.IsAccepted("gale-find"));
        }

        [Fact]
        public void AFirstFlightCourseConfiguredAtRuntimeResumesAtTheSavedWindRing()
        {
            SyncedPlayerPrefs.SetInt(DradeRaSave.Key("DradeRa.Mission.FirstFlight.WindRing"), 2);
            var course = new GameObject("First flight").AddComponent<GaleFirstFlightCourse>();
            var rings = new Transform[5];
            for (int i = 0; i < rings.Length; i++) rings[i] = new GameObject("Wind ring " + i).transform;
            course.Configure(rings, new GameObject("Training perch").transform);
            // Configure reads the saved ring index, 2 of the five rings, as the current marker.
            Assert.Equal(2, course.CurrentMarkerIndex);
        }

        [Fact]
        public void AnObjectiveSwitchedOffBeforeItWakesKeepsItsPose()
        {
            var cue = new GameObject("Build cue");
            cue.SetActive(false);
            cue.transform.localPosition = new Vector3(0f, .85f, 0f);
            cue.transform.localRotation = Quaternion.Euler(0f, 90f, 0f);
            // The presentation is added and set while its object is inactive, before it wakes;
            // activation must keep the 0.85 m height and the 90 degree yaw set beforehand.
            cue.AddComponent<MissionObjectivePresentation>().SetHighlighted(false);
            cue.SetActive(true);
            Assert.Equal(.85f, cue.transform.localPosition.y, 3);
            Assert.Equal(90f, cue.transform.localEulerAngles.y, 1);
        }

        [Fact]
        public void AtHomeOnTheHavenTerrainTheCatWalksAfterThePlayerAndStopsBesideThem()
        {
            GameObject player = null;
            Transform cat = null;
            // Cat stage 3 in the save sets up the at-home case this test covers.
            SyncedPlayerPrefs.SetInt(DradeRaSave.Key("DradeRa.CabinCat.Stage"), 3);
            LoadGameplayScene(scene =>
            {
                HavenTerrain();
                player = Player(new Vector3(0f, 11f, 3f));
                // The cat's model holds its capsule and, under it, a skinned body 0.3 m high and 0.5 m long.
                cat = new GameObject("Sunny").transform;
                cat.gameObject.AddComponent<CapsuleCollider>();
                var clips = cat.gameObject.AddComponent<Animation>();
                var body = new GameObject("Body").AddComponent<SkinnedMeshRenderer>();
                body.transform.SetParent(cat, false);
                body.sharedMesh = new Mesh { vertices = new[] { new Vector3(-.1f, .05f, -.25f), new Vector3(.1f, .3f, .25f) } };
                new GameObject("Cabin cat").AddComponent<CabinCat>().Configure(cat, clips, new Vector3(0f, 11f, 0f), new[] { Vector3.zero, Vector3.forward });
            });

            // Within 1200 frames, 20 s, the cat must come within 1.85 m of the player standing 3 m
            // from its home. After 100 more frames it must hold about 1.8 m away, rounded to one
            // decimal, at the 11 m ground height.
            Assert.True(StepUntil(() => Vector3.Distance(cat.position, player.transform.position) < 1.85f, 1200));
            PlayerLoopRunner.Step(100);
            Assert.Equal(1.8f, Vector3.Distance(cat.position, player.transform.position), 1);
            Assert.Equal(11f, cat.position.y, 1);
        }

        [Fact]
        public void TheCatsCapsuleFitsItsScaledSkinnedBody()
        {
            // A body 0.2 m wide, 0.25 m high and 0.5 m long under a renderer scaled twice: 0.4 by 0.5 by 1 m as seen.
            var cat = new GameObject("Sunny").AddComponent<CapsuleCollider>();
            var body = new GameObject("Body").AddComponent<SkinnedMeshRenderer>();
            body.transform.SetParent(cat.transform, false);
            body.transform.localScale = Vector3.one * 2f;
            body.sharedMesh = new Mesh { vertices = new[] { new Vector3(-.1f, .05f, -.25f), new Vector3(.1f, .3f, .25f) } };
            // Registering adds the CharacterBodyContact read next, whose Shape must size the
            // capsule to the scaled skinned body: radius 0.27 and height 1.04.
            CharacterCollisionPolicy.RegisterBody(cat, new GameObject("Cabin cat").AddComponent<CabinCat>());
            cat.GetComponent<CharacterBodyContact>().Shape(out _, out _, out _);
            Assert.Equal(.27f, cat.radius, 3);
            Assert.Equal(1.04f, cat.height, 3);
        }

        [Fact]
        public void OnItsCabinPatrolTheCatWalksOnTheGroundNotOnTopOfItsOwnCapsule()
        {
            Transform cat = null;
            LoadGameplayScene(scene =>
            {
                // The cat stands on the 11 m Haven terrain, its capsule 2 m high round its feet.
                cat = new GameObject("Sunny", typeof(CapsuleCollider), typeof(Animation)).transform;
                cat.position = new Vector3(0f, 11f, 0f);
                HavenTerrain();
                Player(new Vector3(30f, 11f, 30f));
                // The player is about 42 m away and home is at (20, 11, 20); the patrol points are
                // the origin and 2 m along z.
                new GameObject("Cabin cat").AddComponent<CabinCat>().Configure(cat, cat.GetComponent<Animation>(), new Vector3(20f, 11f, 20f), new[] { Vector3.zero, new Vector3(0f, 0f, 2f) });
            });

            // Allows up to a minute of frames for the cat to pass z = 1 toward its second point
            // while staying at 11 m.
            Assert.True(StepUntil(() => cat.position.z > 1f, 60 * 60), cat.position.ToString());
            Assert.Equal(11f, cat.position.y, 1);
        }
    }
}
