/*
 * Attaches itself to the player dragon in one named scene when a loaded settings asset enables it,
 * then lets a tester swap the player's visible rig between five development stages while the
 * existing controller keeps moving the body. A stage switch instantiates that stage's catalog
 * prefab under the player once, scales it to a target height, aligns its paw contacts with the
 * controller's collider and hands the animator and contacts to the controller. The retained
 * Adolescent rig is used instead when that age has no motion profile. Native stages overwrite
 * controller speeds, jump and swim values and the global skin-weight setting, and keep snapshots
 * that the restore path on disable or destroy puts back. Each late frame it measures horizontal
 * ground speed and feeds it to animator parameters, and a command-line flag runs a timed pass
 * through every stage that logs checks and takes screenshots.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DradeRa.Creatures.Dragonettes;
using DradeRa.UI;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DradeRa.CharacterReview
{
    /// <summary>
    /// An order of 80 makes each Update and LateUpdate of this component run after those of scripts
    /// left at the default order of 0.
    /// </summary>
    [DefaultExecutionOrder(80)]
    [DisallowMultipleComponent]
    public sealed class MidnightMovementPilot : MonoBehaviour
    {
        /// <summary>
        /// Resources name loaded both by OnSceneLoaded and Start; without the asset no pilot is
        /// added, and an existing one disables itself in Start.
        /// </summary>
        private const string SettingsName = "MidnightMovementPilotSettings";

        /// <summary>
        /// Of these public gait constants, only AdultWalkDuty and AdultWalkCycle are read in this
        /// class, for the fallback directional speed in LateUpdate.
        /// </summary>
        public const float AdultWalkStride = 0.36f;
        public const float AdultWalkDuty = 0.6f;
        public const float AdultWalkCycle = 0.3f;
        public const float AdultRunStride = 0.49f;
        public const float AdultRunDuty = 0.35f;
        public const float AdultRunCycle = 0.4f;

        /// <summary>
        /// Fallback contact bone names FindContacts uses when a rig has no ForeContact.L bone; the
        /// order matches the fore pair then hind pair of the named set.
        /// </summary>
        private static readonly string[] PawNames = { "frontleg2", "R_frontleg2", "backleg2", "R_backleg2" };

        private WowDragonController player;
        private MidnightMovementPilotSettings settings;
        /// <summary>
        /// One preview per stage, created on first selection and then only shown or hidden; cleared
        /// on a palette change and destroyed in OnDestroy.
        /// </summary>
        private readonly Dictionary<DragonetteDevelopmentStage, GameObject> instances = new Dictionary<DragonetteDevelopmentStage, GameObject>();
        /// <summary>
        /// Animator local rotation captured right after each preview's first neutral evaluation and
        /// reapplied every time that stage is selected again.
        /// </summary>
        private readonly Dictionary<DragonetteDevelopmentStage, Quaternion> authoredVisualRotations = new Dictionary<DragonetteDevelopmentStage, Quaternion>();
        /// <summary>
        /// Snapshot of the controller's own visual taken in Start, before any selection replaces
        /// it; RestoreOriginalVisual hands these back.
        /// </summary>
        private Animator originalAnimator;
        private Transform[] originalContacts;
        private float originalClearance;
        private float originalContactHeight;
        private string notice = "";
        /// <summary>
        /// Profile found above the active animator; null for rigs without one, in which case
        /// LateUpdate falls back to fixed rates.
        /// </summary>
        private MidnightStageMotionProfile activeProfile;
        /// <summary>
        /// True when the active animator declares a float parameter named StrideSpeed; LateUpdate
        /// then drives that parameter family instead of the rate parameters.
        /// </summary>
        private bool usesNativeStrideSpeed;
        private GUIStyle labelStyle;
        private bool showReviewHud;
        /// <summary>
        /// Position at the end of the previous LateUpdate; selection resets it so the jump of a
        /// newly anchored rig is not read as speed.
        /// </summary>
        private Vector3 previousPosition;
        private float measuredGroundSpeed;
        /// <summary>
        /// Nullable snapshots where null means nothing is currently overwritten. They are filled
        /// only on the first native selection and cleared on restore, so a run of native selections
        /// keeps the values from before the first one.
        /// </summary>
        private SkinWeights? previousSkinWeights;
        private Vector3? previousGroundSpeeds;
        private float? previousSwimSpeed;
        /// <summary>
        /// Packs jump velocity in x, swim sample height in y and swim surface submerge depth in z.
        /// </summary>
        private Vector3? previousAdultPhysics;
        private DragonettePalette reviewPalette = DragonettePalette.Midnight;

        public DragonetteDevelopmentStage Stage { get; private set; } = DragonetteDevelopmentStage.Adolescent;

        public DragonettePalette ReviewPalette => reviewPalette;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Register()
        {
            // Sets up an isolated save before any scene loads, so a verification run does not
            // share save data with normal play.
            if (System.Environment.GetCommandLineArgs().Contains("-midnightStageVerify"))
            { DradeRaSave.BeginIsolatedContractTest("MidnightStageVerify." + Guid.NewGuid().ToString("N")); }
            // Removing before adding keeps the handler registered once even if this runs more than
            // once.
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (scene.name != "CartoonDargonVerySmall") return;
            if (System.Environment.GetCommandLineArgs().Contains("-noMidnightMovementPilot")) return;
            var settings = Resources.Load<MidnightMovementPilotSettings>(SettingsName);
            if (settings == null || !settings.EnabledForReview) return;
            // The pilot is added only when a root DragonOrigin has a Dragon child that carries the
            // controller and has no pilot yet.
            var origin = scene.GetRootGameObjects().FirstOrDefault(item => item.name == "DragonOrigin");
            var dragon = origin != null ? origin.transform.Find("Dragon") : null;
            if (dragon != null && dragon.GetComponent<WowDragonController>() != null && dragon.GetComponent<MidnightMovementPilot>() == null)
            {
                dragon.gameObject.AddComponent<MidnightMovementPilot>();
            }
        }

        private void Start()
        {
            var arguments = System.Environment.GetCommandLineArgs();
            // The verify flag implies the HUD, and the HUD implies review controls; two further
            // flags enable the controls without the HUD.
            showReviewHud = arguments.Contains("-midnightMovementReviewHud") || arguments.Contains("-midnightStageVerify");
            ReviewControlsEnabled = showReviewHud ||
                arguments.Contains("-dragonLocomotionReview") || arguments.Contains("-midnightAdultRunReview");
            player = GetComponent<WowDragonController>();
            settings = Resources.Load<MidnightMovementPilotSettings>(SettingsName);
            if (player == null || settings == null || settings.Catalog == null || player.visualAnimator == null)
            {
                Debug.LogError("Midnight movement pilot needs the catalog and the existing player visual.", this);
                enabled = false;
                return;
            }
            // The controller's visual is snapshotted before any selection, because
            // SelectStageInternal replaces it through SetReviewVisual.
            originalAnimator = player.visualAnimator;
            originalContacts = player.visualGroundContacts;
            originalClearance = player.visualGroundClearance;
            originalContactHeight = player.visualGroundContactHeight;
            Debug.Log($"MIDNIGHT_MOVEMENT_PILOT ready=True stage=Adolescent reviewControls={ReviewControlsEnabled} nativeLocomotion=True");
            // The review scene opens in the retained baseline. Later switches stay
            // explicit so Adolescent testing cannot trigger an expensive
            // background instantiation.
            if (IsStageNative(DragonetteDevelopmentStage.Adolescent))
            {
                // Force is needed because Stage already starts as Adolescent, and an unforced call
                // would return early without setting anything up.
                SelectStageInternal(DragonetteDevelopmentStage.Adolescent, true);
            }
            if (System.Environment.GetCommandLineArgs().Contains("-midnightStageVerify"))
            {
                StartCoroutine(VerifyStages());
            }
        }

        public bool ReviewControlsEnabled { get; private set; }

        private void Update()
        {
            if (player == null || originalAnimator == null) return;
            // A non-native stage other than Adolescent cannot stay shown while the controller
            // flies or swims, so the pilot drops back to Adolescent.
            if (Stage != DragonetteDevelopmentStage.Adolescent && !IsStageNative(Stage) && (player.IsFlying || player.IsSwimming))
            {
                SelectStage(DragonetteDevelopmentStage.Adolescent);
                notice = "Returned to Adolescent for flight / swimming.";
            }
            // Review confirmations outrank movement. The tester decides
            // when the hatchling is dry and still before changing age.
            if (ReviewControlsEnabled && Time.timeScale > 0f && Input.GetKeyDown(KeyCode.F6))
            {
                // Shift steps backwards. Adding 5 keeps the sum non-negative when stepping back
                // from stage value 0, so (0 - 1 + 5) % 5 = 4 wraps to the last stage; the stage
                // enum is treated as five consecutive values from 0.
                int direction = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) ? -1 : 1;
                SelectStage((DragonetteDevelopmentStage)(((int)Stage + direction + 5) % 5));
            }
        }

        /// <summary>
        /// Player.Update samples locomotion before Animator.Update consumes
        /// the controller's temporary script override. Put the two intended
        /// axes back before LateUpdate evaluates the native state graph.
        /// </summary>
        private void LateUpdate()
        {
            // The delta is taken before the early return so previousPosition stays current even on
            // frames with non-native stages.
            var delta = transform.position - previousPosition;
            previousPosition = transform.position;
            if (!IsStageNative(Stage) || player == null || !player.enabled || Time.deltaTime <= 0f) return;
            Vector2 axes = player.AnimationMovementIntent;
            // The intended movement axes are written again here, after the controller's update, so
            // the native state graph reads them.
            player.visualAnimator.SetFloat("AxisX", axes.x);
            player.visualAnimator.SetFloat("AxisY", axes.y);
            // The controller owns swimming and grounded paw phase; the
            // emergent ground speed drives all three growth playbacks.
            if (player.IsFlying)
            {
                // Speed is zeroed in flight so that after landing the smoothing starts from rest.
                measuredGroundSpeed = 0f;
                return;
            }
            // Horizontal speed only, in world units per second; for example a step of (0.02, 0.01)
            // in x and z over 0.02 s gives about 0.0224 / 0.02 = 1.12.
            float observed = new Vector2(delta.x, delta.z).magnitude / Time.deltaTime;
            // Exponential smoothing with a 0.08 s time constant, independent of frame rate; at 60
            // fps the blend weight is 1 - e^-0.208 ≈ 0.19.
            measuredGroundSpeed = Mathf.Lerp(measuredGroundSpeed, observed, 1f - Mathf.Exp(-Time.deltaTime / 0.08f));
            Animator animator = player.visualAnimator;
            if (player.IsSwimming)
            {
                // SwimRate falls back to 1 when no profile is present.
                animator.SetFloat("SwimRate", activeProfile ? activeProfile.SwimPlayback(measuredGroundSpeed) : 1f);
                return;
            }
            // Below 0.06 units per second the Moving bool stays false even while the controller
            // reports walking.
            bool groundMoving = player.IsWalking && measuredGroundSpeed > 0.06f;
            animator.SetBool("Moving", groundMoving);
            if (usesNativeStrideSpeed)
            {
                // Dividing by the animator's world x scale expresses stride speed in the rig's
                // unscaled units; a speed of 1.2 at scale 0.5 gives 2.4. The Max guard avoids
                // dividing by a zero scale.
                animator.SetFloat("StrideSpeed", measuredGroundSpeed / Mathf.Max(0.001f, Mathf.Abs(animator.transform.lossyScale.x)));
                animator.SetFloat("MovementX", axes.x);
                animator.SetFloat("MovementZ", axes.y);
                animator.SetFloat("MovementSpeed", measuredGroundSpeed);
                return;
            }
            // Walk and run rates come from the profile's playback curve for the measured speed and
            // the profile's world scale, clamped to 0.05–8.
            animator.SetFloat("WalkRate", Mathf.Clamp(activeProfile.GroundPlayback("Walk", measuredGroundSpeed, activeProfile.transform.lossyScale.x), 0.05f, 8f));
            // Backwards motion is AxisY below -0.15. Without a profile, the fallback gives 0.26 /
            // 0.6 / 0.3 ≈ 1.44 backwards or 0.24 / 0.6 / 0.3 ≈ 1.33 forwards.
            float directionalSpeed = activeProfile ? activeProfile.DirectionalSpeed(animator.GetFloat("AxisY") < -0.15f) :
                (animator.GetFloat("AxisY") < -0.15f ? 0.26f : 0.24f) / AdultWalkDuty / AdultWalkCycle;
            // DirectionalRate is speed over scaled directional speed, clamped to 0.05–4; at scale
            // 1, a speed of 2 against 1.33 gives 1.5.
            animator.SetFloat("DirectionalRate", Mathf.Clamp(measuredGroundSpeed / Mathf.Max(0.01f, directionalSpeed * animator.transform.lossyScale.x), 0.05f, 4f));
            animator.SetFloat("RunRate", Mathf.Clamp(activeProfile.GroundPlayback("Run", measuredGroundSpeed, activeProfile.transform.lossyScale.x), 0.05f, 8f));
        }

        /// <summary>
        /// Adult counts as native in every case. Other stages count as native only when the current
        /// palette's catalog entry carries a motion profile, so before settings load only Adult is
        /// native.
        /// </summary>
        private bool IsStageNative(DragonetteDevelopmentStage stage)
        { return stage == DragonetteDevelopmentStage.Adult || (settings != null && settings.Catalog != null && settings.Catalog.TryGet(reviewPalette, stage, out var prefab) && prefab.GetComponent<MidnightStageMotionProfile>() != null); }

        public string ReviewNotice => notice;
        /// <summary>
        /// Unforced selection, which returns true without work when the stage is already shown.
        /// </summary>
        public bool SelectStage(DragonetteDevelopmentStage next)
        {
            return SelectStageInternal(next, false);
        }
        /// <summary>Replaces the catalog-backed age set without broadly switching
        /// palettes. The caller owns the per-owner preference and the confirmation;
        /// this rebuilds only after a catalog that declares all five ages is ready.</summary>
        public bool SelectCatalogPaletteForReview(DragonettePalette palette)
        {
            // Available only in the editor or with the locomotion review flag.
            if (!Application.isEditor && !System.Environment.GetCommandLineArgs().Contains("-dragonLocomotionReview")) return false;
            if (!Enum.IsDefined(typeof(DragonettePalette), palette) || !settings || !settings.Catalog || !player) return false;
            // Choosing the current palette succeeds without a rebuild.
            if (palette == reviewPalette) return true;
            // The switch needs a grounded controller and a catalog entry with a motion profile for
            // every stage; otherwise nothing changes and false is returned.
            if (!player.IsOnGround || player.IsFlying || player.IsSwimming) return false;
            foreach (DragonetteDevelopmentStage stage in Enum.GetValues(typeof(DragonetteDevelopmentStage)))
            {
                if (!settings.Catalog.TryGet(palette, stage, out var candidate) || !candidate.GetComponent<MidnightStageMotionProfile>()) return false;
            }
            // Old previews are destroyed and both caches cleared, so the forced reselection
            // rebuilds the current stage from the new palette.
            RestoreOriginalVisual();
            foreach (var instance in instances.Values) { if (instance) Destroy(instance); }
            instances.Clear();
            authoredVisualRotations.Clear();
            reviewPalette = palette;
            return SelectStageInternal(Stage, true);
        }

        private bool SelectStageInternal(DragonetteDevelopmentStage next, bool force)
        {
            // Undefined enum values are rejected before any lookup.
            if (player == null || originalAnimator == null || !Enum.IsDefined(typeof(DragonetteDevelopmentStage), next)) return false;
            if (next == Stage && !force) return true;
            bool nativeNext = IsStageNative(next);
            // The retained player rig is used only for Adolescent when that age has no native
            // prefab.
            bool usesAuthoredVisual = next == DragonetteDevelopmentStage.Adolescent && !nativeNext;
            // Leaving Adolescent requires being on dry ground; returning to Adolescent is allowed
            // from any state.
            if (next != DragonetteDevelopmentStage.Adolescent)
            {
                if (player.IsFlying || player.IsSwimming || !player.IsOnGround)
                {
                    notice = "Land on dry ground to compare ages.";
                    return false;
                }
            }
            Animator animator; Transform[] contacts;
            if (usesAuthoredVisual)
            {
                animator = originalAnimator; contacts = originalContacts;
            }
            else
            {
                if (!instances.TryGetValue(next, out var instance))
                {
                    if (!settings.Catalog.TryGet(reviewPalette, next, out var prefab))
                    { notice = $"Midnight {next} is missing from the catalog."; Debug.LogError(notice, this); return false; }
                    // The prefab is instantiated as a child of the player, so it follows the
                    // controller's transform.
                    instance = Instantiate(prefab, transform);
                    bool nativeAdult = nativeNext;
                    instance.name = reviewPalette + " " + next + " — Movement Review";
                        if (nativeAdult)
                    {
                        foreach (var skinned in instance.GetComponentsInChildren<SkinnedMeshRenderer>(true)) { skinned.quality = SkinQuality.Bone4; }
                    }
                    // Any HatchlingLocomotionAnimator on the prefab is disabled so that only this
                    // component and the controller drive the animator.
                    foreach (var autonomous in instance.GetComponentsInChildren<HatchlingLocomotionAnimator>(true)) { autonomous.enabled = false; }
                    animator = instance.GetComponentInChildren<Animator>(true);
                    contacts = FindContacts(instance);
                    // A preview is discarded when it has no animator, no controller or any missing
                    // contact bone.
                    if (animator == null || animator.runtimeAnimatorController == null || contacts.Any(item => item == null))
                    {
                        Destroy(instance);
                        notice = $"Midnight {next} has an incomplete rig; see the review report.";
                        Debug.LogError(notice, this); return false;
                    }
                    // Root motion is off because the controller, not the clips, moves the body.
                    animator.applyRootMotion = false;
                    if (nativeAdult) RequireAdultSkinning();
                    // These previews are native review identities, never
                    // shared prefabs.
                    animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                    // Rebind and a zero-length update pose the rig before its bounds are measured.
                    animator.Rebind(); animator.Update(0f);
                    float evaluatedHeight = MeasureHeight(instance);
                    // A non-finite or near-zero height rejects the preview, and RestoreSkinning
                    // undoes the skin-weight change made just above.
                    if (!float.IsFinite(evaluatedHeight) || evaluatedHeight <= 0.001f)
                    {
                        Destroy(instance); RestoreSkinning();
                        Debug.LogError($"Midnight {next} has invalid evaluated bounds.", this); return false;
                    }
                    // The scale factor is target height times the size multiplier over measured
                    // height; with a multiplier of 1, an Adult measuring 3.9 is scaled by 1.95 /
                    // 3.9 = 0.5.
                    instance.transform.localScale *= ReviewHeight(next) * DragonetteVisualSize.Multiplier(reviewPalette, next) / evaluatedHeight;
                    instances.Add(next, instance);
                    // The evaluated pose is neutral; capture the native
                    // stand transform before another age turns the object off.
                    authoredVisualRotations.Add(next, animator.transform.localRotation);
                }
                // Animator and contacts are fetched again, so the cached path and the new path end
                // with the same references.
                animator = instance.GetComponentInChildren<Animator>(true);
                contacts = FindContacts(instance);
                instance.SetActive(true);
            }
            // Only the selected preview stays active, and the retained rig is visible only when it
            // is the one in use.
            foreach (var pair in instances) pair.Value.SetActive(pair.Key == next);
            originalAnimator.gameObject.SetActive(usesAuthoredVisual);
            animator.gameObject.SetActive(true);
            // Native stages hold four-bone skinning; other stages give back the prior global
            // setting.
            if (nativeNext) RequireAdultSkinning(); else RestoreSkinning();
            if (!usesAuthoredVisual)
            {
                // Native previews are distinct sandbox models. Put the
                // neutral stand transform back: turning an evaluated clip
                // into a facing yaw here is what dropped the body into water.
                animator.transform.localRotation = authoredVisualRotations[next];
                // Evaluate the new age before comparing its bounds with the
                // controller capsule, then anchor body centre to collider
                // centre and contacts to the exact collider bottom.
                animator.Rebind(); animator.Update(0f);
                Bounds capsule = GetComponent<Collider>().bounds;
                // The mean contact position moves to the collider's horizontal centre and the
                // lowest contact to the collider bottom. With the capsule centred at x = z = 0 and
                // bottom at 0, contacts averaging (0.1, -0.2) in x and z with lowest y 0.05 shift
                // the rig by (-0.1, -0.05, 0.2).
                Vector3 source = contacts.Aggregate(Vector3.zero, (sum, item) => sum + item.position) / contacts.Length;
                animator.transform.position += new Vector3(capsule.center.x - source.x, capsule.min.y - contacts.Min(item => item.position.y), capsule.center.z - source.z);
            }
            // Previews get zero clearance and contact height because their contacts already sit on
            // the collider bottom; the retained rig keeps its own values.
            player.SetReviewVisual(animator, contacts, usesAuthoredVisual ? originalClearance : 0f, usesAuthoredVisual ? originalContactHeight : 0f);
            activeProfile = animator.GetComponentInParent<MidnightStageMotionProfile>();
            usesNativeStrideSpeed = animator.parameters.Any(parameter => parameter.name == "StrideSpeed" && parameter.type == AnimatorControllerParameterType.Float);
            if (nativeNext)
            {
                // Each seam is snapshotted only if it is not already held, so the values kept are
                // those from before the first native stage.
                if (previousGroundSpeeds == null)
                {
                    Vector3 live = new Vector3(player.walkSpeed, player.runSpeed, player.sprintSpeed);
                    previousGroundSpeeds = live;
                }
                if (previousSwimSpeed == null) previousSwimSpeed = player.swimSpeed;
                if (previousAdultPhysics == null)
                {
                    previousAdultPhysics = new Vector3(player.jumpVelocity, player.swimSampleHeight, player.swimSurfaceSubmergeDepth);
                }
                // Gameplay jump/swim seams are temporarily age-native; the
                // retained previous ages restore their authored values below.
                player.jumpVelocity = 8.8f;
                Bounds capsule = GetComponent<Collider>().bounds;
                // The swim sample height needs a Transform named Chest under the animator, and
                // Enumerable.First throws if there is none.
                Transform chest = animator.GetComponentsInChildren<Transform>().First(b => b.name == "Chest");
                // Chest height as a 0–1 fraction of the capsule; a chest 1.2 above a capsule
                // bottom at 0 with a capsule height of 1.6 gives 0.75.
                player.swimSampleHeight = Mathf.Clamp01((chest.position.y - capsule.min.y) / capsule.size.y);
                player.swimSurfaceSubmergeDepth = 0.025f;
                player.walkSpeed = activeProfile.WorldWalkSpeed;
                player.runSpeed = activeProfile.WorldRunSpeed;
                player.swimSpeed = activeProfile.Pace.swim;
                // Sprint is tied to run speed, so native stages have no faster sprint.
                player.sprintSpeed = player.runSpeed;
                // An existing foot-placement component is reused, and the rotary run mode is set
                // before Initialize binds it to the controller and animator.
                MidnightAdultFootPlacement placement = animator.GetComponent<MidnightAdultFootPlacement>();
                if (placement == null) placement = animator.gameObject.AddComponent<MidnightAdultFootPlacement>();
                placement.UseRotaryRun = next == DragonetteDevelopmentStage.Adult || (activeProfile && activeProfile.UsesRotaryRun);
                placement.Initialize(player, animator);
            }
            else RestoreGroundSpeeds();
            // Flight capacity comes from settings per stage; force is passed through unchanged.
            player.SetReviewFlightCapacity(settings.FlightCapacity(next), force);
            // Speed and position history are reset so the first frame of the new rig starts at
            // rest.
            Stage = next; previousPosition = transform.position; measuredGroundSpeed = 0f;
            notice = nativeNext ? "New design · stage-native movement review." :
                (next == DragonetteDevelopmentStage.Adolescent ? "Current player baseline." :
                (next == DragonetteDevelopmentStage.Young ? "Existing catalog rig — repair review pending." : "Previous design — replacement pending."));
            if (next == DragonetteDevelopmentStage.Hatchling) notice += " Wing-assisted jump; no sustained flight.";
            else if (next == DragonetteDevelopmentStage.Newborn) notice += " Too young for flight.";
            Debug.Log($"MIDNIGHT_MOVEMENT_PILOT selected={next} animator='{animator.name}' paws={contacts.Length} catalog=True saveChanged=False");
            return true;
        }

        /// <summary>
        /// Gameplay seams these ages temporarily overwrite: ground speeds
        /// plus jump impulse and swim-surface depth. The previous value is
        /// restored exactly, so the 8.8 impulse is not left behind after
        /// review. Snapshots are independent per seam.
        /// </summary>
        private void RestoreGroundSpeeds()
        {
            // Nothing happens when no ground speeds were captured. The swim and physics snapshots
            // are restored independently and each is cleared after use.
            if (previousGroundSpeeds == null || player == null) return;
            player.walkSpeed = previousGroundSpeeds.Value.x;
            player.runSpeed = previousGroundSpeeds.Value.y;
            player.sprintSpeed = previousGroundSpeeds.Value.z;
            previousGroundSpeeds = null;
            if (previousSwimSpeed != null) player.swimSpeed = previousSwimSpeed.Value;
            previousSwimSpeed = null;
            if (previousAdultPhysics != null)
            {
                player.jumpVelocity = previousAdultPhysics.Value.x;
                player.swimSampleHeight = previousAdultPhysics.Value.y;
                player.swimSurfaceSubmergeDepth = previousAdultPhysics.Value.z;
                previousAdultPhysics = null;
            }
        }
        /// <summary>
        /// The returned array always has four entries, in the order of the chosen name set, with
        /// null where a bone is missing; callers check for nulls.
        /// </summary>
        private static Transform[] FindContacts(GameObject instance)
        {
            var bones = instance.GetComponentsInChildren<Transform>(true);
            string[] names = bones.Any(item => item.name == "ForeContact.L")
                ? new[] { "ForeContact.L", "ForeContact.R", "HindContact.L", "HindContact.R" }
                : PawNames;
            return names.Select(name => bones.FirstOrDefault(bone => bone.name == name)).ToArray();
        }
        /// <summary>
        /// The prior value is kept once and the setting is only ever raised, never lowered.
        /// </summary>
        private void RequireAdultSkinning()
        {
            if (previousSkinWeights == null) previousSkinWeights = QualitySettings.skinWeights;
            if (QualitySettings.skinWeights < SkinWeights.FourBones) QualitySettings.skinWeights = SkinWeights.FourBones;
        }
        private void RestoreSkinning()
        {
            if (previousSkinWeights == null) return;
            // The prior value is put back only while the setting is still FourBones, so a change
            // made elsewhere in the meantime is kept.
            if (QualitySettings.skinWeights == SkinWeights.FourBones) QualitySettings.skinWeights = previousSkinWeights.Value;
            previousSkinWeights = null;
        }

        /// <summary>
        /// Target world heights per stage before the palette multiplier; any other value throws.
        /// </summary>
        public static float ReviewHeight(DragonetteDevelopmentStage stage)
        {
            switch (stage)
            {
                case DragonetteDevelopmentStage.Newborn: return 0.72f;
                case DragonetteDevelopmentStage.Hatchling: return 0.92f;
                case DragonetteDevelopmentStage.Young: return 1.18f;
                case DragonetteDevelopmentStage.Adult: return 1.95f;
                case DragonetteDevelopmentStage.Adolescent: return 1.55f;
                default: throw new ArgumentException("Unknown life stage.");
            }
        }
        /// <summary>
        /// Measures the world-space vertical extent of all baked skinned meshes in the current
        /// pose, and returns 0 when the instance has no skinned renderer.
        /// </summary>
        public static float MeasureHeight(GameObject instance)
        {
            Bounds bounds = default; bool found = false;
            var mesh = new Mesh();
            foreach (var skinned in instance.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                skinned.BakeMesh(mesh, false);
                foreach (Vector3 vertex in mesh.vertices)
                {
                    var world = skinned.transform.TransformPoint(vertex);
                    if (!found) { bounds = new Bounds(world, Vector3.zero); found = true; }
                    else bounds.Encapsulate(world);
                }
            }
            // The scratch mesh is destroyed with the call that suits play mode or edit mode.
            if (Application.isPlaying) Destroy(mesh); else DestroyImmediate(mesh);
            return found ? bounds.size.y : 0f;
        }

        private void OnGUI()
        {
            // Hidden while a pointer overlay is open; the style is built once, on first draw.
            if (!showReviewHud || player == null || !enabled || DradeRaplayHud.IsPointerOverlayOpen) return;
            if (labelStyle == null)
            {
                labelStyle = new GUIStyle(GUI.skin.label) { fontSize = 14, alignment = TextAnchor.MiddleCenter };
            }
            // A 560 by 62 pixel panel, centred horizontally and 84 pixels above the bottom of the
            // screen.
            var panel = new Rect((Screen.width - 560f) * .5f, Screen.height - 84f, 560f, 62f);
            GUI.Box(panel, GUIContent.none);
            GUI.Label(new Rect(panel.x, panel.y + 3f, panel.width, 26f),
                $"MIDNIGHT  ·  {Stage}     F6 next age  /  Shift+F6 previous", labelStyle);
            GUI.Label(new Rect(panel.x, panel.y + 29f, panel.width, 26f), notice, labelStyle);
        }

        private IEnumerator VerifyStages()
        {
            // After a 5 second settle, each stage is selected, given 2 seconds, checked and
            // logged; the first failure stops the run.
            yield return new WaitForSeconds(5f);
            foreach (DragonetteDevelopmentStage stage in Enum.GetValues(typeof(DragonetteDevelopmentStage)))
            {
                bool selected = SelectStage(stage);
                yield return new WaitForSeconds(2f);
                if (!selected)
                {
                    Debug.LogError($"MIDNIGHT_STAGE_VERIFY pass=False stage={stage}");
                    yield break;
                }
                var animator = player.visualAnimator;
                // The new Adult and Adolescent visuals annex the one
                // controller and hide the retained comparison clone.
                bool pass = Stage == stage &&
                    animator != null && animator.isActiveAndEnabled &&
                    player.visualGroundContacts.All(item => item != null) &&
                    GetComponentsInChildren<Animator>().Count(item => item.isActiveAndEnabled) == 1;
                var renderers = animator.GetComponentsInChildren<SkinnedMeshRenderer>();
                // QualitySettings caps every skinned renderer. Make the
                // default test fail—not merely log—if Bone4 cannot survive
                // the render frame.
                if (stage == DragonetteDevelopmentStage.Adult)
                {
                    // Adult also requires Bone4 on every renderer of the rig; the log reads the
                    // first renderer, so the rig needs at least one.
                    pass &= renderers.All(renderer => renderer.quality == SkinQuality.Bone4);
                    Debug.Log($"MIDNIGHT_ADULT_SKINNING global={QualitySettings.skinWeights} renderer={renderers[0].quality}");
                }
                Bounds bounds = renderers[0].bounds;
                foreach (var renderer in renderers.Skip(1)) bounds.Encapsulate(renderer.bounds);
                // Infinite flight capacity prints as Unlimited; finite values use one decimal in
                // invariant culture.
                string flightSeconds = float.IsPositiveInfinity(player.FlightCapacitySeconds) ? "Unlimited" :
                    player.FlightCapacitySeconds.ToString("F1", System.Globalization.CultureInfo.InvariantCulture);
                Debug.Log($"MIDNIGHT_STAGE_VERIFY pass={pass} stage={stage} renderedHeight={bounds.size.y:F3} centreOffset={bounds.center - transform.position} flightSeconds={flightSeconds}");
                if (!pass) yield break;
                // One screenshot per passing stage goes to the persistent data path.
                ScreenCapture.CaptureScreenshot(Path.Combine(Application.persistentDataPath, $"MidnightPilot_{stage}.png"));
                yield return new WaitForSeconds(.5f);
            }
            // The run ends by going back to Adolescent.
            SelectStage(DragonetteDevelopmentStage.Adolescent);
            Debug.Log("MIDNIGHT_STAGE_VERIFY complete=True restored=Adolescent");
        }

        private void OnDisable() { RestoreOriginalVisual(); }
        /// <summary>
        /// Hides previews, gives the retained rig back to the controller, clears the flight
        /// override and restores skinning and gameplay values; previews stay cached so selecting
        /// again does not instantiate them anew.
        /// </summary>
        private void RestoreOriginalVisual()
        {
            foreach (var instance in instances.Values) { if (instance) instance.SetActive(false); }
            if (originalAnimator && player)
            {
                originalAnimator.gameObject.SetActive(true);
                player.SetReviewVisual(originalAnimator, originalContacts, originalClearance, originalContactHeight);
            }
            if (player) player.SetReviewFlightCapacity(null, false);
            RestoreSkinning();
            RestoreGroundSpeeds();
        }
        /// <summary>
        /// Restores the same overrides as on disable and then destroys every cached preview.
        /// </summary>
        private void OnDestroy()
        {
            if (player) player.SetReviewFlightCapacity(null, false);
            RestoreSkinning();
            RestoreGroundSpeeds();
            foreach (var instance in instances.Values) { if (instance != null) Destroy(instance); }
        }
    }
}
