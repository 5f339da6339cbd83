/*
 * Builds a runtime review gallery that plays dragonette animation clips on copies of character
 * prefabs, apart from the running scene. Show reads command-line overrides for palette and stage,
 * then Open freezes game time, disables every scene camera and canvas, and builds a root with its
 * own orthographic camera, two lights and a set of preview instances. Each preview owns a
 * LoopingPreview, a manually updated playable graph that samples one clip and moves the instance
 * for travel, jumps and foot grounding. Update advances all previews from unscaled time, so they
 * keep playing at time scale zero. OnGUI draws selectors whose clicks rebuild the previews, and
 * Close restores the recorded scene state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace DradeRa.Creatures.Dragonettes
{
    public sealed class DragonetteAnimationGallery : MonoBehaviour
    {
        /// <summary>
        /// Base action list: the seven columns of the all-stages grid, and the fallback for
        /// SelectedStates when no palette-specific set qualifies. Column 3 ("Fly") sits at x 0.
        /// </summary>
        private static readonly string[] States =
        {
            "Idle", "Walk", "Run", "Jump", "Fly", "Swim", "Sit"
        };

        /// <summary>
        /// Thirteen actions, chosen only for the Midnight palette when SelectedStates reaches its
        /// fourth branch.
        /// </summary>
        private static readonly string[] AdultStates =
        {
            "Idle", "Walk", "Run", "Jump", "Fly", "Swim", "Sit",
            "WalkBackward", "StepLeft", "StepRight", "Hover",
            "FlyBackward", "SwimBackward"
        };

        /// <summary>
        /// Eleven actions with "Flap" in place of the flying actions. Used for Newborn when the
        /// palette set has a flap clip.
        /// </summary>
        private static readonly string[] NewbornStates =
        {
            "Idle", "Walk", "Run", "Jump", "Swim", "Sit",
            "WalkBackward", "StepLeft", "StepRight", "SwimBackward", "Flap"
        };

        /// <summary>
        /// Newborn list plus Eating and Sleep, 13 entries. SelectedStageColumns checks for exactly
        /// this count to pick five columns.
        /// </summary>
        private static readonly string[] HatchlingStates =
            NewbornStates.Concat(new[] { "Eating", "Sleep" }).ToArray();

        /// <summary>
        /// Drops "Flap" (10 left) and appends five, giving 15 entries. SelectedStageColumns matches
        /// that count for Young, Adolescent and Adult.
        /// </summary>
        private static readonly string[] YoungStates =
            NewbornStates.Where(a => a != "Flap")
                .Concat(new[] { "Fly", "Hover", "FlyBackward", "Eating", "Sleep" })
                .ToArray();

        /// <summary>
        /// Picks the action list for the selected-stage layout from the first branch that holds.
        /// Only paletteStageAnimations is inspected, never stageAnimations, and the list is
        /// recomputed on every read. Example: Midnight Adult with a palette set holding eating and
        /// fly clips gets YoungStates (15), not AdultStates, because the first branch wins.
        /// </summary>
        private string[] SelectedStates =>
            (selectedStage == DragonetteDevelopmentStage.Young ||
             selectedStage == DragonetteDevelopmentStage.Adolescent ||
             selectedStage == DragonetteDevelopmentStage.Adult) &&
            paletteStageAnimations.Any(set => set.palette == selectedPalette &&
                                              set.animations.stage == selectedStage &&
                                              set.animations.eating != null &&
                                              set.animations.fly != null)
                ? YoungStates
                : selectedStage == DragonetteDevelopmentStage.Hatchling &&
                  paletteStageAnimations.Any(set => set.palette == selectedPalette &&
                                                    set.animations.stage == selectedStage &&
                                                    set.animations.flap != null)
                    ? HatchlingStates
                    : selectedStage == DragonetteDevelopmentStage.Newborn &&
                      paletteStageAnimations.Any(set => set.palette == selectedPalette &&
                                                        set.animations.stage == selectedStage &&
                                                        set.animations.flap != null)
                        ? NewbornStates
                        : selectedPalette == DragonettePalette.Midnight &&
                          (selectedStage == DragonetteDevelopmentStage.Adult ||
                           paletteStageAnimations.Any(set => set.palette == selectedPalette &&
                                                            set.animations.stage == selectedStage &&
                                                            set.animations.walkBackward != null))
                            ? AdultStates
                            : States;

        /// <summary>
        /// Display text for an action name in the selected-stage layout. Unlisted names, such as
        /// "Idle", pass through unchanged.
        /// </summary>
        private string ActionLabel(string action)
        {
            // Flying actions can appear for Midnight Newborn or Hatchling only when those stages
            // fall through to AdultStates, and they get a suffix marking them as poses.
            if (selectedPalette == DragonettePalette.Midnight &&
                (selectedStage == DragonetteDevelopmentStage.Newborn ||
                 selectedStage == DragonetteDevelopmentStage.Hatchling) &&
                (action == "Fly" || action == "Hover" || action == "FlyBackward"))
            {
                return action + " (pose test only)";
            }

            return action switch
            {
                "Flap" => "Wing practice",
                "WalkBackward" => "Walk backward",
                "StepLeft" => "Sidestep left",
                "StepRight" => "Sidestep right",
                "Hover" => "Hover / idle flight",
                "FlyBackward" => "Fly backward",
                "SwimBackward" => "Swim backward",
                _ => action
            };
        }
        /// <summary>
        /// Actions whose preview root slides across its cell each cycle (Jump included). Idle, Sit,
        /// Hover, Flap, Eating and Sleep stay in place.
        /// </summary>
        private static readonly HashSet<string> TravellingStates =
            new(StringComparer.Ordinal) {
                "Walk", "Run", "Jump", "Fly", "Swim", "WalkBackward",
                "StepLeft", "StepRight", "FlyBackward", "SwimBackward"
            };
        /// <summary>
        /// Parallel to CharacterNames: index i of a palette here is the index of its display name.
        /// Both arrays have eight entries, and the button rows and SelectedCharacterName rely on
        /// that alignment.
        /// </summary>
        private static readonly DragonettePalette[] CharacterPalettes =
        {
            DragonettePalette.Purple, DragonettePalette.GoldGreen, DragonettePalette.Pink,
            DragonettePalette.Teal, DragonettePalette.RedOrange, DragonettePalette.Lime,
            DragonettePalette.White, DragonettePalette.Midnight
        };
        private static readonly string[] CharacterNames =
            { "Violet", "Rosie", "Blaze", "Tide", "Glimmer", "Fern", "Gale", "Midnight" };

        /// <summary>
        /// One clip slot per action for a single development stage. Serializable so it can be
        /// filled in the inspector.
        /// </summary>
        [Serializable]
        public struct StageAnimationSet
        {
            public DragonetteDevelopmentStage stage;
            public AnimationClip idle;
            public AnimationClip walk;
            public AnimationClip run;
            public AnimationClip jump;
            public AnimationClip fly;
            public AnimationClip swim;
            public AnimationClip sit;
            public AnimationClip walkBackward;
            public AnimationClip stepLeft;
            public AnimationClip stepRight;
            public AnimationClip hover;
            public AnimationClip flyBackward;
            public AnimationClip swimBackward;
            public AnimationClip flap;
            public AnimationClip eating;
            public AnimationClip sleep;

            /// <summary>
            /// Maps an action name to its slot. Unknown names and unassigned slots both yield null,
            /// which callers treat as "no preview for this cell".
            /// </summary>
            public AnimationClip Clip(string animationName)
            {
                return animationName switch
                {
                    "Flap" => flap,
                    "Eating" => eating,
                    "Sleep" => sleep,
                    "Idle" => idle,
                    "Walk" => walk,
                    "Run" => run,
                    "Jump" => jump,
                    "Fly" => fly,
                    "Swim" => swim,
                    "Sit" => sit,
                    "WalkBackward" => walkBackward,
                    "StepLeft" => stepLeft,
                    "StepRight" => stepRight,
                    "Hover" => hover,
                    "FlyBackward" => flyBackward,
                    "SwimBackward" => swimBackward,
                    _ => null,
                };
            }
        }

        /// <summary>
        /// Prefab source, queried by palette and stage. Open refuses to run without it.
        /// </summary>
        [SerializeField] private DragonetteVisualCatalog catalog;
        /// <summary>
        /// Fallback clips per stage, used by Clip only when no palette-specific set exists for the
        /// selected palette and stage.
        /// </summary>
        [SerializeField] private StageAnimationSet[] stageAnimations = Array.Empty<StageAnimationSet>();
        /// <summary>
        /// Clips for a palette and stage pair. A match here takes precedence over stageAnimations
        /// and also drives the choice in SelectedStates.
        /// </summary>
        [SerializeField] private PaletteStageAnimationSet[] paletteStageAnimations = Array.Empty<PaletteStageAnimationSet>();
        /// <summary>
        /// Palette and stage whose focusedAnimations are shown in the focused five-column layout.
        /// RefreshFocusedStage can move focusedStage.
        /// </summary>
        [SerializeField] private DragonettePalette focusedPalette = DragonettePalette.White;
        [SerializeField] private DragonetteDevelopmentStage focusedStage = DragonetteDevelopmentStage.Adolescent;
        /// <summary>
        /// A non-empty array switches the UI from the all-stages grid to the per-character
        /// selectors and the focused or selected-stage layouts.
        /// </summary>
        [SerializeField] private FocusedAnimation[] focusedAnimations = Array.Empty<FocusedAnimation>();
        /// <summary>
        /// Per-stage lists that RefreshFocusedStage copies into focusedAnimations when the matching
        /// stage is selected.
        /// </summary>
        [SerializeField] private FocusedStageAnimationSet[] focusedStageAnimationSets = Array.Empty<FocusedStageAnimationSet>();

        private GameObject galleryRoot;
        private GameObject characterPreviewRoot;
        private Camera galleryCamera;
        /// <summary>
        /// Quality skin-weight setting saved before it is raised for Midnight review. Null means
        /// there is nothing to restore.
        /// </summary>
        private SkinWeights? previousAdultSkinWeights;
        private bool open;
        /// <summary>
        /// Enabled flags of scene cameras captured on open, written back on close.
        /// </summary>
        private readonly List<CameraState> cameraStates = new();
        private readonly List<CanvasState> canvasStates = new();
        /// <summary>
        /// Time scale saved on open, because the gallery sets it to zero while shown.
        /// </summary>
        private float previousTimeScale = 1f;
        /// <summary>
        /// Created lazily in OnGUI, because GUI.skin is only available during GUI calls.
        /// </summary>
        private GUIStyle headingStyle;
        private GUIStyle labelStyle;
        /// <summary>
        /// Each entry owns a playable graph and possibly a mesh, so entries are disposed before the
        /// list is cleared.
        /// </summary>
        private readonly List<LoopingPreview> loopingPreviews = new();
        private int previewCount;
        private bool showCharacterDropdown;
        private DragonettePalette selectedPalette = DragonettePalette.White;
        private DragonetteDevelopmentStage selectedStage = DragonetteDevelopmentStage.Adolescent;
        private PreviewView selectedView = PreviewView.Right;
        /// <summary>
        /// One icon per stage, in Enum.GetValues order, built on first use and indexed like the
        /// stage buttons.
        /// </summary>
        private Texture2D[] stageSilhouettes;
        /// <summary>
        /// Review controls: reviewStep is a one-shot offset in seconds, added by frame stepping and
        /// consumed then zeroed by the next Update. reviewPlaybackRate scales unscaled frame time.
        /// </summary>
        private bool reviewPaused;
        private double reviewStep;
        private float reviewPlaybackRate = 0.25f;

        /// <summary>
        /// True between a successful Open and the next Close.
        /// </summary>
        public bool IsOpen => open;

        /// <summary>
        /// Null arrays become empty so later loops need no null checks. Focused fields are left
        /// alone, and an open gallery is not rebuilt.
        /// </summary>
        public void Configure(DragonetteVisualCatalog visualCatalog, StageAnimationSet[] animations,
                              PaletteStageAnimationSet[] paletteAnimations = null)
        {
            catalog = visualCatalog;
            stageAnimations = animations ?? Array.Empty<StageAnimationSet>();
            paletteStageAnimations = paletteAnimations ?? Array.Empty<PaletteStageAnimationSet>();
        }

        [Serializable]
        public struct FocusedAnimation
        {
            public string label;
            public AnimationClip clip;
            public bool travels;
            public bool staysGrounded;
        }

        /// <summary>
        /// Also sets the selection to the focused pair, so the next Open builds the focused layout.
        /// </summary>
        public void ConfigureFocused(DragonetteVisualCatalog visualCatalog, DragonettePalette palette,
                                     DragonetteDevelopmentStage stage,
                                     FocusedAnimation[] animations)
        {
            catalog = visualCatalog;
            focusedPalette = palette;
            focusedStage = stage;
            focusedAnimations = animations ?? Array.Empty<FocusedAnimation>();
            selectedPalette = palette;
            selectedStage = stage;
        }

        [Serializable]
        public struct FocusedStageAnimationSet
        {
            public DragonetteDevelopmentStage stage;
            public FocusedAnimation[] animations;
        }

        [Serializable]
        public struct PaletteStageAnimationSet
        {
            public DragonettePalette palette;
            public StageAnimationSet animations;
        }

        /// <summary>
        /// RefreshFocusedStage copies defaultStage's list into focusedAnimations. If that stage has
        /// no non-empty entry, the previous focusedAnimations and focusedStage stay in effect.
        /// </summary>
        public void ConfigureFocusedStages(DragonetteVisualCatalog visualCatalog, DragonettePalette palette,
                                           DragonetteDevelopmentStage defaultStage,
                                           FocusedStageAnimationSet[] animationSets)
        {
            catalog = visualCatalog;
            focusedPalette = palette;
            focusedStageAnimationSets = animationSets ?? Array.Empty<FocusedStageAnimationSet>();
            selectedPalette = palette;
            selectedStage = defaultStage;
            RefreshFocusedStage();
        }

        /// <summary>
        /// Command-line overrides run in order and later ones win. "-midnightGalleryStage=Young"
        /// selects Midnight Young, a later "-midnightAdultGalleryVerify" switches to Adult, and the
        /// generic stage and palette flags then override each field alone. Split('=')[1] keeps the
        /// text between the first and second '='. If the gallery is already open, SetOpen ignores
        /// the call, so changed selections wait for the next rebuild.
        /// </summary>
        public void Show()
        {
            var stageArg = System.Environment.GetCommandLineArgs().FirstOrDefault(
                arg => arg.StartsWith("-midnightGalleryStage=", StringComparison.Ordinal));
            if (stageArg != null &&
                Enum.TryParse(stageArg.Split('=')[1], out DragonetteDevelopmentStage requestedMidnightStage))
            {
                selectedPalette = DragonettePalette.Midnight;
                selectedStage = requestedMidnightStage;
            }
            if (System.Environment.GetCommandLineArgs()
                .Contains("-midnightAdultGalleryVerify"))
            {
                selectedPalette = DragonettePalette.Midnight;
                selectedStage = DragonetteDevelopmentStage.Adult;
            }
            var requestedStageArg = System.Environment.GetCommandLineArgs().FirstOrDefault(
                arg => arg.StartsWith("-dragonetteGalleryStage=", StringComparison.Ordinal));
            // Enum.TryParse also accepts numeric text, so IsDefined rejects numbers that name no
            // stage.
            if (requestedStageArg != null &&
                Enum.TryParse(requestedStageArg.Split('=')[1],
                              out DragonetteDevelopmentStage requestedStage) &&
                Enum.IsDefined(typeof(DragonetteDevelopmentStage), requestedStage))
                selectedStage = requestedStage;
            var requestedPaletteArg = System.Environment.GetCommandLineArgs().FirstOrDefault(
                arg => arg.StartsWith("-dragonetteGalleryPalette=", StringComparison.Ordinal));
            if (requestedPaletteArg != null &&
                Enum.TryParse(requestedPaletteArg.Split('=')[1],
                              out DragonettePalette requestedPalette) &&
                Enum.IsDefined(typeof(DragonettePalette), requestedPalette))
                selectedPalette = requestedPalette;
            SetOpen(true);
        }

        public void Hide()
        {
            SetOpen(false);
        }

        /// <summary>
        /// Runs only while open. Keyboard controls mirror the on-screen playback buttons.
        /// </summary>
        private void Update()
        {
            if (!open) return;
            if (Input.GetKeyDown(KeyCode.Space)) reviewPaused = !reviewPaused;
            if (Input.GetKeyDown(KeyCode.RightArrow))
            {
                reviewPaused = true;
                // One step is 1/60 s of review time, applied before any pace multiplier a preview
                // adds.
                reviewStep += 1.0 / 60.0;
            }
            if (Input.GetKeyDown(KeyCode.LeftArrow))
            {
                reviewPaused = true;
                reviewStep -= 1.0 / 60.0;
            }
            // Uses unscaled time, because Open sets Time.timeScale to zero. At 0.25× and 60 fps an
            // unpaused frame advances about 0.0042 s. A paused frame with one right-arrow press
            // advances exactly 1/60 s.
            var delta = reviewStep + (reviewPaused
                ? 0.0
                : Time.unscaledDeltaTime * reviewPlaybackRate);
            // Clearing the step makes each key or button press move the previews once.
            reviewStep = 0.0;
            foreach (var preview in loopingPreviews)
                preview.Advance(delta);
            // Escape is checked after advancing, so the last frame still evaluates before Close
            // destroys the previews.
            if (Input.GetKeyDown(KeyCode.Escape))
                Hide();
        }

        /// <summary>
        /// Restores cameras, canvases, time scale and skin weights if the component is disabled or
        /// destroyed while the gallery is shown.
        /// </summary>
        private void OnDisable()
        {
            if (open) SetOpen(false);
        }

        /// <summary>
        /// Ignores repeated requests, so Open and Close never run twice in a row and never record
        /// the gallery's own changes as the scene's state.
        /// </summary>
        private void SetOpen(bool value)
        {
            if (value == open) return;
            if (value) Open();
            else Close();
        }

        private void Open()
        {
            // Returns before open is set, so no scene state is touched and SetOpen(true) can be
            // tried again later.
            if (catalog == null)
            {
                Debug.LogError("Dragonette animation gallery has no visual catalog.", this);
                return;
            }

            open = true;
            // The time scale is saved before zeroing so Close can put back whatever the scene
            // used.
            previousTimeScale = Time.timeScale;
            Time.timeScale = 0f;

            cameraStates.Clear();
            // Includes inactive objects, and stores each prior enabled flag before disabling. The
            // gallery camera is only created afterwards in BuildGallery, so it is neither captured
            // nor disabled.
            foreach (var camera in FindObjectsByType<Camera>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (camera == null) continue;
                cameraStates.Add(new CameraState(camera, camera.enabled));
                camera.enabled = false;
            }

            canvasStates.Clear();
            foreach (var canvas in FindObjectsByType<Canvas>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (canvas == null) continue;
                canvasStates.Add(new CanvasState(canvas, canvas.enabled));
                canvas.enabled = false;
            }

            // Building happens last, after the scene has been silenced.
            BuildGallery();
        }

        private void Close()
        {
            open = false;
            // Destroying the root removes the camera, lights and every preview instance parented
            // under it.
            if (galleryRoot != null) Destroy(galleryRoot);
            galleryRoot = null;
            characterPreviewRoot = null;
            galleryCamera = null;
            // Graphs are destroyed explicitly because destroying the GameObjects does not release
            // them.
            foreach (var preview in loopingPreviews) preview.Dispose();
            loopingPreviews.Clear();

            // Null checks skip cameras or canvases destroyed while the gallery was open.
            foreach (var state in cameraStates)
                if (state.Camera != null) state.Camera.enabled = state.WasEnabled;
            cameraStates.Clear();
            foreach (var state in canvasStates)
                if (state.Canvas != null) state.Canvas.enabled = state.WasEnabled;
            canvasStates.Clear();

            Time.timeScale = previousTimeScale;
            RestoreAdultSkinWeights();
        }

        /// <summary>
        /// The root is parented under this component, and the camera is created before previews.
        /// CreateCamera frames by SelectedStates only here, so later view, stage or palette changes
        /// do not reframe it.
        /// </summary>
        private void BuildGallery()
        {
            galleryRoot = new GameObject("Dragonette Animation Gallery (Runtime)");
            galleryRoot.transform.SetParent(transform, false);
            galleryCamera = CreateCamera();
            // Two coloured directional lights from different angles, without shadows.
            CreateLight("Gallery Key", new Color(1f, 0.91f, 0.78f), 2.8f, new Vector3(25f, -35f, 0f));
            CreateLight("Gallery Fill", new Color(0.58f, 0.76f, 1f), 1.8f, new Vector3(330f, 25f, 0f));
            BuildCharacterPreviews();
        }

        private void RestoreAdultSkinWeights()
        {
            if (!previousAdultSkinWeights.HasValue)
                return;
            QualitySettings.skinWeights = previousAdultSkinWeights.Value;
            previousAdultSkinWeights = null;
        }

        /// <summary>
        /// Runs on open and on every selector click, replacing all previews. The layout is chosen
        /// as focused when the selection matches the focused pair, selected-stage when any focused
        /// list exists, and otherwise the full stage-by-action grid.
        /// </summary>
        private void BuildCharacterPreviews()
        {
            RefreshFocusedStage();
            // Midnight gets four-bone skinning when showing Adult, or when no focused list exists
            // (the all-stages grid).
            var elaborateHumanoidReview = selectedPalette == DragonettePalette.Midnight &&
                                          (selectedStage == DragonetteDevelopmentStage.Adult ||
                                           focusedAnimations.Length == 0);
            if (elaborateHumanoidReview)
            {
                // Keeps the first saved value across rebuilds, so a second rebuild does not record
                // the already raised setting as the original.
                var original = previousAdultSkinWeights ?? QualitySettings.skinWeights;
                previousAdultSkinWeights = original;
                if (QualitySettings.skinWeights < SkinWeights.FourBones)
                    QualitySettings.skinWeights = SkinWeights.FourBones;
            }
            else RestoreAdultSkinWeights();
            // The old graphs must be released before their instances are destroyed below.
            foreach (var preview in loopingPreviews) preview.Dispose();
            loopingPreviews.Clear();
            if (characterPreviewRoot != null)
            {
                // Destroy is deferred to the end of the frame, so the old root is deactivated
                // first to keep it from rendering beside the new one.
                characterPreviewRoot.SetActive(false);
                Destroy(characterPreviewRoot);
            }
            characterPreviewRoot = new GameObject(SelectedCharacterName + " Previews");
            characterPreviewRoot.transform.SetParent(galleryRoot.transform, false);
            previewCount = 0;
            if (focusedAnimations.Length > 0 &&
                selectedPalette == focusedPalette &&
                selectedStage == focusedStage)
            {
                BuildFocusedPreviews();
                return;
            }
            if (focusedAnimations.Length > 0)
            {
                BuildSelectedStagePreviews();
                return;
            }
            // Rows follow the stage enum's declaration order and columns follow States.
            var stages = (DragonetteDevelopmentStage[])Enum.GetValues(typeof(DragonetteDevelopmentStage));
            for (var row = 0; row < stages.Length; row++)
            {
                for (var column = 0; column < States.Length; column++)
                {
                    var stage = stages[row];
                    var state = States[column];
                    // A missing prefab leaves its cell empty without creating an instance, and the
                    // final count check reports it.
                    if (!catalog.TryGet(selectedPalette, stage, out var source) ||
                        source == null) continue;
                    var instance = Instantiate(source, characterPreviewRoot.transform);
                    instance.name = $"{SelectedCharacterName} {stage} — {state}";
                    instance.SetActive(true);
                    // Disabled so the character's own locomotion script does not move or pose the
                    // copy while the playable graph drives it.
                    foreach (var localAnimator in instance.GetComponentsInChildren<HatchlingLocomotionAnimator>(true))
                        localAnimator.enabled = false;
                    foreach (var renderer in instance.GetComponentsInChildren<Renderer>(true))
                    {
                        renderer.enabled = true;
                        renderer.forceRenderingOff = false;
                        // Keeps skinned bounds following the animated pose, which GroundAndCenter
                        // and GroundFeet read.
                        if (renderer is SkinnedMeshRenderer skinned)
                            skinned.updateWhenOffscreen = true;
                    }
                    var animator = instance.GetComponentInChildren<Animator>(true);
                    if (animator == null) continue;
                    var clip = Clip(stage, state);
                    // An instance without a clip is destroyed at once, so empty cells hold no
                    // static model.
                    if (clip == null)
                    {
                        Destroy(instance);
                        continue;
                    }
                    // Root motion is off because LoopingPreview positions the instance itself.
                    // Clearing the controller leaves the playable output as the animator's only
                    // pose source.
                    animator.applyRootMotion = false;
                    animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                    animator.gameObject.SetActive(true);
                    animator.runtimeAnimatorController = null;
                    instance.transform.rotation = SelectedViewRotation;
                    // Column 0 lands at x −10.2 and column 6 at +10.2. Row 0 sits at y 6.1 and row
                    // 2 at y 0.
                    var cell = new Vector3((column - 3) * 3.4f, (2 - row) * 3.05f, 0f);
                    var preview = new LoopingPreview(animator, clip);
                    // The pose is sampled at time 0 before GroundAndCenter, so the bounds measure
                    // the clip's first frame rather than the bind pose.
                    preview.EvaluateAtCycleTime(0.0);
                    // Must precede SetPlacement, which records the scaled and placed root as the
                    // origin of the travel cycle.
                    GroundAndCenter(instance, cell, IsPlanView, selectedPalette, stage);
                    // Only Idle, Walk, Run and Sit are re-grounded every frame, and never in plan
                    // views.
                    preview.SetPlacement(instance.transform, cell, state,
                                         TravellingStates.Contains(state),
                                         !IsPlanView && (state == "Idle" || state == "Walk" ||
                                          state == "Run" || state == "Sit"), SelectedTravelDirection,
                                         SelectedJumpDirection,
                                         DragonetteVisualSize.Multiplier(selectedPalette, stage));
                    loopingPreviews.Add(preview);
                    previewCount++;
                }
            }
            // Any skipped cell (missing prefab, animator or clip) makes the count fall short of
            // rows × 7 and is logged as an error.
            if (previewCount != stages.Length * States.Length)
            {
                Debug.LogError($"DRAGONETTE_ANIMATION_GALLERY incomplete previews={previewCount}/{stages.Length * States.Length}.", this);
                return;
            }
            Debug.Log($"DRAGONETTE_ANIMATION_GALLERY visiblePreviews={previewCount}.", this);
        }

        /// <summary>
        /// Does nothing unless the selected palette is the focused one and per-stage lists exist.
        /// FirstOrDefault yields a default struct with null animations when no stage matches, which
        /// also returns early. The focused pair then no longer matches, and BuildCharacterPreviews
        /// falls through to the selected-stage layout.
        /// </summary>
        private void RefreshFocusedStage()
        {
            if (selectedPalette != focusedPalette || focusedStageAnimationSets.Length == 0)
                return;
            var stageSet = focusedStageAnimationSets.FirstOrDefault(set => set.stage == selectedStage);
            if (stageSet.animations == null || stageSet.animations.Length == 0)
                return;
            focusedStage = selectedStage;
            focusedAnimations = stageSet.animations;
        }

        /// <summary>
        /// Lays out SelectedStates in a 4- or 5-column grid centred on the origin. A missing
        /// catalog entry builds nothing, without logging.
        /// </summary>
        private void BuildSelectedStagePreviews()
        {
            var columns = SelectedStageColumns;
            // Example: HatchlingStates has 13 entries at 5 columns, so CeilToInt(2.6) gives 3
            // rows. Plain States at 4 columns gives 2 rows.
            var rows = Mathf.CeilToInt(SelectedStates.Length / (float)columns);
            if (!catalog.TryGet(selectedPalette, selectedStage, out var source) || source == null)
                return;
            for (var index = 0; index < SelectedStates.Length; index++)
            {
                var state = SelectedStates[index];
                var clip = Clip(selectedStage, state);
                // Skipping a missing clip leaves the index unchanged, so the remaining previews
                // keep their grid positions under the labels DrawSelectedStageLabels draws for
                // every state.
                if (clip == null) continue;
                var row = index / columns;
                var column = index % columns;
                var instance = Instantiate(source, characterPreviewRoot.transform);
                instance.name = $"{SelectedCharacterName} {selectedStage} — {state}";
                foreach (var localAnimator in instance.GetComponentsInChildren<HatchlingLocomotionAnimator>(true))
                    localAnimator.enabled = false;
                var animator = instance.GetComponentInChildren<Animator>(true);
                if (animator == null) continue;
                animator.runtimeAnimatorController = null;
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                instance.transform.rotation = SelectedViewRotation;
                var cell = SelectedStageCell(column, row, rows);
                var preview = new LoopingPreview(animator, clip);
                preview.EvaluateAtCycleTime(0.0);
                GroundAndCenter(instance, cell, IsPlanView, selectedPalette, selectedStage);
                // The grounded set here adds WalkBackward and the two sidesteps, which the
                // all-stages grid never shows.
                preview.SetPlacement(instance.transform, cell, state,
                                     TravellingStates.Contains(state),
                                     !IsPlanView && (state == "Idle" || state == "Walk" ||
                                                    state == "Run" || state == "Sit" ||
                                                    state == "WalkBackward" ||
                                                    state == "StepLeft" ||
                                                    state == "StepRight"),
                                     SelectedTravelDirection, SelectedJumpDirection,
                                     DragonetteVisualSize.Multiplier(selectedPalette, selectedStage));
                loopingPreviews.Add(preview);
                previewCount++;
            }
        }

        /// <summary>
        /// Uses the focused pair, not the current selection, for the prefab and size. Travel and
        /// grounding come from each FocusedAnimation entry rather than from TravellingStates.
        /// </summary>
        private void BuildFocusedPreviews()
        {
            var columns = 5;
            var rows = Mathf.CeilToInt(focusedAnimations.Length / (float)columns);
            if (!catalog.TryGet(focusedPalette, focusedStage, out var source) || source == null)
            {
                Debug.LogError($"Focused gallery is missing {focusedPalette}/{focusedStage}.", this);
                return;
            }
            for (var index = 0; index < focusedAnimations.Length; index++)
            {
                var action = focusedAnimations[index];
                if (action.clip == null) continue;
                var row = index / columns;
                var column = index % columns;
                var instance = Instantiate(source, characterPreviewRoot.transform);
                instance.name = $"{SelectedCharacterName} {focusedStage} — {action.label}";
                instance.SetActive(true);
                foreach (var localAnimator in instance.GetComponentsInChildren<HatchlingLocomotionAnimator>(true))
                    localAnimator.enabled = false;
                foreach (var renderer in instance.GetComponentsInChildren<Renderer>(true))
                {
                    renderer.enabled = true;
                    renderer.forceRenderingOff = false;
                    if (renderer is SkinnedMeshRenderer skinned) skinned.updateWhenOffscreen = true;
                }
                var animator = instance.GetComponentInChildren<Animator>(true);
                if (animator == null)
                {
                    Destroy(instance);
                    continue;
                }
                animator.applyRootMotion = false;
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                animator.runtimeAnimatorController = null;
                instance.transform.rotation = SelectedViewRotation;
                // Five columns span x −8.5 to +8.5. With 2 rows, row 0 sits at y 1.725 and row 1
                // at −1.725. DrawFocusedLabels repeats this formula and must stay in step with it.
                var cell = new Vector3((column - 2) * 4.25f, ((rows - 1) * 0.5f - row) * 3.45f, 0f);
                var preview = new LoopingPreview(animator, action.clip);
                preview.EvaluateAtCycleTime(0.0);
                GroundAndCenter(instance, cell, IsPlanView, focusedPalette, focusedStage);
                preview.SetPlacement(instance.transform, cell, action.label, action.travels,
                                     action.staysGrounded && !IsPlanView, SelectedTravelDirection,
                                     SelectedJumpDirection,
                                     DragonetteVisualSize.Multiplier(focusedPalette, focusedStage));
                loopingPreviews.Add(preview);
                previewCount++;
            }
            // Logs how many previews were built out of the list length, so skipped entries show up
            // as a shortfall.
            Debug.Log("DRAGONETTE_ANIMATION_GALLERY focused=True character=" + SelectedCharacterName + " " + $"stage={focusedStage} visiblePreviews={previewCount}/{focusedAnimations.Length}.", this);
        }

        /// <summary>
        /// Looks up the palette's position in CharacterPalettes. Palettes not listed fall back to
        /// the enum name.
        /// </summary>
        private string SelectedCharacterName
        {
            get
            {
                var index = Array.IndexOf(CharacterPalettes, selectedPalette);
                return index >= 0 ? CharacterNames[index] : selectedPalette.ToString();
            }
        }

        /// <summary>
        /// The orthographic camera sits at z −24 looking down +z, with world up as screen up. Lists
        /// longer than eight actions get a taller view raised by 1.5 to fit their extra rows. Depth
        /// 1000 places it after any camera with a lower depth.
        /// </summary>
        private Camera CreateCamera()
        {
            var cameraObject = new GameObject("Gallery Camera");
            cameraObject.transform.SetParent(galleryRoot.transform, false);
            cameraObject.transform.position = new Vector3(0f, SelectedStates.Length > 8 ? 1.5f : 0f, -24f);
            cameraObject.transform.rotation = Quaternion.identity;
            var camera = cameraObject.AddComponent<Camera>();
            camera.orthographic = true;
            camera.orthographicSize = SelectedStates.Length > 8 ? 12f : 10.5f;
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = new Color(0.035f, 0.055f, 0.09f, 1f);
            camera.nearClipPlane = 0.1f;
            camera.farClipPlane = 60f;
            camera.depth = 1000f;
            camera.enabled = true;
            return camera;
        }

        /// <summary>
        /// Directional light parented under the gallery root, so Close removes it with the root.
        /// </summary>
        private void CreateLight(string lightName, Color color, float intensity, Vector3 euler)
        {
            var lightObject = new GameObject(lightName);
            lightObject.transform.SetParent(galleryRoot.transform, false);
            lightObject.transform.rotation = Quaternion.Euler(euler);
            var light = lightObject.AddComponent<Light>();
            light.type = LightType.Directional;
            light.color = color;
            light.intensity = intensity;
            light.shadows = LightShadows.None;
        }

        /// <summary>
        /// The first palette set matching the selected palette and stage decides, even when its
        /// slot for this action is null. In that case stageAnimations is not consulted for the
        /// name.
        /// </summary>
        private AnimationClip Clip(DragonetteDevelopmentStage stage, string animationName)
        {
            foreach (var paletteSet in paletteStageAnimations)
            {
                if (paletteSet.palette != selectedPalette || paletteSet.animations.stage != stage)
                    continue;
                return paletteSet.animations.Clip(animationName);
            }
            foreach (var set in stageAnimations)
                if (set.stage == stage) return set.Clip(animationName);
            return null;
        }

        /// <summary>
        /// The camera never moves, so each view is made by rotating the model instead. Right faces
        /// the model toward +x, Front toward the camera, Back away from it. Top turns the model's
        /// up toward the camera, and Bottom turns it away.
        /// </summary>
        private Quaternion SelectedViewRotation => selectedView switch
        {
            PreviewView.Left => Quaternion.LookRotation(Vector3.left, Vector3.up),
            PreviewView.Right => Quaternion.LookRotation(Vector3.right, Vector3.up),
            PreviewView.Top => Quaternion.LookRotation(Vector3.right, Vector3.back),
            PreviewView.Front => Quaternion.LookRotation(Vector3.back, Vector3.up),
            PreviewView.Back => Quaternion.identity,
            PreviewView.Bottom => Quaternion.LookRotation(Vector3.right, Vector3.forward),
            _ => Quaternion.LookRotation(Vector3.right, Vector3.up),
        };
        /// <summary>
        /// In Top and Bottom views, world y is not the model's up axis, so placement centres the
        /// model instead of resting it on the ground line.
        /// </summary>
        private bool IsPlanView => selectedView == PreviewView.Top ||
                                   selectedView == PreviewView.Bottom;
        /// <summary>
        /// Forward travel follows the facing set by SelectedViewRotation. In plan views the model
        /// faces +x.
        /// </summary>
        private Vector3 SelectedTravelDirection => selectedView switch
        {
            PreviewView.Left => Vector3.left,
            PreviewView.Right or PreviewView.Top or PreviewView.Bottom => Vector3.right,
            PreviewView.Front => Vector3.back,
            PreviewView.Back => Vector3.forward,
            _ => Vector3.right,
        };
        /// <summary>
        /// Caption under the view buttons describing SelectedTravelDirection on screen.
        /// </summary>
        private string SelectedTravelLabel => selectedView switch
        {
            PreviewView.Left => "TRAVEL  ←",
            PreviewView.Right or PreviewView.Top or PreviewView.Bottom => "TRAVEL  →",
            PreviewView.Front => "TRAVEL  TOWARD CAMERA",
            PreviewView.Back => "TRAVEL  AWAY FROM CAMERA",
            _ => "TRAVEL  →",
        };
        /// <summary>
        /// Jumps lift along the model's up axis as rotated for the view: toward the camera (−z)
        /// from Top, away (+z) from Bottom.
        /// </summary>
        private Vector3 SelectedJumpDirection => selectedView switch
        {
            PreviewView.Top => Vector3.back,
            PreviewView.Bottom => Vector3.forward,
            _ => Vector3.up,
        };
        private string SelectedJumpLabel => selectedView switch
        {
            PreviewView.Top => "JUMP  TOWARD CAMERA",
            PreviewView.Bottom => "JUMP  AWAY FROM CAMERA",
            _ => "JUMP  ↑",
        };

        /// <summary>
        /// Scales and places one instance from the union of its enabled renderer bounds. Does
        /// nothing if no renderer is enabled.
        /// </summary>
        private static void GroundAndCenter(GameObject instance, Vector3 cell, bool centreVertically,
                                            DragonettePalette palette,
                                            DragonetteDevelopmentStage stage)
        {
            var renderers = instance.GetComponentsInChildren<Renderer>(true).Where(item => item.enabled).ToArray();
            if (renderers.Length == 0) return;
            var bounds = renderers[0].bounds;
            for (var index = 1; index < renderers.Length; index++) bounds.Encapsulate(renderers[index].bounds);
            // Scale every preview to the standard standing height for its size.
            const float capturedStandingHeight = 1.95f;
            // Example: a bounds height of 3.9 with a size multiplier of 1 gives 1.95 / 3.9 = 0.5.
            // The 0.001 floor avoids dividing by zero for a flat model. In plan views the rotation
            // is already applied, so bounds.size.y is whatever model axis lies along world y.
            var normalisation = capturedStandingHeight *
                                DragonetteVisualSize.Multiplier(palette, stage) /
                                Mathf.Max(0.001f, bounds.size.y);
            instance.transform.localScale *= normalisation;
            // Bounds are in world space and change with the new scale, so they are measured again
            // before positioning.
            bounds = renderers[0].bounds;
            for (var index = 1; index < renderers.Length; index++) bounds.Encapsulate(renderers[index].bounds);
            var groundY = centreVertically ? bounds.center.y : bounds.min.y;
            // Centres x and z on the cell and moves either the lowest point or the centre to
            // cell.y.
            instance.transform.position += new Vector3(cell.x - bounds.center.x, cell.y - groundY, cell.z - bounds.center.z);
        }

        /// <summary>
        /// Nothing is drawn until the gallery camera exists. The layout branches below use the same
        /// conditions as BuildCharacterPreviews, so labels match the previews built.
        /// </summary>
        private void OnGUI()
        {
            if (!open || galleryCamera == null) return;
            if (headingStyle == null)
                headingStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 22,
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleCenter,
                    normal = { textColor = new Color(0.82f, 0.94f, 1f) }
                };
            if (labelStyle == null)
                labelStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 16,
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleCenter,
                    normal = { textColor = Color.white }
                };
            GUI.Label(new Rect(0f, 10f, Screen.width, 34f),
                      focusedAnimations.Length > 0
                          ? $"{SelectedCharacterName.ToUpperInvariant()} — {selectedStage.ToString().ToUpperInvariant()} — MOVEMENT GALLERY"
                          : $"{SelectedCharacterName.ToUpperInvariant()} — LIFE-STAGE ANIMATION GALLERY",
                      headingStyle);
            // Focused mode shows palette and stage button rows. Otherwise a dropdown picks only
            // the palette, since every stage is already visible as a row.
            if (focusedAnimations.Length > 0)
                DrawVisualSelectors();
            else
                DrawCharacterDropdown();
            DrawViewSelector();
            DrawPlaybackControls();
            var returnButtonWidth = Mathf.Min(320f, Screen.width - 40f);
            if (GUI.Button(new Rect((Screen.width - returnButtonWidth) * 0.5f, Screen.height - 54f, returnButtonWidth, 40f),
                           "RETURN TO SIGN IN"))
            {
                // Return right away, because Hide destroyed the camera and previews the remaining
                // label code would use.
                Hide();
                return;
            }

            if (focusedAnimations.Length > 0 && selectedPalette == focusedPalette &&
                selectedStage == focusedStage)
            {
                DrawFocusedLabels();
                return;
            }
            if (focusedAnimations.Length > 0)
            {
                DrawSelectedStageLabels();
                return;
            }

            DrawColumnHeaders();
            var stages = (DragonetteDevelopmentStage[])Enum.GetValues(typeof(DragonetteDevelopmentStage));
            for (var row = 0; row < stages.Length; row++)
            {
                // Row lines and stage names use the grid's row formula. x −10.2 is column 0's
                // centre, and each name sits 0.7 above its row's ground line.
                DrawGroundLine((2 - row) * 3.05f);
                DrawWorldLabel(new Vector3(-10.2f, (2 - row) * 3.05f + 0.7f, 0f),
                               stages[row].ToString(), 150f);
            }
        }

        /// <summary>
        /// In focused mode the row sits at y 204, below the stage buttons and view selector.
        /// Otherwise it sits at 110. The 540-pixel span covers three 100-wide buttons on a 104
        /// stride and three 70-wide rate buttons from offset 316.
        /// </summary>
        private void DrawPlaybackControls()
        {
            var y = focusedAnimations.Length > 0 ? 204f : 110f;
            var left = (Screen.width - 540f) * 0.5f;
            if (GUI.Button(new Rect(left, y, 100f, 30f),
                           reviewPaused ? "PLAY" : "PAUSE"))
                reviewPaused = !reviewPaused;
            // Frame buttons only queue an offset in reviewStep. The next Update applies it.
            if (GUI.Button(new Rect(left + 104f, y, 100f, 30f), "FRAME −"))
            {
                reviewPaused = true;
                reviewStep -= 1.0 / 60.0;
            }
            if (GUI.Button(new Rect(left + 208f, y, 100f, 30f), "FRAME +"))
            {
                reviewPaused = true;
                reviewStep += 1.0 / 60.0;
            }
            var rates = new[] { 0.1f, 0.25f, 1f };
            for (var index = 0; index < rates.Length; index++)
            {
                var old = GUI.color;
                // Approximately is used because the stored rate is a float compared against the
                // literals in rates.
                if (Mathf.Approximately(reviewPlaybackRate, rates[index]))
                    GUI.color = new Color(0.42f, 0.9f, 1f);
                if (GUI.Button(new Rect(left + 316f + index * 74f, y, 70f, 30f),
                               rates[index].ToString("0.##") + "×"))
                    reviewPlaybackRate = rates[index];
                GUI.color = old;
            }
        }

        /// <summary>
        /// Buttons are 76 wide on an 80 stride, so the row measures count × 80 − 4 and is centred
        /// on screen. Picking a view rebuilds every preview with the new rotation and directions,
        /// and the camera stays as it is.
        /// </summary>
        private void DrawViewSelector()
        {
            var views = (PreviewView[])Enum.GetValues(typeof(PreviewView));
            var buttonWidth = 76f;
            var left = (Screen.width - (views.Length * 80f - 4f)) * 0.5f;
            var y = focusedAnimations.Length > 0 ? 142f : 48f;
            for (var index = 0; index < views.Length; index++)
            {
                var old = GUI.color;
                GUI.color = selectedView == views[index]
                    ? new Color(0.42f, 0.9f, 1f) : new Color(0.82f, 0.87f, 0.92f);
                if (GUI.Button(new Rect(left + index * 80f, y, buttonWidth, 30f),
                               views[index].ToString().ToUpperInvariant()))
                {
                    selectedView = views[index];
                    BuildCharacterPreviews();
                }
                GUI.color = old;
            }
            GUI.Label(new Rect(left, y + 30f, views.Length * 80f - 4f, 24f), SelectedTravelLabel + "     " + SelectedJumpLabel, labelStyle);
        }

        private void DrawVisualSelectors()
        {
            // Buttons are capped at 112 pixels and shrink so all eight fit within the screen less
            // a 32-pixel margin.
            var buttonWidth = Mathf.Min(112f, (Screen.width - 32f) / CharacterNames.Length);
            var left = (Screen.width - buttonWidth * CharacterNames.Length) * 0.5f;
            for (var index = 0; index < CharacterNames.Length; index++)
            {
                var rect = new Rect(left + index * buttonWidth, 46f, buttonWidth - 4f, 34f);
                var selected = selectedPalette == CharacterPalettes[index];
                var old = GUI.color;
                GUI.color = selected ? new Color(0.42f, 0.9f, 1f) : Color.white;
                if (GUI.Button(rect, CharacterNames[index]))
                {
                    selectedPalette = CharacterPalettes[index];
                    BuildCharacterPreviews();
                }
                GUI.color = old;
            }

            // Silhouettes are built once and then reused on every GUI pass.
            if (stageSilhouettes == null)
                stageSilhouettes = Enum.GetValues(typeof(DragonetteDevelopmentStage))
                    .Cast<DragonetteDevelopmentStage>()
                    .Select(CreateStageSilhouette)
                    .ToArray();
            var stages = (DragonetteDevelopmentStage[])Enum.GetValues(typeof(DragonetteDevelopmentStage));
            var stageWidth = 142f;
            var stageLeft = (Screen.width - stageWidth * stages.Length) * 0.5f;
            for (var index = 0; index < stages.Length; index++)
            {
                var rect = new Rect(stageLeft + index * stageWidth, 84f, stageWidth - 5f, 52f);
                var selected = selectedStage == stages[index];
                var old = GUI.color;
                GUI.color = selected ? new Color(0.42f, 0.9f, 1f) : new Color(0.78f, 0.84f, 0.9f);
                if (GUI.Button(rect, new GUIContent(stages[index].ToString(), stageSilhouettes[index])))
                {
                    // Changing stage calls BuildCharacterPreviews, whose RefreshFocusedStage may
                    // switch the focused list to this stage.
                    selectedStage = stages[index];
                    BuildCharacterPreviews();
                }
                GUI.color = old;
            }
        }

        /// <summary>
        /// Paints a white 64×32 dragon outline on a transparent texture, larger for later stages.
        /// The scale starts at 0.52 for enum ordinal 0 and grows by 0.11 per ordinal, so ordinal 4
        /// gives 0.96.
        /// </summary>
        private static Texture2D CreateStageSilhouette(DragonetteDevelopmentStage stage)
        {
            // HideAndDontSave keeps the texture out of the hierarchy and out of saved scenes.
            var texture = new Texture2D(64, 32, TextureFormat.RGBA32, false)
            {
                hideFlags = HideFlags.HideAndDontSave,
                filterMode = FilterMode.Bilinear
            };
            var pixels = Enumerable.Repeat(Color.clear, 64 * 32).ToArray();
            var scale = 0.52f + (int)stage * 0.11f;
            var center = new Vector2(31f, 14f);
            for (var y = 0; y < 32; y++)
            {
                for (var x = 0; x < 64; x++)
                {
                    // Inside the body ellipse centred at (31, 14), with half-widths of 18·scale
                    // across and 8·scale up.
                    var body = (x - center.x) * (x - center.x) / (18f * scale * 18f * scale) +
                               (y - center.y) * (y - center.y) / (8f * scale * 8f * scale) <= 1f;
                    var head = Vector2.Distance(new Vector2(x, y), new Vector2(48f, 18f)) <= 6f * scale;
                    var tail = x < 25f && Mathf.Abs(y - (10f + x * 0.18f)) < 2.2f * scale;
                    // SetPixels row 0 is the bottom row, so legs (y < 12) fall below the body and
                    // the wing (y > 16) above it.
                    var legs = y < 12f && ((x > 26f && x < 31f) || (x > 39f && x < 44f));
                    var wing = y > 16f && y < 16f + (x - 24f) * 0.45f && x > 24f && x < 41f;
                    if (body || head || tail || legs || wing)
                        pixels[y * 64 + x] = Color.white;
                }
            }
            texture.SetPixels(pixels);
            // Uploads without mipmaps and marks the texture no longer readable, dropping the CPU
            // copy of the pixels.
            texture.Apply(false, true);
            return texture;
        }

        /// <summary>
        /// Five columns only for the two full lists, Hatchling at 13 or Young and later at 15.
        /// Otherwise four. Example: Midnight Adult on AdultStates (13) gets four columns and four
        /// rows, because the 13 check applies to Hatchling only.
        /// </summary>
        private int SelectedStageColumns =>
            selectedStage == DragonetteDevelopmentStage.Hatchling &&
            SelectedStates.Length == 13 ||
            (selectedStage == DragonetteDevelopmentStage.Young ||
             selectedStage == DragonetteDevelopmentStage.Adolescent ||
             selectedStage == DragonetteDevelopmentStage.Adult) &&
            SelectedStates.Length == 15
                ? 5
                : 4;

        /// <summary>
        /// Centres the grid on the origin. At 5 columns, column 0 sits at (0 − 2) × 4.25 = −8.5. At
        /// 4 columns it sits at −1.5 × 4.5 = −6.75. With 3 rows, row 0 is at +3.45 and row 2 at
        /// −3.45 on the 5-column spacing.
        /// </summary>
        private Vector3 SelectedStageCell(int column, int row, int rows)
        {
            var columns = SelectedStageColumns;
            var horizontalSpacing = columns == 5 ? 4.25f : 4.5f;
            var verticalSpacing = columns == 5 ? 3.45f : 4f;
            return new Vector3((column - (columns - 1) * 0.5f) * horizontalSpacing,
                               ((rows - 1) * 0.5f - row) * verticalSpacing, 0f);
        }

        /// <summary>
        /// Draws a label for every listed state, including those skipped for a missing clip. It
        /// uses the same column and cell math as BuildSelectedStagePreviews, so labels stay over
        /// their previews.
        /// </summary>
        private void DrawSelectedStageLabels()
        {
            var columns = SelectedStageColumns;
            var rows = Mathf.CeilToInt(SelectedStates.Length / (float)columns);
            for (var index = 0; index < SelectedStates.Length; index++)
            {
                var row = index / columns;
                var column = index % columns;
                var cell = SelectedStageCell(column, row, rows);
                DrawGroundLine(cell.y);
                // Labels sit 2.4 world units above each cell's ground line.
                DrawWorldLabel(cell + Vector3.up * 2.4f, ActionLabel(SelectedStates[index]), 180f);
            }
        }

        /// <summary>
        /// Repeats the cell formula of BuildFocusedPreviews exactly. Changing one without the other
        /// misplaces the labels.
        /// </summary>
        private void DrawFocusedLabels()
        {
            var columns = 5;
            var rows = Mathf.CeilToInt(focusedAnimations.Length / (float)columns);
            for (var index = 0; index < focusedAnimations.Length; index++)
            {
                var row = index / columns;
                var column = index % columns;
                var cell = new Vector3((column - 2) * 4.25f,
                                       ((rows - 1) * 0.5f - row) * 3.45f, 0f);
                DrawGroundLine(cell.y);
                DrawWorldLabel(cell + Vector3.up * 2.42f, focusedAnimations[index].label, 180f);
            }
        }

        /// <summary>
        /// Clicking toggles the list. Picking a name closes it and rebuilds the previews.
        /// </summary>
        private void DrawCharacterDropdown()
        {
            var rect = new Rect(18f, 10f, 190f, 32f);
            if (GUI.Button(rect, "DRAGON: " + SelectedCharacterName + "  ▾"))
                showCharacterDropdown = !showCharacterDropdown;
            if (!showCharacterDropdown)
                return;
            // Rows are 30 pixels each plus 8 pixels of padding.
            var menu = new Rect(rect.x, rect.yMax + 2f, rect.width, CharacterNames.Length * 30f + 8f);
            EditorlessDrawRect(menu, new Color(0.025f, 0.045f, 0.075f, 0.97f));
            for (var index = 0; index < CharacterNames.Length; index++)
            {
                if (GUI.Button(new Rect(menu.x + 4f, menu.y + 4f + index * 30f, menu.width - 8f, 28f),
                               CharacterNames[index]))
                {
                    selectedPalette = CharacterPalettes[index];
                    showCharacterDropdown = false;
                    BuildCharacterPreviews();
                    // Returning stops the loop after the rebuild, so no further buttons are drawn
                    // for the old state this pass.
                    return;
                }
            }
        }

        /// <summary>
        /// Only x comes from projecting each column's centre at y 0. Headers sit in a fixed band at
        /// GUI y 42.
        /// </summary>
        private void DrawColumnHeaders()
        {
            if (galleryCamera == null) return;
            for (var column = 0; column < States.Length; column++)
            {
                var screen = galleryCamera.WorldToScreenPoint(new Vector3((column - 3) * 3.4f, 0f, 0f));
                // A non-positive depth means the point is behind the camera and has no usable
                // screen position.
                if (screen.z <= 0f) continue;
                var rect = new Rect(screen.x - 55f, 42f, 110f, 26f);
                EditorlessDrawRect(rect, new Color(0.025f, 0.045f, 0.075f, 0.82f));
                GUI.Label(rect, States[column].ToUpperInvariant(), headingStyle);
            }
        }

        /// <summary>
        /// Draws a 2-pixel line spanning world x ±11.25, slightly wider than the outer grid cells.
        /// </summary>
        private void DrawGroundLine(float worldY)
        {
            if (galleryCamera == null) return;
            var left = galleryCamera.WorldToScreenPoint(new Vector3(-11.25f, worldY, 0f));
            var right = galleryCamera.WorldToScreenPoint(new Vector3(11.25f, worldY, 0f));
            if (left.z <= 0f || right.z <= 0f) return;
            // WorldToScreenPoint measures y from the bottom, while GUI rects measure from the top.
            var y = Screen.height - left.y;
            EditorlessDrawRect(new Rect(Mathf.Min(left.x, right.x), y - 1f, Mathf.Abs(right.x - left.x), 2f),
                               new Color(0.38f, 0.72f, 0.9f, 0.62f));
        }

        /// <summary>
        /// Tints the built-in white texture to draw a solid block, then puts back the previous GUI
        /// colour so later controls are unaffected.
        /// </summary>
        private static void EditorlessDrawRect(Rect rect, Color color)
        {
            var old = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = old;
        }

        /// <summary>
        /// Falls back to searching the gallery root when the cached camera is missing, and draws
        /// nothing without one.
        /// </summary>
        private void DrawWorldLabel(Vector3 world, string text, float width)
        {
            var camera = galleryCamera != null
                ? galleryCamera
                : galleryRoot == null
                    ? null
                    : galleryRoot.GetComponentInChildren<Camera>(true);
            if (camera == null) return;
            var screen = camera.WorldToScreenPoint(world);
            // The y is flipped for GUI coordinates, and the −14 offset vertically centres the
            // 28-pixel label on the projected point.
            GUI.Label(new Rect(screen.x - width * 0.5f, Screen.height - screen.y - 14f, width, 28f),
                      text, labelStyle);
        }

        /// <summary>
        /// An object paired with its enabled flag from before Open, so Close can restore each one
        /// individually.
        /// </summary>
        private readonly struct CameraState
        {
            public CameraState(Camera camera, bool wasEnabled)
            {
                Camera = camera;
                WasEnabled = wasEnabled;
            }

            public Camera Camera { get; }
            public bool WasEnabled { get; }
        }

        /// <summary>
        /// Same snapshot as CameraState, for canvases.
        /// </summary>
        private readonly struct CanvasState
        {
            public CanvasState(Canvas canvas, bool wasEnabled)
            {
                Canvas = canvas;
                WasEnabled = wasEnabled;
            }

            public Canvas Canvas { get; }
            public bool WasEnabled { get; }
        }

        /// <summary>
        /// Drives one preview instance. The constructor builds a manual graph for the clip, and
        /// SetPlacement records the cycle origin and motion parameters. Advance then samples the
        /// clip and moves the root each frame, and Dispose releases the graph and baked mesh.
        /// </summary>
        private sealed class LoopingPreview : IDisposable
        {
            private readonly PlayableGraph graph;
            private readonly AnimationClipPlayable playable;
            private readonly string clipName;
            private readonly double startedAt;
            /// <summary>
            /// Clip length floored at 0.05 s, so cycle-phase divisions never divide by zero.
            /// </summary>
            private readonly double duration;
            private Transform previewRoot;
            /// <summary>
            /// Grounded start position of each cycle. Travel and jump offsets are added to it every
            /// frame.
            /// </summary>
            private Vector3 cycleOrigin;
            private Quaternion sideRotation;
            private Vector3 travelDirection = Vector3.right;
            private Vector3 jumpDirection = Vector3.up;
            private float travelDistance = 1.24f;
            private bool travels;
            /// <summary>
            /// Non-zero only for swim states with a motion profile, where it caps the visible slide
            /// distance.
            /// </summary>
            private float swimDisplaySpan;
            private bool staysGrounded;
            private float groundLineY;
            private string animationName;
            /// <summary>
            /// −1 marks that no pose has been sampled yet, so the first sample is never treated as
            /// a loop restart.
            /// </summary>
            private double previousCycleTime = -1d;
            private bool reportedLoopRestart;
            private SkinnedMeshRenderer adultSkin;
            private Mesh adultSoleMesh;
            /// <summary>
            /// Indices of baked-mesh vertices bound mainly to paw bones, used to find the true
            /// lowest sole point.
            /// </summary>
            private int[] adultSoleVertices;
            private bool adultJump;
            private bool nativeLeap;
            private AnimationClip clipReference;
            private bool verticalGroundView;
            /// <summary>
            /// Multiplier from review time to clip time, set per action in SetPlacement.
            /// </summary>
            private float pace = 1f;
            private Transform[] feet = Array.Empty<Transform>();
            private Renderer[] renderers = Array.Empty<Renderer>();
            /// <summary>
            /// Accumulated review time, starting equal to startedAt so the first cycle begins at
            /// clip time 0.
            /// </summary>
            private double reviewClock;

            /// <summary>
            /// Manual update mode means the graph only changes pose when Evaluate is called, so
            /// Play starts nothing on its own. IK passes are turned off so the clip's authored pose
            /// is shown unaltered.
            /// </summary>
            public LoopingPreview(Animator animator, AnimationClip clip)
            {
                graph = PlayableGraph.Create("Gallery — " + clip.name);
                graph.SetTimeUpdateMode(DirectorUpdateMode.Manual);
                playable = AnimationClipPlayable.Create(graph, clip);
                clipName = clip.name;
                clipReference = clip;
                playable.SetApplyFootIK(false);
                playable.SetApplyPlayableIK(false);
                var output = AnimationPlayableOutput.Create(graph, "Gallery Animation", animator);
                output.SetSourcePlayable(playable);
                duration = Math.Max(0.05d, clip.length);
                startedAt = Time.unscaledTimeAsDouble;
                reviewClock = startedAt;
                graph.Play();
            }

            /// <summary>
            /// Must run after the instance is posed and placed, because it takes the root's current
            /// position and rotation as the cycle origin and facing. It then picks travel distance,
            /// direction and pace, and grounds the instance once.
            /// </summary>
            public void SetPlacement(Transform root, Vector3 cell, string stateName, bool movesForward,
                                     bool groundEveryFrame, Vector3 movementDirection, Vector3 liftDirection,
                                     float visualSizeMultiplier)
            {
                previewRoot = root;
                animationName = stateName;
                // Sleep previews tell the eye animators to show the sleeping state, and every
                // other action turns it off.
                foreach (var localEyes in root.GetComponentsInChildren<DragonetteEyeAnimator>(true))
                    localEyes.SetPreviewSleeping(stateName == "Sleep");
                // Treated as adult humanoid motion if a MidnightStageMotionProfile is present or
                // the clip name has the Midnight adult stage-native prefix and suffix.
                var adultHumanoidMotion =
                    root.GetComponentInChildren<DradeRa.CharacterReview.MidnightStageMotionProfile>() != null ||
                    (clipName.StartsWith("Midnight_Adult_", StringComparison.Ordinal) &&
                     clipName.EndsWith("_StageNative", StringComparison.Ordinal));
                adultJump = stateName == "Jump" &&
                            adultHumanoidMotion;
                // The leap library is loaded from Resources only for Jump, and nativeLeap is set
                // when that library lists this clip.
                var leapLibrary = stateName == "Jump"
                    ? Resources.Load<DragonetteLeapLibrary>("DragonetteNativeLeaps")
                    : null;
                nativeLeap = leapLibrary != null && leapLibrary.Contains(clipReference);
                // True for views whose lift direction is world up, meaning every view except Top
                // and Bottom.
                verticalGroundView = Vector3.Dot(liftDirection.normalized, Vector3.up) > 0.99f;
                if (adultHumanoidMotion)
                {
                    adultSkin = root.GetComponentInChildren<SkinnedMeshRenderer>();
                    if (adultSkin != null)
                    {
                        var weights = adultSkin.sharedMesh.boneWeights;
                        // Keeps vertices whose strongest bone weight exceeds 0.6 and whose first
                        // bone is a ForePaw. or HindPaw. bone. Only boneIndex0 is checked.
                        adultSoleVertices = Enumerable.Range(0, weights.Length)
                            .Where(i => weights[i].weight0 > 0.6f &&
                                        (adultSkin.bones[weights[i].boneIndex0].name.StartsWith("ForePaw.", StringComparison.Ordinal) ||
                                         adultSkin.bones[weights[i].boneIndex0].name.StartsWith("HindPaw.", StringComparison.Ordinal)))
                            .ToArray();
                        adultSoleMesh = new Mesh();
                    }
                }
                cycleOrigin = root.position;
                sideRotation = root.rotation;
                travels = movesForward;
                // Measured strides of the native Midnight adult walk and run clips.
                if (clipName == "Midnight_Adult_Walk_StageNative")
                    travelDistance = 0.6f * root.lossyScale.x;
                if (clipName == "Midnight_Adult_Run_StageNative")
                    travelDistance = 1.4000001f * root.lossyScale.x;
                // Movement direction follows the camera-relative preview
                // control.
                travelDirection = movementDirection.sqrMagnitude > 0.001f
                    ? movementDirection.normalized : Vector3.right;
                // Backward states reverse the view's travel direction. Sidesteps use the root's
                // right axis, which follows the view rotation.
                if (stateName == "WalkBackward" || stateName == "FlyBackward" || stateName == "SwimBackward")
                    travelDirection = -travelDirection;
                if (stateName == "StepLeft" || stateName == "StepRight")
                    travelDirection = root.right * (stateName == "StepLeft" ? -1f : 1f);
                // These assignments come after the clip-name distances, so they win for the
                // backward and sidestep states.
                if (stateName == "WalkBackward") travelDistance = 0.4333333f * root.lossyScale.x;
                if (stateName == "StepLeft" || stateName == "StepRight") travelDistance = 0.39999998f * root.lossyScale.x;
                var motionProfile = root.GetComponentInChildren<DradeRa.CharacterReview.MidnightStageMotionProfile>();
                // World scale of the profile's reference size at the
                // preview's visual size.
                var motionScale = motionProfile
                    ? motionProfile.ReferenceWorldScale * visualSizeMultiplier : 1f;
                // With a profile, Run and Walk use its playback rates. Without one, only the
                // native Midnight adult run clip plays faster, at 1.15.
                pace = motionProfile
                    ? stateName == "Run" ? motionProfile.RunPlaybackRate
                      : stateName == "Walk" ? motionProfile.WalkPlaybackRate : 1f
                    : clipName == "Midnight_Adult_Run_StageNative" ? 1.15f : 1f;
                // Every action's pace is then scaled by the flight cadence factor for its name.
                pace *= DragonFlightCadence.ForAction(stateName);
                // When the profile defines travel for the action, its ground speed sets both pace
                // and distance. Backward walking uses 0.55 of walk speed and sidesteps use 0.82.
                if (motionProfile && motionProfile.CycleTravel(stateName) > 0f)
                {
                    var speed = stateName == "Run"
                        ? motionProfile.Pace.run
                        : motionProfile.Pace.walk *
                          (stateName == "WalkBackward" ? 0.55f :
                           stateName == "StepLeft" || stateName == "StepRight" ? 0.82f : 1f);
                    pace = motionProfile.GroundPlayback(stateName, speed, motionScale);
                    travelDistance = motionProfile.CycleTravel(stateName) * root.lossyScale.x;
                }
                if (motionProfile && (stateName == "Swim" || stateName == "SwimBackward"))
                {
                    pace = motionProfile.Pace.swimPlayback;
                    // Distance equals swim speed × clip length ÷ pace, scaled to the model.
                    // Example: speed 1, duration 2, pace 1, scale 1 and motionScale 1 give a
                    // distance of 2, with the display span capped at 1.24.
                    travelDistance = motionProfile.Pace.swim * (float)duration /
                                     pace * root.lossyScale.x / motionScale;
                    swimDisplaySpan = Mathf.Min(1.24f, travelDistance);
                }
                jumpDirection = liftDirection.sqrMagnitude > 0.001f ? liftDirection.normalized : Vector3.up;
                staysGrounded = groundEveryFrame;
                groundLineY = cell.y;
                feet = root.GetComponentsInChildren<Transform>(true)
                    .Where(item => IsTerminalFootBone(item.name)).ToArray();
                renderers = root.GetComponentsInChildren<Renderer>(true)
                    .Where(item => item is not ParticleSystemRenderer).ToArray();
                if (travels)
                {
                    // Start half a stride back so the travel is centred on the cell.
                    cycleOrigin -= travelDirection * ((swimDisplaySpan > 0f ? swimDisplaySpan : travelDistance) * 0.5f);
                    previewRoot.position = cycleOrigin;
                }
                // Grounds once even for states not grounded per frame, and the grounded height
                // becomes the cycle origin's y.
                GroundFeet(cell.y);
                cycleOrigin.y = previewRoot.position.y;
                // Hover is lifted 0.55 along the jump direction after grounding, so its feet stay
                // clear of the line.
                if (stateName == "Hover") cycleOrigin += jumpDirection * 0.55f;
            }

            /// <summary>
            /// A negative delta from frame stepping moves the clock back. Evaluate then wraps it
            /// into the cycle.
            /// </summary>
            public void Advance(double delta)
            {
                reviewClock += delta * pace;
                Evaluate(reviewClock);
            }

            public void Evaluate(double now)
            {
                if (!graph.IsValid()) return;
                // Adult-only authored hang air after the last landing frame.
                // Newborn/Hatchling/Young/Adolescent cadences stay exact.
                var adultHang = adultJump ? 0.30d : 0d;
                var playbackSpan = duration + adultHang;
                // The double modulo keeps negative elapsed time in range. Clamping to duration
                // holds the last frame during the adult hang. Example: duration 1.0 with span 1.3
                // and elapsed 2.45 gives 2.45 % 1.3 = 1.15, clamped to 1.0. Elapsed −0.2 gives
                // 1.1, also clamped to 1.0.
                var cycleTime = Math.Min(duration,
                    ((now - startedAt) % playbackSpan + playbackSpan) % playbackSpan);
                EvaluateAtCycleTime(cycleTime);
                if (previewRoot == null) return;
                var position = cycleOrigin;
                if (travels)
                {
                    // Swim travel wraps within its display span; other travel
                    // follows the clip cycle.
                    var travelPhase = swimDisplaySpan > 0f
                        ? Mathf.Repeat((float)((now - startedAt) / duration) * travelDistance, swimDisplaySpan)
                        : (float)(cycleTime / duration) * travelDistance;
                    position += travelDirection * travelPhase;
                }
                if (string.Equals(animationName, "Jump", StringComparison.Ordinal))
                {
                    var phase = (float)(cycleTime / duration);
                    // Native and adult leaps hold on the ground for their
                    // crouch before lifting off.
                    var lift = nativeLeap
                        ? Mathf.Clamp01((phase - 0.14f) / 0.72f)
                        : adultJump
                        ? Mathf.Clamp01((phase - 0.10f) / 0.72f) : phase;
                    position += jumpDirection * (Mathf.Sin(lift * Mathf.PI) * 0.72f);
                }
                // Position is rebuilt from cycleOrigin every frame, so grounding corrections from
                // earlier frames do not accumulate.
                previewRoot.SetPositionAndRotation(position, sideRotation);
                // Adult jump re-grounds only in views lifting straight up,
                // before take-off and after landing.
                if (staysGrounded || (adultJump && verticalGroundView &&
                    (cycleTime / duration <= (nativeLeap ? 0.14 : 0.10) ||
                     cycleTime / duration >= (nativeLeap ? 0.86 : 0.82) - 0.00001)))
                    GroundFeet(groundLineY);
            }

            /// <summary>
            /// Lifts or lowers the root so its lowest contact point lands on targetY. Adult skins
            /// in upright views use baked sole vertices. Otherwise it uses terminal foot bones,
            /// then renderer bounds, and with neither it makes no change.
            /// </summary>
            private void GroundFeet(float targetY)
            {
                if (previewRoot == null) return;
                if (adultSkin != null && adultSoleVertices.Length > 0 && verticalGroundView)
                {
                    // Bakes the current skinned pose so the sole vertices reflect this frame's
                    // animation, then converts them to world space through the renderer's
                    // transform.
                    adultSkin.BakeMesh(adultSoleMesh, false);
                    var vertices = adultSoleMesh.vertices;
                    var lowest = adultSoleVertices.Min(i =>
                        adultSkin.transform.TransformPoint(vertices[i]).y);
                    previewRoot.position += Vector3.up * (targetY - lowest);
                    return;
                }
                var currentY = feet.Length > 0 ? feet.Min(item => item.position.y)
                             : renderers.Length > 0 ? renderers.Min(item => item.bounds.min.y)
                             : previewRoot.position.y;
                previewRoot.position += Vector3.up * (targetY - currentY);
            }

            /// <summary>
            /// Matches foot bones under two rig naming schemes: names ending in frontleg2 or
            /// backleg2 (any case), and contact bones prefixed ForeContact. or HindContact.
            /// </summary>
            private static bool IsTerminalFootBone(string boneName)
            {
                return boneName.EndsWith("frontleg2", StringComparison.OrdinalIgnoreCase) ||
                       boneName.EndsWith("backleg2", StringComparison.OrdinalIgnoreCase) ||
                       boneName.StartsWith("ForeContact.", StringComparison.Ordinal) ||
                       boneName.StartsWith("HindContact.", StringComparison.Ordinal);
            }

            /// <summary>
            /// Samples the clip at a time without advancing the graph. Negative input is treated as
            /// 0.
            /// </summary>
            public void EvaluateAtCycleTime(double cycleTime)
            {
                if (!graph.IsValid()) return;
                cycleTime = Math.Max(0.0d, cycleTime);
                // A backward jump of more than 0.0001 s, from a loop wrap or a frame step back,
                // first resets the playable to time 0 before sampling the target time. The first
                // such restart is logged once per preview.
                if (previousCycleTime >= 0.0d && cycleTime + 0.0001d < previousCycleTime)
                {
                    playable.SetTime(0.0d);
                    playable.SetDone(false);
                    graph.Evaluate(0.0f);
                    if (!reportedLoopRestart)
                    {
                        Debug.Log($"DRAGONETTE_GALLERY_LOOP_RESTART clip='{clipName}' state='{animationName}' duration={duration:F3}");
                        reportedLoopRestart = true;
                    }
                }
                playable.SetTime(cycleTime);
                // Clearing the done flag keeps the clip playable from staying marked finished once
                // a sample reaches the clip's end.
                playable.SetDone(false);
                graph.Evaluate(0.0f);
                previousCycleTime = cycleTime;
            }

            /// <summary>
            /// Releases the graph only if it is still valid, and destroys the baked sole mesh that
            /// this preview created.
            /// </summary>
            public void Dispose()
            {
                if (graph.IsValid()) graph.Destroy();
                if (adultSoleMesh != null) Destroy(adultSoleMesh);
            }
        }

        /// <summary>
        /// Declaration order sets the left-to-right order of the view buttons.
        /// </summary>
        private enum PreviewView
        {
            Left,
            Right,
            Top,
            Front,
            Back,
            Bottom,
        }
    }
}
