using UnityEngine;

namespace DradeRa.Water
{
    /// <summary>
    /// Marks a character that interacts with water. ShippingOceanBootstrap adds one to the player
    /// dragon and to every companion; companions are set to be cleansed by the water.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class CharacterWaterInteractor : MonoBehaviour
    {
        [SerializeField] private bool cleansing;

        public void ConfigureForCompanion(bool cleansing)
        {
            this.cleansing = cleansing;
        }
    }
}
