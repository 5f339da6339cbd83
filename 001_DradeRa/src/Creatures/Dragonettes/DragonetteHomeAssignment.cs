/*
 * Records which domicile and niche a dragonette belongs to, keeping the niche index within 0–6 and
 * resolving the niche Transform from the domicile.
 */
using UnityEngine;

namespace DradeRa.Creatures.Dragonettes
{
    public sealed class DragonetteHomeAssignment : MonoBehaviour
    {
        [SerializeField] private DragonetteDomicile domicile;
        [SerializeField, Range(0, 6)] private int nicheIndex;
        [SerializeField] private Transform niche;

        public DragonetteDomicile Domicile => domicile;
        public int NicheIndex => nicheIndex;
        public Transform Niche => niche;

        public void Assign(DragonetteDomicile newDomicile, int newNicheIndex)
        {
            domicile = newDomicile;
            nicheIndex = Mathf.Clamp(newNicheIndex, 0, 6);
            // A null domicile clears the niche, while the index is still stored clamped.
            niche = domicile == null ? null : domicile.GetNiche(nicheIndex);
        }

        private void OnValidate()
        {
            nicheIndex = Mathf.Clamp(nicheIndex, 0, 6);
            // With no domicile the previously stored niche is kept rather than cleared.
            if (domicile != null) niche = domicile.GetNiche(nicheIndex);
        }
    }
}
