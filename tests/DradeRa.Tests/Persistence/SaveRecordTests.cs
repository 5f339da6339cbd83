/*
 * Checks the save record's per-slot data through DradeRaSave, starting every test from an empty
 * save folder. Keys are scoped to the active slot, and an isolated contract-test scope must leave
 * slot data untouched. The rest of the tests cover ordered queues and bit masks: fish species
 * through cooking and eating, canonical activities, Gale's growth and nest, hearth materials,
 * haven wood, development stages and community swimming. Several tests write raw values through
 * SyncedPlayerPrefs under DradeRaSave.Key names, to show that the record's getters and setters
 * read and write those same keys.
 */
using DradeRa.Creatures.Dragonettes;
using DradeRa.Persistence;
using UnityEngine;
using Xunit;

namespace DradeRa.Tests.Persistence
{
    [Collection("Engine")]
    public class SaveRecordTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each one gets its own freshly reset save
        /// folder.
        /// </summary>
        public SaveRecordTests() => SaveEnvironment.Fresh();

        [Theory]
        [InlineData("DradeRa.Mission.Active", 0, "DradeRa.SaveSlotV2.0.Mission.Active")]
        [InlineData("DradeRa.CabinCat.Stage", 4, "DradeRa.SaveSlotV2.4.CabinCat.Stage")]
        [InlineData("Controller.Enabled", 2, "DradeRa.SaveSlotV2.2.Controller.Enabled")]
        public void KeysAreScopedToTheActiveSlot(string key, int slot, string scoped)
        {
            DradeRaSave.SelectSlot(slot);
            // The leading "DradeRa." is dropped when present, so "DradeRa.Mission.Active" in slot
            // 0 and the bare "Controller.Enabled" in slot 2 both become
            // "DradeRa.SaveSlotV2.<slot>.<rest>".
            Assert.Equal(scoped, DradeRaSave.Key(key));
            Assert.True(FantasySaveTransfer.IsSaveKey(scoped));
        }

        [Fact]
        public void AContractTestWritesOnlyIntoItsOwnScopeAndClearingItLeavesTheSlotAlone()
        {
            // Slot 1 gets fish and a world clock first, so the test can show they are hidden
            // during the contract test and come back afterwards.
            DradeRaSave.StartNewGame(1, "Player");
            DradeRaSave.AddFish(2);
            DradeRaSave.SaveWorldClock(0.25f, 9, true);

            // Inside the named scope, the save reads as empty, so writes and clears there cannot
            // reach slot 1.
            DradeRaSave.BeginIsolatedContractTest("Review");
            Assert.True(DradeRaSave.IsContractTestActive);
            Assert.StartsWith("DradeRa.ContractTest.Review.", DradeRaSave.HavenOccasionsStateKey);
            Assert.False(DradeRaSave.HasSave);
            Assert.Equal(0, DradeRaSave.FishInventory);
            DradeRaSave.AddFish(7);
            DradeRaSave.ClearKnownProgress();
            Assert.Equal(0, DradeRaSave.FishInventory);
            Assert.False(DradeRaSave.TryLoadWorldClock(out _, out _));
            DradeRaSave.EndIsolatedContractTest();

            // Ending the scope restores slot 1's fish and clock exactly.
            Assert.Equal(2, DradeRaSave.FishInventory);
            Assert.True(DradeRaSave.TryLoadWorldClock(out float hour, out int day));
            Assert.Equal(0.25f, hour);
            Assert.Equal(9, day);
            // A full capture of the synced prefs contains no contract-test keys, so a scoped test
            // never reaches a cloud package.
            Assert.DoesNotContain(SyncedPlayerPrefs.Capture().entries, e => e.key.Contains("ContractTest"));
        }

        [Fact]
        public void FishKeepTheirSpeciesInCatchOrderThroughCookingAndEating()
        {
            // The raw queue is Clownfish, Guppy, Guppy in catch order; taking one for cooking
            // yields the front Clownfish.
            DradeRaSave.AddFishSpecies(FantasyFishSpecies.Clownfish, 1);
            DradeRaSave.AddFishSpecies(FantasyFishSpecies.Guppy, 2);
            Assert.True(DradeRaSave.TryTakeRawFishSpeciesForCooking(out FantasyFishSpecies cooking));
            Assert.Equal(FantasyFishSpecies.Clownfish, cooking);
            // Returning the fish puts it back at the front, not at the end.
            DradeRaSave.ReturnRawFishSpecies(cooking);
            Assert.True(DradeRaSave.TryGetRawFishSpeciesAt(0, out FantasyFishSpecies front) && front == FantasyFishSpecies.Clownfish);

            // Two cookings move Clownfish and then a Guppy into the cooked queue, leaving one raw
            // fish; cooked index 2 is past the end.
            Assert.True(DradeRaSave.TryCookFish());
            Assert.True(DradeRaSave.TryCookFish());
            Assert.Equal(1, DradeRaSave.FishInventory);
            Assert.Equal(2, DradeRaSave.CookedFishInventory);
            Assert.True(DradeRaSave.TryGetCookedFishSpeciesAt(1, out FantasyFishSpecies second) && second == FantasyFishSpecies.Guppy);
            Assert.False(DradeRaSave.TryGetCookedFishSpeciesAt(2, out _));

            // Asking to eat 3 with only 2 cooked fails and removes nothing.
            Assert.False(DradeRaSave.TryConsumeCookedFish(3));
            Assert.Equal(2, DradeRaSave.CookedFishInventory);
            // Eating one removes the front Clownfish, leaving a Guppy at the head of the cooked
            // queue.
            Assert.True(DradeRaSave.TryConsumeCookedFish());
            Assert.True(DradeRaSave.TryPeekCookedFishSpecies(out FantasyFishSpecies left) && left == FantasyFishSpecies.Guppy);
        }

        [Fact]
        public void TheCountIsTheRecordAndFishWithoutASpeciesReadAsGuppies()
        {
            // One species is recorded, but the count is raised to 3, so indices 1 and 2 have no
            // species and read as Guppy.
            DradeRaSave.AddFishSpecies(FantasyFishSpecies.Clownfish, 1);
            SyncedPlayerPrefs.SetInt(DradeRaSave.FishInventoryKey, 3);
            Assert.True(DradeRaSave.TryGetRawFishSpeciesAt(0, out FantasyFishSpecies a) && a == FantasyFishSpecies.Clownfish);
            Assert.True(DradeRaSave.TryGetRawFishSpeciesAt(2, out FantasyFishSpecies c) && c == FantasyFishSpecies.Guppy);
            // With the count at 0, no raw fish can be peeked or taken, even though a species entry
            // is still stored.
            SyncedPlayerPrefs.SetInt(DradeRaSave.FishInventoryKey, 0);
            Assert.False(DradeRaSave.TryPeekRawFishSpecies(out _));
            Assert.False(DradeRaSave.TryTakeRawFishForCooking());
        }

        [Theory]
        [InlineData(0, true)]
        [InlineData(30, true)]
        [InlineData(31, false)]
        [InlineData(-1, false)]
        public void CanonicalActivitiesZeroToThirtyAreMarkedOnce(int activity, bool accepted)
        {
            // Activities 0 to 30 are accepted once; −1 and 31 are refused; a second mark of the
            // same activity returns false.
            Assert.Equal(accepted, DradeRaSave.MarkCanonicalActivity(activity));
            Assert.Equal(accepted, DradeRaSave.HasCanonicalActivity(activity));
            Assert.False(DradeRaSave.MarkCanonicalActivity(activity));
            // Clearing lets the activity read as unmarked again.
            DradeRaSave.ClearCanonicalActivity(activity);
            Assert.False(DradeRaSave.HasCanonicalActivity(activity));
        }

        [Fact]
        public void GaleGrowsOnFiveCookedMealsThenEightHatchlingMeals()
        {
            // Feeding fails with no cooked fish; 13 fish are then cooked, which covers the 5 meals
            // plus the 8 meals.
            Assert.False(DradeRaSave.TryFeedGale());
            DradeRaSave.AddFish(13);
            for (int i = 0; i < 13; i++) Assert.True(DradeRaSave.TryCookFish());
            // Four meals are not enough to hatch, and hatchling meals are refused before hatching.
            for (int i = 0; i < 4; i++) Assert.True(DradeRaSave.TryFeedGale());
            Assert.False(DradeRaSave.IsGaleHatchling);
            Assert.False(DradeRaSave.TryFeedGaleHatchling());
            // The fifth meal hatches Gale; after that, the egg-stage feed is refused.
            Assert.True(DradeRaSave.TryFeedGale());
            Assert.True(DradeRaSave.IsGaleHatchling);
            Assert.False(DradeRaSave.TryFeedGale());
            // Seven hatchling meals are not enough; the eighth makes Gale young, and all 13 cooked
            // fish have then been eaten.
            for (int i = 0; i < 7; i++) Assert.True(DradeRaSave.TryFeedGaleHatchling());
            Assert.False(DradeRaSave.IsGaleYoung);
            Assert.True(DradeRaSave.TryFeedGaleHatchling());
            Assert.True(DradeRaSave.IsGaleYoung);
            Assert.Equal(0, DradeRaSave.CookedFishInventory);
        }

        [Fact]
        public void TheNestIsDeliveredOnceWithAllFiveMaterials()
        {
            // Materials 0 to 3 are collected; collecting 3 again is refused, and 5 is outside the
            // range 0 to 4.
            for (int m = 0; m < 4; m++) Assert.True(DradeRaSave.TryCollectGaleNestMaterial(m));
            Assert.False(DradeRaSave.TryCollectGaleNestMaterial(3));
            Assert.False(DradeRaSave.TryCollectGaleNestMaterial(5));
            // Delivery needs all five, so it fails until material 4 is collected, and it succeeds
            // only once.
            Assert.False(DradeRaSave.TryDeliverGaleNestMaterials());
            Assert.True(DradeRaSave.TryCollectGaleNestMaterial(4));
            Assert.True(DradeRaSave.TryDeliverGaleNestMaterials());
            Assert.False(DradeRaSave.TryDeliverGaleNestMaterials());
            Assert.True(DradeRaSave.IsGaleNestDelivered);
        }

        [Fact]
        public void GaleProgressUnderTheNamesTheMissionAuditWritesIsWhatTheSaveReadsAndWrites()
        {
            // The mask 0b10110 has bits 1, 2 and 4 set, so the count is 3; collecting material 0
            // sets bit 0, giving 0b10111.
            SyncedPlayerPrefs.SetInt(DradeRaSave.Key("DradeRa.Dragonette.Gale.NestMaterialMask"), 0b10110);
            SyncedPlayerPrefs.SetInt(DradeRaSave.Key("DradeRa.Dragonette.Gale.FishingLessonStarted"), 1);
            SyncedPlayerPrefs.SetInt(DradeRaSave.Key("DradeRa.Dragonette.Gale.FishingLessonCatchCount"), 2);
            Assert.Equal(3, DradeRaSave.GaleNestMaterialCount);
            Assert.True(DradeRaSave.TryCollectGaleNestMaterial(0));
            Assert.Equal(0b10111, SyncedPlayerPrefs.GetInt(DradeRaSave.Key("DradeRa.Dragonette.Gale.NestMaterialMask")));
            // With 2 catches stored, recording one more raises the count to 3, and the next record
            // returns false.
            Assert.True(DradeRaSave.RecordGaleFishingLessonCatch());
            Assert.Equal(3, SyncedPlayerPrefs.GetInt(DradeRaSave.Key("DradeRa.Dragonette.Gale.FishingLessonCatchCount")));
            Assert.False(DradeRaSave.RecordGaleFishingLessonCatch());
        }

        [Fact]
        public void HearthMaterialsAreCarriedOneAtATimeAndCountedPerStage()
        {
            // Only one item can be carried at a time, so collecting 5 while 4 is carried is
            // refused.
            Assert.True(DradeRaSave.TryCollectHearthMaterial(4));
            Assert.False(DradeRaSave.TryCollectHearthMaterial(5));
            Assert.Equal(4, DradeRaSave.HearthCarriedItem);
            // Delivering empties the hands, which −1 marks, and material 4 cannot be collected
            // again.
            Assert.True(DradeRaSave.TryDeliverCarriedHearthMaterial());
            Assert.Equal(-1, DradeRaSave.HearthCarriedItem);
            Assert.False(DradeRaSave.TryCollectHearthMaterial(4));
            // Delivered material 4 counts toward the call with arguments (3, 3) but not (0, 3).
            Assert.Equal(1, DradeRaSave.HearthDeliveredCount(3, 3));
            Assert.Equal(0, DradeRaSave.HearthDeliveredCount(0, 3));

            // Each observation is marked once; observation 8 is refused.
            Assert.True(DradeRaSave.MarkHearthObservation(4));
            Assert.False(DradeRaSave.MarkHearthObservation(4));
            Assert.True(DradeRaSave.MarkHearthObservation(7));
            Assert.False(DradeRaSave.MarkHearthObservation(8));
            Assert.Equal(1, DradeRaSave.HearthWarmthLessonCount);
        }

        [Fact]
        public void HavenWoodIsStoredUpToTwelveAndAPlacedBundleCanBeTakenBack()
        {
            // Stock starts at 11, and the carried bundle brings it to 12 on delivery; loose wood
            // cannot be picked up while a bundle is carried.
            DradeRaSave.AddHavenWood(11);
            Assert.True(DradeRaSave.TryCarryHavenWood());
            Assert.False(DradeRaSave.TryCarryLooseHavenWood());
            Assert.True(DradeRaSave.TryDeliverHavenWood());
            Assert.Equal(12, DradeRaSave.HavenWoodStock);
            // At 12 no further bundle can be carried toward stock, but loose wood still can.
            Assert.False(DradeRaSave.TryCarryHavenWood());

            Assert.True(DradeRaSave.TryCarryLooseHavenWood());
            // Placing the loose wood at a position and a 90-degree yaw adds a ground bundle and
            // leaves the hands empty.
            Assert.True(DradeRaSave.TryPlaceHavenWood(new Vector3(1f, 2f, 3f), 90f));
            Assert.False(DradeRaSave.IsHavenWoodCarried);
            Assert.True(DradeRa.Community.HavenGroundWoodState.TryRead(DradeRaSave.LoadHavenGroundWood(), out var ground));
            int id = Assert.Single(ground.Bundles).Id;
            // The placed bundle is taken back by its id only once, then burned from the hands.
            Assert.True(DradeRaSave.TryTakePlacedHavenWood(id));
            Assert.False(DradeRaSave.TryTakePlacedHavenWood(id));
            Assert.True(DradeRaSave.TryBurnCarriedHavenWood());
            // Consuming 13 from a stock of 12 fails; exactly 12 succeeds.
            Assert.False(DradeRaSave.TryConsumeHavenWood(13));
            Assert.True(DradeRaSave.TryConsumeHavenWood(12));
        }

        [Fact]
        public void DevelopmentStagesOnlyMoveForward()
        {
            // Dragonette 6 advances to Young; a later request for Hatchling is refused because it
            // would go backwards.
            Assert.True(DradeRaSave.TryAdvanceDragonetteDevelopmentStage(6, DragonetteDevelopmentStage.Young));
            Assert.False(DradeRaSave.TryAdvanceDragonetteDevelopmentStage(6, DragonetteDevelopmentStage.Hatchling));
            // With a Newborn fallback the stored Young is returned, while with an Adult fallback
            // the result is Adult.
            Assert.Equal(DragonetteDevelopmentStage.Young, DradeRaSave.GetDragonetteDevelopmentStage(6, DragonetteDevelopmentStage.Newborn));
            Assert.Equal(DragonetteDevelopmentStage.Adult, DradeRaSave.GetDragonetteDevelopmentStage(6, DragonetteDevelopmentStage.Adult));
        }

        [Theory]
        [InlineData(2, true, 4)]
        [InlineData(7, true, 128)]
        [InlineData(0, false, 0)]
        [InlineData(8, false, 0)]
        public void CommunitySwimmingKeepsOneBitPerFriendOneToSeven(int friend, bool recorded, int mask)
        {
            // Friends 1 to 7 each set bit 1 << friend, so 2 gives 4 and 7 gives 128; 0 and 8 are
            // refused and leave the mask at 0; a repeat record returns false.
            Assert.Equal(recorded, DradeRaSave.RecordCommunitySwimming(friend));
            Assert.False(DradeRaSave.RecordCommunitySwimming(friend));
            Assert.Equal(mask, DradeRaSave.CommunitySwimmingMask);
        }
    }
}
