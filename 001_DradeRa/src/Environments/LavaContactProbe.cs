/*
 * Latches Touched to true when a collision with the Target collider begins or continues; nothing
 * here resets it.
 */
using UnityEngine;

namespace DradeRa.Environments
{
    internal sealed class LavaContactProbe : MonoBehaviour
    {
        public Collider Target;
        public bool Touched;

        private void OnCollisionEnter(Collision collision)
        {
            if (collision.collider == Target) Touched = true;
        }

        private void OnCollisionStay(Collision collision)
        {
            if (collision.collider == Target) Touched = true;
        }
    }
}
