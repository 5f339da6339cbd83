/*
 * Shows the nest, whole-egg and cracked-shell objects that match a DragonetteEggStage. SetStage
 * and Configure store their input and reapply it. Awake reapplies the serialized stage, and
 * OnValidate does the same after inspector edits in the editor.
 */
using UnityEngine;

namespace DradeRa.Environment
{
    public enum DragonetteEggStage
    {
        NestOnly,
        Whole,
        Cracked,
        Hatched
    }

    public sealed class DragonetteEggVisualState : MonoBehaviour
    {
        [SerializeField] private DragonetteEggStage stage = DragonetteEggStage.Whole;
        [SerializeField] private GameObject nestVisual;
        [SerializeField] private GameObject wholeEggVisual;
        [SerializeField] private GameObject crackedEggVisual;

        public DragonetteEggStage Stage => stage;
        public GameObject NestVisual => nestVisual;
        public GameObject WholeEggVisual => wholeEggVisual;
        public GameObject CrackedEggVisual => crackedEggVisual;

        public void Configure(GameObject nest, GameObject wholeEgg, GameObject crackedEgg)
        {
            nestVisual = nest;
            wholeEggVisual = wholeEgg;
            crackedEggVisual = crackedEgg;
            ApplyStage();
        }

        public void SetStage(DragonetteEggStage nextStage)
        {
            stage = nextStage;
            ApplyStage();
        }

        private void Awake()
        {
            ApplyStage();
        }

        private void OnValidate()
        {
            ApplyStage();
        }

        private void ApplyStage()
        {
            // The nest stays active in every stage. The whole egg shows only in Whole and the
            // cracked shell in Cracked and Hatched, so NestOnly hides both egg objects.
            if (nestVisual != null) nestVisual.SetActive(true);
            if (wholeEggVisual != null) wholeEggVisual.SetActive(stage == DragonetteEggStage.Whole);
            if (crackedEggVisual != null) crackedEggVisual.SetActive(stage == DragonetteEggStage.Cracked || stage == DragonetteEggStage.Hatched);
        }
    }
}
