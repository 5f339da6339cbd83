/*
 * Puts the dragon on a shore with ShoreDragon.Place and drives it with the gamepad. Its state then
 * changes only through the physics step, by a water trigger or by a projectile hitting a target's
 * collider. Both tests hold an input and step enough frames for the dragon or its fireball to
 * reach the object.
 */
using DradeRa.Missions;
using DradeRa.Tests.Start;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using Xunit;

namespace DradeRa.Tests.PlayerDragon
{
    /// <summary>The dragon meeting the world through the physics step: water triggers and fireball hits.</summary>
    [Collection("Engine")]
    public class DragonWorldTests : PartEngine
    {
        public DragonWorldTests() : base("Player") { }

        [Fact]
        public void ADragonWalkingIntoWaterStartsSwimming()
        {
            // The shore runs on under the water, whose surface is the controller's default water line.
            var water = new GameObject("Water").AddComponent<BoxCollider>();
            water.isTrigger = true;
            water.transform.position = new Vector3(0f, 8f, 8f);
            // The water box spans z 5 to 11 and y 5.75 to 10.25. The dragon starts at y 9, one
            // above the shore top of 8, so it walks straight into the water.
            water.size = new Vector3(20f, 4.5f, 6f);
            var (dragon, pad) = ShoreDragon.Place(8f);
            Assert.False(dragon.IsSwimming);

            InputState.Change(pad.leftStick, new Vector2(0f, 1f));
            PlayerLoopRunner.Step(150);
            Assert.True(dragon.IsSwimming);
            // The z check shows the dragon has walked forward to the water rather than turning to
            // swim where it started.
            Assert.True(dragon.transform.position.z > 4.5f);
        }

        [Fact]
        public void ItsFireballFliesAndLightsAColdFireBowl()
        {
            var bowl = new GameObject("Fire bowl");
            bowl.transform.position = new Vector3(0f, 0.5f, 25f);
            bowl.AddComponent<BoxCollider>().size = new Vector3(3f, 1f, 3f);
            var target = bowl.AddComponent<DragonFireTarget>();
            target.Configure(-1, null, "Cold hearth", null, true);
            var (dragon, pad) = ShoreDragon.Place(0f);
            var fireball = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // The sphere serves as the projectile prefab and is parked 100 below the scene, so it
            // cannot touch the dragon or the bowl.
            fireball.transform.position = Vector3.down * 100f;
            dragon.projectilePrefab = fireball;
            Assert.False(target.IsLit);

            InputState.Change(pad.rightTrigger, 1f);
            // The right trigger is held for 90 frames so the fireball can cover the 25 to the
            // bowl, whose collider spans z 23.5 to 26.5.
            PlayerLoopRunner.Step(90);
            Assert.True(target.IsLit);
        }
    }
}
