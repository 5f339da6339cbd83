/*
 * Tests Lagoonveil route progress, the company and ordering rules of the Lagoonveil and Bamboohush
 * records, and the island travel memory. Swim feeds LagoonveilRouteProgress one frame per
 * position, and the route becomes complete or failed from its waypoints, swim time, distance and
 * company. Evidence from a completed route is accepted by LagoonveilState.Record only after the
 * invitation. One test saves both the occasions record and the travel memory and reads them back
 * after Restart.
 */
using System;
using DradeRa.Atmosphere;
using DradeRa.Community;
using DradeRa.Persistence;
using UnityEngine;
using Xunit;

namespace DradeRa.Tests.Community
{
    [Collection("Engine")]
    public class ExpeditionTests : CommunityEngine
    {
        /// <summary>
        /// 33 is 1 | 32, bits 0 and 5; OccasionTests' party comments put Midnight on bit 0 and Tide
        /// on bit 5.
        /// </summary>
        const int MidnightAndTide = 33;
        /// <summary>
        /// The scope and the 4 are given to the constructor and again to every Observe call.
        /// </summary>
        const string Scope = "lagoonveil-test";

        /// <summary>
        /// Three waypoints on x at 0, 10 and 20; EitherSwimDry pairs them with any contact,
        /// swimming and dry ground.
        /// </summary>
        static readonly Vector3[] Straight = { new Vector3(0, 0, 0), new Vector3(10, 0, 0), new Vector3(20, 0, 0) };
        static readonly LagoonveilContact[] EitherSwimDry = { LagoonveilContact.Either, LagoonveilContact.Swimming, LagoonveilContact.DryGround };

        /// <summary>
        /// Midnight and Tide move side by side along x from <paramref name="from"/> to
        /// <paramref name="to"/> in steps of <paramref name="step"/> metres, 0.2 s a frame, wet
        /// while x lies inside (wetFrom, wetTo).
        /// </summary>
        static void Swim(LagoonveilRouteProgress route, float from, float to, float step, float wetFrom, float wetTo, int company = MidnightAndTide)
        {
            // The 1e-4 slack keeps float rounding of x from skipping the last position, and the
            // sign of step picks the comparison. From 0 to 20 in 0.5 steps this gives 41 frames.
            for (float x = from; step > 0 ? x <= to + 1e-4f : x >= to - 1e-4f; x += step)
            {
                // Wet is an open interval, both actors share it, and the dry flags are its
                // negation.
                bool wet = x > wetFrom && x < wetTo;
                route.Observe(Scope, 4, company, new[] { new Vector3(x, 0, 0), new Vector3(x, 0, 1) },
                    new[] { wet, wet }, new[] { !wet, !wet }, true, .2f);
            }
        }

        // A Lagoonveil route is completed from its waypoints, swim time and distance, the
        // landing is recorded in the occasions record, the island joins the crystals' travel
        // memory, and both come back after a restart.
        [Fact]
        public void LagoonveilLandingIsRecordedAndTheIslandIsRemembered()
        {
            new GameObject("Haven clock").AddComponent<FantasyDayNightController>();
            var occasions = HavenOccasionController.Active;
            Assert.True(occasions.OwnsCurrentSave);

            var route = new LagoonveilRouteProgress(LagoonveilExperience.Landing, Scope, 4, MidnightAndTide, Straight, EitherSwimDry);
            // With wet from 2 to 17, positions 2.5 to 16.5 are wet: 29 frames of 0.2 s, 5.8 s of
            // swimming, above the 4 s asserted.
            Swim(route, 0f, 20f, .5f, 2f, 17f);
            Assert.True(route.Complete);
            var evidence = route.Evidence();
            Assert.Equal(3, evidence.Waypoints);
            Assert.True(evidence.SwimSeconds >= 4f && evidence.Metres >= 12f);

            var lagoonveil = occasions.State.Lagoonveil;
            // Landing is refused before the Invitation is recorded; the Invitation needs no
            // evidence.
            Assert.False(lagoonveil.Record(LagoonveilExperience.Landing, 4, MidnightAndTide, Scope, evidence));
            Assert.True(lagoonveil.Record(LagoonveilExperience.Invitation, 4, MidnightAndTide, Scope));
            Assert.True(lagoonveil.Record(LagoonveilExperience.Landing, 4, MidnightAndTide, Scope, evidence));
            Assert.True(occasions.SaveChanges());

            string key = DradeRaSave.IslandTravelMemoryKey;
            Assert.True(IslandTravelMemory.TryRead(SyncedPlayerPrefs.GetString(key, ""), out var memory));
            // The prefs hold no travel memory yet, and an empty string reads as a memory with no
            // islands.
            Assert.Equal(0, memory.Count);
            Assert.True(memory.Discover(RememberedDestination.Lagoonveil));
            SyncedPlayerPrefs.SetString(key, memory.ToJson());
            // The prefs are saved so Restart finds the island on disk.
            SyncedPlayerPrefs.Save();
            PlayerLoopRunner.Step(10);
            Assert.Empty(Exceptions);

            // After Restart a new clock brings a new occasions controller, which reads the saved
            // record.
            Restart();
            new GameObject("Haven clock").AddComponent<FantasyDayNightController>();
            var reloaded = HavenOccasionController.Active.State.Lagoonveil;
            // The two completed experiences are the Invitation and the Landing.
            Assert.Equal(2, reloaded.CompletedCount);
            Assert.True(reloaded.Has(LagoonveilExperience.Landing));
            Assert.True(IslandTravelMemory.TryRead(SyncedPlayerPrefs.GetString(DradeRaSave.IslandTravelMemoryKey, ""), out var remembered));
            Assert.True(remembered.Has(RememberedDestination.Lagoonveil));
            Assert.False(remembered.Has(RememberedDestination.Cloudfern));
            Assert.Equal(1, remembered.Count);
        }

        [Fact]
        public void TooLittleSwimmingFailsAtTheFinish()
        {
            var route = new LagoonveilRouteProgress(LagoonveilExperience.Landing, Scope, 4, MidnightAndTide, Straight, EitherSwimDry);
            // Wet only from 8 to 12 gives positions 8.5 to 11.5: 7 frames, 1.4 s of swimming, so
            // the route fails at its finish.
            Swim(route, 0f, 20f, .5f, 8f, 12f);
            Assert.True(route.Failed);
            Assert.Null(route.Evidence());
        }

        [Fact]
        public void TooShortAJourneyFailsAtTheFinish()
        {
            // Out to the swimming mark and straight back: the checkpoints are met, the distance is not.
            var points = new[] { new Vector3(0, 0, 0), new Vector3(7, 0, 0), new Vector3(.5f, 0, 0) };
            var route = new LagoonveilRouteProgress(LagoonveilExperience.Landing, Scope, 4, MidnightAndTide, points, EitherSwimDry);
            // From 2.8 to 4.2 in 0.2 steps, wet above 3, which reaches the swimming mark at 7.
            Swim(route, 2.8f, 4.2f, .2f, 3f, 99f);
            // With from equal to to, each call is one frame in place: 25 frames, 5 s of swimming
            // without moving on.
            for (int i = 0; i < 25; i++) Swim(route, 4.2f, 4.2f, .2f, 3f, 99f);
            Assert.False(route.Failed);
            // The way back is dry everywhere; about 2.4 m in all were travelled, so the route
            // fails at the end.
            Swim(route, 4.2f, 3.2f, -.2f, 99f, 99f);
            Assert.True(route.Failed);
        }

        [Fact]
        public void LeavingTheWaterTooFastOrChangingCompanyFailsTheRoute()
        {
            var fast = new LagoonveilRouteProgress(LagoonveilExperience.Landing, Scope, 4, MidnightAndTide, Straight, EitherSwimDry);
            // 2 m per 0.2 s frame is 10 m/s, and three frames are enough to fail the route.
            Swim(fast, 0f, 4f, 2f, 1f, 17f);
            Assert.True(fast.Failed);

            var changed = new LagoonveilRouteProgress(LagoonveilExperience.Landing, Scope, 4, MidnightAndTide, Straight, EitherSwimDry);
            Swim(changed, 0f, 5f, .5f, 2f, 17f);
            Assert.False(changed.Failed);
            // Adding bit 2 to the company partway along fails a route that was still running.
            Swim(changed, 5.5f, 6f, .5f, 2f, 17f, MidnightAndTide | 4);
            Assert.True(changed.Failed);
        }

        [Fact]
        public void ARouteMustEndDryAndIncludeSwimming()
        {
            // A route whose last contact is swimming throws.
            Assert.Throws<ArgumentException>(() => new LagoonveilRouteProgress(LagoonveilExperience.Landing, Scope, 4, MidnightAndTide, Straight,
                new[] { LagoonveilContact.Either, LagoonveilContact.Swimming, LagoonveilContact.Swimming }));
            // A route with no swimming contact throws.
            Assert.Throws<ArgumentException>(() => new LagoonveilRouteProgress(LagoonveilExperience.Landing, Scope, 4, MidnightAndTide, Straight,
                new[] { LagoonveilContact.Either, LagoonveilContact.Either, LagoonveilContact.DryGround }));
            // The Invitation is not a route experience, so building a route for it throws.
            Assert.Throws<ArgumentException>(() => new LagoonveilRouteProgress(LagoonveilExperience.Invitation, Scope, 4, MidnightAndTide, Straight, EitherSwimDry));
        }

        // Midnight and Tide always; the nook also needs Violet, the remembered rest three actors.
        [Theory]
        [InlineData(LagoonveilExperience.Landing, MidnightAndTide, true)]
        [InlineData(LagoonveilExperience.Landing, 1, false)]
        [InlineData(LagoonveilExperience.TravellerMarks, MidnightAndTide, false)]
        [InlineData(LagoonveilExperience.TravellerMarks, 41, true)]
        [InlineData(LagoonveilExperience.PracticeNook, MidnightAndTide, false)]
        [InlineData(LagoonveilExperience.PracticeNook, 49, true)]
        [InlineData(LagoonveilExperience.RememberedRest, MidnightAndTide, false)]
        [InlineData(LagoonveilExperience.RememberedRest, 37, true)]
        [InlineData(LagoonveilExperience.Landing, 0b1011_1001, false)]
        public void LagoonveilCompanies(LagoonveilExperience experience, int company, bool valid)
            => Assert.Equal(valid, LagoonveilState.ValidCompany(experience, company));

        [Fact]
        public void MouthCluesNeedBothCluesFirst()
        {
            var state = LagoonveilState.Create();
            // A clue is refused before the Invitation.
            Assert.False(state.RecordClue(0, 1, MidnightAndTide));
            Assert.True(state.Record(LagoonveilExperience.Invitation, 1, MidnightAndTide, Scope));
            var landing = new LagoonveilRouteProgress(LagoonveilExperience.Landing, Scope, 1, MidnightAndTide, Straight, EitherSwimDry);
            var swim = new LagoonveilRouteProgress(LagoonveilExperience.PracticeSwim, Scope, 1, MidnightAndTide, Straight, EitherSwimDry);
            foreach (var route in new[] { landing, swim })
                for (float x = 0; x <= 20.0001f; x += .5f)
                {
                    bool wet = x > 2f && x < 17f;
                    route.Observe(Scope, 1, MidnightAndTide, new[] { new Vector3(x, 0, 0), new Vector3(x, 0, 1) }, new[] { wet, wet }, new[] { !wet, !wet }, true, .2f);
                }
            Assert.True(state.Record(LagoonveilExperience.Landing, 1, MidnightAndTide, Scope, landing.Evidence()));
            // The same Landing is refused a second time.
            Assert.False(state.Record(LagoonveilExperience.Landing, 1, MidnightAndTide, Scope, landing.Evidence()));
            Assert.True(state.Record(LagoonveilExperience.PracticeSwim, 1, MidnightAndTide, Scope, swim.Evidence()));
            Assert.True(state.RecordClue(0, 2, MidnightAndTide));
            // MouthClues is refused while only clue 0 is recorded.
            Assert.False(state.Record(LagoonveilExperience.MouthClues, 2, MidnightAndTide, Scope));
            Assert.True(state.RecordClue(1, 2, MidnightAndTide));
            // Recording the same clue twice is refused.
            Assert.False(state.RecordClue(1, 2, MidnightAndTide));
            Assert.True(state.Record(LagoonveilExperience.MouthClues, 2, MidnightAndTide, Scope));
            Assert.True(state.IsValid);
        }

        [Theory]
        [InlineData("", true, 0)]
        [InlineData("{\"version\":1,\"discovered\":20,\"awakened\":false}", true, 2)]
        [InlineData("{\"version\":2,\"discovered\":0,\"awakened\":false}", false, 0)]
        [InlineData("{\"version\":1,\"discovered\":2048,\"awakened\":false}", false, 0)]
        [InlineData("{\"version\":1,\"discovered\":-1,\"awakened\":false}", false, 0)]
        public void TravelMemoryReadsOnlyItsOwnShape(string json, bool readable, int count)
        {
            Assert.Equal(readable, IslandTravelMemory.TryRead(json, out var memory));
            if (readable) Assert.Equal(count, memory.Count);
        }

        [Fact]
        public void AnIslandIsDiscoveredOnce()
        {
            var memory = IslandTravelMemory.Create();
            Assert.True(memory.Discover(RememberedDestination.CrystalCave));
            Assert.False(memory.Discover(RememberedDestination.CrystalCave));
            // Destination 11 is refused, matching the refusal of 2048, which is 1 << 11, when
            // reading.
            Assert.False(memory.Discover((RememberedDestination)11));
            // Awaken succeeds only once.
            Assert.True(memory.Awaken());
            Assert.False(memory.Awaken());
            Assert.True(IslandTravelMemory.TryRead(memory.ToJson(), out var read));
            Assert.True(read.Has(RememberedDestination.CrystalCave) && read.Awakened);
        }

        [Theory]
        [InlineData(RememberedDestination.Birchrest, "Leaf")]
        [InlineData(RememberedDestination.Bamboohush, "Bamboo")]
        [InlineData(RememberedDestination.Lagoonveil, "Wave")]
        [InlineData(RememberedDestination.Pearlhollow, "Shell")]
        [InlineData(RememberedDestination.CrystalCave, "Crystal")]
        public void EachIslandHasItsCrystalSymbol(RememberedDestination island, string symbol)
            => Assert.Equal(symbol, IslandTravelArt.Symbol(island));

        // Bamboohush receipts come in mission order with the friends each step names.
        [Theory]
        [InlineData(BamboohushExperience.Landing, 0b0000_0101, true)]
        [InlineData(BamboohushExperience.Landing, 0b0000_0001, false)]
        [InlineData(BamboohushExperience.KeeperDiscussion, 0b0000_0101, false)]
        [InlineData(BamboohushExperience.KeeperDiscussion, 0b1000_0101, true)]
        [InlineData(BamboohushExperience.ShadeUsed, 0b0001_0101, true)]
        [InlineData(BamboohushExperience.ShadeUsed, 0b1111_0101, false)]
        public void BamboohushCompanies(BamboohushExperience experience, int company, bool valid)
            => Assert.Equal(valid, BamboohushState.ValidCompany(experience, company));

        [Fact]
        public void BamboohushStepsArriveInOrder()
        {
            var state = BamboohushState.Create();
            // Landing is refused before the Invitation.
            Assert.False(state.Record(BamboohushExperience.Landing, 1, 5));
            Assert.True(state.Record(BamboohushExperience.Invitation, 1, 5));
            Assert.True(state.Record(BamboohushExperience.Landing, 1, 5));
            Assert.False(state.Record(BamboohushExperience.FeedingMarks, 2, 5));
            // Finds 0 to 2 must be recorded before FeedingMarks is accepted.
            for (int find = 0; find < 3; find++) Assert.True(state.RecordFind(BamboohushExperience.FeedingMarks, find, 2, 5));
            Assert.True(state.Record(BamboohushExperience.FeedingMarks, 2, 5));
            // GivingRoom is refused here, and Has confirms nothing was stored for it.
            Assert.False(state.Record(BamboohushExperience.GivingRoom, 1, 5));
            Assert.True(state.Has(BamboohushExperience.FeedingMarks) && !state.Has(BamboohushExperience.GivingRoom));
        }
    }
}
