/*
 * Checks that gamepad and keyboard input reach the dragon controller. The input must show up in
 * the rigidbody's velocity and in the controller's flying and ground flags. Each test starts from
 * the reset "Player" scope given by PartEngine, builds its scene from bare objects, adds an input
 * device, and then steps the player loop so that each input change acts in the frames that follow.
 */
using DradeRa.Tests.Start;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;
using Xunit;

namespace DradeRa.Tests.PlayerDragon
{
    [Collection("Engine")]
    public class DragonInputTests : PartEngine
    {
        public DragonInputTests() : base("Player") { }

        /// <summary>
        /// Adds a 100-by-100 slab, 1 thick, whose top face lies at top: it is centred at top - 0.5,
        /// so Ground(20) spans y 19 to 20.
        /// </summary>
        static void Ground(float top)
        {
            var ground = new GameObject("Ground");
            ground.transform.position = new Vector3(0f, top - 0.5f, 0f);
            ground.AddComponent<BoxCollider>().size = new Vector3(100f, 1f, 100f);
        }

        [Fact]
        public void AGamepadStickPushedForwardDrivesTheDragonForward()
        {
            var body = ShoreDragon.Dragon(5f).GetComponent<Rigidbody>();
            Gamepad pad = InputSystem.AddDevice<Gamepad>();
            // Two frames with the stick at rest must leave the forward speed at exactly 0, so
            // there is no drift before any input.
            PlayerLoopRunner.Step(2);
            Assert.Equal(0f, body.linearVelocity.z);

            InputState.Change(pad.leftStick, new Vector2(0f, 1f));
            PlayerLoopRunner.Step(60);
            Vector3 velocity = body.linearVelocity;
            Assert.True(velocity.z > 1f, "forward speed " + velocity.z);
            // After 60 frames of full forward stick, the speed is above 1 on z and stays 0 on x to
            // three decimals, so the dragon moves straight ahead.
            Assert.Equal(0f, velocity.x, 3);
        }

        [Fact]
        public void AFlyingDragonHoldingDescendLandsOnTheGroundBelow()
        {
            // High above the default water line, so the dragon may take off.
            Ground(20f);
            // A dragon 2 tall centred at 21.2 has its bottom at 20.2, just above the ground top of
            // 20.
            WowDragonController controller = ShoreDragon.Dragon(21.2f);
            Gamepad pad = InputSystem.AddDevice<Gamepad>();
            PlayerLoopRunner.Step(2);

            // North is pressed for two frames and then released, which makes the dragon take off;
            // South held for 60 frames then brings it down and lands it.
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

        [Fact]
        public void OnAKeyboardWWalksTheDragonForwardAndSpaceJumps()
        {
            Ground(0f);
            WowDragonController controller = ShoreDragon.Dragon(1.2f);
            var body = controller.GetComponent<Rigidbody>();
            Keyboard keyboard = InputSystem.AddDevice<Keyboard>();
            // W is pressed with no settling frames first, and 60 frames of walking must leave the
            // dragon moving forward and still on the ground.
            InputState.Change(keyboard.wKey, 1f);
            PlayerLoopRunner.Step(60);
            Assert.True(body.linearVelocity.z > 1f, "forward speed " + body.linearVelocity.z);
            Assert.True(controller.IsOnGround);

            InputState.Change(keyboard.TryGetChildControl<KeyControl>("space"), 1f);
            // A single frame after space is pressed, the dragon has left the ground and is rising
            // at more than 1.
            PlayerLoopRunner.Step(1);
            Assert.False(controller.IsOnGround);
            Assert.True(body.linearVelocity.y > 1f, "upward speed " + body.linearVelocity.y);
        }
    }
}
