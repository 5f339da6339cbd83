/*
 * Drives a camp visit through HavenCampVisitController's save path and checks that each commit
 * writes the matching memories into the occasions record. Each step copies the controller's state
 * through JSON and applies one transition to the copy. The JSON then goes to a save commit or to
 * the plain setter. Both the controller and the active occasions controller are reloaded
 * afterwards, so later asserts read what the save now holds. A second test commits a breakfast
 * dated before the remembered one and checks that the cooked fish and both saved records stay as
 * they were.
 */
using System;
using System.Reflection;
using DradeRa.Atmosphere;
using DradeRa.Community;
using DradeRa.Missions;
using DradeRa.Persistence;
using UnityEngine;
using Xunit;

namespace DradeRa.Tests.Community
{
    /// <summary>
    /// xUnit runs the classes of one collection one after another, so tests sharing the engine and
    /// PlayerPrefs never overlap.
    /// </summary>
    [Collection("Engine")]
    public class CampMemoriesTests : CommunityEngine
    {
        /// <summary>
        /// The same id is marked accepted in the prefs before bootstrap and checked for completion
        /// at the end.
        /// </summary>
        const string BreakfastMission = "haven-breakfast-before-world-wakes";

        // A night at Pinewatch with Gale and Tide, each step taken as HavenCampVisitController
        // takes it (on a copy of its record, through the save's commit, then the occasions reloaded):
        // the story night, the homecoming and the next dawn breakfast write the occasions' memories,
        // and the controller then completes the breakfast mission from them.
        [Fact]
        public void ACampNightsCommitsWriteTheOccasionsMemories()
        {
            var company = HavenJourneyPartyState.Create();
            // TryInvite returns a bool, and the && makes both invitations required for the assert
            // to pass.
            Assert.True(company.TryInvite(HavenFriend.Gale) && company.TryInvite(HavenFriend.Tide));
            DradeRaSave.SaveHavenJourneyPartyState(company.ToJson());
            // The prerequisite mission's completion and the breakfast's acceptance go into the
            // prefs before bootstrap runs.
            SyncedPlayerPrefs.SetInt(DradeRaSave.Key("DradeRa.Mission.Complete.first-family-empty-nests"), 1);
            SyncedPlayerPrefs.SetInt(DradeRaSave.Key("DradeRa.Mission.Accepted." + BreakfastMission), 1);
            // Bootstrap is static and non-public, so it is found by reflection and invoked with a
            // null target and no arguments.
            typeof(MissionTimelineController).GetMethod("Bootstrap", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
            var clock = new GameObject("Haven clock").AddComponent<FantasyDayNightController>();
            var camp = new GameObject("Pinewatch camp").AddComponent<MoonlightCommunalCampProject>();
            camp.Configure(new GameObject("Camp"), new GameObject("Timbers"), new GameObject("Preview"),
                new GameObject("Wood store").transform, new GameObject("Quiet space").transform);
            var visit = new GameObject("Overnight visits").AddComponent<HavenCampVisitController>();
            visit.Configure(camp, new GameObject("Nesting tree").AddComponent<HavenTreeSleepInteraction>(), new GameObject("Haven").transform);
            // Three frames let the new components start before the test asserts that the visit
            // controller owns the save.
            PlayerLoopRunner.Step(3);
            Assert.True(visit.OwnsCurrentSave);

            // The family already shares a first tradition: Tide's birthday, then supper at Haven.
            var occasions = HavenOccasionController.Active;
            var date = clock.CalendarDate;
            // day is the calendar's running day count and party the company's participant mask;
            // both are reused for every dated step below.
            int day = date.TotalDays, party = company.ParticipantMask;
            // Tide's birthday is set to today's season and day, so Celebrate on the same day falls
            // inside the allowed window.
            occasions.State.ChooseDate(HavenFriend.Tide, HavenOccasionKind.Birthday, date.Season, date.Day, day, clock.DaysPerSeason);
            Assert.True(occasions.State.Celebrate(HavenFriend.Tide, date.Year, day, clock.DaysPerSeason));
            Assert.True(occasions.State.RecordCommunitySharedMeal(day, party)
                && occasions.State.ChooseCommunityTradition(HavenCommunityTradition.HavenMeal, day, party));
            // The occasions are saved here because every Commit below reloads them from the save.
            Assert.True(occasions.SaveChanges());

            Save(visit, s => s.TryInvite(party, day) && s.TryArrive());
            // Three cooked fish are made before the meal is committed; the zero inventory after
            // the breakfast shows the commits draw down what was cooked.
            for (int i = 0; i < 3; i++) DradeRaSave.CompleteCookingFish();
            Commit(visit, s => s.TryShareMeal(), DradeRaSave.TryCommitCampMeal);
            // The asserts that follow show that this commit counts one StoryNight tradition and
            // stores the party as that memory's last party.
            Commit(visit, s => s.TryRememberCampfireStory(HavenFriend.Tide, day) && s.TryShareEvening(), DradeRaSave.TryCommitCampfireStory);
            Assert.Equal(1, occasions.State.CommunityTraditions.Count(HavenCommunityTradition.StoryNight));
            Assert.Equal(party, occasions.State.LastMemoryParty(HavenMemoryKind.StoryNightTradition));

            // The controller wakes the rest itself once the calendar reaches the rest day.
            Save(visit, s => s.TryBeginRest(day + 1));
            clock.AdvanceCalendarDays(1);
            PlayerLoopRunner.Step(2);
            Assert.Equal(HavenCampVisitStage.Morning, visit.State.Stage);
            Save(visit, s => s.TryBeginReturn());
            Commit(visit, s => s.TryFinishAtHome(day + 1), DradeRaSave.TryCommitCampHomecoming);
            // The FirstCamp memory takes the day the visit finished at home, day + 1, not the
            // invitation day.
            Assert.Equal(day + 1, occasions.State.FirstMemoryDay(HavenMemoryKind.FirstCamp));
            Assert.Equal(party, occasions.State.LastMemoryParty(HavenMemoryKind.FirstCamp));
            Assert.Contains("our night away", occasions.CommunityTraditionsText);

            for (int i = 0; i < 3; i++) DradeRaSave.CompleteCookingFish();
            // The breakfast is dated day + 2, the morning after the homecoming.
            Commit(visit, s => s.TryRememberDawnBreakfast(day + 2, party), DradeRaSave.TryCommitDawnBreakfast);
            Assert.Equal(0, DradeRaSave.CookedFishInventory);
            Assert.Equal(day + 2, occasions.State.LastMemoryDay(HavenMemoryKind.DawnBreakfast));
            Assert.Equal(1, occasions.State.CommunityTraditions.Count(HavenCommunityTradition.DawnBreakfast));
            // Two frames let the mission timeline see the breakfast memory and complete the
            // mission.
            PlayerLoopRunner.Step(2);
            Assert.True(MissionTimelineController.IsComplete(BreakfastMission));
            Assert.Empty(Exceptions);
        }

        // A dawn breakfast for a morning before the one the occasions already remember is
        // refused by the save's commit: no cooked fish is paid and neither saved record changes.
        [Fact]
        public void ABreakfastBeforeTheRememberedOneIsRefusedAndNothingChanges()
        {
            // The mask is built as OccasionTests' Mask builds it: bit 0 plus one bit per friend.
            const int party = 1 | 1 << (int)HavenFriend.Gale | 1 << (int)HavenFriend.Tide;
            var camp = HavenCampVisitState.Create();
            // The whole visit runs in memory, from an invitation on day 40 to home on day 41,
            // without a controller; any step returning false fails the assert.
            Assert.True(camp.TryInvite(party, 40) && camp.TryArrive() && camp.TryShareMeal() && camp.TryShareEvening()
                && camp.TryBeginRest(41) && camp.TryWake(41) && camp.TryBeginReturn() && camp.TryFinishAtHome(41));
            DradeRaSave.SaveHavenCampVisitState(camp.ToJson());
            var occasions = HavenOccasionsState.Create();
            // A breakfast on day 43 is already remembered, so a breakfast on day 42 is earlier.
            occasions.Remember(HavenMemoryKind.DawnBreakfast, 43, party);
            DradeRaSave.SaveHavenOccasionsState(occasions.ToJson());
            // Three fish are on hand, so the refusal cannot come from missing fish; the inventory
            // is then asserted to still be 3.
            for (int i = 0; i < 3; i++) DradeRaSave.CompleteCookingFish();
            // Both saved strings are captured before the attempt so they can be compared exactly
            // afterwards.
            string savedCamp = DradeRaSave.LoadHavenCampVisitState(), savedOccasions = DradeRaSave.LoadHavenOccasionsState();

            // The camp state accepts the day 42 breakfast; only the save's commit refuses it.
            Assert.True(HavenCampVisitState.TryRead(savedCamp, out var next) && next.TryRememberDawnBreakfast(42, party));
            Assert.False(DradeRaSave.TryCommitDawnBreakfast(next.ToJson()));
            Assert.Equal(3, DradeRaSave.CookedFishInventory);
            // Neither record changes, so a refused commit writes nothing.
            Assert.Equal(savedOccasions, DradeRaSave.LoadHavenOccasionsState());
            Assert.Equal(savedCamp, DradeRaSave.LoadHavenCampVisitState());
        }

        /// <summary>A step the controller stores through the plain setter.</summary>
        static void Save(HavenCampVisitController visit, Func<HavenCampVisitState, bool> step) =>
            Commit(visit, step, json => { DradeRaSave.SaveHavenCampVisitState(json); return true; });

        /// <summary>
        /// step mutates a JSON copy of the controller's state, and the controller's State changes
        /// only through ReloadCurrentSave after commit returns true. The occasions are reloaded
        /// too, so memories written by the commit become visible. A false from the read, the step,
        /// the commit or the reload fails the test.
        /// </summary>
        static void Commit(HavenCampVisitController visit, Func<HavenCampVisitState, bool> step, Func<string, bool> commit)
        {
            Assert.True(HavenCampVisitState.TryRead(visit.State.ToJson(), out var next) && step(next));
            Assert.True(commit(next.ToJson()));
            visit.ReloadCurrentSave();
            Assert.True(HavenOccasionController.Active.ReloadMemoriesFromCurrentSave());
        }
    }
}
