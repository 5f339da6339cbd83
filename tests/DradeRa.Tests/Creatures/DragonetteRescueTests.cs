using DradeRa.Creatures.Dragonettes;
using DradeRa.Environment;
using UnityEngine;
using Xunit;

namespace DradeRa.Tests.Creatures
{
    [Collection("Engine")]
    public sealed class DragonetteRescueTests : CreaturesEngine
    {
        /// <summary>Found in the wild, befriended, carried, settled at home, grown by feeds.</summary>
        [Fact]
        public void WildGaleIsRescuedCarriedSettledAndGrowsWithFeeds()
        {
            new GameObject("Player") { tag = "Player" };
            var home = new GameObject("Haven Domicile").AddComponent<DragonetteDomicile>();
            var niche = new GameObject("Niche 01").transform;
            niche.SetParent(home.transform, false);
            niche.position = new Vector3(1.5f, 0f, 0f);
            home.Configure(niche, new[] { niche });

            var galeObject = new GameObject("Gale") { tag = "Pet" };
            galeObject.transform.position = new Vector3(1.5f, 0f, 0f);
            galeObject.AddComponent<FollowMyLeader>();
            var gale = galeObject.AddComponent<DragonetteRecoveryController>();
            galeObject.GetComponent<DragonetteIdentity>().Configure("Gale", DragonetteTemperament.Curious, 3f, 1f);
            galeObject.GetComponent<DragonetteHomeAssignment>().Assign(home, 0);
            var stage = galeObject.AddComponent<DragonetteStageResolver>();
            var growth = galeObject.AddComponent<DragonetteGrowthController>();
            gale.ConfigureProgressionGate(0, GaleRecoveryRequirement.None);

            // The player stands within befriending range, so the lost dragonette is found.
            Assert.True(StepUntil(() => gale.State == DragonetteRecoveryState.Following, 30));
            Assert.Equal(DragonetteDevelopmentStage.Newborn, stage.CurrentStage);

            // After pottering near the egg for 10 to 12 s she boards the player.
            Assert.True(StepUntil(() => gale.IsCarriedByPlayer, 60 * 14));

            // The empty world has no ground for the Haven arrival zone, so she is settled the other
            // way the controller offers: a carried dragonette whose welcome feed is recorded goes home.
            for (int fish = 0; fish < 5; fish++) DradeRaSave.CompleteCookingFishSpecies(FantasyFishSpecies.Clownfish);
            Assert.True(DradeRaSave.TryFeedGale());
            gale.NotifyInitialFeedReceived();
            Assert.False(gale.IsCarriedByPlayer);
            Assert.Equal(DragonetteRecoveryState.ResidentResting, gale.State);
            Assert.Equal(niche.position, galeObject.transform.position);

            // Four more feeds at home make five: she becomes a hatchling, as the save records.
            for (int feed = 0; feed < 4; feed++)
            {
                PlayerLoopRunner.Step(1);
                Assert.True(growth.TryFeed());
            }
            Assert.Equal(5, DradeRaSave.GaleFeedCount);
            Assert.True(DradeRaSave.IsGaleHatchling);
            Assert.Equal(DragonetteDevelopmentStage.Hatchling, stage.CurrentStage);
            // A hatchling takes no further growth feed until her hatchling-friends mission is done.
            DradeRaSave.CompleteCookingFishSpecies(FantasyFishSpecies.Guppy);
            Assert.False(growth.TryFeed());
            Assert.Equal(1, DradeRaSave.CookedFishInventory);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void AnUnhatchedEggKeepsItsDragonetteFromBeingFound(bool hatchSaved)
        {
            new GameObject("Player") { tag = "Player" };
            var galeObject = new GameObject("Gale");
            galeObject.transform.position = new Vector3(1f, 0f, 0f);
            var gale = galeObject.AddComponent<DragonetteRecoveryController>();
            gale.ConfigureProgressionGate(0, GaleRecoveryRequirement.None);
            var nest = new GameObject("Gale Egg");
            var visual = nest.AddComponent<DragonetteEggVisualState>();
            var egg = new GameObject("Egg Warmer").AddComponent<DragonetteEggHatchingController>();
            egg.Configure(gale, visual, galeObject.transform, egg.transform, null, null, null, null);
            if (hatchSaved) DradeRaSave.MarkDragonetteHatched(0);

            PlayerLoopRunner.Step(30);

            Assert.Equal(hatchSaved, egg.IsHatched);
            Assert.Equal(hatchSaved ? DragonetteEggStage.Hatched : DragonetteEggStage.Whole, visual.Stage);
            Assert.Equal(hatchSaved ? DragonetteRecoveryState.Following : DragonetteRecoveryState.Lost, gale.State);
            // The warmer takes fire only for an egg placed in it and not yet hatched.
            Assert.False(egg.ReceiveWarmerFire());
        }
    }
}
