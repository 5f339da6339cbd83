/*
 * Passes a dragon fireball hit on the warmer to the linked DragonetteEggHatchingController and
 * returns whether the hit started warming.
 */
using DradeRa.Missions;
using UnityEngine;

namespace DradeRa.Environment
{
    [DisallowMultipleComponent]
    public sealed class DragonetteEggWarmerFireReceiver : MonoBehaviour, IDragonFireReceiver
    {
        [SerializeField] private DragonetteEggHatchingController hatchingController;

        public DragonetteEggHatchingController HatchingController => hatchingController;

        public void Configure(DragonetteEggHatchingController controller)
        {
            hatchingController = controller;
        }

        public bool ReceiveDragonFire()
        {
            // Without a linked controller the hit is refused and a warning is logged.
            if (hatchingController == null)
            {
                Debug.LogWarning("EGG_WARMER_FIRE receiver has no hatching controller.", this);
                return false;
            }
            return hatchingController.ReceiveWarmerFire();
        }
    }
}
