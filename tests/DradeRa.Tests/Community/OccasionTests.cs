/*
 * Tests the Haven occasions record: the controller the clock creates, date choice and celebration
 * windows, Gale's birthday phases and party rules, and gift and campfire topics. It also covers
 * picnic activity offers, the dawn breakfast party rule and trail following. Company masks put
 * Midnight on bit 0 and each friend on 1 << friend, as Mask builds them. The first test pays the
 * birthday meal through the save's commit on a JSON copy, then reloads, and checks the results
 * after Restart.
 */
using DradeRa.Atmosphere;
using DradeRa.Calendar;
using DradeRa.Community;
using DradeRa.Creatures.Dragonettes;
using DradeRa.Persistence;
using UnityEngine;
using Xunit;

namespace DradeRa.Tests.Community
{
    [Collection("Engine")]
    public class OccasionTests : CommunityEngine
    {
        static int Mask(params HavenFriend[] friends)
        {
            // Starting at 1 always sets Midnight's bit 0; Mask(Gale, Rosie) is 0b111, 7.
            int mask = 1;
            foreach (var friend in friends) mask |= 1 << (int)friend;
            return mask;
        }

        // The clock creates the occasions controller, which owns the save's record; Gale's
        // birthday is planned, gathered with guests, its meal paid through the save, celebrated,
        // and all of it comes back after a restart.
        [Fact]
        public void BirthdayIsPlannedCelebratedWithGuestsAndSurvivesARestart()
        {
            var clock = new GameObject("Haven clock").AddComponent<FantasyDayNightController>();
            var occasions = HavenOccasionController.Active;
            Assert.NotNull(occasions);
            Assert.Same(clock.gameObject, occasions.gameObject);
            Assert.True(occasions.OwnsCurrentSave);
            // 120 frames run before the calendar is read.
            PlayerLoopRunner.Step(120);

            HavenDate date = clock.CalendarDate;
            int today = date.TotalDays, days = clock.DaysPerSeason;
            var state = occasions.State;
            // Gale's date is set one day ahead, so it has not yet passed this year.
            state.ChooseDate(HavenFriend.Gale, HavenOccasionKind.Birthday, date.Season, date.Day + 1, today, days);
            int year = state.AvailableCelebrationYear(HavenFriend.Gale, today, days);
            Assert.Equal(date.Year, year);
            Assert.True(state.Plan(HavenFriend.Gale, year, today + 1, today, days));

            int party = Mask(HavenFriend.Gale, HavenFriend.Rosie);
            Assert.True(state.BeginGaleGathering(party, HavenBirthdayPlace.Haven, today, days));
            // The meal costs 3, one cooked fish for each of the three in the party.
            Assert.Equal(3, state.Workshop.BirthdayMealCost);
            Assert.True(occasions.SaveChanges());

            // One cooked fish for each of the three at the gathering, paid as the meal is saved.
            for (int i = 0; i < 3; i++) DradeRaSave.CompleteCookingFishSpecies(FantasyFishSpecies.Guppy);
            // The meal is shared on a JSON copy so the live state changes only after the commit
            // has paid the 3 fish.
            Assert.True(HavenOccasionsState.TryRead(state.ToJson(), out var meal));
            Assert.True(meal.Workshop.ShareGaleBirthdayMeal());
            Assert.True(DradeRaSave.TryCommitGaleBirthdayMeal(meal.ToJson()));
            Assert.Equal(0, DradeRaSave.CookedFishInventory);
            // Reloading brings the committed MealShared phase into the live state.
            Assert.True(occasions.ReloadMemoriesFromCurrentSave());

            // Today is one day before the chosen date, which is inside the two-day early window.
            Assert.True(occasions.State.Celebrate(HavenFriend.Gale, year, today, days));
            Assert.True(occasions.SaveChanges());
            Assert.Empty(Exceptions);

            Restart();
            new GameObject("Haven clock").AddComponent<FantasyDayNightController>();
            var reloaded = HavenOccasionController.Active.State;
            Assert.NotNull(reloaded);
            Assert.True(reloaded.HasActualBirthday);
            Assert.True(reloaded.HasCelebrated(HavenFriend.Gale, year));
            // -1 shows the plan was cleared by the celebration.
            Assert.Equal(-1, reloaded.PlannedTotalDays(HavenFriend.Gale));
            Assert.Equal(GaleBirthdayPhase.MealShared, reloaded.Workshop.BirthdayPhase);
            Assert.Equal(party, reloaded.Workshop.BirthdayParty);
            Assert.Equal(HavenBirthdayPlace.Haven, reloaded.Workshop.BirthdayPlace);
        }

        [Fact]
        public void AnUnreadableRecordIsKeptAndNotOwned()
        {
            // The unreadable string is stored before the clock starts. The controller then leaves
            // it untouched, has no state and refuses SaveChanges.
            SyncedPlayerPrefs.SetString(DradeRaSave.HavenOccasionsStateKey, "{unsupported");
            new GameObject("Haven clock").AddComponent<FantasyDayNightController>();
            var occasions = HavenOccasionController.Active;
            Assert.False(occasions.OwnsCurrentSave);
            Assert.Null(occasions.State);
            Assert.False(occasions.SaveChanges());
            Assert.Equal("{unsupported", DradeRaSave.LoadHavenOccasionsState());
        }

        // A birthday party is Midnight (bit 0) with Gale and at most two more friends, nothing
        // above bit 7.
        [Theory]
        [InlineData(0b0000_0011, true)]   // Midnight and Gale
        [InlineData(0b0000_0111, true)]   // with Rosie
        [InlineData(0b0010_1011, true)]   // Gale, Glimmer, Tide
        [InlineData(0b0000_0101, false)]  // Rosie without Gale
        [InlineData(0b0000_0010, false)]  // Gale without Midnight
        [InlineData(0b0001_1111, false)]  // four friends
        [InlineData(0b1_0000_0011, false)] // a bit above 7
        public void BirthdayPartyNeedsMidnightAndGaleAndAtMostThreeFriends(int party, bool accepted)
        {
            var workshop = HavenOccasionsState.Create().Workshop;
            Assert.Equal(accepted, workshop.BeginGaleBirthday(1, party, HavenBirthdayPlace.Pinewatch, 0));
            // A refused party leaves the workshop in None.
            Assert.Equal(accepted ? GaleBirthdayPhase.Invited : GaleBirthdayPhase.None, workshop.BirthdayPhase);
        }

        // The anniversary may be kept up to two days early and any number of days late, once a year.
        [Theory]
        [InlineData(8, true)]
        [InlineData(7, false)]
        [InlineData(10, true)]
        [InlineData(30, true)]
        public void CelebrationIsAtMostTwoDaysEarly(int day, bool accepted)
        {
            var state = HavenOccasionsState.Create();
            // With 12 days a season, day 8 accepted and day 7 refused put the anniversary on day
            // 10, given the two-day allowance.
            state.ChooseDate(HavenFriend.Tide, HavenOccasionKind.Birthday, HavenSeason.Spring, 11, 0, 12);
            Assert.Equal(accepted, state.Celebrate(HavenFriend.Tide, 1, day, 12));
            Assert.Equal(accepted, state.HasCelebrated(HavenFriend.Tide, 1));
            // A second celebration in the same year is refused.
            if (accepted) Assert.False(state.Celebrate(HavenFriend.Tide, 1, day + 1, 12));
        }

        [Fact]
        public void BirthdayStepsOnlyGoForward()
        {
            var workshop = HavenOccasionsState.Create().Workshop;
            // The meal is refused before the birthday has begun.
            Assert.False(workshop.ShareGaleBirthdayMeal());
            Assert.True(workshop.BeginGaleBirthday(1, Mask(HavenFriend.Gale), HavenBirthdayPlace.Haven, 3));
            // The present is refused before the meal.
            Assert.False(workshop.ShareGaleBirthdayPresent(true));
            Assert.True(workshop.ShareGaleBirthdayMeal());
            // Once the meal is shared the birthday no longer counts as unpaid, so it cannot be
            // cancelled.
            Assert.False(workshop.CancelUnpaidGaleBirthday());
            Assert.False(workshop.ShareGaleBirthdayPresent(false));
            Assert.True(workshop.ShareGaleBirthdayPresent(true));
            Assert.True(workshop.OfferGaleBirthdayThankYou());
            // Completing on day 2, before the day 3 start, is refused; day 4 is accepted.
            Assert.False(workshop.CompleteGaleBirthday(2, GaleBirthdayRouteChoice.FlyTogether));
            Assert.True(workshop.CompleteGaleBirthday(4, GaleBirthdayRouteChoice.GroundViewpoint));
            Assert.Equal(GaleBirthdayPhase.None, workshop.BirthdayPhase);
            Assert.Equal(GaleBirthdayRouteChoice.GroundViewpoint, workshop.LatestBirthdayRoute);
            // After completion a second birthday for year 1 is refused.
            Assert.False(workshop.BeginGaleBirthday(1, Mask(HavenFriend.Gale), HavenBirthdayPlace.Haven, 5));
        }

        // Friends' values are their bits in every company mask the occasions check.
        [Theory]
        [InlineData(HavenFriend.Gale, GaleGiftInterest.Soaring)]
        [InlineData(HavenFriend.Tide, GaleGiftInterest.Sounds)]
        [InlineData(HavenFriend.Rosie, GaleGiftInterest.SharedAdventure)]
        [InlineData(HavenFriend.Violet, GaleGiftInterest.SharedAdventure)]
        [InlineData(HavenFriend.Blaze, GaleGiftInterest.None)]
        [InlineData(HavenFriend.Fern, GaleGiftInterest.None)]
        public void GiftConversationsTeachGalesInterests(HavenFriend friend, GaleGiftInterest learned)
        {
            var state = HavenOccasionsState.Create();
            // Blaze and Fern teach nothing, so both calls return false, and the record still reads
            // back.
            Assert.Equal(learned != GaleGiftInterest.None, state.Workshop.RecordGiftConversation(friend));
            Assert.Equal(learned != GaleGiftInterest.None, state.Workshop.HasGiftConversation(friend));
            Assert.True(HavenOccasionsState.TryRead(state.ToJson(), out _));
        }

        [Theory]
        [InlineData(HavenFriend.Gale, HavenCampfireTopic.SkyRoutes)]
        [InlineData(HavenFriend.Tide, HavenCampfireTopic.ShoreTreasures)]
        [InlineData(HavenFriend.Fern, HavenCampfireTopic.HomeStories)]
        [InlineData(HavenFriend.Midnight, HavenCampfireTopic.None)]
        public void EachFriendTellsTheirOwnCampfireTopic(HavenFriend friend, HavenCampfireTopic topic)
            => Assert.Equal(topic, HavenCampfireConversation.Topic(friend));

        [Theory]
        [InlineData(0b0010_0101, 0b0111)]  // Rosie and Tide: stories, swimming, plants
        [InlineData(0b0000_1001, 0b1001)]  // Glimmer: stories and sky
        [InlineData(0b0000_0011, 0b1001)]  // Gale: stories and sky
        public void PicnicActivitiesFollowTheCompany(int company, int offered)
            => Assert.Equal(offered, HavenIslandPicnicState.OfferedActivities(company));

        [Theory]
        [InlineData(0b0010_0011, true)]   // Gale and Tide
        [InlineData(0b0000_0011, false)]  // no Tide
        public void DawnBreakfastNeedsTide(int party, bool valid)
            => Assert.Equal(valid, HavenCampVisitState.ValidBreakfastParty(party));

        // A journey follower on the same trail segment as its destination, which lies back
        // towards the segment's start, walks to it instead of to the segment's end and back.
        [Fact]
        public void AFollowerReachesADestinationBackAlongItsOwnTrailSegment()
        {
            var trail = new HavenJourneyTrail(16, 1f, 20f);
            trail.Record(new Vector3(0, 0, 0)); trail.Record(new Vector3(10, 0, 0)); trail.Record(new Vector3(20, 0, 0));
            // The actor at 8 is on the 0 to 10 segment, and the destination at 3 lies back towards
            // that segment's start.
            Vector3 actor = new Vector3(8, 0, 0), destination = new Vector3(3, 0, 0);
            // The loop stops when TryNext returns false or after 40 steps of 0.5; a direct walk of
            // 5 m needs 10.
            for (int step = 0; step < 40 && trail.TryNext(actor, destination, out Vector3 target); step++)
                actor = Vector3.MoveTowards(actor, target, .5f);
            Assert.True(Vector3.Distance(actor, destination) <= 1f);
        }

        [Fact]
        public void FreshRecordHoldsOneOccasionPerFriendAndReadsBack()
        {
            var state = HavenOccasionsState.Create();
            Assert.True(HavenOccasionsState.TryRead(state.ToJson(), out var read));
            // No friend in a fresh record has a chosen date.
            foreach (HavenFriend friend in System.Enum.GetValues(typeof(HavenFriend)))
                Assert.False(read.HasChosenDate(friend));
            // The same unreadable string that the controller keeps is refused by TryRead.
            Assert.False(HavenOccasionsState.TryRead("{unsupported", out _));
        }
    }
}
