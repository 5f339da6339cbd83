/*
 * Drives one dragonette's egg from discovery to hatching. The player comes within reach and
 * presses the context action, which eases the nest into the warmer socket. A fire hit routed
 * through ReceiveWarmerFire then starts a warming timer, which leads to a cracking timer, and
 * Update completes the hatch and records it in DradeRaSave. Progress lives in placing,
 * placedInWarmer, crackAt, hatchAt and isHatched, where a zero timestamp means that timer is not
 * running. Start restores a saved hatch straight to the final layout, and once the dragonette has
 * a saved residence the nest is reparented into its niche.
 */
using DradeRa.Creatures.Dragonettes;
using DradeRa.UI;
using UnityEngine;

namespace DradeRa.Environment
{
    [DefaultExecutionOrder(11000)]
    [DisallowMultipleComponent]
    public sealed class DragonetteEggHatchingController : MonoBehaviour, IGameplayHudSource
    {
        /// <summary>
        /// Placement needs the player within 3.2 units of the egg while the HUD starts prompting at
        /// 9 units, so between the two distances the prompt asks the player to approach.
        /// </summary>
        private const float PlacementInteractionDistance = 3.2f;
        private const float PromptDistance = 9f;

        [SerializeField] private DragonetteRecoveryController dragonette;
        [SerializeField] private DragonetteEggVisualState eggVisual;
        [SerializeField] private Transform discoveryAnchor;
        [SerializeField] private Transform warmerSocket;
        [SerializeField] private Light[] warmingLights = new Light[0];
        [SerializeField] private Renderer[] newbornRenderers = new Renderer[0];
        [SerializeField] private Animator[] newbornAnimators = new Animator[0];
        [SerializeField] private Collider[] newbornColliders = new Collider[0];
        /// <summary>
        /// Durations of the three timed phases: the eased move into the socket, warming from the
        /// fire hit until the crack, and cracking until the hatch.
        /// </summary>
        [SerializeField, Min(0.2f)] private float placementSeconds = 0.8f;
        [SerializeField, Min(0.5f)] private float warmingSeconds = 3f;
        [SerializeField, Min(0.2f)] private float crackingSeconds = 1.4f;

        private Transform player;
        private bool placedInWarmer;
        private bool placing;
        private bool nestMovedHome;
        private float placementStartedAt;
        private Vector3 placementStartPosition;
        private Quaternion placementStartRotation;
        /// <summary>
        /// Both are absolute Time.time deadlines; a value of zero means that phase is not
        /// scheduled.
        /// </summary>
        private float crackAt;
        private float hatchAt;
        private bool isHatched;

        public bool IsHatched => isHatched;
        public bool IsPlacedInWarmer => placedInWarmer;
        public DragonetteRecoveryController Dragonette => dragonette;
        public DragonetteEggVisualState EggVisual => eggVisual;
        public Transform DiscoveryAnchor => discoveryAnchor;
        public Transform WarmerSocket => warmerSocket;
        public int WarmingLightCount => warmingLights != null ? warmingLights.Length : 0;

        public void Configure(
            DragonetteRecoveryController recovery,
            DragonetteEggVisualState visual,
            Transform foundAnchor,
            Transform socket,
            Light[] lights,
            Renderer[] renderers,
            Animator[] animators,
            Collider[] colliders)
        {
            dragonette = recovery;
            eggVisual = visual;
            discoveryAnchor = foundAnchor;
            warmerSocket = socket;
            warmingLights = lights ?? new Light[0];
            newbornRenderers = renderers ?? new Renderer[0];
            newbornAnimators = animators ?? new Animator[0];
            newbornColliders = colliders ?? new Collider[0];
        }

        private void Awake()
        {
            FindPlayer();
        }

        private void Start()
        {
            // A saved residence counts as hatched even without the hatch record, so a dragonette
            // already living in a niche never shows its egg again.
            isHatched = dragonette != null && (dragonette.HasSavedResidence || DradeRaSave.IsDragonetteHatched(dragonette.RecoveryOrder));
            if (isHatched)
            {
                ApplyHatchedVisuals();
                // Without a residence yet, Update keeps checking and moves the nest once one is
                // saved.
                if (dragonette.HasSavedResidence) MoveNestHome();
            }
            else
            {
                // Fresh state: whole egg at the discovery spot, warmer dark and newborn hidden.
                eggVisual?.SetStage(DragonetteEggStage.Whole);
                MoveEggTo(discoveryAnchor);
                SetWarmingLights(false);
                SetNewbornVisible(false);
            }
        }

        private void Update()
        {
            // The player is looked up by tag every frame until found, which covers a player that
            // appears after Awake.
            if (player == null) FindPlayer();
            // Every other condition is checked before TryClaimContextAction, so the HUD action is
            // claimed only when the press will actually start placement; prerequisites must still
            // hold at the moment of pressing.
            if (!isHatched && !placedInWarmer && !placing && player != null && dragonette != null &&
                Vector3.Distance(player.position, EggInteractionPosition) <= PlacementInteractionDistance &&
                DradeRaControls.ContextActionPressed &&
                dragonette.CanMeetRecoveryPrerequisites(out _) &&
                DradeRaplayHud.TryClaimContextAction(this))
            {
                BeginPlacement();
            }

            if (placing) UpdatePlacement();
            // When the warming deadline passes, crackAt is cleared first so this branch runs only
            // once. The cracking deadline is then set, so with crackingSeconds 1.4 a crack at time
            // 10 hatches at 11.4.
            if (!isHatched && crackAt > 0f && Time.time >= crackAt)
            {
                crackAt = 0f;
                eggVisual?.SetStage(DragonetteEggStage.Cracked);
                hatchAt = Time.time + crackingSeconds;
                Debug.Log("DRAGONETTE_EGG cracked='" + dragonette.Identity.DisplayName + "'.", this);
            }

            if (!isHatched && hatchAt > 0f && Time.time >= hatchAt)
                CompleteHatching();

            // Covers a residence saved after hatching during this session; nestMovedHome stops the
            // move from repeating.
            if (isHatched && !nestMovedHome && dragonette != null && dragonette.HasSavedResidence)
                MoveNestHome();
        }

        private void LateUpdate()
        {
            // Runs after every Update, so newborn renderers or colliders that other components
            // enable during the frame are switched off again until the hatch.
            if (!isHatched) SetNewbornVisible(false);
        }

        /// <summary>
        /// Called by the warmer's fire receiver; returns true only when the hit starts warming.
        /// </summary>
        public bool ReceiveWarmerFire()
        {
            // The egg must already be in the warmer. A hit during warming or cracking is refused,
            // so repeated fireballs cannot push the deadline back.
            if (isHatched || !placedInWarmer || crackAt > 0f || hatchAt > 0f || dragonette == null) return false;
            if (!dragonette.CanMeetRecoveryPrerequisites(out _)) return false;
            SetWarmingLights(true);
            crackAt = Time.time + warmingSeconds;
            Debug.Log($"DRAGONETTE_EGG warmerLit='{dragonette.Identity.DisplayName}' warmSeconds={warmingSeconds:0.0}.", this);
            return true;
        }

        /// <summary>
        /// Prompts follow a fixed priority: unmet prerequisites, placement in progress, not yet
        /// placed (approach or place), warming, cracking, and finally the request to fire at the
        /// lamp. No prompt is given once hatched, without a player, beyond the prompt distance or
        /// without a dragonette.
        /// </summary>
        public bool TryGetHudPrompt(out GameplayHudPrompt prompt)
        {
            prompt = default;
            if (isHatched || player == null || Vector3.Distance(player.position, EggInteractionPosition) > PromptDistance ||
                dragonette == null) return false;
            if (!dragonette.CanMeetRecoveryPrerequisites(out string blocker))
            {
                prompt = new GameplayHudPrompt(
                    dragonette.Identity.DisplayName + "'s egg", blocker, string.Empty, "Return later", 118,
                    new Color(0.68f, 0.86f, 1f));
                return true;
            }

            if (placing)
            {
                prompt = new GameplayHudPrompt(
                    dragonette.Identity.DisplayName + "'s egg", "Lifting the nest into the warmer…", string.Empty,
                    "Place gently", 121, new Color(1f, 0.78f, 0.38f));
                return true;
            }

            if (!placedInWarmer)
            {
                if (Vector3.Distance(player.position, EggInteractionPosition) > PlacementInteractionDistance)
                {
                    prompt = new GameplayHudPrompt(
                        dragonette.Identity.DisplayName + "'s egg",
                        "Move closer to lift the nest into the amber warmer", string.Empty, "Approach the egg",
                        120, new Color(1f, 0.72f, 0.32f));
                    return true;
                }
                prompt = new GameplayHudPrompt(dragonette.Identity.DisplayName + "'s egg",
                    "Place the nest safely beneath the amber warming lamp",
                    DradeRaControls.ContextActionLabel, "Place nest", 120,
                    new Color(1f, 0.72f, 0.32f));
                return true;
            }

            if (crackAt > 0f)
            {
                prompt = new GameplayHudPrompt(dragonette.Identity.DisplayName + "'s egg",
                    "The lamp is warming the shell…", string.Empty, "Keep watch", 121,
                    new Color(1f, 0.68f, 0.28f));
                return true;
            }
            if (hatchAt > 0f)
            {
                prompt = new GameplayHudPrompt(dragonette.Identity.DisplayName + "'s egg",
                    "The shell is cracking…", string.Empty, "Stay close", 121,
                    new Color(1f, 0.78f, 0.38f));
                return true;
            }

            prompt = new GameplayHudPrompt("Warm " + dragonette.Identity.DisplayName + "'s egg",
                "Aim one careful fireball at the amber warming lamp to turn it on",
                "Fire", "Light the warmer", 120, new Color(1f, 0.58f, 0.22f));
            return true;
        }

        private void CompleteHatching()
        {
            // Clearing hatchAt and setting isHatched together stop both timer branches in Update
            // from firing again.
            hatchAt = 0f;
            isHatched = true;
            eggVisual?.SetStage(DragonetteEggStage.Hatched);
            SetNewbornVisible(true);
            if (dragonette != null)
            {
                DradeRaSave.MarkDragonetteHatched(dragonette.RecoveryOrder);
                Debug.Log($"DRAGONETTE_EGG hatched='{dragonette.Identity.DisplayName}' order={dragonette.RecoveryOrder}.", this);
            }
        }

        /// <summary>
        /// Rebuilds the end state on load without replaying any timers: nest in the socket, lamp
        /// lit, hatched shell and visible newborn.
        /// </summary>
        private void ApplyHatchedVisuals()
        {
            placedInWarmer = true;
            MoveEggTo(warmerSocket);
            SetWarmingLights(true);
            eggVisual?.SetStage(DragonetteEggStage.Hatched);
            SetNewbornVisible(true);
        }

        private void BeginPlacement()
        {
            // Without an egg visual or socket nothing starts and placing stays false, so a later
            // press simply tries again.
            if (eggVisual == null || warmerSocket == null) return;
            placing = true;
            placementStartedAt = Time.time;
            placementStartPosition = eggVisual.transform.position;
            placementStartRotation = eggVisual.transform.rotation;
        }

        private void UpdatePlacement()
        {
            if (eggVisual == null || warmerSocket == null) { placing = false; return; }
            // Raw progress runs from 0 to 1 over placementSeconds and is clamped, so the egg never
            // overshoots the socket.
            float time = Mathf.Clamp01((Time.time - placementStartedAt) / placementSeconds);
            // Smoothstep easing makes the lift start and end slowly: raw 0.25 becomes 0.0625 × 2.5
            // = 0.15625, while 0.5 stays 0.5.
            time = time * time * (3f - 2f * time);
            eggVisual.transform.position = Vector3.Lerp(placementStartPosition, warmerSocket.position, time);
            eggVisual.transform.rotation = Quaternion.Slerp(placementStartRotation, warmerSocket.rotation, time);
            // At eased value 1 the egg sits exactly on the socket pose, and only then does
            // placedInWarmer let a fire hit count.
            if (time < 1f) return;
            placing = false;
            placedInWarmer = true;
            Debug.Log("DRAGONETTE_EGG nestPlaced='" + dragonette.Identity.DisplayName + "'.", this);
        }

        private void MoveNestHome()
        {
            // A missing dragonette, assignment, niche or egg visual returns before nestMovedHome
            // is set, so Update retries on later frames.
            Transform niche = dragonette == null || dragonette.Assignment == null ? null : dragonette.Assignment.Niche;
            if (niche == null || eggVisual == null) return;
            eggVisual.SetStage(DragonetteEggStage.NestOnly);
            // Parenting with worldPositionStays false makes the local position, rotation and scale
            // that follow relative to the niche.
            eggVisual.transform.SetParent(niche, false);
            eggVisual.transform.localPosition = CalculateHomeNestLocalPosition(dragonette);
            eggVisual.transform.localRotation = Quaternion.identity;
            eggVisual.transform.localScale = Vector3.one * CalculateHomeNestScale(eggVisual.NestVisual);
            // Every nest collider, inactive ones included, is switched off once the nest is placed
            // in the niche.
            foreach (Collider c in eggVisual.GetComponentsInChildren<Collider>(true)) c.enabled = false;
            nestMovedHome = true;
            // NicheIndex is logged one-based and zero-padded, so index 2 prints as 03.
            Debug.Log($"DRAGONETTE_EGG nestHome='{dragonette.Identity.DisplayName}' niche={dragonette.Assignment.NicheIndex + 1:00} " +
                $"local={eggVisual.transform.localPosition:F2} scale={eggVisual.transform.localScale.x:F3}.", this);
        }

        /// <summary>
        /// Equals the default result of CalculateHomeNestLocalPosition, without the zero forward
        /// offset case.
        /// </summary>
        public static Vector3 HomeNestLocalPosition => new Vector3(0f, -0.95f, 0.15f);

        public static Vector3 CalculateHomeNestLocalPosition(DragonetteRecoveryController resident)
        {
            // The Identity property is preferred, with a component lookup on the same object as
            // the fallback.
            DragonetteIdentity identity = resident == null
                ? null
                : resident.Identity ?? resident.GetComponent<DragonetteIdentity>();
            // Recovery order 3 or the display name Blaze selects a forward offset of 0 instead of
            // 0.15; a null resident gets 0.15.
            bool blazeRest = resident != null && (resident.RecoveryOrder == 3 ||
                (identity != null && identity.DisplayName == "Blaze"));
            return new Vector3(0f, -0.95f, blazeRest ? 0f : 0.15f);
        }

        public const float HomeNestMaximumDiameter = 1.728f;
        public const float HomeNestMaximumScale = 1.44f;
        public const float HomeNestBowlRecess = 0.15f;
        /// <summary>
        /// These two offsets equal the z values written literally in
        /// CalculateHomeNestLocalPosition.
        /// </summary>
        public const float HomeNestForwardOffset = 0.15f;
        public const float BlazeHomeNestForwardOffset = 0f;

        /// <summary>
        /// Scales the nest so its widest horizontal extent fits HomeNestMaximumDiameter, capped at
        /// HomeNestMaximumScale. The bounds of all child renderers, inactive ones included, are
        /// merged first. A span of 2.4 gives 1.728 / 2.4 = 0.72, while a span of 1.0 gives 1.728,
        /// which is capped at 1.44. A missing nest, or one without renderers, keeps scale 1, and
        /// the 0.001 floor prevents division by zero.
        /// </summary>
        public static float CalculateHomeNestScale(GameObject nestVisual)
        {
            if (nestVisual == null) return 1f;
            Renderer[] renderers = nestVisual.GetComponentsInChildren<Renderer>(true);
            if (renderers.Length == 0) return 1f;

            Bounds bounds = renderers[0].bounds;
            for (int index = 1; index < renderers.Length; index++) bounds.Encapsulate(renderers[index].bounds);
            float widestHorizontalSpan = Mathf.Max(bounds.size.x, bounds.size.z);
            return Mathf.Min(HomeNestMaximumScale, HomeNestMaximumDiameter / Mathf.Max(0.001f, widestHorizontalSpan));
        }

        private void MoveEggTo(Transform target)
        {
            if (eggVisual == null || target == null) return;
            eggVisual.transform.SetPositionAndRotation(target.position, target.rotation);
        }

        private void SetWarmingLights(bool enabled)
        {
            foreach (Light warmingLight in warmingLights)
                if (warmingLight != null) warmingLight.enabled = enabled;
        }

        private void SetNewbornVisible(bool visible)
        {
            // If the dragonette has a WowDragonController among its parents, nothing is toggled
            // and an error is logged instead.
            if (dragonette != null && dragonette.GetComponentInParent<WowDragonController>() != null)
            {
                Debug.LogError("DRAGONETTE_EGG refused to alter the player character visual.", this);
                return;
            }

            // With a dragonette assigned, its own child renderers and colliders (inactive
            // included) are used and the configured arrays are ignored; the arrays apply only when
            // no dragonette is set.
            Renderer[] renderers = dragonette == null ? newbornRenderers : dragonette.GetComponentsInChildren<Renderer>(true);
            Collider[] colliders = dragonette == null ? newbornColliders : dragonette.GetComponentsInChildren<Collider>(true);
            foreach (Renderer renderer in renderers)
                if (renderer != null) renderer.enabled = visible;
            foreach (Collider collider in colliders)
                if (collider != null) collider.enabled = visible;
            if (visible)
            {
                // When showing, any growth and care components present refresh their stage visuals
                // after the blanket enable above.
                dragonette?.GetComponent<DradeRa.Creatures.Dragonettes.DragonetteGrowthController>()?.RefreshStageVisuals();
                dragonette?.GetComponent<DradeRa.Creatures.Dragonettes.DragonetteCareController>()?.RefreshStageVisuals();
            }
        }

        private void FindPlayer()
        {
            GameObject found = GameObject.FindGameObjectWithTag("Player");
            player = found == null ? null : found.transform;
        }

        /// <summary>
        /// Falls back to the controller's own position when no egg visual is assigned.
        /// </summary>
        private Vector3 EggInteractionPosition => eggVisual != null ? eggVisual.transform.position : transform.position;
    }
}
