/*
 * Records whether a niche is occupied and mirrors that on an optional welcome light, which is lit
 * only while occupied; Configure swaps the light and resets the niche to empty.
 */
using UnityEngine;

namespace DradeRa.Creatures.Dragonettes
{
    public sealed class DragonetteNicheVisual : MonoBehaviour
    {
        [SerializeField] private Light welcomeLight;

        public bool IsOccupied { get; private set; }

        public void Configure(Light newWelcomeLight)
        {
            welcomeLight = newWelcomeLight;
            SetOccupied(false);
        }

        public void SetOccupied(bool occupied)
        {
            IsOccupied = occupied;
            if (welcomeLight != null) welcomeLight.enabled = occupied;
        }
    }
}
