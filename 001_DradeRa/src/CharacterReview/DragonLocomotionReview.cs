/*
 * Runs a locomotion review of the dragonette player, installed only when a command-line flag is
 * present, inside an isolated save. Start loads the review scene, finds the dragon's controller
 * and movement pilot, and asks for the Adult stage. It then starts a jump, run or leap
 * verification coroutine, or a run-only mode, depending on further flags. Update and LateUpdate
 * share the current animator, character index and capture bookkeeping: they handle review keys,
 * swap the Adult Jump clip through an override controller, take run-cycle screenshots and place a
 * side camera. OnGUI draws the key help.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using DradeRa.Creatures.Dragonettes;
using DradeRa.InputControls;
using DradeRa.Missions;

namespace DradeRa.CharacterReview
{
    /// <summary>Prepare one isolated, native-gait character and keep touch locomotion available.</summary>
    [DefaultExecutionOrder(400)]
    public sealed partial class DragonLocomotionReview : MonoBehaviour
    {
        public const string Flag = "-dragonLocomotionReview";
        /// <summary>
        /// Names and Palettes are read with the same index, so both must keep the same length and
        /// order; each holds eight entries.
        /// </summary>
        private static readonly string[] Names = { "Midnight", "Violet", "Rosie", "Blaze", "Tide", "Glimmer", "Fern", "Gale" };
        private static readonly DragonettePalette[] Palettes =
        {
            DragonettePalette.Midnight, DragonettePalette.Purple, DragonettePalette.GoldGreen, DragonettePalette.Pink,
            DragonettePalette.Teal, DragonettePalette.RedOrange, DragonettePalette.Lime, DragonettePalette.White,
        };
        /// <summary>
        /// Chooses which controller is applied while an override exists; it starts true, so the
        /// lion leap is applied first, and F7 flips it.
        /// </summary>
        private bool revisedLeap = true;
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            // Install does nothing unless this exact argument is on the command line.
            if (!System.Environment.GetCommandLineArgs().Contains(Flag)) { return; }
            DradeRaSave.BeginIsolatedContractTest("DragonLocomotionReview");
            var reviewer = new GameObject("Catalog Run and Jump Review");
            // Start loads another scene, which would otherwise destroy this object and stop its
            // coroutines.
            DontDestroyOnLoad(reviewer);
            reviewer.AddComponent<DragonLocomotionReview>();
        }

        private WowDragonController player;
        private MidnightMovementPilot pilot;
        private int character;
        private bool sideView;
        /// <summary>
        /// Read once, when the component is created.
        /// </summary>
        private readonly bool runOnly = System.Environment.GetCommandLineArgs().Contains("-dragonLocomotionRunOnly");
        private GUIStyle style;
        private Animator loggedAnimator;
        private RuntimeAnimatorController baseline;
        private AnimatorOverrideController leapReview;
        /// <summary>
        /// Stays null unless a capture path was accepted in Start; while null, run captures are
        /// skipped and VerifyLeap refuses to run.
        /// </summary>
        private string captureDirectory;
        /// <summary>
        /// Bits 0 to 3 mark the run-cycle quarters already captured for the current animator.
        /// </summary>
        private int captureMask;
        /// <summary>
        /// A negative value means there is no earlier Run sample to compare against.
        /// </summary>
        private float previousRunPhase = -1f;

        [Serializable] private sealed class LeapObservation
        {
            public string character, stage, scenario, clip;
            public bool passed;
            public float launchDelay, height, foreCatchGap, maxAirborneCatchClearance, horizontalTravel;
            public int capturedPhases;
        }

        [Serializable] private sealed class LeapReport
        {
            public bool completed, passed, automatedTouchInput = true;
            public List<LeapObservation> jumps = new List<LeapObservation>();
        }

        /// <summary>
        /// Leaps twice from a temporary floor built 40 units above the player: once standing, once
        /// with the floor dropped mid-air. It logs screenshots and a CSV per frame and throws on
        /// the first failed check.
        /// </summary>
        private IEnumerator VerifyLeap()
        {
            if (runOnly || captureDirectory == null)
            {
                throw new InvalidOperationException("Leap proof needs the Adult review and a capture directory.");
            }

            sideView = true;
            FindFirstObjectByType<MissionTimelineController>().SendMessage("DeferMission");
            // Kept so the finally block can restore the caller's preview setting.
            bool priorPreview = FantasyTouchControls.Preview;
            FantasyTouchControls.Preview = true;
            var body = player.GetComponent<Rigidbody>();
            var ownCollider = player.GetComponent<Collider>();

            var start = body.position + Vector3.up * 40f;
            var floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
            var supportMaterial = new Material(Shader.Find("Universal Render Pipeline/Unlit"));
            supportMaterial.SetColor("_BaseColor", new Color(0.55f, 0.62f, 0.67f, 1f));
            floor.GetComponent<Renderer>().sharedMaterial = supportMaterial;
            floor.name = "Temporary leap verification support";
            floor.transform.localScale = new Vector3(40f, 0.2f, 40f);
            // The support top sits just beneath the creature's own lowest collider.
            floor.transform.position = new Vector3(start.x,
                start.y + ownCollider.bounds.min.y - player.transform.position.y - 0.1f, start.z);
            // Kept so each scenario can reset the floor, which the lower-platform scenario moves
            // down.
            float floorY = floor.transform.position.y;

            try
            {
                foreach (var scenario in new[] { "standing", "lower-platform" })
                {
                    floor.transform.position = new Vector3(start.x, floorY, start.z);
                    player.AdminRelocate(start);
                    // Syncs colliders with the relocated transform before the settle wait and the
                    // ground check.
                    Physics.SyncTransforms();
                    yield return new WaitForSeconds(0.6f);
                    // leapReview exists only after ConfigureAdultLeap has run for the Adult
                    // character, so its absence means the override is not active.
                    if (!player.IsOnGround || !leapReview)
                    {
                        throw new InvalidOperationException("Leap proof not ready.");
                    }

                    // Capture timing and the floor drop use scaled game time, while the 8-second
                    // limit uses real time and so holds whatever the time scale.
                    var began = Time.time;
                    var deadline = Time.realtimeSinceStartup + 8f;
                    float baseY = body.position.y, peak = baseY;
                    bool active = false;
                    bool dropped = false;
                    int captured = 0;
                    FantasyTouchControls.QueueLeapVerificationJump();
                    while (Time.realtimeSinceStartup < deadline)
                    {
                        yield return new WaitForEndOfFrame();
                        // Latches true once any leap frame is seen, so the loop can tell a
                        // finished leap from one that never started.
                        active |= player.IsPerformingNativeLeap;
                        peak = Mathf.Max(peak, body.position.y);
                        // From leap phase 0.86 onward, the collider bottom must be within 0.08 of
                        // the floor top. A gap of 0.1 throws.
                        if (player.IsPerformingNativeLeap && player.NativeLeapPhase >= 0.86f)
                        {
                            if (ownCollider.bounds.min.y - floor.GetComponent<Collider>().bounds.max.y > 0.08f)
                            {
                                throw new InvalidOperationException("Forepaw catch began before physical support.");
                            }
                        }

                        // After 0.35 s the floor drops 4 units, once, so this scenario lands lower
                        // than it took off.
                        if (scenario == "lower-platform" && !dropped && Time.time - began > 0.35f)
                        {
                            floor.transform.position -= Vector3.up * 4f;
                            Physics.SyncTransforms();
                            dropped = true;
                        }

                        // Capture n is taken once elapsed time reaches n × 0.08 s, and only while
                        // leaping. With two captures taken, the next waits until 0.16 s. At most
                        // one is taken per frame.
                        if (player.IsPerformingNativeLeap && Time.time - began >= captured * 0.08f)
                        {
                            var label = string.Format("{0}-{1:00}.png", scenario, captured++);
                            ScreenCapture.CaptureScreenshot(Path.Combine(captureDirectory, label));
                            // Columns: label, elapsed time, leap phase, height above start,
                            // vertical velocity, grounded flag, and clearance between collider
                            // bottom and floor top. No header row is written.
                            File.AppendAllText(Path.Combine(captureDirectory, "frames.csv"),
                                string.Format("{0},{1:F4},{2:F4},{3:F4},{4:F4},{5},{6:F4}\n",
                                    label, Time.time - began, player.NativeLeapPhase, body.position.y - baseY,
                                    body.linearVelocity.y, player.IsOnGround,
                                    ownCollider.bounds.min.y - floor.GetComponent<Collider>().bounds.max.y));
                        }
                        // Stops sampling as soon as a leap that had started is over.
                        if (active && !player.IsPerformingNativeLeap)
                        {
                            break;
                        }
                    }
                    // Fails if no leap was seen, if the leap outlasted the deadline, if it rose
                    // less than 1 unit, or if fewer than five frames were captured.
                    if (!active || player.IsPerformingNativeLeap || peak - baseY < 1f || captured < 5)
                    {
                        throw new InvalidOperationException("Leap proof failed: " + scenario);
                    }

                    yield return new WaitForSeconds(0.25f);
                    // After a 0.25 s settle, base layer 0 must have left the Jump state.
                    if (player.visualAnimator.GetCurrentAnimatorStateInfo(0).IsName("Jump"))
                    {
                        throw new InvalidOperationException("Leap did not return to locomotion.");
                    }
                    Debug.Log(string.Format("LION_LEAP_STANDALONE scenario={0} pass=True captures={1} height={2:F3} automatedTouchInput=True",
                        scenario, captured, peak - baseY));
                }

                // Written only after both scenarios have passed every check.
                File.WriteAllText(Path.Combine(captureDirectory, "passed.txt"),
                    "Midnight Adult: standing and lower-platform native input jumps completed. Human style acceptance pending.");
                if (Array.IndexOf(System.Environment.GetCommandLineArgs(), "-dragonLocomotionVerifyQuit") >= 0) { Application.Quit(0); }
            }
            finally
            {
                // Runs on success and on any thrown check, restoring preview and removing the
                // temporary floor and its material.
                FantasyTouchControls.Preview = priorPreview;
                Destroy(floor);
                Destroy(supportMaterial);
            }
        }

        [Serializable] private sealed class RunObservation
        {
            public string character, stage;
            public bool passed;
            public float phaseAdvance, foreUpperSpan, hindUpperSpan, spineSpan, travel;
            public int capturedQuarters;
        }

        [Serializable] private sealed class RunVerification
        {
            public bool completed, passed, manualAnimatorEvaluation;
            public bool automatedTouchInput = true;
            public List<RunObservation> cells = new List<RunObservation>();
        }

        /// <summary>
        /// The Start coroutine sets everything up before any review mode begins.
        /// </summary>
        private IEnumerator Start()
        {
            Application.runInBackground = true;
            var arguments = System.Environment.GetCommandLineArgs();
            // The path after the capture flag is used only if its full form contains
            // "/LocalDebugRuns/", compared ordinally.
            int option = Array.IndexOf(arguments, "-dragonLocomotionCapture");
            if (option >= 0 && option + 1 < arguments.Length)
            {
                var directory = Path.GetFullPath(arguments[option + 1]);
                if (directory.Contains("/LocalDebugRuns/", StringComparison.Ordinal))
                {
                    captureDirectory = directory;
                    Directory.CreateDirectory(directory);
                }
            }

            yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
            // Waits three seconds after loading before looking up the dragon.
            yield return new WaitForSeconds(3f);
            var dragon = GameObject.Find("DragonOrigin/Dragon");
            player = dragon ? dragon.GetComponent<WowDragonController>() : null;
            pilot = dragon ? dragon.GetComponent<MidnightMovementPilot>() : null;
            // Disabling the component also stops Update, LateUpdate and OnGUI.
            if (!player || !pilot)
            {
                Debug.LogError("LOCOMOTION_REVIEW missing native player/pilot");
                enabled = false;
                yield break;
            }

            float deadline = Time.realtimeSinceStartup + 15f;
            // Retries the stage change every frame for up to 15 real seconds, then continues
            // whether or not it succeeded.
            while (!pilot.SelectStage(DragonetteDevelopmentStage.Adult) && Time.realtimeSinceStartup < deadline)
            {
                yield return null;
            }

            // Flags are checked in this order, and only the first match is acted on.
            if (arguments.Contains("-dragonLocomotionVerifyJumps"))
            {
                StartCoroutine(VerifyJumps());
            }
            else if (arguments.Contains("-dragonLocomotionVerifyRuns"))
            {
                StartCoroutine(VerifyRuns());
            }
            else if (arguments.Contains("-dragonLocomotionVerifyLeap"))
            {
                StartCoroutine(VerifyLeap());
            }
            else if (runOnly && pilot.SelectCatalogPaletteForReview(DragonettePalette.Purple))
            {
                // Purple sits at index 1 of Palettes, so setting character to 1 keeps Names and
                // the palette aligned.
                character = 1;
                sideView = true;
            }
        }

        private void Update()
        {
            if (!player || !pilot)
            {
                return;
            }
            if (Input.GetKeyDown(KeyCode.F5) && !player.IsPerformingNativeLeap)
            {
                // Shift steps backward, and the modulo wraps. From 0 with Shift: (0 − 1 + 8) % 8 =
                // 7.
                int delta = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) ? -1 : 1;
                int next = (character + delta + Names.Length) % Names.Length;
                // The index moves only if the pilot accepted the palette, so character always
                // matches what is shown.
                if (pilot.SelectCatalogPaletteForReview(Palettes[next])) { character = next; }
            }
            if (Input.GetKeyDown(KeyCode.F9)) { sideView = !sideView; }
            // Allowed only while an override exists and the dragon is grounded and not leaping.
            if (Input.GetKeyDown(KeyCode.F7) && leapReview && !player.IsPerformingNativeLeap && player.IsOnGround)
            {
                revisedLeap = !revisedLeap;
                var current = loggedAnimator.GetCurrentAnimatorStateInfo(0);
                loggedAnimator.runtimeAnimatorController = revisedLeap ? leapReview : baseline;
                // Assigning a controller resets the animator, so the previous state and its
                // normalized time are replayed and then evaluated at once.
                loggedAnimator.Play(current.fullPathHash, 0, current.normalizedTime);
                loggedAnimator.Update(0f);
                Debug.Log("LION_LEAP_REVIEW revised=" + revisedLeap);
            }

            // Whenever the player's animator reference changes, the old override is undone and
            // capture bookkeeping is cleared for the new animator.
            if (player.visualAnimator != loggedAnimator)
            {
                ReleaseLeapOverride();
                loggedAnimator = player.visualAnimator;
                captureMask = 0;
                previousRunPhase = -1f;
                // The lion leap is applied only to character 0 at the Adult stage, and not in
                // run-only or jump-verification runs.
                if (!runOnly && !System.Environment.GetCommandLineArgs().Contains("-dragonLocomotionVerifyJumps") &&
                    character == 0 && pilot.Stage == DragonetteDevelopmentStage.Adult)
                {
                    ConfigureAdultLeap();
                }
                var prefix = string.Format("{0}_{1}_Run_", Names[character], pilot.Stage);
                // Expects exactly one clip named like "Midnight_Adult_Run_…"; Single throws on
                // none or several. Distinct removes clips listed more than once.
                var run = loggedAnimator.runtimeAnimatorController.animationClips.Distinct()
                    .Single(clip => clip.name.StartsWith(prefix, StringComparison.Ordinal));
                Debug.Log(string.Format("LOCOMOTION_REVIEW character={0} stage={1} run={2} cycle={3:F3} controls=F5,F6,F9 isolatedSave=True",
                    Names[character], pilot.Stage, run.name, run.length));
            }
        }

        /// <summary>
        /// Plays the named state at time 0 and evaluates it to read which clip drives it. It then
        /// restores the earlier state and time. It throws unless exactly one clip plays and the
        /// state matches the name.
        /// </summary>
        public static AnimationClip ResolveMotion(Animator animator, string name)
        {
            var state = animator.GetCurrentAnimatorStateInfo(0);
            animator.Play(name, 0, 0f);
            animator.Update(0f);
            var active = animator.GetCurrentAnimatorClipInfo(0);
            if (active.Length != 1 || !animator.GetCurrentAnimatorStateInfo(0).IsName(name))
            {
                throw new InvalidOperationException("Expected one native " + name + " clip");
            }
            var clip = active[0].clip;
            animator.Play(state.fullPathHash, 0, state.normalizedTime);
            animator.Update(0f);
            return clip;
        }

        private void ConfigureAdultLeap()
        {
            var lion = UnityEngine.Resources.Load<AnimationClip>("MidnightAdultLionLeapReview");
            if (!lion) { throw new InvalidOperationException("Adult lion-leap pilot clip is missing."); }
            // The unmodified controller is stored first, so ReleaseLeapOverride and F7 can switch
            // back to it.
            baseline = loggedAnimator.runtimeAnimatorController;
            var original = ResolveMotion(loggedAnimator, "Jump");
            leapReview = new AnimatorOverrideController(baseline);
            // Every use of the native Jump clip in the copied controller is replaced by the lion
            // clip.
            leapReview[original] = lion;
            loggedAnimator.runtimeAnimatorController = revisedLeap ? leapReview : baseline;
            Debug.Log("LION_LEAP_REVIEW ready=True character=Midnight stage=Adult candidate=" + lion.name + " original=" + original.name + " sourceOnlyPilot=True");
        }

        private void ReleaseLeapOverride()
        {
            // The animator is switched back before the override is destroyed. Clearing both fields
            // then turns off F7 and fails VerifyLeap's readiness check.
            if (loggedAnimator && baseline) { loggedAnimator.runtimeAnimatorController = baseline; }
            if (leapReview) { Destroy(leapReview); }
            leapReview = null; baseline = null;
        }

        private void OnDestroy()
        {
            ReleaseLeapOverride();
        }

        private void LateUpdate()
        {
            // Called before the camera early-out, so run captures happen in either camera view.
            CaptureAdvancingRun();
            if (!sideView || !player || !pilot || !player.cameraTransform) { return; }
            float height = MidnightMovementPilot.ReviewHeight(pilot.Stage);
            var target = player.transform.position + Vector3.up * (height * 0.56f);
            // Example: height 1 puts the camera 3 units to the side and 0.89 above a target 0.56
            // up. Height 2 gives 5.64 to the side and the 0.35 minimum above.
            player.cameraTransform.position = target +
                player.transform.right * Mathf.Max(3f, height * 2.82f) +
                Vector3.up * Mathf.Max(0.35f, 1.45f - height * 0.56f);
            player.cameraTransform.LookAt(target);
        }

        /// <summary>
        /// Takes at most one screenshot per quarter of the Run cycle for each animator, and only
        /// while the cycle is advancing.
        /// </summary>
        private void CaptureAdvancingRun()
        {
            if (captureDirectory == null || !loggedAnimator || !pilot)
            {
                return;
            }
            var run = loggedAnimator.GetCurrentAnimatorStateInfo(0);
            // Leaving Run or transitioning clears the previous sample, so the next Run frame only
            // reseeds it.
            if (!run.IsName("Run") || loggedAnimator.IsInTransition(0))
            {
                previousRunPhase = -1f;
                return;
            }
            float phase = run.normalizedTime;
            // The small margin rejects frames where the phase stalled or went backward.
            bool advanced = previousRunPhase >= 0f && phase > previousRunPhase + 0.00001f;
            previousRunPhase = phase;
            if (!advanced) { return; }
            // Example: normalizedTime 2.6 wraps to 0.6, giving quarter 2 and mask bit 4.
            int quarter = Mathf.FloorToInt(Mathf.Repeat(phase, 1f) * 4f);
            int bit = 1 << quarter;
            if ((captureMask & bit) != 0) { return; }
            captureMask |= bit;
            string name = string.Format("{0}_{1}_Run_{2}.png", Names[character], pilot.Stage, quarter);
            ScreenCapture.CaptureScreenshot(Path.Combine(captureDirectory, name));
            Debug.Log(string.Format("LOCOMOTION_RUN_CAPTURE character={0} stage={1} advancing=True normalizedTime={2:F4} quarter={3} speed={4:F4} multiplier={5:F4}",
                Names[character], pilot.Stage, phase, quarter, run.speed, run.speedMultiplier));
        }

        private void OnGUI()
        {
            if (!pilot)
            {
                return;
            }
            if (style == null)
            {
                style = new GUIStyle(GUI.skin.box) { fontSize = 18, alignment = TextAnchor.MiddleCenter, wordWrap = true };
            }
            // Scales the interface up for screens wider than 1440 pixels, never down. At 2880 wide
            // the scale is 2, so the rectangle uses screen sizes divided by 2.
            float scale = Mathf.Max(1f, Screen.width / 1440f);
            var priorMatrix = GUI.matrix;
            try
            {
                GUI.matrix = Matrix4x4.Scale(Vector3.one * scale);
                GUI.Box(new Rect(20, Screen.height / scale - 108, Mathf.Min(950f, Screen.width / scale - 40f), 88),
                    Names[character].ToUpperInvariant() + " · " + pilot.Stage.ToString().ToUpperInvariant() + " · NATURAL LOCOMOTION\n" +
                    "F5 character · F6 age (Shift reverses) · " + (runOnly ? "" : "F7 Adult jump A/B · ") + "F9 " + (sideView ? "gameplay" : "side") + " camera · W + Shift run\n" +
                    "Isolated review · " + (runOnly ? "Native catalog runs" :
                        "Adult jump: " + (leapReview ? (revisedLeap ? "LION LEAP" : "ORIGINAL") : "original")) + " · land before changing age", style);
            }
            finally
            {
                // Restored in finally so later GUI drawing is not left scaled.
                GUI.matrix = priorMatrix;
            }
        }
    }
}
