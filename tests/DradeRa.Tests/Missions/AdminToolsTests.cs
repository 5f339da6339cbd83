/*
 * Drives the admin tools on a loaded gameplay scene: jumping the player to named places and the
 * age review. StartAdmin registers the tools through their bootstrap, builds the player dragon as
 * the scene loads, steps two frames and returns the Active instance. Jump starts a jump and waits
 * until IsJumping clears. Each test then reads Status and the player's position to see whether the
 * jump landed or was refused.
 */
using DradeRa.Creatures.Dragonettes;
using DradeRa.Testing;
using UnityEngine;
using Xunit;

namespace DradeRa.Tests.Missions
{
    /// <summary>
    /// Serial with the other engine tests that share the player loop.
    /// </summary>
    [Collection("Engine")]
    public class AdminToolsTests : MissionsEngine
    {
        /// <summary>The player's dragon on the gameplay scene's load; the admin tools join it there.</summary>
        static SuperAdminTools StartAdmin(Vector3 start)
        {
            // Registration comes before the scene load so that the tools join the player when it
            // appears.
            RunBootstrap(typeof(SuperAdminTools), "Register");
            LoadGameplayScene(scene =>
            {
                var dragon = Player(start);
                dragon.AddComponent<Rigidbody>();
                dragon.AddComponent<CapsuleCollider>().height = 2f;
                dragon.AddComponent<WowDragonController>();
            });
            PlayerLoopRunner.Step(2);
            return SuperAdminTools.Active;
        }

        static void Jump(SuperAdminTools admin, string destination)
        {
            admin.JumpTo(destination);
            // The jump must finish within 60 frames.
            Assert.True(StepUntil(() => !admin.IsJumping, 60));
        }

        [Fact]
        public void HavenJumpMovesThePlayerOntoSupportedGround()
        {
            var admin = StartAdmin(new Vector3(4f, 30f, -2f));
            Assert.NotNull(admin);
            Assert.NotNull(admin.GetComponent<WowDragonController>());
            // Haven's home is the Bamboohush invitation site, point 0 of the shipped BamboohushSites.
            var ground = new GameObject("Haven ground").AddComponent<BoxCollider>();
            // The box is 1 tall and centred at 11.5, so its top is at 12. With the root sitting 1
            // above the capsule bottom, the expected height is 13.
            ground.transform.position = new Vector3(-381f, 11.5f, -75f);
            ground.transform.localScale = new Vector3(20f, 1f, 20f);

            Jump(admin, "Haven");
            Assert.Equal("At Haven. Resume when ready.", admin.Status);
            // The capsule's bottom sits 1 below the root: set down 1.12 above the ground top, the root settles 1 above it.
            PlayerLoopRunner.Step(30);
            Vector3 landed = admin.transform.position;
            Assert.Equal(13f, landed.y, 2);
            Assert.Equal(-381f, landed.x, 3);
            Assert.Equal(-75f, landed.z, 3);
        }

        [Theory]
        [InlineData("Haven", "No dry supported landing at Haven; player stayed in place.")]
        [InlineData("Pinewatch", "Pinewatch is unavailable.")]
        [InlineData("Cloudfern", "Cloudfern landing is unavailable.")]
        public void AJumpWithoutItsLandingSaysWhyAndLeavesThePlayerInPlace(string destination, string status)
        {
            // No ground is built here, so Haven has no landing. Pinewatch and Cloudfern report
            // that they are unavailable.
            var admin = StartAdmin(new Vector3(1f, 30f, 1f));
            Vector3 before = admin.transform.position;
            Jump(admin, destination);
            Assert.Equal(status, admin.Status);
            // A refused jump leaves the position exactly as it was.
            Assert.Equal(before, admin.transform.position);
        }

        [Fact]
        public void UnknownDestinationsAndAgesWithoutTheMovementPilotChangeNothing()
        {
            var admin = StartAdmin(new Vector3(0f, 30f, 0f));
            string before = admin.Status;
            // An unknown name never starts a jump and leaves Status as it was.
            admin.JumpTo("Atlantis");
            Assert.False(admin.IsJumping);
            Assert.Equal(before, admin.Status);
            // Without the movement pilot the age change is refused, Status explains why, and the
            // stage stays Adolescent.
            Assert.False(admin.SetPlayerAge(DragonetteDevelopmentStage.Young));
            Assert.Equal("Midnight age review is unavailable.", admin.Status);
            Assert.Equal(DragonetteDevelopmentStage.Adolescent, admin.PlayerStage);
        }
    }
}
