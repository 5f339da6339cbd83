/*
 * Holds a dragonette's name, temperament, roaming settings and palette, and wires up its night
 * glow. Awake makes sure a DragonNightGlow component exists and that a child named "Dragon Night
 * Glow" carries a Light, creating the child 0.8 units up if it is missing. It then hands the light
 * and palette to the glow.
 */
using DradeRa.Atmosphere;
using UnityEngine;

namespace DradeRa.Creatures.Dragonettes
{
    public sealed class DragonetteIdentity : MonoBehaviour
    {
        [SerializeField] private string displayName = "Dragonette";
        [SerializeField] private DragonetteTemperament temperament;
        [SerializeField, Range(1.5f, 8f)] private float residentRoamRadius = 3.5f;
        [SerializeField, Range(0.2f, 3f)] private float residentMoveSpeed = 0.8f;
        [SerializeField] private DragonettePalette palette;

        public string DisplayName => displayName;
        public DragonetteTemperament Temperament => temperament;
        public float ResidentRoamRadius => residentRoamRadius;
        public float ResidentMoveSpeed => residentMoveSpeed;
        public DragonettePalette Palette => palette;

        public void Configure(string newDisplayName, DragonetteTemperament newTemperament,
            float roamRadius, float moveSpeed)
        {
            // A blank name falls back to "Dragonette", and both numbers are clamped to the same
            // ranges as their inspector sliders.
            displayName = string.IsNullOrWhiteSpace(newDisplayName) ? "Dragonette" : newDisplayName;
            temperament = newTemperament;
            residentRoamRadius = Mathf.Clamp(roamRadius, 1.5f, 8f);
            residentMoveSpeed = Mathf.Clamp(moveSpeed, 0.2f, 3f);
        }

        public void SetPalette(DragonettePalette newPalette)
        {
            // The palette is stored even when no DragonNightGlow exists yet. Awake passes it on
            // later.
            palette = newPalette;
            DragonNightGlow glow = GetComponent<DragonNightGlow>();
            glow?.SetPalette(palette);
        }

        private void Awake()
        {
            DragonNightGlow glow = GetComponent<DragonNightGlow>();
            if (glow == null) glow = gameObject.AddComponent<DragonNightGlow>();
            // Looks up an existing direct child by exact name first, so a repeated Awake or a
            // prebuilt child is reused rather than duplicated.
            Transform lightTransform = transform.Find("Dragon Night Glow");
            if (lightTransform == null)
            {
                GameObject child = new GameObject("Dragon Night Glow");
                child.transform.SetParent(transform, false);
                child.transform.localPosition = Vector3.up * 0.8f;
                lightTransform = child.transform;
            }
            Light glowLight = lightTransform.GetComponent<Light>();
            if (glowLight == null) glowLight = lightTransform.gameObject.AddComponent<Light>();
            glow.Configure(null, glowLight, palette);
        }
    }
}
