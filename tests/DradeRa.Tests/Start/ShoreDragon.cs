using UnityEngine;
using UnityEngine.InputSystem;

namespace DradeRa.Tests.Start
{
    /// <summary>The player's dragon as the gameplay scene holds it, standing on a broad shore, with a gamepad.</summary>
    public static class ShoreDragon
    {
        /// <summary>The player's dragon alone, standing at <paramref name="height"/>.</summary>
        public static WowDragonController Dragon(float height)
        {
            var dragon = new GameObject("Dragon") { tag = "Player" };
            dragon.transform.position = new Vector3(0f, height, 0f);
            dragon.AddComponent<Rigidbody>();
            dragon.AddComponent<CapsuleCollider>().height = 2f;
            return dragon.AddComponent<WowDragonController>();
        }

        /// <summary>The shore's top is at <paramref name="groundTop"/>; it runs 30 ahead of the dragon.</summary>
        public static (WowDragonController dragon, Gamepad pad) Place(float groundTop)
        {
            var shore = new GameObject("Shore").AddComponent<BoxCollider>();
            shore.transform.position = new Vector3(0f, groundTop - 0.5f, 10f);
            shore.size = new Vector3(20f, 1f, 40f);
            WowDragonController controller = Dragon(groundTop + 1f);
            Gamepad pad = InputSystem.AddDevice<Gamepad>();
            PlayerLoopRunner.Step(2);
            return (controller, pad);
        }
    }
}
