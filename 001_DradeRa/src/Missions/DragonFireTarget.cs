/*
 * Turns a fire bowl or hearth into a lit objective when dragon fire reaches it. ReceiveDragonFire
 * records either the shared cold-hearth flag or a canonical activity in DradeRaSave and notifies
 * the timeline. The lit state is always re-read from the save, and Update re-syncs the unlit and
 * lit visuals every frame. TryGetHudPrompt shows an aiming hint within 8 units while the target
 * still needs lighting.
 */
using DradeRa.UI;
using UnityEngine;

namespace DradeRa.Missions
{
    [DisallowMultipleComponent]
    public sealed class DragonFireTarget : MonoBehaviour, IGameplayHudSource, IDragonFireReceiver
    {
        /// <summary>
        /// A negative id records no activity, so such a target can only become lit as a cold
        /// hearth. Configure does not clamp this value.
        /// </summary>
        [SerializeField] private int activityId = -1;
        [SerializeField] private string requiredMissionId;
        [SerializeField] private string displayName = "Safe fire bowl";
        [SerializeField, TextArea] private string purpose = "Light this with a careful fireball";
        [SerializeField] private bool isColdHearth;
        [SerializeField] private GameObject unlitVisual;
        [SerializeField] private GameObject litVisual;
        private Transform player;

        public int ActivityId => activityId;
        public string DisplayName => displayName;
        /// <summary>
        /// Every target configured as a cold hearth reads the same saved flag, so lighting one
        /// shows all of them as lit.
        /// </summary>
        public bool IsLit => isColdHearth ? DradeRaSave.IsColdHearthLit : activityId >= 0 && DradeRaSave.HasCanonicalActivity(activityId);
        public bool IsMissionAvailable => IsMissionActive;
        public Transform ObjectiveTarget => unlitVisual != null && unlitVisual.activeInHierarchy
            ? unlitVisual.transform
            : litVisual != null && litVisual.activeInHierarchy ? litVisual.transform : unlitVisual != null ? unlitVisual.transform : transform;
        /// <summary>
        /// Cold hearths ignore mission state and are always available.
        /// </summary>
        private bool IsMissionActive => isColdHearth || string.IsNullOrWhiteSpace(requiredMissionId) ||
                                        MissionTimelineController.IsAccepted(requiredMissionId) && !MissionTimelineController.IsComplete(requiredMissionId);

        public void Configure(int id, string missionId, string title, string reason, bool coldHearth,
            GameObject unlit = null, GameObject lit = null)
        {
            activityId = id;
            requiredMissionId = missionId ?? string.Empty;
            displayName = string.IsNullOrWhiteSpace(title) ? "Safe fire bowl" : title;
            purpose = string.IsNullOrWhiteSpace(reason) ? "Light this with a careful fireball" : reason;
            isColdHearth = coldHearth;
            unlitVisual = unlit;
            litVisual = lit;
            RefreshVisuals();
        }

        private void Awake()
        {
            GameObject playerObject = GameObject.FindGameObjectWithTag("Player");
            player = playerObject == null ? null : playerObject.transform;
            RefreshVisuals();
        }

        private void Update()
        {
            if (player == null)
            {
                GameObject playerObject = GameObject.FindGameObjectWithTag("Player");
                player = playerObject == null ? null : playerObject.transform;
            }
            RefreshVisuals();
        }

        /// <summary>
        /// Returns false when the target is already lit or its mission is inactive, so repeated
        /// hits have no effect. A non-hearth target with a negative id still logs and returns true
        /// but records nothing.
        /// </summary>
        public bool ReceiveDragonFire()
        {
            if (IsLit || !IsMissionActive) return false;
            if (isColdHearth)
            {
                DradeRaSave.MarkColdHearthLit();
                MissionTimelineController.NotifyColdHearthLit();
            }
            else if (activityId >= 0)
            {
                DradeRaSave.MarkCanonicalActivity(activityId);
                RosieGlimmerHatchlingArc.NotifyBranchActivityCompleted(activityId, transform);
                MissionTimelineController.NotifyCanonicalActivityProgress(activityId);
            }
            RefreshVisuals();
            Debug.Log($"DRAGON_FIRE_TARGET lit='{displayName}' activity={activityId} coldHearth={isColdHearth}.", this);
            return true;
        }

        private void RefreshVisuals()
        {
            if (unlitVisual != null) unlitVisual.SetActive(!IsLit && IsMissionActive);
            if (litVisual != null) litVisual.SetActive(IsLit);
        }

        public bool TryGetHudPrompt(out GameplayHudPrompt prompt)
        {
            // The fixed 8-unit range applies to the prompt only. ReceiveDragonFire itself checks
            // no distance.
            if (IsLit || !IsMissionActive || player == null || Vector3.Distance(player.position, transform.position) > 8f) { prompt = default; return false; }
            prompt = new GameplayHudPrompt(displayName, purpose, "Fire", "Aim at the glowing bowl", 92, new Color(1.00f, 0.62f, 0.25f));
            return true;
        }
    }
}
