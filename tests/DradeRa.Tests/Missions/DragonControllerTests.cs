/*
 * Checks a physics-backed dragon controller's flight, touch-stick steering and fireballs by
 * building a player with a rigidbody, a 2 m capsule and the controller, then stepping the engine
 * frame by frame. The stick is fed by writing the touch layer's private field. The static
 * FantasyTouchControls.Preview switch decides whether that stick is read. The last theory checks
 * the fireball arc maths for each dragonette stage with no scene objects.
 */
using System.Reflection;
using DradeRa.Combat;
using DradeRa.Creatures.Dragonettes;
using DradeRa.InputControls;
using UnityEngine;
using Xunit;

namespace DradeRa.Tests.Missions
{
    [Collection("Engine")]
    public class DragonControllerTests : MissionsEngine
    {
        /// <summary>
        /// The rigidbody and capsule go on before the controller so it finds them when it wakes;
        /// the two steps let its start-up and first physics frame run before any reads.
        /// </summary>
        static WowDragonController Dragon(Vector3 at)
        {
            var dragon = Player(at);
            dragon.AddComponent<Rigidbody>();
            dragon.AddComponent<CapsuleCollider>().height = 2f;
            var controller = dragon.AddComponent<WowDragonController>();
            PlayerLoopRunner.Step(2);
            return controller;
        }

        /// <summary>The touch layer's move pad, which the controller reads as its stick.</summary>
        static void TouchStick(Vector2 value)
        {
            var touch = Object.FindFirstObjectByType<FantasyTouchControls>();
            // Reflection sets the stick value directly, so no input device is involved.
            typeof(FantasyTouchControls).GetField("movement", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(touch, value);
        }

        [Fact]
        public void TouchStickDrivesTheDragonForwardAlongItsFacingWhileGravityPullsItDown()
        {
            var exceptions = new System.Collections.Generic.List<string>();
            Application.logMessageReceived += (message, stack, type) => { if (type == LogType.Exception) exceptions.Add(message); };
            FantasyTouchControls.Preview = true;
            try
            {
                var dragon = Dragon(new Vector3(0f, 5f, 0f));
                var body = dragon.GetComponent<Rigidbody>();
                Assert.NotNull(dragon.GetComponent<FantasyTouchControls>());
                // Before any stick input there is no horizontal speed; the vertical part is
                // dropped because gravity may already act.
                Assert.Equal(Vector3.zero, new Vector3(body.linearVelocity.x, 0f, body.linearVelocity.z));

                TouchStick(Vector2.up);
                PlayerLoopRunner.Step(60);
                Vector3 velocity = body.linearVelocity;
                Assert.True(dragon.CurrentTargetSpeed > 0f);
                Assert.True(velocity.z > 1f, "forward speed " + velocity.z);
                // A new object faces +z with no rotation, so a straight-up stick leaves x at zero
                // to three decimals.
                Assert.Equal(0f, velocity.x, 3);
                // Airborne, the controller's own gravity builds a fall.
                Assert.True(velocity.y < -1f, "fall speed " + velocity.y);
                Assert.False(dragon.IsOnGround);
                Assert.Empty(exceptions);
            }
            finally
            {
                // Preview is static, so it is reset even when an assert throws; otherwise it would
                // carry into the next test in the Engine collection.
                FantasyTouchControls.Preview = false;
            }
        }

        [Fact]
        public void TouchStickSidewaysTurnsTheBody()
        {
            FantasyTouchControls.Preview = true;
            try
            {
                var dragon = Dragon(new Vector3(0f, 5f, 0f));
                TouchStick(Vector2.right);
                PlayerLoopRunner.Step(30);
                float yaw = dragon.transform.eulerAngles.y;
                // Euler yaw reads 0 to 360, so a right turn lands between 1 and 180 degrees, while
                // a left turn would read near 360 and fail.
                Assert.InRange(yaw, 1f, 180f);
            }
            finally
            {
                FantasyTouchControls.Preview = false;
            }
        }

        [Fact]
        public void WithoutTheTouchLayerShownTheStickIsIgnored()
        {
            var dragon = Dragon(new Vector3(0f, 5f, 0f));
            TouchStick(Vector2.up);
            PlayerLoopRunner.Step(30);
            var velocity = dragon.GetComponent<Rigidbody>().linearVelocity;
            Assert.Equal(0f, velocity.z, 3);
        }

        [Fact]
        public void AFireballNeedsItsPrefabAndCarriesItsOwnerAndLifetime()
        {
            var dragon = Dragon(new Vector3(0f, 5f, 0f));
            Assert.Null(dragon.LaunchFireball());
            var prefab = new GameObject("Fireball");
            prefab.AddComponent<SphereCollider>();
            dragon.projectilePrefab = prefab;
            DragonThrownProjectile fireball = dragon.LaunchFireball();
            Assert.NotNull(fireball);
            Assert.Same(dragon.transform, fireball.Owner);
            Assert.Equal(dragon.fireballLifetime, fireball.lifetime);
            Assert.True(fireball.GetComponent<Rigidbody>().linearVelocity.z > 0f);
            // Steps past the lifetime at 60 steps per second plus five spare frames; for a 2 s
            // lifetime that is 120 + 5 = 125 steps.
            PlayerLoopRunner.Step(Mathf.CeilToInt(dragon.fireballLifetime * 60f) + 5);
            // Unity's overloaded == reports a destroyed object as null, which a plain reference
            // null check would not.
            Assert.True(fireball == null);
        }

        [Theory]
        [InlineData(DragonetteDevelopmentStage.Newborn, 7f)]
        [InlineData(DragonetteDevelopmentStage.Hatchling, 11f)]
        [InlineData(DragonetteDevelopmentStage.Young, 16f)]
        [InlineData(DragonetteDevelopmentStage.Adolescent, 21f)]
        [InlineData(DragonetteDevelopmentStage.Adult, 25f)]
        public void AFireballLandsAtItsStageRange(DragonetteDevelopmentStage stage, float range)
        {
            Assert.Equal(range, DragonFireballArc.Range(stage));
            const float height = 1f, offset = 1.1f;
            Vector3 velocity = DragonFireballArc.Velocity(Vector3.forward, range, height, offset);
            // The 10 degree shot falls the given height by the time it covers the range less the muzzle offset.
            float horizontal = range - offset, g = -Physics.gravity.y;
            // For the Newborn row, horizontal is 7 - 1.1 = 5.9 m; dividing by the launch's forward
            // speed gives the flight time, and that time gives the height lost under gravity g.
            float time = horizontal / velocity.z;
            float drop = velocity.y * time - 0.5f * g * time * time;
            Assert.Equal(-height, drop, 3);
            Assert.Equal(10f, Mathf.Atan2(velocity.y, velocity.z) * Mathf.Rad2Deg, 3);
        }
    }
}
