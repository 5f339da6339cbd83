/*
 * Two authored assets for gift display: one maps each gift design and display piece to its prefab,
 * and one lists local support points for the treasure niches, with a check of their shape.
 */
using UnityEngine;

namespace DradeRa.Community
{
    public sealed class HavenGiftArtProfile : ScriptableObject
    {
        [SerializeField] GameObject displayShelf, chimeDisplayStand, shell, driftwood;
        [SerializeField] GameObject shellChime, flowerKeepsake, warmStone, carvedOrnament, stonePath;
        public GameObject DisplayShelf => displayShelf;
        public GameObject ChimeDisplayStand => chimeDisplayStand;
        public GameObject Shell => shell;
        public GameObject Driftwood => driftwood;
        /// <summary>
        /// Any design outside the five listed yields null.
        /// </summary>
        public GameObject Gift(HavenGiftDesign design) =>
            design == HavenGiftDesign.ShellChime ? shellChime : design == HavenGiftDesign.FlowerKeepsake ? flowerKeepsake :
            design == HavenGiftDesign.WarmStone ? warmStone : design == HavenGiftDesign.CarvedOrnament ? carvedOrnament :
            design == HavenGiftDesign.StonePath ? stonePath : null;
    }
    public sealed class HavenGiftDisplaySites : ScriptableObject
    {
        [SerializeField] Vector3[] nicheLocalSupports = new Vector3[0];
        /// <summary>
        /// Valid only with exactly TreasuredGiftCount finite points, y from -1.2 to 0.4, and
        /// horizontal radius from 0.5 to 2.4; for example, (1, 0, 1) has radius about 1.41 and
        /// passes.
        /// </summary>
        public bool IsValid => nicheLocalSupports != null && nicheLocalSupports.Length == HavenTreasureInventory.TreasuredGiftCount
            && System.Array.TrueForAll(nicheLocalSupports, p => !float.IsNaN(p.x) && !float.IsNaN(p.y) && !float.IsNaN(p.z)
                && !float.IsInfinity(p.x) && !float.IsInfinity(p.y) && !float.IsInfinity(p.z)
                && p.y >= -1.2f && p.y <= .4f
                && new Vector2(p.x, p.z).magnitude >= .5f && new Vector2(p.x, p.z).magnitude <= 2.4f);
        /// <summary>
        /// The index is not checked here beyond the array's own bounds.
        /// </summary>
        public Vector3 Support(int niche) => nicheLocalSupports[niche];
    }
}
