/*
 * Checks that crystal travel refuses a landing onto a covered floor and allows it once the spot is
 * clear. Island travel memory with Birchrest discovered and awakened is stored in the prefs. A
 * departure crystal and the Birchrest marker are placed, and the dragon gets IslandCrystalTravel.
 * The outcome is read from travel.Notice and from the dragon's x position.
 */
using DradeRa.Community;
using DradeRa.Persistence;
using DradeRa.Tests.Start;
using UnityEngine;
using Xunit;

namespace DradeRa.Tests.Community
{
    [Collection("Engine")]
    public class CrystalLandingTests : CommunityEngine
    {
        [Fact]
        public void ACrystalLandingOntoAnObstructedSpotIsRefused()
        {
            var memory = IslandTravelMemory.Create();
            memory.Discover(RememberedDestination.Birchrest);
            memory.Awaken();
            // The memory is written before any frame runs, so the travel component reads it when
            // it starts.
            SyncedPlayerPrefs.SetString(DradeRaSave.IslandTravelMemoryKey, memory.ToJson());
            new GameObject("GreatCrystal_02_a").transform.position = new Vector3(3f, 0f, 0f);
            // Birchrest: a walkable floor 12 across, a boulder over all of it but its rim.
            new GameObject("Birchrest").transform.position = new Vector3(100f, 20f, 0f);
            var floor = GameObject.CreatePrimitive(PrimitiveType.Plane);
            floor.name = "Walkable Floor";
            floor.transform.position = new Vector3(100f, 20f, 0f);
            // A Unity plane is 10 units across, so a scale of 1.2 gives the 12 in the comment
            // above.
            floor.transform.localScale = new Vector3(1.2f, 1f, 1.2f);
            var boulder = GameObject.CreatePrimitive(PrimitiveType.Cube);
            boulder.transform.position = new Vector3(100f, 21.5f, 0f);
            // The 10 by 10 cube leaves a 1 unit rim on each side of the 12 unit floor; centred at
            // y 21.5 and 3 tall, it spans y 20 to 23, standing on the floor.
            boulder.transform.localScale = new Vector3(10f, 3f, 10f);
            var (dragon, _) = ShoreDragon.Place(0f);
            // The travel loads the art the build ships: its return crystal is a blank prefab.
            var travel = dragon.gameObject.AddComponent<IslandCrystalTravel>();
            PlayerLoopRunner.Step(3);

            travel.Travel(RememberedDestination.Birchrest);
            PlayerLoopRunner.Step(2);
            Assert.Equal("The arrival area is obstructed. Please try again later.", travel.Notice);
            // An x under 1 means the dragon stayed by its start at 0.
            Assert.True(dragon.transform.position.x < 1f);

            // With the boulder gone the same landing is clear.
            UnityEngine.Object.Destroy(boulder);
            // Destroy takes effect at the end of a frame, so a frame runs before the second
            // attempt.
            PlayerLoopRunner.Step(2);
            travel.Travel(RememberedDestination.Birchrest);
            PlayerLoopRunner.Step(2);
            Assert.Equal("Welcome back to Birchrest.", travel.Notice);
            // An x over 94 puts the dragon within 6 of Birchrest's x of 100, on the floor.
            Assert.True(dragon.transform.position.x > 94f);
            Assert.Empty(Exceptions);
        }
    }
}
