/*
 * Checks that residents built by MakeResidents carry out their activities. In the first test, two
 * residents share a play prop whose seats sit where they rest. In the second, a resident whose
 * fishing mission is saved as complete delivers fish to a basket. Each test steps frames until its
 * outcome holds or its frame budget runs out.
 */
using System.Linq;
using DradeRa.Creatures.Dragonettes;
using DradeRa.Persistence;
using UnityEngine;
using Xunit;

namespace DradeRa.Tests.Creatures
{
    [Collection("Engine")]
    public sealed class ResidentActivityTests : CreaturesEngine
    {
        /// <summary>Two residents reach their play seats, play, and end the session completed.</summary>
        [Fact]
        public void APlaySessionBetweenTwoResidentsRunsToItsEnd()
        {
            var residents = MakeResidents("Rosie", "Moss");
            var prop = new GameObject("Play Ring").AddComponent<HavenActivityProp>();
            prop.Configure(HavenActivityType.Play, DragonetteActivityTags.Play, 2, 2,
                DragonetteDevelopmentStage.Newborn, DragonetteDevelopmentStage.Adult);
            // Each seat is where a resident rests, so no ground is needed to reach it.
            prop.SetSlots(residents.Select(resident =>
            {
                var slot = new GameObject(resident.name + " Seat").AddComponent<HavenActivitySlot>();
                slot.transform.position = resident.transform.position;
                return slot;
            }).ToArray());
            // Adding the activity brain is how each resident's social controller is reached;
            // GetComponent finds it on the same object.
            var social = residents.Select(resident => resident.gameObject.AddComponent<DragonetteActivityBrain>()
                .GetComponent<DragonetteSocialActivityController>()).ToArray();
            // Only the first resident is configured and asked to start, yet both are expected to
            // end with Completed.
            social[0].ConfigureAutomation(false, 1f, 0f, 2f, 0f);

            Assert.True(social[0].TryStartBestActivity());
            // A budget of 60 * 5 = 300 frames for the session to stop being busy.
            Assert.True(StepUntil(() => !social[0].IsBusy, 60 * 5));
            Assert.All(social, s => Assert.Equal(DragonetteSocialActivityOutcome.Completed, s.LastOutcome));
        }

        /// <summary>After her fishing lesson, Gale's routine walks to the shoreline basket and deposits fish.</summary>
        [Fact]
        public void GalesFishingRoutinePutsFishInTheBasket()
        {
            var gale = MakeResidents("Gale")[0];
            // The saved mission flag stands for the finished fishing lesson that the routine
            // depends on.
            SyncedPlayerPrefs.SetInt(DradeRaSave.Key("DradeRa.Mission.Complete.gale-fishing-friends"), 1);
            var basket = new GameObject("Shoreline Basket").transform;
            basket.position = gale.transform.position;
            gale.gameObject.AddComponent<GaleFishingRoutine>().Configure(basket);

            // A budget of 60 * 40 = 2400 frames for the first fish to reach the save's inventory.
            Assert.True(StepUntil(() => DradeRaSave.FishInventory > 0, 60 * 40));
        }
    }
}
