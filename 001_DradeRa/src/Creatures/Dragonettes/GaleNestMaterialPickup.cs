/*
 * Serves as one gathering node for the "midnight-nest" mission's five materials. Each node marks
 * its save slot when collected and then deactivates itself, and it also stays hidden on load if
 * the slot is already taken. Collecting needs the mission to be accepted and not complete, and the
 * player within a horizontal and vertical range. Gale, found as the recovery controller with order
 * 0, must also be following or living at the Haven. Only the nearest relevant node offers a HUD
 * prompt. After a collection the node refreshes every nest visual and notifies the mission
 * timeline. TryGetCompassTarget points at the nearest uncollected node.
 */
using System.Linq;
using DradeRa.Missions;
using DradeRa.UI;
using UnityEngine;

namespace DradeRa.Creatures.Dragonettes
{
    /// <summary>Physical gathering node for a Midnight's nest material.</summary>
    public sealed class GaleNestMaterialPickup : MonoBehaviour, IGameplayHudSource
    {
        /// <summary>
        /// Save slot for this node. The range 0–4 matches the "/5" counts shown in logs and
        /// prompts.
        /// </summary>
        [SerializeField, Range(0, 4)] private int materialIndex;
        [SerializeField] private string materialName = "soft reeds and fallen twigs";
        [SerializeField, Min(.5f)] private float collectionDistance = 2.8f;
        [SerializeField] private Transform visualRoot;
        private Transform player;
        private DragonetteRecoveryController galeRecovery;
        private GUIStyle promptStyle;
        private Vector3 visualStart;
        public int MaterialIndex => materialIndex;
        public string DisplayName => materialName;
        public bool IsCollected => DradeRaSave.IsGaleNestMaterialCollected(materialIndex);
        /// <summary>
        /// Falls back to the node's own transform when no visual is assigned.
        /// </summary>
        public Transform ObjectiveTarget => visualRoot == null ? transform : visualRoot;

        public void Configure(int index, string displayName, Transform pickupVisual)
        {
            // Out-of-range input is pinned to the ends: 7 becomes 4 and -1 becomes 0.
            materialIndex = Mathf.Clamp(index, 0, 4);
            materialName = string.IsNullOrWhiteSpace(displayName) ? "nest material" : displayName;
            visualRoot = pickupVisual;
        }

        private void Start()
        {
            FindPlayer();
            FindGale();
            visualStart = visualRoot == null ? Vector3.zero : visualRoot.localPosition;
            MissionPreviewVisual visual = visualRoot == null ? null : visualRoot.GetComponent<MissionPreviewVisual>();
            // Marker ids -1000 to -1004 stay distinct per index and apart from the nest's -1099.
            if (visual != null)
                visual.ConfigureRuntimeMarker(-1000 - materialIndex, materialName, "midnight-nest", new Color(.64f, 1f, .88f));
            // Slots already collected in the save hide their nodes as soon as they load.
            if (IsCollected)
                gameObject.SetActive(false);
        }

        private void Update()
        {
            // Checked every frame, so a slot collected through another path still hides this node.
            if (IsCollected) { gameObject.SetActive(false); return; }
            // Lookups repeat while a reference is missing, for example when the player spawns
            // after this node.
            if (player == null)
                FindPlayer();
            if (galeRecovery == null)
                FindGale();
            if (visualRoot != null)
                visualRoot.Rotate(Vector3.up, 24f * Time.deltaTime, Space.Self);
            if (CanCollect() && DradeRaControls.ContextActionPressed)
                Collect();
        }

        public bool Collect()
        {
            // If the save refuses the slot, the node stays active and nothing is logged.
            if (!CanCollect() || !DradeRaSave.TryCollectGaleNestMaterial(materialIndex))
                return false;
            Debug.Log($"MIDNIGHT_NEST Collected {materialName} {DradeRaSave.GaleNestMaterialCount}/5 for Midnight's nest.", this);
            GaleNestVisual.RefreshAll();
            MissionTimelineController.NotifyMidnightNestProgress();
            // Deactivating also stops this node's Update and OnGUI.
            gameObject.SetActive(false);
            return true;
        }
        private bool CanCollect()
        {
            // Distance is measured on the XZ plane, with a separate 2.5 m height band. A player 2
            // m away but 3 m above fails.
            return player != null
                && MissionTimelineController.IsAccepted("midnight-nest")
                && !MissionTimelineController.IsComplete("midnight-nest")
                && IsGaleAvailable && !IsCollected
                && Vector2.Distance(new Vector2(transform.position.x, transform.position.z), new Vector2(player.position.x, player.position.z)) <= collectionDistance
                && Mathf.Abs(transform.position.y - player.position.y) <= 2.5f;
        }
        private void FindPlayer() { GameObject playerObject = GameObject.FindGameObjectWithTag("Player"); player = playerObject == null ? null : playerObject.transform; }
        /// <summary>
        /// Takes the first active controller with RecoveryOrder 0. If none exists, galeRecovery
        /// stays null, which blocks collection.
        /// </summary>
        private void FindGale() { foreach (var recovery in FindObjectsByType<DragonetteRecoveryController>(FindObjectsInactive.Exclude)) if (recovery.RecoveryOrder == 0) { galeRecovery = recovery; return; } }
        /// <summary>
        /// Drawn only when DradeRaplayHud is inactive. The style is built lazily inside OnGUI
        /// because GUI.skin is only usable there. An empty Key switches to the "title • action"
        /// wording.
        /// </summary>
        private void OnGUI() { if (DradeRaplayHud.IsActive || !TryGetHudPrompt(out GameplayHudPrompt prompt)) return; if (promptStyle == null) { promptStyle = new GUIStyle(GUI.skin.box) { alignment = TextAnchor.MiddleCenter, fontSize = 16, fontStyle = FontStyle.Bold }; promptStyle.normal.textColor = new Color(.82f, 1f, .88f); } string text = string.IsNullOrWhiteSpace(prompt.Key) ? prompt.Title + "  •  " + prompt.Action : "Press " + prompt.Key + " to " + prompt.Action.ToLowerInvariant() + "  •  " + prompt.Detail; GUI.Box(new Rect(Screen.width * .5f - 275f, Screen.height - 142f, 550f, 42f), text, promptStyle); }
        public bool TryGetHudPrompt(out GameplayHudPrompt prompt)
        {
            prompt = default;
            // Relevance ignores Gale's availability, so the player still sees a prompt telling
            // them to come back with Gale.
            if (!IsPromptRelevant() || !IsClosestRelevantPickup())
                return false;
            bool following = galeRecovery != null && galeRecovery.IsFollowingPlayer;
            bool home = galeRecovery != null && galeRecovery.IsResidentAtHaven;
            // Following and resident Gale both get the context key. Otherwise the key is empty, so
            // no button is offered and "Return with Gale" shows at a lower value.
            prompt = following
                ? new GameplayHudPrompt("Midnight's nest", $"Lining {DradeRaSave.GaleNestMaterialCount}/5", DradeRaControls.ContextActionLabel, "Gather with Gale", 110, new Color(.51f, .94f, .64f))
                : home
                    ? new GameplayHudPrompt("Midnight's nest", $"Lining {DradeRaSave.GaleNestMaterialCount}/5", DradeRaControls.ContextActionLabel, "Gather for home", 110, new Color(.51f, .94f, .64f))
                    : new GameplayHudPrompt("Midnight's nest", $"Lining {DradeRaSave.GaleNestMaterialCount}/5", string.Empty, "Return with Gale", 96, new Color(.51f, .94f, .64f));
            return true;
        }
        private bool IsGaleAvailable => galeRecovery != null && (galeRecovery.IsFollowingPlayer || galeRecovery.IsResidentAtHaven);
        private bool IsPromptRelevant()
        {
            return player != null
                && MissionTimelineController.IsAccepted("midnight-nest")
                && !MissionTimelineController.IsComplete("midnight-nest")
                && !IsCollected
                && Vector2.Distance(new Vector2(transform.position.x, transform.position.z), new Vector2(player.position.x, player.position.z)) <= collectionDistance
                && Mathf.Abs(transform.position.y - player.position.y) <= 2.5f;
        }
        /// <summary>
        /// Only one node shows a prompt. Ties go to the first candidate enumerated, because the
        /// comparison is strictly less than.
        /// </summary>
        private bool IsClosestRelevantPickup()
        {
            GaleNestMaterialPickup closest = null;
            float closestDistance = float.MaxValue;
            foreach (GaleNestMaterialPickup candidate in FindObjectsByType<GaleNestMaterialPickup>(FindObjectsInactive.Exclude))
            {
                if (!candidate.IsPromptRelevant()) continue;
                // This uses this node's player, which is non-null here because this node's own
                // IsPromptRelevant already passed.
                float distance = Vector2.Distance(new Vector2(candidate.transform.position.x, candidate.transform.position.z), new Vector2(player.position.x, player.position.z));
                if (distance < closestDistance) { closest = candidate; closestDistance = distance; }
            }
            return closest == this;
        }

        /// <summary>
        /// Distance is measured to ObjectiveTarget, the visual if there is one. Collected nodes are
        /// inactive and so already left out of the search.
        /// </summary>
        public static bool TryGetCompassTarget(Vector3 origin, out Transform target, out string label)
        {
            target = null;
            label = string.Empty;
            if (!MissionTimelineController.IsAccepted("midnight-nest") || MissionTimelineController.IsComplete("midnight-nest"))
                return false;
            GaleNestMaterialPickup nearest = FindObjectsByType<GaleNestMaterialPickup>(FindObjectsInactive.Exclude)
                .Where(item => item != null && !item.IsCollected && item.ObjectiveTarget != null)
                .OrderBy(item => (item.ObjectiveTarget.position - origin).sqrMagnitude)
                .FirstOrDefault();
            if (nearest == null)
                return false;
            target = nearest.ObjectiveTarget;
            label = nearest.DisplayName;
            return true;
        }
    }
}
