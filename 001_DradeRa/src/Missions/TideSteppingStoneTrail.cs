/*
 * Tracks a player walking an ordered row of stepping stones, lighting only the next stone's glow.
 * When the last stone is reached, it completes the linked mission activity. Update and the HUD
 * prompt share one gate: an activity is set and not done, stones exist, and "gale-young-friends"
 * is accepted. The player is found by the "Player" tag and looked up again while missing.
 */
using DradeRa.UI;
using UnityEngine;

namespace DradeRa.Missions
{
    [DisallowMultipleComponent]
    public sealed class TideSteppingStoneTrail : MonoBehaviour, IGameplayHudSource
    {
        [SerializeField] private CanonicalMissionActivity completionActivity;
        [SerializeField, Min(0.5f)] private float stepRadius = 1.75f;
        [SerializeField] private Transform[] steppingStones;
        [SerializeField] private GameObject[] stepGlows;
        /// <summary>
        /// nextStep is both the index of the stone to reach and the count already reached.
        /// </summary>
        private Transform player; private int nextStep;
        public bool IsReadyToComplete { get; private set; }
        public int ReachedSteps => nextStep;
        public int TotalSteps => steppingStones == null ? 0 : steppingStones.Length;
        /// <summary>
        /// Configure resets progress and clamps the radius to at least 0.5, so the same component
        /// can be rewired at runtime.
        /// </summary>
        public void Configure(CanonicalMissionActivity activity, Transform[] stones, GameObject[] glows, float radius = 1.75f)
        {
            completionActivity = activity; steppingStones = stones; stepGlows = glows; stepRadius = Mathf.Max(0.5f, radius);
            nextStep = 0; IsReadyToComplete = false; RefreshGlows();
        }
        private void Awake() { FindPlayer(); RefreshGlows(); }
        private void Update()
        {
            if (completionActivity == null || completionActivity.IsComplete || TotalSteps == 0 || !MissionTimelineController.IsAccepted("gale-young-friends")) return;
            if (player == null) FindPlayer(); if (player == null || nextStep >= TotalSteps) return;
            Transform current = steppingStones[nextStep];
            // If the next stone's transform is null, progress stays at this index.
            if (current == null) return;
            Vector2 a = new Vector2(player.position.x, player.position.z);
            Vector2 b = new Vector2(current.position.x, current.position.z);
            // Reaching a stone requires being within stepRadius horizontally and 2.5 units
            // vertically. Stones must be reached in order, and at most one is counted per frame.
            if (Vector2.Distance(a, b) > stepRadius || Mathf.Abs(player.position.y - current.position.y) > 2.5f) return;
            // The ready flag is set before CompleteActivity, so it already reads true when
            // completion runs.
            nextStep++; IsReadyToComplete = nextStep >= TotalSteps; RefreshGlows(); if (IsReadyToComplete) completionActivity.CompleteActivity();
        }
        public bool TryGetHudPrompt(out GameplayHudPrompt prompt)
        {
            prompt = default;
            if (completionActivity == null || completionActivity.IsComplete || TotalSteps == 0 || !MissionTimelineController.IsAccepted("gale-young-friends")) return false;
            if (player == null) FindPlayer(); if (player == null || nextStep >= TotalSteps) return false;
            Transform current = steppingStones[nextStep];
            // The prompt appears only within 12 units of the next stone, measured in full 3D.
            if (current == null || Vector3.Distance(player.position, current.position) > 12f) return false;
            prompt = new GameplayHudPrompt("Tide's playful trail", $"Stepping stones {nextStep}/{TotalSteps}", string.Empty,
                nextStep == 0 ? "Start with the glowing outer stone" : "Follow the next glowing stone", 108,
                new Color(0.48f, 0.96f, 0.78f));
            return true;
        }
        /// <summary>
        /// Glows are matched to stones by index. Once nextStep equals the stone count, no index
        /// matches, so every glow is off. All glows are also off when there is no activity or it is
        /// complete.
        /// </summary>
        private void RefreshGlows() { if (stepGlows == null) return; for (int i=0;i<stepGlows.Length;i++) if (stepGlows[i] != null) stepGlows[i].SetActive(completionActivity != null && !completionActivity.IsComplete && i == nextStep); }
        private void FindPlayer() { GameObject p = GameObject.FindGameObjectWithTag("Player"); player = p == null ? null : p.transform; }
    }
}
