using UnityEngine;

namespace DradeRa.Community.SeedCrafting
{
    /// <summary>
    /// The seed crafting island placed in a scene: it names the journey expedition it holds,
    /// which the journey party review reads back and compares.
    /// </summary>
    public sealed class SeedCraftingIsland : MonoBehaviour
    {
        [SerializeField] private string journeyExpedition = string.Empty;

        public void ReadJourneyExpedition(out string expedition)
        {
            expedition = journeyExpedition;
        }
    }
}
