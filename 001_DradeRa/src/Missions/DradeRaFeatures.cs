/*
 * Two proximity pickups look up the tagged player each frame, act on the context-action press, and
 * also serve as HUD prompt sources. The dropped wood bundle hands recovery to its owning
 * controller, gated by its key and the saved carry state. The hearth pickup reads the project's
 * active stage and the saved delivery and carry state to decide whether its visual is hidden,
 * rests spinning at its spot, or rides on the player. Collecting reparents and rescales the
 * visual, and returning it to the spot restores the pose captured in Awake. A damp decoy never
 * collects; pressing on it only starts a timed warning prompt.
 */
using UnityEngine;
using UnityEngine.AI;
using DradeRa.UI;

namespace DradeRa.Missions
{
    /// <summary>
    /// Acts only while its saved key equals DradeRaSave.HavenGroundWoodKey. A bundle configured
    /// with any other key shows no prompt and cannot be picked up.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class HavenDroppedWoodBundle : MonoBehaviour, IGameplayHudSource
    {
        /// <summary>
        /// Pickup radius in world units, used both for handling the key press and for showing the
        /// prompt.
        /// </summary>
        [SerializeField, Min(1)] private float interactionDistance = 3.5f;
        /// <summary>
        /// Found lazily by the "Player" tag; while no such object exists the bundle stays inert.
        /// </summary>
        private Transform player;
        private HavenDomesticLifeController owner;
        private int id;
        private string savedKey;

        /// <summary>
        /// Must be called before the bundle can act, since without an owner both pickup and prompt
        /// are refused; the id and key are handed back to the owner on recovery.
        /// </summary>
        public void Configure(HavenDomesticLifeController controller, int identity, string key)
        {
            owner = controller;
            id = identity;
            savedKey = key;
        }

        private void Update()
        {
            if (player == null)
            {
                player = GameObject.FindGameObjectWithTag("Player")?.transform;
            }

            // Distance is checked here so a press elsewhere in the scene is not routed to this
            // bundle; TryUseContextAction repeats the check, so it also holds when called
            // directly.
            if (player == null ||
                Vector3.Distance(player.position, transform.position) > interactionDistance ||
                !DradeRaControls.ContextActionPressed)
            {
                return;
            }

            TryUseContextAction();
        }

        public bool TryUseContextAction()
        {
            // Short-circuit order matters: the HUD claim is attempted only after every local check
            // has passed, and the owner's recovery runs last, so a failed earlier check leaves
            // both untouched. Unity's object truth test treats a destroyed owner or player as
            // absent, and a time scale of zero blocks pickup.
            return owner && player &&
                Time.timeScale > 0f &&
                savedKey == DradeRaSave.HavenGroundWoodKey &&
                Vector3.Distance(player.position, transform.position) <= interactionDistance &&
                !DradeRaSave.IsHavenWoodCarried &&
                DradeRaplayHud.TryClaimContextAction(this) &&
                owner.TryRecoverGroundWood(id, savedKey);
        }

        /// <summary>
        /// Unlike pickup, the prompt still shows while wood is carried, with an empty control label
        /// and a notice in place of the pick-up action, and it ignores the time scale.
        /// </summary>
        public bool TryGetHudPrompt(out GameplayHudPrompt prompt)
        {
            prompt = default;
            if (player == null ||
                !owner ||
                savedKey != DradeRaSave.HavenGroundWoodKey ||
                Vector3.Distance(player.position, transform.position) > interactionDistance)
            {
                return false;
            }

            prompt = new GameplayHudPrompt(
                "Loose dry wood",
                "A bundle placed on the ground",
                DradeRaSave.IsHavenWoodCarried ? string.Empty : DradeRaControls.ContextActionLabel,
                DradeRaSave.IsHavenWoodCarried ? "Already carrying wood" : "Pick up",
                108,
                new Color(0.78f, 0.57f, 0.32f));
            return true;
        }
    }

    /// <summary>
    /// Hearth material carried one piece at a time. Only the primary instance, with alternative
    /// index 0, can be seen, prompted or collected; nonzero alternatives stay hidden and silent.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class HavenHearthPickup : MonoBehaviour, IGameplayHudSource
    {
        [SerializeField] private HavenHearthProject project;
        [SerializeField] private int itemIndex;
        [SerializeField] private int alternativeIndex;
        [SerializeField] private string displayName = "Dry timber";
        [SerializeField] private GameObject visual;
        [SerializeField, Min(1f)] private float interactionDistance = 3.5f;
        [SerializeField] private bool dampDecoy;
        private Transform player;
        /// <summary>
        /// Pose and world size of the visual captured in Awake, used to put it back on its spot and
        /// to size it while carried.
        /// </summary>
        private Vector3 originalLocalPosition;
        private Quaternion originalLocalRotation;
        private Vector3 originalLocalScale;
        private float originalWorldSize;
        /// <summary>
        /// Time until which the damp warning prompt overrides every other prompt.
        /// </summary>
        private float messageUntil;
        /// <summary>
        /// Marks the instance whose visual rides on the player; set on collection, or in Awake when
        /// the save already lists this item as carried.
        /// </summary>
        private bool isCarriedInstance;
        /// <summary>
        /// Largest allowed extent, in world units, of the carried visual.
        /// </summary>
        private const float MaximumCarriedSize = 0.75f;

        public bool IsDampDecoy
        {
            get { return dampDecoy; }
        }

        public int ItemIndex
        {
            get { return itemIndex; }
        }

        public int AlternativeIndex
        {
            get { return alternativeIndex; }
        }

        public string DisplayName
        {
            get { return displayName; }
        }

        public GameObject Visual
        {
            get { return visual; }
        }

        /// <summary>
        /// Maps indices 0 to 10 onto the eleven names; for example ItemName(3) gives "straight
        /// support log", while 11 or -1 fall back to "hearth material".
        /// </summary>
        public static string ItemName(int index)
        {
            var names = new[]
            {
                "dry fallen wood", "split cedar bundle", "storm-fallen branches", "straight support log",
                "left curved branch", "right curved branch", "flat hearthstone", "river hearthstone",
                "sun-warmed stone", "sweetleaf herbs", "moonmint herbs"
            };
            return index >= 0 && index < names.Length ? names[index] : "hearth material";
        }

        /// <summary>
        /// Clamps the index to 0..10, the range ItemName covers, and the alternative to zero or
        /// more; a blank title becomes "Hearth material".
        /// </summary>
        public void Configure(HavenHearthProject hearthProject, int index, int alternative, string title, GameObject itemVisual)
        {
            project = hearthProject;
            itemIndex = Mathf.Clamp(index, 0, 10);
            alternativeIndex = Mathf.Max(0, alternative);
            displayName = string.IsNullOrWhiteSpace(title) ? "Hearth material" : title;
            visual = itemVisual;
        }

        /// <summary>
        /// Forces item 0, so collection checks and prompts follow item 0's stage, while
        /// RefreshVisual ties the decoy's visibility to stage 1; alternativeIndex is left as it is.
        /// </summary>
        public void ConfigureDampDecoy(HavenHearthProject hearthProject, string title, GameObject itemVisual)
        {
            project = hearthProject;
            itemIndex = 0;
            displayName = title;
            visual = itemVisual;
            dampDecoy = true;
        }

        public void ReplaceVisual(GameObject itemVisual)
        {
            visual = itemVisual;
        }

        private void Awake()
        {
            FindPlayer();
            if (visual != null)
            {
                originalLocalPosition = visual.transform.localPosition;
                originalLocalRotation = visual.transform.localRotation;
                originalLocalScale = visual.transform.localScale;
                originalWorldSize = CalculateWorldSize(visual);
            }

            // If the save already records this item as carried when the component wakes, the
            // primary instance claims the visual and RefreshVisual attaches it to the player.
            isCarriedInstance = DradeRaSave.HearthCarriedItem == itemIndex && alternativeIndex == 0;
            RefreshVisual();
        }

        private void Update()
        {
            if (player == null)
            {
                FindPlayer();
            }

            RefreshVisual();
            AnimateAvailableVisual();

            // CanCollect already covers alternative, stage, delivery, distance, companion and
            // carry checks, so the press is handled only when a pickup would be allowed.
            if (!CanCollect(out _) || !DradeRaControls.ContextActionPressed)
            {
                return;
            }

            // The decoy consumes the press without touching the save; it only starts the 4.5
            // second warning that TryGetHudPrompt shows.
            if (dampDecoy)
            {
                messageUntil = Time.time + 4.5f;
                Debug.Log("HAVEN_HEARTH_DAMP_REACTION The waterlogged bundle smokes and is left in its habitat.", this);
                return;
            }

            // If the save refuses the collection, nothing moves and no progress is reported.
            if (!DradeRaSave.TryCollectHearthMaterial(itemIndex))
            {
                return;
            }

            isCarriedInstance = true;
            AttachToPlayer();
            MissionTimelineController.NotifyHearthProgress();
            Debug.Log($"HAVEN_HEARTH_PICKUP collected={itemIndex} name='{displayName}' physicalCarry=True.", this);
        }

        /// <summary>
        /// Wrong alternative, wrong stage, already delivered or out of range return false with an
        /// empty reason, while a missing companion or a piece already in hand set the text the
        /// prompt displays.
        /// </summary>
        private bool CanCollect(out string reason)
        {
            reason = string.Empty;
            if (alternativeIndex != 0)
            {
                return false;
            }

            var stage = HavenHearthProject.StageForItem(itemIndex);
            if (project == null || project.ActiveStage != stage || (!dampDecoy && DradeRaSave.IsHearthMaterialDelivered(itemIndex)))
            {
                return false;
            }

            if (player == null || Vector3.Distance(player.position, transform.position) > interactionDistance)
            {
                return false;
            }

            if (!project.HasRequiredCompanion(stage))
            {
                // Stages 2 and 1 each have their own message, and any other stage gets the third.
                reason = stage == 2 ? "Invite Violet first" : stage == 1 ? "Come alone for this supply run" : "Invite Fern first";
                return false;
            }

            // Any carried item index of zero or more blocks a second pickup, including this same
            // item.
            if (DradeRaSave.HearthCarriedItem >= 0)
            {
                reason = "Return the piece you are carrying to the Haven first";
                return false;
            }

            return true;
        }

        private void RefreshVisual()
        {
            if (visual == null)
            {
                return;
            }

            // The decoy ignores delivery and carry state and is shown only during stage 1.
            if (dampDecoy)
            {
                visual.SetActive(project != null && project.ActiveStage == 1);
                return;
            }

            // Both tests are needed: isCarriedInstance is not reset after collection in this
            // class, so once the save no longer lists this item as carried, the visual falls
            // through and goes back to its spot.
            if (DradeRaSave.HearthCarriedItem == itemIndex && isCarriedInstance)
            {
                // Reattaches if the player was found after the carry began or the visual was moved
                // elsewhere.
                if (player != null && visual.transform.parent != player)
                {
                    AttachToPlayer();
                }

                visual.SetActive(true);
                return;
            }

            // Undoes AttachToPlayer by reparenting without keeping world position, restoring the
            // captured pose and turning the colliders back on.
            if (visual.transform.parent != transform)
            {
                visual.transform.SetParent(transform, false);
                visual.transform.localPosition = originalLocalPosition;
                visual.transform.localRotation = originalLocalRotation;
                visual.transform.localScale = originalLocalScale;
                foreach (var itemCollider in visual.GetComponentsInChildren<Collider>(true))
                {
                    itemCollider.enabled = true;
                }
            }

            var delivered = DradeRaSave.IsHearthMaterialDelivered(itemIndex);
            // Shown at its spot only for the primary instance, during this item's stage, until it
            // is delivered.
            visual.SetActive(alternativeIndex == 0 && project != null && project.ActiveStage == HavenHearthProject.StageForItem(itemIndex) && !delivered);
        }

        private void AttachToPlayer()
        {
            if (visual == null || player == null)
            {
                return;
            }

            // Placed at a fixed offset and tilt in the player's local space.
            visual.transform.SetParent(player, false);
            visual.transform.localPosition = new Vector3(0.55f, 1.15f, -0.85f);
            visual.transform.localRotation = Quaternion.Euler(12f, 22f, 78f);
            // Scale is reset before measuring so repeated attaches do not compound an earlier
            // shrink.
            visual.transform.localScale = originalLocalScale;
            var carriedScale = CalculateWorldSize(visual);
            if (originalWorldSize > 0.001f && carriedScale > 0.001f)
            {
                // Rescales so the carried size matches the resting world size, capped at 0.75.
                // Example: resting size 2.0 and a measured size of 2.4 under the player give a
                // factor of 0.75 / 2.4 = 0.3125, leaving a largest extent of 0.75.
                visual.transform.localScale *= Mathf.Min(originalWorldSize, MaximumCarriedSize) / carriedScale;
            }
            // Second cap for the case where the first step was skipped because a size was zero or
            // tiny.
            if (CalculateWorldSize(visual) > MaximumCarriedSize + 0.001f)
            {
                visual.transform.localScale *= MaximumCarriedSize / CalculateWorldSize(visual);
            }
            // Colliders stay off while carried; RefreshVisual turns them back on when the visual
            // returns.
            foreach (var itemCollider in visual.GetComponentsInChildren<Collider>(true))
            {
                itemCollider.enabled = false;
            }
        }

        private void AnimateAvailableVisual()
        {
            // Animates only while resting at its own spot and active, never while carried.
            if (visual == null || visual.transform.parent != transform || !visual.activeSelf)
            {
                return;
            }

            // Resetting the position each frame keeps the spin from drifting; 24 degrees per
            // second makes a full turn every 15 seconds.
            visual.transform.localPosition = originalLocalPosition;
            visual.transform.Rotate(Vector3.up, 24f * Time.deltaTime, Space.World);
        }

        /// <summary>
        /// Largest extent of the union of every renderer's bounds, inactive children included;
        /// returns 0 when there are no renderers, which makes AttachToPlayer skip its matching
        /// step.
        /// </summary>
        private static float CalculateWorldSize(GameObject target)
        {
            if (target == null)
            {
                return 0f;
            }

            var renderers = target.GetComponentsInChildren<Renderer>(true);
            if (renderers.Length == 0)
            {
                return 0f;
            }

            var bounds = ExplicitWorldBounds(renderers[0]);
            for (var index = 1; index < renderers.Length; index++)
            {
                bounds.Encapsulate(ExplicitWorldBounds(renderers[index]));
            }

            return Mathf.Max(bounds.size.x, bounds.size.y, bounds.size.z);
        }

        /// <summary>
        /// Transforms all eight corners of the local box into world space and encloses them, giving
        /// an axis-aligned box around a rotated or scaled renderer.
        /// </summary>
        private static Bounds ExplicitWorldBounds(Renderer renderer)
        {
            var local = renderer.localBounds;
            var minimum = local.min;
            var maximum = local.max;
            var start = renderer.transform.TransformPoint(new Vector3(minimum.x, minimum.y, minimum.z));
            var bounds = new Bounds(start, Vector3.zero);
            bounds.Encapsulate(renderer.transform.TransformPoint(new Vector3(maximum.x, minimum.y, minimum.z)));
            bounds.Encapsulate(renderer.transform.TransformPoint(new Vector3(minimum.x, maximum.y, minimum.z)));
            bounds.Encapsulate(renderer.transform.TransformPoint(new Vector3(maximum.x, maximum.y, minimum.z)));
            bounds.Encapsulate(renderer.transform.TransformPoint(new Vector3(minimum.x, minimum.y, maximum.z)));
            bounds.Encapsulate(renderer.transform.TransformPoint(new Vector3(maximum.x, minimum.y, maximum.z)));
            bounds.Encapsulate(renderer.transform.TransformPoint(new Vector3(minimum.x, maximum.y, maximum.z)));
            bounds.Encapsulate(renderer.transform.TransformPoint(new Vector3(maximum.x, maximum.y, maximum.z)));
            return bounds;
        }

        private void FindPlayer()
        {
            var playerObject = GameObject.FindGameObjectWithTag("Player");
            player = playerObject == null ? null : playerObject.transform;
        }

        public bool TryGetHudPrompt(out GameplayHudPrompt prompt)
        {
            prompt = default;
            // For 4.5 seconds after the decoy is checked, the damp warning takes precedence over
            // every other check, even if the player walks away.
            if (Time.time < messageUntil)
            {
                prompt = new GameplayHudPrompt(displayName, "Too damp — it smokes instead of catching. Find pale snapped ends on dry ground.", string.Empty, "Leave it here", 116,
                    new Color(0.72f, 0.78f, 0.86f));
                return true;
            }
            // The prompt appears up to 0.8 units beyond pickup range; with the default 3.5, at 4.0
            // units it shows "Not ready" with an empty reason, because CanCollect fails on
            // distance alone.
            if (project == null || project.ActiveStage != HavenHearthProject.StageForItem(itemIndex) || alternativeIndex != 0 ||
                (!dampDecoy && DradeRaSave.IsHearthMaterialDelivered(itemIndex)) || player == null ||
                Vector3.Distance(player.position, transform.position) > interactionDistance + 0.8f)
            {
                return false;
            }

            var available = CanCollect(out var reason);
            prompt = available
                ? new GameplayHudPrompt(displayName, dampDecoy ? "Dark, wet bark and a cold smoky scent" : "A marked, safe material for the Haven hearth project", DradeRaControls.ContextActionLabel,
                    dampDecoy ? "Check" : "Pick up", 110, new Color(0.72f, 0.92f, 0.55f))
                : new GameplayHudPrompt(displayName, reason, string.Empty, "Not ready", 108,
                    new Color(0.72f, 0.9f, 1f));
            return true;
        }
    }
}
