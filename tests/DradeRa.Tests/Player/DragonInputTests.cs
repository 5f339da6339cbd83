using System;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using Xunit;

namespace DradeRa.Tests.PlayerDragon
{
    [Collection("Engine")]
    public class DragonInputTests : IDisposable
    {
        public DragonInputTests()
        {
            string folder = Path.Combine(Path.GetTempPath(), "dradera-input-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            System.Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", folder);
            PlayerLoopRunner.Reset();
        }

        public void Dispose() => PlayerLoopRunner.Reset();

        [Fact]
        public void AGamepadStickPushedForwardDrivesTheDragonForward()
        {
            var dragon = new GameObject("Dragon") { tag = "Player" };
            dragon.transform.position = new Vector3(0f, 5f, 0f);
            dragon.AddComponent<Rigidbody>();
            dragon.AddComponent<CapsuleCollider>().height = 2f;
            dragon.AddComponent<WowDragonController>();
            Gamepad pad = InputSystem.AddDevice<Gamepad>();
            var body = dragon.GetComponent<Rigidbody>();
            PlayerLoopRunner.Step(2);
            Assert.Equal(0f, body.linearVelocity.z);

            InputState.Change(pad.leftStick, new Vector2(0f, 1f));
            PlayerLoopRunner.Step(60);
            Vector3 velocity = body.linearVelocity;
            Assert.True(velocity.z > 1f, "forward speed " + velocity.z);
            Assert.Equal(0f, velocity.x, 3);
        }

        [Fact]
        public void AFlyingDragonHoldingDescendLandsOnTheGroundBelow()
        {
            // High above the default water line, so the dragon may take off.
            var ground = new GameObject("Ground");
            ground.transform.position = new Vector3(0f, 19.5f, 0f);
            ground.AddComponent<BoxCollider>().size = new Vector3(10f, 1f, 10f);
            var dragon = new GameObject("Dragon") { tag = "Player" };
            dragon.transform.position = new Vector3(0f, 21.2f, 0f);
            dragon.AddComponent<Rigidbody>();
            dragon.AddComponent<CapsuleCollider>().height = 2f;
            var controller = dragon.AddComponent<WowDragonController>();
            Gamepad pad = InputSystem.AddDevice<Gamepad>();
            PlayerLoopRunner.Step(2);

            InputState.Change(pad.buttonNorth, 1f);
            PlayerLoopRunner.Step(2);
            InputState.Change(pad.buttonNorth, 0f);
            PlayerLoopRunner.Step(2);
            Assert.True(controller.IsFlying);
            Assert.False(controller.IsOnGround);

            InputState.Change(pad.buttonSouth, 1f);
            PlayerLoopRunner.Step(60);
            Assert.False(controller.IsFlying);
            Assert.True(controller.IsOnGround);
        }
    }
}
