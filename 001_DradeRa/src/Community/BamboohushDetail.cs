/*
 * Registers one scene-wide Active instance and, each frame, shows the crossing debris unless the
 * current occasion state reports the Bamboohush corridor open. A missing controller, state or
 * record counts as closed.
 */
using UnityEngine;

namespace DradeRa.Community
{
    public sealed class BamboohushDetail : MonoBehaviour
    {
        [SerializeField] private BamboohushPandaMotion panda;
        [SerializeField] private GameObject crossingDebris;
        [SerializeField] private Collider ground;
        public static BamboohushDetail Active { get; private set; }
        public BamboohushPandaMotion Panda => panda;
        public Collider Ground => ground;

        private void Awake()
        {
            // A second instance logs an error and disables itself, leaving the first one
            // registered.
            if (Active && Active != this) { Debug.LogError("Duplicate Bamboohush detail", this); enabled = false; return; }
            Active = this;
        }

        private void Update()
        {
            var bamboo = HavenOccasionController.Active?.State?.Bamboohush;
            if (crossingDebris) crossingDebris.SetActive(bamboo?.CorridorOpen != true);
        }

        private void OnDestroy() { if (Active == this) Active = null; }
    }
}
