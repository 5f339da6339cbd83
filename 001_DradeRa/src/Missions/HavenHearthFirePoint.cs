/*
 * A hearth bowl that dragon fire lights during one stage of the hearth project. Its lit state
 * lives in the saved observation for its index. The unlit and lit visuals are recomputed from the
 * active stage and the save on Configure, on Awake, every frame and right after a fire hit. A hit
 * is passed to the project, which returns whether it counts, and the HUD prompt shows either the
 * aiming hint or the project's blocking reason.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace DradeRa.Missions
{
    [DisallowMultipleComponent]
    public sealed class HavenHearthFirePoint : MonoBehaviour, IDragonFireReceiver, DradeRa.UI.IGameplayHudSource
    {
        [SerializeField] private HavenHearthProject project;
        [SerializeField] private int stage;
        [SerializeField] private int observationIndex;
        [SerializeField] private string displayName = "Prepared hearth bowl";
        [SerializeField] private GameObject unlitVisual;
        [SerializeField] private GameObject litVisual;
        private Transform player;

        public int Stage
        {
            get { return stage; }
        }

        public int ObservationIndex
        {
            get { return observationIndex; }
        }

        public string DisplayName
        {
            get { return displayName; }
        }

        public void Configure(HavenHearthProject hearthProject, int projectStage, int observation, string title,
            GameObject unlit, GameObject lit)
        {
            project = hearthProject;
            // Clamps the stage to 1..3 and the observation to 0..7, then refreshes at once so the
            // visuals match before the next frame.
            stage = Mathf.Clamp(projectStage, 1, 3);
            observationIndex = Mathf.Clamp(observation, 0, 7);
            displayName = title;
            unlitVisual = unlit;
            litVisual = lit;
            RefreshVisuals();
        }

        private void Awake()
        {
            var playerObject = GameObject.FindGameObjectWithTag("Player");
            player = playerObject == null ? null : playerObject.transform;
            RefreshVisuals();
        }

        private void Update()
        {
            if (player == null)
            {
                var playerObject = GameObject.FindGameObjectWithTag("Player");
                player = playerObject == null ? null : playerObject.transform;
            }

            RefreshVisuals();
        }

        public bool ReceiveDragonFire()
        {
            // Returns the project's result, or false when no project is set; the refresh right
            // after lets a successful hit show as lit in the same frame.
            var lit = project != null && project.ReceiveFire(stage, observationIndex);
            RefreshVisuals();
            return lit;
        }

        private void RefreshVisuals()
        {
            // Outside its stage both visuals are hidden; within it exactly one shows, chosen by
            // the saved observation.
            var active = project != null && project.ActiveStage == stage;
            var lit = DradeRaSave.HasHearthObservation(observationIndex);
            if (unlitVisual != null)
            {
                unlitVisual.SetActive(active && !lit);
            }

            if (litVisual != null)
            {
                litVisual.SetActive(active && lit);
            }
        }

        public bool TryGetHudPrompt(out DradeRa.UI.GameplayHudPrompt prompt)
        {
            prompt = default;
            // Uses a fixed 8-unit range rather than a field, and the prompt disappears once the
            // observation is saved.
            if (project == null || project.ActiveStage != stage || DradeRaSave.HasHearthObservation(observationIndex) ||
                player == null || Vector3.Distance(player.position, transform.position) > 8f)
            {
                return false;
            }

            // When the point is not ready, the project supplies the blocking text shown under
            // "Prepare first".
            var ready = project.CanReceiveFire(stage, observationIndex, out var blocked);
            prompt = ready
                ? new DradeRa.UI.GameplayHudPrompt(displayName, "Aim at this marker; the travelling fireball must strike it", "Fire", "Light", 113,
                    new Color(1f, 0.62f, 0.24f))
                : new DradeRa.UI.GameplayHudPrompt(displayName, blocked, string.Empty, "Prepare first", 109,
                    new Color(0.72f, 0.9f, 1f));
            return true;
        }
    }
}
