/*
 * Records one of the hearth mission's observation slots, numbered 4 to 6, and lights a warm lamp
 * once that slot is saved. The slot can be recorded only while the "haven-hearth-we-share" mission
 * is accepted and not complete, the player is within range and the project reports its companion
 * requirement met. Pressing the context action and receiving dragon fire both end in
 * TryCompleteLesson, which marks the save, notifies the mission timeline and re-syncs the light.
 * The HUD prompt reads the same conditions to show either a ready or a waiting hint.
 */
using System;
using DradeRa.UI;
using UnityEngine;

namespace DradeRa.Missions
{
    /// <summary>
    /// Turns a placed observation point into a reusable, self-guiding teaching object
    /// whose warm light comes on once the observation has been recorded.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class HavenHearthWarmthLesson : MonoBehaviour, IGameplayHudSource, IDragonFireReceiver
    {
        /// <summary>
        /// Selects the save slot this point marks; Configure clamps to the same 4 to 6 range, so an
        /// index of 9 becomes 6.
        /// </summary>
        [SerializeField, Range(4, 6)]
        private int observationIndex = 4;
        [SerializeField] private string lessonName = "Sheltered warmth";
        [SerializeField, TextArea] private string lesson = "A low ring protects warmth from the wind.";
        [SerializeField, Min(1f)] private float interactionDistance = 5.5f;
        [SerializeField] private HavenHearthProject project;
        [SerializeField] private Light feedbackLight;
        /// <summary>
        /// Cached by tag and searched for again every frame while null, so a late-spawned player is
        /// still found.
        /// </summary>
        private Transform player;

        public int ObservationIndex => observationIndex;
        public string LessonName => lessonName;
        public Light FeedbackLight => feedbackLight;

        /// <summary>
        /// Unlike AssignFeedbackLight, this does not refresh the light, so a changed index shows on
        /// the lamp only after the next RefreshPresentation call.
        /// </summary>
        public void Configure(HavenHearthProject hearthProject, int index, string title, string detail)
        {
            project = hearthProject;
            observationIndex = Mathf.Clamp(index, 4, 6);
            lessonName = title;
            lesson = detail;
        }

        /// <summary>
        /// A null light is accepted; styling and refresh both skip it.
        /// </summary>
        public void AssignFeedbackLight(Light light)
        {
            feedbackLight = light;
            ConfigureFeedbackLight();
            RefreshPresentation();
        }

        private void Awake()
        {
            FindPlayer();
            ResolveFeedbackLight();
            RefreshPresentation();
        }

        private void Update()
        {
            if (player == null)
            {
                FindPlayer();
            }

            // The HUD claim is tried last, so this component takes the context action only when an
            // observation would actually be attempted.
            if (DradeRaControls.ContextActionPressed && CanObserve() &&
                DradeRaplayHud.TryClaimContextAction(this))
            {
                TryCompleteLesson();
            }
        }

        /// <summary>
        /// Dragon fire skips the context-action claim but passes through the same CanObserve checks
        /// and reports whether the observation counted.
        /// </summary>
        public bool ReceiveDragonFire()
        {
            return TryCompleteLesson();
        }

        private bool TryCompleteLesson()
        {
            // The timeline is notified only when the save accepts the mark.
            if (!CanObserve() || !DradeRaSave.MarkHearthObservation(observationIndex))
            {
                return false;
            }

            MissionTimelineController.NotifyHearthProgress();
            RefreshPresentation();
            return true;
        }

        private void ResolveFeedbackLight()
        {
            // A designer can place a more beautiful local lamp as a child. Without one,
            // the component still creates a gentle, non-textured visual acknowledgement.
            if (feedbackLight == null)
            {
                feedbackLight = GetComponentInChildren<Light>(true);
            }

            // With no assigned or child light, a lamp is created 0.65 units above the point so
            // saved progress still has a visible cue.
            if (feedbackLight == null)
            {
                var lamp = new GameObject("Safe Warmth Lesson Light");
                lamp.transform.SetParent(transform, false);
                lamp.transform.localPosition = new Vector3(0f, 0.65f, 0f);
                feedbackLight = lamp.AddComponent<Light>();
            }

            ConfigureFeedbackLight();
        }

        private void ConfigureFeedbackLight()
        {
            if (feedbackLight == null)
            {
                return;
            }

            feedbackLight.type = LightType.Point;
            feedbackLight.color = new Color(1f, 0.35f, 0.09f);
            // Max keeps brighter designer values: a child light at intensity 2 and range 10
            // becomes 4.5 and 22, while one at intensity 8 stays at 8.
            feedbackLight.intensity = Mathf.Max(feedbackLight.intensity, 4.5f);
            feedbackLight.range = Mathf.Max(feedbackLight.range, 22f);
            feedbackLight.shadows = LightShadows.None;
        }

        private void RefreshPresentation()
        {
            if (feedbackLight != null)
            {
                feedbackLight.enabled = DradeRaSave.HasHearthObservation(observationIndex);
            }
        }

        private bool IsLessonAvailable =>
            !DradeRaSave.HasHearthObservation(observationIndex) && MissionTimelineController.IsAccepted("haven-hearth-we-share") &&
            !MissionTimelineController.IsComplete("haven-hearth-we-share");

        private bool CanObserve()
        {
            return player != null && IsLessonAvailable && project != null && project.HasRequiredCompanion(3) &&
                   PlanarDistance(player.position, transform.position) <= interactionDistance;
        }

        private void FindPlayer()
        {
            var playerObject = GameObject.FindGameObjectWithTag("Player");
            player = playerObject == null ? null : playerObject.transform;
        }

        public bool TryGetHudPrompt(out GameplayHudPrompt prompt)
        {
            prompt = default;
            // The prompt reaches half a unit past the interaction range, so with the default 5.5 a
            // player between 5.5 and 6.0 sees the waiting text and an empty action label.
            if (player == null || !IsLessonAvailable || PlanarDistance(player.position, transform.position) > interactionDistance + 0.5f)
            {
                return false;
            }

            bool ready = CanObserve();
            prompt = new GameplayHudPrompt(
                lessonName,
                lesson,
                ready ? DradeRaControls.ContextActionLabel + " / Fire" : string.Empty,
                ready ? "Study or kindle with Fern" : "Invite Fern first",
                109,
                new Color(1f, 0.62f, 0.3f));
            return true;
        }

        private static float PlanarDistance(Vector3 a, Vector3 b)
        {
            // Height is ignored: points (0,10,0) and (3,0,4) are 5 apart.
            return Vector2.Distance(new Vector2(a.x, a.z), new Vector2(b.x, b.z));
        }
    }
}
