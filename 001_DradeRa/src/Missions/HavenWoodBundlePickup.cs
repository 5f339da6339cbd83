/*
 * A world wood bundle that the player collects by pressing the context action while in range. Each
 * frame, Update refreshes the objective highlight, finds the player by tag if it is not yet
 * cached, and calls TryCollect once the HUD grants the action. TryCollect records the carry in
 * DradeRaSave, hides every child renderer and schedules Respawn 75 seconds later. TryGetHudPrompt
 * applies the same range test to describe the bundle to the HUD. Island-fuel bundles use the
 * loose-wood save path and skip the domestic wood notification.
 */
using System.Linq;
using UnityEngine;
using DradeRa.UI;

#nullable enable

namespace DradeRa.Missions
{
    /// <summary>
    /// A carryable wood bundle the player can collect when standing nearby.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class HavenWoodBundlePickup : MonoBehaviour, IGameplayHudSource
    {
        [SerializeField]
        private float interactionDistance = 3.2f;

        [SerializeField]
        private bool islandFuel;

        /// <summary>
        /// Update caches this the first time it needs it. TryGetHudPrompt reads it but never looks
        /// it up, so no prompt appears until Update has found a Player-tagged object.
        /// </summary>
        private Transform? player;
        /// <summary>
        /// Holds the Time.time until which the bundle stays hidden; its starting value of 0 means
        /// the bundle is available at once.
        /// </summary>
        private float hiddenUntil;
        private MissionObjectivePresentation? presentation;

        public void ConfigureIslandFuel() => islandFuel = true;
        public bool IsIslandFuel => islandFuel;

        public bool TryCollect()
        {
            // Short-circuiting means the save call only runs when the bundle is available. If the
            // carry is refused, the bundle stays visible and the method returns false.
            if (!IsAvailable ||
                !(islandFuel ? DradeRaSave.TryCarryLooseHavenWood()
                             : DradeRaSave.TryCarryHavenWood()))
            {
                return false;
            }
            // hiddenUntil and the Invoke delay must stay equal. Both are 75 seconds, so a bundle
            // taken at time 10 reappears and becomes collectable at 85.
            hiddenUntil = Time.time + 75f;
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
            {
                renderer.enabled = false;
            }
            Invoke(nameof(Respawn), 75f);
            if (!islandFuel)
            {
                HavenDomesticLifeController.NotifyWoodCollected();
            }
            return true;
        }

        /// <summary>
        /// At least one child renderer must be enabled, so a bundle with no renderers at all is
        /// never available.
        /// </summary>
        public bool IsAvailable =>
            Time.time >= hiddenUntil
            && GetComponentsInChildren<Renderer>(true).Any(renderer => renderer.enabled);

        private void Awake()
        {
            presentation = GetComponent<MissionObjectivePresentation>();
            if (presentation == null)
                presentation = gameObject.AddComponent<MissionObjectivePresentation>();
        }

        private void Update()
        {
            presentation?.SetHighlighted(HavenDomesticLifeController.IsWoodGatheringMissionActive && IsAvailable);
            if (Time.time < hiddenUntil)
            {
                return;
            }
            if (player == null)
            {
                player = GameObject.FindGameObjectWithTag("Player")?.transform;
            }
            // TryClaimContextAction is evaluated last, so the HUD claim is only attempted when the
            // player is in range and pressing.
            if (player != null
                && Vector3.Distance(player.position, transform.position) <= interactionDistance
                && DradeRaControls.ContextActionPressed
                && DradeRaplayHud.TryClaimContextAction(this))
            {
                TryCollect();
            }
        }

        private void Respawn()
        {
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
            {
                renderer.enabled = true;
            }
            presentation?.SetHighlighted(HavenDomesticLifeController.IsWoodGatheringMissionActive);
        }

        public bool TryGetHudPrompt(out GameplayHudPrompt prompt)
        {
            prompt = default;
            if (Time.time < hiddenUntil
                || player == null
                || Vector3.Distance(player.position, transform.position) > interactionDistance)
            {
                return false;
            }

            // The order matters. A full Haven rack (12 or more in stock) wins over a carried
            // bundle, but island fuel skips the stock check and only looks at the carried state.
            prompt = !islandFuel && DradeRaSave.HavenWoodStock >= 12
                ? new GameplayHudPrompt(
                    "Dry wood bundle",
                    "The Haven rack is full",
                    string.Empty,
                    "No more wood is needed",
                    96,
                    new Color(0.74f, 0.55f, 0.31f))
                : DradeRaSave.IsHavenWoodCarried
                ? new GameplayHudPrompt(
                    "Dry wood bundle",
                    islandFuel ? "Carry your bundle to the island fire" : "Carry the bundle already held back to the Haven",
                    string.Empty,
                    "One bundle at a time",
                    96,
                    new Color(0.74f, 0.55f, 0.31f))
                : new GameplayHudPrompt(
                    "Dry wood bundle",
                    islandFuel ? "Dry island wood for the campfire" : "Useful fuel for the family hearth",
                    DradeRaControls.ContextActionLabel,
                    islandFuel ? "Collect firewood" : "Carry home",
                    96,
                    new Color(0.82f, 0.62f, 0.34f));
            return true;
        }
    }
}
